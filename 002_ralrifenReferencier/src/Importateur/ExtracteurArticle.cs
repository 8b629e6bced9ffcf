using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LoadResources;
using mellaNia.Common;
using mellaNia.Utilitaire;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace mellaNia.Importateur
{
	/// <summary>
	/// La base commune des importations de commandes, d'acquittements, de transferts, de prix, de ventes et d'inventaires :
	/// le magasin de la ligne, la recherche de ses articles par code barre ou par modèle, ses prix et sa date ;
	/// l'enregistrement de ce que les lignes ont réuni en une transaction.
	/// </summary>
	public abstract class ExtracteurArticle : Extracteur
	{
		protected class Article
		{
			public long No_CritMod, No_LibTaille;
			public long? No_Article;
			public decimal PA_HC, PV;
		}

		private readonly RModele _RModele;

		protected ExtracteurArticle(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Collection, string No_Marque, bool ForcerMonnaies, string No_Monnaies)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, No_Collection, ForcerMonnaies, No_Monnaies)
		{
			_RModele = new RModele(this, No_Marque);
		}

		/// <summary>Le numéro du magasin de la ligne : son champ Magasin par la correspondance du référencier (par le code de l'ERP
		/// avec MagasinPolaris), sinon Defaut ; "" avec un message s'il n'est pas défini.</summary>
		protected string Magasin(ProgressTraitment Source, string Defaut)
		{
			InfoChamp champ = _InfoImportation[ChampDImportation.Magasin];
			if (!champ.Actif)
			{
				if (Defaut == "")
					MessageErr(LoadPack.StringFormat("Le code magasin ({0}) n'est pas défini", ""));
				return Defaut;
			}
			string code = ALaBonneTaille(champ.Champ, IExtracteur.InfoTables["ref_magasin"].Champs["code_magasin"]), codeOut = "", cle = "";
			if (_InfoImportation[OptionImportion.MagasinPolaris].TBool == TBool.True)
				return NoMagasin(Source, code);
			string no = _CalculNo(Source, code, _ErrMagasin, _RMagasin, ref _OpenMagasin, ref codeOut, "ref_magasin", "code_magasin", LoadPack.Translate("Le code magasin ({0}) n'est pas défini"), ref cle);
			IExtracteur.SendToReplicateur(Source, _Instructions);
			_Instructions.Clear();
			return no;
		}

		/// <summary>Les articles de la ligne dans le magasin, par son code barre ou, avec RechercheModele, par son modèle.
		/// Aucun, avec un message, si le code est inconnu ou si (DansLeMagasin) ses articles n'existent pas dans le magasin.</summary>
		protected List<Article> Articles(ProgressTraitment Source, int Cpt, string Ligne, string No_Magasin, bool DansLeMagasin)
		{
			string gencod = Gencod(Ligne, true), magasin = No_Magasin.Replace("'", "''");
			string sql = _InfoImportation[OptionImportion.RechercheModele].TBool == TBool.True
				? string.Format("SELECT a.no_critmod, a.no_libtaille, a.no_article, a.pa_hc, a.pva FROM article AS a " +
				                "LEFT JOIN critmod AS cm ON(cm.no_critmod = a.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = cm.no_modele) " +
				                "LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) LEFT JOIN niveau1 AS n1 ON(cm.no_niveau1 = n1.no_niveau1) " +
				                "LEFT JOIN niveau2 AS n2 ON(cm.no_niveau2 = n2.no_niveau2) LEFT JOIN niveau3 AS n3 ON(cm.no_niveau3 = n3.no_niveau3) " +
				                "LEFT JOIN niveau4 AS n4 ON(cm.no_niveau4 = n4.no_niveau4) WHERE a.no_magasin = '{0}' AND {1}",
				                magasin, _RModele.RetourWhere(Source, Cpt, Ligne, ref gencod, false))
				: string.Format("SELECT cc.no_critmod, cc.no_libtaille, a.no_article, a.pa_hc, a.pva FROM code AS c JOIN critcode AS cc ON(cc.no_code = c.no_code) " +
				                "LEFT JOIN article AS a ON(a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin = '{0}') " +
				                "WHERE c.code = '{1}' AND {2}", magasin, gencod.Replace("'", "''"), ConditionCode.RetourWhereArticle("c"));
			var articles = new List<Article>();
			IExtracteur.CreateContexteMetier(Source).SQLReader(sql, d => articles.Add(new Article
			{
				No_CritMod = d.DataReader.GetInt64(0), No_LibTaille = d.DataReader.GetInt64(1),
				No_Article = d.DataReader.IsDBNull(2) ? (long?)null : d.DataReader.GetInt64(2),
				PA_HC = d.DataReader.GetDecimal(3), PV = d.DataReader.GetDecimal(4),
			}));
			string code = gencod.Split('-')[0];
			if (articles.Count == 0)
				MessageErr(LoadPack.StringFormat("Le code ou le modèle ({0}) n'existe pas dans la base", code));
			else if (DansLeMagasin && articles.RemoveAll(a => a.No_Article == null) > 0 && articles.Count == 0)
				MessageErr(LoadPack.StringFormat("Le code ({0}) n'a pas d'article dans le magasin {1}", code, No_Magasin));
			return articles;
		}

		/// <summary>Le tag de commande de la ligne, comme IRecCde le lit pour retrouver la commande.</summary>
		protected string TagCde()
		{
			string tag = ALaBonneTaille(_InfoImportation[ChampDImportation.EnteteCde].Champ.ToLower(), IExtracteur.InfoTables["entcde"].Champs["tag"]);
			return _InfoImportation[OptionImportion.TagCle].TBool == TBool.True ? Ean13.CalculEan(tag) : tag;
		}

		/// <summary>Le prix du champ de la ligne, null s'il est vide : en centimes avec TypeDePrix ; avec ForcerMonnaies, converti
		/// de la monnaie du magasin dans la monnaie forcée.</summary>
		protected decimal? Prix(ChampDImportation Champ, string No_Magasin)
		{
			InfoChamp champ = _InfoImportation[Champ];
			if (champ.Champ == "")
				return null;
			decimal prix = champ.ChampNumeric / (_InfoImportation[OptionImportion.TypeDePrix].TBool == TBool.True ? 100 : 1);
			return _ForcerMonnaies ? RetourMonnaiesMagasin(IExtracteur.CreateContexteMetier(), No_Magasin).ToConvert(prix, _MetierMonnaiesParites, _UserParams.LocalComportement.TailleDecimal) : prix;
		}

		/// <summary>La date de la ligne (champ DateLiv au format de l'option TypeDate), sinon Defaut.</summary>
		protected DateTime? DateLigne(DateTime? Defaut)
		{
			InfoChamp champ = _InfoImportation[ChampDImportation.DateLiv];
			return champ.Champ != "" ? DeFormatDate(champ.Champ, OptionImportion.TypeDate) : Defaut;
		}

		protected string Libelle => LoadPack.StringFormat("Importation du fichier {0}", new FileInfo(_FileName).Name);

		protected static object No(string No) => string.IsNullOrEmpty(No) || No == "%nil%" ? null : (object)Convert.ToInt64(No);

		/// <summary>Insère une ligne de Table et rend son numéro.</summary>
		protected static long Inserer(ContexteMetier Metier, string Table, params Field[] Fields)
			=> Metier.SqlGet<long>("{0}", string.Format("INSERT INTO {0} ({1}) VALUES ({2}) RETURNING no_{0}", Table,
			                                            string.Join(", ", Fields.Select(f => f.Nom)), string.Join(", ", Fields.Select(f => StringSQL.Litteral(f.Valeur)))));

		protected static void AjouteStock(ContexteMetier Metier, long No_Article, int Qte)
			=> Metier.Execute(string.Format("UPDATE article SET stock = stock + {0} WHERE no_article = {1}", Qte, No_Article));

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

		/// <summary>Écrit les documents des lignes lues.</summary>
		protected abstract void Ecrire(ProgressTraitment Source, ContexteMetier Metier);

		public override void Enregistrement(ProgressTraitment Source)
		{
			ContexteMetier metier = IExtracteur.CreateContexteMetier(Source);
			metier.Transaction(true);
			try
			{
				Ecrire(Source, metier);
				metier.SendToReplicateur(AddControlFile(), RepPriorities.Entity, JobTypes.Auto, null, false);
				metier.Commit();
			}
			catch (Exception e)
			{
				metier.RollBack();
				throw new Exception("RollBack", e);
			}
		}
	}
}
