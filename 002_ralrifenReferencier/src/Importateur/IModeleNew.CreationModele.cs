/*
 * Imports one product model and one of its criterion variants from an import structure, inside the
 * business context's transaction. The steps run in this order. It normalises the category
 * references, loads the size grids and checks the mandatory fields. It resolves the tax group and
 * label, then finds an existing model or critmod by code or level labels, or creates them. It then
 * copies the model and critmod fields, converts the typed properties and parcel grids, and adds
 * barcodes per size. Next it detects price differences between sizes and writes articles per
 * store. Finally it saves, replicates and commits, while errors accumulate in a list that is
 * logged and returned joined by "<br/>".
 */
using logger;
using LoadResources;
using ralrifen_GestionStock.Metier.Mouvement;
using RepCommon;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TemplateObjet;
using TemplateObjet.API;
using TemplateObjet.ParamsControl.LocalComportement;

namespace mellaNia.Importateur
{
    public partial class IModeleNew : mellaNia.Utilitaire.Extracteur, IModeleRef
    {

        /// <summary>
        /// Returns the error messages joined with "&lt;br/&gt;", or an empty string when none were
        /// recorded. ModifModele is a by-value flag: the caller's value is read, and it is set to
        /// true locally when a barcode addition returns no code number or a price difference
        /// appears on an existing critmod. Several stModele members (No_Modele, No_CritMod, Pm,
        /// size labels) are overwritten while processing.
        /// </summary>
        public static string CreationModele(ContexteMetier contextemetier, StructureModele stModele, bool ModifModele)
        {
            // mat_err gathers warnings and errors that are both logged and returned; mat_info
            // gathers messages that are only logged as info in the finally block.
            List<string> mat_err = new List<string>();
            List<string> mat_info = new List<string>();
            try
            {
                string no_taxe, no_etiquette;

                MetierModele modele;
                MetierModele.CritMod critmod;

                // instru stays empty in this method; it is added to the replication batch near the
                // end.
                Instructions instru = new Instructions();

                // Each reference is passed by reference so the helper can replace it in place
                // before any No value is read below.
                ForceChampsDefaut(ref stModele.Classification);
                ForceChampsDefaut(ref stModele.Categorie1);
                ForceChampsDefaut(ref stModele.Categorie2);
                ForceChampsDefaut(ref stModele.Categorie3);
                ForceChampsDefaut(ref stModele.Categorie4);

                // True only when the caller supplied a non-zero model number; a null No_Modele
                // becomes 0 and gives false.
                bool existsgrilletaille = (stModele.No_Modele ?? 0) == 0 ? false : true;
                Dictionary<long?, Dictionary<string, _ITaille>> listGrille = GetGrilles(contextemetier, existsgrilletaille);
                // Ends early when no grids are available; mat_err is still empty here, so an empty
                // string is returned without commit or rollback.
                if (listGrille == null)
                {
                    return string.Join("<br/>", mat_err);
                }


                // A size grid and a classification are mandatory; the exception goes to the
                // generic catch, which records the model code and rolls back.
                if (IsNullOrZero(stModele.GrilleTaille.No))
                {
                    throw new UEG_Exception(16777319, new object[] { LoadPack.Translate("Grille de taille") });
                }
                if (!stModele.Classification.No.HasValue)
                {
                    throw new UEG_Exception(16777319, new object[] { LoadPack.Translate("Classification") });
                }

                // Both values start empty so the fallbacks below can detect that the sub-family
                // supplied nothing.
                no_etiquette = ""; no_taxe = "";
                // For classification 16384 the sub-family lookup is skipped, so both values come
                // only from the fallbacks.
                if (stModele.Classification.No != 16384)
                {
                    // Both columns are read as text; the Convert.ToInt64 calls further down turn
                    // them back into numbers.
                    contextemetier.SQLReader($"SELECT no_groupe_taxe, no_etiquette FROM sous_famille WHERE no_sous_famille = '{stModele.Classification.No}'", data =>
                    {
                        no_taxe = data.DataReader.GetString(0); no_etiquette = data.DataReader.GetString(1);
                    });
                }

                // The tax group is resolved in this order: the sub-family value, then the user's
                // default, then the group used by the most sub-families.
                if (no_taxe == "")
                {
                    no_taxe = contextemetier.UserParams.LocalComportement.TaxeDefault;
                    if (no_taxe == "")
                    {
                        // ?.ToString() gives null when the reader returns null, and
                        // Convert.ToInt64 of a null string later yields 0.
                        no_taxe = contextemetier.SQLReader($"SELECT no_groupe_taxe FROM (SELECT no_groupe_taxe,  count(*) as cpt FROM sous_famille WHERE no_groupe_taxe is not null GROUP BY no_groupe_taxe) As t ORDER BY cpt  desc LIMIT 1")?.ToString();
                    }
                }

                // The label follows the same fallback order as the tax group: sub-family, user
                // default, then the most used label.
                if (no_etiquette == "")
                {
                    no_etiquette = contextemetier.UserParams.LocalComportement.EtiquetteDefault;
                    if (no_etiquette == "")
                    {
                        no_etiquette = contextemetier.SQLReader($"SELECT no_etiquette FROM (SELECT no_etiquette,  count(*) as cpt FROM sous_famille WHERE no_etiquette is not null GROUP BY no_etiquette) As t ORDER BY cpt  desc LIMIT 1")?.ToString();
                    }
                }

                // The force flags are applied after the fallbacks, so the user defaults win even
                // over values found on the sub-family.
                if (contextemetier.UserParams.LocalComportement.ForceEtiquette)
                {
                    no_etiquette = contextemetier.UserParams.LocalComportement.EtiquetteDefault;
                }

                if (contextemetier.UserParams.LocalComportement.ForceTaxe)
                {
                    no_taxe = contextemetier.UserParams.LocalComportement.TaxeDefault;
                }


                // Without a model number, the model is searched by lower-cased code (quotes
                // doubled), narrowed by each brand, category and classification number that is not
                // null.
                if (IsNullOrZero(stModele.No_Modele))
                {
                    string where = $"m.code_modele = '{stModele.Code_Modele.Replace("'", "''").ToLower()}'";
                    if (stModele.Marque.No != null)
                        where += $" AND m.No_Marque = '{stModele.Marque.No}'";
                    if (stModele.Categorie1.No != null)
                        where += $" AND m.no_categorie1 = '{stModele.Categorie1.No}'";
                    if (stModele.Categorie2.No != null)
                        where += $" AND m.no_categorie2 = '{stModele.Categorie2.No}'";
                    if (stModele.Categorie3.No != null)
                        where += $" AND m.no_categorie3 = '{stModele.Categorie3.No}'";
                    if (stModele.Categorie4.No != null)
                        where += $" AND m.no_categorie4 = '{stModele.Categorie4.No}'";
                    if (stModele.Classification.No != null)
                        where += $" AND m.no_classification = '{stModele.Classification.No}'";

                    // The cast to long? accepts a long or a null result; a null leaves No_Modele
                    // unset, which leads to creating a new model below.
                    stModele.No_Modele = (long?)contextemetier.SQLReader($"SELECT m.no_modele FROM modele as m WHERE {where}");
                }
                // With a model but no critmod number, the critmod is searched by model and the
                // four level labels, lower-cased, with null labels compared as ''. Because of the
                // LEFT JOINs, a critmod lacking a level has a null libelle, which never equals ''.
                if (!IsNullOrZero(stModele.No_Modele) && IsNullOrZero(stModele.No_CritMod))
                {
                    string where = $"c.no_modele = '{stModele.No_Modele}'";
                    where += $" AND n1.libelle = '{StringSQL.AddSlash(stModele.Niveau1.LibellePolaris ?? "").ToLower()}' ";
                    where += $" AND n2.libelle = '{StringSQL.AddSlash(stModele.Niveau2.LibellePolaris ?? "").ToLower()}' ";
                    where += $" AND n3.libelle = '{StringSQL.AddSlash(stModele.Niveau3.LibellePolaris ?? "").ToLower()}' ";
                    where += $" AND n4.libelle = '{StringSQL.AddSlash(stModele.Niveau4.LibellePolaris ?? "").ToLower()}' ";

                    stModele.No_CritMod =
                        (long?)contextemetier.SQLReader($"SELECT c.no_critmod FROM critmod as c LEFT JOIN niveau1 as n1 ON(n1.no_niveau1 = c.no_niveau1) LEFT JOIN niveau2 as n2 ON(n2.no_niveau2 = c.no_niveau2) LEFT JOIN niveau3 as n3 ON(n3.no_niveau3 = c.no_niveau3) LEFT JOIN niveau4 as n4 ON(n4.no_niveau4 = c.no_niveau4) WHERE {where}");
                }

                // Three cases follow. A known critmod loads its model and realigns No_Modele. A
                // known model alone gets a fresh critmod added. Otherwise a new model is built
                // with one new critmod.
                if (!IsNullOrZero(stModele.No_CritMod))
                {
                    // on cherche à charger un crit
                    modele = MetierModele.LoadFromCritMod(contextemetier, Convert.ToInt64(stModele.No_CritMod));
                    critmod = modele.GetCritMod(Convert.ToInt64(stModele.No_CritMod));
                    stModele.No_Modele = modele.GetModeleNoModele();

                }
                else if (!IsNullOrZero(stModele.No_Modele))
                {
                    // modif grille taille impossible 
                    modele = MetierModele.LoadFromModeleOnly(contextemetier, Convert.ToInt64(stModele.No_Modele));
                    critmod = modele.GetCritMod(modele.AddCritMod());
                }
                else
                {
                    // on crée le modèle 
                    modele = new MetierModele();
                    critmod = modele.GetCritMod(modele.AddCritMod());
                }

                // The grid of an existing model cannot change: for example, a stored grid 5 and an
                // input grid 7 throw. A model with no stored grid accepts the input.
                if (modele.GetModeleGrilleTaille() != null && stModele.GrilleTaille.No != modele.GetModeleGrilleTaille())
                {
                    throw new UEG_Exception(16777319, new object[] { LoadPack.Translate("Grille de taille ne peut pas être changée") });
                }

                modele.SetModeleGrilleTaille(stModele.GrilleTaille?.No);

                modele.SetModeleSous_Famille(stModele.Classification?.No.Value);
                modele.SetModeleCategorie(1, stModele.Categorie1?.No.Value, "");
                modele.SetModeleCategorie(2, stModele.Categorie2?.No.Value, "");
                modele.SetModeleCategorie(3, stModele.Categorie3?.No.Value, "");
                modele.SetModeleCategorie(4, stModele.Categorie4?.No.Value, "");
                // Convert.ToInt64 turns a null brand number into 0.
                modele.SetModeleMarque(Convert.ToInt64(stModele.Marque?.No));
                modele.SetModeleLibelle(stModele.LibelleModele);
                modele.SetModeleCode_Modele(stModele.Code_Modele);
                modele.SetModeleGroupeTaxe(Convert.ToInt64(no_taxe));
                modele.SetModeleEtiquette(Convert.ToInt64(no_etiquette));
                modele.SetModeleEcoTaxe(stModele.Ecotaxe.GetValueOrDefault());
                // The model code reference is overwritten only when the model already has one.
                if (modele.GetModeleCodeRef() != null)
                    modele.SetModeleCodeRef(stModele.MCodeReg);
                // The zone is replaced only by a non-empty, different value, so empty input keeps
                // the stored zone.
                if (!String.IsNullOrEmpty(stModele.ZoneModele) && modele.GetModeleZonage() != stModele.ZoneModele)
                    modele.SetModeleZonage(stModele.ZoneModele);
                modele.SetModeleCodeDouane(stModele.CodeDouane);
                modele.garantielegale = stModele.garantielegale;
                modele.garantiedure = stModele.garantiedure;
                modele.SetModelePays(stModele.Pays?.No);

                // A missing or zero Indices value resets the bulk value to 0 instead of keeping
                // the previous one.
                if (!IsNullOrZero(stModele.Indices))
                {
                    modele.SetModeleEncombrement(Convert.ToInt32(stModele.Indices));
                }
                else
                {
                    modele.SetModeleEncombrement(0);
                }

                if (!IsNullOrZero(stModele.Poids))
                {
                    // The weight is text: commas become dots, the result is parsed invariantly,
                    // then truncated to whole kilograms. For example, "2,75" becomes 2.75 and then
                    // 2 kg.
                    modele.SetModelePoids((int)Convert.ToDecimal(stModele.Poids.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture), UnitePoid.Kg);
                }
                else
                {
                    modele.SetModelePoids(0, UnitePoid.Kg);
                }


                // Dimensions are set only when all three are non-zero. If one is missing, all
                // three are reset to 0; for example, a length and width without a height clear all
                // of them.
                if (!IsNullOrZero(stModele.Longueurs) && !IsNullOrZero(stModele.Largeurs) && !IsNullOrZero(stModele.Hauteurs))
                {
                    modele.SetModeleHauteur(Convert.ToInt32(stModele.Hauteurs), UniteMettre.Cm);
                    modele.SetModeleLargeur(Convert.ToInt32(stModele.Largeurs), UniteMettre.Cm);
                    modele.SetModeleLongueur(Convert.ToInt32(stModele.Longueurs), UniteMettre.Cm);

                }
                else
                {
                    modele.SetModeleHauteur(0, UniteMettre.Cm);
                    modele.SetModeleLargeur(0, UniteMettre.Cm);
                    modele.SetModeleLongueur(0, UniteMettre.Cm);
                }

                // calcul prop
                for (byte ind = 1; ind <= stModele.ProprieteModele.Length; ind++)
                {
                    if (ind > 60) break;
                    bool modele_prop = true;
                    TypePropriete type = (TypePropriete)contextemetier.UserParams.GetInt32("Params" + (modele_prop ? "Mod" : "Crit") + "TypePropriete" + ind);
                    string formule = contextemetier.UserParams.GetString("Params" + (modele_prop ? "Mod" : "Crit") + "FormulePropriete" + ind);

                    switch (type)
                    {
                        case TypePropriete.Date:
                            // Date slots are cleared first. A non-empty string is parsed with the
                            // current culture; DateTime.MinValue stays empty, and any other date
                            // is stored as yyyy-MM-dd.
                            modele.SetModelePropriete(ind, "", false);
                            // The pattern also rejects null, so null and "" both leave the slot
                            // empty.
                            if (stModele.ProprieteModele[ind - 1] is string value && value != "")
                            {
                                try
                                {
                                    DateTime date = Convert.ToDateTime(stModele.ProprieteModele[ind - 1]);
                                    if (date == DateTime.MinValue)
                                        modele.SetModelePropriete(ind, "", false);
                                    else
                                        modele.SetModelePropriete(ind, date.ToString("yyyy-MM-dd"), false);
                                }
                                catch
                                {
                                    mat_err.Add(CodageModele(stModele));
                                    modele.SetModelePropriete(ind, "", false);
                                    mat_err.Add("Erreur de conversion de date pour la propriété m" + ind + " : " + stModele.ProprieteModele[ind - 1]);
                                }
                            }
                            break;
                        // Numeric slots are cleared first, and a value rejected by
                        // FormatString.IsNumeric stays empty. Otherwise group separators are
                        // removed, dots become the current decimal separator, and the value is
                        // parsed, then stored as invariant "n2". With a comma decimal culture,
                        // "1234.5" gives "1234,5", then 1234.5, then "1,234.50".
                        case TypePropriete.Numerique:
                            {
                                string valu = stModele.ProprieteModele[ind - 1];
                                modele.SetModelePropriete(ind, "", false);
                                if (valu != null && valu != "" && FormatString.IsNumeric(valu))
                                {
                                    valu = valu.Replace(NumberFormatInfo.CurrentInfo.CurrencyGroupSeparator, "").Trim();
                                    valu = valu.Replace(".", NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator);
                                    modele.SetModelePropriete(ind, Convert.ToDecimal(valu).ToString("n2", NumberFormatInfo.InvariantInfo), false);
                                }
                            }
                            break;
                        // Formula slots store calculFormule's result, computed from the raw value,
                        // the configured formula and the whole structure. They pass true as the
                        // third argument, as Liste does; every other type passes false.
                        case TypePropriete.Formule:
                        case TypePropriete.FormuleSecure:
                            modele.SetModelePropriete(ind, calculFormule(stModele.ProprieteModele[ind - 1], formule, stModele), true);
                            break;
                        case TypePropriete.Liste:
                            modele.SetModelePropriete(ind, stModele.ProprieteModele[ind - 1], true);
                            break;
                        default:
                            modele.SetModelePropriete(ind, stModele.ProprieteModele[ind - 1], false);
                            break;
                    }
                }
                // The critmod zone follows the same rule as the model zone: only a non-empty,
                // different value replaces it.
                if (!String.IsNullOrEmpty(stModele.ZoneCritmod) && critmod.Zonage != stModele.ZoneCritmod)
                    critmod.SetZonage(stModele.ZoneCritmod);
                critmod.SetNoSequencePhoto(ZeroToNull(stModele.No_SequencePhoto));
                critmod.SetNiveau(1, stModele.Niveau1?.No, stModele.Niveau1?.LibellePolaris ?? "");
                critmod.SetNiveau(2, stModele.Niveau2?.No, stModele.Niveau2?.LibellePolaris ?? "");
                critmod.SetNiveau(3, stModele.Niveau3?.No, stModele.Niveau3?.LibellePolaris ?? "");
                critmod.SetNiveau(4, stModele.Niveau4?.No, stModele.Niveau4?.LibellePolaris ?? "");
                critmod.SetLibelle(stModele.LibelleCritere);
                critmod.SetTag(stModele.TagCritere);
                // The collection is set only when no critmod number was known or found; an
                // existing critmod keeps its collection, while the season is always overwritten.
                if (!stModele.No_CritMod.HasValue)
                    critmod.SetCollection(Convert.ToInt64(stModele.Collection?.No), "");
                critmod.SetSaison(Convert.ToInt64(stModele.Saison?.No), "");
                // Pm and Vrac are nullable; only an explicit true enables them, and null or false
                // gives false.
                critmod.SetPrixDif(stModele.Pm == true ? true : false);
                critmod.SetVrac(stModele.Vrac == true ? true : false);
                if (critmod.CodeRef != null)
                    critmod.CodeRef = stModele.CCodeReg;

                // Critmod properties cover at most 40 slots and read the "ParamsCrit..." keys,
                // since modele_prop is false; conversion matches the model loop.
                for (byte ind = 1; ind <= stModele.ProprieteCritmod.Length; ind++)
                {
                    if (ind > 40) break;
                    bool modele_prop = false;
                    TypePropriete type = (TypePropriete)contextemetier.UserParams.GetInt32("Params" + (modele_prop ? "Mod" : "Crit") + "TypePropriete" + ind);
                    string formule = contextemetier.UserParams.GetString("Params" + (modele_prop ? "Mod" : "Crit") + "FormulePropriete" + ind);

                    switch (type)
                    {
                        case TypePropriete.Date:
                            critmod.SetPropriete(ind, "", false);
                            if (stModele.ProprieteCritmod[ind - 1] is string value && value != "")
                            {
                                try
                                {
                                    DateTime date = Convert.ToDateTime(stModele.ProprieteCritmod[ind - 1]);
                                    if (date == DateTime.MinValue)
                                        critmod.SetPropriete(ind, "", false);
                                    else
                                        critmod.SetPropriete(ind, date.ToString("yyyy-MM-dd"), false);
                                }
                                catch
                                {
                                    critmod.SetPropriete(ind, "", false);
                                    mat_err.Add(CodageModele(stModele));
                                    mat_err.Add("Erreur de conversion de date pour la propriété c" + ind + " : " + stModele.ProprieteCritmod[ind - 1]);
                                }
                            }
                            break;
                        case TypePropriete.Numerique:
                            {
                                string valeur = stModele.ProprieteCritmod[ind - 1];
                                critmod.SetPropriete(ind, "", false);
                                if (valeur != null && valeur != "" && FormatString.IsNumeric(valeur))
                                {
                                    valeur = valeur.Replace(NumberFormatInfo.CurrentInfo.CurrencyGroupSeparator, "").Trim();
                                    valeur = valeur.Replace(".", NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator);
                                    critmod.SetPropriete(ind, Convert.ToDecimal(valeur).ToString("n2", NumberFormatInfo.InvariantInfo), false);
                                }
                            }
                            break;
                        case TypePropriete.Formule:
                        case TypePropriete.FormuleSecure:
                            critmod.SetPropriete(ind, calculFormule(stModele.ProprieteCritmod[ind - 1], formule, stModele), true);
                            break;
                        case TypePropriete.Liste:
                            critmod.SetPropriete(ind, stModele.ProprieteCritmod[ind - 1], true);
                            break;
                        default:
                            critmod.SetPropriete(ind, stModele.ProprieteCritmod[ind - 1], false);
                            break;
                    }
                }


                // Each of the five parcel grids is resolved by its supplier label; an empty label
                // clears the grid on the critmod.
                if (!String.IsNullOrEmpty(stModele.GrilleColis.LibelleFourn))
                {
                    var value = ralrifen_GestionStock.Metier.BaseSetup.MetierColis.LoadFromColisGrilleLibelle(contextemetier, stModele.GrilleColis.LibelleFourn);
                    critmod.SetNoColisGrille(value.GetColisGrilleNoColisGrille());
                }
                else
                {
                    critmod.SetNoColisGrille(null);
                }

                if (!String.IsNullOrEmpty(stModele.GrilleColis1.LibelleFourn))
                {
                    var value = ralrifen_GestionStock.Metier.BaseSetup.MetierColis.LoadFromColisGrilleLibelle(contextemetier, stModele.GrilleColis1.LibelleFourn);
                    critmod.SetNoColisGrille1(value.GetColisGrilleNoColisGrille());
                }
                else
                {
                    critmod.SetNoColisGrille1(null);
                }

                if (!String.IsNullOrEmpty(stModele.GrilleColis2.LibelleFourn))
                {
                    var value = ralrifen_GestionStock.Metier.BaseSetup.MetierColis.LoadFromColisGrilleLibelle(contextemetier, stModele.GrilleColis2.LibelleFourn);
                    critmod.SetNoColisGrille2(value.GetColisGrilleNoColisGrille());
                }
                else
                {
                    critmod.SetNoColisGrille2(null);
                }

                if (!String.IsNullOrEmpty(stModele.GrilleColis3.LibelleFourn))
                {
                    var value = ralrifen_GestionStock.Metier.BaseSetup.MetierColis.LoadFromColisGrilleLibelle(contextemetier, stModele.GrilleColis3.LibelleFourn);
                    critmod.SetNoColisGrille3(value.GetColisGrilleNoColisGrille());
                }
                else
                {
                    critmod.SetNoColisGrille3(null);
                }

                if (!String.IsNullOrEmpty(stModele.GrilleColis4.LibelleFourn))
                {
                    var value = ralrifen_GestionStock.Metier.BaseSetup.MetierColis.LoadFromColisGrilleLibelle(contextemetier, stModele.GrilleColis4.LibelleFourn);
                    critmod.SetNoColisGrille4(value.GetColisGrilleNoColisGrille());
                }
                else
                {
                    critmod.SetNoColisGrille4(null);
                }

                // -1 marks "no previous size yet", so the first size never triggers the
                // price-difference check below.
                decimal pcf = -1, pv = -1, pvHT = -1, pa_reel = -1;
                TTypeDeCode calcul = TTypeDeCode.CodeInterne;
                bool croix = true;
                // One barcode helper is created for the model with the internal code type; the
                // codes for each size are added through it.
                var gencod = modele.AddGencod(contextemetier, true, croix, calcul);

                // The input grid must be among those loaded at the start. Otherwise the import
                // returns before saving or committing, with the transaction left as is.
                if (!listGrille.ContainsKey(stModele.GrilleTaille.No))
                {
                    mat_err.Add(LoadPack.StringFormat("La grille de taille du modèle est problématique : {0}", CodageModele(stModele)));
                    return string.Join("<br/>", mat_err);
                }

                Dictionary<string, _ITaille> dictailles = listGrille[stModele.GrilleTaille.No];

                // Sizes are handled when their label is in the grid or empty; other labels skip
                // barcode handling but still take part in price tracking.
                foreach (structureTaille stTaille in stModele._Tailles.Values)
                {
                    if (dictailles.ContainsKey(stTaille.Taille) || stTaille.Taille == "")
                    {
                        MetierModele.Taille taille = null;
                        // A known label maps to the model size through its no_libtaille.
                        if (stTaille.Taille != "")
                        {
                            taille = modele.GetTaille(Convert.ToInt64(dictailles[stTaille.Taille].No_LibTaille));
                        }
                        else if (stTaille.TailleFour != "" && stModele.No_CritMod.HasValue)
                        {
                            contextemetier.SQLReader($"SELECT lt.no_libtaille, lt.libelle FROM dispotaille LEFT JOIN libtaille as lt USING(no_libtaille) WHERE COALESCE(NULLIF(libellefour, ''), lt.libelle)  = '{StringSQL.AddSlash(stTaille.TailleFour)}' and no_critmod = {stModele.No_CritMod} ", data =>
                            {
                                if (!data.DataReader.IsDBNull(0))
                                {
                                    taille = modele.GetTaille(data.DataReader.GetInt64(0));
                                    stTaille.Taille = data.DataReader.GetString(1);
                                }
                            });
                        }

                        // An unresolved size is reported and skipped; because of continue, its
                        // prices are not tracked either.
                        if (taille == null)
                        {
                            mat_err.Add(LoadPack.StringFormat("Erreur lors de la création de la taille : {0} pour le modèle : {1}", stTaille.Taille, CodageModele(stModele)));
                            continue;
                        }

                        // A supplied barcode is added to this critmod and size; when the returned
                        // entry has no code number, ModifModele becomes true, forcing a save and
                        // article rewrite.
                        if (!String.IsNullOrEmpty(stTaille.Gencod))
                        {
                            if (gencod.AddGencod(critmod, taille, stTaille.Gencod).No_Code == null)
                            {
                                ModifModele = true;
                            }
                        }
                        else
                        {
                            // Without a barcode, a supplier label counts as 1; otherwise the store
                            // order quantities are summed. For example, orders of 2 and null give
                            // 2, so a code of type AucunGencod is added.
                            int total = string.IsNullOrEmpty(stTaille.TailleFour) ? 0 : 1;
                            if (total == 0)
                                foreach (CdeMagasin value in stTaille.CdeMagasins)
                                    total += value.Qte ?? 0;

                            if (total > 0 && gencod.AddGencod(critmod, taille, TTypeDeCode.AucunGencod).No_Code == null)
                            {
                                ModifModele = true;
                            }
                        }
                    }


                    // Each effective price is the size value (zero counts as missing), else the
                    // model value, else 0. If any of the four differs from the previous size,
                    // prices differ: for example, size A with pv 10 and size B with pv 0 and model
                    // pv 12 gives 12 ≠ 10.
                    if (pcf != -1 && (pcf != (ZeroToNull(stTaille.PCF) ?? stModele.PCF ?? 0) || pv != (ZeroToNull(stTaille.Pv) ?? stModele.Pv ?? 0) || pa_reel != (ZeroToNull(stTaille.PA_Reel) ?? stModele.PA_Reel ?? 0) || pvHT != (ZeroToNull(stTaille.PvHT) ?? stModele.PvHT ?? 0)))
                    {
                        // A new critmod simply takes the flag. An existing one not yet flagged is
                        // also marked modified so that its articles are rewritten.
                        if (!stModele.No_CritMod.HasValue)
                        {
                            stModele.Pm = true;
                            critmod.SetPrixDif(true);
                        }
                        else if (!critmod.Pm)
                        {
                            critmod.SetPrixDif(true);
                            ModifModele = true;
                            stModele.Pm = true;
                        }
                    }

                    // Attribution du PrixU par Defaut si nécessaire              
                    pcf = ZeroToNull(stTaille.PCF) ?? stModele.PCF ?? 0;
                    pv = ZeroToNull(stTaille.Pv) ?? stModele.Pv ?? 0;
                    pvHT = ZeroToNull(stTaille.PvHT) ?? stModele.PvHT ?? 0;
                    pa_reel = ZeroToNull(stTaille.PA_Reel) ?? stModele.PA_Reel ?? 0;

                }

                // Articles go to the listed stores, or to the context's own store when none are
                // listed.
                List<long> listmagasins = new List<long>();
                if (stModele.NoMagasins.Count > 0)
                {
                    List<long> temp = stModele.NoMagasins.Select(x => (long)x.No).ToList();
                    listmagasins.AddRange(temp);
                }
                else
                {
                    listmagasins.Add(Convert.ToInt64(contextemetier.RepNoMagasin));
                }

                bool modifArticleSet = false;
                // Prices and the existing size map are rebuilt for each store, because articles
                // are stored per store.
                foreach (long mag in listmagasins)
                {
                    Dictionary<string, int> dictailleexiste = new Dictionary<string, int>();
                    decimal pa; pa = default(decimal);
                    decimal pra; pra = default(decimal);
                    decimal pv1; pv1 = default(decimal);
                    decimal pvht; pvht = default(decimal);

                    bool articleExistant = false;
                    if (stModele.No_CritMod != null)
                    {
                        // When prices are uniform, the first existing article's prices are reused
                        // for every size in this store, so all sizes keep the same stored prices.
                        if (stModele.Pm != true)
                        {
                            decimal r_pcf = default(decimal);
                            decimal r_pa = default(decimal);
                            decimal r_pv = default(decimal);
                            decimal r_pamp = default(decimal);
                            decimal r_pvht = default(decimal);
                            contextemetier.SQLReader($"SELECT a.pa_hc, a.pa, a.pva, a.pamp, a.pvaht FROM article AS a WHERE a.no_critmod = '{stModele.No_CritMod}' AND a.no_magasin = '{mag}' LIMIT 1",
                            data =>
                            {
                                articleExistant = true;
                                r_pcf = data.DataReader.GetDecimal(0);
                                r_pa = data.DataReader.GetDecimal(1);
                                r_pv = data.DataReader.GetDecimal(2);
                                r_pamp = data.DataReader.GetDecimal(3);
                                r_pvht = data.DataReader.GetDecimal(4);

                            });

                            if (articleExistant)
                            {
                                pra = r_pcf;
                                pa = r_pa;
                                pv1 = r_pv;
                                pvht = r_pvht;
                            }
                        }

                        // Maps the no_libtaille of existing articles, read as text, to their qsm;
                        // the keys are compared with the grid's No_LibTaille below.
                        contextemetier.SQLReader($"SELECT DISTINCT a.no_libtaille, a.qsm FROM article AS a WHERE a.no_critmod = '{stModele.No_CritMod}' AND a.no_magasin = '{mag}'",
                            data =>
                            {
                                dictailleexiste.Add(data.DataReader.GetString(0), data.DataReader.GetInt32(1));
                            });
                    }


                    foreach (structureTaille stTaille in stModele._Tailles.Values)
                    {
                        // A label still empty after the dispotaille lookup cannot produce an
                        // article and is reported.
                        if (stTaille.Taille == null || stTaille.Taille == "")
                        {
                            mat_err.Add(LoadPack.StringFormat("La taille est vide pour le modèle : {0}", CodageModele(stModele)));
                        }
                        else  // Add article
                        {
                            // Without an existing article, prices come from the size, then the
                            // model, then 0, like in the comparison above.
                            if (!articleExistant)
                            {
                                pa = ZeroToNull(stTaille.PA_Reel) ?? stModele.PA_Reel ?? 0;
                                pra = ZeroToNull(stTaille.PCF) ?? stModele.PCF ?? 0;
                                pv1 = ZeroToNull(stTaille.Pv) ?? stModele.Pv ?? 0;
                                pvht = ZeroToNull(stTaille.PvHT) ?? stModele.PvHT ?? 0;
                            }

                            if (dictailles.ContainsKey(stTaille.Taille))
                            {
                                // An article is written when this size has none in the store, or
                                // when prices are uniform and the model was modified, which
                                // rewrites existing sizes with the shared prices.
                                if (!dictailleexiste.ContainsKey(dictailles[stTaille.Taille].No_LibTaille) || (stModele.Pm != true && ModifModele != false))
                                {
                                    critmod.AddArticle(contextemetier, mag, Convert.ToInt64(dictailles[stTaille.Taille].No_LibTaille), pra, pa, pv1, pvht);
                                    modifArticleSet = true;
                                    // A sale price of zero (both pv and pvHT) is reported but the
                                    // article is still written.
                                    if (pv1 == 0 && pvht == 0)
                                    {
                                        mat_err.Add(LoadPack.StringFormat("La taille ({0}) pour le modèle ({1}) a un prix de vente à 0", stTaille.Taille, CodageModele(stModele)));
                                    }
                                }
                            }
                            else
                            {
                                mat_err.Add(LoadPack.StringFormat("La taille ({0}) n'existe pas pour le modèle ({1})", stTaille.Taille, CodageModele(stModele)));
                            }
                        }
                    }
                }

                // The handler is registered before the save and Commit below. It copies back the
                // critmod and model numbers assigned on save, marks the structure imported, and
                // refreshes availability when a critmod number exists.
                contextemetier.Transaction(true).EvCloture += (object sender, ContexteMetier.ContextEventCommitArgs e) =>
                {
                    stModele.No_CritMod = critmod.No_CritMod;
                    stModele.No_Modele = modele.GetModeleNoModele();
                    stModele.DejaImporter = true;
                    if (stModele.No_CritMod != null)
                    {
                        DispoModele(contextemetier, stModele, listGrille);
                    }
                };

                Instructions instructions = new Instructions();
                // The model is saved only when something changed: "Importation" when articles were
                // written, otherwise "Modification". Commit still runs when nothing was saved.
                if (ModifModele || modifArticleSet)
                {
                    mat_info.Add(LoadPack.StringFormat("{1} de : {0}", CodageModele(stModele), modifArticleSet ? "Importation" : "Modification"));
                    modele.Sauvegarde(contextemetier);
                }
                instructions.Add(instru);
                // The batch holds only instru, added just above, and is sent only when its count
                // is positive.
                if (instructions.Count > 0)
                    contextemetier.SendToReplicateur(instructions, RepPriorities.Normal, JobTypes.JobCommunication);
                contextemetier.Commit();
            }
            catch (CancelException)
            {
                mat_err.Clear();
                contextemetier.RollBack();
            }
            catch (Exception e)
            {
                // Any other failure records the model code twice (bare, then in a message), adds
                // the exception details and rolls back the transaction.
                mat_err.Add(CodageModele(stModele));
                mat_err.Add(LoadPack.StringFormat("Erreur d'importation de : {0}", CodageModele(stModele)));
                WriteException(e, mat_err);
                contextemetier.RollBack();
            }
            finally
            {
                // Logging runs on every path, including the early returns, with info messages
                // first and then warnings.
                foreach (string value in mat_info)
                    contextemetier.Logs.Info(value);
                foreach (string value2 in mat_err)
                    contextemetier.Logs.Warning(value2);
            }
            // Returns an empty string when no error was recorded, which is also the case after a
            // cancellation.
            return string.Join("<br/>", mat_err);
        }

    }

}
