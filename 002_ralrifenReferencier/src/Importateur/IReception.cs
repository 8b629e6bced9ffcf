/*
 * Imports a delivery, return, adjustment or stock-fix file into stock-movement vouchers. Import
 * handles one input line at a time. It resolves the store, tag, memo and dates, finds the matching
 * article by barcode or by model through SQL, and adds the size's quantity and prices to a group
 * in _DicLignes. Init must run first, because it creates _DicLignes and reads the supplier. Fin
 * then calls Enregistrement only when no error was counted. Enregistrement sorts the groups,
 * builds one MetierEntrer per store/collection/date/tag, adds lines and details, and commits or
 * rolls back; Transaction attaches listBon so vouchers are closed and reported when the
 * transaction closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using mellaNia.Common;
using mellaNia.Utilitaire;
using ralrifen_GestionStock.Metier.BaseSetup;
using ralrifen_GestionStock.Metier.Mouvement;
using RepGestionBase;
using RepGestionSQL;
using RepCommon;
using RepCommon.Constantes;
using LoadResources;
using TemplateObjet;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;

namespace mellaNia.Importateur
{
	/// <summary>
	/// Shares two pieces of state across phases: _DicLignes is filled by Import and read by
	/// Enregistrement, and erreurcode is set by Import when a lookup fails and checked by
	/// Enregistrement.
	/// </summary>
	public class IReception : Extracteur
	{
		/// <summary>
		/// One group of sizes for a single critmod in a given store, collection, delivery date and
		/// tag. Tailles is keyed by gencod, or by "taille" plus the size number for zero rows added
		/// during a stock fix.
		/// </summary>
		private class LigneRec
		{
			public bool Pm;
			/// <summary>
			/// Set only for the SF voucher type. When present it replaces DateLiv and makes
			/// Enregistrement rebuild the stock as of this date.
			/// </summary>
			public DateTime? DateStockFix;
			public DateTime DateLiv = DateTime.MinValue;
			public string No_CritMod = string.Empty;
			public string No_Magasin = string.Empty;
			public string No_Collection = string.Empty;
			public string No_Groupe_Taxe = string.Empty;
			public Dictionary<string, structureTaille> Tailles = new Dictionary<string, structureTaille>();
			public string Magasin = string.Empty;
			public string Collection = string.Empty;
			public string TagMvt = string.Empty;
			public string memo = string.Empty;
		}

		/// <summary>
		/// Quantity and prices for one size. The *file fields keep the file's values after the /100
		/// scaling but before GetPV rounding and currency conversion; they feed AddPaMonnaies and
		/// SetPV2.
		/// </summary>
		private class structureTaille
		{
			public decimal PCF;
			public decimal PA_Reel;
			public decimal Pv;
			public decimal PvHT;
			public int Qte;
			public decimal PCFfile;
			public decimal Pvfile;
			public decimal PvHTfile;
			public decimal PA_Reelfile;
			public string No_Article = string.Empty;
			public string No_LibTaille = string.Empty;
			public string Gencod = string.Empty;
		}

		/// <summary>
		/// Key is the fichierRef string built in Import. It is null until Init runs.
		/// </summary>
		private Dictionary<string, LigneRec> _DicLignes;
		/// <summary>
		/// Read in Init from param_referencier and passed through Convert.ToInt64 when headers are
		/// created.
		/// </summary>
		private string _No_Fournisseur = "";
		private string _No_Magasin = "";
		private DateTime _DateBon = DateTime.MinValue;	
		/// <summary>
		/// Multiplier from supplier price (PCF) to cost (PA). It is used only when no PA_Reel
		/// column is active; otherwise headers get a coefficient of 1.
		/// </summary>
		private decimal _Coef_Pa = 1;
		private string _No_Marque = "";
		private decimal _Frais;
		private RModele _RModele;
		/// <summary>
		/// When StopImportGencod is on, this flag makes Enregistrement throw before any database
		/// write.
		/// </summary>
		private bool erreurcode;

		/// <summary>
		/// Stores the header defaults used when the file has no matching column. RModele receives
		/// this instance and the brand, and builds the WHERE clause when RechercheModele is on.
		/// </summary>
		public IReception(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Collection, string No_Marque, string No_Magasin, DateTime DateBon, decimal Coef_Pa, decimal Frais, bool ForcerMonnaies, string No_Monnaies)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, No_Collection, ForcerMonnaies, No_Monnaies)
		{
			this._No_Magasin = No_Magasin;
			this._DateBon = DateBon;
			this._Coef_Pa = Coef_Pa;
			this._Frais = Frais;
			this._No_Marque = No_Marque;
			this._RModele = new RModele(this, No_Marque);
		}

		public override TImp TypeImport => TImp.Reception;

		/// <summary>
		/// Returns early, leaving no size recorded, when the store can't be resolved, the article
		/// lookup finds nothing, or the quantity rule for the voucher type rejects the size. A
		/// second line with the same gencod in the same group only changes the quantity and is
		/// reported as an error.
		/// </summary>
		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			ContexteMetier contextemetier = this.IExtracteur.CreateContexteMetier(Source);
			var arrondi = GetArrondi();
			LigneRec lignerec = new LigneRec();
			string fichierRef = string.Empty;
			string cleCollection = null;
			// gencod is both the code searched and the Tailles key. RModele.RetourWhere receives
			// it by ref and may replace it.
			string gencod = Gencod(Ligne, true);
            
            var infoTableMagasin = _IExtracteur.InfoTables.ReturnObject("ref_magasin");
            var infoTableCollection = _IExtracteur.InfoTables.ReturnObject("ref_collection");
            var infoCodeMagasin    = infoTableMagasin.Champs.ReturnObject("code_magasin");
            var infoCodeCollection = infoTableCollection.Champs.ReturnObject("code_collection");

            InfoChamp infoMagasin = this._InfoImportation[ChampDImportation.Magasin];
			if (infoMagasin.Actif)
			{
				if (this._InfoImportation[OptionImportion.MagasinPolaris].TBool == TBool.False)
				{
					// An empty number means the store code is unknown. Pending _Instructions are
					// passed to SendToReplicateur and cleared before the line is abandoned.
					lignerec.No_Magasin = this._CalculNo(Source, ALaBonneTaille(infoMagasin.Champ, infoCodeMagasin), this._ErrMagasin, this._RMagasin, ref this._OpenMagasin, ref lignerec.Magasin, "ref_magasin", "code_magasin", LoadPack.Translate("Le code magasin ({0}) n'est pas défini"), ref fichierRef, null);
					if (lignerec.No_Magasin == "")
					{
						this._IExtracteur.SendToReplicateur(Source, this._Instructions);
						this._Instructions.Clear();
						return;
					}
				}
				else
				{
					// In this branch an empty result abandons the line without touching
					// _Instructions.
					lignerec.No_Magasin = this.NoMagasin(Source, ALaBonneTaille(infoMagasin.Champ, infoCodeMagasin));
					if (lignerec.No_Magasin == "")
					{
						return;
					}
				}
			}
			else
			{
				// Without a store column, every line uses the store given to the constructor.
				lignerec.No_Magasin = this._No_Magasin;
			}
			InfoChamp infoEnt = this._InfoImportation[ChampDImportation.EnteteMvt];
			if (infoEnt.Actif)
			{
                var infoTagMvt = this._IExtracteur.InfoTables.ReturnObject("entmvt").Champs.ReturnObject("tag");
				// The tag is lower-cased and cut to the size of entmvt.tag. It is part of both
				// grouping keys, so lines with different tags end up on different vouchers.
				lignerec.TagMvt = ALaBonneTaille(infoEnt.Champ.ToLower(), infoTagMvt);
				if (this._InfoImportation[OptionImportion.TagCle].TBool == TBool.True)
				{
					// With TagCle the tag is replaced by the result of Ean13.CalculEan applied to
					// it.
					lignerec.TagMvt = Ean13.CalculEan(lignerec.TagMvt);
				}
			}
			InfoChamp infoMemoMvt = this._InfoImportation[ChampDImportation.memo];
			if (infoMemoMvt.Actif)
			{
				lignerec.memo = infoMemoMvt.Champ;
			}
			// Stock-fix date order: the DateStockFix column, else the option, where "ce matin"
			// means today, "hier" means yesterday and any other text is parsed with the configured
			// date type.
			if ((TBonMvt)this._InfoImportation[OptionImportion.MvtRpBon].Donnee == TBonMvt.SF)
			{
				InfoChamp infoDateStockFix = this._InfoImportation[ChampDImportation.DateStockFix];
				if (infoDateStockFix.Actif)
				{
					lignerec.DateStockFix = new DateTime?(DeFormatDate(infoDateStockFix.Champ, OptionImportion.TypeDate));
				}
				else if (this._InfoImportation[OptionImportion.DateStockFix].String != null && this._InfoImportation[OptionImportion.DateStockFix].String != "")
				{
					if (this._InfoImportation[OptionImportion.DateStockFix].String == "ce matin")
					{
						lignerec.DateStockFix = new DateTime?(DateTime.Today);
					}
					else if (this._InfoImportation[OptionImportion.DateStockFix].String == "hier")
					{
						lignerec.DateStockFix = new DateTime?(DateTime.Today.AddDays(-1.0));
					}
					else
					{
						lignerec.DateStockFix = new DateTime?(DeFormatDate(this._InfoImportation[OptionImportion.DateStockFix].String, OptionImportion.TypeDate));
					}
				}
			}
			string sqlorigine = "";
			// Both queries return the same eight columns in the order readGencode_DatasTraitment
			// expects. The model search filters article by store plus the RModele clause; the
			// barcode search starts from code and joins the store's article through critcode.
			// Quotes in gencod are doubled.
			if (this._InfoImportation[OptionImportion.RechercheModele].TBool == TBool.True)
			{
				sqlorigine = $"SELECT a.no_critmod, a.no_libtaille, a.no_article, m.no_groupe_taxe, a.pa_hc, a.pva, cm.pm, a.pvaht FROM article AS a LEFT JOIN critmod AS cm ON(cm.no_critmod = a.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) LEFT JOIN niveau1 AS n1 ON(cm.no_niveau1 = n1.no_niveau1) LEFT JOIN niveau2 AS n2 ON(cm.no_niveau2 = n2.no_niveau2) LEFT JOIN niveau3 AS n3 ON(cm.no_niveau3 = n3.no_niveau3) LEFT JOIN niveau4 AS n4 ON(cm.no_niveau4 = n4.no_niveau4) WHERE a.no_magasin = '{lignerec.No_Magasin}' AND {this._RModele.RetourWhere(Source, Cpt, Ligne, ref gencod, false)}";
			}
			else
			{
				sqlorigine = $"SELECT cc.no_critmod, cc.no_libtaille, a.no_article, m.no_groupe_taxe, a.pa_hc, a.pva, cm.pm, a.pvaht FROM code AS c LEFT JOIN critcode AS cc ON(cc.no_code = c.no_code) LEFT JOIN article AS a ON(a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin = '{lignerec.No_Magasin}') LEFT JOIN critmod AS cm ON(cm.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) WHERE c.code = '{gencod.Replace("'", "''")}' AND {ConditionCode.RetourWhereArticle("c")}";
			}
			SQLDirectReader reader = new SQLDirectReader(this._IExtracteur.SqlConnection, sqlorigine);
			// The handler leaves ContextReturnData null when no row comes back, which is the
			// not-found test below.
			reader.DatasTraitment += this.readGencode_DatasTraitment;
			reader.Execute(Source);
			if (reader.ContextReturnData == null)
			{
				this.erreurcode = true;
				// The message shows only the part of gencod before its first '-'.
				this.MessageErr(LoadPack.StringFormat("Le code ou le modèle ({0}) n'existe pas dans la base", gencod.Split('-')[0]));
				return;
			}
			// Indexes used here: 0 critmod, 1 size, 2 article, 3 tax group, 6 pm. The price
			// columns (4, 5, 7) are read but not used on this path.
			object[] resultat = (object[])reader.ContextReturnData;
			lignerec.No_CritMod = (string)resultat[0];
			lignerec.No_Groupe_Taxe = (string)resultat[3];
			lignerec.Pm = (bool)resultat[6];
			// DateLiv order: the stock-fix date, else the DateLiv column, else _DateBon. If the
			// column fails to parse, the error is reported and DateLiv stays DateTime.MinValue
			// while the line goes on.
			if (lignerec.DateStockFix.HasValue)
			{
				lignerec.DateLiv = lignerec.DateStockFix.Value;
			}
			else
			{
				InfoChamp infoDateliv = this._InfoImportation[ChampDImportation.DateLiv];
				if (infoDateliv.Actif)
				{
					try
					{
						lignerec.DateLiv = this.DeFormatDate(infoDateliv.Champ, OptionImportion.TypeDate);
					}
					catch
					{
						this.MessageErr(LoadPack.StringFormat("Erreur de format de date ({0})", infoDateliv.Champ));
					}
				}
				else
				{
					lignerec.DateLiv = this._DateBon;
				}
			}
			InfoChamp infoCollection = this._InfoImportation[ChampDImportation.Collection];
			if (infoCollection.Actif)
			{
				lignerec.No_Collection = this._CalculNo(Source, ALaBonneTaille(infoCollection.Champ, infoCodeCollection), this._ErrCollection, this._RCollection, ref this._OpenCollection, ref lignerec.Collection, "ref_collection", "code_collection", LoadPack.Translate("Le code collection ({0}) n'est pas défini"), ref cleCollection, null);
			}
			else
			{
				lignerec.No_Collection = this._No_Collection;
			}
			// AutoCollection overrides any collection from the column with one derived from
			// DateLiv. Otherwise AutoModeleCde takes the collection stored on the critmod.
			if ((TBool)this._InfoImportation[OptionImportion.AutoCollection].Donnee == TBool.True)
			{
				lignerec.No_Collection = MetierCollection.AutoCollection(contextemetier, lignerec.DateLiv, true).ToString();
			}
			else if ((TBool)this._InfoImportation[OptionImportion.AutoModeleCde].Donnee == TBool.True)
			{
				lignerec.No_Collection = contextemetier.SqlGet<string>("SELECT no_collection FROM critmod WHERE no_critmod = {0}", lignerec.No_CritMod);
			}
			// Grouping key, including its leading apostrophe. For example, store 3, collection 12
			// and critmod 845 with an empty tag give "'3-12-845-<short date>-". Each key becomes
			// one MetierEntrer line later.
			fichierRef = $"'{lignerec.No_Magasin}-{lignerec.No_Collection}-{lignerec.No_CritMod}-{lignerec.DateLiv:d}-{lignerec.TagMvt}";
			// For an existing key, the first line's LigneRec is reused. Memo, Pm and stock-fix
			// date from later lines are dropped; only sizes are added.
			if (!this._DicLignes.ContainsKey(fichierRef))
			{
				this._DicLignes.Add(fichierRef, lignerec);
			}
			else
			{
				lignerec = this._DicLignes[fichierRef];
			}
			// A gencod already in the group skips to the quantity accumulation at the end of the
			// method.
			if (!lignerec.Tailles.ContainsKey(gencod))
			{
				structureTaille structuretaille = new structureTaille();
				structuretaille.No_Article = (string)resultat[2];
				structuretaille.No_LibTaille = (string)resultat[1];
				// The PA column sets both PCF and PA_Reel. An active PA_Reel column then overrides
				// only PA_Reel.
				InfoChamp infoPA = this._InfoImportation[ChampDImportation.PA];
				if (infoPA.Actif)
				{
					structuretaille.PCF = infoPA.ChampNumeric;
					structuretaille.PCFfile = infoPA.ChampNumeric;
					structuretaille.PA_Reel = infoPA.ChampNumeric;
					structuretaille.PA_Reelfile = infoPA.ChampNumeric;
				}
				InfoChamp infoPA_Reel = this._InfoImportation[ChampDImportation.PA_Reel];
				if (infoPA_Reel.Actif)
				{
					structuretaille.PA_Reel = infoPA_Reel.ChampNumeric;
					structuretaille.PA_Reelfile = infoPA_Reel.ChampNumeric;
				}
				InfoChamp infoPV = this._InfoImportation[ChampDImportation.PV];
				InfoChamp infoPVHT = this._InfoImportation[ChampDImportation.PVHT];
				if (infoPV.Actif)
				{
					structuretaille.Pv = infoPV.ChampNumeric;
					structuretaille.Pvfile = infoPV.ChampNumeric;
				}
				if (infoPVHT.Actif)
				{
					structuretaille.PvHT = infoPVHT.ChampNumeric;
					structuretaille.PvHTfile = infoPVHT.ChampNumeric;
				}
				// TypeDePrix means prices are given in hundredths: 1250 becomes 12.50. The *file
				// copies are scaled the same way.
				if ((TBool)this._InfoImportation[OptionImportion.TypeDePrix].Donnee == TBool.True)
				{
					if (infoPA.Actif)
					{
						structuretaille.PCF = structuretaille.PCF / 100m;
						structuretaille.PCFfile = structuretaille.PCFfile / 100m;
						structuretaille.PA_Reel = structuretaille.PA_Reel / 100m;
						structuretaille.PA_Reelfile = structuretaille.PA_Reelfile / 100m;
					}
					else if (infoPA_Reel.Actif)
					{
						structuretaille.PA_Reel = structuretaille.PA_Reel / 100m;
						structuretaille.PA_Reelfile = structuretaille.PA_Reelfile / 100m;
					}
					if (infoPV.Actif)
					{
						structuretaille.Pv = structuretaille.Pv / 100m;
						structuretaille.Pvfile = structuretaille.Pvfile / 100m;
					}
					if (infoPVHT.Actif)
					{
						structuretaille.PvHT = structuretaille.PvHT / 100m;
						structuretaille.PvHTfile = structuretaille.PvHTfile / 100m;
					}
				}
				// Rounding applies to the working PV values only; Pvfile and PvHTfile keep the
				// file figures.
				structuretaille.Pv = this.GetPV(structuretaille.Pv, arrondi);
				structuretaille.PvHT = this.GetPV(structuretaille.PvHT, arrondi);
				// Converts from the store's currency to the forced currency, or the reverse with
				// Inversermonnaies. Purchase prices are always converted. Sale prices are
				// converted and rounded only when ChangementMonnaisPA is off.
				if (this._ForcerMonnaies)
				{
					MetierMonnaiesParites monnaieSource = null;
					MetierMonnaiesParites monnaieCible = null;
					if ((TBool)this._InfoImportation[OptionImportion.Inversermonnaies].Donnee == TBool.False)
					{
						monnaieSource = this.RetourMonnaiesMagasin(contextemetier, lignerec.No_Magasin);
						monnaieCible = this._MetierMonnaiesParites;
					}
					else
					{
						monnaieCible = this.RetourMonnaiesMagasin(contextemetier, lignerec.No_Magasin);
						monnaieSource = this._MetierMonnaiesParites;
					}
					if (infoPA.Actif)
					{
						structuretaille.PCF = monnaieSource.ToConvert(structuretaille.PCF, monnaieCible, this._UserParams.LocalComportement.TailleDecimal);
						structuretaille.PA_Reel = monnaieSource.ToConvert(structuretaille.PA_Reel, monnaieCible, this._UserParams.LocalComportement.TailleDecimal);
					}
					else if (infoPA_Reel.Actif)
					{
						structuretaille.PA_Reel = monnaieSource.ToConvert(structuretaille.PA_Reel, monnaieCible, this._UserParams.LocalComportement.TailleDecimal);
					}
					if ((TBool)this._InfoImportation[OptionImportion.ChangementMonnaisPA].Donnee == TBool.False)
					{
						if (infoPV.Actif)
						{
							structuretaille.Pv = arrondi.Round(monnaieSource.ToConvert(structuretaille.Pv, monnaieCible, this._UserParams.LocalComportement.TailleDecimal), this._UserParams.LocalComportement.TailleDecimal);
						}
						if (infoPVHT.Actif)
						{
							structuretaille.PvHT = arrondi.Round(monnaieSource.ToConvert(structuretaille.PvHT, monnaieCible, this._UserParams.LocalComportement.TailleDecimal), this._UserParams.LocalComportement.TailleDecimal);
						}
					}
				}
				InfoChamp infoQte = this._InfoImportation[ChampDImportation.Qte];
				if (infoQte.Actif)
				{
					structuretaille.Qte = infoQte.ChampInt;
				}
				// Keeps or rejects the new size by voucher type. RP and LD need a positive
				// quantity. AE, RF and RFD need a non-zero one. SF keeps any quantity, including
				// 0. Any other type drops the size. A group can therefore stay in _DicLignes with
				// no sizes; Enregistrement skips it.
				switch ((TBonMvt)this._InfoImportation[OptionImportion.MvtRpBon].Donnee)
				{
				default:
					return;
				case TBonMvt.RP:
				case TBonMvt.LD:
					if (structuretaille.Qte > 0)
					{
						lignerec.Tailles.Add(gencod, structuretaille);
					}
					else
					{
						this.IExtracteur.Message(LoadPack.StringFormat("Il n'a pas de quantité pour le gencod ({0})", gencod));
					}
					return;
				case TBonMvt.AE:
					if (structuretaille.Qte != 0)
					{
						lignerec.Tailles.Add(gencod, structuretaille);
					}
					else
					{
						this.IExtracteur.Message(LoadPack.StringFormat("Il n'a pas de quantité pour le gencod ({0})", gencod));
					}
					return;
				case TBonMvt.SF:
					lignerec.Tailles.Add(gencod, structuretaille);
					return;
				case TBonMvt.RF:
				case TBonMvt.RFD:
					if (structuretaille.Qte != 0)
					{
						lignerec.Tailles.Add(gencod, structuretaille);
						// The dictionary holds the same object, so negating after Add still takes
						// effect: 5 or -5 are both stored as -5.
						structuretaille.Qte = -Math.Abs(structuretaille.Qte);
					}
					else
					{
						this.IExtracteur.Message(LoadPack.StringFormat("Il n'a pas de quantité pour le gencod ({0})", gencod));
					}
					return;
				}
			}
			// Only reached for a repeated gencod, since every switch branch returns. For RF/RFD
			// the quantity is subtracted so it stays negative: 3 then 2 gives -5. For other types
			// it is added.
			InfoChamp infoQte2 = this._InfoImportation[ChampDImportation.Qte];
			if (infoQte2.Actif)
			{
				TBonMvt typeBon = (TBonMvt)this._InfoImportation[OptionImportion.MvtRpBon].Donnee;
				if (typeBon == TBonMvt.RF || typeBon == TBonMvt.RFD)
				{
					lignerec.Tailles[gencod].Qte -= infoQte2.ChampInt;
				}
				else
				{
					lignerec.Tailles[gencod].Qte += infoQte2.ChampInt;
				}
			}
			this.MessageErr(LoadPack.StringFormat("Seconde entrée pour le gencod ({0})", gencod));
		}

		/// <summary>
		/// Reads every row, and the last row wins. An article that doesn't exist in the store (null
		/// column 2) yields an empty article number and zero prices. Enregistrement then creates
		/// the detail from the size number.
		/// </summary>
		private void readGencode_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{
			// Reset first, so a query with no rows leaves null, which Import treats as not found.
			Reader.ContextReturnData = null;
			while (SqlDataResult.DataReader.Read())
			{
				string noCritMod = SqlDataResult.DataReader.GetString(0);
				string noLibTaille = SqlDataResult.DataReader.GetString(1);
				string noGroupeTaxe = SqlDataResult.DataReader.GetString(3);                
                decimal PA = default(decimal);
                decimal PV = default(decimal);
                decimal PVHT = default(decimal);
                bool PM = false;
				string noArticle = "";
				if (!SqlDataResult.DataReader.IsDBNull(2))
				{
					// CancelCheck is called once for each row that has an article.
					Reader.CancelCheck();
					noArticle = SqlDataResult.DataReader.GetString(2);
					PA = SqlDataResult.DataReader.GetDecimal(4);
					PM = SqlDataResult.DataReader.GetBoolean(6);
					if (!SqlDataResult.DataReader.IsDBNull(5))
					{
						PV = SqlDataResult.DataReader.GetDecimal(5);
					}
					if (!SqlDataResult.DataReader.IsDBNull(7))
					{
						PVHT = SqlDataResult.DataReader.GetDecimal(7);
					}
				}
				Reader.ContextReturnData = new object[8]
				{
					noCritMod,
					noLibTaille,
					noArticle,
					noGroupeTaxe,
					PA,
					PV,
					PM,
					PVHT
				};
			}
		}

		/// <summary>
		/// Must run before Import: it creates the group dictionary and loads the supplier number
		/// for this referencing parameter.
		/// </summary>
		protected override void Init(ProgressTraitment Source)
		{
			Source.Stats.ClearSteps();
			Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des réceptions"), LoadPack.Translate("Traitement du fichier")));
			Source.Stats.Invalidate();
			this.IExtracteur.Message(LoadPack.Translate("Traitement des réceptions"));
			this._DicLignes = new Dictionary<string, LigneRec>();
			this._No_Fournisseur = this.IExtracteur.DonneeMoiLeNoDe(Source, $"SELECT no_fournisseur FROM param_referencier WHERE no_param_referencier = '{this._No_Param_Referencier}'");
		}

		/// <summary>
		/// Any counted error stops the run, with nothing written. With no errors, writing happens
		/// only when Graphique is true.
		/// </summary>
		protected override void Fin(ProgressTraitment Source)
		{
			if (this.CptError != 0)
			{
				this._ToBeContinue = false;
			}
			else if (this._IExtracteur.Graphique)
			{
				this.Enregistrement(Source);
			}
		}

		/// <summary>
		/// Unless TransactionOff is set, opens a transaction and hooks listBon to its EvCloture
		/// event so vouchers are closed and listed then. The returned value is not used by the
		/// callers.
		/// </summary>
		private ContexteMetier.ContexteTransaction Transaction(ContexteMetier contextemetier, Dictionary<string, MetierEntrer> dicEnt)
		{
			if ((TBool)this._InfoImportation[OptionImportion.TransactionOff].Donnee == TBool.False)
			{
				var transaction = contextemetier.Transaction(true);
				transaction.EvCloture += (EventHandler<ContexteMetier.ContextEventCommitArgs>) delegate
				{
					this.listBon(contextemetier, dicEnt);
				};
				return transaction;
			}
			return null;
		}

		/// <summary>
		/// Closes each voucher unless NoCloture is set. It then lists the distinct voucher codes
		/// and collection labels of every entmvt sharing an entmulti with the created headers.
		/// Finally it empties dicEnt, so a header already handled here is not reused by later
		/// lines.
		/// </summary>
		private void listBon(ContexteMetier contextemetier, Dictionary<string, MetierEntrer> dicEnt)
		{
			
				if (this._InfoImportation[OptionImportion.NoCloture].TBool == TBool.False)
				{
					foreach (MetierEntrer entrer in dicEnt.Values)
					{
						entrer.Cloture(contextemetier, false);
					}
				}
                List<long> listnoents = new List<long>();
				foreach (MetierEntrer entrer in dicEnt.Values)
				{
                    listnoents.AddRange(entrer.GetNoEntetes());
				}
                contextemetier.SQLReader(String.Format("SELECT DISTINCT e.code_ent, co.libelle FROM entmvt AS e LEFT JOIN collection AS co USING(no_collection) WHERE e.entmulti IN(SELECT entmulti FROM entmvt WHERE no_entmvt IN({0}))",StringSQL.GenerationIN(listnoents)),data=>{
						this.IExtracteur.Message(LoadPack.StringFormat("Création ou modification du bon de réception N° {0} de la collection {1}", ProcedureFormatage.PCode(_UserParams, null, data.DataReader.GetInt64(0)) , data.DataReader.GetString(1)));
                });
				dicEnt.Clear();
			
		}

		public override void Enregistrement(ProgressTraitment Source)
		{
			// Aborts before any database work when an unknown code was met and StopImportGencod is
			// on.
			if (this._InfoImportation[OptionImportion.StopImportGencod].TBool == TBool.True && this.erreurcode)
			{
				throw new Exception(LoadPack.StringFormat("Traitement du fichier abandonné pour gencod non reconnu"));
			}
			Dictionary<string, MetierEntrer> dicEnt = new Dictionary<string, MetierEntrer>();
			Dictionary<string, int> dicparts = new Dictionary<string, int>();
			int cptaut = 0;
			ContexteMetier contextemetier = this.IExtracteur.CreateContexteMetier(Source);
			// The transaction must be open before the first header is created so that a later
			// RollBack covers all writes.
			Transaction(contextemetier, dicEnt);
			try
			{
				int cptprog = 0;
				InfoChamp infoMagasin = this._InfoImportation[ChampDImportation.Magasin];
				InfoChamp infoCollection = this._InfoImportation[ChampDImportation.Collection];
				Dictionary<MetierEntrer, List<MetierEntrer.Ligne>> dicLignes = new Dictionary<MetierEntrer, List<MetierEntrer.Ligne>>();
				var libelle = this._IExtracteur.InfoTables.ReturnObject("entmvt").Champs.ReturnObject("libelle");
                InfoChamp infoPA_Reel = this._InfoImportation[ChampDImportation.PA_Reel];
				List<LigneRec> lignes = new List<LigneRec>();
				lignes.AddRange(this._DicLignes.Values);
				// Orders groups by store, collection, date, tag and then critmod. Groups that
				// share a voucher key are therefore processed one after another, with their
				// critmods in order.
				lignes.Sort(delegate(LigneRec x, LigneRec y)
				{
					int cmp = x.No_Magasin.CompareTo(y.No_Magasin);
					if (cmp != 0)
					{
						return cmp;
					}
					cmp = x.No_Collection.CompareTo(y.No_Collection);
					if (cmp != 0)
					{
						return cmp;
					}
					cmp = x.DateLiv.CompareTo(y.DateLiv);
					if (cmp != 0)
					{
						return cmp;
					}
					cmp = x.TagMvt.CompareTo(y.TagMvt);
					if (cmp != 0)
					{
						return cmp;
					}
                    return x.No_CritMod.CompareTo(y.No_CritMod);
                });
				foreach (LigneRec lignerec in lignes)
				{
                    Dictionary<string, int> dicStockATaille;
					// Groups whose sizes were all rejected by Import's quantity rules produce
					// nothing.
					if (lignerec.Tailles.Count == 0)
					{
						continue;
					}
					// When the store number fails _AModifier and the store column is active, it is
					// looked up again from the raw code. If it is still invalid, the whole import
					// is rolled back and the method returns without throwing.
					if (!this._AModifier(lignerec.No_Magasin) && infoMagasin.Actif)
					{
						lignerec.No_Magasin = this.NoMagasin(Source, lignerec.Magasin.Replace("'", "''"));
						if (!this._AModifier(lignerec.No_Magasin))
						{
							this.MessageErr(LoadPack.StringFormat("Le code magasin ({0}) n'est pas défini, le fichier est ignoré", lignerec.Magasin.ToUpper()));
							contextemetier.RollBack();
							return;
						}
					}
					// Same second lookup for the collection, using the _RCollection query text
					// with the code and the referencing parameter.
					if (!this._AModifier(lignerec.No_Collection) && infoCollection.Actif)
					{
						lignerec.No_Collection = this.IExtracteur.DonneeMoiLeNoDe(Source, string.Format(this._RCollection, lignerec.Collection.Replace("'", "''"), this._No_Param_Referencier));
						if (!this._AModifier(lignerec.No_Collection))
						{
							this.MessageErr(LoadPack.StringFormat("Le code collection ({0}) n'est pas défini, le fichier est ignoré", lignerec.Collection.ToUpper()));
							contextemetier.RollBack();
							return;
						}
					}
					// Voucher key without critmod, so several groups share one MetierEntrer.
					string fichierRef = $"{lignerec.No_Magasin}-{lignerec.No_Collection}-{lignerec.DateLiv:d}-{lignerec.TagMvt}";
					MetierEntrer metierEntrer = null;
					List<MetierEntrer.Ligne> lignesAjoutees;
					// dicparts counts lines added under a key. Once it reaches 2000, the current
					// header is kept in dicEnt under "<key>-<cptaut>" and the count restarts. The
					// 2001st critmod therefore opens a new header, while the renamed one is still
					// closed by listBon.
					if (!dicparts.ContainsKey(fichierRef))
					{
						dicparts.Add(fichierRef, 0);
					}
					else if (dicparts[fichierRef] >= 2000)
					{
						if (dicEnt.ContainsKey(fichierRef))
						{
							MetierEntrer entrerPrecedent = dicEnt[fichierRef];
							dicEnt.Remove(fichierRef);
							dicEnt.Add($"{fichierRef}-{cptaut++}", entrerPrecedent);
						}
						dicparts[fichierRef] = 0;
					}
					metierEntrer = null;
					if (!dicEnt.ContainsKey(fichierRef))
					{
						// With AutoTransaction, each new header after the first commits the work
						// so far and opens a fresh transaction.
						if (this._InfoImportation[OptionImportion.AutoTransaction].TBool == TBool.True && dicEnt.Count > 0)
						{
							contextemetier.Commit();
							this.Transaction(contextemetier, dicEnt);
						}
						metierEntrer = MetierEntrer.CreateReception(contextemetier);
						metierEntrer.AddEntete(Convert.ToInt64(lignerec.No_Magasin));
						if (!infoPA_Reel.Actif)
						{
							metierEntrer.SetAllCoefPa(this._Coef_Pa);
						}
						else
						{
							metierEntrer.SetAllCoefPa(1m);
						}
						metierEntrer.SetAllDateEnt(lignerec.DateLiv);
						metierEntrer.SetAllNoFournisseur(Convert.ToInt64(this._No_Fournisseur));
						// Sets the movement type from the voucher type. AE and SF also clear the
						// supplier. Any other value sets no flag type.
						switch ((TBonMvt)this._InfoImportation[OptionImportion.MvtRpBon].Donnee)
						{
						case TBonMvt.LD:
							if (this._InfoImportation[OptionImportion.MvtRp].TBool == TBool.False)
							{
								metierEntrer.SetAllFlagType(TypeMvt.EntBonLiv);
							}
							else
							{
								metierEntrer.SetAllFlagType(TypeMvt.EntBonLiv | TypeMvt.Ent_RetourProvenanceMvt);
							}
							break;
						case TBonMvt.RP:
							metierEntrer.SetAllFlagType(TypeMvt.EntBonLiv | TypeMvt.Ent_RetourProvenanceMvt);
							break;
						case TBonMvt.RF:
							metierEntrer.SetAllFlagType(TypeMvt.EntBonRetour);
							break;
						case TBonMvt.RFD:
							metierEntrer.SetAllFlagType(TypeMvt.EntBonRetourDef);
							break;
						case TBonMvt.AE:
							metierEntrer.SetAllFlagType(TypeMvt.EntAE);
							metierEntrer.SetAllNoFournisseur(null);
							break;
						case TBonMvt.SF:
							metierEntrer.SetAllFlagType(TypeMvt.EntStockFix);
							metierEntrer.SetAllNoFournisseur(null);
							break;
						}
						metierEntrer.SetAllNoCollection(Convert.ToInt64(lignerec.No_Collection));
						metierEntrer.SetAllFrais(this._Frais);
						// Label is "Importation du fichier <name>", cut to the size of
						// entmvt.libelle.
						metierEntrer.SetAllLibelle(ALaBonneTaille(LoadPack.StringFormat("Importation du fichier {0}", new FileInfo(this._FileName).Name), libelle));
						metierEntrer.SetAllTag(lignerec.TagMvt);
						metierEntrer.SetAllMemo(lignerec.memo);
						if (this._ForcerMonnaies)
						{
							metierEntrer.SetDoubleMonnaie(contextemetier, this._MetierMonnaiesParites);
						}
						dicEnt.Add(fichierRef, metierEntrer);
					}
					else
					{
						metierEntrer = dicEnt[fichierRef];
					}
					// Counts groups reaching this point, including stock-fix groups skipped below;
					// it becomes the progress total.
					cptprog++;
					dicStockATaille = new Dictionary<string, int>();
					// For a stock fix, reads each size's stock for this critmod and store. With a
					// DateStockFix, the stock is rebuilt as of that date by adjusting the current
					// value with the sums of sales and movements dated on or after it.
					if ((TBonMvt)this._InfoImportation[OptionImportion.MvtRpBon].Donnee == TBonMvt.SF)
					{
						bool modifafaire = false;
						string sql = "";
						if (!lignerec.DateStockFix.HasValue)
						{
							sql = string.Format("SELECT a.stock, a.no_libtaille, a.no_article FROM article as a WHERE no_critmod = {0} AND no_magasin = '{1}'", lignerec.No_CritMod, lignerec.No_Magasin);
						}
						else
						{
                            sql = String.Format(@"SELECT COALESCE(a.stock, 0) + (SELECT COALESCE(SUM(d.qt_vte), 0) FROM detvte as d WHERE d.no_article = a.no_article and d.maj = 2 and d.date_vte >= '{2}') - (SELECT COALESCE(SUM(d.qt_liv), 0) FROM detmvt as d LEFT JOIN ligmvt USING(no_ligmvt) LEFT JOIN entmvt as e USING(no_entmvt) WHERE d.no_article = a.no_article and e.maj = 2 and e.flag_type < 256 and e.flag_type != {3} and not e.annulation and e.date_ent >= '{2}') + (SELECT COALESCE(SUM(d.qt_mvt), 0) FROM mvtdet as d LEFT JOIN mvtlig USING(no_mvtlig) LEFT JOIN mvtmagasin as e USING(no_mvtmagasin) WHERE d.no_article = a.no_article and e.maj = 2 and e.typeent = 64  and not e.annulation and e.datevaleur >= '{2}') - (SELECT COALESCE(SUM(d.qt_mvt), 0) FROM mvtdet as d LEFT JOIN mvtlig USING(no_mvtlig) LEFT JOIN mvtmagasin as e USING(no_mvtmagasin) WHERE d.no_article = a.no_article and e.maj = 2 and e.typeent = 128  and not e.annulation and e.datevaleur >= '{2}'    ), no_libtaille, a.no_article FROM article as a WHERE no_critmod = {0} AND no_magasin = '{1}'", 
                                 lignerec.No_CritMod, 
								lignerec.No_Magasin, 
                                StringSQL.FormatSQLDate(lignerec.DateStockFix.Value),
                                142);
						}
						// Records each size's stock (first row kept) and flags a change when the
						// file quantity differs. With ForceLesTaille0, sizes that have stock but
						// are absent from the file get a zero-quantity entry keyed "taille"+size
						// so they are brought to zero.
						contextemetier.SQLReader(sql, delegate(SQLReaderResult data)
						{
							int stock = data.DataReader.GetInt32(0);
                            string noLibTaille = data.DataReader.GetString(1);
							if (!dicStockATaille.ContainsKey(noLibTaille))
							{
								dicStockATaille.Add(noLibTaille, stock);
							}
							bool trouve = false;
							using (Dictionary<string, structureTaille>.ValueCollection.Enumerator enumerator = lignerec.Tailles.Values.GetEnumerator())
							{
								while (enumerator.MoveNext())
								{
									structureTaille current = enumerator.Current;
									if (current.No_LibTaille == noLibTaille)
									{
										modifafaire |= current.Qte != stock;
										trouve = true;
										break;
									}
								}
							}
							if (!trouve && stock != 0 && this._InfoImportation[OptionImportion.ForceLesTaille0].TBool == TBool.True)
							{
								modifafaire = true;
								lignerec.Tailles.Add("taille" + noLibTaille, new structureTaille
								{
									No_LibTaille = noLibTaille,
									Qte = 0,
									No_Article = data.DataReader.GetString(2)
								});
							}
						});
						// A file size with non-zero quantity and no article row is also a change.
						// With no change at all, the critmod is skipped and no line is created.
						foreach (structureTaille taille in lignerec.Tailles.Values)
						{
							if (!dicStockATaille.ContainsKey(taille.No_LibTaille) && taille.Qte != 0)
							{
								modifafaire = true;
								break;
							}
						}
					    if (!modifafaire)
					    {
							continue;
					    }
					}
                    // An empty result is reported with the message text below and the group is
                    // skipped without counting toward the 2000 limit.
                    lignesAjoutees = metierEntrer.AddLigne(contextemetier, critmod: Convert.ToInt64(lignerec.No_CritMod));
					if (lignesAjoutees.Count == 0)
					{
						MessageErr(LoadPack.StringFormat("Le critère {0} est certainement en quarantaine", lignerec.No_CritMod));
						continue;
					}
					dicparts[fichierRef]++;
					// Only the first returned line receives details.
					MetierEntrer.Ligne ligne = lignesAjoutees[0];
					if (!dicLignes.ContainsKey(metierEntrer))
					{
						dicLignes.Add(metierEntrer, new List<MetierEntrer.Ligne>());
					}
					dicLignes[metierEntrer].Add(ligne);
					int totalQte = 0;
					Dictionary<string, int> cumulQte = new Dictionary<string, int>();
					// For each size, reuses a detail already present for that size number,
					// otherwise creates one. The reuse branch sets only the quantity and skips
					// prices and the totalQte count.
					foreach (structureTaille taille in lignerec.Tailles.Values)
					{
						MetierEntrer.Detail detail = ligne.GetDetail(Convert.ToInt64(taille.No_LibTaille));
						if (detail != null)
						{
							// Stock-fix target: the cumulative file quantity for the size, or 0 if
							// it isn't positive and stocknegatiffix is off. The detail holds the
							// difference from stock. Example: stock 7, file 4 → detail -3; stock
							// 7, file -2 without stocknegatiffix → target 0 → detail -7.
							if ((TBonMvt)this._InfoImportation[OptionImportion.MvtRpBon].Donnee == TBonMvt.SF)
							{
								if (!cumulQte.ContainsKey(taille.No_LibTaille))
								{
									cumulQte.Add(taille.No_LibTaille, 0);
								}
								if (!dicStockATaille.ContainsKey(taille.No_LibTaille))
								{
									dicStockATaille.Add(taille.No_LibTaille, 0);
								}
								cumulQte[taille.No_LibTaille] += taille.Qte;
								taille.Qte = ((cumulQte[taille.No_LibTaille] > 0 || this._InfoImportation[OptionImportion.stocknegatiffix].TBool == TBool.True) ? cumulQte[taille.No_LibTaille] : 0);
								int ecart = taille.Qte - dicStockATaille[taille.No_LibTaille];
								if (dicStockATaille[taille.No_LibTaille] + ecart < 0 && this._InfoImportation[OptionImportion.stocknegatiffix].TBool == TBool.False)
								{
									ecart = -dicStockATaille[taille.No_LibTaille];
								}
								detail.Qte = ecart;
							}
							else
							{
								detail.Qte += taille.Qte;
							}
							continue;
						}
						// A known article is added by number; otherwise the detail is created from
						// the size number.
						if (taille.No_Article != "")
						{
							detail = ligne.AddDetail(contextemetier, Convert.ToInt64(taille.No_Article));
						}
						else
						{
							detail = ligne.AddDetail(contextemetier, null, Convert.ToInt64(taille.No_LibTaille));
						}
						if ((TBonMvt)this._InfoImportation[OptionImportion.MvtRpBon].Donnee == TBonMvt.SF)
						{
							if (!cumulQte.ContainsKey(taille.No_LibTaille))
							{
								cumulQte.Add(taille.No_LibTaille, 0);
							}
							if (!dicStockATaille.ContainsKey(taille.No_LibTaille))
							{
								dicStockATaille.Add(taille.No_LibTaille, 0);
							}
							cumulQte[taille.No_LibTaille] += taille.Qte;
							taille.Qte = ((cumulQte[taille.No_LibTaille] > 0 || this._InfoImportation[OptionImportion.stocknegatiffix].TBool == TBool.True) ? cumulQte[taille.No_LibTaille] : 0);
							int ecart = taille.Qte - dicStockATaille[taille.No_LibTaille];
							if (dicStockATaille[taille.No_LibTaille] + ecart < 0 && this._InfoImportation[OptionImportion.stocknegatiffix].TBool == TBool.False)
							{
								ecart = -dicStockATaille[taille.No_LibTaille];
							}
							detail.Qte = ecart;
						}
						else
						{
							detail.Qte = taille.Qte;
						}
						// Totalled as absolute values so negative return quantities count. A
						// header is saved only if some new detail moves stock; a stock fix whose
						// details are all 0 isn't saved.
						totalQte += Math.Abs(detail.Qte);
						// PCF is set only when positive. PA comes from PA_Reel when that column is
						// active and the value is positive; otherwise it is PCF times the
						// coefficient (10 × 2.2 = 22); with no PCF and a coefficient other than 1,
						// the detail's existing PCF is multiplied instead.
						if (taille.PCF > 0m)
						{
							detail.PCF = taille.PCF;
						}
						if (infoPA_Reel.Actif)
						{
							if (taille.PA_Reel > 0m)
							{
								detail.PA = taille.PA_Reel;
							}
						}
						else if (taille.PCF > 0m)
						{
							detail.PA = taille.PCF * this._Coef_Pa;
						}
						else if (this._Coef_Pa != 1m)
						{
							detail.PA = detail.PCF * this._Coef_Pa;
						}
						// Sale prices are set only when at least one of the two is positive, so
						// zero file values leave the detail's prices as they were.
						if (taille.Pv > 0m || taille.PvHT > 0m)
						{
							detail.SetPV(taille.Pv, taille.PvHT);
						}
						// Also records the unconverted file amounts for the forced currency, with
						// the cost taken as PA_Reelfile or PCFfile times the coefficient.
						if (this._ForcerMonnaies)
						{
							detail.AddPaMonnaies(this._MetierMonnaiesParites.GetPariteNoMonnaies(), taille.PCFfile, infoPA_Reel.Actif ? taille.PA_Reelfile : (taille.PCFfile * this._Coef_Pa));
							detail.SetPV2(taille.Pvfile, taille.PvHTfile);
						}
					}
					if (totalQte != 0)
					{
						metierEntrer.Sauvegarde(contextemetier);
					}
				}
				Source.Stats.ClearSteps();
				Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des réceptions"), LoadPack.Translate("Ecriture dans la base"), true));
				Source.Stats.ChangeToStep(0, cptprog);
				Source.Stats.Invalidate();
				// With TransactionOff there is no closing event, so listBon is called directly to
				// close and report the vouchers.
				contextemetier.SendToReplicateur(AddControlFile(), RepPriorities.medium, JobTypes.New);
				if ((TBool)this._InfoImportation[OptionImportion.TransactionOff].Donnee == TBool.False)
				{
					contextemetier.Commit();
				}
				else
				{
					listBon(contextemetier,dicEnt);
				}
			}
			catch (Exception ex)
			{
				contextemetier.RollBack();
				throw new Exception("RollBack", ex);
			}
		}
	}
}
