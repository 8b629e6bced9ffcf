/*
 * Runs the importers the way the scheduled task does: a test builds options with Option, writes an
 * input file with Fichier, calls Importer on an IRecCde, IReception or ISolde bound to the fresh
 * test database, then checks the rows written and the log lines. Deliveries against an order are
 * checked in entmvt, ligmvt and detmvt and in article stock; price-reduction plans are checked in
 * soldeentete, soldemagasin and soldeprix. Inputs are semicolon-separated text or EANCOM EDI, and
 * one case runs as a theory over both formats.
 */
using System;
using System.Collections.Generic;
using mellaNia.Common;
using mellaNia.Importateur;
using Xunit;
using static mellaNia.Common.ChampDImportation;

namespace Tests.Referencier
{
    /// <summary>Les importations de réceptions, de réceptions sur commande et de plans de solde, par Importer comme la tâche planifiée.</summary>
    public class ImportateursTests : BaseDeTest
    {
        /// <summary>
        /// With this option the file's store code is read as magasin.code_magasin (M1). The one
        /// test without it maps supplier codes through ref_magasin instead.
        /// </summary>
        static readonly (OptionImportion, string) MagasinPolaris = (OptionImportion.MagasinPolaris, "True");

        /// <summary>
        /// RecCde and Reception build their importers with the same arguments except the integer
        /// after the date, 1 here and 2 for Reception.
        /// </summary>
        IRecCde RecCde(OptionImp Option) =>
            new IRecCde(Replicateur(Option), UserParams, Option, "1", "1", "", "1", new DateTime(2024, 5, 2), 1, 0, false, "");

        IReception Reception(OptionImp Option) =>
            new IReception(Replicateur(Option), UserParams, Option, "1", "1", "", "1", new DateTime(2024, 5, 2), 2, 0, false, "");

        [Fact]
        public void ReceptionSurCommande_CreeLeBonLieALaCommande()
        {
            // Column numbers count the fields of each line from 1: M1, the barcode, the quantity,
            // the price 12.50 and CDE1. CDE1 is matched to the order tagged cde1.
            var option = Option(TImp.RecCde, "TXT", new[] { (Magasin, 1), (Gencod, 2), (Qte, 3), (PA, 4), (EnteteCde, 5) }, MagasinPolaris);
            RecCde(option).Importer(Fichier("rec.csv", "M1;3000000000011;3;12.50;CDE1", "M1;3000000000028;1;12.50;CDE1"), Progress);

            // Both lines form one document: order 1, store 1, supplier 7 taken from
            // param_referencier record 1, collection 1 through the model's critmod, marked closed.
            Assert.Equal(new[] { "1|1|7|1|True" }, Lignes("SELECT no_entcde, no_magasin, no_fournisseur, no_collection, cloture FROM entmvt"));
            Assert.Equal(new[] { "1|3|12.5000", "2|1|12.5000" }, Lignes("SELECT no_article, qt_liv, pa_hc FROM detmvt ORDER BY no_article"));
            // Stock rises by the quantities delivered: 5 + 3 = 8 and 5 + 1 = 6.
            Assert.Equal(new[] { "8", "6" }, Lignes("SELECT stock FROM article ORDER BY no_article"));
            Assert.Equal(1L, Valeur<long>("SELECT count(*) FROM controle_fichier WHERE nom_fichier = 'rec.csv'"));
            Assert.Contains(Log.Lignes, l => l.StartsWith("Info : Création ou modification du bon de réception sur commande N°"));
        }

        [Fact]
        public void CodeOuMagasinInconnu_MessageEtAucunBon()
        {
            var option = Option(TImp.RecCde, "TXT", new[] { (Magasin, 1), (Gencod, 2), (Qte, 3) }, MagasinPolaris);
            // Each bad line is logged separately (unknown barcode 999, unknown store ZZ), and no
            // document header is created.
            RecCde(option).Importer(Fichier("rec.csv", "M1;999;3", "ZZ;3000000000011;3"), Progress);

            Assert.Contains("Error : Le code ou le modèle (999) n'existe pas dans la base", Log.Lignes);
            Assert.Contains("Error : Le code magasin (ZZ) n'est pas défini", Log.Lignes);
            Assert.Equal(0L, Valeur<long>("SELECT count(*) FROM entmvt"));
        }

        [Fact]
        public void LigneEnErreur_RienNestEnregistre()
        {
            var option = Option(TImp.RecCde, "TXT", new[] { (Magasin, 1), (Gencod, 2), (Qte, 3) }, MagasinPolaris);
            // One line whose quantity is not a number rejects the whole file, including the valid
            // first line.
            RecCde(option).Importer(Fichier("rec.csv", "M1;3000000000011;3", "M1;3000000000028;trois"), Progress);

            Assert.Contains(Log.Lignes, l => l.StartsWith("Error : Ligne 2 : "));
            Assert.Equal(0L, Valeur<long>("SELECT count(*) FROM entmvt"));
        }

        [Fact]
        public void CodeMagasinDuFournisseur_ParLaCorrespondanceDuReferencier()
        {
            // Maps the supplier's store code EXT1 to store 1 for referencier 1.
            Execute("INSERT INTO ref_magasin (no_param_referencier, code_magasin, no_magasin) VALUES (1, 'EXT1', 1)");
            var option = Option(TImp.RecCde, "TXT", new[] { (Magasin, 1), (Gencod, 2), (Qte, 3) });
            RecCde(option).Importer(Fichier("rec.csv", "EXT1;3000000000011;2", "EXT9;3000000000011;1", "EXT9;3000000000028;1"), Progress);

            // Only the EXT1 line becomes a delivery detail, with its quantity 2.
            Assert.Equal(new[] { "1|2" }, Lignes("SELECT e.no_magasin, d.qt_liv FROM entmvt e JOIN ligmvt USING(no_entmvt) JOIN detmvt d USING(no_ligmvt)"));
            // EXT9 appears on two lines, yet its error is logged only once.
            Assert.Single(Log.Lignes.FindAll(l => l == "Error : Le code magasin (EXT9) n'est pas défini"));
            // The unknown code EXT9 is added to ref_magasin with no store, which prints as an
            // empty second column.
            Assert.Equal(new[] { "EXT1|1", "EXT9|" }, Lignes("SELECT code_magasin, no_magasin FROM ref_magasin ORDER BY code_magasin"));
        }

        /// <summary>
        /// For a file quantity of 4 with stock 5: LD keeps +4 with supplier 7 and stock 9; RF turns
        /// it into -4 with stock 1. AE takes -2 without a supplier, leaving stock 3.
        /// </summary>
        [Theory]
        [InlineData("LD", 4, 4, 7L, 9)]
        [InlineData("RF", 4, -4, 7L, 1)]
        [InlineData("AE", -2, -2, null, 3)]
        public void Reception_SelonLeTypeDeBon(string Bon, int QteFichier, int QteBon, long? Fournisseur, int Stock)
        {
            var option = Option(TImp.Reception, "TXT", new[] { (Magasin, 1), (Gencod, 2), (Qte, 3), (PA, 4) }, MagasinPolaris, (OptionImportion.MvtRpBon, Bon));
            Reception(option).Importer(Fichier("rec.csv", $"M1;3000000000011;{QteFichier};10"), Progress);

            // A null supplier interpolates as an empty string. d.pa is expected to be 20.0000, the
            // article's pva, not the file's 10.
            Assert.Equal(new[] { $"{Fournisseur}|{QteBon}|20.0000" }, Lignes("SELECT e.no_fournisseur, d.qt_liv, d.pa FROM entmvt e JOIN ligmvt USING(no_entmvt) JOIN detmvt d USING(no_ligmvt)"));
            Assert.Equal(Stock, Valeur<int>("SELECT stock FROM article WHERE no_article = 1"));
        }

        [Fact]
        public void StockFixe_AmeneLeStockALaQuantiteDuFichier()
        {
            // SF with ForceLesTaille0 brings the stock of every size of the model to the file's
            // value, or to 0 for sizes missing from the file.
            var option = Option(TImp.Reception, "TXT", new[] { (Magasin, 1), (Gencod, 2), (Qte, 3) }, MagasinPolaris,
                (OptionImportion.MvtRpBon, "SF"), (OptionImportion.ForceLesTaille0, "True"));
            Reception(option).Importer(Fichier("sf.csv", "M1;3000000000011;2"), Progress);

            // Article 1 goes from 5 to the file's 2, and article 2, absent from the file, goes to
            // 0.
            Assert.Equal(new[] { "2", "0" }, Lignes("SELECT stock FROM article ORDER BY no_article"));
            // The movements are the differences, 2 - 5 = -3 and 0 - 5 = -5, with no supplier.
            Assert.Equal(new[] { "|-3", "|-5" }, Lignes("SELECT e.no_fournisseur, d.qt_liv FROM entmvt e JOIN ligmvt USING(no_entmvt) JOIN detmvt d USING(no_ligmvt) ORDER BY d.no_article"));
        }

        [Fact]
        public void PlanDeSolde_PrixEtPourcentageParArticle()
        {
            var option = Option(TImp.Solde, "TXT", new[] { (Gencod, 1), (PVS, 2), (P2, 3), (DateDebutSolde, 4), (DateDebut2, 5), (DateFinSolde, 6) }, (OptionImportion.TypeDate, "yyyy-MM-dd"));
            new ISolde(Replicateur(option), UserParams, option, "1", "", new List<string> { "1" }, DateTime.Today, DateTime.Today, false, "", false, true, false, "")
                .Importer(Fichier("solde.csv", "3000000000011;15;30;2024-07-01;2024-07-15;2024-07-31"), Progress);

            // Two reductions are expected. periode1 is 14, the days from 2024-07-01 to 2024-07-15,
            // and the label names the imported file.
            Assert.Equal(new[] { "2024-07-01|2024-07-31|2|14|True|Importation du fichier solde.csv" },
                Lignes("SELECT to_char(date_debut, 'YYYY-MM-DD'), to_char(date_fin, 'YYYY-MM-DD'), ndemarque, periode1, magasin, libelle FROM soldeentete"));
            Assert.Equal(new[] { "1|True" }, Lignes("SELECT no_magasin, coche FROM soldemagasin"));
            // The first reduction carries the price 15 with no percentage; the second carries 30
            // read as 0.3000, with no price.
            Assert.Equal(new[] { "1|1|15.0000|", "1|2||0.3000" }, Lignes("SELECT no_article, demarque, pvs, pourcentage FROM soldeprix ORDER BY demarque"));
        }

        [Fact]
        public void FichierEanCom_LesLignesLINDeviennentDesReceptionsSurCommande()
        {
            var option = Option(TImp.RecCde, "EDI", new[] { (Magasin, 2), (Gencod, 3), (Qte, 4), (PA, 5), (DateLiv, 7), (EnteteCde, 8) },
                MagasinPolaris, (OptionImportion.TypeDate, "yyyyMMdd"));
            RecCde(option).Importer(Fichier("recadv.edi",
                "UNA:+.? '", "UNB+UNOC:3+FOURN+CLIENT+240502:1200+42'", "UNH+1+RECADV:D:96A:UN:EAN003'", "BGM+351+BL1+9'",
                "DTM+171:20240502:102'", "DTM+2:20240503:102'", "NAD+DP+M1::9'", "RFF+ON:CDE1'",
                "LIN+1++3000000000011:EN'", "QTY+12:3:PCE'", "PRI+AAA:12.5::NTP'", "LIN+2++3000000000028:EN'", "QTY+12:2'",
                "UNS+S'", "UNT+13+1'", "UNZ+1+42'"), Progress);

            // The entry date is 2024-05-03 from the DTM+2 segment, not the 20240502 of DTM+171.
            // RFF+ON:CDE1 links the document to order 1.
            Assert.Equal(new[] { "1|2024-05-03" }, Lignes("SELECT no_entcde, to_char(date_ent, 'YYYY-MM-DD') FROM entmvt"));
            // The second LIN has no PRI, so its price falls back to the article's pa_hc of 10.
            Assert.Equal(new[] { "1|3|12.5000", "2|2|10.0000" }, Lignes("SELECT no_article, qt_liv, pa_hc FROM detmvt ORDER BY no_article"));
        }

        [Fact]
        public void FichierEanCom_DatesCourtesPrixSansTypeEtSeparateurLibere()
        {
            // The UNA segment makes ? the release character, so CDE?:2 in the file reads as the
            // text cde:2 and matches this order.
            Execute("INSERT INTO entcde (no_entcde, tag) VALUES (2, 'cde:2')");
            var option = Option(TImp.RecCde, "EDI", new[] { (Magasin, 2), (Gencod, 3), (Qte, 4), (PA, 5), (DateLiv, 7), (EnteteCde, 8) },
                MagasinPolaris, (OptionImportion.TypeDate, "yyMMdd"));
            // yyMMdd matches the six-digit dates such as 240503, and PRI+AAA:12.5 carries a price
            // with no type.
            RecCde(option).Importer(Fichier("recadv.edi",
                "UNA:+.? '", "UNB+UNOC:3+FOURN+CLIENT+240502:1200+42'", "UNH+1+RECADV:D:96A:UN:EAN003'", "BGM+351+BL2+9'",
                "DTM+171:240502:101'", "DTM+2:240503:101'", "NAD+DP+M1::9'", "RFF+ON:CDE?:2'",
                "LIN+1++3000000000011:EN'", "QTY+12:3:PCE'", "PRI+AAA:12.5'", "UNS+S'", "UNT+11+1'", "UNZ+1+42'"), Progress);

            Assert.Equal(new[] { "2|2024-05-03" }, Lignes("SELECT no_entcde, to_char(date_ent, 'YYYY-MM-DD') FROM entmvt"));
            Assert.Equal(new[] { "1|3" }, Lignes("SELECT no_article, qt_liv FROM detmvt"));
        }

        [Theory]
        [InlineData("TXT")]
        [InlineData("EDI")]
        public void PlanDeSolde_RechercheParRayon_ToutesLesTaillesDeSesModeles(string Format)
        {
            // Adds a second model with articles 3 and 4, and puts both models under the department
            // (niveau1) R1.
            Execute(@"INSERT INTO niveau1 (no_niveau1, code) VALUES (1, 'R1');
                INSERT INTO modele (no_modele, code_modele, libelle) VALUES (2, 'MOD2', 'Pantalon');
                INSERT INTO critmod (no_critmod, no_modele, libelle, no_collection) VALUES (2, 2, 'Noir', 1);
                UPDATE critmod SET no_niveau1 = 1;
                INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, pa_hc, pva, stock) VALUES (3, 2, 1, 1, 10, 20, 5), (4, 2, 2, 1, 10, 20, 5);");
            var option = Format == "TXT"
                ? Option(TImp.Solde, "TXT", new[] { (Niveau1, 1), (PVS, 2) }, (OptionImportion.RechercheModele, "True"))
                : Option(TImp.Solde, "EDI", new[] { (Niveau1, 7), (PVS, 13) }, (OptionImportion.RechercheModele, "True"));
            string fichier = Format == "TXT" ? Fichier("solde.csv", "R1;15") : Fichier("pricat.edi",
                "UNA:+.? '", "UNB+UNOC:3+FOURN+CLIENT+240502:1200+43'", "UNH+1+PRICAT:D:96A:UN:EAN008'", "BGM+9+P1+9'",
                "LIN+1++3000000000011:EN'", "FTX+PRD++DIV+R1'", "PRI+INF:15::DPR'", "UNT+6+1'", "UNZ+1+43'");
            new ISolde(Replicateur(option), UserParams, option, "1", "", new List<string> { "1" }, DateTime.Today, DateTime.Today, false, "", false, true, false, "")
                .Importer(fichier, Progress);

            // The search runs by department, so all four articles, every size of both models, get
            // the price 15 in both formats.
            Assert.Equal(new[] { "1|15.0000", "2|15.0000", "3|15.0000", "4|15.0000" }, Lignes("SELECT no_article, pvs FROM soldeprix ORDER BY no_article"));
        }
    }
}
