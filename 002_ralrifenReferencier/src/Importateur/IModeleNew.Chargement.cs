/*
 * Loads a model (modele) and one of its criteria variants (critmod) from the database into an
 * IModeleNew.StructureModele, and merges a temporarily stored model into an existing one. The
 * critmod loaders mostly fill only fields that are still null, empty or zero, so values already in
 * the structure (typically from an import) take precedence over database values. LoadCritmod runs
 * in a set order: first the critmod row, which supplies No_Modele, then _LoadModele, then the
 * sizes and prices for one store. LoadModeleGrille instead collects the sizes of every critmod of
 * a model. Both size loaders key sizes by lower-cased, trimmed label and sort the final array with
 * MetierGrilleTaille.OrdreNaturel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ralrifen_GestionStock.Metier.BaseSetup;
using mellaNia.Properties;

using TemplateObjet;
using RepGestionBase;
using RepGestionSQL;

namespace mellaNia.Importateur
{
    public partial class IModeleNew : mellaNia.Utilitaire.Extracteur, IModeleRef
    {

        #region LoadCritmod
        /// <summary>
        /// Reads the single critmod row numbered noCritmod, with the labels of its season,
        /// collection, four levels and five package grids, and copies it into modele. If no row
        /// matches, the callback never runs and modele is left unchanged. NoSaison lets the caller
        /// force a season replacement.
        /// </summary>
        public static void _LoadCrimod(ContexteMetier ctx, Int64 noCritmod, IModeleNew.StructureModele modele, long? NoSaison = null)
        {
            ctx.SQLReader(@"SELECT c.no_modele, 
                            c.no_critmod,
                            c.no_saison, s.libelle as saison,
                            c.no_collection, co.libelle as collection,
                            c.no_niveau1, n1.libelle as niveau1,
                            c.no_niveau2, n2.libelle as niveau2,
                            c.no_niveau3, n3.libelle as niveau3,
                            c.no_niveau4, n4.libelle as niveau4,
                            c.no_colisgrille, cg.libelle as colisgrille,
                            c.no_colisgrille1, cg1.libelle as colisgrille1,
                            c.no_colisgrille2, cg2.libelle as colisgrille2,
                            c.no_colisgrille3, cg3.libelle as colisgrille3,
                            c.no_colisgrille4, cg4.libelle as colisgrille4,
                            c.vrac, c.libelle, c.zonage, c.tag,
                            c.propriete1, c.propriete2, c.propriete3, c.propriete4, c.propriete5, c.propriete6, c.propriete7, c.propriete8, c.propriete9, c.propriete10,
                            c.propriete11, c.propriete12, c.propriete13, c.propriete14, c.propriete15, c.propriete16, c.propriete17, c.propriete18, c.propriete19, c.propriete20,
                            c.propriete21, c.propriete22, c.propriete23, c.propriete24, c.propriete25, c.propriete26, c.propriete27, c.propriete28, c.propriete29, c.propriete30,
                            c.propriete31, c.propriete32, c.propriete33, c.propriete34, c.propriete35, c.propriete36, c.propriete37, c.propriete38, c.propriete39, c.propriete40,
                            c.no_sequencephoto
                FROM critmod as c 
                LEFT JOIN saison as s USING(no_saison)
                LEFT JOIN collection as co USING(no_collection)
                LEFT JOIN niveau1 as n1 USING(no_niveau1)
                LEFT JOIN niveau2 as n2 USING(no_niveau2)
                LEFT JOIN niveau3 as n3 USING(no_niveau3)
                LEFT JOIN niveau4 as n4 USING(no_niveau4)
                LEFT JOIN colisgrille as cg USING(no_colisgrille)
                LEFT JOIN colisgrille as cg1 on(cg1.no_colisgrille = c.no_colisgrille1)
                LEFT JOIN colisgrille as cg2 on(cg2.no_colisgrille = c.no_colisgrille2)
                LEFT JOIN colisgrille as cg3 on(cg3.no_colisgrille = c.no_colisgrille3)
                LEFT JOIN colisgrille as cg4 on(cg4.no_colisgrille = c.no_colisgrille4)
                WHERE no_critmod = " + noCritmod.ToString(), (data) =>
            {
                // Columns are read by position, so index must follow the SELECT list exactly. Each
                // lookup is a pair (number, label) read at index and index + 1, then skipped with
                // index += 2. Adding or moving a column means shifting every read after it.
                int index = 0;
                // Both identifiers are always overwritten, unlike the other fields. LoadCritmod
                // tests No_CritMod afterwards to tell whether a row was found.
                modele.No_Modele = data.DataReader.GetInt64(index++);
                modele.No_CritMod = data.DataReader.GetInt64(index++);
                // The season is replaced not only when it is missing but also when its number
                // equals NoSaison. Its label can then differ from the database one, so the stored
                // season and label replace it.
                if (modele.Saison == null || modele.Saison.No == null || modele.Saison.No == NoSaison)// pas forcément le même nom, il faut ecraser, dans le cas d'une new saison
                    modele.Saison = new GroupRef { No = data.DataReader.GetInt64(index), LibelleFourn = "", LibellePolaris = data.DataReader.GetString(index + 1) };
                index += 2;
                // From here on each lookup is only filled when the caller left it null or left its
                // No null, so values set before the call are kept.
                if (modele.Collection == null || modele.Collection.No == null)
                    modele.Collection = new GroupRef { No = data.DataReader.GetInt64(index), LibelleFourn = "", LibellePolaris = data.DataReader.GetString(index + 1) };
                index += 2;
                if (modele.Niveau1 == null || modele.Niveau1.No == null)
                    modele.Niveau1 = new GroupRef { No = data.DataReader.GetInt64(index), LibelleFourn = "", LibellePolaris = data.DataReader.GetString(index + 1) };
                index += 2;
                if (modele.Niveau2 == null || modele.Niveau2.No == null)
                    modele.Niveau2 = new GroupRef { No = data.DataReader.GetInt64(index), LibelleFourn = "", LibellePolaris = data.DataReader.GetString(index + 1) };
                index += 2;
                if (modele.Niveau3 == null || modele.Niveau3.No == null)
                    modele.Niveau3 = new GroupRef { No = data.DataReader.GetInt64(index), LibelleFourn = "", LibellePolaris = data.DataReader.GetString(index + 1) };
                index += 2;
                if (modele.Niveau4 == null || modele.Niveau4.No == null)
                    modele.Niveau4 = new GroupRef { No = data.DataReader.GetInt64(index), LibelleFourn = "", LibellePolaris = data.DataReader.GetString(index + 1) };
                index += 2;
                if (modele.GrilleColis == null || modele.GrilleColis.No == null)
                    modele.GrilleColis = new GroupRef { No = data.DataReader.GetInt64(index), LibelleFourn = "", LibellePolaris = data.DataReader.GetString(index + 1) };
                index += 2;
                if (modele.GrilleColis1 == null || modele.GrilleColis1.No == null)
                    modele.GrilleColis1 = new GroupRef { No = data.DataReader.GetInt64(index), LibelleFourn = "", LibellePolaris = data.DataReader.GetString(index + 1) };
                index += 2;
                if (modele.GrilleColis2 == null || modele.GrilleColis2.No == null)
                    modele.GrilleColis2 = new GroupRef { No = data.DataReader.GetInt64(index), LibelleFourn = "", LibellePolaris = data.DataReader.GetString(index + 1) };
                index += 2;
                if (modele.GrilleColis3 == null || modele.GrilleColis3.No == null)
                    modele.GrilleColis3 = new GroupRef { No = data.DataReader.GetInt64(index), LibelleFourn = "", LibellePolaris = data.DataReader.GetString(index + 1) };
                index += 2;
                if (modele.GrilleColis4 == null || modele.GrilleColis4.No == null)
                    modele.GrilleColis4 = new GroupRef { No = data.DataReader.GetInt64(index), LibelleFourn = "", LibellePolaris = data.DataReader.GetString(index + 1) };
                index += 2;
                if (modele.Vrac == null)
                    modele.Vrac = data.DataReader.GetBoolean(index);
                index++;
                // Null and empty strings both count as unset for the label, zoning and tag fields.
                if (modele.LibelleCritere == "" || modele.LibelleCritere == null) modele.LibelleCritere = data.DataReader.GetString(index);

                index++;
                if (modele.ZoneCritmod == "" || modele.ZoneCritmod == null) modele.ZoneCritmod = data.DataReader.GetString(index);
                index++;
                if (modele.TagCritere == "" || modele.TagCritere == null) modele.TagCritere = data.DataReader.GetString(index);
                index++;
                // Guarantees at least 40 slots, one for each propriete1 to propriete40 column. A
                // shorter array is grown with its existing values kept, and a longer one is left
                // as it is.
                if (modele.ProprieteCritmod == null)
                {
                    modele.ProprieteCritmod = new string[40];
                }
                else if (modele.ProprieteCritmod.Length < 40)
                {
                    Array.Resize(ref modele.ProprieteCritmod, 40);
                }
                // Fills only empty slots, but index advances on every pass so the 40 columns stay
                // aligned with the reader. For example, if slot 3 already holds a value, column
                // propriete4 is skipped and the next pass reads propriete5.
                for (int i = 0; i < 40; i++)
                {
                    if (modele.ProprieteCritmod[i] == "" || modele.ProprieteCritmod[i] == null)
                        modele.ProprieteCritmod[i] = data.DataReader.GetString(index);
                    index++;
                }
                // no_sequencephoto can be NULL, so it is only read when present, and only replaces
                // an absent or zero value.
                if (!data.DataReader.IsDBNull(index))
                {
                    if (modele.No_SequencePhoto == null || modele.No_SequencePhoto == 0)
                        modele.No_SequencePhoto = data.DataReader.GetInt64(index);
                }
                index++;
                // Reset here, then set to true by _LoadTaille when sizes carry different prices.
                modele.Pm = false;

            });
        }

        /// <summary>
        /// Builds the model's size list for one store. It merges the sizes already on modele with
        /// the dispotaille rows of the critmod and fills missing size and model prices from the
        /// store's article rows.
        /// </summary>
        public static void _LoadTaille(ContexteMetier ctx, Int64 noCritmod, Int64 noMagasin, IModeleNew.StructureModele modele)
        {
            Dictionary<string, structureTaille> dicTaille = new Dictionary<string, structureTaille>(); ;

            // Duplicate labels, compared lower-cased and trimmed, keep only their first entry. The
            // same key form is used to match database rows below.
            foreach (var item in modele.Tailles)
            {
                var key = item.Taille.ToLower().Trim();
                if (!dicTaille.ContainsKey(key))
                {
                    dicTaille.Add(key, item);
                }
            }

            List<structureTaille> listtaille = new List<structureTaille>();
            listtaille.AddRange(dicTaille.Values);

            //PCF
            bool prixRepris = false;
            // The first size with a price gives the model its prices when the model has none.
            // After that, any size whose PCF or Pv differs from the model's sets Pm and stops the
            // scan. Example: model PCF 10, Pv 20; size S 10/20 matches; size M with PCF 12 sets Pm
            // to true.
            foreach (var item in listtaille)
            {
                if (item.PCF != null || item.Pv != null)
                {
                    if (modele.PCF != null || modele.Pv != null)
                    {
                        if ((item.PCF != modele.PCF) || (item.Pv != modele.Pv))
                        {
                            modele.Pm = true;
                            break;
                        }
                    }
                    else
                    {
                        if (!prixRepris)
                        {
                            prixRepris = true;
                            modele.PCF = item.PCF;
                            modele.Pv = item.Pv;
                        }
                    }
                }
            }

            prixRepris = false;
            // Columns by position: size label, supplier label, highest type-1 code linked to the
            // size, article pa_hc, pva and pa for store noMagasin, ftaille, then ordre (not read).
            // The LEFT JOIN on article keeps sizes without an article in this store, with NULL
            // prices.
            ctx.SQLReader(String.Format(@"SELECT distinct lt.libelle, d.libellefour, (SELECT max(code) FROM code as c LEFT JOIN critcode as cc USING(no_code) WHERE cc.no_dispotaille = d.no_dispotaille and c.type = 1), a.pa_hc as pcf, a.pva, a.pa as pa, d.ftaille, lt.ordre
                FROM dispotaille as d
                LEFT JOIN libtaille as lt USING(no_libtaille)             
                LEFT JOIN article as a ON(a.no_libtaille = d.no_libtaille and a.no_critmod = d.no_critmod and a.no_magasin = {0})
                WHERE d.no_critmod = {1} ORDER BY lt.ordre", noMagasin, noCritmod), (data) =>
            {
                int index = 0;

                structureTaille t = null;
                // Normalised the same way as the dictionary keys, so "XL " and "xl" match.
                string l = data.DataReader.GetString(index++).ToLower().Trim();

                // A size already present is only completed. The object is shared with listtaille,
                // so changes here show up in the result.
                if (dicTaille.ContainsKey(l))
                {
                    t = dicTaille[l];
                    if (t.TailleFour == "" || t.TailleFour == null) t.TailleFour = data.DataReader.GetString(index) ?? "";
                    index++;
                    if (t.Gencod == "" || t.Gencod == null) t.Gencod = data.DataReader.GetString(index) ?? "";
                    index++;
                    // The model's price comes from the first row that has one. A zero read is
                    // turned back into null, so a later row can still supply the price.
                    if (modele.PCF == null || modele.PCF == 0)
                    {
                        if (!data.DataReader.IsDBNull(index))
                        {
                            modele.PCF = data.DataReader.GetDecimal(index);

                            if (modele.PCF == 0) modele.PCF = null;
                        }
                    }
                    index++;

                    if (modele.Pv == null || modele.Pv == 0)
                    {
                        if (!data.DataReader.IsDBNull(index))
                        {
                            modele.Pv = data.DataReader.GetDecimal(index);

                            if (modele.Pv == 0) modele.Pv = null;
                        }
                    }

                    index++;
                    if (modele.PA_Reel == null || modele.PA_Reel == 0)
                    {
                        if (!data.DataReader.IsDBNull(index))
                        {
                            modele.PA_Reel = data.DataReader.GetDecimal(index);

                            if (modele.PA_Reel == 0) modele.PA_Reel = null;
                        }

                        // Recomputed whenever the purchase price was unset. For example, PA_Reel 6
                        // and PCF 10 give CoefPa 0.6. With PCF null the lifted division gives
                        // null.
                        modele.CoefPa = modele.PCF == 0 ? 0 : (modele.PA_Reel ?? 0) / modele.PCF;
                    }
                    index++;
                    if (t.FTaille == null || t.FTaille == 0)
                    {
                        if (!data.DataReader.IsDBNull(index))
                        {
                            t.FTaille = data.DataReader.GetDecimal(index);
                        }
                    }
                    index++;


                    // Leaves the callback for this row only; the known size is already in
                    // listtaille, so nothing is added.
                    return;
                }
                else
                {
                    // A size that exists only in the database is built from the row and appended
                    // to listtaille. It is not added to dicTaille.
                    t = new structureTaille();
                    t.Taille = l;
                    if (t.TailleFour == "" || t.TailleFour == null) t.TailleFour = (data.DataReader.GetString(index) ?? "").ToLower().Trim();
                    index++;
                    t.Gencod = (data.DataReader.GetString(index++) ?? "").Trim();
                    if (!data.DataReader.IsDBNull(index))
                    {
                        t.PCF = data.DataReader.GetDecimal(index);
                        // A size keeps a price only when it is non-zero and differs from the
                        // model's. Example: model PCF 10, row 10 gives null (the model price
                        // applies); row 12 keeps 12. If the model has no PCF yet, it takes this
                        // size's value.
                        if (t.PCF == 0 || t.PCF == modele.PCF) t.PCF = null;
                        if (modele.PCF == null || modele.PCF == 0) modele.PCF = t.PCF;
                    }
                    else
                    {
                        t.PCF = null;
                    }
                    index++;
                    if (!data.DataReader.IsDBNull(index))
                    {
                        t.Pv = data.DataReader.GetDecimal(index);

                        if (t.Pv == 0 || t.Pv == modele.Pv) t.Pv = null;
                        if (modele.Pv == null || modele.Pv == 0) modele.Pv = t.Pv;
                    }
                    else
                    {
                        t.Pv = null;
                    }
                    index++;

                    // Here CoefPa is only recomputed when a purchase price was actually read from
                    // this row.
                    if (modele.PA_Reel == null || modele.PA_Reel == 0)
                    {
                        if (!data.DataReader.IsDBNull(index))
                        {
                            modele.PA_Reel = data.DataReader.GetDecimal(index);

                            if (modele.PA_Reel == 0 || modele.PA_Reel == null) modele.PA_Reel = t.PA_Reel;

                            modele.CoefPa = modele.PCF == 0 ? 0 : (modele.PA_Reel ?? 0) / modele.PCF;
                        }
                    }
                    index++;
                    if (t.FTaille == null || t.FTaille == 0)
                    {
                        if (!data.DataReader.IsDBNull(index))
                        {
                            t.FTaille = data.DataReader.GetDecimal(index);
                        }
                    }
                    listtaille.Add(t);
                    index++;
                }
            });
            // The final order comes from this label comparison, not from the ORDER BY lt.ordre of
            // the query.
            listtaille.Sort((libellex, libelley) =>
            {
                return MetierGrilleTaille.OrdreNaturel(libellex.Taille, libelley.Taille);
            });

            // Replaces modele.Tailles with the merged, sorted list.
            modele.Tailles = listtaille.ToArray();
        }

        /// <summary>
        /// Returns the filled model, or null when no critmod row matched and the supplied model had
        /// no No_CritMod. If no model is passed, a new one is created.
        /// </summary>
        public static IModeleNew.StructureModele LoadCritmod(ContexteMetier ctx, Int64 noCritmod, Int64 noMagasin, IModeleNew.StructureModele modele = null, long? NoSaison = null)
        {
            if (modele == null)
            {
                modele = new IModeleNew.StructureModele();
            }
            // Must run first: it sets No_Modele, which the cast below needs, and resets Pm before
            // _LoadTaille may set it.
            _LoadCrimod(ctx, noCritmod, modele, NoSaison);
            if (modele.No_CritMod != null)
            {
                _LoadModele(ctx, (Int64)modele.No_Modele, modele, false);
                _LoadTaille(ctx, noCritmod, noMagasin, modele);
            }
            return modele.No_CritMod == null ? null : modele;
        }
        #endregion LoadCritmod

        #region LoadModele

        /// <summary>
        /// Loads a model into a new structure with the flag false, and returns null when no model
        /// was found.
        /// </summary>
        public static IModeleNew.StructureModele LoadModele(RepGestionBase.ContexteMetier ctx, Int64 noModele)
        {
            IModeleNew.StructureModele modele = new IModeleNew.StructureModele();
            _LoadModele(ctx, noModele, modele, false);
            return modele.No_Modele == null ? null : modele;
        }

        /// <summary>
        /// Same as the other overload but fills the caller's structure and passes true to
        /// _LoadModele.
        /// </summary>
        public static IModeleNew.StructureModele LoadModele(RepGestionBase.ContexteMetier ctx, Int64 noModele, IModeleNew.StructureModele modele)
        {
            _LoadModele(ctx, noModele, modele, true);
            return modele.No_Modele == null ? null : modele;
        }

        #endregion LoadModele

        #region LoadModeleGrille

        /// <summary>
        /// Loads a model with the sizes of all its critmods, as opposed to the single critmod and
        /// store handled by LoadCritmod.
        /// </summary>
        public static IModeleNew.StructureModele LoadModeleGrille(RepGestionBase.ContexteMetier ctx, Int64 noModele, IModeleNew.StructureModele modele)
        {
            // Creates the property arrays, 60 for the model and 40 for the criteria, only when
            // absent, before loading starts.
            if (modele.ProprieteModele == null)
            {
                modele.ProprieteModele = new string[60];
            }
            if (modele.ProprieteCritmod == null)
            {
                modele.ProprieteCritmod = new string[40];
            }
            _LoadModele(ctx, noModele, modele, true);
            _LoadTailleModele(ctx, noModele, modele);
            // Always overwritten with the first non-null no_sequencephoto among the model's
            // critmod rows (LIMIT 1).
            modele.No_SequencePhoto = (long?)ctx.SQLReader("SELECT no_sequencephoto FROM modele LEFT JOIN critmod USING(no_modele) WHERE no_sequencephoto is not null AND no_modele = " + noModele.ToString() + " LIMIT 1");
            return modele.No_Modele == null ? null : modele;
        }

        /// <summary>
        /// Collects one size per distinct label across every critmod of the model, with supplier
        /// label and ftaille. Prices are left null.
        /// </summary>
        public static void _LoadTailleModele(ContexteMetier ctx, Int64 noModele, IModeleNew.StructureModele modele)
        {
            Dictionary<string, structureTaille> dicTaille = new Dictionary<string, structureTaille>(); ;
            List<structureTaille> listtaille = new List<structureTaille>();

            // Rows with the same label come ordered by most recent t_lastmodif first, so the first
            // row seen for a label is the latest one.
            ctx.SQLReader(String.Format(@"SELECT distinct lt.libelle, d.libellefour, d.ftaille,lt.ordre,d.t_lastmodif
                FROM dispotaille as d
                LEFT JOIN critmod as cm USING(no_critmod)
                LEFT JOIN libtaille as lt USING(no_libtaille)    
                WHERE cm.no_modele = {0} ORDER BY lt.ordre, d.t_lastmodif desc", noModele), (data) =>
                 {
                     int index = 0;

                     structureTaille t = null;
                     string l = data.DataReader.GetString(index++).ToLower().Trim();

                     // Later rows for a label already seen are ignored, so each size reflects its
                     // most recently modified dispotaille row.
                     if (!dicTaille.ContainsKey(l))
                     {
                         t = new structureTaille();
                         t.Taille = l;

                         if (t.TailleFour == "" || t.TailleFour == null) t.TailleFour = (data.DataReader.GetString(index) ?? "").ToLower().Trim();
                         index++;

                         // No article is joined in this query, so sizes carry no own price here.
                         t.PCF = null;
                         t.Pv = null;

                         if (t.FTaille == null || t.FTaille == 0)
                         {
                             if (!data.DataReader.IsDBNull(index))
                             {
                                 t.FTaille = data.DataReader.GetDecimal(index);
                             }
                         }
                         index++;

                         dicTaille.Add(l, t);
                         listtaille.Add(t);
                     }
                 });

            listtaille.Sort((libellex, libelley) =>
            {
                return MetierGrilleTaille.OrdreNaturel(libellex.Taille, libelley.Taille);
            });

            modele.Tailles = listtaille.ToArray();
        }
        #endregion LoadModeleGrille

        /// <summary>
        /// Loads the model stored as JSON in tmpmodele row noTmpModele, merges fields via
        /// FusionnerChampsActifs with stModele, and returns the result.
        /// </summary>
        private StructureModele fusionFiche(ContexteMetier contextemetier, StructureModele stModele, Int64 noTmpModele)
        {
            StructureModele modele = new StructureModele();

            // If no row matches, the callback never runs and modele stays the new empty structure
            // created above, which is still merged.
            contextemetier.SQLReader(String.Format("SELECT modele FROM tmpmodele WHERE no_tmpmodele = {0}", noTmpModele), (data) =>
            {
                modele = SerializableJSON<StructureModele>.LoadFromJSON(data.DataReader.GetString(0));
            });
            // Guards against LoadFromJSON giving back null, in which case null is returned.
            if (modele != null)
            {
                FusionnerChampsActifs(contextemetier, modele, stModele);
                // The identifiers come from stModele, so the merged result refers to the existing
                // model and critmod rather than to those in the JSON.
                modele.No_Modele = stModele.No_Modele;
                modele.No_CritMod = stModele.No_CritMod;
            }
            return modele;
        }
    }
}
