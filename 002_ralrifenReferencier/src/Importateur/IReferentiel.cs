/*
 * Imports reference lists, one row per file line: the line's code field picks the row of a table
 * to create or update, and the Libelle field gives its label when active. IReferentiel does the
 * work, and each subclass only names its import type, code field, table, code column and label
 * column. Rows are sent while the lines are being read, and Enregistrement afterwards adds only
 * the controle_fichier entry. ITailleGrille also fills libtaille and the grid-to-size link from
 * the same line.
 */
using System.Collections.Generic;
using LoadResources;
using mellaNia.Common;
using mellaNia.Utilitaire;
using RepGestionBase.Replication;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace mellaNia.Importateur
{
    /// <summary>
    /// Importation d'un référentiel : chaque ligne crée la ligne de la table qui porte son code, ou la met à jour quand
    /// le code existe (libellé du champ Libelle). Les importateurs ne diffèrent que par leur table et leurs colonnes.
    /// </summary>
    public abstract class IReferentiel : Extracteur
    {
        /// <summary>
        /// Fixed at construction by the subclass: the field holding the code, the target table, and
        /// its code and label columns.
        /// </summary>
        private readonly ChampDImportation _ChampCode;
        private readonly string _Table, _ColonneCode, _ColonneLibelle;

        /// <summary>
        /// ColonneLibelle defaults to "libelle"; null means no label column is written.
        /// </summary>
        protected IReferentiel(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier,
                               ChampDImportation ChampCode, string Table, string ColonneCode, string ColonneLibelle = "libelle")
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, "", false, "")
        {
            _ChampCode = ChampCode;
            _Table = Table;
            _ColonneCode = ColonneCode;
            _ColonneLibelle = ColonneLibelle;
        }

        /// <summary>
        /// Subclasses can override Import to do more around ImportLigne, as ITailleGrille does.
        /// </summary>
        protected override void Import(ProgressTraitment Source, int Cpt, string Ligne) => ImportLigne(Source, Cpt);

        /// <summary>Enregistre la ligne de son code ; "" et un message quand la ligne n'a pas de code.</summary>
        protected string ImportLigne(ProgressTraitment Source, int Cpt)
        {
            // An empty code sends nothing. The message does not raise CptError, so the file's
            // other lines are still saved and its controle_fichier entry is still written.
            string code = _InfoImportation[_ChampCode].Champ;
            if (code != "")
                return Enregistre(Source, _Table, _ColonneCode, code, _ColonneLibelle);
            MessageErr(LoadPack.StringFormat("Ligne {0} : le code ({1}) n'est pas renseigné", Cpt, _ChampCode));
            return "";
        }

        /// <summary>Crée ou met à jour la ligne de Table dont ColonneCode vaut Code ; rend son numéro.</summary>
        protected string Enregistre(ProgressTraitment Source, string Table, string ColonneCode, string Code, string ColonneLibelle)
        {
            InfoChamp libelle = _InfoImportation[ChampDImportation.Libelle];
            var champs = new List<Field> { new Field(ColonneCode, Code) };
            // Libelle is read from the current line and added only when a label column is given
            // and the field is active; a null ColonneLibelle keeps it off a row, as ITailleGrille
            // does for the size.
            if (ColonneLibelle != null && libelle.Actif)
                champs.Add(new Field(ColonneLibelle, libelle.Champ));
            IExtracteur.SendToReplicateur(Source, new InstInsertToUpdateMagic(Table, new[] { ColonneCode }, champs.ToArray()));
            // Reads the number back from the no_<table> column, doubling quotes in the code: table
            // categorie1 and code O'Neil give SELECT no_categorie1 FROM categorie1 WHERE
            // code_categorie1 = 'O''Neil'.
            return IExtracteur.DonneeMoiLeNoDe(Source, string.Format("SELECT no_{0} FROM {0} WHERE {1} = '{2}'", Table, ColonneCode, Code.Replace("'", "''")));
        }

        /// <summary>
        /// Only controle_fichier is written here. The rows themselves were sent line by line during
        /// Import, so they stay sent even when Fin finds errors and skips this step.
        /// </summary>
        public override void Enregistrement(ProgressTraitment Source) => IExtracteur.SendToReplicateur(Source, AddControlFile());
    }

    /// <summary>
    /// Categories use code_categorieN columns, while the level tables use a column named code.
    /// </summary>
    public class ICategorie1 : IReferentiel
    {
        public ICategorie1(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, ChampDImportation.Categorie1, "categorie1", "code_categorie1") { }
        /// <summary>
        /// The base constructor builds InfoImportation from this value, so it picks which import's
        /// columns and options each line is read with.
        /// </summary>
        public override TImp TypeImport => TImp.Cat1;
    }

    public class ICategorie2 : IReferentiel
    {
        public ICategorie2(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, ChampDImportation.Categorie2, "categorie2", "code_categorie2") { }
        public override TImp TypeImport => TImp.Cat2;
    }

    public class ICategorie3 : IReferentiel
    {
        public ICategorie3(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, ChampDImportation.Categorie3, "categorie3", "code_categorie3") { }
        public override TImp TypeImport => TImp.Cat3;
    }

    public class ICategorie4 : IReferentiel
    {
        public ICategorie4(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, ChampDImportation.Categorie4, "categorie4", "code_categorie4") { }
        public override TImp TypeImport => TImp.Cat4;
    }

    public class INiveau1 : IReferentiel
    {
        public INiveau1(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, ChampDImportation.Niveau1, "niveau1", "code") { }
        public override TImp TypeImport => TImp.Niv1;
    }

    public class INiveau2 : IReferentiel
    {
        public INiveau2(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, ChampDImportation.Niveau2, "niveau2", "code") { }
        public override TImp TypeImport => TImp.Niv2;
    }

    public class INiveau3 : IReferentiel
    {
        public INiveau3(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, ChampDImportation.Niveau3, "niveau3", "code") { }
        public override TImp TypeImport => TImp.Niv3;
    }

    public class INiveau4 : IReferentiel
    {
        public INiveau4(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, ChampDImportation.Niveau4, "niveau4", "code") { }
        public override TImp TypeImport => TImp.Niv4;
    }

    public class ISaison : IReferentiel
    {
        public ISaison(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, ChampDImportation.Saison, "saison", "code_saison") { }
        public override TImp TypeImport => TImp.Saison;
    }

    public class ICollection : IReferentiel
    {
        public ICollection(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, ChampDImportation.Collection, "collection", "code_collection") { }
        public override TImp TypeImport => TImp.Collection;
    }

    public class IMagasin : IReferentiel
    {
        public IMagasin(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, ChampDImportation.Magasin, "magasin", "code_magasin") { }
        public override TImp TypeImport => TImp.Magasin;
    }

    public class IMarque : IReferentiel
    {
        /// <summary>
        /// Brands keep their label in nom instead of libelle.
        /// </summary>
        public IMarque(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, ChampDImportation.Marque, "marque", "code_marque", "nom") { }
        public override TImp TypeImport => TImp.Marque;
    }

    /// <summary>Les sous-familles (RFS), de code Groupe3.</summary>
    public class ISous_Famille : IReferentiel
    {
        public ISous_Famille(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, ChampDImportation.Groupe3, "sous_famille", "code_sous_famille") { }
        public override TImp TypeImport => TImp.RFS;
    }

    /// <summary>Les tailles : le champ Taille est le libellé de la taille.</summary>
    public class ITaille : IReferentiel
    {
        /// <summary>
        /// The size text is both the code and the libelle column, and the null label column means
        /// the Libelle field never overwrites a size.
        /// </summary>
        public ITaille(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, ChampDImportation.Taille, "libtaille", "libelle", null) { }
        public override TImp TypeImport => TImp.Taille;
    }

    /// <summary>Les grilles de tailles : la grille de code Code_Grille et, dans cette grille, la taille du champ Taille.</summary>
    public class ITailleGrille : IReferentiel
    {
        public ITailleGrille(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, ChampDImportation.Code_Grille, "grille_taille", "code_grille_taille") { }
        public override TImp TypeImport => TImp.GrilleTaille;

        protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
        {
            // First saves the grid like any referentiel line; no is its number, or "" when the
            // line had no grid code.
            string no = ImportLigne(Source, Cpt), taille = _InfoImportation[ChampDImportation.Taille].Champ;
            // The link is sent only when there is both a grid number and a size. For grid G1 and
            // size XL, XL is created or found in libtaille without a label, and the pair of their
            // numbers is written to grille_taille_libtaille. That table is keyed on both numbers,
            // so a repeated line targets the same link.
            if (no != "" && taille != "")
                IExtracteur.SendToReplicateur(Source, new InstInsertToUpdateMagic("grille_taille_libtaille", new[] { "no_grille_taille", "no_libtaille" },
                    new[] { new Field("no_grille_taille", no), new Field("no_libtaille", Enregistre(Source, "libtaille", "libelle", taille, null)) }));
        }
    }
}
