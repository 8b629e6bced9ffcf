/*
 * Merges imported model records into existing ones and resolves reference data (brand suppliers,
 * mapped codes, sub-families, stores) against the database. FusionnerChampsActifs copies onto a
 * target model only the fields flagged active in _InfoImportation, then merges sizes and their
 * per-store order lines, warning on ambiguous or new sizes. The lookup helpers build SQL, read the
 * result, and memoize it in dictionaries that live as long as the importer instance, so repeated
 * values in one import reach the database once. The constructor parses the numeric filters and
 * prepares a temporary photo folder.
 */
using LoadResources;
using ralrifen_Clients.Metier.Reference;
using ralrifen_GestionStock.Metier.BaseSetup;
using ralrifen_iCatalog.Metier;
using ralrifen_iCatalog.Metier.BaseSetup;
using ralrifen_iCatalog.Metier.Reference;
using ralrifen_iCatalog.Runtime;
using mellaNia.Common;
using mellaNia.Utilitaire;
using ralrifen_Systeme.GestionAdministrative;
using ralrifen_Ventes.Metier.Commande;
using RepCommon;
using RepCommon.CoreMetier;
using RepCommon.CoreMetier.Journalisation;
using RepCommon.Fichiers;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using RepMetier;
using RepMetier.CoreMetier;
using RepMetier.CoreMetier.Base;
using RepMetier.CoreMetier.Value;
using RepMetier.Metier;
using RepMetier.Metier.Base;
using RepMetier.Metier.BaseSetup;
using RepMetier.Metier.Reference;
using RepMetier.Metier.Tarif;
using RepMetier.Runtime;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using TemplateObjet;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;

namespace mellaNia.Importateur
{
 public partial class IModeleNew : Extracteur, IModeleRef
    {
        private Dictionary<string, List<MetierGrilleTaille>> DicGroupMetierGT = new Dictionary<string, List<MetierGrilleTaille>>();
        /// <summary>
        /// Supplier per brand number, in the shape GetFournVsMarque fills: once a brand is queried
        /// its result stays here, even an empty result.
        /// </summary>
        private Dictionary<long, GroupRef> dicMarque = new Dictionary<long, GroupRef>();
        /// <summary>
        /// Store number to store code, filled by getmagasin; only numbers found in the database are
        /// stored.
        /// </summary>
        private Dictionary<long, long> magasins = new Dictionary<long, long>();
        private Dictionary<string, GroupRef> _DicPays = new Dictionary<string, GroupRef>();


        /// <summary>
        /// Copies active fields from source onto cible and merges sizes; cible is changed in place,
        /// and source is also touched because its property arrays are padded and, for unmatched
        /// sizes, its size objects are added to cible as they are.
        /// </summary>
        private void FusionnerChampsActifs(ContexteMetier contextemetier, StructureModele cible, StructureModele source)
        {
            // A field missing from _InfoImportation or marked inactive keeps the value already in
            // cible.
            foreach (ChampDImportation champ in Enum.GetValues(typeof(ChampDImportation)))
            {
                if (_InfoImportation.ContainsKey(champ) && _InfoImportation[champ].Actif)
                {

                    // Enum values with no case here, such as the numbered properties, do nothing
                    // in this loop; the properties are copied further down.
                    switch (champ)
                    {
                        case ChampDImportation.Niveau1: cible.Niveau1 = source.Niveau1; break;
                        case ChampDImportation.Niveau2: cible.Niveau2 = source.Niveau2; break;
                        case ChampDImportation.Niveau3: cible.Niveau3 = source.Niveau3; break;
                        case ChampDImportation.Niveau4: cible.Niveau4 = source.Niveau4; break;
                        case ChampDImportation.Categorie1: cible.Categorie1 = source.Categorie1; break;
                        case ChampDImportation.Categorie2: cible.Categorie2 = source.Categorie2; break;
                        case ChampDImportation.Categorie3: cible.Categorie3 = source.Categorie3; break;
                        case ChampDImportation.Categorie4: cible.Categorie4 = source.Categorie4; break;
                        case ChampDImportation.Code_modele: cible.Code_Modele = source.Code_Modele; break;
                        case ChampDImportation.Saison: cible.Saison = source.Saison; break;
                        case ChampDImportation.Collection: cible.Collection = source.Collection; break;
                        case ChampDImportation.LibModele: cible.LibelleModele = source.LibelleModele; break;
                        case ChampDImportation.LibCrit: cible.LibelleCritere = source.LibelleCritere; break;
                        case ChampDImportation.ZoneCritmod: cible.ZoneCritmod = source.ZoneCritmod; break;
                        case ChampDImportation.CodeDouane: cible.CodeDouane = source.CodeDouane; break;
                        case ChampDImportation.garantielegale: cible.garantielegale = source.garantielegale; break;
                        case ChampDImportation.garantiedure: cible.garantiedure = source.garantiedure; break;
                        case ChampDImportation.PaysOrigine: cible.Pays = source.Pays; break;
                        case ChampDImportation.ZoneModele: cible.ZoneModele = source.ZoneModele; break;
                        case ChampDImportation.ecotaxe: cible.Ecotaxe = source.Ecotaxe; break;
                        case ChampDImportation.Indice: cible.Indices = source.Indices; break;
                        case ChampDImportation.Hauteur: cible.Hauteurs = source.Hauteurs; break;
                        case ChampDImportation.Largeur: cible.Largeurs = source.Largeurs; break;
                        case ChampDImportation.Longueur: cible.Longueurs = source.Longueurs; break;
                        case ChampDImportation.Poids: cible.Poids = source.Poids; break;
                        case ChampDImportation.NomGrille: cible.GrilleColis = source.GrilleColis; break;
                        case ChampDImportation.NomGrille1: cible.GrilleColis1 = source.GrilleColis1; break;
                        case ChampDImportation.NomGrille2: cible.GrilleColis2 = source.GrilleColis2; break;
                        case ChampDImportation.NomGrille3: cible.GrilleColis3 = source.GrilleColis3; break;
                        case ChampDImportation.NomGrille4: cible.GrilleColis4 = source.GrilleColis4; break;
                        case ChampDImportation.Vrac: cible.Vrac = source.Vrac; break;
                        case ChampDImportation.TagCritMod: cible.TagCritere = source.TagCritere; break;
                        case ChampDImportation.Photo: cible.CheminDeLaPhoto = source.CheminDeLaPhoto; break;
                    }
                }


            }

            // These two are copied whenever cible lacks them, whatever the active flags say; a
            // grid that is null and a grid with a null or zero number both count as missing.
            if (IsNullOrZero(cible.No_SequencePhoto))
                cible.No_SequencePhoto = source.No_SequencePhoto;
            if (IsNullOrZero(cible.GrilleTaille == null ? null : cible.GrilleTaille.No))
                cible.GrilleTaille = source.GrilleTaille;


            // Pads the property arrays to 40 and 60 slots so the index loops below cannot run past
            // the end; arrays already longer are left as they are.
            source.ProprieteCritmod = completeTable(source.ProprieteCritmod, 40);
            source.ProprieteModele = completeTable(source.ProprieteModele, 60);

            cible.ProprieteCritmod = completeTable(cible.ProprieteCritmod, 40);
            cible.ProprieteModele = completeTable(cible.ProprieteModele, 60);

            // Flags are found by building the enum name, CritPropriete1 to CritPropriete40, so
            // every such name must exist in the enum (else Enum.Parse throws) and be a key of
            // _InfoImportation (else the indexer throws); slot i-1 holds property i.
            for (int i = 1; i <= 40; i++)
                if (_InfoImportation[(ChampDImportation)Enum.Parse(typeof(ChampDImportation), "CritPropriete" + i)].Actif)
                {
                    cible.ProprieteCritmod[i - 1] = source.ProprieteCritmod[i - 1];
                }
            for (int i = 1; i <= 60; i++)
                if (_InfoImportation[(ChampDImportation)Enum.Parse(typeof(ChampDImportation), "ModPropriete" + i)].Actif)
                {
                    cible.ProprieteModele[i - 1] = source.ProprieteModele[i - 1];
                }

            // isFTaille is rebuilt only from source sizes carrying a non-zero FTaille, so a target
            // flagged earlier loses the flag if the source brings none.
            cible.isFTaille = false;
            foreach (structureTaille taille in source.Tailles)
            {
                List<structureTaille> ltTaille = new List<structureTaille>();
                foreach (structureTaille _taille in cible.Tailles)
                {
                    // Matching rule: a source size with Taille matches target sizes with the same
                    // Taille; otherwise it matches on TailleFour against the target's TailleFour,
                    // or its Taille when that is null or empty. Example: source ("", "42") matches
                    // target ("42", null). A source size with both empty matches nothing and is
                    // added as new.
                    if (taille.Taille != "")
                    {
                        if (_taille.Taille != taille.Taille)
                            continue;
                    }
                    else
                    {
                        if (taille.TailleFour != "")
                        {
                            if ((_taille.TailleFour == "" || _taille.TailleFour == null ? _taille.Taille : _taille.TailleFour) != taille.TailleFour)
                                continue;
                        }
                        else
                            continue;
                    }
                    ltTaille.Add(_taille);
                }
                if (ltTaille.Count > 0)
                {
                    // With several matches the one with the greatest TailleFour in string order
                    // wins (null sorts as empty), and every candidate is written to the warnings.
                    structureTaille sTaille = ltTaille.OrderByDescending(t => t.TailleFour ?? "").FirstOrDefault();
                    if (ltTaille.Count > 1)
                    {
                        _IExtracteur.Warning("La taille " + taille.Taille + " : " + taille.TailleFour + " n'est pas unique " +
                            CodageModele(source) + ", ");
                        foreach (structureTaille afficheTaille in ltTaille)
                        {
                            _IExtracteur.Warning(afficheTaille.Taille + " : " + afficheTaille.TailleFour);
                        }
                        _IExtracteur.Warning("Le programme utilise " +
                                       sTaille.Taille + " : " + sTaille.TailleFour);
                    }
                    // Only non-empty, non-zero source values overwrite, so a blank cell in the
                    // import keeps the existing value.
                    if (taille.Gencod != null && taille.Gencod != "")
                        sTaille.Gencod = taille.Gencod;
                    if (taille.TailleFour != null && taille.TailleFour != "")
                    {
                        sTaille.TailleFour = taille.TailleFour;
                        // A supplier size equal to the size itself is stored as empty.
                        if (sTaille.TailleFour == sTaille.Taille)
                            sTaille.TailleFour = "";
                    }
                    if (taille.PCF != null && taille.PCF != 0)
                        sTaille.PCF = taille.PCF;
                    if (taille.Pv != null && taille.Pv != 0)
                        sTaille.Pv = taille.Pv;
                    if (taille.FTaille != null && taille.FTaille != 0)
                    {
                        sTaille.FTaille = taille.FTaille;
                        if (sTaille.FTaille != null && sTaille.FTaille != 0)
                            cible.isFTaille = true;
                    }
                    // Store lines are matched by CodeMagasin: prices overwrite only when non-zero,
                    // quantities whenever not null, so an imported zero quantity does replace the
                    // old one.
                    List<CdeMagasin> lstfm = new List<CdeMagasin>();
                    foreach (CdeMagasin cmagasin in taille.CdeMagasins)
                    {
                        bool tag = false;
                        foreach (CdeMagasin cfmag in sTaille.CdeMagasins)
                        {
                            if (cmagasin.CodeMagasin == cfmag.CodeMagasin)
                            {
                                tag = true;
                                if (cmagasin.PCF != null && cmagasin.PCF != 0)
                                    cfmag.PCF = cmagasin.PCF;
                                if (cmagasin.Pv != null && cmagasin.Pv != 0)
                                    cfmag.Pv = cmagasin.Pv;
                                if (cmagasin.Qte != null)
                                    cfmag.Qte = cmagasin.Qte;
                                if (cmagasin.QteEcla != null)
                                    cfmag.QteEcla = cmagasin.QteEcla;
                                break;
                            }
                        }
                        if (!tag)
                            lstfm.Add(cmagasin);
                    }
                    // Store lines new to this size are placed first, followed by the existing
                    // ones.
                    lstfm.AddRange(sTaille.CdeMagasins);
                    sTaille.CdeMagasins = lstfm.ToArray();
                }
                else
                {
                    // A new size known only by its supplier size takes that value as its Taille,
                    // leaving TailleFour empty.
                    if (taille.TailleFour != null && taille.TailleFour != "")
                    {
                        if (taille.Taille == null || taille.Taille == "")
                        {
                            taille.Taille = taille.TailleFour;
                            taille.TailleFour = "";
                        }
                    }
                    // cible.Tailles is rebuilt as a new array; since the inner loop reads
                    // cible.Tailles again for each source size, a size added here can be matched
                    // by later source sizes.
                    cible.Tailles = cible.Tailles.Concat(new structureTaille[] { taille }).ToArray();
                    _IExtracteur.Warning("La taille " + taille.Taille + " n'existe pas sur le modèle " +
                        CodageModele(source) + ", elle a été ajoutée");
                    
                    if (taille.FTaille != null && taille.FTaille != 0)
                        cible.isFTaille = true;
                }

            }
        }


        /// <summary>
        /// Grows the array to max, new slots being null; throws on a null array.
        /// </summary>
        private string[] completeTable(string[] tableau, int max)
        {
            if (tableau.Length < max)
                Array.Resize<string>(ref tableau, max);
            return tableau;
        }

        /// <summary>
        /// Finds the supplier linked to a brand, preferring FournisseurDafaut when several are
        /// linked. Every result is cached by brand number, including a GroupRef with a null No when
        /// no link exists, so a brand is queried once. marque.No must not be null.
        /// </summary>
        public static GroupRef GetFournVsMarque(ContexteMetier contextemetier, GroupRef marque, GroupRef FournisseurDafaut, Dictionary<long, GroupRef> dicMarque)
        {
            GroupRef returnGr;
            if (dicMarque.ContainsKey((long)marque.No))
            {
                returnGr = dicMarque[(long)marque.No];
            }
            else
            {
                GroupRef gr = new GroupRef();
                contextemetier.SQLReader(string.Format("SELECT f.no_fournisseur, f.nom " +
                    "FROM fournisseur as f " +
                    " LEFT JOIN lienfourmarque as lf ON(lf.no_fournisseur = f.no_fournisseur) " +
                    "WHERE lf.no_marque = {0}"
                    , marque.No),
                    (data) =>
                    {
                        // The first row is kept, and a later row replaces it only if it is the
                        // default supplier: for rows 12, 7, 30 with default 30 the result is 30,
                        // with default 8 it stays 12. FournisseurDafaut.No must be non-null once a
                        // second row arrives.
                        if (gr.No == null || data.DataReader.GetInt64(0) == (long)FournisseurDafaut.No)
                        {
                            gr.No = data.DataReader.GetInt64(0);
                            gr.LibelleFourn = data.DataReader.GetString(1);
                            gr.LibellePolaris = data.DataReader.GetString(1);
                        }
                    }
                    );
                dicMarque.Add((long)marque.No, gr);
                returnGr = gr;
            }

            return returnGr;
        }
        /// <summary>
        /// Sql is a template where {0} receives the escaped supplier label and {1} the reference
        /// parameter number. Each row with a non-null first column overwrites gr, so the last row
        /// wins. With more than two columns the label comes from ProcedureFormatage.PMagasin on
        /// columns 1 to 3 (column 1 passed twice), else from column 1. tagErreur is only ever set
        /// here, never cleared, so it collects failures across calls.
        /// </summary>
        private void RechercheApresMappage(ContexteMetier ctx, string Sql, GroupRef gr, StructureModele stModele, ref bool tagErreur, string referreur)
        {
            ctx.SQLReader(string.Format(Sql, StringSQL.AddSlash(gr.LibelleFourn), _No_Param_Referencier),
                (data) =>
                {
                    if (!data.DataReader.IsDBNull(0))
                    {
                        gr.No = data.DataReader.GetInt64(0);
                        if (data.DataReader.FieldCount > 2)
                            gr.LibellePolaris = ProcedureFormatage.PMagasin(
                                ctx.UserParams,
                                null,
                                data.DataReader.GetInt32(1),
                                data.DataReader.GetInt32(1),
                                data.DataReader.GetString(2),
                                data.DataReader.GetString(3));
                        else
                            gr.LibellePolaris = data.DataReader.GetString(1);
                    }
                }
                );

            // An error naming referreur is reported when _AModifier returns false for the
            // resulting number.
            if (!_AModifier(gr.No))
            {
                MessageErr(LoadPack.StringFormat("Le {0} ({1}) n'est pas défini pour le modèle {2}", referreur, gr.LibelleFourn, CodageModele(stModele)));
                tagErreur = true;
            }
        }

        /// <summary>
        /// Sets the model's sub-family number from the classification supplier label, using
        /// cacherefrfs first; only found numbers are cached, so an unknown label is queried and
        /// reported again for each model.
        /// </summary>
        private void ReadNo_Ref_Sous_Famille(ContexteMetier contextemetier, Dictionary<string, long> cacherefrfs, StructureModele stModele)
        {
            if (cacherefrfs.ContainsKey(stModele.Classification.LibelleFourn))
            {
                stModele.No_Ref_Sous_Famille = cacherefrfs[stModele.Classification.LibelleFourn];
                return;
            }
            stModele.No_Ref_Sous_Famille = (long?)contextemetier.SQLReader(string.Format(_RefSousFamille, StringSQL.AddSlash(stModele.Classification.LibelleFourn), _No_Param_Referencier));
            if (stModele.No_Ref_Sous_Famille != null)
                cacherefrfs.Add(stModele.Classification.LibelleFourn, (long)stModele.No_Ref_Sous_Famille);
            // The missing sub-family is only reported when the size field is imported.
            if (_InfoImportation[ChampDImportation.Taille].Actif && stModele.No_Ref_Sous_Famille == null)
            {
                MessageErr(LoadPack.StringFormat("Le code sous-famille ({0}) n'est pas défini pour le modèle {1}, il sera donc importé dans la sous-famille par défaut",
                    stModele.Classification.LibelleFourn, CodageModele(stModele)));
            }
        }

        /// <summary>
        /// Null and zero (or null and empty for the string overload) both count as absent, the test
        /// used by the merge above.
        /// </summary>
        public static bool IsNullOrZero(long? value)
        {
            return value == null || value == 0;
        }

        public static bool IsNullOrZero(string value)
        {
            return value == null || value == "";
        }

        /// <summary>
        /// Turns a zero into null so that zero and missing are stored alike; any other value, null
        /// included, passes through.
        /// </summary>
        public static decimal? ZeroToNull(decimal? value)
        {
            if (value == 0)
                return null;
            return value;
        }

        public static long? ZeroToNull(long? value)
        {
            if (value == 0)
                return null;
            return value;
        }

        /// <summary>
        /// Returns the store code for a store number, or null when no number is given or no store
        /// exists; the code is read with Convert.ToInt32 and cached as a long.
        /// </summary>
        private long? getmagasin(ContexteMetier contextemetier, long? no)
        {
            if (no == null)
                return null;
            if (magasins.ContainsKey((long)no))
                return magasins[(long)no];
            object obj = contextemetier.SQLReader(string.Format("SELECT code_magasin FROM magasin where no_magasin = {0}", (long)no));
            if (obj != null)
            {
                int m = Convert.ToInt32(obj);
                magasins.Add((long)no, m);
                return m;
            }
            else
                return null;
        }



        Dictionary<string, long?> _CacheCollection = new Dictionary<string, long?>();
        Dictionary<string, string> _CacheCategorie1 = new Dictionary<string, string>();
        Dictionary<string, string> _CacheCategorie2 = new Dictionary<string, string>();
        Dictionary<string, string> _CacheCategorie3 = new Dictionary<string, string>();
        Dictionary<string, string> _CacheCategorie4 = new Dictionary<string, string>();
        Dictionary<string, string> _CacheNiveau1 = new Dictionary<string, string>();
        Dictionary<string, string> _CacheNiveau2 = new Dictionary<string, string>();
        Dictionary<string, string> _CacheNiveau3 = new Dictionary<string, string>();
        Dictionary<string, string> _CacheNiveau4 = new Dictionary<string, string>();
        /// <summary>
        /// Builds the model reference shown in messages: the upper-cased model code, a dash, then
        /// the four level labels passed to FormatString.SansChaineVide. Code_Modele and all four
        /// levels must be non-null.
        /// </summary>
        private static string CodageModele(StructureModele StructureModele)
        {
            return string.Format("{0}-{1}", StructureModele.Code_Modele.ToUpper(),
                FormatString.SansChaineVide(
                    StructureModele.Niveau1.LibellePolaris,
                    StructureModele.Niveau2.LibellePolaris,
                    StructureModele.Niveau3.LibellePolaris,
                    StructureModele.Niveau4.LibellePolaris
                    ));
        }


        private Dictionary<string, StructureModele> _DicListeModele = new Dictionary<string, StructureModele>();
        private Dictionary<string, StuctureGrille> _DicGrille = new Dictionary<string, StuctureGrille>();
        private Dictionary<string, string> _DiclibelleGrille = new Dictionary<string, string>();

        /// <summary>
        /// Returns the live dictionary, so callers that change it change the importer's own state.
        /// </summary>
        public Dictionary<string, StructureModele> DicListeModele
        {
            get
            {
                return _DicListeModele;
            }
        }

        /// <summary>
        /// This and the other Open properties are plain pass-throughs to their fields with no
        /// checks.
        /// </summary>
        public bool OpenSous_Famille
        {
            get
            {
                return _OpenSous_Famille;
            }

            set
            {
                _OpenSous_Famille = value;
            }
        }

        public bool OpenCollection
        {
            get
            {
                return _OpenCollection;
            }

            set
            {
                _OpenCollection = value;
            }
        }

        public bool OpenMagasin
        {
            get
            {
                return _OpenMagasin;
            }

            set
            {
                _OpenMagasin = value;
            }
        }

        public bool OpenSaison
        {
            get
            {
                return _OpenSaison;
            }

            set
            {
                _OpenSaison = value;
            }
        }

        public bool OpenMarque
        {
            get
            {
                return _OpenMarque;
            }

            set
            {
                _OpenMarque = value;
            }
        }

        public bool OpenCategorie1
        {
            get
            {
                return _OpenCategorie1;
            }

            set
            {
                _OpenCategorie1 = value;
            }
        }

        public bool OpenCategorie2
        {
            get
            {
                return _OpenCategorie2;
            }

            set
            {
                _OpenCategorie2 = value;
            }
        }

        public bool OpenCategorie3
        {
            get
            {
                return _OpenCategorie3;
            }

            set
            {
                _OpenCategorie3 = value;
            }
        }

        public bool OpenCategorie4
        {
            get
            {
                return _OpenCategorie4;
            }

            set
            {
                _OpenCategorie4 = value;
            }
        }

        public bool OpenNiveau1
        {
            get
            {
                return _OpenNiveau1;
            }

            set
            {
                _OpenNiveau1 = value;
            }
        }

        public bool OpenNiveau2
        {
            get
            {
                return _OpenNiveau2;
            }

            set
            {
                _OpenNiveau2 = value;
            }
        }

        public bool OpenNiveau3
        {
            get
            {
                return _OpenNiveau3;
            }

            set
            {
                _OpenNiveau3 = value;
            }
        }

        public bool OpenNiveau4
        {
            get
            {
                return _OpenNiveau4;
            }

            set
            {
                _OpenNiveau4 = value;
            }
        }
        /// <summary>
        /// The same value is inserted as {1} into the SQL templates of RechercheApresMappage and
        /// ReadNo_Ref_Sous_Famille.
        /// </summary>
        public string No_Param_Referencier
        {
            get
            {
                return _No_Param_Referencier;
            }
        }

        string _Chemindetravail = "";

        private Dictionary<string, InstInsertToUpdateMagic> _DicInstruction = new Dictionary<string, InstInsertToUpdateMagic>();
        GroupRef Fournisseur = new GroupRef();

        /// <summary>
        /// Null or empty season and brand become 0; a non-numeric value, or a non-numeric entry in
        /// ListMagasin, makes Convert.ToInt64 throw FormatException, and a null ListMagasin throws
        /// on Select.
        /// </summary>
        public IModeleNew(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Collection, string No_Marque, string No_Saison, List<string> ListMagasin, bool ForcerMonnaies, string No_Monnaies)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, No_Collection, ForcerMonnaies, No_Monnaies)
        {

            if (No_Saison != null && No_Saison != "")
                _No_Saison = Convert.ToInt64(No_Saison);
            else
                _No_Saison = 0;

            _ListMagasin = ListMagasin.Select(x => Convert.ToInt64(x)).ToList();
            
            if (No_Marque != null && No_Marque != "")
                _No_Marque = Convert.ToInt64(No_Marque);
            else
                _No_Marque = 0;

            // RModele receives the brand as the raw string, not the parsed number.
            _RModele = new RModele(this, No_Marque);

            // The folder name is concatenated without a separator, so TmpPath needs a trailing
            // separator for the folder to sit inside it.
            _Chemindetravail = this.IExtracteur.TmpPath + "import-photo";
            if (!System.IO.Directory.Exists(_Chemindetravail))
                System.IO.Directory.CreateDirectory(_Chemindetravail);
            else
                new System.IO.DirectoryInfo(_Chemindetravail);
        }

        /// <summary>
        /// Marks this importer as the model import kind.
        /// </summary>
        public override TImp TypeImport
        {
            get
            {
                return TImp.Modele;
            }
        }
    }
}
