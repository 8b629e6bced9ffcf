using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using mellaNia;
using mellaNia.Common;
using mellaNia.Importateur;
using mellaNia.TacheCron;
using PlugIns;
using RepGestionBase;
using TemplateObjet.ParamsControl;
using Xunit;
using static mellaNia.Common.ChampDImportation;

namespace Tests.Referencier
{
    /// <summary>Les tâches planifiées du plug-in, lancées comme l'hôte les lance : leurs arguments en XML, sur la base.</summary>
    public class TachesTests : BaseDeTest
    {
        static readonly (OptionImportion, string) Polaris = (OptionImportion.MagasinPolaris, "True"), TypeDate = (OptionImportion.TypeDate, "yyyyMMdd");

        /// <summary>Le serveur FTP des tâches (REFERENCIER_FTP, vsftpd sur cette machine) et son élément URL des arguments.</summary>
        static readonly Uri Ftp = new Uri(Environment.GetEnvironmentVariable("REFERENCIER_FTP") ?? "ftp://ftpref:ftpref@127.0.0.1:2121/home/ftpref");
        static readonly string UrlFtp = $"<URL Host=\"{Ftp.Host}\" Port=\"{Ftp.Port}\" Path=\"\" Utilisateur=\"{Ftp.UserInfo.Split(':')[0]}\" MotDePasse=\"{Ftp.UserInfo.Split(':')[1]}\" />";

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

        [Fact]
        public void ExportationEDI_UnTagAccentue_EcritEnLatin1()
        {
            Commandes(Option(TImp.Commande, "TXT", new[] { (EnteteCde, 1), (Gencod, 2), (Qte, 3), (Magasin, 4) }, Polaris), Fichier("cde.csv", "CDÉ4;3000000000011;1;M1"));
            string dossier = Dossier();
            new TacheCronExportEDI { LastExecutionWithoutError = DateTime.Now.AddDays(-1) }.Lancer(Contexte(), new StringReader($"<CronArgsExportationEDI><URL Path=\"{dossier}\" /></CronArgsExportationEDI>"));
            Assert.Contains("BGM+220+cdé4+9'", File.ReadAllText(Assert.Single(Directory.GetFiles(dossier)), Encoding.GetEncoding("iso-8859-1")));
        }
    

        [Fact]
        public void PlugInfos_DeclareSesParametresEtSesTroisTaches()
        {
            var plugin = new PlugInfos();
            var parametres = new ParamsSet();
            plugin.SetParamsList(parametres);

            Assert.Equal("ralrifen-Referencier", plugin.Name);
            Assert.Equal(new[] { IOLicence.IOLicenceOptions.mellaNia }, plugin.LicenceNeed);
            Assert.Contains(parametres.Categories, c => c.Id == "OptionImportation" && c.Parent == "OptionsGenerales");
            Assert.Equal(new[] { "ParamsGTSousFamille", "ParamsEtipSousFamille", "ParamsSaisonSousFamille" }, parametres.Params.Select(p => p.Nom));
            Assert.Equal(new[] { typeof(TacheCronImportation), typeof(TacheCronExportEDI), typeof(TacheCronPhotoParDossier) },
                plugin.Entries.OfType<PluginCronTache>().Select(e => e.TypeTache));
            Assert.All(plugin.Entries.OfType<PluginCronTache>(), e => Assert.Equal(2, e.Droits.Length));
        }

        /// <summary>La tâche Importations sur un dossier : les paramètres du référencier, puis chaque fichier à son importateur.</summary>
        [Fact]
        public void Importations_DuDossier_ChaqueFichierASonImportateur_ArchiveEtSuppression()
        {
            string source = Dossier(), archive = Dossier();
            File.WriteAllLines(Path.Combine(source, "referencier.txt"), new[] { "Magasin;Magasin;1", "Magasin;Libelle;2", "RecCde;Magasin;1", "RecCde;Gencod;2", "RecCde;Qte;3", "RecCde;MagasinPolaris;True", "Client;Code_Client;1" });
            File.WriteAllLines(Path.Combine(source, "magasins.csv"), new[] { "M2;Lyon" });
            using (var zip = ZipFile.Open(Path.Combine(source, "magasins.zip"), ZipArchiveMode.Create))
                using (var entree = new StreamWriter(zip.CreateEntry("magasins-zip.csv").Open()))
                    entree.WriteLine("M3;Nantes");
            File.WriteAllLines(Path.Combine(source, "receptions.csv"), new[] { "M1;3000000000011;2" });
            File.WriteAllLines(Path.Combine(source, "clients.csv"), new[] { "C1" });
            Execute("INSERT INTO parametre VALUES ('CollectionDefaut', '1')");

            var sortie = new TacheCronImportation { LastExecutionWithoutError = DateTime.Now }.Lancer(Contexte(), new StringReader($@"<CronArgsImportation>
                <No_Param_Referencier>1</No_Param_Referencier><URL Path=""{source}"" /><NameFiles>*.txt;*.csv;*.zip</NameFiles>
                <Archive>true</Archive><CheminArchive>{archive}</CheminArchive><DeleteServeur>true</DeleteServeur>
                <TypeImportations>Referencier Magasin Client RecCde</TypeImportations><TypeFileImport>
                <ImportFile TImp=""Referencier"" TypeFile=""referencier*"" /><ImportFile TImp=""Magasin"" TypeFile=""magasins*.csv"" />
                <ImportFile TImp=""Client"" TypeFile=""clients*"" /><ImportFile TImp=""RecCde"" TypeFile=""receptions*"" /></TypeFileImport>
                <No_Magasin>1</No_Magasin></CronArgsImportation>"));

            Assert.Equal(new[] { "M1|Magasin 1", "M2|Lyon", "M3|Nantes" }, Lignes("SELECT code_magasin, libelle FROM magasin ORDER BY 1"));
            Assert.Equal(new[] { "1|2" }, Lignes("SELECT e.no_magasin, d.qt_liv FROM entmvt e JOIN ligmvt USING(no_entmvt) JOIN detmvt d USING(no_ligmvt)"));
            Assert.Empty(Directory.GetFiles(source));
            Assert.Equal(5, ZipFile.OpenRead(Assert.Single(Directory.GetFiles(archive))).Entries.Count);
            // la licence ne permet pas l'importation des clients : le fichier est laissé, la tâche est en erreur
            Assert.Empty(Lignes("SELECT * FROM client"));
            Assert.True(sortie.IsError);
            Assert.Contains("Votre licence ne vous permet pas d'importer les clients", File.ReadAllText(sortie.Message.Substring(sortie.Message.IndexOf(": ") + 2)));
        }
    

        /// <summary>La tâche Importations par FTP (REFERENCIER_FTP, vsftpd sur cette machine) : les fichiers plus anciens que la dernière exécution ne sont pas repris.</summary>
        [Fact]
        public void Importations_ParFTP_SansRetelechargerLesAnciens_SupprimeLesFichiersPris()
        {
            string dossier = Ftp.AbsolutePath, prefixe = "magasins-" + Guid.NewGuid().ToString("N");
            File.WriteAllLines(Path.Combine(dossier, prefixe + "-ancien.csv"), new[] { "M8;Ancien" });
            File.SetLastWriteTime(Path.Combine(dossier, prefixe + "-ancien.csv"), DateTime.Now.AddDays(-10));
            File.WriteAllLines(Path.Combine(dossier, prefixe + "-nouveau.csv"), new[] { "M7;Nouveau" });
            File.WriteAllLines(Path.Combine(dossier, prefixe + "-illisible.csv"), new[] { "M6;Illisible" });
            Process.Start("chmod", "600 " + Path.Combine(dossier, prefixe + "-illisible.csv")).WaitForExit();
            string archive = Dossier();
            Execute($"UPDATE param_referencier SET options = '{Option(TImp.Magasin, "TXT", new[] { (Magasin, 1), (Libelle, 2) }).ToXml().Replace("'", "''")}'");

            new TacheCronImportation { LastExecutionWithoutError = DateTime.Now }.Lancer(Contexte(), new StringReader($@"<CronArgsImportation>
                <No_Param_Referencier>1</No_Param_Referencier>{UrlFtp}
                <NameFiles>{prefixe}*</NameFiles><NonReTelechargement>true</NonReTelechargement><DeleteServeur>true</DeleteServeur><Archive>true</Archive><CheminArchive>{archive}</CheminArchive><TypeImportations>Magasin</TypeImportations>
                <TypeFileImport><ImportFile TImp=""Magasin"" TypeFile=""{prefixe}*"" /></TypeFileImport></CronArgsImportation>"));

            Assert.Equal(new[] { "M1", "M7" }, Lignes("SELECT code_magasin FROM magasin ORDER BY 1"));
            // le fichier illisible n'est pas reçu : ni archivé, ni supprimé du serveur
            Assert.Equal(new[] { prefixe + "-ancien.csv", prefixe + "-illisible.csv" }, Directory.GetFiles(dossier, prefixe + "*").Select(Path.GetFileName).OrderBy(n => n));
            Assert.Single(ZipFile.OpenRead(Assert.Single(Directory.GetFiles(archive))).Entries);
            File.Delete(Path.Combine(dossier, prefixe + "-ancien.csv"));
            File.Delete(Path.Combine(dossier, prefixe + "-illisible.csv"));
        }

        /// <summary>La tâche Importation de photos par FTP : une photo qui n'a pas pu être téléchargée reste sur le serveur.</summary>
        [Fact]
        public void Photos_ParFTP_UnFichierNonTelecharge_ResteSurLeServeur()
        {
            string fichier = Path.Combine(Ftp.AbsolutePath, "photo" + Guid.NewGuid().ToString("N") + "_1.png");
            using (var image = new Bitmap(10, 10))
                image.Save(fichier, ImageFormat.Png);
            Process.Start("chmod", "600 " + fichier).WaitForExit();

            new TacheCronPhotoParDossier { LastExecutionWithoutError = DateTime.Now }.Lancer(Contexte(), new StringReader($@"<CronArgsPhotoParDossier>
                {UrlFtp}<NameFiles>{Path.GetFileName(fichier)}</NameFiles>
                <FormeNom>&lt;modele&gt;_&lt;ordre&gt;.png</FormeNom><DeleteServeur>true</DeleteServeur></CronArgsPhotoParDossier>"));

            Assert.True(File.Exists(fichier));
            File.Delete(fichier);
        }

        /// <summary>La tâche Importation de photos : les images nommées d'après FormeNom vont, réduites, à la séquence de photos de leur critère.</summary>
        [Fact]
        public void Photos_DuDossier_ALaSequenceDuCritere_UneSeuleFoisSiInchangees()
        {
            string source = Dossier();
            foreach (var (nom, largeur) in new[] { ("MOD1_1.png", 1200), ("MOD1_2.png", 300), ("inconnu_1.png", 100) })
                using (var image = new Bitmap(largeur, 200))
                    image.Save(Path.Combine(source, nom), ImageFormat.Png);
            string arguments = $"<CronArgsPhotoParDossier><URL Path=\"{source}\" /><NameFiles>*.png</NameFiles><FormeNom>&lt;modele&gt;_&lt;ordre&gt;.png</FormeNom><TypeMedia>Photo</TypeMedia></CronArgsPhotoParDossier>";

            var sortie = new TacheCronPhotoParDossier { LastExecutionWithoutError = DateTime.Now }.Lancer(Contexte(), new StringReader(arguments));
            new TacheCronPhotoParDossier { LastExecutionWithoutError = DateTime.Now }.Lancer(Contexte(), new StringReader(arguments));

            Assert.Equal(new[] { "1|MOD1_1.png", "2|MOD1_2.png" }, Lignes("SELECT l.index, p.nom FROM critmod AS c JOIN listesequencephoto AS l USING(no_sequencephoto) JOIN photo AS p USING(no_photo) ORDER BY 1"));
            Assert.Equal(2L, Valeur<long>("SELECT count(*) FROM photo"));
            using (var image = Image.FromStream(new MemoryStream(Valeur<byte[]>("SELECT donnees FROM photo WHERE nom = 'MOD1_1.png'"))))
                Assert.Equal(800, image.Width);
            Assert.True(sortie.IsError);
            Assert.Contains("Aucun modèle trouvé pour les photos : <br/>inconnu_1.png", File.ReadAllText(sortie.Message.Substring(sortie.Message.IndexOf(": ") + 2)));
        }

        /// <summary>Une photo de plus dans le dossier que dans la séquence du critère : avec Modifier, elle y est ajoutée.</summary>
        [Fact]
        public void Photos_UnePhotoDePlusDansLeDossier_EstAjouteeAvecModifier()
        {
            string source = Dossier();
            string arguments = $"<CronArgsPhotoParDossier><URL Path=\"{source}\" /><NameFiles>*.png</NameFiles><FormeNom>&lt;modele&gt;_&lt;ordre&gt;.png</FormeNom><TypeMedia>Photo</TypeMedia><Modifier>true</Modifier></CronArgsPhotoParDossier>";
            foreach (string nom in new[] { "MOD1_1.png", "MOD1_2.png" })
            {
                using (var image = new Bitmap(100, 100))
                    image.Save(Path.Combine(source, nom), ImageFormat.Png);
                new TacheCronPhotoParDossier { LastExecutionWithoutError = DateTime.Now }.Lancer(Contexte(), new StringReader(arguments));
            }

            Assert.Equal(new[] { "1|MOD1_1.png", "2|MOD1_2.png" }, Lignes("SELECT l.index, p.nom FROM critmod AS c JOIN listesequencephoto AS l USING(no_sequencephoto) JOIN photo AS p USING(no_photo) ORDER BY 1"));
        }
    }
}
