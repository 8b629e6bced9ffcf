/*
 * Checks the imports that write one table row per file line, from clients to web descriptions.
 * Each test maps fields to columns, builds the matching Extracteur subclass on a fresh replicator,
 * and feeds it a small semicolon-separated file. It then reads the rows written back with SQL. Opt
 * numbers the fields 1, 2, 3… in the order given and always sets MagasinPolaris to "True", so
 * store codes such as M1 resolve to store 1. The last test shows that an unknown store, model,
 * size, client, code or criterion is logged as an error and writes nothing.
 */
using System.Linq;
using mellaNia.Common;
using mellaNia.Importateur;
using mellaNia.Utilitaire;
using Xunit;
using static mellaNia.Common.ChampDImportation;

namespace Tests.Referencier
{
    /// <summary>Les importations ligne à ligne (clients, disponibilités, colis, budgets, objectifs, chèques cadeaux, réservations,
    /// changements de modèle, descriptions), par Importer comme la tâche planifiée.</summary>
    public class LignesTests : BaseDeTest
    {
        /// <summary>Les paramètres du type : les champs dans l'ordre des colonnes, le magasin par son code de l'ERP.</summary>
        OptionImp Opt(TImp Type, params ChampDImportation[] Champs) =>
            Option(Type, "TXT", Champs.Select((c, i) => (c, i + 1)).ToArray(), (OptionImportion.MagasinPolaris, "True"));

        /// <summary>
        /// Every file in this class is named f.csv. Its lines must follow the column order chosen
        /// with Opt.
        /// </summary>
        void Importer(Extracteur Importateur, params string[] Lignes) => Importateur.Importer(Fichier("f.csv", Lignes), Progress);

        [Fact]
        public void Client_CreeOuMetAJourLesClientsDuMagasin()
        {
            // Code_Client is the key within the store: the third line repeats C1, so it is
            // expected to update that client rather than add a second one.
            var option = Opt(TImp.Client, Code_Client, Nom, Prenom, Email);
            var client = new IClient(Replicateur(option), UserParams, option, "1", "1");
            // The result keeps the later name, Dupond. C2's missing email stays an empty column.
            Importer(client, "C1;Dupont;Jean;jean@exemple.fr", "C2;Martin;Paul;", "C1;Dupond;Jean;jean@exemple.fr");

            Assert.Equal(new[] { "1|C1|Dupond|Jean|jean@exemple.fr", "1|C2|Martin|Paul|" }, Lignes("SELECT no_magasin, code_client, nom, prenom, email FROM client ORDER BY code_client"));
            // OptionImp is expected to expose the very instance passed to the constructor, not a
            // copy.
            Assert.Same(option, client.OptionImp);
        }

        [Fact]
        public void Dispo_ParCritereDuModeleEtTaille()
        {
            // MOD1 is expected to resolve to criterion 1 and size M to no_libtaille 2. M is also
            // kept as the supplier label.
            var option = Opt(TImp.Disponibilite, Code_modele, Taille, TypeDispo, StockFounisseur, DateDispo);
            // The dd/MM/yyyy value 01/06/2024 is expected to land as 2024-06-01.
            Importer(new IDispo(Replicateur(option), UserParams, option, "1", ""), "MOD1;M;2;15;01/06/2024");

            Assert.Equal(new[] { "1|2|M|2|15|2024-06-01" }, Lignes("SELECT no_critmod, no_libtaille, libellefour, typedispo, stockfourn, to_char(datedispo, 'YYYY-MM-DD') FROM dispotaille"));
        }

        [Fact]
        public void Colis_GrillesParLibelle()
        {
            var option = Opt(TImp.Colis, NomGrille, Poids, Longueur, Largeur, Hauteur);
            Importer(new IColis(Replicateur(option), UserParams, option, "1"), "Petit;1.5;30;20;10", "Grand;4;60;40;40");

            // The order is by label, so Grand comes before Petit. Weights are expected with three
            // decimals: 1.5 becomes 1.500 and 4 becomes 4.000.
            Assert.Equal(new[] { "Grand|4.000|60|40|40", "Petit|1.500|30|20|10" }, Lignes("SELECT libelle, poids, longueur, largeur, hauteur FROM colisgrille ORDER BY libelle"));
        }

        [Fact]
        public void Colis_ChampEnColonneZeroInactifEtGuillemetDansLeLibelle()
        {
            // Poids is mapped to column 0, which leaves it unread, while Longueur takes the second
            // value in the line.
            var option = Option(TImp.Colis, "TXT", new[] { (NomGrille, 1), (Poids, 0), (Longueur, 2) });
            Importer(new IColis(Replicateur(option), UserParams, option, "1"), "Ecran 24\";60");

            // The expected row keeps the quote inside the label as is, leaves poids empty and
            // takes 60 for longueur.
            Assert.Equal(new[] { "Ecran 24\"||60" }, Lignes("SELECT libelle, poids, longueur FROM colisgrille"));
        }

        [Theory]
        [InlineData(TImp.Budget, false, "1000.0000")]
        [InlineData(TImp.Objectif, true, "2000.0000")]
        public void BudgetEtObjectif_ParMagasinEtPeriode(TImp Type, bool ForcerMonnaies, string Montant)
        {
            // Budget and objectif share the same four columns. The table to read is the enum name
            // in lower case.
            var option = Opt(Type, Magasin, DateDebut, DateFin, ChampDImportation.Montant);
            var r = Replicateur(option);
            // The file holds the same 1000 in both cases. With ForcerMonnaies set, objectif is
            // expected at 2000.0000, so the flag changes the stored amount; budget keeps the
            // amount as read.
            Importer(Type == TImp.Budget ? new IBudget(r, UserParams, option, "1", ForcerMonnaies, "2") : new IObjectif(r, UserParams, option, "1", ForcerMonnaies, "2"),
                     "M1;01/01/2024;31/01/2024;1000");

            Assert.Equal(new[] { "1|2024-01-01|2024-01-31|" + Montant },
                Lignes($"SELECT no_magasin, to_char(date_debut, 'YYYY-MM-DD'), to_char(date_fin, 'YYYY-MM-DD'), montant FROM {Type.ToString().ToLower()}"));
        }

        [Fact]
        public void ChequeCad_ParNumero()
        {
            // DateDebut is mapped, but only DateFin shows up, as date_validite 2024-12-31. The
            // amount 50 is stored as 50.0000.
            var option = Opt(TImp.ChequeCad, Gencod, Magasin, ChampDImportation.Montant, DateDebut, DateFin);
            Importer(new IChequeCad(Replicateur(option), UserParams, option, "1"), "CHQ1;M1;50;01/01/2024;31/12/2024");

            Assert.Equal(new[] { "CHQ1|1|50.0000|2024-12-31" }, Lignes("SELECT numero, no_magasin, montant, to_char(date_validite, 'YYYY-MM-DD') FROM chequecad"));
        }

        [Fact]
        public void Reservation_DuClientSurLArticleDuMagasin()
        {
            // The client is created with no_client 5 so the assertion can check that the code C1
            // was looked up in store 1.
            Execute("INSERT INTO client (no_client, no_magasin, code_client) VALUES (5, 1, 'C1')");
            var option = Opt(TImp.Reservation, Magasin, Code_Client, Gencod, Qte, DateDebut);
            Importer(new IReservation(Replicateur(option), UserParams, option, "1"), "M1;C1;3000000000028;2;02/05/2024");

            // The code 3000000000028 is expected to resolve to article 2. The date 02/05/2024 is
            // read day first.
            Assert.Equal(new[] { "1|5|2|2|2024-05-02" }, Lignes("SELECT no_magasin, no_client, no_article, qte, to_char(date_reservation, 'YYYY-MM-DD') FROM reservation"));
        }

        [Fact]
        public void ChangementDeModele_CodeArticlesEtDisponibiliteVersLeCritereDeMemeLibelle()
        {
            // The setup adds model MOD2 with a criterion labelled Bleu. It also links code 1 to
            // availability row 1, which belongs to criterion 1, so the move has both code articles
            // and availability to carry.
            Execute(@"INSERT INTO modele (no_modele, code_modele) VALUES (2, 'MOD2'); INSERT INTO critmod (no_critmod, no_modele, libelle) VALUES (2, 2, 'Bleu');
                INSERT INTO dispotaille (no_dispotaille, no_critmod, no_libtaille) VALUES (1, 1, 1); UPDATE critcode SET no_dispotaille = 1 WHERE no_code = 1");
            var option = Opt(TImp.ChangementDeModele, Gencod, Code_modele);
            // Code 3000000000011 is sent to MOD2, where the criterion with the same label is
            // number 2.
            Importer(new IChangementDeModele(Replicateur(option), UserParams, option, "1"), "3000000000011;MOD2");

            // Only code 1 moves to criterion 2; code 2 stays on criterion 1.
            Assert.Equal(new[] { "1|2", "2|1" }, Lignes("SELECT no_code, no_critmod FROM critcode ORDER BY no_code"));
            // Article 1 follows its code to criterion 2.
            Assert.Equal(new[] { "1|2", "2|1" }, Lignes("SELECT no_article, no_critmod FROM article ORDER BY no_article"));
            // The availability row reached from code 1 is expected on criterion 2 as well.
            Assert.Equal(new[] { "1|2" }, Lignes("SELECT no_code, d.no_critmod FROM critcode JOIN dispotaille AS d USING(no_dispotaille)"));
        }

        [Fact]
        public void Description_DuModeleDeLaMarquePourLeSite()
        {
            var option = Opt(TImp.DescriptionInternet, Code_modele, LibModele, ChampDImportation.Description);
            // The constructor argument "3" is expected as no_site. The third field is quoted
            // because it contains a semicolon; it must arrive whole and without its quotes.
            Importer(new IDescription(Replicateur(option), UserParams, option, "1", "", "3"), "MOD1;Chemise en lin;\"<p>Légère; fraîche</p>\"");

            Assert.Equal(new[] { "1|3|Chemise en lin|<p>Légère; fraîche</p>" }, Lignes("SELECT no_modele, no_site, libelle, description FROM descriptioninternet"));
        }

        [Fact]
        public void MagasinModeleCodeOuClientInconnu_MessageEtAucuneLigne()
        {
            // Only three fields are mapped, so the 1000 at the end of the line is not read.
            var budget = Option(TImp.Budget, "TXT", new[] { (Magasin, 1), (DateDebut, 2), (DateFin, 3) }); // magasin du fournisseur : ref_magasin
            // ZZ matches no store, which gives the first expected error.
            Importer(new IBudget(Replicateur(budget), UserParams, budget, "1", false, ""), "ZZ;01/01/2024;31/01/2024;1000");
            var dispo = Opt(TImp.Disponibilite, Code_modele, Taille);
            // One file, two errors: MODX is an unknown model, and MOD1 is known but XXL is not a
            // size.
            Importer(new IDispo(Replicateur(dispo), UserParams, dispo, "1", ""), "MODX;M", "MOD1;XXL");
            var resa = Opt(TImp.Reservation, Magasin, Code_Client, Gencod, Qte);
            // CX is not a client of store 1.
            Importer(new IReservation(Replicateur(resa), UserParams, resa, "1"), "M1;CX;3000000000011;1");
            // Client C1 now exists, so the next line fails only on code 999. MOD3 is created with
            // no criterion for the change of model below.
            Execute("INSERT INTO client (no_magasin, code_client) VALUES (1, 'C1'); INSERT INTO modele (no_modele, code_modele) VALUES (3, 'MOD3')");
            Importer(new IReservation(Replicateur(resa), UserParams, resa, "1"), "M1;C1;999;1");
            var changement = Opt(TImp.ChangementDeModele, Gencod, Code_modele);
            // MOD3 has no criterion with the label of code 1's criterion, Bleu, so the change is
            // refused.
            Importer(new IChangementDeModele(Replicateur(changement), UserParams, changement, "1"), "3000000000011;MOD3");

            // The six errors are expected in exactly this order, one per faulty line, across the
            // five imports.
            Assert.Equal(new[] { "Error : Le code magasin (ZZ) n'est pas défini", "Error : Le modèle (MODX) n'existe pas dans la base", "Error : La taille (XXL) n'existe pas dans la base",
                "Error : Le client (CX) n'est pas défini dans le magasin", "Error : Le code (999) n'existe pas dans la base", "Error : Le critère (Bleu) n'existe pas dans le modèle (MOD3)" },
                Log.Lignes.Where(l => l.StartsWith("Error")));
            // The three counts are summed so that a single zero covers budget, dispotaille and
            // reservation.
            Assert.Equal(0L, Valeur<long>("SELECT (SELECT count(*) FROM budget) + (SELECT count(*) FROM dispotaille) + (SELECT count(*) FROM reservation)"));
            // Every code still points to criterion 1, which shows the refused change of model
            // moved nothing.
            Assert.Equal(new[] { "1" }, Lignes("SELECT DISTINCT no_critmod FROM critcode"));
        }
    }
}
