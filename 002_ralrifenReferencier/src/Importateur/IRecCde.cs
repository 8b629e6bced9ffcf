/*
 * Imports a file of receptions against orders into stock reception movements. Init resets the line
 * groups and looks up the supplier. Import is then called once per file line: it resolves the
 * store, tags, memo, article, delivery date and collection, and files the size under a LigneRec in
 * _DicLignes. Fin stops without writing if any error was counted; otherwise, in graphical mode, it
 * calls Enregistrement. Enregistrement merges the groups into MetierRecCde headers, adds
 * quantities and prices, and saves everything in one transaction whose commit closes the
 * receptions and reports their numbers.
 */
using System;
using System.Collections.Generic;
using RepCommon;
using RepGestionSQL;
using TemplateObjet;
using LoadResources;
using TemplateObjet.API;
using ralrifen_GestionStock.Metier.BaseSetup;
using mellaNia.Common;
using RepGestionBase.Replication;
using ralrifen_GestionStock.Metier.Mouvement;
using mellaNia.Utilitaire;
using Constantes=RepCommon.Constantes;
using TemplateObjet.ParamsControl;
using RepGestionBase;

namespace mellaNia.Importateur
{
	/// <summary>
	/// Reception-on-order importer built on Extracteur; the base class drives Init, Import for each
	/// line, then Fin.
	/// </summary>
	public class IRecCde : Utilitaire.Extracteur
	{
		/// <summary>
		/// Shared settings go to the base class; store, bon date, purchase coefficient, costs and
		/// brand are kept here as defaults for every line. _RModele receives the brand and builds
		/// the WHERE clause when the RechercheModele option is on.
		/// </summary>
		public IRecCde(Utilitaire.IExtracteur IExtracteur, IParamsValues UserParams, mellaNia.Common.OptionImp OptionImp, string No_Param_Referencier, string No_Collection, string No_Marque, string No_Magasin, 
		               DateTime DateBon, decimal Coef_Pa, decimal Frais, bool ForcerMonnaies, string No_Monnaies) : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, No_Collection, ForcerMonnaies, No_Monnaies)
		{
			_No_Magasin = No_Magasin;
			_DateBon = DateBon;
			_Coef_Pa = Coef_Pa;
			_Frais = Frais;
			_No_Marque = No_Marque;
			_RModele = new RModele(this, No_Marque);
		}
		/// <summary>
		/// One group of sizes sharing store, collection, model criterion, delivery date and both
		/// tags; Tailles is keyed by barcode. Magasin and Collection are passed by ref to _CalculNo
		/// and reread in Enregistrement to resolve the number again when needed.
		/// </summary>
		class LigneRec
		{
			public string No_EntCde = "";
			public string No_CritMod = "";
			public string No_Magasin = "";
			public string No_Collection = "";
			public string No_Groupe_Taxe = "";
			public bool Pm;
			public DateTime DateLiv = DateTime.MinValue;
			public Dictionary<string, structureTaille> Tailles = new Dictionary<string, structureTaille>();
			
			public string Magasin = "";
			public string Collection = "";
			public string TagCde = "";
			public string TagMvt = "";
			public string memo = "";
		}
		/// <summary>
		/// Per-barcode quantity and prices. The fields ending in "file" keep the file value after
		/// any division by 100 but before currency conversion and rounding, and only they reach
		/// AddPaMonnaies.
		/// </summary>
		class structureTaille
		{
			public string No_Article = "";
			public string No_LibTaille = "";
			public string Gencod = "";
			public decimal PCF;
			public decimal PA_Reel;
			public decimal Pv;
			public decimal PvHT;
			public int Qte;
			public decimal PCFfile;
			public decimal Pvfile;
			public decimal PvHTfile;
			public decimal PA_Reelfile;
		}
		class CdeArt
		{
			public int Qte;
			public string No_DetCde = "";
			public string No_LibTaille = "";
			public decimal PA_HC;
			public decimal PA;
			public decimal PV;
		}
		/// <summary>
		/// Groups built by Import, keyed by the string built just before they are added; recreated
		/// by Init.
		/// </summary>
		private Dictionary<string, LigneRec> _DicLignes;
		private decimal _Frais;
		private RModele _RModele;
		
		public override TImp TypeImport { get { return TImp.RecCde; }}
		/// <summary>
		/// Builds one LigneRec key for the line, merges it into _DicLignes, then adds or
		/// accumulates the barcode's size. A line whose store or article cannot be resolved returns
		/// early and adds nothing.
		/// </summary>
		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			ContexteMetier metier = IExtracteur.CreateContexteMetier(Source);
			// Rounding rule used by GetPV and by the currency conversion of sale prices below.
			ParamsControl.TypeParametre.Arrondi arrondi = GetArrondi();
			LigneRec OneLigne = new LigneRec();
			string ril      = "";
			string cleCollection = null;
			// May be rewritten through ref by _RModele.RetourWhere when model search is on.
			string gencod   = Gencod(Ligne, true);
			
			InfoTable itm    = (InfoTable)(IExtracteur.InfoTables["ref_magasin"]);
			InfoTable itc    = (InfoTable)(IExtracteur.InfoTables["ref_collection"]);
			DescriptionChamp dm = (DescriptionChamp)itm.Champs["code_magasin"];
			DescriptionChamp dc = (DescriptionChamp)itc.Champs["code_collection"];
			
			InfoChamp InfoChamp;
			
			InfoChamp = _InfoImportation[ChampDImportation.Magasin];
			if(InfoChamp.Actif)
			{
				// Without the MagasinPolaris option, the code goes through _CalculNo with the
				// _RMagasin lookup and error tracking; with it, NoMagasin is used. In both cases
				// an empty result means the store is unknown.
				if(_InfoImportation[OptionImportion.MagasinPolaris].TBool == TBool.False)
				{
					OneLigne.No_Magasin = _CalculNo(Source, ALaBonneTaille(InfoChamp.Champ, dm), _ErrMagasin, _RMagasin, ref _OpenMagasin, ref OneLigne.Magasin, "ref_magasin", "code_magasin", LoadPack.Translate("Le code magasin ({0}) n'est pas défini"), ref ril);
					
					if(OneLigne.No_Magasin == "")
					{
						// Instructions queued so far are sent to the replicator and cleared before
						// the line is dropped.
						IExtracteur.SendToReplicateur(Source, _Instructions);
						_Instructions.Clear();
						return;
					}
				}
				else
				{
					OneLigne.No_Magasin = NoMagasin(Source, ALaBonneTaille(InfoChamp.Champ, dm));
					
					if(OneLigne.No_Magasin == "")
						return;
				}
			}
			else
				OneLigne.No_Magasin = _No_Magasin;
			
			InfoChamp InfoEntCde, InfoMemo, InfoEntMvt, InfoDateLiv, InfoCollection;
			string restrict;
			InfoEntCde = _InfoImportation[ChampDImportation.EnteteCde];
			if(InfoEntCde.Actif)
			{
				DescriptionChamp dc2 = (DescriptionChamp)((InfoTable)_IExtracteur.InfoTables["entcde"]).Champs["tag"];
				// Tags are lowercased and cut to the width of entcde.tag; with TagCle they are
				// replaced by their computed EAN-13.
				OneLigne.TagCde = ALaBonneTaille(InfoEntCde.Champ.ToLower(), dc2);
				if(_InfoImportation[OptionImportion.TagCle].TBool == TBool.True)
					OneLigne.TagCde = Ean13.CalculEan(OneLigne.TagCde);
			}
			InfoMemo = _InfoImportation[ChampDImportation.memo];
			if(InfoMemo.Actif)
			{
				OneLigne.memo = InfoMemo.Champ;
			}
			InfoEntMvt = _InfoImportation[ChampDImportation.EnteteMvt];
			if(InfoEntMvt.Actif)
			{
				DescriptionChamp dm2 = (DescriptionChamp)((InfoTable)_IExtracteur.InfoTables["entmvt"]).Champs["tag"];
				OneLigne.TagMvt = ALaBonneTaille(InfoEntMvt.Champ.ToLower(), dm2);
				if(_InfoImportation[OptionImportion.TagCle].TBool == TBool.True)
					OneLigne.TagMvt = Ean13.CalculEan(OneLigne.TagMvt);
			}
			restrict = "";
			// Both queries return the same eight columns in the same order, so
			// readGencode_DatasTraitment reads either one. Model search filters the store's
			// articles through _RModele. Barcode search goes through code and critcode and
			// left-joins the store's article, so no_article can be null. Quotes are doubled before
			// formatting.
			if(_InfoImportation[OptionImportion.RechercheModele].TBool == TBool.True)
			{
				restrict = string.Format("SELECT a.no_critmod, a.no_libtaille, a.no_article, m.no_groupe_taxe, a.pa_hc, a.pva, cm.pm, a.pvaht "+
				                         "FROM article AS a "+
				                         "LEFT JOIN critmod AS cm ON(cm.no_critmod = a.no_critmod) "+
				                         "LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) "+
				                         "LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) "+
				                         "LEFT JOIN niveau1 AS n1 ON(cm.no_niveau1 = n1.no_niveau1) "+
				                         "LEFT JOIN niveau2 AS n2 ON(cm.no_niveau2 = n2.no_niveau2) "+
				                         "LEFT JOIN niveau3 AS n3 ON(cm.no_niveau3 = n3.no_niveau3) "+
				                         "LEFT JOIN niveau4 AS n4 ON(cm.no_niveau4 = n4.no_niveau4) "+
				                         "WHERE a.no_magasin = '{0}' AND {1}"
				                         , OneLigne.No_Magasin.Replace("'", "''"), _RModele.RetourWhere(Source, Cpt, Ligne, ref gencod, false));
			}
			else
			{
				restrict = string.Format("SELECT cc.no_critmod, cc.no_libtaille, a.no_article, m.no_groupe_taxe, a.pa_hc, a.pva, cm.pm, a.pvaht "+
				                         "FROM code AS c "+
				                         "LEFT JOIN critcode AS cc ON(cc.no_code = c.no_code) "+
				                         "LEFT JOIN article AS a ON(a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin = '{0}') "+
				                         "LEFT JOIN critmod AS cm ON(cm.no_critmod = cc.no_critmod) "+
				                         "LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) "+
				                         "WHERE c.code = '{1}' AND {2}"
				                         , OneLigne.No_Magasin.Replace("'", "''"), gencod.Replace("'", "''"), ConditionCode.RetourWhereArticle("c"));
			}
			
			SQLDirectReader sqlReadr = new SQLDirectReader(_IExtracteur.SqlConnection, restrict);
			sqlReadr.DatasTraitment += readGencode_DatasTraitment;
			sqlReadr.Execute(Source);
			
			// Null means the query returned no row. erreurcode is checked later against
			// StopImportGencod. The message shows the text before the first '-', e.g. "123-XL"
			// gives "123".
			if(sqlReadr.ContextReturnData == null)
			{
				erreurcode = true;
				MessageErr(LoadPack.StringFormat("Le code ou le modèle ({0}) n'existe pas dans la base", gencod.Split('-')[0]));
				return;
			}
			// Indexes follow the array built in readGencode_DatasTraitment: 0 model criterion, 3
			// tax group, 6 Pm.
			OneLigne.No_CritMod 		= (string)((object[])sqlReadr.ContextReturnData)[0];
			OneLigne.No_Groupe_Taxe 	= (string)((object[])sqlReadr.ContextReturnData)[3];
			OneLigne.Pm 				= (bool)((object[])sqlReadr.ContextReturnData)[6];
			
			InfoDateLiv = _InfoImportation[ChampDImportation.DateLiv];
			if(InfoDateLiv.Actif)
			{
				try
				{
					// On a bad date, only an error is reported and DateLiv stays
					// DateTime.MinValue, so processing continues with that date.
					OneLigne.DateLiv = DeFormatDate(InfoDateLiv.Champ, OptionImportion.TypeDate);
				}
				catch
				{
					MessageErr(LoadPack.StringFormat("Erreur de format de date ({0})", InfoDateLiv.Champ));
				}
			}
			else
				OneLigne.DateLiv = _DateBon;
			
			InfoCollection = _InfoImportation[ChampDImportation.Collection];
			if(InfoCollection.Actif)
			{
				OneLigne.No_Collection = _CalculNo(Source, ALaBonneTaille(InfoCollection.Champ, dc), _ErrCollection, _RCollection, ref _OpenCollection, ref OneLigne.Collection, "ref_collection", "code_collection", LoadPack.Translate("Le code collection ({0}) n'est pas défini"), ref cleCollection);
			}
			else
				OneLigne.No_Collection = _No_Collection;
			
			// These options override the collection from the file or the default. AutoCollection
			// derives it from the delivery date; AutoModeleCde takes the model criterion's own
			// collection.
			if((TBool)_InfoImportation[OptionImportion.AutoCollection].Donnee == TBool.True)
				OneLigne.No_Collection = MetierCollection.AutoCollection(metier, OneLigne.DateLiv, true).ToString();
			else if((TBool)_InfoImportation[OptionImportion.AutoModeleCde].Donnee == TBool.True)
			{
				OneLigne.No_Collection = metier.SqlGet<string>("SELECT no_collection FROM critmod WHERE no_critmod = {0}", OneLigne.No_CritMod);
			}
			
			// Lines with equal store, collection, model criterion, short-format date and tags
			// share one LigneRec, e.g. "'12-3-456-<date>-ab-cd". The existing group is reused and
			// the new OneLigne is discarded.
			ril = string.Format("'{0}-{1}-{2}-{3:d}-{4}-{5}", OneLigne.No_Magasin, OneLigne.No_Collection, OneLigne.No_CritMod, OneLigne.DateLiv, OneLigne.TagCde, OneLigne.TagMvt);
			if(!_DicLignes.ContainsKey(ril))
				_DicLignes.Add(ril, OneLigne);
			else
				OneLigne = _DicLignes[ril];
			
			// The first occurrence of a barcode in a group creates its size. Later ones only add
			// their quantity and report an error.
			if(!OneLigne.Tailles.ContainsKey(gencod))
			{
				InfoChamp iPCF, iPA_Reel, iPv, iPvHT, iQte;
				structureTaille Taille = new structureTaille();
				Taille.No_Article 		= (string)((object[])sqlReadr.ContextReturnData)[2];
				Taille.No_LibTaille 	= (string)((object[])sqlReadr.ContextReturnData)[1];
				// The PA column fills both catalogue and real price. An active PA_Reel column then
				// overrides the real price only.
				iPCF    	= _InfoImportation[ChampDImportation.PA];
				if(iPCF.Actif)
				{
					Taille.PCF    		= iPCF.ChampNumeric;
					Taille.PCFfile    	= iPCF.ChampNumeric;
					Taille.PA_Reel    	= iPCF.ChampNumeric;
					Taille.PA_Reelfile  = iPCF.ChampNumeric;
				}
				iPA_Reel 	= _InfoImportation[ChampDImportation.PA_Reel];
				if(iPA_Reel.Actif)
				{
					Taille.PA_Reel 		= iPA_Reel.ChampNumeric;
					Taille.PA_Reelfile 	= iPA_Reel.ChampNumeric;
				}
				iPv     	= _InfoImportation[ChampDImportation.PV];
				iPvHT   	= _InfoImportation[ChampDImportation.PVHT];
				if(iPv.Actif)
				{
					Taille.Pv 			= iPv.ChampNumeric;
					Taille.Pvfile 		= iPv.ChampNumeric;
				}
				if(iPvHT.Actif)
				{
					Taille.PvHT 		= iPvHT.ChampNumeric;
					Taille.PvHTfile 	= iPvHT.ChampNumeric;
				}
				// TypeDePrix means prices are in hundredths, e.g. 1250 becomes 12.50. When both PA
				// and PA_Reel are active, the first branch divides the overriding PA_Reel once, so
				// the else branch is only for PA_Reel alone.
				if((TBool)_InfoImportation[OptionImportion.TypeDePrix].Donnee == TBool.True)
				{
					if(iPCF.Actif)
					{
						Taille.PCF = Taille.PCF / 100;
						Taille.PCFfile = Taille.PCFfile / 100;
						Taille.PA_Reel = Taille.PA_Reel / 100;
						Taille.PA_Reelfile = Taille.PA_Reelfile / 100;
					}
					else if(iPA_Reel.Actif)
					{
						Taille.PA_Reel = Taille.PA_Reel / 100;
						Taille.PA_Reelfile = Taille.PA_Reelfile / 100;
					}
					if(iPv.Actif)
					{
						Taille.Pv 		= Taille.Pv / 100;
						Taille.Pvfile 	= Taille.Pvfile / 100;
					}
					if(iPvHT.Actif)
					{
						Taille.PvHT 	= Taille.PvHT / 100;
						Taille.PvHTfile = Taille.PvHTfile / 100;
					}
				}
				
				// Applied even when the columns are inactive, to the value 0.
				Taille.Pv 		= GetPV(Taille.Pv, arrondi);
				Taille.PvHT 	= GetPV(Taille.PvHT, arrondi);
				
				if(_ForcerMonnaies)
				{
					// Normally converts from the store's currency to _MetierMonnaiesParites;
					// Inversermonnaies swaps the direction. Purchase prices are always converted.
					// Sale prices are converted and rounded to TailleDecimal only while
					// ChangementMonnaisPA is false.
					MetierMonnaiesParites source = null, dest = null;
					if((TBool)_InfoImportation[OptionImportion.Inversermonnaies].Donnee == TBool.False)
					{
						source = RetourMonnaiesMagasin(metier, OneLigne.No_Magasin);
						dest = _MetierMonnaiesParites;
					}
					else
					{
						dest = RetourMonnaiesMagasin(metier, OneLigne.No_Magasin);
						source = _MetierMonnaiesParites;
					}
					
					if(iPCF.Actif)
					{
						Taille.PCF = source.ToConvert(Taille.PCF, dest, _UserParams.LocalComportement.TailleDecimal);
						Taille.PA_Reel = source.ToConvert(Taille.PA_Reel, dest, _UserParams.LocalComportement.TailleDecimal);
					}
					else if(iPA_Reel.Actif)
					{
						Taille.PA_Reel = source.ToConvert(Taille.PA_Reel, dest, _UserParams.LocalComportement.TailleDecimal);
					}
					if((TBool)_InfoImportation[OptionImportion.ChangementMonnaisPA].Donnee == TBool.False)
					{
						if(iPv.Actif)
							Taille.Pv 	= arrondi.Round(source.ToConvert(Taille.Pv, dest, _UserParams.LocalComportement.TailleDecimal), _UserParams.LocalComportement.TailleDecimal);
						if(iPvHT.Actif)
							Taille.PvHT = arrondi.Round(source.ToConvert(Taille.PvHT, dest, _UserParams.LocalComportement.TailleDecimal), _UserParams.LocalComportement.TailleDecimal);
					}
				}
					
				iQte = _InfoImportation[ChampDImportation.Qte];
				if(iQte.Actif)
					Taille.Qte = iQte.ChampInt;
				
				// A size with zero or negative quantity is only reported. Its group can stay with
				// no sizes and is skipped in Enregistrement.
				if(Taille.Qte > 0)
					OneLigne.Tailles.Add(gencod, Taille);
				else
					IExtracteur.Message(LoadPack.StringFormat("Il n'a pas de quantité pour le gencod ({0})", gencod));
			}
			else
			{
				// Prices of the first occurrence are kept; only the quantity is summed, and it is
				// summed despite the error message.
				InfoChamp iQte;
				iQte = _InfoImportation[ChampDImportation.Qte];
				if(iQte.Actif)
					OneLigne.Tailles[gencod].Qte += iQte.ChampInt;
				MessageErr(LoadPack.StringFormat("Seconde entrée pour le gencod ({0})", gencod));
			}
		}
		
		/// <summary>
		/// Result handler for the lookup query. It resets ContextReturnData to null so an empty
		/// result stays null. Each row overwrites it, so the last row wins.
		/// </summary>
		void readGencode_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{
			Reader.ContextReturnData = null;
			while(SqlDataResult.DataReader.Read())
			{
				Reader.CancelCheck();
				
				string no_critMod = SqlDataResult.DataReader.GetString(0);
				string no_libTaille = SqlDataResult.DataReader.GetString(1);
				string no_groupetaxe = SqlDataResult.DataReader.GetString(3);
				
				string no_article = "";
				decimal PA = 0, PV = 0, PVHT = 0;
				bool Pm = false;
				// With no article in this store, prices stay 0 and Pm false; only model criterion,
				// size label and tax group come from the row.
				if(!SqlDataResult.DataReader.IsDBNull(2))
				{
					no_article = SqlDataResult.DataReader.GetString(2);
					PA = SqlDataResult.DataReader.GetDecimal(4);
					Pm = SqlDataResult.DataReader.GetBoolean(6);
					if(!SqlDataResult.DataReader.IsDBNull(5))
					                                        PV = SqlDataResult.DataReader.GetDecimal(5);
					if(!SqlDataResult.DataReader.IsDBNull(7))
					                                        PVHT = SqlDataResult.DataReader.GetDecimal(7);
				}
				Reader.ContextReturnData = new object[]{no_critMod, no_libTaille, no_article, no_groupetaxe, PA, PV, Pm, PVHT};
			}
		}
		
		/// <summary>
		/// Must run before Import, which relies on _DicLignes. The supplier number comes from the
		/// param_referencier row and is converted to a number for every header in Enregistrement.
		/// </summary>
		protected override void Init(ProgressTraitment Source)
		{
			Source.Stats.ClearSteps();
			Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des réceptions sur commandes"), LoadPack.Translate("Traitement du fichier"), false));
			Source.Stats.Invalidate();
			IExtracteur.Message(LoadPack.Translate("Traitement des réceptions sur commandes"));
			
			_DicLignes = new Dictionary<string,LigneRec>();
			_No_Fournisseur = IExtracteur.DonneeMoiLeNoDe(Source, string.Format("SELECT no_fournisseur FROM param_referencier WHERE no_param_referencier = '{0}'", _No_Param_Referencier == null ? null : _No_Param_Referencier.Replace("'", "''")));
		}
		
		
		/// <summary>
		/// Any counted error stops the chain through _ToBeContinue and writes nothing. Writing
		/// happens here only in graphical mode.
		/// </summary>
		protected override void Fin(ProgressTraitment Source)
		{
			if(CptError != 0)
			{
				_ToBeContinue = false;
				return;
			}
			if(_IExtracteur.Graphique)
				Enregistrement(Source);
		}
		/// <summary>
		/// Set by Import when a barcode or model is not found.
		/// </summary>
		bool erreurcode = false;
		private string _No_Fournisseur = "";
		
		private string _No_Magasin = "";
		private DateTime _DateBon = DateTime.MinValue;
		/// <summary>
		/// Multiplies the catalogue price into the real price whenever no PA_Reel column is active.
		/// </summary>
		private decimal _Coef_Pa = 1;
		private string _No_Marque = "";
		
		/// <summary>
		/// Writes all groups in one transaction. With StopImportGencod, a single unknown barcode
		/// abandons the file before any transaction starts.
		/// </summary>
		public override void Enregistrement(ProgressTraitment Source)
		{
			
			if(_InfoImportation[OptionImportion.StopImportGencod].TBool == TBool.True && erreurcode)
				throw new Exception(LoadPack.StringFormat("Traitement du fichier abandonné pour gencod non reconnu"));
		
			Dictionary<string, MetierRecCde> dicEnt = new Dictionary<string, MetierRecCde>();
			ContexteMetier metier = IExtracteur.CreateContexteMetier(Source);
			// Runs on commit. Unless NoCloture is set, it closes each reception, then reports
			// every movement header sharing an entmulti with the saved headers. dicEnt is captured
			// here and filled further down.
			metier.Transaction(true).EvCloture +=
				delegate(object sender, ContexteMetier.ContextEventCommitArgs e)
				{
					if(_InfoImportation[OptionImportion.NoCloture].TBool == TBool.False)
						foreach(MetierRecCde recCde in dicEnt.Values)
							recCde.Cloture(metier);
					List<long> datas = new List<long>();
					foreach(var recCde in dicEnt.Values)
						datas.AddRange(recCde.GetNoEntetes());
					metier.SQLReader(string.Format("SELECT DISTINCT e.code_ent, co.libelle FROM entmvt AS e LEFT JOIN collection AS co USING(no_collection) WHERE e.entmulti IN(SELECT entmulti FROM entmvt WHERE no_entmvt IN({0}))", StringSQL.GenerationIN(datas)),
					                delegate(SQLReaderResult data)
					                {
					                	IExtracteur.Message(LoadPack.StringFormat("Création ou modification du bon de réception sur commande N° {0} de la collection {1}",
					                    	ProcedureFormatage.PCode(_UserParams, null, data.DataReader.GetInt64(0)),
					                    	data.DataReader.GetString(1))
					                    );
					                });
				};
			try
			{
				int cptMvts = 0;
				
				InfoChamp iMag, iCol;
				DescriptionChamp insLibelle;
				DescriptionChamp insTag;
				
				insLibelle = (DescriptionChamp)((InfoTable)_IExtracteur.InfoTables["entmvt"]).Champs["libelle"];
				insTag = (DescriptionChamp)((InfoTable)_IExtracteur.InfoTables["entcde"]).Champs["tag"];
				
				InfoChamp iPA_Reel = _InfoImportation[ChampDImportation.PA_Reel];
				InfoChamp iPA = _InfoImportation[ChampDImportation.PA];
				InfoChamp iPV = _InfoImportation[ChampDImportation.PV];
				
				iMag = _InfoImportation[ChampDImportation.Magasin];
				iCol = _InfoImportation[ChampDImportation.Collection];
				List<LigneRec> liste = new List<LigneRec>();
				liste.AddRange(_DicLignes.Values);
				// Orders groups by model criterion, delivery date, collection, order tag, then
				// movement tag, so sizes are added to the receptions in that order.
				liste.Sort(delegate(LigneRec x, LigneRec y)
				          {
				          	int res;
				          	res = x.No_CritMod.CompareTo(y.No_CritMod);
				          	if(res != 0)
				          		return res;
				          	res = x.DateLiv.CompareTo(y.DateLiv);
				          	if(res != 0)
				          		return res;
				          	res = x.No_Collection.CompareTo(y.No_Collection);
				          	if(res != 0)
				          		return res;
				          	res = x.TagCde.CompareTo(y.TagCde);
				          	if(res != 0)
				          		return res;
				          	res = x.TagMvt.CompareTo(y.TagMvt);
				          	return res;
				          });
				Dictionary<long, int> dicMinNum = new Dictionary<long,int>();
				foreach(var ligne in liste)
				{
					// Groups whose sizes were all rejected for quantity.
					if(ligne.Tailles.Count == 0)
						continue;
					// The store number is looked up again from the file's raw code. Failure rolls
					// back and returns, dropping the whole file with a message instead of an
					// exception.
					if(!_AModifier(ligne.No_Magasin) && iMag.Actif)
					{
						ligne.No_Magasin = NoMagasin(Source, ligne.Magasin.Replace("'", "''"));
						if(!_AModifier(ligne.No_Magasin))
						{
							MessageErr(LoadPack.StringFormat("Le code magasin ({0}) n'est pas défini, le fichier est ignoré", ligne.Magasin.ToUpper()));
							metier.RollBack();
							return;
						}
					}
					if(!_AModifier(ligne.No_Collection) && iCol.Actif)
					{
						ligne.No_Collection = IExtracteur.DonneeMoiLeNoDe(Source, string.Format(_RCollection, ligne.Collection.Replace("'", "''"), _No_Param_Referencier));
						if(!_AModifier(ligne.No_Collection))
						{
							MessageErr(LoadPack.StringFormat("Le code collection ({0}) n'est pas défini, le fichier est ignoré", ligne.Collection.ToUpper()));
							metier.RollBack();
							return;
						}
					}
					string ril = "";
					// The header key omits the model criterion, so different models with the same
					// store, collection, date and tags share one MetierRecCde.
					ril = string.Format("{0}-{1}-{2:d}-{3}-{4}", ligne.No_Magasin, ligne.No_Collection, ligne.DateLiv, ligne.TagCde, ligne.TagMvt);
					MetierRecCde metRec = null;
					if(!dicEnt.ContainsKey(ril))
					{
						metRec = new MetierRecCde();
						metRec.AddEntCde(metier, ligne.TagCde);
						metRec.SetFourniseurDefaut(Convert.ToInt64(_No_Fournisseur));
						metRec.SetMagasinReception(Convert.ToInt64(ligne.No_Magasin));
						// A coefficient of 1 keeps an explicit real price unchanged; otherwise
						// _Coef_Pa is applied.
						if(!iPA_Reel.Actif)
							metRec.SetAllCoefPa(_Coef_Pa);
						else
							metRec.SetAllCoefPa(1);
						metRec.SetAllDateEnt(ligne.DateLiv);
						metRec.SetAllFlagType(TypeMvt.Reception_attendu);
						metRec.SetAllMemo(ligne.memo);
						metRec.SetAllNoCollection(Convert.ToInt64(ligne.No_Collection));
						metRec.SetAllFrais(_Frais);
						metRec.SetAllLibelle(ALaBonneTaille(LoadPack.StringFormat("Importation du fichier {0}", new System.IO.FileInfo(_FileName).Name), insLibelle));
						metRec.SetAllTag(ligne.TagMvt);
						if(_ForcerMonnaies)
						{
							metRec.SetDoubleMonnaie(_MetierMonnaiesParites);
						}
						
						dicEnt.Add(ril, metRec);
					}
					else
					{
						metRec = dicEnt[ril];
					}
					// Counts groups, not sizes; used as the step total of the progress display.
					cptMvts++;
					
					foreach(structureTaille taille in ligne.Tailles.Values)
					{
						decimal? PCF = null;
						decimal? PA_Reel = null;
						decimal? Pv = null;
						decimal? PvHT = null;
						
						// Only positive prices are passed; zero means null. Without a PA_Reel
						// column, the real price is derived, e.g. PCF 10 with coefficient 1.2
						// gives 12.
						if(taille.PCF > 0)
							PCF = taille.PCF;
						if(iPA_Reel.Actif)
						{
							if(taille.PA_Reel > 0)
								PA_Reel = taille.PA_Reel;
						}
						else
							if(taille.PCF > 0)
								PA_Reel = taille.PCF * _Coef_Pa;
						if(taille.Pv > 0)
							Pv = taille.Pv;
						if(taille.PvHT > 0)
							PvHT = taille.PvHT;
						
						metRec.Add(Convert.ToInt64(ligne.No_CritMod), Convert.ToInt64(taille.No_LibTaille), taille.Qte, null, PCF, PA_Reel, Pv, PvHT);
						if(_ForcerMonnaies)
						{
							// Uses the unconverted "file" values with the same real-price rule, so
							// the reception also keeps the amounts in the forced currency.
							metRec.AddPaMonnaies(Convert.ToInt64(ligne.No_CritMod), Convert.ToInt64(taille.No_LibTaille), _MetierMonnaiesParites.GetPariteNoMonnaies(), Convert.ToInt64(ligne.No_Magasin), taille.PCFfile, (iPA_Reel.Actif ? taille.PA_Reelfile : taille.PCFfile * _Coef_Pa), taille.Pvfile, taille.PvHTfile);
						}
					}
				}
				
				// All receptions save with the same dicMinNum dictionary.
				foreach(var recCde in dicEnt.Values)
					recCde.Sauvegarde(metier, dicMinNum);
				
				Source.Stats.ClearSteps();
				Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des réceptions"), LoadPack.Translate("Ecriture dans la base"), true));
				Source.Stats.ChangeToStep(0, cptMvts);
				Source.Stats.Invalidate();
				// The commit fires the EvCloture handler registered above.
				metier.SendToReplicateur(AddControlFile(), Constantes.RepPriorities.Entity, Constantes.JobTypes.Auto, null, false);
				metier.Commit();
			}
			catch(Exception e)
			{
				// Any failure undoes the transaction and is rethrown as "RollBack" with the
				// original exception inside.
				metier.RollBack();
				throw new Exception("RollBack", e);
			}
		}
	}
}
