/*
 * Checks the model import in two stages. The Modele importer writes one JSON row per model into
 * tmpmodele, with its sizes and per-store order quantities. UtilitaireTmpModele.Traitement, called
 * through CreerLesModeles, then turns those rows into model, criterion, article and code rows. The
 * constructor prepares store codes 101 and 102, a brand, supplier codes MQA and E24F, and grid G1
 * holding sizes 1 and 2. Champs and FichierModele give the default layout and two-line file. Tests
 * chain import, creation and re-import with RechercheModele to check how an existing model or
 * criterion is found, and use the Load methods to read the created structures back.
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
    /// <summary>Les modèles importés vers la liste du showroom (tmpmodele), puis créés.</summary>
    public class ModelesTests : BaseDeTest
    {
        /// <summary>
        /// These are the default columns. Magasin carries the store code matched against
        /// code_magasin, since MagasinPolaris is set. qteCdeShowroom is that store's order
        /// quantity. Tests that need more fields copy this array into a list and append at column
        /// 12 or 13.
        /// </summary>
        static readonly (ChampDImportation, int)[] Champs =
        {
            (Code_modele, 1), (LibModele, 2), (Niveau1, 3), (Taille, 4), (Gencod, 5), (PA, 6), (PV, 7), (Marque, 8), (Collection, 9), (Magasin, 10), (qteCdeShowroom, 11),
        };

        public ModelesTests()
        {
            // xUnit builds a new instance per test, so this setup runs before each one. Store 1
            // gets code 101 and store 2 code 102, to match the Magasin column. Brand MQA and
            // collection E24F are known only through their ref_ tables. Grid G1 holds sizes 1 and
            // 2, which the S and M lines need to find a grid.
            Execute(@"UPDATE magasin SET code_magasin = '101';
                INSERT INTO magasin (no_magasin, code_magasin, libelle, no_monnaies) VALUES (2, '102', 'Magasin 2', 1);
                INSERT INTO marque (no_marque, code_marque, nom) VALUES (1, 'MA', 'Marque A');
                INSERT INTO ref_marque (no_param_referencier, code_marque, no_marque) VALUES (1, 'MQA', 1);
                INSERT INTO ref_collection (no_param_referencier, code_collection, no_collection) VALUES (1, 'E24F', 1);
                INSERT INTO grille_taille (no_grille_taille, code_grille_taille, libelle) VALUES (1, 'G1', 'Adulte');
                INSERT INTO grille_taille_libtaille (no_grille_taille, no_libtaille) VALUES (1, 1), (1, 2);");
        }

        /// <summary>
        /// Each call builds a fresh replicator from the given options, so a test can vary the
        /// options between two imports.
        /// </summary>
        Extracteur Importeur(OptionImp Option) => IModeleNew.CreateIModele(Replicateur(Option), UserParams, Option, "1", "1", "", "0", new List<string>(), false, "", true);

        /// <summary>
        /// This is the plain import: default columns and no model search.
        /// </summary>
        void Importer(string Fichier) => Importeur(Option(TImp.Modele, "TXT", Champs, (OptionImportion.MagasinPolaris, "True"))).Importer(Fichier, Progress);

        /// <summary>
        /// With no lines given, the default file is two lines of CHEM01 in colour Rouge: size S for
        /// store 101 with quantity 2, and size M for store 102 with quantity 1. Both have price 10
        /// and 25. Its double space in "Chemise  lin" is expected back as a single space.
        /// </summary>
        static string FichierModele(params string[] Lignes) => Fichier("modeles.csv", Lignes.Length > 0 ? Lignes : new[]
        {
            "CHEM01;Chemise  lin;Rouge;S;3100000000015;10;25;MQA;E24F;101;2",
            "CHEM01;Chemise  lin;Rouge;M;3100000000022;10;25;MQA;E24F;102;1",
        });

        [Fact]
        public void Fichier_UneLigneDuShowroomParModele_SansDoublonALaSecondeImportation()
        {
            Importer(FichierModele());
            // The same file is imported a second time to check it updates the existing row.
            Importer(FichierModele());

            // Only one showroom row remains. It holds the label with the double space reduced,
            // Rouge as level 1, and grid, brand and collection all resolved to 1.
            Assert.Equal(new[] { "CHEM01|Chemise lin|Rouge|1|1|1" }, Lignes(@"SELECT modele->>'Code_Modele', modele->>'LibelleModele', modele->'Niveau1'->>'LibellePolaris',
                modele->'GrilleTaille'->>'No', no_marque, no_collection FROM tmpmodele"));
            // Each file line becomes an entry of Tailles, and each entry carries its own
            // CdeMagasins list with the store code and quantity.
            Assert.Equal(new[] { "3100000000015|S|101|2", "3100000000022|M|102|1" }, Lignes(@"SELECT t->>'Gencod', t->>'Taille', c->>'CodeMagasin', c->>'Qte'
                FROM tmpmodele, jsonb_array_elements(modele->'Tailles') t, jsonb_array_elements(t->'CdeMagasins') c ORDER BY 1"));
            // The second import is expected to log a change of the existing group CHEM01.
            Assert.Contains(Log.Lignes, l => l.StartsWith("Info : Modification du groupe : CHEM01"));
        }

        /// <summary>Catégorie et niveau créés par construction : de la valeur de leur propre colonne.</summary>
        [Fact]
        public void CreationCategorieEtNiveau_ConstruitsDeLeurColonne()
        {
            Execute(@"INSERT INTO categorie1 (no_categorie1, code_categorie1, libelle) VALUES (5, 'HOM', 'Homme');
                INSERT INTO ref_categorie1 (no_param_referencier, code_categorie1, no_categorie1) VALUES (1, 'C-HOM', 5);");
            // The category pattern C-{0} turns HOM into C-HOM, which ref_categorie1 maps to
            // category 5. The level pattern "{0} lin" is fed the Niveau1 column, Rouge, not the
            // category value.
            Importeur(Option(TImp.Modele, "TXT", new List<(ChampDImportation, int)>(Champs) { (Categorie1, 12) }.ToArray(), (OptionImportion.MagasinPolaris, "True"),
                (OptionImportion.CreationCategorie1, "True"), (OptionImportion.ConstructionLibelleCategorie1, "C-{0}"),
                (OptionImportion.CreationNiveau1, "True"), (OptionImportion.ConstructionLibelleNiveau1, "{0} lin"))).Importer(
                FichierModele("CHEM01;Chemise  lin;Rouge;S;3100000000015;10;25;MQA;E24F;101;2;HOM"), Progress);

            // The expected row is 5 for the category and "Rouge lin" for the level.
            Assert.Equal(new[] { "5|Rouge lin" }, Lignes("SELECT modele->'Categorie1'->>'No', modele->'Niveau1'->>'LibellePolaris' FROM tmpmodele"));
        }

        /// <summary>Deux modèles du même code, aucun critère du niveau lu : le modèle de la collection la plus récente est pris.</summary>
        [Fact]
        public void ModelesDuMemeCode_SansCritereDuNiveau_LeModeleLePlusRecent()
        {
            Importer(FichierModele());
            CreerLesModeles();
            // The setup adds model 102, a copy of model 101 under the same code. Its only
            // criterion is Vert, in collection 2 dated 2025.
            Execute(@"INSERT INTO collection (no_collection, code_collection, libelle, date_debut, date_fin) VALUES (2, 'E25', 'Eté 2025', '2025-01-01', '2025-12-31');
                INSERT INTO niveau1 (no_niveau1, libelle) VALUES (50, 'Vert');
                INSERT INTO modele (no_modele, code_modele, libelle, no_marque, no_classification, no_categorie1, no_categorie2, no_categorie3, no_categorie4, no_grille_taille)
                    SELECT 102, code_modele, libelle, no_marque, no_classification, no_categorie1, no_categorie2, no_categorie3, no_categorie4, no_grille_taille FROM modele WHERE no_modele = 101;
                INSERT INTO critmod (no_critmod, no_modele, libelle, no_collection, no_niveau1) VALUES (102, 102, 'Vert', 2, 50);");
            // The file asks for colour Bleu, which neither model has, so the search cannot choose
            // by criterion.
            Importeur(Option(TImp.Modele, "TXT", Champs, (OptionImportion.MagasinPolaris, "True"), (OptionImportion.RechercheModele, "True"))).Importer(
                FichierModele("CHEM01;Chemise  lin;Bleu;S;3100000000015;10;25;MQA;E24F;101;2"), Progress);

            // The log line records that no model could be chosen by criterion.
            Assert.Contains(Log.Lignes, l => l.Contains("Impossible de trouver le bon modèle par le critère"));
            // The row is expected to point to model 102, the one whose criterion belongs to the
            // 2025 collection.
            Assert.Equal(new[] { "102" }, Lignes("SELECT no_modele FROM tmpmodele WHERE modele->'Niveau1'->>'LibellePolaris' = 'Bleu'"));
        }

        /// <summary>Showroom seul : parmi les critères du modèle, seul celui de la liste du showroom est retenu.</summary>
        [Fact]
        public void ShowroomSeul_LeCritereDuShowroom()
        {
            Importer(FichierModele());
            CreerLesModeles();
            // This re-import with RechercheModele attaches the showroom row to the existing model
            // and criterion 101 before a competing criterion exists.
            Importeur(Option(TImp.Modele, "TXT", Champs, (OptionImportion.MagasinPolaris, "True"), (OptionImportion.RechercheModele, "True"))).Importer(FichierModele(), Progress);
            // Criterion 102 is added to model 101. It has the same four levels as criterion 101
            // but collection H23 of 2023, so only the criterion already on the showroom row tells
            // them apart.
            Execute(@"INSERT INTO collection (no_collection, code_collection, libelle, date_debut, date_fin) VALUES (2, 'H23', 'Hiver 2023', '2023-01-01', '2023-12-31');
                INSERT INTO critmod (no_critmod, no_modele, no_collection, no_niveau1, no_niveau2, no_niveau3, no_niveau4)
                    SELECT 102, 101, 2, no_niveau1, no_niveau2, no_niveau3, no_niveau4 FROM critmod WHERE no_critmod = 101;");
            Importeur(Option(TImp.Modele, "TXT", Champs, (OptionImportion.MagasinPolaris, "True"), (OptionImportion.RechercheModele, "True"), (OptionImportion.ShowroomOnly, "True"))).Importer(
                FichierModele(), Progress);

            // With ShowroomOnly, the row keeps criterion 101 and no error is logged.
            Assert.Equal(new[] { "101|101" }, Lignes("SELECT no_modele, no_critmod FROM tmpmodele"));
            Assert.DoesNotContain(Log.Lignes, l => l.StartsWith("Error"));
        }

        /// <summary>Hors des codes connus, le modèle est retrouvé par son code et les filtres du modèle (classification comprise).</summary>
        [Fact]
        public void AutresGencods_LigneDuShowroomRetrouveeParLaClassification()
        {
            // Supplier code RFS1 maps to sub-family 5. It is read from the Groupe3 column added at
            // column 12.
            Execute(@"INSERT INTO sous_famille (no_sous_famille, code_sous_famille, libelle) VALUES (5, 'SF', 'Chemises');
                INSERT INTO ref_sous_famille (no_param_referencier, code_sous_famille, no_sous_famille) VALUES (1, 'RFS1', 5);");
            OptionImp option = Option(TImp.Modele, "TXT", new List<(ChampDImportation, int)>(Champs) { (Groupe3, 12) }.ToArray(), (OptionImportion.MagasinPolaris, "True"));
            Importeur(option).Importer(FichierModele("CHEM01;Chemise  lin;Rouge;S;3100000000015;10;25;MQA;E24F;101;2;RFS1"), Progress);
            // This file differs from the previous one only by its new gencod 3100000000039.
            Importeur(option).Importer(FichierModele("CHEM01;Chemise  lin;Rouge;S;3100000000039;10;25;MQA;E24F;101;2;RFS1"), Progress);

            // A single row is left, with classification 5, so the second line joined the existing
            // row instead of adding one.
            Assert.Equal(new[] { "5" }, Lignes("SELECT no_classification FROM tmpmodele"));
        }

        /// <summary>Les lignes du showroom datées de plus d'une minute deviennent des modèles.</summary>
        bool CreerLesModeles()
        {
            // Backdating by two minutes lets Traitement pick up rows just written by the same
            // test.
            Execute("UPDATE tmpmodele SET datemodele = now() - interval '2 minutes'");
            // The replicator context is disposed once Traitement returns. Its bool result is
            // asserted true where creation must succeed.
            using (var ctx = new RepGestionBase.ContexteReplicateur(Connection, UserParams, new RepGestionBase.RepEnvironment()))
                return UtilitaireTmpModele.Traitement(ctx);
        }

        [Fact]
        public void Showroom_ModeleCritereArticlesParMagasinEtTailleCodes()
        {
            Importer(FichierModele());
            Assert.True(CreerLesModeles());

            // The new model takes number 101, since 1 is already taken.
            Assert.Equal(new[] { "101|CHEM01|Chemise lin|1|1" }, Lignes("SELECT no_modele, code_modele, libelle, no_marque, no_grille_taille FROM modele WHERE no_modele > 1"));
            // Level 1 is a niveau1 row labelled Rouge, and the criterion is in collection 1.
            Assert.Equal(new[] { "101|101|Rouge|1" }, Lignes("SELECT no_critmod, no_modele, n.libelle, no_collection FROM critmod JOIN niveau1 AS n USING(no_niveau1)"));
            // Four articles are expected, store 1 or 2 by size 1 or 2, each with price 10 and 25.
            // S was ordered only for 101 and M only for 102, yet both sizes exist in both stores.
            Assert.Equal(new[] { "1-1,1-2,2-1,2-2" }, Lignes("SELECT string_agg(no_magasin || '-' || no_libtaille, ',' ORDER BY 1) FROM article WHERE no_critmod = 101 AND pa_hc = 10 AND pva = 25"));
            // Each gencod is stored as a code of type 1. Its critcode row carries the size and
            // reaches an availability row.
            Assert.Equal(new[] { "3100000000015|1|1", "3100000000022|1|2" },
                Lignes("SELECT c.code, c.type, cc.no_libtaille FROM code AS c JOIN critcode AS cc USING(no_code) JOIN dispotaille AS d USING(no_dispotaille) WHERE cc.no_critmod = 101 ORDER BY 1"));
            // After processing, the showroom row has no error text and no date, and
            // auto_importation is False.
            Assert.Equal(new[] { "||False" }, Lignes("SELECT erreur, datemodele, auto_importation FROM tmpmodele"));
        }

        /// <summary>Le fournisseur renvoie son catalogue à d'autres prix : le modèle est retrouvé par son code, ses magasins restent ceux du fichier.</summary>
        [Fact]
        public void Reimportation_ModeleRetrouve_NiArticleNiMagasinEnPlus()
        {
            // Both lines order for store 102 only.
            Importer(FichierModele("CHEM01;Chemise  lin;Rouge;S;3100000000015;10;25;MQA;E24F;102;2", "CHEM01;Chemise  lin;Rouge;M;3100000000022;10;25;MQA;E24F;102;1"));
            CreerLesModeles();
            // The catalogue comes back with prices 11 and 27 and RechercheModele on, so the model
            // is looked up by its code.
            Importeur(Option(TImp.Modele, "TXT", Champs, (OptionImportion.MagasinPolaris, "True"), (OptionImportion.RechercheModele, "True"))).Importer(
                FichierModele("CHEM01;Chemise  lin;Rouge;S;3100000000015;11;27;MQA;E24F;102;2", "CHEM01;Chemise  lin;Rouge;M;3100000000022;11;27;MQA;E24F;102;1"), Progress);
            Assert.True(CreerLesModeles());

            // The row is expected to point back to model 101 and criterion 101 instead of a new
            // model.
            Assert.Equal(new[] { "101|101" }, Lignes("SELECT no_modele, no_critmod FROM tmpmodele"));
            // The articles are still store 2 by sizes 1 and 2: nothing was added for store 1 or
            // for the new prices.
            Assert.Equal(new[] { "2-1,2-2" }, Lignes("SELECT string_agg(no_magasin || '-' || no_libtaille, ',' ORDER BY no_magasin, no_libtaille) FROM article WHERE no_critmod > 1"));
        }

        [Fact]
        public void Chargement_RendLaStructureDesLignesCreees()
        {
            Importer(FichierModele());
            CreerLesModeles();
            // ContexteMetier is created without a using block here.
            var ctx = new RepGestionBase.ContexteMetier(Connection, UserParams);

            IModeleNew.StructureModele modele = IModeleNew.LoadModele(ctx, 101);
            // Brand and grid come back with both their number and their label.
            Assert.Equal("CHEM01|Chemise lin|1|Marque A|1|Adulte", string.Join("|", modele.Code_Modele, modele.LibelleModele, modele.Marque.No, modele.Marque.LibellePolaris, modele.GrilleTaille.No, modele.GrilleTaille.LibellePolaris));
            IModeleNew.StructureModele critere = IModeleNew.LoadCritmod(ctx, 101, 2);
            // Criterion 101 is read with 2 as the second argument. The prices 10 and 25 come back
            // with four decimals.
            Assert.Equal("101|Rouge|1|10.0000|25.0000", string.Join("|", critere.No_CritMod, critere.Niveau1.LibellePolaris, critere.Collection.No, critere.PCF, critere.Pv));
            // Sizes come back in lower case and sorted, m before s, each with its gencod.
            Assert.Equal(new[] { "m|3100000000022", "s|3100000000015" }, Array.ConvertAll(critere.Tailles, t => t.Taille + "|" + t.Gencod));
            IModeleNew.StructureModele grille = IModeleNew.LoadModeleGrille(ctx, 101, new IModeleNew.StructureModele());
            // LoadModeleGrille is given an empty structure and fills its Tailles with the sizes of
            // model 101's grid.
            Assert.Equal(new[] { "m", "s" }, Array.ConvertAll(grille.Tailles, t => t.Taille));
        }

        [Fact]
        public void FichierEanCom_LesLignesLINDeviennentUnModeleDuShowroom()
        {
            // This is the EDI variant: the same fields, read from segments of the PRICAT message
            // instead of numbered text columns.
            var option = Option(TImp.Modele, "EDI", new[] { (Code_modele, 1), (Niveau1, 4), (Taille, 9), (Gencod, 10), (PA, 11), (PV, 12), (Marque, 14), (Collection, 15) });
            // Lin builds the segment group of one article. Only the gencod and the size change,
            // while model PANT02, brand MQA, colour Bleu, collection E24F and prices 12 and 30
            // repeat.
            string Lin(int n, string Gencod, string Taille) =>
                $"LIN+{n}++{Gencod}:EN'PIA+5+PANT02:SA'PIA+5+MQA:GU'PIA+5+{Taille}:SZ'PIA+5+Bleu:CL'IMD+C+XX6+:::E24F'PRI+AAA:12::NTP'PRI+AAA:30::SRP'";
            // The envelope segments (UNA, UNB, UNH, BGM, UNS, UNT, UNZ) surround two LIN groups.
            Importeur(option).Importer(Fichier("pricat.edi", "UNA:+.? '", "UNB+UNOC:3+FOURN+CLIENT+240502:1200+43'", "UNH+1+PRICAT:D:96A:UN:EAN008'", "BGM+9+CAT1+9'",
                Lin(1, "3100000000039", "S"), Lin(2, "3100000000046", "M"), "UNS+S'", "UNT+20+1'", "UNZ+1+43'"), Progress);

            // The two LIN groups are expected to form one showroom row with two sizes. COALESCE
            // accepts each price either on the size or on the model.
            Assert.Equal(new[] { "PANT02|Bleu|1|1|3100000000039 S 12.0 30.0,3100000000046 M 12.0 30.0" }, Lignes(@"SELECT modele->>'Code_Modele', modele->'Niveau1'->>'LibellePolaris', no_marque, no_collection,
                (SELECT string_agg(concat_ws(' ', t->>'Gencod', t->>'Taille', COALESCE(t->>'PCF', modele->>'PCF'), COALESCE(t->>'Pv', modele->>'Pv')), ',' ORDER BY t->>'Gencod') FROM jsonb_array_elements(modele->'Tailles') AS t)
                FROM tmpmodele"));
        }

        [Fact]
        public void MarqueOuCollectionInconnueOuSansGrille_MessagesEtAucunModele()
        {
            // VES01 has an unknown brand, VES02 an unknown collection, and VES03 a size XL that no
            // grid contains.
            Importer(FichierModele("VES01;Veste;Noir;S;3100000000053;40;90;ZZZ;E24F;101;1", "VES02;Veste;Noir;S;3100000000060;40;90;MQA;H99;101;1",
                "VES03;Veste;Noir;XL;3100000000077;40;90;MQA;E24F;101;1"));
            CreerLesModeles();

            Assert.Contains("Error : Le code marque (ZZZ) n'est pas défini", Log.Lignes);
            Assert.Contains("Error : Le code collection (H99) n'est pas défini", Log.Lignes);
            // The grid error is only found at creation, after VES03 was accepted into the
            // showroom.
            Assert.Contains("Error : Aucune grille de taille ne contient les tailles (XL) du modèle VES03-Noir", Log.Lignes);
            // Only VES03 reaches tmpmodele. Its error text is kept on the row.
            Assert.Equal(new[] { "VES03|VES03-Noir<br/>Erreur d'importation de : VES03-Noir<br/>16777319 : Grille de taille" }, Lignes("SELECT modele->>'Code_Modele', erreur FROM tmpmodele"));
            // Only the model that was there before remains.
            Assert.Equal(1L, Valeur<long>("SELECT count(*) FROM modele"));
            // The unknown brand code ZZZ is expected to be recorded in ref_marque with no brand
            // number.
            Assert.Equal(new[] { "ZZZ|" }, Lignes("SELECT code_marque, no_marque FROM ref_marque WHERE code_marque = 'ZZZ'"));
        }

        /// <summary>La seconde importation met à jour la ligne du showroom : une taille sans commande n'y est pas doublée, la taille franco est signalée, la date de commande est la nouvelle.</summary>
        [Fact]
        public void Showroom_TailleSansCommandeUneFois_TailleFrancoSignalee()
        {
            var champs = new List<(ChampDImportation, int)>(Champs) { (FCoef, 12), (dateCdeShowroom, 13) }.ToArray();
            // The two lines are imported twice, first dated 01/03/2024, then 15/04/2024.
            foreach (string date in new[] { "01/03/2024", "15/04/2024" })
                Importeur(Option(TImp.Modele, "TXT", champs, (OptionImportion.MagasinPolaris, "True"))).Importer(FichierModele(
                    "CHEM01;Chemise  lin;Rouge;S;3100000000015;10;25;MQA;E24F;101;2;1.5;" + date, "CHEM01;Chemise  lin;Rouge;M;3100000000022;10;25;MQA;E24F;;;0;" + date), Progress);

            // Each size appears once after the two imports.
            Assert.Equal(new[] { "3100000000015|S", "3100000000022|M" }, Lignes("SELECT t->>'Gencod', t->>'Taille' FROM tmpmodele, jsonb_array_elements(modele->'Tailles') t ORDER BY 1"));
            // The flag is true and the order date is the second one, 2024-04-15.
            Assert.Equal(new[] { "true|2024-04-15" }, Lignes("SELECT modele->>'isFTaille', modele->>'Dateprecde' FROM tmpmodele"));
        }

        /// <summary>Les tailles aux prix du modèle ne le font pas passer en prix par taille ; une taille donnée par son seul libellé fournisseur est retrouvée.</summary>
        [Fact]
        public void Creation_PrixDuModele_TailleParLibelleFournisseur()
        {
            Importer(FichierModele());
            Assert.True(CreerLesModeles());
            // Both sizes were at the model's prices 10 and 25, so pm stays False.
            Assert.Equal(new[] { "False" }, Lignes("SELECT pm FROM critmod WHERE no_critmod = 101"));

            // Supplier label FS is tied to size 1 of criterion 1 only through this availability
            // row.
            Execute("INSERT INTO dispotaille (no_critmod, no_libtaille, libellefour) VALUES (1, 1, 'FS')");
            // The structure is filled by hand for the existing model MOD1 and criterion 1, with a
            // single target store 2.
            var modele = new IModeleNew.StructureModele { Code_Modele = "MOD1", No_Modele = 1, No_CritMod = 1, Pv = 20, PCF = 10 };
            modele.GrilleTaille.No = 1;
            modele.NoMagasins.Add(new GroupRef { No = 2 });
            // The size is given only by its supplier label, with no Taille or Gencod.
            modele.Tailles = new[] { new IModeleNew.structureTaille { TailleFour = "FS" } };
            // An empty string is the expected result of a successful creation.
            Assert.Equal("", IModeleNew.CreationModele(new RepGestionBase.ContexteMetier(Connection, UserParams), modele, false));
            // FS was resolved to size 1, and the article was created in store 2.
            Assert.Equal(new[] { "1" }, Lignes("SELECT no_libtaille FROM article WHERE no_critmod = 1 AND no_magasin = 2"));
        }

        /// <summary>Un modèle sans marque, catégorie, pays ni grille se charge avec ces numéros vides.</summary>
        [Fact]
        public void Chargement_ModeleSansReferences_NumerosVides()
        {
            IModeleNew.StructureModele modele = IModeleNew.LoadModele(new RepGestionBase.ContexteMetier(Connection, UserParams), 1);

            Assert.Equal("MOD1", modele.Code_Modele);
            // Each reference of the pre-existing model 1 is expected to have a null number.
            Assert.All(new[] { modele.Marque, modele.Fournisseur, modele.Categorie1, modele.Categorie4, modele.Pays, modele.GrilleTaille }, g => Assert.Null(g.No));
        }
    }
}
