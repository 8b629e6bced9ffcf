// The model files name the SQL helpers (StringSQL, InfoTable, DescriptionChamp), ConditionCode and SUlogInfo without importing their namespaces.
global using RepGestionSQL;
global using mellaNia.Utilitaire;
global using logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LoadResources;
using mellaNia.Common;
using ralrifen_GestionStock.Metier.BaseSetup;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace mellaNia.Importateur
{
    /// <summary>La fin de l'importation des modèles : les correspondances du référencier, les grilles, la liste du showroom (tmpmodele).</summary>
    public partial class IModeleNew
    {
        private long _No_Marque, _No_Saison;
        private List<long> _ListMagasin;
        private RModele _RModele;
        private GroupRef marqueref, collectionref, saisonref;
        private bool _OpenSous_Famille, _OpenSaison, _OpenMarque, _OpenTaille;
        private bool _OpenCategorie1, _OpenCategorie2, _OpenCategorie3, _OpenCategorie4, _OpenNiveau1, _OpenNiveau2, _OpenNiveau3, _OpenNiveau4;
        /// <summary>
        /// Each of these lists is handed as Err to _CalculNoNew or _CalculLibelle, which pass it on
        /// to _NonDefini with the code that has no correspondence in the referencier.
        /// </summary>
        private readonly List<string> _ErrSous_FamilleRef = new List<string>(), _ErrNoMarqueRef = new List<string>(), _ErrNoCollectionRef = new List<string>(),
            _ErrNoSaisonRef = new List<string>(), _ErrNoMagasinRef = new List<string>(), _ErrTaille = new List<string>(),
            _ErrNoCategorie1Ref = new List<string>(), _ErrNoCategorie2Ref = new List<string>(), _ErrNoCategorie3Ref = new List<string>(), _ErrNoCategorie4Ref = new List<string>(),
            _ErrNiveau1 = new List<string>(), _ErrNiveau2 = new List<string>(), _ErrNiveau3 = new List<string>(), _ErrNiveau4 = new List<string>();

        /// <summary>Correspondances du référencier : {0} le code du fichier, {1} le référencier ; le numéro interne puis le libellé.</summary>
        private static string _RRef(string Table, string Libelle) =>
            $"SELECT r.no_{Table}, t.{Libelle} FROM ref_{Table} AS r JOIN {Table} AS t USING(no_{Table}) WHERE r.code_{Table} = '{{0}}' AND r.no_param_referencier = '{{1}}'";
        /// <summary>
        /// Each query is built once per instance from _RRef. For example, _RRef("marque", "nom")
        /// gives SELECT r.no_marque, t.nom FROM ref_marque AS r JOIN marque AS t USING(no_marque)
        /// WHERE r.code_marque = '{0}' AND r.no_param_referencier = '{1}'. The doubled braces leave
        /// {0} and {1} as placeholders for the string.Format in _CalculNoNew.
        /// </summary>
        private readonly string _RSousFamilleNew = _RRef("sous_famille", "libelle"), _RMarqueNew = _RRef("marque", "nom"), _RCollectionNew = _RRef("collection", "libelle"),
            _RSaisonNew = _RRef("saison", "libelle"), _RMagasinNew = _RRef("magasin", "code_magasin"), _RCat1New = _RRef("categorie1", "libelle"),
            _RCat2New = _RRef("categorie2", "libelle"), _RCat3New = _RRef("categorie3", "libelle"), _RCat4New = _RRef("categorie4", "libelle");
        /// <summary>
        /// Looks up the sous-famille by its own code, without the referencier. It returns the same
        /// two columns as the _RRef queries, so _CalculNoNew can use it; string.Format ignores the
        /// extra referencier argument.
        /// </summary>
        private const string _RSousFamilleNormalNew = "SELECT no_sous_famille, libelle FROM sous_famille WHERE code_sous_famille = '{0}'";
        /// <summary>
        /// Looks up the magasin directly by its code. It returns the number and the code, in the
        /// shape that _CalculNoNew reads.
        /// </summary>
        private const string _RMagasinCodeNew = "SELECT no_magasin, code_magasin FROM magasin WHERE code_magasin = '{0}'";
        /// <summary>
        /// Returns only the number of the referencier row for the code, not the sous-famille
        /// itself.
        /// </summary>
        private const string _RefSousFamille = "SELECT no_ref_sous_famille FROM ref_sous_famille WHERE code_sous_famille = '{0}' AND no_param_referencier = '{1}'";
        /// <summary>Libellés du référencier (niveaux, tailles) : {0} le code du fichier, {1} le référencier.</summary>
        private const string _RNiv1 = "SELECT libelle FROM ref_niveau1 WHERE code_niveau1 = '{0}' AND no_param_referencier = '{1}' AND libelle IS NOT NULL",
            _RNiv2 = "SELECT libelle FROM ref_niveau2 WHERE code_niveau2 = '{0}' AND no_param_referencier = '{1}' AND libelle IS NOT NULL",
            _RNiv3 = "SELECT libelle FROM ref_niveau3 WHERE code_niveau3 = '{0}' AND no_param_referencier = '{1}' AND libelle IS NOT NULL",
            _RNiv4 = "SELECT libelle FROM ref_niveau4 WHERE code_niveau4 = '{0}' AND no_param_referencier = '{1}' AND libelle IS NOT NULL",
            _RTaille = "SELECT libelle FROM ref_taille WHERE code_taille = '{0}' AND no_param_referencier = '{1}' AND libelle IS NOT NULL";

        /// <summary>L'importateur des modèles des tâches planifiées ; TempListe : les modèles vont à la liste du showroom (tmpmodele), ce que fait IModeleNew.</summary>
        public static Extracteur CreateIModele(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Collection,
            string No_Marque, string No_Saison, List<string> ListMagasin, bool ForcerMonnaies, string No_Monnaies, bool TempListe)
            => new IModeleNew(IExtracteur, UserParams, OptionImp, No_Param_Referencier, No_Collection, No_Marque, No_Saison, ListMagasin, ForcerMonnaies, No_Monnaies);

        /// <summary>
        /// Resets the per-file state before the lines are read, so models, pending correspondences
        /// and grids from an earlier run are not carried over.
        /// </summary>
        protected override void Init(ProgressTraitment Source)
        {
            // Without these two resets, Enregistrement would send the models and correspondences
            // of the previous file again.
            _DicListeModele.Clear();
            _DicInstruction.Clear();
            // v.clegrille est la clé de la grille en minuscules
            _DicGrille = new Dictionary<string, StuctureGrille>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Les correspondances à compléter sont envoyées ; chaque modèle lu dont les codes sont connus va à la liste du showroom.</summary>
        public override void Enregistrement(ProgressTraitment Source)
        {
            // One context serves every RechercheExistant call of the loop below.
            ContexteMetier ctx = _IExtracteur.CreateContexteMetier(Source);
            // The pending correspondences are kept in a dictionary, so there is at most one
            // instruction per key however many lines used the same unknown code.
            foreach (InstInsertToUpdateMagic instruction in _DicInstruction.Values)
                _Instructions.Add(instruction);
            // Nothing is sent when every code was known.
            if (_Instructions.Count > 0)
                _IExtracteur.SendToReplicateur(Source, _Instructions);
            // Cleared after sending, so a later Enregistrement does not resend the same
            // instructions.
            _Instructions.Clear();
            // A model reaches RechercheExistant only when all seven groups have a number. A single
            // unknown marque, collection, saison or catégorie keeps it out of the showroom list.
            foreach (StructureModele modele in _DicListeModele.Values)
                if (new[] { modele.Marque, modele.Collection, modele.Saison, modele.Categorie1, modele.Categorie2, modele.Categorie3, modele.Categorie4 }.All(g => g.No != null))
                    RechercheExistant(ctx, modele);
        }

        /// <summary>
        /// Both null and 0 mean "not given": _AModifier(0) and _AModifier(null) are false, and
        /// _AModifier(12) is true.
        /// </summary>
        protected bool _AModifier(long? No) => No != null && No != 0;

        /// <summary>Le numéro interne et le libellé du code par la requête de correspondance ; sans correspondance, le message et la correspondance à compléter.</summary>
        private GroupRef _CalculNoNew(ContexteMetier c, string Code, List<string> Err, string Requete, ref bool Open, string Table, string Colonne, string MsgNonDefini, ref string Cle, Dictionary<string, InstInsertToUpdateMagic> DicInstruction)
        {
            // Both labels start as the file's code, so without a match the group keeps that code
            // as its label and No stays null.
            var groupe = new GroupRef { LibelleFourn = Code, LibellePolaris = Code };
            // Quotes in the code are doubled before formatting. Requete receives the code as {0}
            // and the referencier as {1}.
            c.SQLReader(string.Format(Requete, Code.Replace("'", "''"), _No_Param_Referencier), data =>
            {
                // A NULL number is treated like no row, so the code is reported as undefined.
                if (!data.DataReader.IsDBNull(0))
                {
                    groupe.No = data.DataReader.GetInt64(0);
                    groupe.LibellePolaris = data.DataReader.GetString(1);
                }
            });
            // Cle grows even when there is no match. For example, Cle "M" and Code "A12" give
            // "M-A12", so successive calls build one composite key.
            Cle = Cle + "-" + Code;
            // Without a dictionary of its own, the missing correspondence goes to _DicInstruction,
            // which Enregistrement sends.
            if (groupe.No == null)
                _NonDefini(Code, Err, Table, Colonne, MsgNonDefini, DicInstruction ?? _DicInstruction);
            return groupe;
        }

        /// <summary>Le libellé du code par la requête du référencier ; sans correspondance, le libellé reste celui donné.</summary>
        private string _CalculLibelle(ContexteMetier c, string Code, List<string> Err, string Requete, ref bool Open, ref string Libelle, string Table, string Colonne, string MsgNonDefini, ref string Cle, Dictionary<string, InstInsertToUpdateMagic> DicInstruction)
        {
            // The _RNiv and _RTaille queries filter out NULL labels, so a null result means no
            // usable label for this code and referencier.
            object libelle = c.SQLReader(string.Format(Requete, Code.Replace("'", "''"), _No_Param_Referencier));
            Cle = Cle + "-" + Code;
            if (libelle != null)
                return libelle.ToString();
            // On a miss the given Libelle is returned unchanged; the ref parameter itself is not
            // assigned.
            _NonDefini(Code, Err, Table, Colonne, MsgNonDefini, DicInstruction ?? _DicInstruction);
            return Libelle;
        }

        /// <summary>Le code RFS (sous-famille) de la ligne, à la taille de la colonne.</summary>
        private string GroupeRFS(ref int Position, int Taille)
        {
            string code = _InfoImportation[ChampDImportation.Groupe3].Champ;
            // The code is cut to Taille only when Taille is positive. With Taille 4, "ABCDEF"
            // becomes "ABCD"; with Taille 0, the whole code is kept.
            code = Taille > 0 && code.Length > Taille ? code.Substring(0, Taille) : code;
            // Position moves on by the length actually kept, which is 4 in the example above.
            Position += code.Length;
            return code;
        }

        private GroupRef _Pays(ContexteMetier c, string Pays)
        {
            // Results are cached per country name, so each distinct name is queried and reported
            // once. The cache key is case-sensitive, so "France" and "FRANCE" are queried
            // separately, while the query itself ignores case.
            if (!_DicPays.ContainsKey(Pays))
            {
                var groupe = new GroupRef { LibelleFourn = Pays, LibellePolaris = Pays };
                c.SQLReader($"SELECT no_pays, pays FROM pays WHERE lower(pays) = lower('{Pays.Replace("'", "''")}')", data =>
                {
                    groupe.No = data.DataReader.GetInt64(0);
                    groupe.LibellePolaris = data.DataReader.GetString(1);
                });
                if (groupe.No == null)
                    MessageErr(LoadPack.StringFormat("Le pays ({0}) n'est pas défini", Pays));
                // An unknown country is cached too, with No null, so it is not looked up or
                // reported again.
                _DicPays[Pays] = groupe;
            }
            return _DicPays[Pays];
        }

        private void MessageDebug(string Message) => _IExtracteur.Message(Message);

        /// <summary>Les photos du modèle : les fichiers existants de CheminDeLaPhoto (séparés de ;).</summary>
        private void _CalculPhoto(ContexteMetier c, StructureModele stModele)
        {
            // A null path gives an empty list. Empty entries and files that do not exist are
            // dropped: "a.jpg;;b.jpg", where only a.jpg exists, gives one photo.
            stModele.Photos = (stModele.CheminDeLaPhoto ?? "").Split(';').Where(f => f != "" && File.Exists(f)).Select(f => new _Photo { NamePhoto = f }).ToList();
            // ModifPhoto is true only when at least one photo file was found.
            stModele.ModifPhoto = stModele.Photos.Count > 0;
        }

        /// <summary>
        /// Labels are deduplicated case-sensitively, so "s" and "S" both stay in the list.
        /// </summary>
        private static List<string> getListeTaille(StructureModele stModele) => stModele._Tailles.Values.Select(t => t.Taille).Distinct().ToList();

        private static string CodageGrille(StructureModele stModele) => stModele.clegrille;

        /// <summary>La grille de taille qui contient toutes les tailles du modèle (la plus petite) ; sans grille, le message et une grille vide.</summary>
        private GroupRef GestionTaille(ContexteMetier c, GroupRef Grille, List<string> Tailles, string CodageModele, string CodageGrille, string GroupeClassification, long? No_Rfs, long No_Marque)
        {
            // No stays null when no grid matches, and the caller gets this empty group.
            var grille = new GroupRef();
            // For each grid, the query counts the sizes whose lowercase label is in Tailles and
            // keeps the grids where that count equals Tailles.Count. It then orders by the grid's
            // total number of sizes, then by grid number. For example, with sizes S, M, L, a grid
            // of S–XL (4 sizes) wins over one of XS–XXL (6). Tailles must hold distinct lowercase
            // labels, otherwise the counts never match.
            c.SQLReader(string.Format("SELECT g.no_grille_taille, g.libelle FROM grille_taille AS g JOIN grille_taille_libtaille AS gl USING(no_grille_taille) JOIN libtaille AS lt USING(no_libtaille) " +
                "GROUP BY g.no_grille_taille, g.libelle HAVING count(*) FILTER (WHERE lower(lt.libelle) IN({0})) = {1} ORDER BY count(*), g.no_grille_taille LIMIT 1",
                StringSQL.GenerationINCote(Tailles.Select(t => t.ToLower()).ToList()), Tailles.Count), data =>
                {
                    grille.No = data.DataReader.GetInt64(0);
                    grille.LibellePolaris = data.DataReader.GetString(1);
                });
            // Only a message is written; processing continues with the empty grid.
            if (grille.No == null)
                MessageErr(LoadPack.StringFormat("Aucune grille de taille ne contient les tailles ({0}) du modèle {1}", string.Join(", ", Tailles), CodageModele));
            return grille;
        }

        /// <summary>Met à jour la ligne du showroom avec le modèle fusionné.</summary>
        private void UpdateTmpModele(ContexteMetier c, long NoTmpModele, StructureModele stModele, GroupRef Fournisseur, string Groupe)
        {
            // Builds the same insert that a new showroom row would get and reuses its fields.
            var insertion = (InstructionIU)InstTmpModele(c, stModele, Fournisseur, Groupe);
            // MagicField fields and dateinsert are dropped, so the update of row NoTmpModele keeps
            // its insertion date.
            c.SendToReplicateur(new InsUpdateMagic("tmpmodele", insertion.Fields.Where(f => !(f is MagicField) && f.Nom != "dateinsert").ToArray(), NoTmpModele), RepPriorities.MOYENNE, JobTypes.ADMIN_USER);
        }

        /// <summary>Sans numéro, le groupe prend le numéro par défaut (16384 : aucun).</summary>
        private static void ForceChampsDefaut(ref GroupRef Groupe)
        {
            Groupe = Groupe ?? new GroupRef();
            // Both a missing number and 0 become 16384.
            if (Groupe.No == null || Groupe.No == 0)
                Groupe.No = 16384;
        }

        /// <summary>Les tailles de chaque grille, par libellé.</summary>
        private static Dictionary<long?, Dictionary<string, _ITaille>> GetGrilles(ContexteMetier c, bool ExistsGrilleTaille)
        {
            // Maps each grid number to its sizes, keyed by label.
            var grilles = new Dictionary<long?, Dictionary<string, _ITaille>>();
            c.SQLReader("SELECT gl.no_grille_taille, lt.libelle, lt.no_libtaille FROM grille_taille_libtaille AS gl JOIN libtaille AS lt USING(no_libtaille)", data =>
            {
                long no = data.DataReader.GetInt64(0);
                // The first row of a grid creates its size map. The map is case-insensitive so
                // that model labels match regardless of case.
                if (!grilles.ContainsKey(no))
                    grilles[no] = new Dictionary<string, _ITaille>(StringComparer.OrdinalIgnoreCase);
                // If a label appears twice in one grid, the last row read wins.
                grilles[no][data.DataReader.GetString(1)] = new _ITaille { No_LibTaille = data.DataReader.GetString(2) };
            });
            return grilles;
        }

        /// <summary>La disponibilité de chaque taille du critère (dispotaille), et le lien de ses codes.</summary>
        private static void DispoModele(ContexteMetier c, StructureModele stModele, Dictionary<long?, Dictionary<string, _ITaille>> Grilles)
        {
            var instructions = new Instructions();
            // Only sizes whose label is in the model's grid get a dispotaille; the others are
            // skipped. stModele.GrilleTaille.No must be a key of Grilles.
            foreach (structureTaille taille in stModele._Tailles.Values.Where(t => Grilles[stModele.GrilleTaille.No].ContainsKey(t.Taille)))
                instructions.Add(new InstInsertToUpdateMagic("dispotaille", new[] { "no_critmod", "no_libtaille" }, new[]
                {
                    new Field("no_critmod", stModele.No_CritMod), new Field("no_libtaille", Convert.ToInt64(Grilles[stModele.GrilleTaille.No][taille.Taille].No_LibTaille)),
                    new Field("libellefour", taille.TailleFour), new Field("ftaille", taille.FTaille), new Field("typedispo", (int)taille.TypeDispo),
                    new Field("datedispo", taille.DateDispo), new Field("stockfourn", taille.StockFourn), new Field("t_lastmodif", DateTime.Now),
                }));
            // All sizes of the critère go to the replicator in one batch.
            c.SendToReplicateur(instructions, RepPriorities.Normal, JobTypes.JobCommunication);
            // Each critcode of this critère is linked to the dispotaille of the same size;
            // critcode rows without a matching dispotaille are left unchanged.
            c.Execute("UPDATE critcode AS cc SET no_dispotaille = d.no_dispotaille FROM dispotaille AS d WHERE d.no_critmod = cc.no_critmod AND d.no_libtaille = cc.no_libtaille AND cc.no_critmod = " + stModele.No_CritMod);
        }

        /// <summary>
        /// Only the exception message is kept in the error list.
        /// </summary>
        private static void WriteException(Exception e, List<string> Erreurs) => Erreurs.Add(e.Message);
    }
}
