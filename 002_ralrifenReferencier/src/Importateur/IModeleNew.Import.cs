/*
 * Turns one imported text line into model-level and size-level data held in the importer's shared
 * dictionaries. Import resolves the line's reference codes (sub-family, brand, collection, season,
 * categories, levels, store) through _CalculNoNew and _CalculLibelle, fills a StructureModele, and
 * files it in _DicListeModele under a key built from the model code plus optional parts. The same
 * line then counts toward a grid entry in _DicGrille, keyed by the model code and the labels whose
 * control option is False. It also adds or updates one structureTaille in the model's _Tailles,
 * keyed by barcode or size label. Fields such as marqueref, collectionref and saisonref are filled
 * on first use, so later lines reuse what the first line loaded.
 */
using System;
using TemplateObjet.ParamsControl.LocalComportement;
using RepGestionBase;
using TemplateObjet.API.UGE;
using ralrifen_GestionStock.Metier.BaseSetup;
using RepGestionBase.Replication;
using TemplateObjet;
using ralrifen_GestionStock.Metier.Mouvement;
using System.Collections.Generic;
using LoadResources;
using System.Linq;
using TemplateObjet.API;
using ralrifen_GestionStock;
using System.Data;
using System.Data.SqlClient;
using RepCommon;
using logger;
using mellaNia.Common;


namespace mellaNia.Importateur
{
	public partial class IModeleNew : Utilitaire.Extracteur, IModeleRef
	{
		#region Methodes

		/// <summary>
		/// Handles one line. Cpt is passed to _RModele.RetourWhere and, for a size key already
		/// seen, values 0 and 1 select whether purchase or sale prices are overwritten. An inactive
		/// model-code field aborts with UEG_Exception before anything is stored. A call that
		/// completes leaves a model in _DicListeModele and a counted entry in _DicGrille, plus a
		/// size entry whenever the size key is non-empty.
		/// </summary>
		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			// Used only when the TypeDePrix option is True, to divide eco-tax and prices by 100;
			// for example 1250 becomes 12.5.
			const int diviseurPrix = 100;
			// This context carries every SQL read, reference lookup and user parameter read made
			// during this call.
			ContexteMetier c = _IExtracteur.CreateContexteMetier(Source);
			
			StructureModele v = new StructureModele();
			// Cle decides which lines share one model. It starts as the model code and is passed
			// by reference to the lookup helpers. Niveau labels and the Cle field can append
			// "-"-separated parts, so lines that differ there become separate models.
			string Cle = "";
            // Collection and season lookups receive Cle2 instead of Cle, so whatever they do to
            // their key argument leaves the model grouping key unchanged.
            string Cle2 = null;
            string gencode = Gencod(Ligne, false);
            string gencodebis = GencodBis(Ligne);
            // When the main barcode is empty the secondary one takes its place and is cleared;
            // with main "" and secondary "X1", gencode becomes "X1" and gencodebis "".
            if (gencode == "")
            {
                gencode = gencodebis;
                gencodebis = "";
            }

			// The table and column descriptions are fetched once per call and passed with each
			// value to ALaBonneTaille and to the property loops below.
			InfoTable tablemagasin = _IExtracteur.InfoTables.ReturnObject("ref_magasin");
			InfoTable tablecollection = _IExtracteur.InfoTables.ReturnObject("ref_collection");
			InfoTable tablesaison = _IExtracteur.InfoTables.ReturnObject("ref_saison");
			InfoTable tablesous_famille = _IExtracteur.InfoTables.ReturnObject("ref_sous_famille");
			InfoTable tablemarque = _IExtracteur.InfoTables.ReturnObject("ref_marque");
			InfoTable tablecategorie1 = _IExtracteur.InfoTables.ReturnObject("ref_categorie1");
			InfoTable tablecategorie2 = _IExtracteur.InfoTables.ReturnObject("ref_categorie2");
			InfoTable tablecategorie3 = _IExtracteur.InfoTables.ReturnObject("ref_categorie3");
			InfoTable tablecategorie4 = _IExtracteur.InfoTables.ReturnObject("ref_categorie4");
			InfoTable tablemodele = _IExtracteur.InfoTables.ReturnObject("modele");
			InfoTable tablecritmod = _IExtracteur.InfoTables.ReturnObject("critmod");
			InfoTable tableniveau1 = _IExtracteur.InfoTables.ReturnObject("niveau1");
			InfoTable tableniveau2 = _IExtracteur.InfoTables.ReturnObject("niveau2");
			InfoTable tableniveau3 = _IExtracteur.InfoTables.ReturnObject("niveau3");
			InfoTable tableniveau4 = _IExtracteur.InfoTables.ReturnObject("niveau4");
			InfoTable tabletaille = _IExtracteur.InfoTables.ReturnObject("libtaille");
			DescriptionChamp dcmagasin = tablemagasin.Champs.ReturnObject("code_magasin");
			DescriptionChamp dccollection = tablecollection.Champs.ReturnObject("code_collection");
			DescriptionChamp dcsaison = tablesaison.Champs.ReturnObject("code_saison");
			DescriptionChamp dcsous_famille = tablesous_famille.Champs.ReturnObject("code_sous_famille");
			DescriptionChamp dcmarque = tablemarque.Champs.ReturnObject("code_marque");
			DescriptionChamp dccategorie1 = tablecategorie1.Champs.ReturnObject("code_categorie1");
			DescriptionChamp dccategorie2 = tablecategorie2.Champs.ReturnObject("code_categorie2");
			DescriptionChamp dccategorie3 = tablecategorie3.Champs.ReturnObject("code_categorie3");
			DescriptionChamp dccategorie4 = tablecategorie4.Champs.ReturnObject("code_categorie4");
			DescriptionChamp dccode = tablemodele.Champs.ReturnObject("code_modele");
			DescriptionChamp dcgarantielegale = tablemodele.Champs.ReturnObject("garantielegale");
			DescriptionChamp dcgarantiedure = tablemodele.Champs.ReturnObject("garantiedure");
			DescriptionChamp dcZonage = tablemodele.Champs.ReturnObject("zonage");
			DescriptionChamp dcmoddouane = tablemodele.Champs.ReturnObject("libelle");
			DescriptionChamp dcmoddouane2 = tablemodele.Champs.ReturnObject("codedouane");
			DescriptionChamp dclibellecrit = tablecritmod.Champs.ReturnObject("libelle");
			DescriptionChamp dctagcritmod = tablecritmod.Champs.ReturnObject("tag");
			DescriptionChamp dczonagecrit = tablecritmod.Champs.ReturnObject("zonage");
			DescriptionChamp dcniveau1 = tableniveau1.Champs.ReturnObject("libelle");
			DescriptionChamp dcniveau2 = tableniveau2.Champs.ReturnObject("libelle");
			DescriptionChamp dcniveau3 = tableniveau3.Champs.ReturnObject("libelle");
			DescriptionChamp dcniveau4 = tableniveau4.Champs.ReturnObject("libelle");
			DescriptionChamp dctaille = tabletaille.Champs.ReturnObject("libelle");

            InfoChamp icode;
            // The model code is the only mandatory field: if it is inactive the import throws
            // instead of building a model without a key.
            if ((icode = _InfoImportation[ChampDImportation.Code_modele]).Actif)
			{
				v.Code_Modele = ALaBonneTaille(icode.Champ, dccode);
                Cle += v.Code_Modele;
			}
			else
			{
				throw new UEG_Exception(16777319, LoadResources.LoadPack.Translate("Modèles"));
			}

			// The four RFS labels are joined with ";" in order, without skipping empty or inactive
			// leading parts; with only RFS2 "B" and RFS3 "C" active the result is ";B;C".
			string libellerfs = "";
			InfoChamp iLibelleRFS;
			if ((iLibelleRFS = _InfoImportation[ChampDImportation.libelleRFS]).Actif)
			{  
				libellerfs = iLibelleRFS.Champ;
			}
			InfoChamp iLibelleRFS2;
			if ((iLibelleRFS2 = _InfoImportation[ChampDImportation.libelleRFS2]).Actif)
			{
				libellerfs = libellerfs +";"+ iLibelleRFS2.Champ;
			}
			InfoChamp iLibelleRFS3;
			if ((iLibelleRFS3 = _InfoImportation[ChampDImportation.libelleRFS3]).Actif)
			{
				libellerfs = libellerfs +";"+ iLibelleRFS3.Champ;
			}
			InfoChamp iLibelleRFS4;
			if ((iLibelleRFS4 = _InfoImportation[ChampDImportation.libelleRFS4]).Actif)
			{
				libellerfs = libellerfs +";"+ iLibelleRFS4.Champ;
			}
			v.LibelleRFS = libellerfs;
			InfoChamp igrille,ipropmod, icode_saison, icode_categorie1, icode_categorie2, icode_categorie3, icode_categorie4, ilibellemod, icodedouane, igarantielegale, igarantiedure, ilibellemodzoncrit, ilibellepays, imodzone, icritzone, itagcrit, icode_niveau1, icode_niveau2, icode_niveau3, icode_niveau4, inom_grille, ivrac, iindice, ipoids, ilargeur, ihauteur, ilongueur, iecotaxe;
            InfoChamp iMCodeRef,iCCodeRef;
            string libelle_rfs,coderfspere;
			TemplateObjet.ParamsControl.TypeParametre.Arrondi arrondi;
			structureTaille taille;
			InfoChamp iGroupe3, iMarque, iCollection, iCoef, iRemise, idatecde;
			InfoChamp iPACoef, iPA_Polaris, iPVCoef, iPVHTCoef, istcokalert, iPAFourn;
			InfoChamp iMagasin;

			// With RFSPolaris True the sub-family is handled only when the Groupe3 field is
			// active; otherwise the supplier code is read regardless of any field flag.
			if (_InfoImportation[OptionImportion.RFSPolaris].TBool == TBool.True)
			{
				if ((iGroupe3 = _InfoImportation[ChampDImportation.Groupe3]).Actif)
				{
					int position = 0;
					// position starts at 0 on every call and is passed by reference; GroupeRFS
					// receives the width of the code_sous_famille column.
					string sousFamille3 = GroupeRFS(ref position,dcsous_famille.Taille);
					iGroupe3.Champ = sousFamille3;
					// With AutoCreateRFS the code returned by CreateClassification replaces the
					// field value, so that code, not the raw one, is looked up and stored.
					if (_InfoImportation[OptionImportion.AutoCreateRFS].TBool == TBool.True)
					{
						iGroupe3.Champ = MetierClassification.CreateClassification(c, _InfoImportation[OptionImportion.ChaineRFS].String, _InfoImportation[OptionImportion.ChaineLibelleRFS].String, iGroupe3.Champ,libellerfs, _InfoImportation[OptionImportion.ConstructionLibelleRFS].String);
					}
					// This branch uses _RSousFamilleNormalNew and passes no instruction
					// dictionary, so no automatic mapping is attempted here.
					v.Classification = _CalculNoNew(c, iGroupe3.Champ, _ErrSous_FamilleRef, _RSousFamilleNormalNew, ref _OpenSous_Famille, "ref_sous_famille", "code_sous_famille", LoadResources.LoadPack.Translate("Le code RFS fournisseur ({0}) n'est pas défini"), ref Cle, null);
					// The supplier label is kept trimmed and lowercase.
					v.Classification.LibelleFourn = iGroupe3.Champ.Trim().ToLower();
				}
			}
			else
			{
                int position = 0;
                string sousFamille3 = GroupeRFS(ref position,dcsous_famille.Taille);
				// RFS_Original is stored trimmed and lowercase even when empty; it feeds the grid
				// key when CrontroleRFS is False and is copied into a new grid entry.
				v.RFS_Original = sousFamille3.Trim().ToLower();
				// An empty supplier code skips the lookup entirely, leaving Classification as
				// StructureModele provides it.
				if (sousFamille3 != "")
				{
                    v.Classification = _CalculNoNew(c, sousFamille3, _ErrSous_FamilleRef, _RSousFamilleNew, ref _OpenSous_Famille, "ref_sous_famille", "code_sous_famille", LoadResources.LoadPack.Translate("Le code RFS fournisseur ({0}) n'est pas défini"), ref Cle, _DicInstruction);
                    // AutoRFS only acts when the lookup produced no number, trying to infer the
                    // sub-family from articles already in the database.
                    if (_InfoImportation[OptionImportion.AutoRFS].TBool == TBool.True){
                        if (v.Classification.No == null){
                            string requette = "";
                            // RechercheModele picks the query shape: a model search built by
                            // _RModele.RetourWhere from this line, or a barcode search on the code
                            // table.
                            if (_InfoImportation[OptionImportion.RechercheModele].TBool == TBool.True)
                            {
                                string libelle = "";
                                requette = string.Format("SELECT distinct m.no_sous_famille FROM article AS a LEFT JOIN critmod AS cm ON(cm.no_critmod = a.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) LEFT JOIN niveau1 AS n1 ON(cm.no_niveau1 = n1.no_niveau1) LEFT JOIN niveau2 AS n2 ON(cm.no_niveau2 = n2.no_niveau2) LEFT JOIN niveau3 AS n3 ON(cm.no_niveau3 = n3.no_niveau3) LEFT JOIN niveau4 AS n4 ON(cm.no_niveau4 = n4.no_niveau4) WHERE {0}", _RModele.RetourWhere(Source, Cpt, Ligne, ref libelle, true));
                            }else{
                                // Single quotes in the barcode are doubled to keep the SQL literal
                                // intact, and a null barcode becomes an empty literal.
                                requette = string.Format("SELECT distinct m.no_sous_famille FROM code AS c LEFT JOIN critcode AS cc ON(cc.no_code = c.no_code) LEFT JOIN article AS a ON(a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille ) LEFT JOIN critmod AS cm ON(cm.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) WHERE c.code = '{0}' AND {1}", (gencode ?? "").Replace("'", "''"), ConditionCode.RetourWhereArticle("c"));
                            }
                            long? no_rfs = (long?)c.SQLReader(requette);
                            if (no_rfs != null){
                                // Only an instruction already registered for this supplier code is
                                // amended, and a found value of 16384 is ignored.
                                if (no_rfs != 16384 && _DicInstruction.ContainsKey(sousFamille3)){
                                    Field f = ((InstructionIU)_DicInstruction[sousFamille3]).Fields.ReturnObject("no_sous_famille");
                                    // If the instruction already maps no_sous_famille, a differing
                                    // value only raises a warning and the existing mapping stays;
                                    // otherwise the found number is added as a new field and a
                                    // message is logged.
                                    if (f != null){
                                        if (f.Value != (no_rfs == null ? null : no_rfs.ToString())){
                                            _IExtracteur.Warning(string.Format("AutoMappage différent pour Rfs : {0}", sousFamille3));
                                        }
                                    }else{
                                        ((InstructionIU)_DicInstruction[sousFamille3]).Fields.Add(new Field("no_sous_famille", no_rfs));
                                        _IExtracteur.Message(string.Format("AutoMappage Rfs : {0}", sousFamille3));
                                    }
                                }
                            }
                        }
                    }
                }
			}

			// The brand code is passed through ALaBonneTaille before lookup, and that adjusted
			// value is also the key used in _DicInstruction below.
			if ((iMarque = _InfoImportation[ChampDImportation.Marque]).Actif)
			{
				string marqueTail = ALaBonneTaille(iMarque.Champ, dcmarque);
				v.Marque = _CalculNoNew(c, marqueTail, _ErrNoMarqueRef, _RMarqueNew, ref _OpenMarque, "ref_marque", "code_marque", LoadResources.LoadPack.Translate("Le code marque ({0}) n'est pas défini"), ref Cle, _DicInstruction);
				// AutoMarque mirrors the AutoRFS inference, using no_marque, and has no 16384
				// exclusion.
				if (_InfoImportation[OptionImportion.AutoMarque].TBool == TBool.True){

                    if (v.Marque.No == null){
                        string requette = "";
                        if (_InfoImportation[OptionImportion.RechercheModele].TBool == TBool.True)
                        {
                            string libelle = "";
                            requette = string.Format("SELECT distinct m.no_marque FROM article AS a LEFT JOIN critmod AS cm ON(cm.no_critmod = a.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) LEFT JOIN niveau1 AS n1 ON(cm.no_niveau1 = n1.no_niveau1) LEFT JOIN niveau2 AS n2 ON(cm.no_niveau2 = n2.no_niveau2) LEFT JOIN niveau3 AS n3 ON(cm.no_niveau3 = n3.no_niveau3) LEFT JOIN niveau4 AS n4 ON(cm.no_niveau4 = n4.no_niveau4) WHERE {0}", _RModele.RetourWhere(Source, Cpt, Ligne, ref libelle, true));
                        }else{
                            requette = string.Format("SELECT distinct m.no_marque FROM code AS c LEFT JOIN critcode AS cc ON(cc.no_code = c.no_code) LEFT JOIN article AS a ON(a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille ) LEFT JOIN critmod AS cm ON(cm.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) WHERE c.code = '{0}' AND {1}", (gencode ?? "").Replace("'", "''"), ConditionCode.RetourWhereArticle("c"));
                        }
                        long? no_marque = (long?)c.SQLReader(requette);
                        if (no_marque != null){
                            if (_DicInstruction.ContainsKey(marqueTail)){
                                Field f = ((InstructionIU)_DicInstruction[marqueTail]).Fields.ReturnObject("no_marque");
                                if (f != null){
                                    if (f.Value != (no_marque == null ? null : no_marque.ToString())){
                                        _IExtracteur.Warning(string.Format("AutoMappage différent pour marque : {0}", marqueTail));
                                    }
                                }else{
                                    ((InstructionIU)_DicInstruction[marqueTail]).Fields.Add(new Field("no_marque", no_marque));
                                    _IExtracteur.Message(string.Format("AutoMappage marque : {0}", marqueTail));
                                }
                            }
                        }
                    }
				}
			}else{
				// With no brand field, the configured _No_Marque is used for every line; the
				// GroupRef and its name from the marque table are loaded once and then shared by
				// all models.
				if (marqueref == null){
					marqueref = new GroupRef();
					marqueref.No = _No_Marque;
					marqueref.LibellePolaris = (string)c.SQLReader("SELECT nom FROM marque WHERE no_marque = "+_No_Marque.ToString());
				}
				v.Marque = marqueref;
			}
			if ((iCollection = _InfoImportation[ChampDImportation.Collection]).Actif)
			{
				bool collectionACalculer = true;
				// With CreationCollection, a number returned by AutoCreateCollection is written
				// straight into v.Collection and the code lookup is skipped; a null return falls
				// back to the lookup.
				if (_InfoImportation[OptionImportion.CreationCollection].TBool == TBool.True)
				{
					long? AutoCollection = MetierCollection.AutoCreateCollection(c,_InfoImportation[OptionImportion.ConstructionLibelleCollection].String, iCollection.Champ, _InfoImportation[OptionImportion.ConstructionCollectionDateDebut].String, _CacheCollection);
					if (AutoCollection != null)
					{
						v.Collection.No = AutoCollection.Value;
						collectionACalculer = false;
					}

				}
				if (collectionACalculer)
				{
					v.Collection = _CalculNoNew(c, ALaBonneTaille(iCollection.Champ, dccollection), _ErrNoCollectionRef, _RCollectionNew, ref _OpenCollection, "ref_collection", "code_collection", LoadResources.LoadPack.Translate("Le code collection ({0}) n'est pas défini"), ref Cle2, null);
				}
			}else{
				// As with the brand, the configured collection is loaded once from the collection
				// table and the same GroupRef is reused for all later lines.
				if (collectionref == null){
					collectionref = new GroupRef();
					collectionref.No = Convert.ToInt64(_No_Collection);
					collectionref.LibellePolaris = (string)c.SQLReader("SELECT libelle FROM collection WHERE no_collection = "+_No_Collection.ToString());
				}
				v.Collection = collectionref;
			}
			if ((icode_saison = _InfoImportation[ChampDImportation.Saison]).Actif)
			{
				v.Saison = _CalculNoNew(c, ALaBonneTaille(icode_saison.Champ, dcsaison), _ErrNoSaisonRef, _RSaisonNew, ref _OpenSaison, "ref_saison", "code_saison", LoadResources.LoadPack.Translate("Le code saison ({0}) n'est pas défini"), ref Cle2, null);
			}else{
				// The configured season is cached the same way as the brand and collection.
				if (saisonref == null){
					saisonref = new GroupRef();
					saisonref.No = Convert.ToInt64(_No_Saison);
					saisonref.LibellePolaris = (string)c.SQLReader("SELECT libelle FROM saison WHERE no_saison = "+_No_Saison.ToString());
				}
				v.Saison = saisonref;
			}
			// A category is looked up only when its field is active and non-empty; otherwise the
			// model gets a fresh GroupRef with No 16384 and empty labels.
			if ((icode_categorie1 = _InfoImportation[ChampDImportation.Categorie1]).Actif && icode_categorie1.Champ != "")
			{
				if (_InfoImportation[OptionImportion.CreationCategorie1].TBool == TBool.True)
				{
					// AutoLibelle may return a created code, which overwrites the field value so
					// the lookup below resolves it; a null return keeps the raw value.
					object AutoCategorie = MetierCategorie.AutoLibelle(c, _InfoImportation[OptionImportion.ConstructionLibelleCategorie1].String, icode_categorie1.Champ, _InfoImportation[OptionImportion.Constructioncategorie1DateDebut].String, _CacheCategorie1);
					if (AutoCategorie != null)
						icode_categorie1.Champ = AutoCategorie == null ? null : AutoCategorie.ToString();
				}
				v.Categorie1 = _CalculNoNew(c, ALaBonneTaille(icode_categorie1.Champ, dccategorie1), _ErrNoCategorie1Ref, _RCat1New, ref _OpenCategorie1, "ref_categorie1", "code_categorie1", LoadResources.LoadPack.Translate("Le code categorie1 ({0}) n'est pas défini"), ref Cle, null);
			}
			else
			{
				v.Categorie1 = new GroupRef() { No = 16384, LibelleFourn = "", LibellePolaris = "" };
			}
			// Categories 2 to 4 repeat the category 1 steps with their own options, caches, lookup
			// objects and messages.
			if ((icode_categorie2 = _InfoImportation[ChampDImportation.Categorie2]).Actif && icode_categorie2.Champ != "")
			{
				if (_InfoImportation[OptionImportion.CreationCategorie2].TBool == TBool.True)
				{
					object AutoCategorie = MetierCategorie.AutoLibelle(c, _InfoImportation[OptionImportion.ConstructionLibelleCategorie2].String, icode_categorie2.Champ, _InfoImportation[OptionImportion.Constructioncategorie2DateDebut].String, _CacheCategorie2);
					if (AutoCategorie != null)
						icode_categorie2.Champ = AutoCategorie == null ? null : AutoCategorie.ToString();
				}
				v.Categorie2 = _CalculNoNew(c, ALaBonneTaille(icode_categorie2.Champ, dccategorie2), _ErrNoCategorie2Ref, _RCat2New, ref _OpenCategorie2, "ref_categorie2", "code_categorie2", LoadResources.LoadPack.Translate("Le code categorie2 ({0}) n'est pas défini"), ref Cle, null);
			}
			else
			{
				v.Categorie2 = new GroupRef() { No = 16384, LibelleFourn = "", LibellePolaris = "" };
			}
			if ((icode_categorie3 = _InfoImportation[ChampDImportation.Categorie3]).Actif && icode_categorie3.Champ != "")
			{
				if (_InfoImportation[OptionImportion.CreationCategorie3].TBool == TBool.True)
				{
					object AutoCategorie = MetierCategorie.AutoLibelle(c, _InfoImportation[OptionImportion.ConstructionLibelleCategorie3].String, icode_categorie3.Champ, _InfoImportation[OptionImportion.Constructioncategorie3DateDebut].String, _CacheCategorie3);
					if (AutoCategorie != null)
						icode_categorie3.Champ = AutoCategorie == null ? null : AutoCategorie.ToString();
				}
				v.Categorie3 = _CalculNoNew(c, ALaBonneTaille(icode_categorie3.Champ, dccategorie3), _ErrNoCategorie3Ref, _RCat3New, ref _OpenCategorie3, "ref_categorie3", "code_categorie3", LoadResources.LoadPack.Translate("Le code categorie3 ({0}) n'est pas défini"), ref Cle, null);
			}
			else
			{
				v.Categorie3 = new GroupRef() { No = 16384, LibelleFourn = "", LibellePolaris = "" };
			}
			if ((icode_categorie4 = _InfoImportation[ChampDImportation.Categorie4]).Actif && icode_categorie4.Champ != "")
			{
				if (_InfoImportation[OptionImportion.CreationCategorie4].TBool == TBool.True)
				{
					object AutoCategorie = MetierCategorie.AutoLibelle(c, _InfoImportation[OptionImportion.ConstructionLibelleCategorie4].String, icode_categorie4.Champ, _InfoImportation[OptionImportion.Constructioncategorie4DateDebut].String, _CacheCategorie4);
					if (AutoCategorie != null)
						icode_categorie4.Champ = AutoCategorie == null ? null : AutoCategorie.ToString();
				}
				v.Categorie4 = _CalculNoNew(c, ALaBonneTaille(icode_categorie4.Champ, dccategorie4), _ErrNoCategorie4Ref, _RCat4New, ref _OpenCategorie4, "ref_categorie4", "code_categorie4", LoadResources.LoadPack.Translate("Le code categorie4 ({0}) n'est pas défini"), ref Cle, null);
			}
			else
			{
				v.Categorie4 = new GroupRef() { No = 16384, LibelleFourn = "", LibellePolaris = "" };
			}
			if ((ilibellemod = _InfoImportation[ChampDImportation.LibModele]).Actif)
			{
				// The label is split on spaces and passed through FormatString.SansChaineVide
				// before ALaBonneTaille; this field description is the modele libelle column.
				v.LibelleModele = ALaBonneTaille(FormatString.SansChaineVide((ilibellemod.Champ).Split(' ')), dcmoddouane);
			}
			if ((icodedouane = _InfoImportation[ChampDImportation.CodeDouane]).Actif)
			{
				// The customs code gets the same splitting treatment, sized against the modele
				// codedouane column.
				v.CodeDouane = ALaBonneTaille(FormatString.SansChaineVide((icodedouane.Champ).Split(' ')), dcmoddouane2);
			}
			if ((igarantielegale = _InfoImportation[ChampDImportation.garantielegale]).Actif)
			{
				v.garantielegale = ALaBonneTaille(FormatString.SansChaineVide((igarantielegale.Champ).Split(' ')), dcgarantielegale);
			}
			if ((igarantiedure = _InfoImportation[ChampDImportation.garantiedure]).Actif)
			{
				v.garantiedure = ALaBonneTaille(FormatString.SansChaineVide((igarantiedure.Champ).Split(' ')), dcgarantiedure);
			}
			if ((ilibellepays = _InfoImportation[ChampDImportation.PaysOrigine]).Actif)
			{
				// The country is resolved by _Pays from the raw field, without ALaBonneTaille.
				v.Pays = _Pays(c, (ilibellepays.Champ));
			}
			if ((ilibellemodzoncrit = _InfoImportation[ChampDImportation.LibCrit]).Actif)
			{
				// The critmod label uses the critmod libelle column, not the model one.
				v.LibelleCritere = ALaBonneTaille(FormatString.SansChaineVide((ilibellemodzoncrit.Champ).Split(' ')), dclibellecrit);
			}
			if ((imodzone = _InfoImportation[ChampDImportation.ZoneModele]).Actif)
			{
				v.ZoneModele = ALaBonneTaille(imodzone.Champ, dcZonage);
			}
			if ((icritzone = _InfoImportation[ChampDImportation.ZoneCritmod]).Actif)
			{
				v.ZoneCritmod = ALaBonneTaille(icritzone.Champ, dczonagecrit);
			}
			if ((itagcrit = _InfoImportation[ChampDImportation.TagCritMod]).Actif)
			{
				v.TagCritere = ALaBonneTaille(itagcrit.Champ, dctagcritmod);
			}

            // LibelleFourn keeps the supplier value as read, before any automatic creation
            // replaces the field.
            if ((icode_niveau1 = _InfoImportation[ChampDImportation.Niveau1]).Actif)
			{
				v.Niveau1.LibelleFourn = ALaBonneTaille(icode_niveau1.Champ, dcniveau1);
				if (_InfoImportation[OptionImportion.CreationNiveau1].TBool == TBool.True)
				{
					object AutoNiveau = MetierCategorie.AutoLibelle(c, _InfoImportation[OptionImportion.ConstructionLibelleNiveau1].String, icode_niveau1.Champ, _InfoImportation[OptionImportion.ConstructionNiveau1DateDebut].String, _CacheNiveau1);
					if (AutoNiveau != null)
						icode_niveau1.Champ = AutoNiveau == null ? null : AutoNiveau.ToString();
				}
				// LibellePolaris starts as the possibly replaced value; _CalculLibelle below may
				// overwrite it through its ref argument.
				v.Niveau1.LibellePolaris = ALaBonneTaille(icode_niveau1.Champ, dcniveau1);
				// With CodeNiv1 False the supplier label becomes part of the model key; code "M12"
				// with level 1 "Rouge" gives "M12-Rouge", if the earlier lookups left Cle
				// unchanged.
				if (_InfoImportation[OptionImportion.CodeNiv1].TBool == TBool.False)
				{
					Cle = Cle + "-" + v.Niveau1.LibelleFourn;
				}
				else if (icode_niveau1.Champ != "")
				{
					// With CodeNiv1 True a non-empty value is resolved as a code, and the key is
					// only what the helper does with Cle.
					v.Niveau1.LibellePolaris = _CalculLibelle(c, ALaBonneTaille(icode_niveau1.Champ, dcniveau1), _ErrNiveau1, _RNiv1, ref _OpenNiveau1, ref v.Niveau1.LibellePolaris, "ref_niveau1", "code_niveau1", LoadResources.LoadPack.Translate("Le code niveau1 ({0}) n'est pas défini"), ref Cle, null);
				}
			}
			// Levels 2 to 4 repeat the level 1 steps with their own options and lookups, each able
			// to append to Cle in turn.
			if ((icode_niveau2 = _InfoImportation[ChampDImportation.Niveau2]).Actif)
			{
				v.Niveau2.LibelleFourn = ALaBonneTaille(icode_niveau2.Champ, dcniveau2);
				if (_InfoImportation[OptionImportion.CreationNiveau2].TBool == TBool.True)
				{
					object AutoNiveau = MetierCategorie.AutoLibelle(c, _InfoImportation[OptionImportion.ConstructionLibelleNiveau2].String, icode_niveau2.Champ, _InfoImportation[OptionImportion.ConstructionNiveau2DateDebut].String, _CacheNiveau2);
					if (AutoNiveau != null)
						icode_niveau2.Champ = AutoNiveau == null ? null : AutoNiveau.ToString();
				}
				v.Niveau2.LibellePolaris = ALaBonneTaille(icode_niveau2.Champ, dcniveau2);
				if (_InfoImportation[OptionImportion.CodeNiv2].TBool == TBool.False)
				{
					Cle = Cle + "-" + v.Niveau2.LibelleFourn;
				}
				else if (icode_niveau2.Champ != "")
				{
					v.Niveau2.LibellePolaris = _CalculLibelle(c, ALaBonneTaille(icode_niveau2.Champ, dcniveau2), _ErrNiveau2, _RNiv2, ref _OpenNiveau2, ref v.Niveau2.LibellePolaris, "ref_niveau2", "code_niveau2", LoadResources.LoadPack.Translate("Le code niveau2 ({0}) n'est pas défini"), ref Cle, null);
				}
			}

			if ((icode_niveau3 = _InfoImportation[ChampDImportation.Niveau3]).Actif)
			{
				v.Niveau3.LibelleFourn = ALaBonneTaille(icode_niveau3.Champ, dcniveau3);
				if (_InfoImportation[OptionImportion.CreationNiveau3].TBool == TBool.True)
				{
					object AutoNiveau = MetierCategorie.AutoLibelle(c, _InfoImportation[OptionImportion.ConstructionLibelleNiveau3].String, icode_niveau3.Champ, _InfoImportation[OptionImportion.ConstructionNiveau3DateDebut].String, _CacheNiveau3);
					if (AutoNiveau != null)
						icode_niveau3.Champ = AutoNiveau == null ? null : AutoNiveau.ToString();
				}
				v.Niveau3.LibellePolaris = ALaBonneTaille(icode_niveau3.Champ, dcniveau3);
				if (_InfoImportation[OptionImportion.CodeNiv3].TBool == TBool.False)
				{
					Cle = Cle + "-" + v.Niveau3.LibelleFourn;
				}
				else if (icode_niveau3.Champ != "")
				{
					v.Niveau3.LibellePolaris = _CalculLibelle(c, ALaBonneTaille(icode_niveau3.Champ, dcniveau3), _ErrNiveau3, _RNiv3, ref _OpenNiveau3, ref v.Niveau3.LibellePolaris, "ref_niveau3", "code_niveau3", LoadResources.LoadPack.Translate("Le code niveau3 ({0}) n'est pas défini"), ref Cle, null);
				}
			}

			if ((icode_niveau4 = _InfoImportation[ChampDImportation.Niveau4]).Actif)
			{
				v.Niveau4.LibelleFourn = ALaBonneTaille(icode_niveau4.Champ, dcniveau4);
				if (_InfoImportation[OptionImportion.CreationNiveau4].TBool == TBool.True)
				{
					object AutoNiveau = MetierCategorie.AutoLibelle(c, _InfoImportation[OptionImportion.ConstructionLibelleNiveau4].String, icode_niveau4.Champ, _InfoImportation[OptionImportion.ConstructionNiveau4DateDebut].String, _CacheNiveau4);
					if (AutoNiveau != null)
						icode_niveau4.Champ = AutoNiveau == null ? null : AutoNiveau.ToString();
				}
				v.Niveau4.LibellePolaris = ALaBonneTaille(icode_niveau4.Champ, dcniveau4);
				if (_InfoImportation[OptionImportion.CodeNiv4].TBool == TBool.False)
				{
					Cle = Cle + "-" + v.Niveau4.LibelleFourn;
				}
				else if (icode_niveau4.Champ != "")
				{
					v.Niveau4.LibellePolaris = _CalculLibelle(c, ALaBonneTaille(icode_niveau4.Champ, dcniveau4), _ErrNiveau4, _RNiv4, ref _OpenNiveau4, ref v.Niveau4.LibellePolaris, "ref_niveau4", "code_niveau4", LoadResources.LoadPack.Translate("Le code niveau4 ({0}) n'est pas défini"), ref Cle, null);
				}
			}
			// Grid names only record the supplier label; inom_grille is reused for all five grid
			// fields.
			if ((inom_grille = _InfoImportation[ChampDImportation.NomGrille]).Actif)
			{
				v.GrilleColis.LibelleFourn = inom_grille.Champ;
			}
			if ((inom_grille = _InfoImportation[ChampDImportation.NomGrille1]).Actif)
			{
				v.GrilleColis1.LibelleFourn = inom_grille.Champ;
			}
			if ((inom_grille = _InfoImportation[ChampDImportation.NomGrille2]).Actif)
			{
				v.GrilleColis2.LibelleFourn = inom_grille.Champ;
			}
			if ((inom_grille = _InfoImportation[ChampDImportation.NomGrille3]).Actif)
			{
				v.GrilleColis3.LibelleFourn = inom_grille.Champ;
			}
			if ((inom_grille = _InfoImportation[ChampDImportation.NomGrille4]).Actif)
			{
				v.GrilleColis4.LibelleFourn = inom_grille.Champ;
			}
			if ((ivrac = _InfoImportation[ChampDImportation.Vrac]).Actif)
			{
				v.Vrac = ivrac.ChampBool;
			}
			if ((iindice = _InfoImportation[ChampDImportation.Indice]).Actif)
			{
				v.Indices = iindice.Champ;
			}
			if ((ipoids = _InfoImportation[ChampDImportation.Poids]).Actif)
			{
				v.Poids = ipoids.Champ;
			}
			if ((ilargeur = _InfoImportation[ChampDImportation.Largeur]).Actif)
			{
				v.Largeurs = ilargeur.Champ;
			}
			if ((ihauteur = _InfoImportation[ChampDImportation.Hauteur]).Actif)
			{
				v.Hauteurs = ihauteur.Champ;
			}
			if ((ilongueur = _InfoImportation[ChampDImportation.Longueur]).Actif)
			{
				v.Longueurs = ilongueur.Champ;
			}
			// The eco-tax is read as a number, and the TypeDePrix step below may divide it.
			if ((iecotaxe = _InfoImportation[ChampDImportation.ecotaxe]).Actif)
			{
                v.Ecotaxe = iecotaxe.ChampNumeric;
			}
			if ((iMCodeRef = _InfoImportation[ChampDImportation.MCodeRef]).Actif)
			{
				v.MCodeReg = iMCodeRef.ChampInt;
			}
			if ((iCCodeRef = _InfoImportation[ChampDImportation.CCodeRef]).Actif)
			{
				v.CCodeReg = iCCodeRef.ChampInt;
			}
			
			// The eco-tax is divided here at model level, while size prices are divided later for
			// each new or updated size.
			if ((TBool)_InfoImportation[OptionImportion.TypeDePrix].Donnee == TBool.True)
			{
				v.Ecotaxe = v.Ecotaxe / diviseurPrix;
			}

			// The array always has 40 slots, index cpt - 1; an inactive property leaves its slot
			// null.
			v.ProprieteCritmod = new string[40];
			for (int cpt = 1; cpt <= 40; cpt++)
			{
				DescriptionChamp dcCritprop = tablecritmod.Champs.ReturnObject("propriete" + cpt);
				// Enum.Parse requires a CritPropriete member for each of 1 to 40 and throws for a
				// missing one.
				InfoChamp propcrit = _InfoImportation[((ChampDImportation)Enum.Parse(typeof(ChampDImportation), "CritPropriete" + cpt))];
				if (propcrit.Actif)
				{
					bool isMod = false;
					// The property type comes from user parameters named with the Crit prefix here
					// and the Mod prefix in the model loop.
					TypePropriete typePropriete = (TypePropriete)(c.UserParams.GetInt32("Params" + (isMod ? "Mod" : "Crit") + "TypePropriete" + cpt));
					string formulePropriete = c.UserParams.GetString("Params" + (isMod ? "Mod" : "Crit") + "FormulePropriete" + cpt);
					switch (typePropriete)
					{
						case TypePropriete.PropNumerique:
							string value = propcrit.ChampBrut;
							v.ProprieteCritmod[cpt - 1] = "";
							// The raw value must pass IsNumeric before any cleanup; a non-numeric
							// or empty value leaves "".
							if (value != null && value != "" && FormatString.IsNumeric(value))
							{
								// Example in a culture with group separator " " and decimal ",":
								// "1 234.5" becomes "1234,5", converts to 1234.5 and is stored as
								// "1,234.50" in invariant n2 format.
								value = value.Replace(System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyGroupSeparator, "").Trim();
								value = value.Replace(".", System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator);
								v.ProprieteCritmod[cpt - 1] = Convert.ToDecimal(value).ToString("n2", System.Globalization.NumberFormatInfo.InvariantInfo);
							}
							break;
						case TypePropriete.PropDate:
							try
							{
								// Dates are parsed with the import's date type and stored as
								// yyyy-MM-dd; an empty raw value gives "".
								v.ProprieteCritmod[cpt - 1] = propcrit.ChampBrut != "" ? DeFormatDate(propcrit.ChampBrut, OptionImportion.TypeDate).ToString("yyyy-MM-dd") : "";
							}
							catch (Exception)  //Si le champ ne correspond pas au bon format on laisse vide
							{
								_IExtracteur.Warning(string.Format("Le champ {0} doit être au format date ({1})", propcrit.ChampBrut, OptionImportion.TypeDate));
								v.ProprieteCritmod[cpt - 1] = "";
							}
							break;
						default:
							// Any other type is treated as text, split on spaces and sized against
							// the matching critmod column.
							v.ProprieteCritmod[cpt - 1] = ALaBonneTaille(FormatString.SansChaineVide((propcrit.ChampBrut).Split(' ')), dcCritprop);
							break;
					}
				}
			}

			// Model properties follow the same rules with 60 slots, the Mod parameter prefix and
			// modele columns.
			v.ProprieteModele = new string[60];
			for (int cpt = 1; cpt <= 60; cpt++)
			{
				DescriptionChamp dcCritprop = tablemodele.Champs.ReturnObject("propriete" + cpt);
				InfoChamp propcrit = _InfoImportation[((ChampDImportation)Enum.Parse(typeof(ChampDImportation), "ModPropriete" + cpt))];
				if (propcrit.Actif)
				{
					bool isMod = true;
					TypePropriete typePropriete = (TypePropriete)(c.UserParams.GetInt32("Params" + (isMod ? "Mod" : "Crit") + "TypePropriete" + cpt));
					string formulePropriete = c.UserParams.GetString("Params" + (isMod ? "Mod" : "Crit") + "FormulePropriete" + cpt);
                    switch (typePropriete)
                    {
                        case TypePropriete.PropNumerique:
                            string value = propcrit.ChampBrut;
                            v.ProprieteModele[cpt - 1] = "";
                            if (value != null && value != "" && FormatString.IsNumeric(value))
                            {
                                value = value.Replace(System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyGroupSeparator, "").Trim();
                                value = value.Replace(".", System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator);
                                v.ProprieteModele[cpt - 1] = Convert.ToDecimal(value).ToString("n2", System.Globalization.NumberFormatInfo.InvariantInfo);
                            }
                            break;
                        case TypePropriete.PropDate:
                            try
                            {
                                v.ProprieteModele[cpt - 1] = propcrit.ChampBrut != "" ? DeFormatDate(propcrit.ChampBrut, OptionImportion.TypeDate).ToString("yyyy-MM-dd") : "";
                            }
                            catch (Exception)  //Si le champ ne correspond pas au bon format on laisse vide
                            {
                                _IExtracteur.Warning(string.Format("Le champ {0} doit être au format date ({1})", propcrit.ChampBrut, OptionImportion.TypeDate));
                                v.ProprieteModele[cpt - 1] = "";
                            }
                            break;
                        default:
                            v.ProprieteModele[cpt - 1] = ALaBonneTaille(FormatString.SansChaineVide((propcrit.ChampBrut).Split(' ')), dcCritprop);
                            break;
                    }
                }
			}
			//Ajout de la clé complémentaire appliquée au modèle pour créer plusieurs instructions de critmod appliquées au même modèle
			if ((ipropmod = _InfoImportation[ChampDImportation.Cle]).Actif)
			{
				// The complementary key is appended raw, so two lines with the same model code but
				// different values here give separate models.
				Cle = Cle + "-" + ipropmod.ChampBrut;
			}
			if ((ipropmod = _InfoImportation[ChampDImportation.Photo]).Actif)
			{
				v.CheminDeLaPhoto = ipropmod.ChampBrut;
			}
			if ((ipropmod = _InfoImportation[ChampDImportation.EnteteCdeShowroom]).Actif)
			{
				v.TagCde = ipropmod.ChampBrut;
			}
			
			// The first line for a key stores its model; for a repeated key the model built above
			// is dropped and the stored one is used, so only the store, size and price steps below
			// add to it.
			if (!_DicListeModele.ContainsKey(Cle))
			{
				_DicListeModele.Add(Cle, v);
			}
			else
			{
				v = _DicListeModele[Cle];
			}
			GroupRef magasinRef = null;
			if ((iMagasin = _InfoImportation[ChampDImportation.Magasin]).Actif)
			{
                // MagasinPolaris chooses the lookup object: _RMagasinNew when False,
                // _RMagasinCodeNew when True.
                if (_InfoImportation[OptionImportion.MagasinPolaris].TBool == TBool.False)
				{
					magasinRef = _CalculNoNew(c, ALaBonneTaille(iMagasin.Champ, dcmagasin), _ErrNoMagasinRef, _RMagasinNew, ref _OpenMagasin, "ref_magasin", "code_magasin", LoadResources.LoadPack.Translate("Le code magasin ({0}) n'est pas défini"), ref Cle, null);
				}
				else
				{
					magasinRef = _CalculNoNew(c, ALaBonneTaille(iMagasin.Champ, dcmagasin), _ErrNoMagasinRef, _RMagasinCodeNew, ref _OpenMagasin, "ref_magasin", "code_magasin", LoadResources.LoadPack.Translate("Le code magasin ({0}) n'est pas défini"), ref Cle, null);
				}
			}
			if (magasinRef != null && magasinRef.No != null)
			{
				// A store is added to the model once, matched on its number.
				if (!v.NoMagasins.Any(m => m.No == magasinRef.No))
				{
                    v.NoMagasins.Add(magasinRef);
                }
			}else{
                // When no store was resolved and exactly one store is configured, that store is
                // attached, with its code read from the magasin table and used for both labels.
                if (_ListMagasin.Count == 1){
                    magasinRef = new GroupRef();
                    magasinRef.No = Convert.ToInt64(_ListMagasin[0]);
                    magasinRef.LibellePolaris = c.SQLReader("SELECT code_magasin FROM magasin WHERE no_magasin = " + _ListMagasin[0]).ToString();
                    magasinRef.LibelleFourn = magasinRef.LibellePolaris;
                    v.NoMagasins.Add(magasinRef);
                }
            }

			// The grid key starts with the model code, single quotes doubled.
			libelle_rfs = v.Code_Modele.Replace("'", "''");
			// Each control option set to False appends the matching label; code "M1" with
			// CrontroleMarque False and brand label "ab", other options True, gives "M1-ab".
			if (_InfoImportation[OptionImportion.CrontroleMarque].TBool == TBool.False)
			{
				libelle_rfs = libelle_rfs + "-" + v.Marque.LibelleFourn;
			}
			if (_InfoImportation[OptionImportion.CrontroleCat1].TBool == TBool.False)
			{
				libelle_rfs = libelle_rfs + "-" + v.Categorie1.LibelleFourn;

			}
			if (_InfoImportation[OptionImportion.CrontroleCat2].TBool == TBool.False)
			{
				libelle_rfs = libelle_rfs + "-" + v.Categorie2.LibelleFourn;

			}
			if (_InfoImportation[OptionImportion.CrontroleCat3].TBool == TBool.False)
			{
				libelle_rfs = libelle_rfs + "-" + v.Categorie3.LibelleFourn;

			}
			if (_InfoImportation[OptionImportion.CrontroleCat4].TBool == TBool.False)
			{
				libelle_rfs = libelle_rfs + "-" + v.Categorie4.LibelleFourn;
			}
			if (_InfoImportation[OptionImportion.CrontroleRFS].TBool == TBool.False)
			{
				libelle_rfs = libelle_rfs + "-" + v.RFS_Original;
			}
			// The model keeps a lowercase copy of the grid key, while _DicGrille is keyed by
			// libelle_rfs as built.
			v.clegrille = libelle_rfs.ToLower();
			if (!_DicGrille.ContainsKey(libelle_rfs))
			{
				// A new grid entry copies the RFS data of the first model that reaches this key.
				_DicGrille.Add(libelle_rfs, new StuctureGrille());

				_DicGrille[libelle_rfs].clegrille = libelle_rfs;
				_DicGrille[libelle_rfs].RFS_Original = v.RFS_Original;
				_DicGrille[libelle_rfs].LibelleRFS = v.LibelleRFS;
				_DicGrille[libelle_rfs].Count = 1;
                // The sub-family number is copied only when _AModifier accepts it.
                if (_AModifier(v.Classification.No))
                {
                    _DicGrille[libelle_rfs].no_rfs = v.Classification.No;
                }
            }else{
				// Count rises once per imported line for this key, not once per model.
				_DicGrille[libelle_rfs].Count = _DicGrille[libelle_rfs].Count + 1;
			}
			// By default sizes of a model are told apart by barcode.
			coderfspere = gencode;
			
			// The rounding rule is read here and applied by GetPV to sale prices.
			arrondi = GetArrondi();
			taille = new structureTaille();

			if ((igrille = _InfoImportation[ChampDImportation.Taille]).Actif)
			{
				string champ = "";
				// With CodeTaille False the size value is used directly as the label.
				if (_InfoImportation[OptionImportion.CodeTaille].TBool == TBool.False)
				{
					taille.Taille = ALaBonneTaille(igrille.Champ, dctaille);
				}
				else if (igrille.Champ != "")
				{
                    string TailleBrut = "";
					InfoChamp grille = _InfoImportation[ChampDImportation.Code_Grille];
					if (grille.Actif)
					{
                        // With a grid code field active the size code is prefixed by it: grid "G1"
                        // and size "38" give "G1-38".
                        TailleBrut = grille.Champ + "-" + igrille.Champ;
					}
					else
					{
                        TailleBrut = igrille.Champ;
                    }
                    // champ serves only as the key argument, so size lookup cannot change Cle.
                    taille.Taille = _CalculLibelle(c, ALaBonneTaille(TailleBrut, dctaille), _ErrTaille, _RTaille, ref _OpenTaille, ref taille.Taille, "ref_taille", "code_taille", LoadResources.LoadPack.Translate("Le code taille ({0}) n'est pas défini"), ref champ, null);
				}
				
				// An empty or null result falls back to the translated "tu" label.
				if (taille.Taille == "" || taille.Taille == null)
				{
					taille.Taille = ALaBonneTaille(LoadResources.LoadPack.Translate("tu"), dctaille);
                }
			}else{
				// Without a size field, the label stays empty when a supplier size label is
				// present or CodePolaris is True; otherwise it defaults to "tu".
				if ((_InfoImportation[ChampDImportation.Libellefour]).Actif || _InfoImportation[OptionImportion.CodePolaris].TBool == TBool.True){
					taille.Taille = "";
				}else{
					taille.Taille = ALaBonneTaille(LoadResources.LoadPack.Translate("tu"), dctaille);
				}
			}

			if ((igrille = _InfoImportation[ChampDImportation.Libellefour]).Actif)
			{
				taille.TailleFour = ALaBonneTaille(igrille.Champ, dctaille);
			}
			
			// FCoef is stored on the size.
			if ((iCoef = _InfoImportation[ChampDImportation.FCoef]).Actif)
			{
				taille.FTaille = iCoef.ChampNumeric;
			}
			
			if ((iRemise = _InfoImportation[ChampDImportation.Remise]).Actif)
			{
				// A discount percentage becomes a purchase coefficient: 30 gives 1 - 30/100 = 0.7.
				v.CoefPa = 1 - iRemise.ChampNumeric / 100;
			}
			if ((idatecde = _InfoImportation[ChampDImportation.dateCdeShowroom]).Actif)
			{
				// The showroom order date is reformatted to yyyy-MM-dd; a parse failure here is
				// not caught.
				v.Dateprecde = DeFormatDate(idatecde.Champ, OptionImportion.TypeDate).ToString("yyyy-MM-dd");
			}
            // Without a barcode field and with RechercheModele True, sizes are keyed by
            // "label-supplier label" instead; size "M" and supplier label "Medium" give
            // "M-Medium".
            string gencfour = taille.Taille + "-" + taille.TailleFour;
            if (!_InfoImportation[ChampDImportation.Gencod].Actif)
            {
                if (_InfoImportation[OptionImportion.RechercheModele].TBool == TBool.True)
                {
                    coderfspere = gencfour;
                }
            }
			// An empty key also skips the store quantities and the model price backfill below.
			if (coderfspere != "")   // pas de référence sans gencod
			{
				// A new key creates the size entry; an existing one goes to the duplicate-line
				// handling.
				if (!v._Tailles.ContainsKey(coderfspere))
				{
					// The grid records the size label once per new size of a model.
					_DicGrille[libelle_rfs].AddTaille(taille.Taille);
					taille.Gencod = gencode;
					taille.GencodBis = gencodebis;
					if ((iPACoef = _InfoImportation[ChampDImportation.PA]).Actif)
					{
						// A price that cannot be read becomes 0 and an error message is logged, so
						// the line still produces a size.
						try
						{
							taille.PCF = iPACoef.ChampNumeric;
						}
						catch 
						{
							taille.PCF = 0;
                            MessageErr(LoadResources.LoadPack.StringFormat("Pas de prix d'achats catalogue pour le modèle : {0}", v.Code_Modele));
                        }
					}
					if ((iPA_Polaris = _InfoImportation[ChampDImportation.PA_Reel]).Actif)
					{
						try
						{
							taille.PA_Reel = iPA_Polaris.ChampNumeric;
						}
						catch 
						{
							taille.PA_Reel = 0;
                            MessageErr(LoadResources.LoadPack.StringFormat("Pas de prix d'achats réel pour le modèle : {0}", v.Code_Modele)); 
                        }
					}else{
						// Without a real purchase price field, the real price equals the catalogue
						// price.
						taille.PA_Reel = taille.PCF;
					}

					if ((iPVCoef = _InfoImportation[ChampDImportation.PV]).Actif)
					{
						try
						{
							taille.Pv = iPVCoef.ChampNumeric;
                        }
						catch 
						{
							taille.Pv = 0;
                            MessageErr(LoadResources.LoadPack.StringFormat("Pas de prix de ventes pour le modèle : {0}", v.Code_Modele));
                        }
					}
					if ((iPVHTCoef = _InfoImportation[ChampDImportation.PVHT]).Actif)
					{
						try
						{
							taille.PvHT = iPVHTCoef.ChampNumeric;
						}
						catch 
						{
							taille.PvHT = 0;
                            MessageErr(LoadResources.LoadPack.StringFormat("Pas de prix de ventes HT pour le modèle : {0}", v.Code_Modele));
                        }
					}
					// All four prices are divided after reading, so the copied real price is
					// divided exactly once.
					if ((TBool)_InfoImportation[OptionImportion.TypeDePrix].Donnee == TBool.True)
					{
						taille.PCF = taille.PCF / diviseurPrix;
						taille.PA_Reel = taille.PA_Reel / diviseurPrix;
						taille.Pv = taille.Pv / diviseurPrix;
						taille.PvHT = taille.PvHT / diviseurPrix;
					}
					// Rounding uses .Value, so Pv and PvHT must hold values by this point.
					taille.Pv = GetPV(taille.Pv.Value, arrondi);
					taille.PvHT = GetPV(taille.PvHT.Value, arrondi);
					// A missing price of one kind is copied from the other: Pv 0 with PvHT 12.5
					// gives Pv 12.5, and the reverse check then finds nothing to do.
					if (taille.Pv == 0 && taille.PvHT != 0)
					{
						taille.Pv = taille.PvHT;
					}
					if (taille.PvHT == 0 && taille.Pv != 0)
					{
						taille.PvHT = taille.Pv;
					}
					if ((istcokalert = _InfoImportation[ChampDImportation.StockAlert]).Actif)
					{
						try
						{
							// An unreadable stock alert becomes 0 without a message.
							taille.StockA = istcokalert.ChampInt;
						}
						catch
						{
							taille.StockA = 0;
                        }
					}
					InfoChamp idispotype = _InfoImportation[ChampDImportation.TypeDispo];
					InfoChamp istockfourn = _InfoImportation[ChampDImportation.StockFounisseur];
					InfoChamp idatedispo = _InfoImportation[ChampDImportation.DateDispo];
					InfoChamp idispotypePack = _InfoImportation[ChampDImportation.TypeDispoPack];
					InfoChamp idatedispoPack = _InfoImportation[ChampDImportation.DateDispoPack];

					InfoChamp idatemep = _InfoImportation[ChampDImportation.DateMEP];
					// Without its field, bulk at size level defaults to true.
					if (_InfoImportation[ChampDImportation.VracTaille].Actif)
					{
						taille.VracTaille = _InfoImportation[ChampDImportation.VracTaille].ChampBool;
					}
					else
					{
						taille.VracTaille = true;
					}
					// Availability types default to AucuneSaisie when their fields are inactive.
					if (idispotype.Actif)
					{
						taille.TypeDispo = (MetierDisponibilite.TypeDispo)idispotype.ChampInt;
					}
					else
					{
						taille.TypeDispo = MetierDisponibilite.TypeDispo.AucuneSaisie;
					}
					if (idispotypePack.Actif)
					{
						taille.TypeDispoPack = (MetierDisponibilite.TypeDispo)idispotypePack.ChampInt;
					}
					else
					{
						taille.TypeDispoPack = MetierDisponibilite.TypeDispo.AucuneSaisie;
					}
					if (istockfourn.Actif)
					{
                        taille.StockFourn = istockfourn.ChampInt;
					}					
					// Dates are read only from active, non-empty fields; a parse failure here is
					// not caught.
					if (idatedispo.Actif && idatedispo.Champ != "")
					{
						taille.DateDispo = DeFormatDate(idatedispo.Champ, OptionImportion.TypeDate);
					}if (idatedispoPack.Actif && idatedispoPack.Champ != "")
					{
						taille.DateDispoPack = DeFormatDate(idatedispoPack.Champ, OptionImportion.TypeDate);
					}
					if (idatemep.Actif && idatemep.Champ != "")
					{
						taille.DateMEP = DeFormatDate(idatemep.Champ, OptionImportion.TypeDate);
					}
                    v._Tailles.Add(coderfspere, taille);
				}
				else
				{
					// With DoubleLigne True, a repeated key updates the existing size instead of
					// being ignored.
					if ((TBool)_InfoImportation[OptionImportion.DoubleLigne].Donnee == TBool.True)
					{
						taille = v._Tailles[coderfspere];
						// Cpt 0 overwrites the purchase prices and Cpt 1 the sale prices; any
						// other value changes nothing.
						switch (Cpt)
						{
							case 0:
								if ((iPACoef = _InfoImportation[ChampDImportation.PA]).Actif)
								{
									taille.PCF = iPACoef.ChampNumeric;
                                    // Both purchase prices take the PA value on this path; PA_Reel
                                    // is not read.
                                    taille.PA_Reel = iPACoef.ChampNumeric;
                                }
                                if ((TBool)_InfoImportation[OptionImportion.TypeDePrix].Donnee == TBool.True)
								{
									taille.PCF = taille.PCF / diviseurPrix;
                                    taille.PA_Reel = taille.PA_Reel / diviseurPrix;
                                }
								break;
							case 1:
								if ((iPVCoef = _InfoImportation[ChampDImportation.PV]).Actif)
								{
									taille.Pv = iPVCoef.ChampNumeric;
								}
								if ((iPVHTCoef = _InfoImportation[ChampDImportation.PVHT]).Actif)
								{
									taille.PvHT = iPVHTCoef.ChampNumeric;
								}
								if ((TBool)_InfoImportation[OptionImportion.TypeDePrix].Donnee == TBool.True)
								{
									taille.Pv = taille.Pv / diviseurPrix;
									taille.PvHT = taille.PvHT / diviseurPrix;
								}
								// Updated sale prices get the same division, rounding and
								// mirroring as new ones.
								taille.Pv = GetPV(taille.Pv.Value, arrondi);
								taille.PvHT = GetPV(taille.PvHT.Value, arrondi);
								if (taille.Pv == 0 && taille.PvHT != 0)
								{
									taille.Pv = taille.PvHT;
								}
								if (taille.PvHT == 0 && taille.Pv != 0)
								{
									taille.PvHT = taille.Pv;
								}
								break;
						}
					}
					else
					{
						// Without DoubleLigne the repeated line only logs a debug message and the
						// size stays as first read.
						MessageDebug(LoadResources.LoadPack.StringFormat("Seconde entrée pour le gencod/taille ({0})", coderfspere));
                    }
				}

				if (magasinRef != null)
				{
					InfoChamp qtecde = _InfoImportation[ChampDImportation.qteCdeShowroom];
					InfoChamp qteeclat = _InfoImportation[ChampDImportation.qteEclatShowroom];
					// Quantities are recorded only when getmagasin returns a number for the
					// resolved store.
					long? mag = getmagasin(c, magasinRef.No);
					if (mag != null)
					{
						if (qtecde.Actif || qteeclat.Actif)
						{
							// The size is re-read from the dictionary so quantities go to the
							// stored entry, new or existing.
							taille = v._Tailles[coderfspere];
							// Entries are keyed by the store number as text; a later line for the
							// same size and store overwrites the quantities.
							if (!taille._CdeMagasins.ContainsKey(mag.ToString()))
							{
								taille._CdeMagasins.Add(mag.ToString(), new CdeMagasin());
							}
							CdeMagasin Magasin = taille._CdeMagasins[mag.ToString()];
							Magasin.CodeMagasin = (int)mag.Value;
							if (qtecde.Actif)
							{
								// Quantities are cast to int.
								Magasin.Qte = (int)qtecde.ChampNumeric;
							}
							if (qteeclat.Actif)
							{
								Magasin.QteEcla = (int)qteeclat.ChampNumeric;
							}
						}
					}
				}
				// Model prices take the current size's values only while they equal 0; a null
				// price does not equal 0 and is left as is.
				if (v.PCF == 0)
				{
					v.PCF = taille.PCF;
				}
				if (v.PA_Reel == 0)
				{
					v.PA_Reel = taille.PA_Reel;
				}
				if (v.Pv == 0)
				{
					v.Pv = taille.Pv;
				}
				if (v.PvHT == 0)
				{
					v.PvHT = taille.PvHT;
				}
				// The purchase coefficient is derived only when both purchase fields are active,
				// no discount field is active and no coefficient is set yet.
				if (((iPAFourn = _InfoImportation[ChampDImportation.PA]).Actif && (iPA_Polaris = _InfoImportation[ChampDImportation.PA_Reel]).Actif) && !iRemise.Actif && !v.CoefPa.HasValue)
				{
					if (v.PCF != 0 && v.PA_Reel != 0)
					{
						// The coefficient is real over catalogue price, rounded to 4 places: 45
						// over 60 gives 0.75.
						v.CoefPa = Math.Round(v.PA_Reel.GetValueOrDefault() / v.PCF.GetValueOrDefault(1), 4);

					}
				}
			}
		}
		#endregion
	}
}
