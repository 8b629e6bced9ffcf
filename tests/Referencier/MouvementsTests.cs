/*
 * Checks the stock and document imports: orders in EDI and text, order acknowledgements, transfers
 * between stores, price changes, sales and inventories. Imp picks the Extracteur subclass for a
 * TImp and passes it fixed constructor arguments, including the shared date of 2 May 2024. Polaris
 * and TypeDate are option pairs reused across tests; TypeDate makes dates read as yyyyMMdd. The
 * last theory runs one faulty file through five importers and expects error lines and an empty
 * target table.
 */
using System;
using System.Collections.Generic;
using mellaNia.Common;
using mellaNia.Importateur;
using mellaNia.Utilitaire;
using Xunit;
using static mellaNia.Common.ChampDImportation;

namespace Tests.Referencier
{
    /// <summary>Commandes, acquittements, transferts, prix, ventes et inventaires, par Importer comme la tâche planifiée.</summary>
    public class MouvementsTests : BaseDeTest
    {
        /// <summary>
        /// TypeDate is what lets 20240601 and similar values be read as dates.
        /// </summary>
        static readonly (OptionImportion, string) Polaris = (OptionImportion.MagasinPolaris, "True"), TypeDate = (OptionImportion.TypeDate, "yyyyMMdd");
        static readonly DateTime Date = new DateTime(2024, 5, 2);

        /// <summary>
        /// Any type without its own case, Inventaire included, falls to IInventaireBarres.
        /// SansModifStock is passed only to IVente.
        /// </summary>
        Extracteur Imp(TImp Type, OptionImp Option, bool SansModifStock = false)
        {
            var r = Replicateur(Option);
            switch (Type)
            {
                case TImp.Commande: return new ICommande(r, UserParams, Option, "1", "1", "", "1", Date, 2, Date, "N", false, "");
                case TImp.CommandeTwo: return new ICommandeTwo(r, UserParams, Option, "1", "1", "", "1", Date, 2, Date, "N", false, "");
                case TImp.AcquittementCde: return new IAcquittementCde(r, UserParams, Option, "1");
                // The "1" and "2" here are the two stores of the transfer checked below: store 1
                // is the exit and store 2 the entry.
                case TImp.Transfert: return new ITransfert(r, UserParams, Option, "1", "1", "", "1", "2", Date, 1, "TR");
                case TImp.ChangementPrix: return new IPrix(r, UserParams, Option, "1", "1", "", new List<string> { "1" }, Date, false, "");
                case TImp.Vente: return new IVente(r, UserParams, Option, "1", "4", "9", false, "", SansModifStock);
                default: return new IInventaireBarres(r, UserParams, Option, "1");
            }
        }

        [Theory]
        [InlineData(TImp.Commande)]
        [InlineData(TImp.CommandeTwo)]
        public void Commande_QueIRecCdeRetrouveParSonTag(TImp Type)
        {
            // Both layouts carry the same order CDE2 for store M1: 4 units at 12.5, sold at 25,
            // delivered 1 June 2024.
            var op = Type == TImp.Commande
                ? Option(Type, "EDI", new[] { (Magasin, 2), (Gencod, 3), (Qte, 4), (PA, 5), (PV, 6), (DateLiv, 7), (EnteteCde, 8) }, Polaris, TypeDate)
                : Option(Type, "TXT", new[] { (EnteteCde, 1), (DateLiv, 2), (Gencod, 3), (Qte, 4), (PA, 5), (PV, 6), (Magasin, 7) }, Polaris, TypeDate);
            string fichier = Type == TImp.Commande
                ? Fichier("orders.edi", "UNB+UNOC:3+FOURN+CLIENT+240502:1200+42'", "UNH+1+ORDERS:D:96A:UN:EAN008'", "BGM+220+CDE2+9'",
                    "DTM+137:20240502:102'", "DTM+2:20240601:102'", "NAD+DP+M1::9'", "RFF+ON:CDE2'",
                    "LIN+1++3000000000011:EN'", "QTY+21:4:PCE'", "PRI+AAA:12.5::NTP'", "PRI+AAA:25::SRP'", "UNS+S'", "UNT+12+1'", "UNZ+1+42'")
                : Fichier("cde.csv", "CDE2;20240601;3000000000011;4;12.50;25;M1");
            Imp(Type, op).Importer(fichier, Progress);

            // Both layouts give one new order, 101, whose tag is stored in lower case.
            Assert.Equal(new[] { "101|cde2|1|7|1|N" }, Lignes("SELECT no_entcde, tag, no_magasin, no_fournisseur, no_collection, type_cde FROM entcde WHERE no_entcde > 1"));
            // The order line is on criterion 1, size 1, with date 2024-06-01.
            Assert.Equal(new[] { "101|1|1|4|12.5000|25.0000|25.0000|2024-06-01" },
                Lignes("SELECT no_entcde, no_critmod, no_libtaille, qte, pa_hc, pa, pv, date_liv::text FROM ligcde"));

            var o = Option(TImp.RecCde, "TXT", new[] { (Magasin, 1), (Gencod, 2), (Qte, 3), (EnteteCde, 4) }, Polaris);
            // The reception names the order as CDE2 in upper case and is expected to find order
            // 101, matched against the lower-case tag.
            new IRecCde(Replicateur(o), UserParams, o, "1", "1", "", "1", Date, 1, 0, false, "").Importer(Fichier("r.csv", "M1;3000000000011;4;CDE2"), Progress);
            Assert.Equal(new[] { "101" }, Lignes("SELECT no_entcde FROM entmvt"));
        }

        [Fact]
        public void Acquittement_ConfirmeLesLignesDeLaCommande()
        {
            // The setup gives order 1 two lines of 5 units, sizes 1 and 2, in store 1.
            Execute("UPDATE entcde SET no_magasin = 1; INSERT INTO ligcde (no_entcde, no_critmod, no_libtaille, qte) VALUES (1, 1, 1, 5), (1, 1, 2, 5)");
            var op = Option(TImp.AcquittementCde, "TXT", new[] { (EnteteCde, 1), (Gencod, 2), (Qte, 3), (DateLiv, 4) }, TypeDate);
            // The three lines are: a confirmation of 3 with a date, a confirmation of 0 with no
            // date, and a line for an order that does not exist.
            Imp(TImp.AcquittementCde, op).Importer(Fichier("ack.csv", "CDE1;3000000000011;3;20240610", "CDE1;3000000000028;0;", "CDE9;3000000000011;1;"), Progress);

            // Quantity 0 is stored as confirmed. A missing date leaves date_confirmee empty.
            Assert.Equal(new[] { "1|5|3|2024-06-10", "2|5|0|" }, Lignes("SELECT no_libtaille, qte, qte_confirmee, date_confirmee::text FROM ligcde ORDER BY no_libtaille"));
            // The unknown order appears in lower case in the message.
            Assert.Contains("Error : La commande (cde9) n'existe pas", Log.Lignes);
        }

        [Fact]
        public void Transfert_SortieDeEEntreeDansR()
        {
            // The setup adds store 2 and article 3 there, for criterion 1 size 1, with stock 0.
            Execute("INSERT INTO magasin (no_magasin, code_magasin) VALUES (2, 'M2'); INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, pa_hc, stock) VALUES (3, 1, 1, 2, 10, 0)");
            var op = Option(TImp.Transfert, "TXT", new[] { (Gencod, 1), (Qte, 2) });
            // The first two lines share a code and total 3. The third code has no article in store
            // 2.
            Imp(TImp.Transfert, op).Importer(Fichier("tr.csv", "3000000000011;2", "3000000000011;1", "3000000000028;1"), Progress);

            // Two movements are expected, one per store, each linking to the other store and each
            // of 3 units at price 10: an exit from article 1 and an entry into article 3.
            Assert.Equal(new[] { "128|1|2|2024-05-02|TR|1|3|10.0000", "64|2|1|2024-05-02|TR|3|3|10.0000" },
                Lignes("SELECT typeent, no_magasin, no_magasin_lie, datevaleur::text, type_mvt, no_article, qt_mvt, pa FROM mvtmagasin " +
                       "JOIN mvtlig USING(no_mvtmagasin) JOIN mvtdet USING(no_mvtlig) ORDER BY no_mvtmagasin"));
            // Article 1 ends at 2 after the 3 units leave, article 3 at 3, and article 2 is
            // unchanged at 5.
            Assert.Equal(new[] { "2", "5", "3" }, Lignes("SELECT stock FROM article ORDER BY no_article"));
            Assert.Contains("Error : Le code (3000000000028) n'a pas d'article dans le magasin 2", Log.Lignes);
        }

        [Fact]
        public void Prix_ParModele()
        {
            var op = Option(TImp.ChangementPrix, "TXT", new[] { (Code_modele, 1), (PV, 2) }, (OptionImportion.RechercheModele, "True"));
            // The price is given per model, so every article of MOD1 takes 29.90.
            Imp(TImp.ChangementPrix, op).Importer(Fichier("prix.csv", "MOD1;29.90"), Progress);

            // Only the sale price changes; the purchase price stays 10.
            Assert.Equal(new[] { "29.9000|10.0000", "29.9000|10.0000" }, Lignes("SELECT pva, pa_hc FROM article ORDER BY no_article"));
        }

        [Theory]
        [InlineData(false, 3)]
        [InlineData(true, 5)]
        public void Vente_EtStock(bool SansModifStock, int Stock)
        {
            var op = Option(TImp.Vente, "TXT", new[] { (Magasin, 1), (Gencod, 2), (Qte, 3), (PV, 4), (DateLiv, 5) }, Polaris, TypeDate);
            // One sale of 2 units of code 3000000000011 in store M1.
            Imp(TImp.Vente, op, SansModifStock).Importer(Fichier("vte.csv", "M1;3000000000011;2;19.90;20240502"), Progress);

            // The "4" and "9" passed to IVente appear as no_sous_famille and no_vendeur on the
            // sale.
            Assert.Equal(new[] { "1|1|2|19.9000|2024-05-02|2|4|9" }, Lignes("SELECT no_article, no_magasin, qt_vte, pv, date_vte::text, maj, no_sous_famille, no_vendeur FROM detvte"));
            // A normal sale takes stock from 5 to 3. With SansModifStock it stays at 5.
            Assert.Equal(Stock, Valeur<int>("SELECT stock FROM article WHERE no_article = 1"));
        }

        [Fact]
        public void Inventaire_LesLecturesCumulees()
        {
            var op = Option(TImp.Inventaire, "TXT", new[] { (Magasin, 1), (Gencod, 2) }, Polaris);
            // Each line is one scan of a code, so code 1 read twice counts 2.
            Imp(TImp.Inventaire, op).Importer(Fichier("inv.csv", "M1;3000000000011", "M1;3000000000011", "M1;3000000000028"), Progress);

            // A single inventory is created for store 1, labelled after the file name.
            Assert.Equal(new[] { "1|1|Importation du fichier inv.csv" }, Lignes("SELECT no_inventaire, no_magasin, libelle FROM inventaire"));
            Assert.Equal(new[] { "1|2", "2|1" }, Lignes("SELECT no_article, qte FROM inventairedet ORDER BY no_article"));
        }

        [Theory]
        [InlineData(TImp.Commande, "ligcde")]
        [InlineData(TImp.Transfert, "mvtmagasin")]
        [InlineData(TImp.ChangementPrix, "article WHERE pva <> 20")]
        [InlineData(TImp.Vente, "detvte")]
        [InlineData(TImp.Inventaire, "inventaire")]
        public void CodeOuMagasinInconnu_MessageEtAucunDocument(TImp Type, string Table)
        {
            // PV and Qte share column 3, so every importer in the theory can read the same
            // two-line file.
            var op = Option(Type, "TXT", new[] { (Magasin, 1), (Gencod, 2), (Qte, 3), (PV, 3) }, Polaris);
            // ZZ fails on the store and 999 fails on the code, so neither line is valid.
            Imp(Type, op).Importer(Fichier("err.csv", "ZZ;3000000000011;1", "M1;999;1"), Progress);

            Assert.Contains("Error : Le code magasin (ZZ) n'est pas défini", Log.Lignes);
            Assert.Contains("Error : Le code ou le modèle (999) n'existe pas dans la base", Log.Lignes);
            // For prices, the table argument carries a WHERE clause, so only changed prices are
            // counted.
            Assert.Equal(0L, Valeur<long>("SELECT count(*) FROM " + Table));
        }
    }
}
