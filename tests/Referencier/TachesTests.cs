using System;
using System.IO;
using mellaNia.Common;
using mellaNia.Importateur;
using mellaNia.TacheCron;
using RepGestionBase;
using Xunit;
using static mellaNia.Common.ChampDImportation;

namespace Tests.Referencier
{
    /// <summary>Les tâches planifiées du plug-in, lancées comme l'hôte les lance : leurs arguments en XML, sur la base.</summary>
    public class TachesTests : BaseDeTest
    {
        static readonly (OptionImportion, string) Polaris = (OptionImportion.MagasinPolaris, "True"), TypeDate = (OptionImportion.TypeDate, "yyyyMMdd");

        ContexteReplicateur Contexte() => new ContexteReplicateur(Connection, UserParams, new RepEnvironment());

        static string Dossier()
        {
            string dossier = Path.Combine(Path.GetTempPath(), "referencier-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            return dossier;
        }

        void Commandes(OptionImp Option, string Fichier)
        {
            var date = new DateTime(2024, 5, 2);
            new ICommande(Replicateur(Option), UserParams, Option, "1", "1", "", "1", date, 2, date, "N", false, "").Importer(Fichier, Progress);
        }

        [Fact]
        public void ExportationEDI_LesCommandesCreeesDepuisLaDerniereExecution_ReluesDonnentLesMemesLignes()
        {
            Commandes(Option(TImp.Commande, "TXT", new[] { (EnteteCde, 1), (DateLiv, 2), (Gencod, 3), (Qte, 4), (PA, 5), (PV, 6), (Magasin, 7) }, Polaris, TypeDate),
                Fichier("cde.csv", "CDE2;20240601;3000000000011;4;12.50;25;M1", "CDE2;20240601;3000000000028;1;12;24.9;M1", "CDE3;20240601;3000000000011;7;10;20;M1"));
            Execute("UPDATE entcde SET date_creation = now() - interval '2 days' WHERE tag = 'cde3'");
            const string lignes = "SELECT e.tag, l.no_critmod, l.no_libtaille, l.qte, l.pa_hc, l.pa, l.pv, l.date_liv FROM ligcde AS l JOIN entcde AS e USING(no_entcde) WHERE e.tag = 'cde2' ORDER BY l.no_libtaille";
            var avant = Lignes(lignes);

            string dossier = Dossier();
            var sortie = new TacheCronExportEDI { LastExecutionWithoutError = DateTime.Now.AddDays(-1) }
                .Lancer(Contexte(), new StringReader($"<CronArgsExportationEDI><URL Path=\"{dossier}\" /><ID_Client>CLIENT</ID_Client><ID_Fourniseur>FOURN</ID_Fourniseur></CronArgsExportationEDI>"));

            Assert.False(sortie.IsError);
            string fichier = Assert.Single(Directory.GetFiles(dossier));
            Assert.Contains("UNB+UNOC:3+CLIENT+FOURN+", File.ReadAllText(fichier));
            Execute("DELETE FROM ligcde; DELETE FROM entcde WHERE tag = 'cde2'");
            Commandes(Option(TImp.Commande, "EDI", new[] { (Magasin, 2), (Gencod, 3), (Qte, 4), (PA, 5), (PV, 6), (DateLiv, 7), (EnteteCde, 8) }, Polaris, TypeDate), fichier);
            Assert.Equal(avant, Lignes(lignes));
        }
    }
}
