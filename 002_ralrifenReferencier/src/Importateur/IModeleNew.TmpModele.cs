/*
 * Builds database rows and fills in data for product models during an import. InstTmpModele
 * prepares a model and turns it into an insert instruction for the tmpmodele table, with the whole
 * model stored as JSON. MettreAJourQuantitesShowroom merges showroom order quantities from a newly
 * read model into an existing one, depending on which import fields are active. calculFormule
 * builds a text value from a template of <Name:format:options> placeholders filled from a model.
 * _LoadModele reads one modele row and copies its values into a model, leaving already-filled
 * values alone unless force is set.
 */
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using System;
using System.Collections.Generic;
using System.Linq;
using mellaNia.Common;

namespace mellaNia.Importateur
{
    public partial class IModeleNew : Utilitaire.Extracteur, IModeleRef
    {
        /// <summary>
        /// Builds the insert instruction but does not run it. It changes StructureModele in place:
        /// its supplier is replaced, per-size prices are cleared, isFTaille is recomputed and
        /// CalculCde runs, all before the JSON is taken. Classification, Collection and Marque, and
        /// the Fournisseur argument, are dereferenced without null checks, so they must be set.
        /// </summary>
        public static Instruction InstTmpModele(ContexteMetier ctx, StructureModele StructureModele, GroupRef Fournisseur, string groupe)
        {
            // The supplier is assigned first so that both w_fournisseur and the serialized JSON
            // use the caller's supplier rather than the one already on the model.
            StructureModele.Fournisseur = Fournisseur;
            // The four numbers are captured before the size loop and CalculCde run, and are later
            // written as foreign-key columns.
            var w_classification = StructureModele.Classification.No;
            var w_fournisseur = StructureModele.Fournisseur.No;
            var w_collection = StructureModele.Collection.No;
            var w_marque = StructureModele.Marque.No;

            // Reset first, so the flag ends true only if at least one size in this call has a
            // non-null, non-zero FTaille. With sizes whose FTaille values are null, 0 and 5, the
            // flag ends true; with null and 0 only, it stays false.
            StructureModele.isFTaille = false;
            //Si la taille est du franco taille on force la PCF et le PV
            foreach (structureTaille taille in StructureModele.Tailles)
            {
                // A size price equal to the model price is cleared to null, so a size keeps its
                // own PCF, Pv or PvHT only where it differs. Example: model Pv 49.90 and size Pv
                // values 49.90 and 54.90 leave the first size at null and the second at 54.90.
                if (taille.PCF == StructureModele.PCF)
                    taille.PCF = null;
                if (taille.Pv == StructureModele.Pv)
                    taille.Pv = null;
                if (taille.PvHT == StructureModele.PvHT)
                    taille.PvHT = null;

                // The null check comes first so that the comparison with 0 is only made on a value
                // that is present.
                if (taille.FTaille != null)
                {
                    if (taille.FTaille != 0)
                    {
                        StructureModele.isFTaille = true;
                    }
                }
            }
            // Runs after the size prices are cleared and before ToJSON, so whatever CalculCde
            // computes from the prepared model is included in the stored JSON.
            StructureModele.CalculCde();
            // Both dates use the same clock reading format but are two separate DateTime.Now
            // calls. groupinsert keeps at most the first 100 characters: a 130-character group
            // gives its first 100, and a 40-character group is kept whole. A null groupe throws
            // here.
            List<Field> champs = new List<Field>
            {
                new Field("modele", StructureModele.ToJSON()),
                new Field("dateinsert", StringSQL.FormatSQLDateTime(DateTime.Now)),
                new Field("dateModification", StringSQL.FormatSQLDateTime(DateTime.Now)),
                new Field("groupinsert", groupe.Substring(0, Math.Min(100, groupe.Length)))
            };
            // Both a zero number and a null number give a NULL column. A null No compares unequal
            // to 0 and passes through as null, and 0 is mapped to null explicitly.
            champs.Add(new Field("no_fournisseur", w_fournisseur == 0 ? null : w_fournisseur));
            champs.Add(new Field("no_classification", w_classification == 0 ? null : w_classification));
            champs.Add(new Field("no_collection", w_collection == 0 ? null : w_collection));
            champs.Add(new Field("no_marque", w_marque == 0 ? null : w_marque));
            champs.Add(new MagicField("no_tmpmodele"));
            // GetValueOrDefault treats a null No_CritMod like 0, so no_critmod and
            // auto_importation = true are both written only for a non-zero criterion number.
            // Otherwise neither column is included.
            if (StructureModele.No_CritMod.GetValueOrDefault() != 0)
            {
                champs.Add(new Field("no_critmod", StructureModele.No_CritMod));
                champs.Add(new Field("auto_importation", true));
            }
            // no_modele is written only when the model is already linked to a non-zero modele
            // number, either null or 0 leaving the column out.
            if (StructureModele.No_Modele.GetValueOrDefault() != 0)
            {
                champs.Add(new Field("no_modele", StructureModele.No_Modele));
            }
            // The field array keeps the order in which the fields were added above.
            return new InsInsertMagic("tmpmodele", champs.ToArray());
        }

        /// <summary>
        /// Changes stExistant in place (st is the same object) using the sizes and store orders of
        /// stModele. It does nothing unless the store import field is active and at least one of
        /// the quantity, split-quantity or date fields is active. It relies on the instance's
        /// _InfoImportation holding entries for all five keys read below.
        /// </summary>
        void MettreAJourQuantitesShowroom(ContexteMetier contextemetier, StructureModele stModele, StructureModele stExistant)
        {
            var _qteCdeShowroom = _InfoImportation[ChampDImportation.qteCdeShowroom];
            var _qteEclatShowroom = _InfoImportation[ChampDImportation.qteEclatShowroom];
            var _magasin = _InfoImportation[ChampDImportation.Magasin];
            var _gencod = _InfoImportation[ChampDImportation.Gencod];
            var _dateCdeShowroom = _InfoImportation[ChampDImportation.dateCdeShowroom];
            // Without an active store column there is no store code to match orders on, so the
            // whole merge is skipped.
            if (_magasin.Actif)
            {
                if (_qteCdeShowroom.Actif || _qteEclatShowroom.Actif || _dateCdeShowroom.Actif)
                {      //MAJ des quantitéss

                    // No copy is made: every change through st, including the final replacement of
                    // Tailles, lands on stExistant.
                    StructureModele st = stExistant;
                    List<structureTaille> listeTailles = new List<structureTaille>();
                    // The order date is taken from the new model only when its import field is
                    // active. Otherwise the existing date stays.
                    if (_dateCdeShowroom.Actif)
                    {
                        st.Dateprecde = stModele.Dateprecde;
                    }
                    // Sizes are matched by equal Taille values, and store orders within a size by
                    // equal CodeMagasin.
                    foreach (structureTaille tailleNew in stModele.Tailles)
                    {
                        // aCree records whether this size already exists on the existing model. A
                        // size found nowhere is added whole, with all its store orders, to
                        // listeTailles.
                        bool aCree = st.Tailles.Any(t => t.Taille == tailleNew.Taille);
                        // For each store order of the new size, every existing size with the same
                        // Taille is visited, so duplicate sizes on the existing model each receive
                        // the update.
                        foreach (CdeMagasin cde in tailleNew._CdeMagasins.Values)
                        {
                            foreach (structureTaille taille in st.Tailles)
                            {
                                if (taille.Taille == tailleNew.Taille)
                                {
                                    aCree = true;

                                    bool aCreemag = false;
                                    // A matching store order gets only the quantities whose import
                                    // field is active. Example: with only the quantity field
                                    // active, existing Qte 2 and new Qte 5 gives 5, and QteEcla is
                                    // not changed.
                                    foreach (CdeMagasin cdemag in taille._CdeMagasins.Values)
                                    {
                                        if (cde.CodeMagasin == cdemag.CodeMagasin)
                                        {
                                            aCreemag = true;
                                            if (_qteCdeShowroom.Actif)
                                            {
                                                cdemag.Qte = cde.Qte;
                                            }
                                            if (_qteEclatShowroom.Actif)
                                            {
                                                cdemag.QteEcla = cde.QteEcla;
                                            }
                                        }
                                    }
                                    // A store order missing on the existing size is added as the
                                    // same CdeMagasin object taken from the new size, keyed by its
                                    // store code as text.
                                    if (!aCreemag)
                                    {
                                        taille._CdeMagasins.Add(cde.CodeMagasin.ToString(), cde);
                                    }
                                }
                            }
                        }
                        // Only sizes missing from the existing model are kept here. Sizes already
                        // present were merged order by order above.
                        if (!aCree)
                        {
                            listeTailles.Add(tailleNew);
                        }
                    }
                    // New sizes come first, then the existing ones in their order. Existing sizes
                    // 38, 40 and new sizes 40, 42 give 42, 38, 40.
                    listeTailles.AddRange(st.Tailles);
                    st.Tailles = listeTailles.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns data unchanged when it already has a value or when formule is null or empty.
        /// Otherwise it returns the template with each recognised &lt;Name[:format[:options]]&gt;
        /// placeholder replaced by the model value. Unknown names and out-of-range property indexes
        /// are left in the text as written.
        /// </summary>
        public static string calculFormule(string data, string formule, StructureModele stModele)
        {
            // Both null and the empty string count as missing, for the template and for the
            // incoming value.
            if (formule != "" && formule != null)
            {
                if ((data == "" || data == null))
                {
                    // Each piece after a '<' that contains a '>' gives the text before its first
                    // '>'. Example: "Ref <Code_Modele:upper> - <Marque>" gives the pieces "Ref ",
                    // "Code_Modele:upper> - " and "Marque>", so the placeholders are
                    // "Code_Modele:upper" and "Marque".
                    string[] tabFormules = formule.Split('<');
                    List<string> listeFormules = new List<string>();
                    foreach (string _formule in tabFormules)
                    {
                        if (_formule.IndexOf('>') >= 0)
                        {
                            listeFormules.Add(_formule.Split('>')[0]);
                        }
                    }

                    // Replacements are applied to a copy of the whole template, so text outside
                    // the placeholders is kept as written.
                    string datafinal = formule;

                    foreach (string formulefinale in listeFormules)
                    {
                        // The split is limited to three parts, so the options after the second ':'
                        // may contain ':' themselves. "Saison:cases:E§Ete" gives name "Saison",
                        // format "cases" and options "E§Ete". Without a ':' the format is empty
                        // and the value is used as it is.
                        string[] tabformule = formulefinale.Split(new char[] { ':' }, 3);
                        string fforme = (tabformule.Length > 1) ? tabformule[1] : string.Empty;
                        string str = tabformule[0];

                        object tmpstring = null;
                        // The two property lists are chosen by prefix and the rest of the name is
                        // a 1-based index. "ProprieteModele3" reads ProprieteModele[2]. A suffix
                        // that is not an integer, including none at all, makes int.Parse throw a
                        // FormatException.
                        if (str.StartsWith("ProprieteCritmod"))
                        {
                            int index = int.Parse(str.Replace("ProprieteCritmod", ""));
                            // An index of 0 or past the end leaves tmpstring null, so the
                            // placeholder stays in the output unchanged. With 60 properties,
                            // ProprieteModele61 is not replaced.
                            if (index > 0 && stModele.ProprieteCritmod.Length > index - 1)
                            {
                                tmpstring = stModele.ProprieteCritmod[index - 1] ?? string.Empty;
                            }
                        }
                        else if (str.StartsWith("ProprieteModele"))
                        {
                            int index = int.Parse(str.Replace("ProprieteModele", ""));
                            if (index > 0 && stModele.ProprieteModele.Length > index - 1)
                            {
                                tmpstring = stModele.ProprieteModele[index - 1] ?? string.Empty;
                            }
                        }
                        else
                        {

                            // Names must match exactly, including case. Any other name leaves
                            // tmpstring null and the placeholder untouched. A null text value
                            // becomes the empty string, so a known name always replaces its
                            // placeholder.
                            switch (str)
                            {
                                //*************** Code Modele ***********************
                                case "Code_Modele":
                                    tmpstring = stModele.Code_Modele ?? string.Empty;
                                    break;

                                //*************** LibelleModele ***********************
                                case "LibelleModele":
                                    tmpstring = stModele.LibelleModele ?? string.Empty;
                                    break;

                                //*************** CodeDouane ***********************
                                case "CodeDouane":
                                    tmpstring = stModele.CodeDouane ?? string.Empty;
                                    break;

                                //*************** Fournisseur ***********************
                                case "Fournisseur":
                                    // For reference groups the label (LibellePolaris) is used, not
                                    // the number. The group object itself must not be null.
                                    tmpstring = stModele.Fournisseur.LibellePolaris ?? string.Empty;
                                    break;
                                //*************** garantielegale ***********************
                                case "garantielegale":
                                    tmpstring = stModele.garantielegale ?? string.Empty;
                                    break;
                                //*************** garantiedure ***********************
                                case "garantiedure":
                                    tmpstring = stModele.garantiedure ?? string.Empty;
                                    break;
                                //*************** Classification ***********************
                                case "Classification":
                                    tmpstring = stModele.Classification.LibellePolaris ?? string.Empty;
                                    break;

                                //*************** ZoneModele ***********************
                                case "ZoneModele":
                                    tmpstring = stModele.ZoneModele ?? string.Empty;
                                    break;

                                //*************** ZoneCritmod ***********************
                                case "ZoneCritmod":
                                    tmpstring = stModele.ZoneCritmod ?? string.Empty;
                                    break;

                                //*************** TagCritere ***********************
                                case "TagCritere":
                                    tmpstring = stModele.TagCritere ?? string.Empty;
                                    break;

                                //*************** LibelleCritere ***********************
                                case "LibelleCritere":
                                    tmpstring = stModele.LibelleCritere ?? string.Empty;
                                    break;

                                //*************** Marque ***********************
                                case "Marque":
                                    tmpstring = stModele.Marque.LibellePolaris ?? string.Empty;
                                    break;

                                //*************** Categorie1 ***********************
                                case "Categorie1":
                                    tmpstring = stModele.Categorie1.LibellePolaris ?? string.Empty;
                                    break;

                                //*************** Categorie2 ***********************
                                case "Categorie2":
                                    tmpstring = stModele.Categorie2.LibellePolaris ?? string.Empty;
                                    break;

                                //*************** Categorie3 ***********************
                                case "Categorie3":
                                    tmpstring = stModele.Categorie3.LibellePolaris ?? string.Empty;
                                    break;

                                //*************** Categorie4 ***********************
                                case "Categorie4":
                                    tmpstring = stModele.Categorie4.LibellePolaris ?? string.Empty;
                                    break;

                                //*************** Pays ***********************
                                case "Pays":
                                    tmpstring = stModele.Pays.LibellePolaris ?? string.Empty;
                                    break;

                                //*************** GrilleTaille ***********************
                                case "GrilleTaille":
                                    tmpstring = stModele.GrilleTaille.LibellePolaris ?? string.Empty;
                                    break;

                                //*************** Poids ***********************
                                case "Poids":
                                    tmpstring = stModele.Poids ?? string.Empty;
                                    break;

                                //*************** Longueurs ***********************
                                case "Longueurs":
                                    tmpstring = stModele.Longueurs ?? string.Empty;
                                    break;

                                //*************** Largeurs ***********************
                                case "Largeurs":
                                    tmpstring = stModele.Largeurs ?? string.Empty;
                                    break;

                                //*************** Hauteurs ***********************
                                case "Hauteurs":
                                    tmpstring = stModele.Hauteurs ?? string.Empty;
                                    break;

                                //*************** Indices ***********************
                                case "Indices":
                                    tmpstring = stModele.Indices ?? string.Empty;
                                    break;

                                //****************** Saison ***********************
                                case "Saison":
                                    tmpstring = stModele.Saison.LibellePolaris ?? string.Empty;
                                    break;

                                //****************** Niveau1 ***********************
                                case "Niveau1":
                                    tmpstring = stModele.Niveau1.LibellePolaris ?? string.Empty;
                                    break;

                                //****************** Niveau2 ***********************
                                case "Niveau2":
                                    tmpstring = stModele.Niveau2.LibellePolaris ?? string.Empty;
                                    break;

                                //****************** Niveau3 ***********************
                                case "Niveau3":
                                    tmpstring = stModele.Niveau3.LibellePolaris ?? string.Empty;
                                    break;

                                //****************** Niveau4 ***********************
                                case "Niveau4":
                                    tmpstring = stModele.Niveau4.LibellePolaris ?? string.Empty;
                                    break;

                                //****************** Collection ***********************
                                case "Collection":
                                    tmpstring = stModele.Collection.LibellePolaris ?? string.Empty;
                                    break;
                            }
                        }
                        // Only a resolved value is formatted and replaced. An unresolved
                        // placeholder skips both steps.
                        if (tmpstring != null)
                        {
                            // The format name is compared without regard to case, so "UPPER" and
                            // "upper" act the same. An unknown format leaves the value as found.
                            switch (fforme.ToLower())
                            {
                                case "upper":
                                    tmpstring = tmpstring.ToString().ToUpper();
                                    break;
                                case "lower":
                                    tmpstring = tmpstring.ToString().ToLower();
                                    break;
                                // The first character is raised and the rest lowered: "hELLO
                                // wORLD" becomes "Hello world". An empty value is left empty.
                                case "capitalize":
                                    if (tmpstring.ToString().Length > 0)
                                    {
                                        tmpstring = char.ToUpper(tmpstring.ToString()[0]) + tmpstring.ToString().Substring(1).ToLower();
                                    }
                                    break;
                                // Each word split on single spaces is capitalised and the spaces
                                // are kept: "rouge VIF" becomes "Rouge Vif". Empty entries from
                                // doubled spaces stay empty, so the spacing is unchanged.
                                case "title":
                                    tmpstring = string.Join(" ", tmpstring.ToString().Split(' ')
                                        .Select(word =>
                                            word.Length > 0
                                                ? char.ToUpper(word[0]) + word.Substring(1).ToLower()
                                                : string.Empty
                                            )
                                        );
                                    break;

                                // Options are value/replacement pairs separated by '§', and the
                                // first value equal to the resolved text wins. With Saison label
                                // "H", "<Saison:cases:E§Ete§H§Hiver>" gives "Hiver". If no value
                                // matches, or there are no options, the label is kept.
                                case "cases":
                                    if (tabformule.Length > 2 && tmpstring != null)
                                    {
                                        string[] option = tabformule[2].Split('§');
                                        // Ajout d'une chaîne vide afin de compléter la dernière paire.
                                        if (option.Length % 2 == 1) { 
                                            // With options "A§X§B", B is paired with "", so a
                                            // label of "B" becomes empty.
                                            Array.Resize(ref option, option.Length + 1);
                                            option[option.Length - 1] = string.Empty;
                                        }
                                        // The comparison is exact and case-sensitive.
                                        for (int i = 0; i < option.Length; i += 2)
                                        {
                                            if (tmpstring.ToString() == option[i])
                                            {
                                                tmpstring = option[i + 1];
                                                break;
                                            }
                                        }
                                    }
                                    break;

                                default:
                                    break;
                            }
                            // string.Replace changes every occurrence of the same placeholder, so
                            // a repeated placeholder is resolved on its first pass. Later passes
                            // find nothing left to replace.
                            datafinal = datafinal.Replace("<" + formulefinale + ">", tmpstring.ToString());
                        }
                    }
                    return datafinal;
                }
            }
            // Also reached for an empty template, so the result is then null or the data value
            // passed in.
            return data;
        }
        /// <summary>
        /// Fills modele from the modele row with number noModele. Each text field is overwritten
        /// only when it is null or empty, and each reference group only when it is null or has a
        /// null No. Classification and the four categories are also replaced when their No equals
        /// 16384. force overrides all of these checks. No_Modele, Marque and GrilleTaille are
        /// overwritten every time.
        /// </summary>
        public static void _LoadModele(ContexteMetier ctx, long noModele, StructureModele modele, bool force = false)
        {
            // The number is put into the SQL as text from a long, so only digits and a sign can
            // reach the query. The supplier is the first non-quarantined supplier linked to the
            // brand, by ascending no_fournisseur. A brand with no such link gives a null number
            // and label. The country label is the country alone when the province is empty,
            // otherwise "country, province".
            ctx.SQLReader(@"select m.no_modele, m.code_modele, m.libelle, m.codedouane,m.garantielegale,m.garantiedure, 
                            m.no_classification, classLibelle(cl.t_coderef , array_to_string(getnomclassification(m.no_classification), ', ')) as classification,
                            m.no_marque, ma.nom as marque,
                            (SELECT no_fournisseur FROM fournisseur as f LEFT JOIN lienfourmarque as lfm USING(no_fournisseur) WHERE f.quarantaine = 0 and lfm.no_marque =  ma.no_marque  order by no_fournisseur LIMIT 1), (SELECT nom FROM fournisseur as f LEFT JOIN lienfourmarque as lfm USING(no_fournisseur) WHERE f.quarantaine = 0 and lfm.no_marque =  ma.no_marque  order by no_fournisseur LIMIT 1) as fournisseur,
                            m.no_categorie1, cat1.libelle as categorie1,
                            m.no_categorie2, cat2.libelle as categorie2,
                            m.no_categorie3, cat3.libelle as categorie3,
                            m.no_categorie4, cat4.libelle as categorie4,
                            m.no_pays, CASE WHEN p.province = '' THEN p.pays ELSE p.pays || ', ' || p.province END as pays,
                            m.no_grille_taille, gt.libelle as grilletaille,
                            m.zonage, m.ecotaxeht, m.poids, m.encombrement, m.volume,
                            m.propriete1, m.propriete2, m.propriete3, m.propriete4, m.propriete5, m.propriete6, m.propriete7, m.propriete8, m.propriete9, m.propriete10,
                            m.propriete11, m.propriete12, m.propriete13, m.propriete14, m.propriete15, m.propriete16, m.propriete17, m.propriete18, m.propriete19, m.propriete20,
                            m.propriete21, m.propriete22, m.propriete23, m.propriete24, m.propriete25, m.propriete26, m.propriete27, m.propriete28, m.propriete29, m.propriete30,
                            m.propriete31, m.propriete32, m.propriete33, m.propriete34, m.propriete35, m.propriete36, m.propriete37, m.propriete38, m.propriete39, m.propriete40,
                            m.propriete41, m.propriete42, m.propriete43, m.propriete44, m.propriete45, m.propriete46, m.propriete47, m.propriete48, m.propriete49, m.propriete50,
                            m.propriete51, m.propriete52, m.propriete53, m.propriete54, m.propriete55, m.propriete56, m.propriete57, m.propriete58, m.propriete59, m.propriete60
                           
                FROM modele as m 
				LEFT JOIN pays as p USING(no_pays)
				LEFT JOIN grille_taille as gt USING(no_grille_taille)   
                LEFT JOIN classification as cl USING(no_classification)
                LEFT JOIN marque as ma USING(no_marque)               
                LEFT JOIN categorie1 as cat1 USING(no_categorie1)
                LEFT JOIN categorie2 as cat2 USING(no_categorie2)
                LEFT JOIN categorie3 as cat3 USING(no_categorie3)
                LEFT JOIN categorie4 as cat4 USING(no_categorie4)            
                WHERE m.no_modele = " + noModele.ToString(), (data) =>
                {
                    // Columns are read by position, with i stepping through the select list in
                    // order. Every read and every i++ or i += 2 must stay in step with that list,
                    // including when an assignment is skipped. Groups use two columns: the number,
                    // then the label.
                    int i = 0;
                    //Identification

                    modele.No_Modele = data.DataReader.GetInt64(i++);
                    // The | operator evaluates both sides, with the same result here as ||. A
                    // filled value is kept unless force is true.
                    if ((modele.Code_Modele == "" || modele.Code_Modele == null) | force)
                        modele.Code_Modele = data.DataReader.GetString(i);
                    i++;
                    if ((modele.LibelleModele == "" || modele.LibelleModele == null) | force)
                        modele.LibelleModele = data.DataReader.GetString(i);
                    i++;
                    if ((modele.CodeDouane == "" || modele.CodeDouane == null) | force)
                        modele.CodeDouane = data.DataReader.GetString(i);
                    i++;
                    if ((modele.garantielegale == "" || modele.garantielegale == null) | force)
                        modele.garantielegale = data.DataReader.GetString(i);
                    i++;
                    if ((modele.garantiedure == "" || modele.garantiedure == null) | force)
                        modele.garantiedure = data.DataReader.GetString(i);
                    i++;
                    // A group is replaced by a new GroupRef built from the row, with an empty
                    // LibelleFourn. A null database number gives a null No.
                    if ((modele.Classification == null || modele.Classification.No == null || modele.Classification.No == 16384) | force == true)
                        modele.Classification = new GroupRef
                        {
                            No = data.DataReader.IsDBNull(i) ? (long?)null : data.DataReader.GetInt64(i),
                            LibelleFourn = "",
                            LibellePolaris = data.DataReader.GetString(i + 1),
                        };
                    i += 2;
                    // Unlike the other groups, the brand has no condition and is always replaced
                    // by the database values, even when force is false. GrilleTaille below is
                    // treated the same way.
                    modele.Marque = new GroupRef
                    {
                        No = data.DataReader.IsDBNull(i) ? (long?)null : data.DataReader.GetInt64(i),
                        LibelleFourn = "",
                        LibellePolaris = data.DataReader.GetString(i + 1),
                    };
                    i += 2;
                    // The supplier is replaced only when it is missing or has no number, so one
                    // already chosen by the caller is kept unless force is true.
                    if ((modele.Fournisseur == null || modele.Fournisseur.No == null) | force == true)
                        modele.Fournisseur = new GroupRef
                        {
                            No = data.DataReader.IsDBNull(i) ? (long?)null : data.DataReader.GetInt64(i),
                            LibelleFourn = "",
                            LibellePolaris = data.DataReader.GetString(i + 1),
                        };
                    i += 2;
                    if ((modele.Categorie1 == null || modele.Categorie1.No == null || modele.Categorie1.No == 16384) | force == true)
                        modele.Categorie1 = new GroupRef
                        {
                            No = data.DataReader.IsDBNull(i) ? (long?)null : data.DataReader.GetInt64(i),
                            LibelleFourn = "",
                            LibellePolaris = data.DataReader.GetString(i + 1),
                        };
                    i += 2;
                    if ((modele.Categorie2 == null || modele.Categorie2.No == null || modele.Categorie2.No == 16384) | force == true)
                        modele.Categorie2 = new GroupRef
                        {
                            No = data.DataReader.IsDBNull(i) ? (long?)null : data.DataReader.GetInt64(i),
                            LibelleFourn = "",
                            LibellePolaris = data.DataReader.GetString(i + 1),
                        };
                    i += 2;
                    if ((modele.Categorie3 == null || modele.Categorie3.No == null || modele.Categorie3.No == 16384) | force == true)
                        modele.Categorie3 = new GroupRef
                        {
                            No = data.DataReader.IsDBNull(i) ? (long?)null : data.DataReader.GetInt64(i),
                            LibelleFourn = "",
                            LibellePolaris = data.DataReader.GetString(i + 1),
                        };
                    i += 2;
                    if ((modele.Categorie4 == null || modele.Categorie4.No == null || modele.Categorie4.No == 16384) | force == true)
                        modele.Categorie4 = new GroupRef
                        {
                            No = data.DataReader.IsDBNull(i) ? (long?)null : data.DataReader.GetInt64(i),
                            LibelleFourn = "",
                            LibellePolaris = data.DataReader.GetString(i + 1),
                        };
                    i += 2;
                    if ((modele.Pays == null || modele.Pays.No == null) | force == true)
                        modele.Pays = new GroupRef
                        {
                            No = data.DataReader.IsDBNull(i) ? (long?)null : data.DataReader.GetInt64(i),
                            LibelleFourn = "",
                            LibellePolaris = data.DataReader.GetString(i + 1),
                        };
                    i += 2;
                    modele.GrilleTaille = new GroupRef
                    {
                        No = data.DataReader.IsDBNull(i) ? (long?)null : data.DataReader.GetInt64(i),
                        LibelleFourn = "",
                        LibellePolaris = data.DataReader.GetString(i + 1),
                    };
                    i += 2;
                    if ((modele.ZoneModele == "" || modele.ZoneModele == null) | force)
                        modele.ZoneModele = data.DataReader.GetString(i);
                    i++;
                    // A zero ecotax counts as unset. A NULL in the database is read as 0, so the
                    // field stays 0.
                    if ((modele.Ecotaxe == 0) | force)
                        modele.Ecotaxe = data.DataReader.IsDBNull(i) ? 0 : data.DataReader.GetDecimal(i);
                    i++;
                    if ((modele.Poids == "" || modele.Poids == null) | force)
                        modele.Poids = data.DataReader.GetString(i);
                    i++;
                    if ((modele.Indices == "" || modele.Indices == null) | force)
                        modele.Indices = data.DataReader.GetString(i);
                    i++;

                    // A NULL column becomes three zeros, so the dimensions then read "0".
                    // Otherwise the value is cast to int[], and the three reads below need at
                    // least three elements.
                    int[] Encombrement = null;

                    if (!data.DataReader.IsDBNull(i))
                        Encombrement = (int[])data.DataReader.GetValue(i);
                    else
                        Encombrement = new int[3];
                    i++;

                    // The three dimensions are each copied only when empty, and do not move i,
                    // since they all come from the single array column read above.
                    if ((modele.Longueurs == "" || modele.Longueurs == null) | force)
                        modele.Longueurs = Convert.ToString(Encombrement[0]);
                    if ((modele.Largeurs == "" || modele.Largeurs == null) | force)
                        modele.Largeurs = Convert.ToString(Encombrement[1]);
                    if ((modele.Hauteurs == "" || modele.Hauteurs == null) | force)
                        modele.Hauteurs = Convert.ToString(Encombrement[2]);

                    // The array is made to hold at least 60 entries before the loop indexes 0 to
                    // 59. Array.Resize keeps the values already present, and a longer array is
                    // left as it is.
                    if (modele.ProprieteModele == null)
                        modele.ProprieteModele = new string[60];
                    else if (modele.ProprieteModele.Length < 60)
                        Array.Resize(ref modele.ProprieteModele, 60);

                    // The last 60 columns fill the properties in order, each only when it is empty
                    // or when force is true, and i advances whether or not the value is written.
                    for (int ii = 0; ii < 60; ii++)
                    {
                        if ((modele.ProprieteModele[ii] == "" || modele.ProprieteModele[ii] == null) | force)
                            modele.ProprieteModele[ii] = data.DataReader.GetString(i);
                        i++;
                    }
                });
        }
    }
}
