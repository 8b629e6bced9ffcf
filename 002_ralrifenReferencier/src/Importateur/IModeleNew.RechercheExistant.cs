/*
 * Looks up whether an imported model already exists, records its pending modification, and handles
 * its photos and linked orders. RechercheExistant first tries to find the model's criterion
 * through its size barcodes, then by model code plus the active category and level filters. It
 * then looks for a non-quarantined pending row in tmpmodele and, when one exists, merges it with
 * the imported data. After loading the stored model or criterion and saving any photo sequence, it
 * inserts a new pending row through the replicator or updates the existing one. Last, it links
 * that row to the orders that share the order tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using logger;
using NetworkLayer;
using RepMetier;
using d = RepCommon.Constantes;
using sb = ralrifen_Systeme.Utilitaire;
using I = RepGestionBase.Replication.Instructions;
using mellaNia.Common;
using RepGestionBase.Replication;

namespace mellaNia.Importateur
{
    public partial class IModeleNew : Utilitaire.Extracteur, IModeleRef
    {
        #region base de recherche

        /// <summary>
        /// Runs the whole lookup-and-record sequence for one imported model, changing stModele as
        /// it goes. It returns early, after logging through MessageErr, when a lookup gives an
        /// ambiguous answer or the key configuration does not match any property column. It also
        /// returns early, without logging, when the stored criterion needs no change. Force is not
        /// read by the code shown here.
        /// </summary>
        public void RechercheExistant(ContexteMetier contextemetier, StructureModele stModele, Boolean Force = false)
        {
            // Key of the matching row in tmpmodele; it stays null until one of the three showroom
            // queries finds a row or the replicator returns the key of a newly inserted row.
            Int64? noTmpModele = null;

            #region recherche par gencod            
            // Barcode list from the sizes, used for the criterion lookup, the Polaris size update
            // and the gencod control later on.
            List<String> lGencod = new List<string>();

            foreach (structureTaille _Taille in stModele._Tailles.Values)
            {
                // GencodBis is only added when non-empty, so sizes without a second barcode do not
                // add an empty string to the IN list.
                if (lGencod.IndexOf(_Taille.Gencod) < 1) lGencod.Add(_Taille.Gencod);
                if (_Taille.GencodBis != "" && lGencod.IndexOf(_Taille.GencodBis) < 1) lGencod.Add(_Taille.GencodBis);
            }

            List<Int64> listCritMod = null;

            // When the RechercheModele option is set, the barcode lookup is skipped and the empty
            // list sends control straight to the search by model code.
            if (_InfoImportation[OptionImportion.RechercheModele].TBool == TBool.False)
            {
                // The code type defaults to EAN; the CodePolaris option takes priority over
                // CodeBizarre when both are set.
                TTypeDeCode typeCode = TTypeDeCode.CODE_EAN;
                if (_InfoImportation[OptionImportion.CodePolaris].TBool == TBool.True)
                    typeCode = TTypeDeCode.CODE_POLARIS;
                else if (_InfoImportation[OptionImportion.CodeBizarre].TBool == TBool.True)
                    typeCode = TTypeDeCode.CODE_BIZARRE;

                // Returns every distinct criterion number attached to one of the barcodes with the
                // chosen type; the count decides the path: exactly one uses it, more than one
                // stops the import of this model, zero falls back to the search by model code.
                listCritMod = contextemetier.SqlList<Int64>(
                    String.Format(
                        "SELECT DISTINCT cc.no_critmod FROM code AS co " +
                        "LEFT JOIN critcode AS cc ON(cc.no_code = co.no_code) " +
                        "LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) " +
                        "LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) " +
                        "WHERE co.code IN({0}) AND co.type = '{1}'",
                        StringSQL.GenerationINCote(lGencod), (Int32)typeCode)
                );

            }
            else
            {
                listCritMod = new List<long> { };
            }

            // lModif records whether the stored criterion differs from the import; with the gencod
            // control and the stock-alert field it decides the early return after the criterion
            // lookup.
            Boolean lModif = false;
            InfoChamp InfoChampStockAlert = _InfoImportation[ChampDImportation.StockAlert];

            // A single criterion was found through the barcodes, so the model-code search is
            // skipped entirely.
            if (listCritMod.Count == 1)
            {
                InfoChamp info = _InfoImportation[ChampDImportation.Taille];
                // In Polaris mode, when no size column is imported, the size labels are taken from
                // the database instead of the file.
                if (_InfoImportation[OptionImportion.CodePolaris].TBool == TBool.True && info.Actif == false) // Mise à jour de la taille si on est en polaris
                {
                    string viewMag = "";
                    // The store filter uses the model's own stores when it has any, and otherwise
                    // the importer's store list; the generated IN list limits the article join.
                    if (stModele.NoMagasins.Count > 0)
                        viewMag = StringSQL.GenerationIN(stModele.NoMagasins.Select(x => (long)x.No).ToList());
                    else
                        viewMag = StringSQL.GenerationIN(_ListMagasin);

                    // An empty store list would make the IN clause invalid, so the import stops
                    // with the no-store-in-user-rights error.
                    if (viewMag == "")
                        throw new logger.UEG_Exception((int)CodeRetourErreur.PAS_MAGASIN_DANS_DROIT_UTILISATEUR);

                    TTypeDeCode typeCode = TTypeDeCode.CODE_EAN;
                    if (_InfoImportation[OptionImportion.CodePolaris].TBool == TBool.True)
                        typeCode = TTypeDeCode.CODE_POLARIS;
                    else if (_InfoImportation[OptionImportion.CodeBizarre].TBool == TBool.True)
                        typeCode = TTypeDeCode.CODE_BIZARRE;
                    else if (_InfoImportation[OptionImportion.CodeDoublon].TBool == TBool.True)
                        typeCode = TTypeDeCode.CODE_DOUBLON_POLARIS;

                    // Reads each barcode's size label, article and criterion for the chosen code
                    // type, joining articles only from the stores in the filter.
                    contextemetier.SQLReader(
                        String.Format(
                            "SELECT co.code, " +
                            "cc.no_libtaille, " +
                            "lt.libelle, " +
                            "a.no_article, " +
                            "cc.no_critmod FROM code AS co " +
                            "LEFT JOIN critcode AS cc ON(cc.no_code = co.no_code) " +
                            "LEFT JOIN libtaille AS lt ON(lt.no_libtaille = cc.no_libtaille) " +
                            "LEFT JOIN article AS a ON(a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin IN({2})) " +
                            "WHERE co.code IN({0}) AND co.type = '{1}'",
                            StringSQL.GenerationINCote(lGencod),
                            (Int32)typeCode,
                            viewMag
                        ),
                        d =>
                        {
                            // Codes are trimmed before the lookup because the stored value may
                            // carry padding; _Tailles is keyed by that code.
                            string code = d.DataReader.GetString(0).Trim();
                            if (stModele._Tailles.ContainsKey(code) && !d.DataReader.IsDBNull(2))
                            {
                                // Only sizes whose key matches a returned code and whose label is
                                // not null are changed: the label replaces the size, and the
                                // barcode is cleared on that size entry.
                                stModele._Tailles[code].Taille = d.DataReader.GetString(2);
                                stModele._Tailles[code].Gencod = "";
                            }
                        }
                        );
                }

                // Compares the imported data with the single criterion found by barcode and keeps
                // the result for the no-change check.
                lModif = _ControleModification(contextemetier, listCritMod[0], stModele);
            }
            else
            {
                // Several criteria for the same barcodes cannot be resolved to one, so the model
                // is reported and left out.
                if (listCritMod.Count > 1)
                {
                    MessageErr(LoadResources.LoadPack.StringFormat("Critère en double sur la lecture par gencod : ({0}) ", new object[] { CodageModele(stModele) }));
                    return;
                }

                #endregion	recherche par gencod

                #region recherche classique

                // Base filter on the model code: single quotes are doubled and the value is
                // lower-cased before it goes into the SQL text.
                string _criteres = String.Format("m.code_modele = '{0}'", stModele.Code_Modele.Replace("'", "''").ToLower());

                // Each extra filter is only added when _AModifier accepts the number and the
                // matching Crontrole option is off, so a controlled field never narrows the
                // search.
                if (_AModifier(stModele.Marque.No) && _InfoImportation[OptionImportion.CrontroleMarque].TBool == TBool.False)
                    _criteres += String.Format(" AND m.No_Marque = '{0}'", stModele.Marque.No);

                if (_AModifier(stModele.Categorie1.No) && _InfoImportation[OptionImportion.CrontroleCat1].TBool == TBool.False)
                    _criteres += String.Format(" AND m.no_categorie1 = '{0}'", stModele.Categorie1.No);

                if (_AModifier(stModele.Categorie2.No) && _InfoImportation[OptionImportion.CrontroleCat2].TBool == TBool.False)
                    _criteres += String.Format(" AND m.no_categorie2 = '{0}'", stModele.Categorie2.No);

                if (_AModifier(stModele.Categorie3.No) && _InfoImportation[OptionImportion.CrontroleCat3].TBool == TBool.False)
                    _criteres += String.Format(" AND m.no_categorie3 = '{0}'", stModele.Categorie3.No);

                if (_AModifier(stModele.Categorie4.No) && _InfoImportation[OptionImportion.CrontroleCat4].TBool == TBool.False)
                    _criteres += String.Format(" AND m.no_categorie4 = '{0}'", stModele.Categorie4.No);

                if (_AModifier(stModele.Classification.No) && _InfoImportation[OptionImportion.CrontroleRFS].TBool == TBool.False)
                    _criteres += String.Format(" AND m.no_sous_famille = '{0}'", stModele.Classification.No);

                int numberModele = 0;

                // Builds ", m.propriete1" through ", m.propriete60", appended after the nine fixed
                // columns of every model query below.
                var sbChampProp = new StringBuilder();

                for (int i = 1; i <= 60; i++)
                {
                    sbChampProp.Append($", m.propriete{i}");
                }

                Int64? no_Categorie1 = null;
                Int64? no_Categorie2 = null;
                Int64? no_Categorie3 = null;
                Int64? no_Categorie4 = null;
                Int64? no_Sous_Famille = null;
                Int64? no_Modele = null;

                string libelle = "";
                GroupRef grilleTaille = new GroupRef();
                // Holds the 60 property values of the first model row; it is filled but not read
                // again in this method.
                string[] ProprieteModele = new string[60];


                // With ShowroomOnly set, only models that already have a non-quarantined pending
                // row in tmpmodele are returned.
                contextemetier.SQLReader(String.Format("SELECT m.no_categorie1, m.no_categorie2, m.no_categorie3, m.no_categorie4, m.no_sous_famille, m.no_modele, m.libelle, m.no_grille_taille, g.libelle{1} FROM modele AS m LEFT JOIN grille_taille as g USING(no_grille_taille) WHERE {0}{2}", _criteres, sbChampProp.ToString(), _InfoImportation[OptionImportion.ShowroomOnly].TBool == TBool.True ? " and (SELECT count(*) FROM tmpmodele as tm WHERE tm.quarantaine = 0 and tm.no_modele = m.no_modele ) > 0" : ""),
                    d =>
                    {
                        // Every row is counted but only the first one is kept, so numberModele
                        // ends as the number of matches while the fields hold the first match.
                        if (++numberModele == 1)
                        {
                            no_Categorie1 = d.DataReader.GetInt64(0);
                            no_Categorie2 = d.DataReader.GetInt64(1);
                            no_Categorie3 = d.DataReader.GetInt64(2);
                            no_Categorie4 = d.DataReader.GetInt64(3);
                            no_Sous_Famille = d.DataReader.GetInt64(4);
                            no_Modele = d.DataReader.GetInt64(5);
                            libelle = d.DataReader.GetString(6);
                            grilleTaille.No = d.DataReader.GetInt64(7);
                            grilleTaille.LibellePolaris = d.DataReader.GetString(8);

                            for (int i = 1; i <= 60; i++)
                            {
                                // Properties start after the nine fixed columns: for i = 1, column
                                // 9 is propriete1, and for i = 60, column 68 is propriete60.
                                ProprieteModele[i - 1] = d.DataReader.GetString(8 + i);
                            }
                        }
                    }
                    );

                // Several models share the code outside showroom mode: the counter and model
                // number are reset and a narrower search through the criterion levels is tried.
                if (numberModele > 1 && _InfoImportation[OptionImportion.ShowroomOnly].TBool == TBool.False)
                {
                    numberModele = 0;
                    no_Modele = null;

                    MessageErr(LoadResources.LoadPack.StringFormat("Des modèles du type ({0}) existent déjà ; le programme recherche en fonction du critère. ", new object[] { CodageModele(stModele) }));

                    // Same columns as the first query, but joined through critmod to the four
                    // levels and to the collection, so the level labels and the collection start
                    // date can be used.
                    string lSql = String.Format("SELECT m.no_categorie1, m.no_categorie2, m.no_categorie3, m.no_categorie4, m.no_sous_famille, m.no_modele, m.libelle, m.no_grille_taille, g.libelle{1} FROM modele AS m" +
                                                              " LEFT JOIN grille_taille as g USING(no_grille_taille) " +
                                                              " LEFT JOIN critmod as c USING(no_modele) " +
                                                              " LEFT JOIN niveau1 AS n1 USING(no_niveau1) " +
                                                              " LEFT JOIN niveau2 AS n2 USING(no_niveau2) " +
                                                              " LEFT JOIN niveau3 AS n3 USING(no_niveau3) " +
                                                              " LEFT JOIN niveau4 AS n4 USING(no_niveau4) " +
                                                              " LEFT JOIN collection as co USING(no_collection) " +
                                                              " WHERE {0}",
                                                              _criteres, sbChampProp.ToString());

                    // Each level filter applies only when its control option is off; a missing
                    // level compares against an empty label.
                    if (_InfoImportation[OptionImportion.CrontroleNiv1].TBool == TBool.False)
                        lSql += String.Format(" AND n1.libelle = '{0}' ", StringSQL.AddSlash(stModele.Niveau1 != null ? stModele.Niveau1.LibelleFourn : "").ToLower());

                    if (_InfoImportation[OptionImportion.CrontroleNiv2].TBool == TBool.False)
                        lSql += String.Format(" AND n2.libelle = '{0}' ", StringSQL.AddSlash(stModele.Niveau2 != null ? stModele.Niveau2.LibelleFourn : "").ToLower());

                    if (_InfoImportation[OptionImportion.CrontroleNiv3].TBool == TBool.False)
                        lSql += String.Format(" AND n3.libelle = '{0}' ", StringSQL.AddSlash(stModele.Niveau3 != null ? stModele.Niveau3.LibelleFourn : "").ToLower());

                    if (_InfoImportation[OptionImportion.CrontroleNiv4].TBool == TBool.False)
                        lSql += String.Format(" AND n4.libelle = '{0}' ", StringSQL.AddSlash(stModele.Niveau4 != null ? stModele.Niveau4.LibelleFourn : "").ToLower());

                    // Rows are ordered by collection start ascending and only the first is kept,
                    // so the earliest collection wins among the models left by the level filters.
                    lSql += " order by co.date_debut asc";

                    contextemetier.SQLReader(lSql,
                        d =>
                        {

                            if (++numberModele == 1)
                            {
                                no_Categorie1 = d.DataReader.GetInt64(0);
                                no_Categorie2 = d.DataReader.GetInt64(1);
                                no_Categorie3 = d.DataReader.GetInt64(2);
                                no_Categorie4 = d.DataReader.GetInt64(3);
                                no_Sous_Famille = d.DataReader.GetInt64(4);
                                no_Modele = d.DataReader.GetInt64(5);
                                libelle = d.DataReader.GetString(6);
                                grilleTaille.No = d.DataReader.GetInt64(7);
                                grilleTaille.LibellePolaris = d.DataReader.GetString(8);

                                for (int i = 1; i <= 60; i++)
                                {
                                    ProprieteModele[i - 1] = d.DataReader.GetString(8 + i);
                                }
                            }
                        });

                    // If the level filters matched nothing, a last query without them keeps the
                    // model whose collection started latest.
                    if (no_Modele == null)
                    {
                        MessageErr(LoadResources.LoadPack.StringFormat("Impossible de trouver le bon modèle par le critère : le programme recherche le modèle le plus récent.", new object[] { CodageModele(stModele) }));
                        lSql = String.Format("SELECT m.no_categorie1, m.no_categorie2, m.no_categorie3, m.no_categorie4, m.no_sous_famille, m.no_modele, m.libelle, m.no_grille_taille, g.libelle{1} FROM modele AS m" +
                                                                  " LEFT JOIN grille_taille as g USING(no_grille_taille) " +
                                                                  " LEFT JOIN critmod as c USING(no_modele) " +
                                                                  " LEFT JOIN niveau1 AS n1 USING(no_niveau1) " +
                                                                  " LEFT JOIN niveau2 AS n2 USING(no_niveau2) " +
                                                                  " LEFT JOIN niveau3 AS n3 USING(no_niveau3) " +
                                                                  " LEFT JOIN niveau4 AS n4 USING(no_niveau4) " +
                                                                  " LEFT JOIN collection as co USING(no_collection) " +
                                                                  " WHERE {0}",
                                                                  _criteres, sbChampProp.ToString());

                        // nulls last keeps rows without a collection start date behind the dated
                        // ones, so a dated collection is preferred.
                        lSql += " order by co.date_debut desc nulls last";

                        contextemetier.SQLReader(lSql,
                        d =>
                        {

                            if (++numberModele == 1)
                            {
                                no_Categorie1 = d.DataReader.GetInt64(0);
                                no_Categorie2 = d.DataReader.GetInt64(1);
                                no_Categorie3 = d.DataReader.GetInt64(2);
                                no_Categorie4 = d.DataReader.GetInt64(3);
                                no_Sous_Famille = d.DataReader.GetInt64(4);
                                no_Modele = d.DataReader.GetInt64(5);
                                libelle = d.DataReader.GetString(6);
                                grilleTaille.No = d.DataReader.GetInt64(7);
                                grilleTaille.LibellePolaris = d.DataReader.GetString(8);

                                for (int i = 1; i <= 60; i++)
                                {
                                    ProprieteModele[i - 1] = d.DataReader.GetString(8 + i);
                                }
                            }
                        });
                    }


                    // Once one of the narrower queries found a model, the counter is forced to 1
                    // so the existing-model branch runs, whatever number of rows those queries
                    // returned.
                    if (no_Modele == null)
                    {
                        MessageErr(LoadResources.LoadPack.StringFormat("Impossible de trouver le bon modèle {0}", new object[] { CodageModele(stModele) }));
                    }
                    else
                        numberModele = 1;
                }

                // Exactly one model remains, so its criteria are searched next; zero models means
                // a new model unless showroom mode asks for an existing one.
                if (numberModele == 1)
                {
                    #region modele existe deja

                    // The found model number and size grid are stored on the import structure;
                    // later steps use them to load the model and to skip building a new grid.
                    stModele.No_Modele = no_Modele;
                    stModele.GrilleTaille = grilleTaille;

                    StringBuilder lSQL;

                    StringBuilder sbChampPropCritMod = new StringBuilder();

                    // Critmod carries 40 property columns; they are selected here but the reader
                    // below only uses column 0.
                    for (int i = 1; i <= 40; i++)
                    {
                        sbChampPropCritMod.Append($", c.propriete{i}");
                    }

                    // Criteria of the found model, filtered by the same level rules and, in
                    // showroom mode, restricted to criteria with a non-quarantined pending row.
                    lSQL = new StringBuilder(String.Format("SELECT c.no_critmod, c.no_saison, c.no_collection, c.libelle, c.tag, " +
                        " c.zonage{1} " +
                        "FROM critmod AS c " +
                        " LEFT JOIN niveau1 AS n1 USING(no_niveau1) " +
                        " LEFT JOIN niveau2 AS n2 USING(no_niveau2) " +
                        " LEFT JOIN niveau3 AS n3 USING(no_niveau3) " +
                        " LEFT JOIN niveau4 AS n4 USING(no_niveau4) " +
                        "WHERE c.no_modele = '{0}'{2}", stModele.No_Modele, sbChampPropCritMod.ToString(), _InfoImportation[OptionImportion.ShowroomOnly].TBool == TBool.True ? " and (SELECT count(*) FROM tmpmodele as tm WHERE tm.quarantaine = 0 and tm.no_critmod = c.no_critmod ) > 0" : ""));

                    if (_InfoImportation[OptionImportion.CrontroleNiv1].TBool == TBool.False)
                        lSQL.AppendFormat(" AND n1.libelle = '{0}' ", StringSQL.AddSlash(stModele.Niveau1 != null ? stModele.Niveau1.LibelleFourn : "").ToLower());

                    if (_InfoImportation[OptionImportion.CrontroleNiv2].TBool == TBool.False)
                        lSQL.AppendFormat(" AND n2.libelle = '{0}' ", StringSQL.AddSlash(stModele.Niveau2 != null ? stModele.Niveau2.LibelleFourn : "").ToLower());

                    if (_InfoImportation[OptionImportion.CrontroleNiv3].TBool == TBool.False)
                        lSQL.AppendFormat(" AND n3.libelle = '{0}' ", StringSQL.AddSlash(stModele.Niveau3 != null ? stModele.Niveau3.LibelleFourn : "").ToLower());

                    if (_InfoImportation[OptionImportion.CrontroleNiv4].TBool == TBool.False)
                        lSQL.AppendFormat(" AND n4.libelle = '{0}' ", StringSQL.AddSlash(stModele.Niveau4 != null ? stModele.Niveau4.LibelleFourn : "").ToLower());

                    int numberCritere = 0;
                    contextemetier.SQLReader(lSQL.ToString(),
                    d =>
                    {
                        ++numberCritere;
                        // Each row overwrites No_CritMod, so after several rows it holds the last
                        // one; the check below rejects that case by throwing.
                        stModele.No_CritMod = d.DataReader.GetInt64(0);
                    }
                    );

                    // More than one criterion is an error that ends the import through
                    // RECHERCHE_AVEC_RESULTAT_MULTIPLE, rather than a logged message.
                    if (numberCritere > 1)
                        throw new UEG_Exception((int)CodeRetourErreur.RECHERCHE_AVEC_RESULTAT_MULTIPLE);

                    if (numberCritere == 1)
                    {
                        lModif = _ControleModification(contextemetier, stModele.No_CritMod.Value, stModele);

                        // When the barcodes check out, nothing differs from the stored criterion
                        // and no stock-alert column is imported, there is nothing to record and
                        // the method stops here.
                        if (_ControlGencod(contextemetier, lGencod, stModele) && !lModif && !InfoChampStockAlert.Actif)
                        {
                            return;
                        }
                    }
                    else if (_InfoImportation[OptionImportion.ShowroomOnly].TBool == TBool.True && numberCritere == 0)
                    {
                        // In showroom mode a missing criterion means there is no pending row to
                        // update, so the model is reported and skipped.
                        MessageErr(LoadResources.LoadPack.StringFormat("Des critère de type : ({0}) n'a pas été trouvé", new object[] { CodageModele(stModele) }));
                        return;
                    }

                    #endregion
                }
                else
                {
                    if (numberModele > 1)
                    {
                        // Reached only in showroom mode, because outside it the narrowing above
                        // always leaves zero or one model.
                        MessageErr(LoadResources.LoadPack.StringFormat("Des modèles de type : ({0}) existent déjà mais il est impossible de déterminer le bon", new object[] { CodageModele(stModele) }));
                        return;
                    }
                    else if (_InfoImportation[OptionImportion.ShowroomOnly].TBool == TBool.True && numberModele == 0)
                    {
                        // Showroom mode only updates existing models, so an unknown model code is
                        // reported and skipped.
                        MessageErr(LoadResources.LoadPack.StringFormat("Des modèles de type : ({0}) n'a pas été trouvé", new object[] { CodageModele(stModele) }));
                        return;
                    }
                }
            }
            #endregion 		recherche classique

            #region recherche showroom

            // With a known criterion, the pending row is looked up directly by criterion and
            // collection.
            if (stModele.No_CritMod != null)
            {
                string propFiltreShowroom = "";
                InfoChamp InfoChampCle = _InfoImportation[ChampDImportation.Cle];
                // When a key column is imported, the pending row must also match the property
                // imported from that same column.
                if (InfoChampCle.Actif)
                {
                    Boolean cleIsEnRelationWithProp = false;

                    for (Int32 iPropCM = 1; iPropCM <= 40; iPropCM++)
                    {
                        // The field enum is looked up by name, so CritPropriete1 to
                        // CritPropriete40 must all exist in ChampDImportation or Enum.Parse
                        // throws.
                        InfoChamp InfoChampProp = _InfoImportation[(ChampDImportation)Enum.Parse(typeof(ChampDImportation), "CritPropriete" + iPropCM.ToString())];

                        if (InfoChampProp.Actif && InfoChampProp.Colonne == InfoChampCle.Colonne)
                        {
                            string val = "";

                            // An index beyond the model's property array, or a null entry,
                            // compares as an empty string.
                            if (stModele.ProprieteCritmod.Length >= iPropCM)
                                val = stModele.ProprieteCritmod[iPropCM - 1] != null ? stModele.ProprieteCritmod[iPropCM - 1] : "";

                            // The JSON array is zero-based: a key in the same column as
                            // CritPropriete3 compares element 2 of ProprieteCritmod. Each match
                            // replaces the filter, so the last matching property wins.
                            propFiltreShowroom = String.Format(" AND lower(t.modele->'ProprieteCritmod'->>{1}) = '{0}' ", StringSQL.AddSlash(val).ToLower(), iPropCM - 1);
                            cleIsEnRelationWithProp = true;
                        }
                    }

                    for (Int32 iPropM = 1; iPropM <= 60; iPropM++)
                    {
                        InfoChamp InfoChampProp = _InfoImportation[(ChampDImportation)Enum.Parse(typeof(ChampDImportation), "ModPropriete" + iPropM.ToString())];

                        if (InfoChampProp.Actif && InfoChampProp.Colonne == InfoChampCle.Colonne)
                        {
                            string val = "";

                            if (stModele.ProprieteModele.Length >= iPropM)
                                val = stModele.ProprieteModele[iPropM - 1] != null ? stModele.ProprieteModele[iPropM - 1] : "";

                            propFiltreShowroom = String.Format(" AND lower(t.modele->'ProprieteModele'->>{1}) = '{0}' ", StringSQL.AddSlash(val).ToLower(), iPropM - 1);
                            cleIsEnRelationWithProp = true;
                        }
                    }

                    // A key column that is imported but not shared with any property column cannot
                    // be used as a filter, so the model is reported and skipped.
                    if (cleIsEnRelationWithProp == false)
                    {
                        MessageErr(LoadResources.LoadPack.StringFormat("La clé de recherche n'est pas en relation avec les propriétés. Veuillez vérifier votre configuration. ({0})", new object[] { CodageModele(stModele) }));
                        return;
                    }
                }

                // Takes the newest non-quarantined pending row for this criterion and collection;
                // the callback runs for the single row the limit allows.
                contextemetier.SQLReader(@"SELECT no_tmpmodele, datemodification FROM tmpmodele as t WHERE quarantaine = 0 and no_critmod = " + stModele.No_CritMod + " and no_collection = " + stModele.Collection.No + " " + propFiltreShowroom + "  order by datemodification desc limit 1", d =>
                {
                    if (d.DataReader.IsDBNull(0) == true)
                    {
                        noTmpModele = null;
                    }
                    else
                    {
                        noTmpModele = d.DataReader.GetInt64(0);
                    }
                });
            }

            // Second attempt: pending rows still without a criterion, matched through the barcodes
            // stored in their JSON size list.
            if (noTmpModele == null)
            {
                // Si aucun modèle n'a été trouvé on cherche sur les modification issu de n où le no_critmod n'a pas été defini
                List<string> lGencods = new List<string>();
                foreach (structureTaille _Taille in stModele._Tailles.Values)
                {
                    if (_Taille.Gencod != "") lGencods.Add(_Taille.Gencod);
                    if (_Taille.GencodBis != "") lGencods.Add(_Taille.GencodBis);
                }

                // jsonb_array_elements expands the Tailles array so that each size's Gencod
                // becomes a row; the newest pending row in the same collection with any shared
                // barcode is kept.
                contextemetier.SQLReader(String.Format("select distinct no_tmpmodele, datemodification FROM (SELECT no_tmpmodele, datemodification, jsonb_array_elements(t.modele->'Tailles')->>'Gencod' as gencod FROM tmpmodele as t where t.no_critmod is null and t.quarantaine = 0  and no_collection = {1} ) as d WHERE d.gencod in({0})   order by datemodification desc limit 1", StringSQL.GenerationINCote(lGencods), stModele.Collection.No), d =>
                {
                    if (d.DataReader.IsDBNull(0) == true)
                    {
                        noTmpModele = null;
                    }
                    else
                    {
                        noTmpModele = d.DataReader.GetInt64(0);
                    }
                });
            }

            // Last attempt: match pending rows on the fields stored in their JSON copy of the
            // model, using the same filter rules as the database search.
            if (noTmpModele == null)
            {
                // Si aucun modèle n'a été trouvé on cherche dans l'ensemble des modification                
                StringBuilder filtre = new StringBuilder();
                // The model code is compared lower-cased on both sides; a null code compares as an
                // empty string.
                filtre.Append(String.Format("lower(t.modele->>'Code_Modele') = '{0}' and t.quarantaine = 0", StringSQL.AddSlash(stModele.Code_Modele != null ? stModele.Code_Modele : "").ToLower()));

                if (_AModifier(stModele.Marque.No) && _InfoImportation[OptionImportion.CrontroleMarque].TBool == TBool.False)
                    filtre.AppendFormat(" AND (t.modele->'Marque'->>'No') = '{0}'", stModele.Marque.No);

                if (_AModifier(stModele.Categorie1.No) && _InfoImportation[OptionImportion.CrontroleCat1].TBool == TBool.False)
                    filtre.AppendFormat(" AND (t.modele->'Categorie1'->>'No') = '{0}'", stModele.Categorie1.No);

                if (_AModifier(stModele.Categorie2.No) && _InfoImportation[OptionImportion.CrontroleCat2].TBool == TBool.False)
                    filtre.AppendFormat(" AND (t.modele->'Categorie2'->>'No') = '{0}'", stModele.Categorie2.No);

                if (_AModifier(stModele.Categorie3.No) && _InfoImportation[OptionImportion.CrontroleCat3].TBool == TBool.False)
                    filtre.AppendFormat(" AND (t.modele->'Categorie3'->>'No') = '{0}'", stModele.Categorie3.No);

                if (_AModifier(stModele.Categorie4.No) && _InfoImportation[OptionImportion.CrontroleCat4].TBool == TBool.False)
                    filtre.AppendFormat(" AND (t.modele->'Categorie4'->>'No') = '{0}'", stModele.Categorie4.No);

                if (_AModifier(stModele.Classification.No) && _InfoImportation[OptionImportion.CrontroleRFS].TBool == TBool.False)
                    filtre.AppendFormat(" AND (t.modele->'Classification'->>'No') = '{0}'", stModele.Classification.No);

                if (_InfoImportation[OptionImportion.CrontroleNiv1].TBool == TBool.False)
                    filtre.AppendFormat(" AND lower(t.modele->'Niveau1'->>'LibelleFourn') = '{0}' ", StringSQL.AddSlash(stModele.Niveau1 != null ? stModele.Niveau1.LibelleFourn : "").ToLower());

                if (_InfoImportation[OptionImportion.CrontroleNiv2].TBool == TBool.False)
                    filtre.AppendFormat(" AND lower(t.modele->'Niveau2'->>'LibelleFourn') = '{0}' ", StringSQL.AddSlash(stModele.Niveau2 != null ? stModele.Niveau2.LibelleFourn : "").ToLower());

                if (_InfoImportation[OptionImportion.CrontroleNiv3].TBool == TBool.False)
                    filtre.AppendFormat(" AND lower(t.modele->'Niveau3'->>'LibelleFourn') = '{0}' ", StringSQL.AddSlash(stModele.Niveau3 != null ? stModele.Niveau3.LibelleFourn : "").ToLower());

                if (_InfoImportation[OptionImportion.CrontroleNiv4].TBool == TBool.False)
                    filtre.AppendFormat(" AND lower(t.modele->'Niveau4'->>'LibelleFourn') = '{0}' ", StringSQL.AddSlash(stModele.Niveau4 != null ? stModele.Niveau4.LibelleFourn : "").ToLower());

                if (_InfoImportation[OptionImportion.CrontroleNiv4].TBool == TBool.False)
                    filtre.AppendFormat(" AND lower(t.modele->'Niveau4'->>'LibelleFourn') = '{0}' ", StringSQL.AddSlash(stModele.Niveau4 != null ? stModele.Niveau4.LibelleFourn : "").ToLower());


                // Unlike the criterion branch, every property that shares the key column adds its
                // own condition here, so all of them must match.
                InfoChamp InfoChampCle = _InfoImportation[ChampDImportation.Cle];
                if (InfoChampCle.Actif)
                {
                    Boolean cleIsEnRelationWithProp = false;

                    for (Int32 iPropCM = 1; iPropCM <= 40; iPropCM++)
                    {
                        InfoChamp InfoChampProp = _InfoImportation[(ChampDImportation)Enum.Parse(typeof(ChampDImportation), "CritPropriete" + iPropCM.ToString())];

                        if (InfoChampProp.Actif && InfoChampProp.Colonne == InfoChampCle.Colonne)
                        {
                            string val = "";

                            if (stModele.ProprieteCritmod.Length >= iPropCM)
                                val = stModele.ProprieteCritmod[iPropCM - 1] != null ? stModele.ProprieteCritmod[iPropCM - 1] : "";

                            filtre.AppendFormat(" AND lower(t.modele->'ProprieteCritmod'->>{1}) = '{0}' ", StringSQL.AddSlash(val).ToLower(), iPropCM - 1);
                            cleIsEnRelationWithProp = true;
                        }
                    }

                    for (Int32 iPropM = 1; iPropM <= 60; iPropM++)
                    {
                        InfoChamp InfoChampProp = _InfoImportation[(ChampDImportation)Enum.Parse(typeof(ChampDImportation), "ModPropriete" + iPropM.ToString())];

                        if (InfoChampProp.Actif && InfoChampProp.Colonne == InfoChampCle.Colonne)
                        {
                            string val = "";

                            if (stModele.ProprieteModele.Length >= iPropM)
                                val = stModele.ProprieteModele[iPropM - 1] != null ? stModele.ProprieteModele[iPropM - 1] : "";

                            filtre.AppendFormat(" AND lower(t.modele->'ProprieteModele'->>{1}) = '{0}' ", StringSQL.AddSlash(val).ToLower(), iPropM - 1);
                            cleIsEnRelationWithProp = true;
                        }
                    }

                    if (cleIsEnRelationWithProp == false)
                    {
                        MessageErr(LoadResources.LoadPack.StringFormat("La clé de recherche n'est pas en relation avec les propriétés. Veuillez vérifier votre configuration. ({0})", new object[] { CodageModele(stModele) }));
                        return;
                    }
                }
                // The newest non-quarantined pending row in the model's collection that matches
                // every filter is kept.
                String sql = String.Format(@"select distinct no_tmpmodele, datemodification FROM tmpmodele as t WHERE t.quarantaine = 0 and t.no_collection = {0} and {1} order by datemodification desc LIMIT 1 ", stModele.Collection.No, filtre.ToString());

                contextemetier.SQLReader(sql, d =>
                {
                    if (d.DataReader.IsDBNull(0) == true)
                    {
                        noTmpModele = null;
                    }
                    else
                    {
                        noTmpModele = d.DataReader.GetInt64(0);
                    }
                });
            }

            // An existing pending row is merged with the imported values; stFichier keeps the
            // structure read from the file, so the showroom quantities can be updated from it.
            if (noTmpModele != null)
            {
                _IExtracteur.Message(LoadResources.LoadPack.StringFormat("{1} : {0}", new object[] { CodageModele(stModele), "Modification du groupe" }));

                StructureModele stFichier = stModele;
                // Reassigning the parameter only changes this method's variable; from here on the
                // method works on the merged structure returned by fusionFiche.
                stModele = fusionFiche(contextemetier, stModele, (Int64)noTmpModele);
                MettreAJourQuantitesShowroom(contextemetier, stFichier, stModele);
            }

            #endregion recherche showroom

            // Loads the stored criterion for the model's first store, or for the context store
            // when the model has none; a season of 0 is passed as null.
            if (stModele.No_CritMod != null)
                LoadCritmod(contextemetier, stModele.No_CritMod.Value,
                    stModele.NoMagasins.Count > 0 ? stModele.NoMagasins[0].No.Value : System.Convert.ToInt64(contextemetier.RepNoMagasin),
                    stModele, _No_Saison == 0 ? (long?)null : _No_Saison);
            else if (stModele.No_Modele != null)
                _LoadModele(contextemetier, stModele.No_Modele.Value, stModele, false);




            // Photos are handled only when a photo path was imported; _CalculPhoto runs first and
            // sets what ModifPhoto and Photos hold.
            if (stModele.CheminDeLaPhoto != "")
            {
                _CalculPhoto(contextemetier, stModele);

                TypeMedia typeMedia = (TypeMedia)_InfoImportation[OptionImportion.TypeMedia].Donnee;

                // A new photo sequence is saved only when the photos changed and at least one
                // photo is present.
                if (stModele.ModifPhoto == true && stModele.Photos.Count != 0)
                {
                    sb.MetierSequencePhoto _MetierSequencePhoto = new sb.MetierSequencePhoto(contextemetier.UserParams);
                    // The previous sequence number is passed to the photo object before the photos
                    // are added; the saved sequence number then replaces it on the model.
                    _MetierSequencePhoto.SetOldNoSequencePhoto(stModele.No_SequencePhoto);

                    foreach (_Photo photo in stModele.Photos)
                    {
                        _MetierSequencePhoto.AddPhoto(photo.NamePhoto, typeMedia);
                    }
                    // A failed save is logged and the import goes on, keeping the previous
                    // sequence number.
                    try
                    {
                        ((CMetier)_MetierSequencePhoto).Sauvegarde(contextemetier, true);
                        stModele.No_SequencePhoto = _MetierSequencePhoto.GetSequencePhotoNoSequencePhoto();
                        _IExtracteur.Message(LoadResources.LoadPack.StringFormat("Importation photo de : {0}", new object[] { stModele.CheminDeLaPhoto }));
                    }
                    catch (Exception ex)
                    {
                        MessageErr(LoadResources.LoadPack.StringFormat("Erreur d'importation photo de : {0}", new object[] { stModele.CheminDeLaPhoto }));
                        IExtracteur.WriteException(ex);
                    }
                }



            }

            #region check RFS 

            // For classification number 16384 and a known model, the stored sub-family code must
            // equal the imported classification label.
            if (stModele.Classification.No == 16384L && stModele.No_Modele != null)
            {
                string code_rfs = "";

                contextemetier.SQLReader(String.Format("SELECT code_sous_famille\r" +
                                                        "\nFROM  ref_rfs_modele " +
                                                        "\nLEFT JOIN ref_sous_famille USING(no_ref_sous_famille)" +
                                                        "\nWHERE no_modele = '{0}' and code_sous_famille is not null", stModele.No_Modele), d =>
                                                        {
                                                            // Each returned code overwrites the previous one, so
                                                            // the last row read is the one compared.
                                                            code_rfs = d.DataReader.GetString(0).Trim();
                                                        }
                );

                // An empty stored code is accepted; only a different, non-empty code stops the
                // import of this model.
                if (code_rfs != "" && code_rfs != stModele.Classification.LibelleFourn)
                {
                    MessageErr(LoadResources.LoadPack.StringFormat("Le modèle {0} n'est pas dans la même ref_sous-famille. Il ne peut être recréé", new object[] { CodageModele(stModele) }));
                    return;
                }
            }

            #endregion 

            // Marks the model as imported before its pending row is written.
            stModele.DejaImporter = true;

            // The order tag is read here and used after the pending row is written, to link that
            // row to the matching orders.
            string TagEntCde = stModele.TagCde;

            // Without a pending row a new one is inserted; otherwise the existing row is updated
            // with the merged data.
            if (noTmpModele == null)
            {
                // A size grid is built or looked up only when the model has none with a non-zero
                // number; _DicGrille must contain the model's clegrille key.
                if (!(stModele.GrilleTaille != null && stModele.GrilleTaille.No != null && stModele.GrilleTaille.No != 0))
                    stModele.GrilleTaille = GestionTaille(contextemetier, stModele.GrilleTaille, getListeTaille(stModele), CodageModele(stModele), CodageGrille(stModele), _DicGrille[stModele.clegrille].groupeclassification, _DicGrille[stModele.clegrille].no_rfs, Convert.ToInt64(stModele.Marque.No));

                _IExtracteur.Message(LoadResources.LoadPack.StringFormat("{1} : {0}", new object[] { CodageModele(stModele), "Ajout à la liste" }));

                // The insertion goes through the replicator with medium priority, labelled with
                // the file name without extension and the current day in yyyy-MM-dd form.
                NoReturns noReturns = contextemetier.SendToReplicateur(InstTmpModele(contextemetier, stModele, GetFournVsMarque(contextemetier, stModele.Marque, Fournisseur, dicMarque), Path.GetFileNameWithoutExtension(_FileName) + " : " + DateTime.Now.ToString("yyyy-MM-dd")), d.RepPriorities.MOYENNE, d.JobTypes.ADMIN_USER, null, false);

                // The key of the new pending row comes back as the first value of ListMagic;
                // without one, noTmpModele stays null.
                if (noReturns != null && noReturns.ListMagic != null && noReturns.ListMagic.Count > 0)
                {
                    noTmpModele = Convert.ToInt64(noReturns.ListMagic[0].Valeur);
                }
            }
            else
            {
                // Updates the found pending row with the merged model under the same file-and-day
                // label.
                UpdateTmpModele(contextemetier, (Int64)noTmpModele, stModele, Fournisseur, Path.GetFileNameWithoutExtension(_FileName) + " : " + DateTime.Now.ToString("yyyy-MM-dd"));
            }

            #region ajout cde
            // Orders are linked only when an order tag was imported and the model has a criterion.
            if (TagEntCde != null && TagEntCde != "" && stModele.No_CritMod != null)
            {
                stModele.NoTmpModele = noTmpModele;

                I instructions = new I();
                // Finds each order in the same entmulti group as the tagged order, together with
                // this model's pending row, through tmpmodele rows of the same criterion.
                contextemetier.SQLReader(String.Format("SELECT DISTINCT e.no_entcde, t.no_tmpmodele FROM entcde AS e LEFT JOIN ligcde as l USING(no_entcde) LEFT JOIN tmpmodele as t USING(no_critmod) WHERE e.entmulti IN(SELECT entmulti FROM entcde WHERE tag = '{0}') and t.no_tmpmodele = {1}", TagEntCde.Replace("'", "''"), stModele.NoTmpModele), d =>
                {
                    // For each row the order/pending-row pair is inserted or updated in
                    // tmpmodelecde, and the pending row gets iscde set to true.
                    instructions.Add(new InstInsertToUpdateMagic("tmpmodelecde", new string[] { "no_entcde", "no_tmpmodele" }, new Field[] { new Field("no_entcde", d.DataReader.GetInt64(0)), new Field("no_tmpmodele", d.DataReader.GetInt64(1)) }));
                    instructions.Add(new InsUpdateMagic("tmpmodele", new Field[] { new Field("iscde", true) }, d.DataReader.GetInt64(1)));
                });

                // Sends all the link instructions in one replicator call with medium priority; the
                // batch may be empty when no order matched.
                contextemetier.SendToReplicateur(100, instructions, d.RepPriorities.MOYENNE, d.JobTypes.ADMIN_USER, null, false);

            }
            #endregion
        }






        #endregion
    }
}
