using System;
using System.Linq;
using mellaNia.Common;
using mellaNia.Importateur;
using mellaNia.Utilitaire;
using Xunit;
using static mellaNia.Common.ChampDImportation;

namespace Tests.Referencier
{
    /// <summary>Les paramètres du référencier et les importations de référentiels, par Importer comme la tâche planifiée.</summary>
    public class ReferentielsTests : BaseDeTest
    {
        [Fact]
        public void Referencier_EnregistreLesParametresQueLesImportationsSuivantesUtilisent()
        {
            IEReplicateur replicateur = Replicateur(new OptionImp());
            var referencier = new IReferencier(replicateur, UserParams, replicateur.OptionImp, "1");
            referencier.Importer(Fichier("param.csv", "Cat1;Categorie1;2", "Cat1;Libelle;3", "Cat1;Separateur;|", "Cat1;LignesEntete;1", "Modele;CreationCategorie1;True"), Progress);
            replicateur.SetOption(referencier.OptionImp);

            Assert.Equal(referencier.OptionImp.ToXml(), Valeur<string>("SELECT options FROM param_referencier WHERE no_param_referencier = 1"));
            Assert.Equal("CreationCategorie1=True", string.Join(";", referencier.OptionImp[TImp.Modele].Options.Select(o => o.Option + "=" + o.Valeur)));
            new ICategorie1(replicateur, UserParams, replicateur.OptionImp, "1").Importer(Fichier("cat1.csv", "entete", "x|C1|Chemises"), Progress);
            Assert.Equal(new[] { "C1|Chemises" }, Lignes("SELECT code_categorie1, libelle FROM categorie1"));
        }

        [Fact]
        public void ParametreInconnu_MessageEtParametresInchanges()
        {
            IEReplicateur replicateur = Replicateur(new OptionImp());
            string options = Valeur<string>("SELECT options FROM param_referencier");
            var referencier = new IReferencier(replicateur, UserParams, null, "1");
            referencier.Importer(Fichier("param.csv", "Cat1;Categorie1;1", "Cat1;Inconnu;2"), Progress);

            Assert.Contains("Error : Ligne 2 : Le paramètre (Inconnu) n'est pas défini", Log.Lignes);
            Assert.Null(referencier.OptionImp);
            Assert.Equal(options, Valeur<string>("SELECT options FROM param_referencier"));
        }

        [Theory]
        [InlineData(typeof(ICategorie1), TImp.Cat1, Categorie1, "categorie1", "code_categorie1", "libelle")]
        [InlineData(typeof(ICategorie2), TImp.Cat2, Categorie2, "categorie2", "code_categorie2", "libelle")]
        [InlineData(typeof(ICategorie3), TImp.Cat3, Categorie3, "categorie3", "code_categorie3", "libelle")]
        [InlineData(typeof(ICategorie4), TImp.Cat4, Categorie4, "categorie4", "code_categorie4", "libelle")]
        [InlineData(typeof(INiveau1), TImp.Niv1, Niveau1, "niveau1", "code", "libelle")]
        [InlineData(typeof(INiveau2), TImp.Niv2, Niveau2, "niveau2", "code", "libelle")]
        [InlineData(typeof(INiveau3), TImp.Niv3, Niveau3, "niveau3", "code", "libelle")]
        [InlineData(typeof(INiveau4), TImp.Niv4, Niveau4, "niveau4", "code", "libelle")]
        [InlineData(typeof(ISaison), TImp.Saison, Saison, "saison", "code_saison", "libelle")]
        [InlineData(typeof(ICollection), TImp.Collection, Collection, "collection", "code_collection", "libelle")]
        [InlineData(typeof(IMagasin), TImp.Magasin, Magasin, "magasin", "code_magasin", "libelle")]
        [InlineData(typeof(IMarque), TImp.Marque, Marque, "marque", "code_marque", "nom")]
        [InlineData(typeof(ISous_Famille), TImp.RFS, Groupe3, "sous_famille", "code_sous_famille", "libelle")]
        [InlineData(typeof(ITaille), TImp.Taille, Taille, "libtaille", "libelle", null)]
        public void Referentiel_CreeOuMetAJourLaLigneDeSonCode(Type Importateur, TImp TypeImport, ChampDImportation Code, string Table, string ColonneCode, string ColonneLibelle)
        {
            var option = Option(TypeImport, "TXT", new[] { (Code, 1), (Libelle, 2) });
            long avant = Valeur<long>($"SELECT count(*) FROM {Table}");
            var importateur = (Extracteur)Activator.CreateInstance(Importateur, Replicateur(option), UserParams, option, "1");
            importateur.Importer(Fichier("ref.csv", "A;Un", "B;Deux", "A;Trois", ";Sans code"), Progress);

            string libelle = ColonneLibelle == null ? "" : $" || '|' || {ColonneLibelle}";
            Assert.Equal(ColonneLibelle == null ? new[] { "A", "B" } : new[] { "A|Trois", "B|Deux" },
                Lignes($"SELECT {ColonneCode}{libelle} FROM {Table} WHERE {ColonneCode} IN ('A', 'B') ORDER BY 1"));
            Assert.Equal(avant + 2, Valeur<long>($"SELECT count(*) FROM {Table}"));
            Assert.Contains($"Error : Ligne 4 : le code ({Code}) n'est pas renseigné", Log.Lignes);
        }

        [Fact]
        public void GrilleDeTailles_CreeLaGrilleEtSesTailles()
        {
            var option = Option(TImp.GrilleTaille, "TXT", new[] { (Code_Grille, 1), (Libelle, 2), (Taille, 3) });
            new ITailleGrille(Replicateur(option), UserParams, option, "1").Importer(Fichier("grille.csv", "G1;Hauts;S", "G1;Hauts;XL", "G2;Bas;S", ";Sans code;L"), Progress);

            Assert.Equal(new[] { "G1|Hauts|S", "G1|Hauts|XL", "G2|Bas|S" },
                Lignes("SELECT g.code_grille_taille, g.libelle, t.libelle FROM grille_taille g JOIN grille_taille_libtaille USING(no_grille_taille) JOIN libtaille t USING(no_libtaille) ORDER BY 1, 3"));
            Assert.Equal(new[] { "M", "S", "XL" }, Lignes("SELECT libelle FROM libtaille ORDER BY 1"));
            Assert.Contains("Error : Ligne 4 : le code (Code_Grille) n'est pas renseigné", Log.Lignes);
        }
    }
}
