/*
 * Imports a file of sale or promotion price plans. Import handles one file line at a time: it
 * resolves the target shops, looks up the matching models and articles in the database, and
 * accumulates one LigneSolde per shop, model and flag combination in _DicLignes, with per-article
 * prices held in structureTaille. Init creates that dictionary, so it must run before any Import
 * or Enregistrement call. Fin stops when errors were counted and otherwise calls Enregistrement if
 * the extractor is graphical. Enregistrement merges the lines into one MetierSolde header per
 * promo, internet, shop and code combination, attaches shops and prices, saves, and then sends a
 * control file to the replicator.
 */
using System.IO;
using System.Collections.Generic;
using System;
using mellaNia.Common;
using TemplateObjet;
using LoadResources;
using mellaNia.Utilitaire;
using TemplateObjet.ParamsControl;
using System.Data;
using RepGestionBase;
using RepGestionSQL;
using RepCommon;
using RepCommon.Constantes;


namespace mellaNia.Importateur
{
	/// <summary>
	/// Importation des plans de solde ou de promotion
	/// </summary>
	public class ISolde : Extracteur
	{

        /// <summary>
        /// Default flags and promo code copied into each line when the matching file column is
        /// inactive. Import reads them through the ChampDImportation.SoldeEnMagasin, SoldeInternet,
        /// Promo and CodePromo fallbacks.
        /// </summary>
        public bool _TypeMagasin = true;
        public bool _Promo;
        public bool _TypeInternet;
        public string _Code_Promo = "";
        /// <summary>
        /// Brand number, passed on to RModele in the constructor.
        /// </summary>
        private string _No_Marque = "";


        /// <summary>
        /// Accumulated result lines, keyed by shop, model, promo, internet, shop flag and promo
        /// code. Created empty in Init, filled by Import and read by Enregistrement.
        /// </summary>
        private Dictionary<string, LigneSolde> _DicLignes;
        /// <summary>
        /// Fallback start and end dates, used when the DateDebutSolde or DateFinSolde column is
        /// inactive.
        /// </summary>
        private DateTime _DateDebut;
        private DateTime _DateFin;
        /// <summary>
        /// Shops the current file line applies to. Import replaces this list with a single shop
        /// whenever the Magasin column is active, so the list given to the constructor is only used
        /// while that column stays inactive.
        /// </summary>
        private List<string> _ListMagasin;
        /// <summary>
        /// Builds the model-search WHERE clause used when the RechercheModele option is on.
        /// </summary>
        private RModele _RModele;


        /// <summary>
        /// Stores the plan parameters. The brand number is also handed to a new RModele bound to
        /// this importer, which Import uses to build its model-based query.
        /// </summary>
        public ISolde(IExtracteur IExtracteur
					, TemplateObjet.ParamsControl.IParamsValues UserParams
					, OptionImp OptionImp
					, string No_Param_Referencier
                    , string No_Marque
                    , List<string> ListMagasin
                    , DateTime DateDebut
                    , DateTime DateFin
                    , bool ForcerMonnaies
					, string No_Monnaies
                    , bool Promo
                    , bool TypeMagasin
                    , bool TypeInternet
                    , string Code_Promo)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, "", ForcerMonnaies, No_Monnaies)
		{
            _ListMagasin = ListMagasin;
			_No_Marque = No_Marque;
			_DateDebut = DateDebut;
			_DateFin = DateFin;
            _RModele = new RModele(this, No_Marque);
            _Promo = Promo;
            _TypeInternet = TypeInternet;
            _TypeMagasin = TypeMagasin;
            _Code_Promo = Code_Promo;
		}

		/// <summary>
		/// Identifies this importer as the sale-plan kind to the base Extracteur.
		/// </summary>
		public override TImp TypeImport { get { return TImp.Solde; } }

        /// <summary>
        /// Processes one file line. It resolves the shop list, builds a query from the line's code,
        /// and reads date, flag and code columns into a template LigneSolde. Each matching database
        /// row then adds the article's prices, through AddTaille, to the shared _DicLignes entry
        /// for that shop and model. A line that matches no row is reported through MessageErr.
        /// </summary>
        protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
        {
            IExtracteur.CreateContexteMetier(Source);

            // Key buffer shared by reference with _CalculNo and reused below as the dictionary key
            // for each database row.
            string cle = "";
            #region Gencod et Marque
            /* La gencod ****************************************************************************************************** */
            string gencod = Gencod(Ligne, true);
			#endregion

			/* Le magasin ***************************************************************************************************** */
			var t1 = _IExtracteur.InfoTables.ReturnObject("ref_magasin");
			var t2 = _IExtracteur.InfoTables.ReturnObject("ref_collection");
			// The code_magasin column definition is passed with the raw field to ALaBonneTaille
			// before the shop lookup.
			var c1 = t1.Champs.ReturnObject("code_magasin");
			var c2 = t2.Champs.ReturnObject("code_collection");

			// When the file carries its own shop column, only that shop is targeted for this line,
			// instead of the constructor's list.
			var info = _InfoImportation[ChampDImportation.Magasin];
			if (info.Actif)
			{
				_ListMagasin = new List<string>();
				var No_Magasin = "";
				var c = info.Champ;
				// With the MagasinPolaris option off, the code is resolved through _CalculNo,
				// which also receives the error holder, the cached lookup and the error text.
				if (_InfoImportation[OptionImportion.MagasinPolaris].TBool == TBool.False)
				{
					No_Magasin = _CalculNo(Source, ALaBonneTaille(info.Champ, c1), _ErrMagasin, _RMagasin, ref _OpenMagasin, ref c, "ref_magasin", "code_magasin", LoadPack.Translate("Le code magasin ({0}) n'est pas défini"), ref cle);
					// If _CalculNo yields an empty value or "%nil%", the line is skipped. Pending
					// _Instructions are first sent to the replicator and cleared, so they are not
					// lost or re-sent with a later line.
					if (No_Magasin == "" || No_Magasin == "%nil%")
					{
						_IExtracteur.SendToReplicateur(Source, _Instructions);
						_Instructions.Clear();
						return;
					}
                    _ListMagasin.Add(No_Magasin);
                }
				else
				{
                    // Otherwise the shop is resolved through NoMagasin. An empty result skips the
                    // line without flushing _Instructions.
                    No_Magasin = NoMagasin(Source, ALaBonneTaille(info.Champ, c1));
                    if (No_Magasin == "")
                        return;

                    _ListMagasin.Add(No_Magasin);
                }
			}

			/* Ligne par ligne ************************************************************************************************ */

            foreach (string s in _ListMagasin)
            {
                // Template line for this shop. Its dates, flags and code are copied into each
                // per-model line created from the query rows.
                LigneSolde li = new LigneSolde();
                li.No_Magasin = s;

                var SQL = "";
                // Model search: articles of this shop filtered by the WHERE clause from RModele,
                // which may also rewrite gencod through its ref parameter. Single quotes in the
                // shop number are doubled so the value stays inside its SQL literal.
                if (_InfoImportation[OptionImportion.RechercheModele].TBool == TBool.True)
                {
                    SQL = string.Format("SELECT a.no_critmod, a.no_libtaille, a.no_article, cm.pm FROM article AS a LEFT JOIN critmod AS cm ON(cm.no_critmod = a.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) LEFT JOIN niveau1 AS n1 ON(cm.no_niveau1 = n1.no_niveau1) LEFT JOIN niveau2 AS n2 ON(cm.no_niveau2 = n2.no_niveau2) LEFT JOIN niveau3 AS n3 ON(cm.no_niveau3 = n3.no_niveau3) LEFT JOIN niveau4 AS n4 ON(cm.no_niveau4 = n4.no_niveau4) WHERE a.no_magasin = '{0}' AND {1}", (li.No_Magasin ?? "").Replace("'", "''"), _RModele.RetourWhere(Source, Cpt, Ligne, ref gencod, false));
                }
                else
                {
                    // Code search: the line's code is matched in the code table and joined to its
                    // model and size. The article join is a LEFT JOIN restricted to this shop, so
                    // no_article comes back null when the shop has no such article. AddTaille then
                    // ignores that row.
                    SQL = string.Format("SELECT cc.no_critmod, cc.no_libtaille, a.no_article, cm.pm FROM code AS c LEFT JOIN critcode AS cc ON(cc.no_code = c.no_code) LEFT JOIN article AS a ON(a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin = '{0}') LEFT JOIN critmod AS cm ON(cm.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) WHERE c.code = '{1}' AND {2}", (li.No_Magasin ?? "").Replace("'", "''"), (gencod ?? "").Replace("'", "''"), ConditionCode.RetourWhereArticle("c"));
                }

                // An unparsable date is reported and the field keeps its default. DateDebut and
                // DateFin keep the time of LigneSolde creation, and the optional dates stay null.
                info = _InfoImportation[ChampDImportation.DateDebutSolde];
                if (info.Actif)
                {
                    try { li.DateDebut = DeFormatDate(info.Champ, OptionImportion.TypeDate); }
                    catch { MessageErr(LoadPack.StringFormat("Erreur de format de date ({0})", info.Champ)); }
                }
                else
                    li.DateDebut = _DateDebut;
                // Optional start dates of markdowns 2 to 6 are only set from the file, with no
                // constructor fallback. Enregistrement derives the markdown count and period
                // lengths from which of them are set.
                info = _InfoImportation[ChampDImportation.DateDebut2];
                if (info.Actif)
                {
                    try { li.DateDebut2 = DeFormatDate(info.Champ, OptionImportion.TypeDate); }
                    catch { MessageErr(LoadPack.StringFormat("Erreur de format de date ({0})", info.Champ)); }
                }
                info = _InfoImportation[ChampDImportation.DateDebut3];
                if (info.Actif)
                {
                    try { li.DateDebut3 = DeFormatDate(info.Champ, OptionImportion.TypeDate); }
                    catch { MessageErr(LoadPack.StringFormat("Erreur de format de date ({0})", info.Champ)); }
                }
                info = _InfoImportation[ChampDImportation.DateDebut4];
                if (info.Actif)
                {
                    try { li.DateDebut4 = DeFormatDate(info.Champ, OptionImportion.TypeDate); }
                    catch { MessageErr(LoadPack.StringFormat("Erreur de format de date ({0})", info.Champ)); }
                }
                info = _InfoImportation[ChampDImportation.DateDebut5];
                if (info.Actif)
                {
                    try { li.DateDebut5 = DeFormatDate(info.Champ, OptionImportion.TypeDate); }
                    catch { MessageErr(LoadPack.StringFormat("Erreur de format de date ({0})", info.Champ)); }
                }
                info = _InfoImportation[ChampDImportation.DateDebut6];
                if (info.Actif)
                {
                    try { li.DateDebut6 = DeFormatDate(info.Champ, OptionImportion.TypeDate); }
                    catch { MessageErr(LoadPack.StringFormat("Erreur de format de date ({0})", info.Champ)); }
                }
                info = _InfoImportation[ChampDImportation.DateFinSolde];
                if (info.Actif)
                {
                    try { li.DateFin = DeFormatDate(info.Champ, OptionImportion.TypeDate); }
                    catch { MessageErr(LoadPack.StringFormat("Erreur de format de date ({0})", info.Champ)); }
                }
                else
                    li.DateFin = _DateFin;

                // Boolean columns: if ChampBool throws, the error is reported and the flag keeps
                // its LigneSolde default (Promo false, TypeMagasin true, TypeInternet false).
                info = _InfoImportation[ChampDImportation.Promo];
                if (info.Actif)
                {
                    try { li.Promo = info.ChampBool; }
                    catch { MessageErr(LoadPack.StringFormat("Erreur de format de boolean ({0})", info.Champ)); }
                }
                else
                    li.Promo = _Promo;

                info = _InfoImportation[ChampDImportation.SoldeEnMagasin];
                if (info.Actif)
                {
                    try { li.TypeMagasin = info.ChampBool; }
                    catch { MessageErr(LoadPack.StringFormat("Erreur de format de boolean ({0})", info.Champ)); }
                }
                else
                    li.TypeMagasin = _TypeMagasin;
                info = _InfoImportation[ChampDImportation.SoldeInternet];
                if (info.Actif)
                {
                    try { li.TypeInternet = info.ChampBool; }
                    catch { MessageErr(LoadPack.StringFormat("Erreur de format de boolean ({0})", info.Champ)); }
                }
                else
                    li.TypeInternet = _TypeInternet;
                // The promo code is taken as the raw field text when present. Otherwise it comes
                // from the constructor.
                info = _InfoImportation[ChampDImportation.CodePromo];
                if (info.Actif)
                    li.Code_Promo = info.Champ;
                else
                    li.Code_Promo = _Code_Promo;



                // The handler runs once over the whole result set. ContextReturnData is cleared
                // first and set after each row, so it is still null after Execute only when the
                // query returned no row.
                SQLDirectReader mReader = new SQLDirectReader(_IExtracteur.SqlConnection, SQL);
                mReader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate (SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
                    Reader.ContextReturnData = null;
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();
                        // Columns 0 and 1 are read with GetString without a null check, while
                        // column 2 (the article number) may be null because of the LEFT JOIN.
                        var No_CritMod = SqlDataResult.DataReader.GetString(0);
                        var No_LibTaille = SqlDataResult.DataReader.GetString(1);
                        SqlDataResult.DataReader.GetBoolean(3);
                        var No_Article = "";
                        if (!SqlDataResult.DataReader.IsDBNull(2))
                            No_Article = SqlDataResult.DataReader.GetString(2);
                        // Each row copies the template so it can carry its own model number.
                        var lc = new LigneSolde { No_CritMod = No_CritMod, No_Magasin = li.No_Magasin, DateDebut = li.DateDebut, DateDebut2 = li.DateDebut2, DateDebut3 = li.DateDebut3, DateDebut4 = li.DateDebut4, DateDebut5 = li.DateDebut5, DateDebut6 = li.DateDebut6, DateFin = li.DateFin, Promo = li.Promo, TypeMagasin = li.TypeMagasin, TypeInternet = li.TypeInternet, Code_Promo = li.Code_Promo };
                        // Example key: shop 12, model 345, Promo true, TypeInternet false,
                        // TypeMagasin true and code ETE give "'12-345-True-False-True-ETE". The
                        // bool values print through ToString.
                        cle = string.Format("'{0}-{1}-{2}-{3}-{4}-{5}", lc.No_Magasin, lc.No_CritMod, lc.Promo, lc.TypeInternet, lc.TypeMagasin, lc.Code_Promo);
                        // Rows sharing a key are merged into the first LigneSolde stored for it,
                        // including across file lines. That entry's dates are the ones kept, and
                        // later rows only add sizes.
                        if (!_DicLignes.ContainsKey(cle))
                            _DicLignes.Add(cle, lc);
                        else
                            lc = _DicLignes[cle];

                        // The article's prices are added under the merged line. Passing the reader
                        // as the ProgressTraitment lets AddTaille build its business context.
                        AddTaille(Reader, lc, gencod, No_Article, No_LibTaille);

                        Reader.ContextReturnData = new object[] { No_CritMod, No_LibTaille, No_Article };
                    }

                });
                mReader.Execute(Source);
                // The error names the part of gencod before its first '-' and the shop code found
                // in the system cache for the shop number s.
                if (mReader.ContextReturnData == null)
                    MessageErr(LoadPack.StringFormat("Le code ou le modèle ({0}) n'existe pas dans la base dans le magasin {1}", gencod.Split(new char[] { '-' })[0], _IExtracteur.CreateContexteMetier().UserParams.SystemCache.Magasins.GetByNo(s, true).Code));
            }
		}

		/// <summary>
		/// One sale-plan line for a shop and a model, with its dates, flags and promo code. Tailles
		/// maps article numbers to their imported prices.
		/// </summary>
		private class LigneSolde
		{
			public string No_CritMod = "";
			public string No_Magasin = "";
			/// <summary>
			/// Up to six markdown start dates: DateDebut is always present, and DateDebut2 to
			/// DateDebut6 are set only when their file columns are active.
			/// </summary>
			public DateTime DateDebut = DateTime.Now;
			public DateTime? DateDebut2;
			public DateTime? DateDebut3;
			public DateTime? DateDebut4;
			public DateTime? DateDebut5;
			public DateTime? DateDebut6;
			public DateTime DateFin = DateTime.Now;
            public bool Promo;
            public bool TypeMagasin = true;
            public bool TypeInternet;
            public string Code_Promo = "";
            /// <summary>
            /// Keyed by article number. AddTaille keeps the first entry for an article and rejects
            /// later ones.
            /// </summary>
            public Dictionary<string, structureTaille> Tailles = new Dictionary<string, structureTaille>();
			public string Magasin = "";
		}

		/// <summary>
		/// Prices of one article for markdowns 1 to 6. For each index, either PVS (taken from a PVS
		/// column) or P (from a P column) is filled, never both, because the PVS column wins.
		/// </summary>
		private class structureTaille
		{
			public decimal PVS1 = 0;
			/// <summary>
			/// The *file fields keep the value as read from the file, after any divide by 100 but
			/// before currency conversion. Currency conversion only overwrites the PVS fields.
			/// </summary>
			public decimal PVS1file = 0;
			public decimal P1 = 0;
			public decimal P1file = 0;

			public decimal PVS2 = 0;
			public decimal PVS2file = 0;
			public decimal P2 = 0;
			public decimal P2file = 0;

			public decimal PVS3 = 0;
			public decimal PVS3file = 0;
			public decimal P3 = 0;
			public decimal P3file = 0;

			public decimal PVS4 = 0;
			public decimal PVS4file = 0;
			public decimal P4 = 0;
			public decimal P4file = 0;

			public decimal PVS5 = 0;
			public decimal PVS5file = 0;
			public decimal P5 = 0;
			public decimal P5file = 0;

			public decimal PVS6 = 0;
			public decimal PVS6file = 0;
			public decimal P6 = 0;
			public decimal P6file = 0;

			public string No_Article = "";
			public string No_LibTaille = "";
			public string Gencod = "";
		}

		/// <summary>
		/// Builds the structureTaille for one article from the current file line's price columns
		/// and stores it in the line's Tailles. Nothing is stored when the article number is empty,
		/// when no price column is active (reported as an error), or when the article is already
		/// present. In that last case a duplicate message is raised only when the CrontroleTaille
		/// option is False.
		/// </summary>
		private void AddTaille(ProgressTraitment Source, LigneSolde lignesolde, string gencod, string No_Article, string No_LibTaille)
		{
			// The context is only needed for the shop's currencies when _ForcerMonnaies is on.
			ContexteMetier contexte = IExtracteur.CreateContexteMetier(Source);

            // An empty article number comes from a row where the shop has no matching article
            // (null no_article).
            if (No_Article == "")
				return;

			/* On ajoute la taille ****************************************************************************************** */
			if (!lignesolde.Tailles.ContainsKey(No_Article))
			{
				structureTaille taille = new structureTaille();
				taille.No_Article = No_Article;
				taille.No_LibTaille = No_LibTaille;
				// Counts the markdown indexes that received a price. If it stays zero, the article
				// is rejected.
				var nb = 0;

				/* le prix*/
				var PVS1 = _InfoImportation[ChampDImportation.PVS];
				var P1 = _InfoImportation[ChampDImportation.P];
				// The PVS column takes precedence over the P column for the same index. P values
				// are always divided by 100, so a field of 1250 gives 12.50.
				if (PVS1.Actif)
				{
					taille.PVS1 = PVS1.ChampNumeric;
					taille.PVS1file = PVS1.ChampNumeric;
					nb++;
				}
				else if (P1.Actif)
				{
					taille.P1 = P1.ChampNumeric / 100;
					taille.P1file = P1.ChampNumeric / 100;
					nb++;
				}

				/* le prix 2*/
				var PVS2 = _InfoImportation[ChampDImportation.PVS2];
				var P2 = _InfoImportation[ChampDImportation.P2];
				if (PVS2.Actif)
				{
					taille.PVS2 = PVS2.ChampNumeric;
					taille.PVS2file = PVS2.ChampNumeric;
					nb++;
				}
				else if (P2.Actif)
				{
					taille.P2 = P2.ChampNumeric / 100;
					taille.P2file = P2.ChampNumeric / 100;
					nb++;
				}

				/* le prix 3*/
				var PVS3 = _InfoImportation[ChampDImportation.PVS3];
				var P3 = _InfoImportation[ChampDImportation.P3];
				if (PVS3.Actif)
				{
					taille.PVS3 = PVS3.ChampNumeric;
					taille.PVS3file = PVS3.ChampNumeric;
					nb++;
				}
				else if (P3.Actif)
				{
					taille.P3 = P3.ChampNumeric / 100;
					taille.P3file = P3.ChampNumeric / 100;
					nb++;
				}

				/* le prix 4*/
				var PVS4 = _InfoImportation[ChampDImportation.PVS4];
				var P4 = _InfoImportation[ChampDImportation.P4];
				if (PVS4.Actif)
				{
					taille.PVS4 = PVS4.ChampNumeric;
					taille.PVS4file = PVS4.ChampNumeric;
					nb++;
				}
				else if (P4.Actif)
				{
					taille.P4 = P4.ChampNumeric / 100;
					taille.P4file = P4.ChampNumeric / 100;
					nb++;
				}

				/* le prix 5*/
				var PVS5 = _InfoImportation[ChampDImportation.PVS5];
				var P5 = _InfoImportation[ChampDImportation.P5];
				if (PVS5.Actif)
				{
					taille.PVS5 = PVS5.ChampNumeric;
					taille.PVS5file = PVS5.ChampNumeric;
					nb++;
				}
				else if (P5.Actif)
				{
					taille.P5 = P5.ChampNumeric / 100;
					taille.P5file = P5.ChampNumeric / 100;
					nb++;
				}

				/* le prix 6*/
				var PVS6 = _InfoImportation[ChampDImportation.PVS6];
				var P6 = _InfoImportation[ChampDImportation.P6];
				if (PVS6.Actif)
				{
					taille.PVS6 = PVS6.ChampNumeric;
					taille.PVS6file = PVS6.ChampNumeric;
					nb++;
				}
				else if (P6.Actif)
				{
					taille.P6 = P6.ChampNumeric / 100;
					taille.P6file = P6.ChampNumeric / 100;
					nb++;
				}

				/* Pas de prix : erreur */
				if (nb == 0)
				{
					// The article is not added, but the LigneSolde already exists in _DicLignes.
					// Enregistrement skips it only if it ends up with no sizes at all.
					MessageErr(LoadPack.StringFormat("Il n'a pas de prix de vente soldé dans le magasin {0} pour le gencod({1})", lignesolde.No_Magasin, gencod));
					return;
				}

                // With the TypeDePrix option True, PVS values are also read in hundredths: a field
                // of 1999 becomes 19.99. P values were already divided above and are not touched
                // here.
                if ((TBool)_InfoImportation[OptionImportion.TypeDePrix].Donnee == TBool.True)
                {
                    if (PVS1.Actif)
                    {
                        taille.PVS1 = taille.PVS1 / 100;
                        taille.PVS1file = taille.PVS1file / 100;
                    }
                    if (PVS2.Actif)
                    {
                        taille.PVS2 = taille.PVS2 / 100;
                        taille.PVS2file = taille.PVS2file / 100;
                    }
                    if (PVS3.Actif)
                    {
                        taille.PVS3 = taille.PVS3 / 100;
                        taille.PVS3file = taille.PVS3file / 100;
                    }
                    if (PVS4.Actif)
                    {
                        taille.PVS4 = taille.PVS4 / 100;
                        taille.PVS4file = taille.PVS4file / 100;
                    }
                    if (PVS5.Actif)
                    {
                        taille.PVS5 = taille.PVS5 / 100;
                        taille.PVS5file = taille.PVS5file / 100;
                    }
                    if (PVS6.Actif)
                    {
                        taille.PVS6 = taille.PVS6 / 100;
                        taille.PVS6file = taille.PVS6file / 100;
                    }
                }

                // Forced currencies: each active PVS value is converted to the shop's currency
                // with the business parities and the local decimal size, then rounded with the
                // configured rounding. P values and the *file copies are left as read.
                if (_ForcerMonnaies)
                {
                    var monnaies = RetourMonnaiesMagasin(contexte, lignesolde.No_Magasin);
                    if (PVS1.Actif)
                    {
                        var arrondi = GetArrondi();
                        taille.PVS1 = arrondi.Round(monnaies.ToConvert(taille.PVS1, _MetierMonnaiesParites, _UserParams.LocalComportement.TailleDecimal), _UserParams.LocalComportement.TailleDecimal);
                    }
                    if (PVS2.Actif)
                    {
                        var arrondi = GetArrondi();
                        taille.PVS2 = arrondi.Round(monnaies.ToConvert(taille.PVS2, _MetierMonnaiesParites, _UserParams.LocalComportement.TailleDecimal), _UserParams.LocalComportement.TailleDecimal);
                    }
                    if (PVS3.Actif)
                    {
                        var arrondi = GetArrondi();
                        taille.PVS3 = arrondi.Round(monnaies.ToConvert(taille.PVS3, _MetierMonnaiesParites, _UserParams.LocalComportement.TailleDecimal), _UserParams.LocalComportement.TailleDecimal);
                    }
                    if (PVS4.Actif)
                    {
                        var arrondi = GetArrondi();
                        taille.PVS4 = arrondi.Round(monnaies.ToConvert(taille.PVS4, _MetierMonnaiesParites, _UserParams.LocalComportement.TailleDecimal), _UserParams.LocalComportement.TailleDecimal);
                    }
                    if (PVS5.Actif)
                    {
                        var arrondi = GetArrondi();
                        taille.PVS5 = arrondi.Round(monnaies.ToConvert(taille.PVS5, _MetierMonnaiesParites, _UserParams.LocalComportement.TailleDecimal), _UserParams.LocalComportement.TailleDecimal);
                    }
                    if (PVS6.Actif)
                    {
                        var arrondi = GetArrondi();
                        taille.PVS6 = arrondi.Round(monnaies.ToConvert(taille.PVS6, _MetierMonnaiesParites, _UserParams.LocalComportement.TailleDecimal), _UserParams.LocalComportement.TailleDecimal);
                    }
                }

				// The article is only stored once all price steps have succeeded. An early return
				// above leaves Tailles unchanged.
				lignesolde.Tailles.Add(No_Article, taille);
			}
			else if (_InfoImportation[OptionImportion.CrontroleTaille].TBool == TBool.False)
				MessageErr(LoadPack.StringFormat("Seconde entrée pour le gencod ({0})", gencod));
		}

		/// <summary>
		/// Resets the progress display to a single file-processing step and starts an empty
		/// _DicLignes. This must precede Import, which adds to the dictionary without creating it.
		/// </summary>
		protected override void Init(ProgressTraitment Source)
		{
			/* Les étapes de traitement ******************************************************************************* */
			Source.Stats.ClearSteps();
			Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des plans de solde ou de promotion"), LoadPack.Translate("Traitement du fichier"), false));
			Source.Stats.Invalidate();

			IExtracteur.Message(LoadPack.Translate("Traitement des plans de solde ou de promotion"));
			/* Les lignes de résultat avant de les envoyer au replicateur ********************************************** */
			_DicLignes = new Dictionary<string, LigneSolde>();
		}
		/// <summary>
		/// Any counted error cancels the whole import: _ToBeContinue is cleared and nothing is
		/// written. Otherwise the save only runs from here in graphical mode.
		/// </summary>
		protected override void Fin(ProgressTraitment Source)
		{
			if (CptError != 0)
			{
				_ToBeContinue = false;
				return;
			}

			if (_IExtracteur.Graphique)
				Enregistrement(Source);
		}
		/// <summary>
		/// Writes the accumulated lines to the database. Lines with the same promo, internet, shop
		/// and code values share one MetierSolde header, which is loaded from an existing header or
		/// newly created, filled once, and then receives each line's shop, model and article
		/// prices. The header is saved after every line. A control file goes to the replicator only
		/// if the loop completes.
		/// </summary>
		public override void Enregistrement(ProgressTraitment Source)
		{
			/* Les étapes de traitement ******************************************************************************* */
			Source.Stats.ClearSteps();
			Source.Stats.AddStep(new ProgressStep(LoadPack.Translate("Importation des soldes"), LoadPack.Translate("Ecriture dans la base"), true));
			// Progress advances by one per LigneSolde, including lines skipped for having no
			// sizes.
			Source.Stats.ChangeToStep(0, _DicLignes.Values.Count);
			Source.Stats.Invalidate();

			var info = _InfoImportation[ChampDImportation.Magasin];

            // Headers already prepared in this save, keyed by the flag and code string built
            // below.
            Dictionary<string, ralrifen_GestionStock.Metier.Mouvement.MetierSolde> dic = new Dictionary<string, ralrifen_GestionStock.Metier.Mouvement.MetierSolde>();

            /* Les tables ********************************************************************************************* */
            var SoldeEntete = _IExtracteur.InfoTables.ReturnObject("soldeentete");
			var colLibelle = SoldeEntete.Champs.ReturnObject("libelle");
            var colCode = SoldeEntete.Champs.ReturnObject("code");

            /* Les méthodes ******************************************************************************************** */
            var contexte = IExtracteur.CreateContexteMetier(Source);
            try
            {
                foreach (LigneSolde Li in _DicLignes.Values)
                {
                    Source.Stats.CurrentNbMade++;
                    // Lines whose articles all lacked prices or matched no article have no sizes
                    // and are not written.
                    if (Li.Tailles.Count > 0)
                    {
                        // A shop number that _AModifier rejects is resolved again through
                        // NoMagasin from the line's Magasin text. If it still fails, the whole
                        // save stops here, before the remaining lines and the replicator send.
                        if (!_AModifier(Li.No_Magasin) && info.Actif)
                        {
                            Li.No_Magasin = NoMagasin(Source, Li.Magasin.Replace("'", "''"));
                            if (!_AModifier(Li.No_Magasin))
                            {
                                MessageErr(LoadPack.StringFormat("Le code magasin ({0}) n'est pas défini, le fichier est ignoré", Li.Magasin.ToUpper()));
                                return;
                            }
                        }

                        // Example: Promo true, TypeInternet false, TypeMagasin true and code ETE
                        // give "'True-False-True-ETE". Lines differing only in shop or model share
                        // a header.
                        var type = string.Format("'{0}-{1}-{2}-{3}", Li.Promo, Li.TypeInternet, Li.TypeMagasin, Li.Code_Promo);
                        ralrifen_GestionStock.Metier.Mouvement.MetierSolde solde = null;
                        if (!dic.ContainsKey(type))
                        {
                            // An existing header matching the first line's dates, flags and sized
                            // code is loaded. When the loaded object reports IsCreation, a fresh
                            // header from CreateSolde is used instead.
                            solde = ralrifen_GestionStock.Metier.Mouvement.MetierSolde.LoadFromSoldeEntete(contexte, Li.DateDebut, Li.DateFin, Li.Promo, Li.TypeMagasin, Li.TypeInternet, ALaBonneTaille(Li.Code_Promo, colCode));
                            if (solde.IsCreation())
                            {
                                solde = ralrifen_GestionStock.Metier.Mouvement.MetierSolde.CreateSolde(contexte);

                            }

                            // Header fields come from the first line of the group. Dates of later
                            // lines in the same group are not applied.
                            solde.SetEnteteSoldeDateDebut(Li.DateDebut);
                            solde.SetEnteteSoldeDateFin(Li.DateFin);
                            // The markdown count is the highest DateDebutN that is set. For
                            // example, DateDebut2 and DateDebut4 set with DateDebut3 null gives 4.
                            int NDeMarque = 1;
                            if (Li.DateDebut2.HasValue)
                                NDeMarque = 2;
                            if (Li.DateDebut3.HasValue)
                                NDeMarque = 3;
                            if (Li.DateDebut4.HasValue)
                                NDeMarque = 4;
                            if (Li.DateDebut5.HasValue)
                                NDeMarque = 5;
                            if (Li.DateDebut6.HasValue)
                                NDeMarque = 6;
                            solde.SetSoldeEnteteNDemarque(NDeMarque);
                            // Each period is the whole number of days from the previous start to
                            // this one, floored at 0. For example, DateDebut2 ten days after
                            // DateDebut gives period 1 = 10. When the previous optional date is
                            // null, the date is subtracted from itself, so that period is 0.
                            if (Li.DateDebut2 != null)
                                solde.SetSoldeEntetePeriode(1, (int)Math.Max(0, (Li.DateDebut2 - Li.DateDebut).Value.TotalDays));
                            if (Li.DateDebut3 != null)
                                solde.SetSoldeEntetePeriode(2, (int)Math.Max(0, (Li.DateDebut3 - (Li.DateDebut2 ?? Li.DateDebut3)).Value.TotalDays));
                            if (Li.DateDebut4 != null)
                                solde.SetSoldeEntetePeriode(3, (int)Math.Max(0, (Li.DateDebut4 - (Li.DateDebut3 ?? Li.DateDebut4)).Value.TotalDays));
                            if (Li.DateDebut5 != null)
                                solde.SetSoldeEntetePeriode(4, (int)Math.Max(0, (Li.DateDebut5 - (Li.DateDebut4 ?? Li.DateDebut5)).Value.TotalDays));
                            if (Li.DateDebut6 != null)
                                solde.SetSoldeEntetePeriode(5, (int)Math.Max(0, (Li.DateDebut6 - (Li.DateDebut5 ?? Li.DateDebut6)).Value.TotalDays));

                            solde.SetSoldeEntetePromotion(Li.Promo);
                            solde.SetSoldeEnteteInternet(Li.TypeInternet);
                            solde.SetSoldeEnteteMagasin(Li.TypeMagasin);
                            solde.SetSoldeEnteteCode(ALaBonneTaille(Li.Code_Promo, colCode));
                            // The header label is built from the imported file's name without its
                            // folder, sized to the libelle column.
                            solde.SetSoldeEnteteLibelle(ALaBonneTaille(LoadPack.StringFormat("Importation du fichier {0}", new FileInfo(_FileName).Name), colLibelle));
                            IExtracteur.Message(LoadPack.StringFormat("Création du plan de solde : {0} ", solde.GetSoldeEnteteLibelle()));

                            var arrondi = GetArrondi();
                            solde.SetSoldeEnteteTypeArrondi(arrondi);

                            // Shops are cleared only when the header is first prepared in this
                            // save. Every line of the group then adds its own shop below.
                            solde.RemouveAllMagaisin();
                            dic.Add(type, solde);
                        }
                        else
                        {
                            solde = dic[type];
                        }
                        try
                        {
                            // A shop number that is not numeric makes Convert.ToInt64 throw. The
                            // error is reported and the line is skipped without loading its model
                            // or prices.
                            solde.AddMagasin(Convert.ToInt64(Li.No_Magasin));
                            solde.SetMagasinCheck(Convert.ToInt64(Li.No_Magasin), true);
                        }
                        catch
                        {
                            IExtracteur.Erreur(LoadPack.StringFormat("Erreur sur un magasin"));
                            continue;
                        }
                        // The line's model is loaded into the header before its article prices are
                        // set.
                        solde.LoadCritMod(contexte, Li.No_CritMod);

                        // Prices are written per markdown index 1 to 6, following the same
                        // PVS-before-P choice as AddTaille, so the fields read here are the ones
                        // filled there. Any failure on a single article, such as a non-numeric
                        // article number, is silently skipped.
                        var PVS1 = _InfoImportation[ChampDImportation.PVS];
                        var P1 = _InfoImportation[ChampDImportation.P];
                        if (PVS1.Actif)
                        {
                            foreach (structureTaille taille in Li.Tailles.Values)
                            {
                                try
                                {
                                    solde.SetSoldePrixPVSX(Convert.ToInt64(taille.No_Article), 1, taille.PVS1, false);
                                }
                                catch { }
                            }
                        }
                        else if (P1.Actif)
                        {
                            foreach (structureTaille taille in Li.Tailles.Values)
                            {
                                try
                                {
                                    solde.SetSoldePrixPX(Convert.ToInt64(taille.No_Article), 1, taille.P1, false);
                                }
                                catch { }
                            }
                        }

                        var PVS2 = _InfoImportation[ChampDImportation.PVS2];
                        var P2 = _InfoImportation[ChampDImportation.P2];
                        if (PVS2.Actif)
                        {
                            foreach (structureTaille taille in Li.Tailles.Values)
                            {
                                try
                                {
                                    solde.SetSoldePrixPVSX(Convert.ToInt64(taille.No_Article), 2, taille.PVS2, false);
                                }
                                catch { }
                            }
                        }
                        else if (P2.Actif)
                        {
                            foreach (structureTaille taille in Li.Tailles.Values)
                            {
                                try
                                {
                                    solde.SetSoldePrixPX(Convert.ToInt64(taille.No_Article), 2, taille.P2, false);
                                }
                                catch { }
                            }
                        }

                        var PVS3 = _InfoImportation[ChampDImportation.PVS3];
                        var P3 = _InfoImportation[ChampDImportation.P3];
                        if (PVS3.Actif)
                        {
                            foreach (structureTaille taille in Li.Tailles.Values)
                            {
                                try
                                {
                                    solde.SetSoldePrixPVSX(Convert.ToInt64(taille.No_Article), 3, taille.PVS3, false);
                                }
                                catch { }
                            }
                        }
                        else if (P3.Actif)
                        {
                            foreach (structureTaille taille in Li.Tailles.Values)
                            {
                                try
                                {
                                    solde.SetSoldePrixPX(Convert.ToInt64(taille.No_Article), 3, taille.P3, false);
                                }
                                catch { }
                            }
                        }

                        var PVS4 = _InfoImportation[ChampDImportation.PVS4];
                        var P4 = _InfoImportation[ChampDImportation.P4];
                        if (PVS4.Actif)
                        {
                            foreach (structureTaille taille in Li.Tailles.Values)
                            {
                                try
                                {
                                    solde.SetSoldePrixPVSX(Convert.ToInt64(taille.No_Article), 4, taille.PVS4, false);
                                }
                                catch { }
                            }
                        }
                        else if (P4.Actif)
                        {
                            foreach (structureTaille taille in Li.Tailles.Values)
                            {
                                try
                                {
                                    solde.SetSoldePrixPX(Convert.ToInt64(taille.No_Article), 4, taille.P4, false);
                                }
                                catch { }
                            }
                        }

                        var PVS5 = _InfoImportation[ChampDImportation.PVS5];
                        var P5 = _InfoImportation[ChampDImportation.P5];
                        if (PVS5.Actif)
                        {
                            foreach (structureTaille taille in Li.Tailles.Values)
                            {
                                try
                                {
                                    solde.SetSoldePrixPVSX(Convert.ToInt64(taille.No_Article), 5, taille.PVS5, false);
                                }
                                catch { }
                            }
                        }
                        else if (P5.Actif)
                        {
                            foreach (structureTaille taille in Li.Tailles.Values)
                            {
                                try
                                {
                                    solde.SetSoldePrixPX(Convert.ToInt64(taille.No_Article), 5, taille.P5, false);
                                }
                                catch { }
                            }
                        }

                        var PVS6 = _InfoImportation[ChampDImportation.PVS6];
                        var P6 = _InfoImportation[ChampDImportation.P6];
                        if (PVS6.Actif)
                        {
                            foreach (structureTaille taille in Li.Tailles.Values)
                            {
                                try
                                {
                                    solde.SetSoldePrixPVSX(Convert.ToInt64(taille.No_Article), 6, taille.PVS6, false);
                                }
                                catch { }
                            }
                        }
                        else if (P6.Actif)
                        {
                            foreach (structureTaille taille in Li.Tailles.Values)
                            {
                                try
                                {
                                    solde.SetSoldePrixPX(Convert.ToInt64(taille.No_Article), 6, taille.P6, false);
                                }
                                catch { }
                            }
                        }
                        // Saved once per line, so a header shared by several lines is saved again
                        // after each of them.
                        solde.Sauvegarde(contexte, true);
                    }
                }

                // Runs only after every line has been processed. An early return from the shop
                // check skips it.
                contexte.SendToReplicateur(AddControlFile(), RepPriorities.High, JobTypes.Workspace, null, false);
            }
            catch (Exception ex)
            {
                // Any failure in the loop, including from Sauvegarde, is rethrown wrapped with the
                // message "RollBack" and the original exception as inner exception.
                throw new Exception("RollBack", ex);
            }

        }
	}
}
