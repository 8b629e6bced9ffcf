using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LoadResources;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using mellaNia.Common;
using mellaNia.Utilitaire;

namespace mellaNia.Importateur
{
	/// <summary>
	/// La base commune des importations de commandes, d'acquittements, de transferts, de prix, de ventes et d'inventaires :
	/// le magasin de la ligne, la recherche de ses articles par code barre ou par modèle, ses prix et sa date ;
	/// l'enregistrement de ce que les lignes ont réuni en une transaction.
	/// </summary>
	public abstract class ExtracteurArticle : Extracteur
	{
		/// <summary>
		/// No_Article is null only for a code found without an article in the magasin.
		/// </summary>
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

		/// <summary>Les articles de la ligne dans le magasin, par son code barre ou, avec RechercheModele, par son modèle.
		/// Aucun, avec un message, si le code est inconnu ou si (DansLeMagasin) ses articles n'existent pas dans le magasin.</summary>
		protected List<Article> Articles(ProgressTraitment Source, int Cpt, string Ligne, string No_Magasin, bool DansLeMagasin)
		{
			// Quotes are doubled because the values are put inside SQL string literals.
			string gencod = Gencod(Ligne, true), magasin = No_Magasin.Replace("'", "''");
			// Model search reads article rows of the magasin directly, so No_Article is always
			// set. Code search LEFT JOINs article, so a known code still yields its criterion and
			// size with a null No_Article when the magasin has no article for it.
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
			// Null prices are read as 0.
			IExtracteur.CreateContexteMetier(Source).SQLReader(sql, d => articles.Add(new Article
			{
				No_CritMod = d.DataReader.GetInt64(0), No_LibTaille = d.DataReader.GetInt64(1),
				No_Article = d.DataReader.IsDBNull(2) ? (long?)null : d.DataReader.GetInt64(2),
				PA_HC = d.DataReader.IsDBNull(3) ? 0 : d.DataReader.GetDecimal(3), PV = d.DataReader.IsDBNull(4) ? 0 : d.DataReader.GetDecimal(4),
			}));
			// Only the part before the first '-' is shown in messages. gencod may have been
			// changed by RetourWhere through ref.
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
			// The tag is lower-cased and cut to the size of entcde.tag, so it matches the
			// lower(tag) lookups made by commands and acknowledgements.
			return _InfoImportation[OptionImportion.TagCle].TBool == TBool.True ? Ean13.CalculEan(tag) : tag;
		}

		/// <summary>Le prix du champ de la ligne, null s'il est vide : en centimes avec TypeDePrix ; avec ForcerMonnaies, converti
		/// de la monnaie du magasin dans la monnaie forcée.</summary>
		protected decimal? Prix(ChampDImportation Champ, string No_Magasin)
		{
			InfoChamp champ = _InfoImportation[Champ];
			if (champ.Champ == "")
				return null;
			// With TypeDePrix the field holds cents: "1250" gives 12.50.
			return EnMonnaie(champ.ChampNumeric / (_InfoImportation[OptionImportion.TypeDePrix].TBool == TBool.True ? 100 : 1), No_Magasin);
		}

		/// <summary>La date de la ligne (champ DateLiv), sinon Defaut.</summary>
		protected DateTime? DateLigne(DateTime? Defaut) => DateChamp(ChampDImportation.DateLiv) ?? Defaut;

		/// <summary>
		/// Only the file name, without its directory.
		/// </summary>
		protected string Libelle => LoadPack.StringFormat("Importation du fichier {0}", new FileInfo(_FileName).Name);

		/// <summary>
		/// An empty string and "%nil%" both give a null column. Any other value must parse as a
		/// long, or Convert throws.
		/// </summary>
		protected static object No(string No) => string.IsNullOrEmpty(No) || No == "%nil%" ? null : (object)Convert.ToInt64(No);

		/// <summary>Insère une ligne de Table et rend son numéro.</summary>
		protected static long Inserer(ContexteMetier Metier, string Table, params Field[] Fields)
			=> Convert.ToInt64(Metier.SendToReplicateur(new InsInsertMagic(Table, Fields.Concat(new[] { new MagicField("no_" + Table) }).ToArray()),
			                                            RepPriorities.Entity, JobTypes.Auto).ListMagic[0].Valeur);

		/// <summary>
		/// A negative Qte lowers the stock.
		/// </summary>
		protected static void AjouteStock(ContexteMetier Metier, long No_Article, int Qte)
			=> Metier.Execute(string.Format("UPDATE article SET stock = stock + {0} WHERE no_article = {1}", Qte, No_Article));


		/// <summary>Écrit les documents des lignes lues.</summary>
		protected abstract void Ecrire(ProgressTraitment Source, ContexteMetier Metier);

		/// <summary>
		/// All documents of the file are written through a single EnTransaction call.
		/// </summary>
		public override void Enregistrement(ProgressTraitment Source) => EnTransaction(Source, metier => Ecrire(Source, metier));
	}

	/// <summary>
	/// Commandes fournisseur : une commande (entcde) par magasin et tag de commande, une ligne (ligcde) par critère et taille
	/// avec sa quantité, ses prix et sa date de livraison. Une commande du même tag et du même magasin est mise à jour ;
	/// les réceptions sur commande (IRecCde) la retrouvent par son tag.
	/// </summary>
	public class ICommande : ExtracteurArticle
	{
		private class LigneCde
		{
			public int Qte;
			public decimal? PA_HC, PA, PV;
			public DateTime DateLiv;
		}

		private readonly string _No_Magasin, _TypeCde;
		private readonly DateTime _DateBon, _DateLiv;
		private readonly decimal _Coef_Pa;
		private string _No_Fournisseur;
		private Dictionary<(string Magasin, string Tag), Dictionary<(long CritMod, long LibTaille), LigneCde>> _Commandes;

		/// <param name="TypeCde">le type de la commande, gardé dans entcde.type_cde.</param>
		public ICommande(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Collection, string No_Marque, string No_Magasin,
		                 DateTime DateBon, decimal Coef_Pa, DateTime DateLiv, string TypeCde, bool ForcerMonnaies, string No_Monnaies)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, No_Collection, No_Marque, ForcerMonnaies, No_Monnaies)
		{
			_No_Magasin = No_Magasin;
			_DateBon = DateBon;
			_Coef_Pa = Coef_Pa;
			_DateLiv = DateLiv;
			_TypeCde = TypeCde;
		}

		public override TImp TypeImport => TImp.Commande;

		protected override void Init(ProgressTraitment Source)
		{
			_Commandes = new Dictionary<(string, string), Dictionary<(long, long), LigneCde>>();
			// The supplier comes from the referencing parameters. When none is found, No turns the
			// empty result into null.
			_No_Fournisseur = IExtracteur.DonneeMoiLeNoDe(Source, string.Format("SELECT no_fournisseur FROM param_referencier WHERE no_param_referencier = '{0}'", _No_Param_Referencier.Replace("'", "''")));
		}

		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			string no_magasin = NoMagasinLigne(Source, _No_Magasin);
			if (no_magasin == "")
				return;
			// Only the last article found is kept. The magasin need not have it, because an order
			// line needs only the criterion and size.
			Article article = Articles(Source, Cpt, Ligne, no_magasin, false).LastOrDefault();
			if (article == null)
				return;
			int qte = _InfoImportation[ChampDImportation.Qte].ChampInt;
			// A zero or negative quantity skips the line with a message.
			if (qte <= 0)
			{
				IExtracteur.Message(LoadPack.StringFormat("Il n'a pas de quantité pour le gencod ({0})", Gencod(Ligne, true)));
				return;
			}
			var cle = (no_magasin, TagCde());
			if (!_Commandes.TryGetValue(cle, out var lignes))
				_Commandes.Add(cle, lignes = new Dictionary<(long, long), LigneCde>());
			if (!lignes.TryGetValue((article.No_CritMod, article.No_LibTaille), out LigneCde ligne))
				lignes.Add((article.No_CritMod, article.No_LibTaille), ligne = new LigneCde());
			// Quantities of repeated lines add up. A non-empty price replaces the earlier one, and
			// an empty one keeps it. PA_HC is assigned before PA so the fallback uses the updated
			// value: PA_HC 10 and Coef_Pa 1.2 give PA 12. Without PA_Reel on a later line, PA is
			// recomputed, and with no PA_HC it stays null.
			ligne.Qte += qte;
			ligne.PA_HC = Prix(ChampDImportation.PA, no_magasin) ?? ligne.PA_HC;
			ligne.PA = Prix(ChampDImportation.PA_Reel, no_magasin) ?? ligne.PA_HC * _Coef_Pa;
			ligne.PV = Prix(ChampDImportation.PV, no_magasin) ?? ligne.PV;
			// The last line's date wins. The task's delivery date guarantees a value.
			ligne.DateLiv = DateLigne(_DateLiv).Value;
		}

		protected override void Ecrire(ProgressTraitment Source, ContexteMetier Metier)
		{
			foreach (var commande in _Commandes)
			{
				string tag = commande.Key.Tag;
				var entete = new[]
				{
					new Field("tag", tag), new Field("no_magasin", No(commande.Key.Magasin)), new Field("no_fournisseur", No(_No_Fournisseur)),
					new Field("no_collection", No(_No_Collection)), new Field("date_cde", _DateBon.Date), new Field("type_cde", _TypeCde), new Field("libelle", Libelle),
				};
				// An empty tag always creates a new command. Otherwise the latest command of that
				// lower-cased tag in the magasin is reused, and its header fields are rewritten.
				long? no = tag == "" ? null : Metier.SqlGet<long?>("SELECT no_entcde FROM entcde WHERE lower(tag) = {0} AND no_magasin = {1} ORDER BY no_entcde DESC LIMIT 1",
				                                                  StringSQL.Litteral(tag), commande.Key.Magasin);
				if (no == null)
					no = Inserer(Metier, "entcde", entete);
				else
					Metier.SendToReplicateur(new InsUpdateMagic("entcde", entete, no.Value), RepPriorities.Entity, JobTypes.Auto);
				// The three key columns identify the command line to write, one per criterion and
				// size.
				foreach (var ligne in commande.Value)
					Metier.SendToReplicateur(new InstInsertToUpdateMagic("ligcde", new[] { "no_entcde", "no_critmod", "no_libtaille" }, new[]
					{
						new Field("no_entcde", no), new Field("no_critmod", ligne.Key.CritMod), new Field("no_libtaille", ligne.Key.LibTaille),
						new Field("qte", ligne.Value.Qte), new Field("pa_hc", ligne.Value.PA_HC), new Field("pa", ligne.Value.PA),
						new Field("pv", ligne.Value.PV), new Field("date_liv", ligne.Value.DateLiv.Date),
					}), RepPriorities.Entity, JobTypes.Auto);
				IExtracteur.Message(LoadPack.StringFormat("Création ou modification de la commande {0} du magasin {1}", tag, commande.Key.Magasin));
			}
		}
	}

	/// <summary>Commandes fournisseur du second format : les colonnes et options du type CommandeTwo, le même traitement.</summary>
	public class ICommandeTwo : ICommande
	{
		public ICommandeTwo(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Collection, string No_Marque, string No_Magasin,
		                    DateTime DateBon, decimal Coef_Pa, DateTime DateLiv, string TypeCde, bool ForcerMonnaies, string No_Monnaies)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, No_Collection, No_Marque, No_Magasin, DateBon, Coef_Pa, DateLiv, TypeCde, ForcerMonnaies, No_Monnaies)
		{
		}

		public override TImp TypeImport => TImp.CommandeTwo;
	}

	/// <summary>
	/// Acquittements de commande : pour la commande du tag de la ligne, la quantité et la date (DateLiv) confirmées par le
	/// fournisseur sur la ligne du critère et de la taille du code (ligcde.qte_confirmee, date_confirmee).
	/// </summary>
	public class IAcquittementCde : ExtracteurArticle
	{
		private Dictionary<long, Field[]> _Confirmations;

		public IAcquittementCde(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, "", "", false, "")
		{
		}

		public override TImp TypeImport => TImp.AcquittementCde;

		protected override void Init(ProgressTraitment Source) => _Confirmations = new Dictionary<long, Field[]>();

		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			string tag = TagCde();
			// The magasin is that of the latest command with this tag. Without one, the line is
			// rejected.
			string no_magasin = IExtracteur.DonneeMoiLeNoDe(Source, string.Format("SELECT no_magasin FROM entcde WHERE lower(tag) = '{0}' ORDER BY no_entcde DESC LIMIT 1", tag.Replace("'", "''")));
			if (no_magasin == "")
			{
				MessageErr(LoadPack.StringFormat("La commande ({0}) n'existe pas", tag));
				return;
			}
			Article article = Articles(Source, Cpt, Ligne, no_magasin, false).LastOrDefault();
			if (article == null)
				return;
			// The line is searched across every command carrying this tag, and the latest matching
			// one is taken.
			string no_ligcde = IExtracteur.DonneeMoiLeNoDe(Source, string.Format("SELECT l.no_ligcde FROM ligcde AS l JOIN entcde AS e USING(no_entcde) WHERE lower(e.tag) = '{0}' " +
			                                                                     "AND l.no_critmod = {1} AND l.no_libtaille = {2} ORDER BY l.no_ligcde DESC LIMIT 1", tag.Replace("'", "''"), article.No_CritMod, article.No_LibTaille));
			if (no_ligcde == "")
			{
				MessageErr(LoadPack.StringFormat("Le code ({0}) n'est pas dans la commande ({1})", Gencod(Ligne, true), tag));
				return;
			}
			DateTime? date = DateLigne(null);
			// qte_confirmee is always written, even as 0. date_confirmee is added only when the
			// line has a date, so an existing date is otherwise left as it is.
			var champs = new List<Field> { new Field("qte_confirmee", _InfoImportation[ChampDImportation.Qte].ChampInt) };
			if (date != null)
				champs.Add(new Field("date_confirmee", date.Value.Date));
			// Keyed by the command line, so a later file line for the same line replaces the
			// earlier confirmation instead of adding to it.
			_Confirmations[Convert.ToInt64(no_ligcde)] = champs.ToArray();
		}

		protected override void Ecrire(ProgressTraitment Source, ContexteMetier Metier)
		{
			foreach (var confirmation in _Confirmations)
				Metier.SendToReplicateur(new InsUpdateMagic("ligcde", confirmation.Value, confirmation.Key), RepPriorities.Entity, JobTypes.Auto);
			IExtracteur.Message(LoadPack.StringFormat("Acquittement de {0} lignes de commande", _Confirmations.Count));
		}
	}

	/// <summary>
	/// Transferts de stock du magasin E (le champ Magasin de la ligne, sinon celui de la tâche) au magasin R : par magasin E
	/// et date, une sortie de E (mvtmagasin typeent 128) et une entrée dans R (typeent 64), une ligne (mvtlig) par critère
	/// et un détail (mvtdet) par article ; le stock des articles passe de E à R.
	/// </summary>
	public class ITransfert : ExtracteurArticle
	{
		private class Transfert
		{
			public string MagasinE;
			public DateTime Date;
			public Article E, R;
			public int Qte;
			public decimal PA;
		}

		private readonly string _No_MagasinE, _No_MagasinR, _TypeUniversalMvt;
		private readonly DateTime _DateBon;
		private readonly decimal _Coef_Pa;
		private List<Transfert> _Transferts;

		/// <param name="TypeUniversalMvt">le type du mouvement, gardé dans mvtmagasin.type_mvt.</param>
		public ITransfert(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Collection, string No_Marque,
		                  string No_MagasinE, string No_MagasinR, DateTime DateBon, decimal Coef_Pa, string TypeUniversalMvt)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, No_Collection, No_Marque, false, "")
		{
			_No_MagasinE = No_MagasinE;
			_No_MagasinR = No_MagasinR;
			_DateBon = DateBon;
			_Coef_Pa = Coef_Pa;
			_TypeUniversalMvt = TypeUniversalMvt;
		}

		public override TImp TypeImport => TImp.Transfert;

		protected override void Init(ProgressTraitment Source) => _Transferts = new List<Transfert>();

		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			string no_magasin = NoMagasinLigne(Source, _No_MagasinE);
			if (no_magasin == "")
				return;
			Article e = Articles(Source, Cpt, Ligne, no_magasin, true).LastOrDefault();
			// R is looked up only when E was found, and only among articles of the same criterion
			// and size in magasin R. Both lookups use DansLeMagasin, so No_Article is never null,
			// which Mouvement relies on with .Value.
			Article r = e == null ? null : Articles(Source, Cpt, Ligne, _No_MagasinR, true).LastOrDefault(a => a.No_CritMod == e.No_CritMod && a.No_LibTaille == e.No_LibTaille);
			if (r == null)
				return;
			_Transferts.Add(new Transfert
			{
				MagasinE = no_magasin, Date = DateLigne(_DateBon).Value.Date, E = e, R = r, Qte = _InfoImportation[ChampDImportation.Qte].ChampInt,
				PA = (Prix(ChampDImportation.PA, no_magasin) ?? e.PA_HC) * _Coef_Pa,
			});
		}

		protected override void Ecrire(ProgressTraitment Source, ContexteMetier Metier)
		{
			// One exit and one entry movement per source magasin and date.
			foreach (var document in _Transferts.GroupBy(t => (t.MagasinE, t.Date)))
			{
				// The exit is written before the entry, and its number is the one reported.
				long sortie = Mouvement(Metier, document, 128, No(document.Key.MagasinE), No(_No_MagasinR), t => t.E);
				Mouvement(Metier, document, 64, No(_No_MagasinR), No(document.Key.MagasinE), t => t.R);
				IExtracteur.Message(LoadPack.StringFormat("Création du transfert N° {0} du magasin {1} au magasin {2}", sortie, document.Key.MagasinE, _No_MagasinR));
			}
		}

		/// <summary>Le mouvement (sortie ou entrée) des transferts dans le magasin, avec le stock de ses articles.</summary>
		private long Mouvement(ContexteMetier Metier, IGrouping<(string, DateTime Date), Transfert> Transferts, int TypeEnt, object No_Magasin, object No_MagasinLie, Func<Transfert, Article> Article)
		{
			long no = Inserer(Metier, "mvtmagasin", new Field("typeent", TypeEnt), new Field("maj", 2), new Field("datevaleur", Transferts.Key.Date), new Field("no_magasin", No_Magasin),
			                  new Field("no_magasin_lie", No_MagasinLie), new Field("type_mvt", _TypeUniversalMvt), new Field("libelle", Libelle));
			foreach (var critmod in Transferts.GroupBy(t => Article(t).No_CritMod))
			{
				long no_mvtlig = Inserer(Metier, "mvtlig", new Field("no_mvtmagasin", no), new Field("no_critmod", critmod.Key));
				// Lines of the same article are summed. The price and size are taken from the
				// first of them.
				foreach (var article in critmod.GroupBy(t => Article(t).No_Article.Value))
				{
					int qte = article.Sum(t => t.Qte);
					Inserer(Metier, "mvtdet", new Field("no_mvtlig", no_mvtlig), new Field("no_article", article.Key), new Field("no_libtaille", Article(article.First()).No_LibTaille),
					        new Field("qt_mvt", qte), new Field("pa", article.First().PA));
					// The entry (64) adds to the stock, and the exit subtracts from it.
					AjouteStock(Metier, article.Key, TypeEnt == 64 ? qte : -qte);
				}
			}
			return no;
		}
	}

	/// <summary>
	/// Changements de prix : les prix de la ligne (PV, PVHT, PA) deviennent ceux (article.pva, pvaht, pa_hc) des articles de son
	/// code ou de son modèle dans son magasin, ou, sans champ Magasin, dans chacun des magasins de la tâche.
	/// </summary>
	public class IPrix : ExtracteurArticle
	{
		private readonly List<string> _ListMagasin;
		private Dictionary<long, Field[]> _Prix;

		public IPrix(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Collection, string No_Marque,
		             List<string> ListMagasin, DateTime DateBon, bool ForcerMonnaies, string No_Monnaies)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, No_Collection, No_Marque, ForcerMonnaies, No_Monnaies)
		{
			_ListMagasin = ListMagasin;
		}

		public override TImp TypeImport => TImp.ChangementPrix;

		protected override void Init(ProgressTraitment Source) => _Prix = new Dictionary<long, Field[]>();

		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			// With the Magasin field active, only the line's magasin is used, and an empty result
			// is filtered out just below. Otherwise every magasin of the task gets the prices.
			var magasins = _InfoImportation[ChampDImportation.Magasin].Actif ? new List<string> { NoMagasinLigne(Source, "") } : _ListMagasin;
			foreach (string no_magasin in magasins.Where(m => m != ""))
			{
				// Empty price fields are left out, so only the prices present in the line are
				// written.
				var prix = new[] { ("pva", ChampDImportation.PV), ("pvaht", ChampDImportation.PVHT), ("pa_hc", ChampDImportation.PA) }
					.Select(p => new Field(p.Item1, Prix(p.Item2, no_magasin))).Where(f => f.Valeur != null).ToArray();
				foreach (Article article in Articles(Source, Cpt, Ligne, no_magasin, true))
					_Prix[article.No_Article.Value] = prix;
			}
		}

		protected override void Ecrire(ProgressTraitment Source, ContexteMetier Metier)
		{
			foreach (var prix in _Prix)
				Metier.SendToReplicateur(new InsUpdateMagic("article", prix.Value, prix.Key), RepPriorities.Entity, JobTypes.Auto);
			IExtracteur.Message(LoadPack.StringFormat("Changement de prix de {0} articles", _Prix.Count));
		}
	}

	/// <summary>
	/// Ventes : une vente (detvte) par ligne, l'article du code dans le magasin de la ligne, sa quantité, son prix (PV, sinon
	/// article.pva) et sa date (DateLiv, sinon aujourd'hui) ; le stock de l'article en est diminué, sauf SansModifStock.
	/// </summary>
	public class IVente : ExtracteurArticle
	{
		private readonly string _No_Sous_Famille, _No_Vendeur;
		private readonly bool _SansModifStock;
		private List<Field[]> _Ventes;

		/// <param name="No_Sous_Famille">la sous-famille des ventes (detvte.no_sous_famille).</param>
		/// <param name="No_Vendeur">le vendeur des ventes (detvte.no_vendeur).</param>
		public IVente(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Sous_Famille, string No_Vendeur,
		              bool ForcerMonnaies, string No_Monnaies, bool SansModifStock)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, "", "", ForcerMonnaies, No_Monnaies)
		{
			_No_Sous_Famille = No_Sous_Famille;
			_No_Vendeur = No_Vendeur;
			_SansModifStock = SansModifStock;
		}

		public override TImp TypeImport => TImp.Vente;

		protected override void Init(ProgressTraitment Source) => _Ventes = new List<Field[]>();

		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			string no_magasin = NoMagasinLigne(Source, "");
			Article article = no_magasin == "" ? null : Articles(Source, Cpt, Ligne, no_magasin, true).LastOrDefault();
			// The order of these fields is part of the contract: Ecrire reads back index 0 as
			// no_article and index 2 as qt_vte to update stock, so inserting or reordering fields
			// here breaks the stock update.
			if (article != null)
				_Ventes.Add(new[]
				{
					new Field("no_article", article.No_Article), new Field("no_magasin", No(no_magasin)), new Field("qt_vte", _InfoImportation[ChampDImportation.Qte].ChampInt),
					new Field("pv", Prix(ChampDImportation.PV, no_magasin) ?? article.PV), new Field("date_vte", DateLigne(DateTime.Today).Value.Date), new Field("maj", 2),
					new Field("no_sous_famille", No(_No_Sous_Famille)), new Field("no_vendeur", No(_No_Vendeur)),
				});
		}

		protected override void Ecrire(ProgressTraitment Source, ContexteMetier Metier)
		{
			foreach (Field[] vente in _Ventes)
			{
				Inserer(Metier, "detvte", vente);
				// The casts unbox the boxed values at indexes 0 and 2. The stock goes down by the
				// quantity sold, so a negative quantity raises it.
				if (!_SansModifStock)
					AjouteStock(Metier, (long)vente[0].Valeur, -(int)vente[2].Valeur);
			}
			IExtracteur.Message(LoadPack.StringFormat("Importation de {0} ventes", _Ventes.Count));
		}
	}

	/// <summary>
	/// Inventaires par codes barres : un inventaire (inventaire) par magasin, la quantité comptée de chaque article
	/// (inventairedet) étant la somme des lignes de son code (Qte, sinon 1 par lecture).
	/// </summary>
	public class IInventaireBarres : ExtracteurArticle
	{
		private Dictionary<string, Dictionary<long, int>> _Inventaires;

		public IInventaireBarres(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, "", "", false, "")
		{
		}

		public override TImp TypeImport => TImp.Inventaire;

		protected override void Init(ProgressTraitment Source) => _Inventaires = new Dictionary<string, Dictionary<long, int>>();

		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			string no_magasin = NoMagasinLigne(Source, "");
			Article article = no_magasin == "" ? null : Articles(Source, Cpt, Ligne, no_magasin, true).LastOrDefault();
			if (article == null)
				return;
			if (!_Inventaires.TryGetValue(no_magasin, out var comptes))
				_Inventaires.Add(no_magasin, comptes = new Dictionary<long, int>());
			comptes.TryGetValue(article.No_Article.Value, out int qte);
			InfoChamp champ = _InfoImportation[ChampDImportation.Qte];
			// Example: three scans without a Qte field count 3; lines with Qte 2 and 5 count 7.
			comptes[article.No_Article.Value] = qte + (champ.Actif ? champ.ChampInt : 1);
		}

		protected override void Ecrire(ProgressTraitment Source, ContexteMetier Metier)
		{
			foreach (var inventaire in _Inventaires)
			{
				// The inventory is dated today, whatever the dates in the file.
				long no = Inserer(Metier, "inventaire", new Field("no_magasin", No(inventaire.Key)), new Field("date_inventaire", DateTime.Today), new Field("libelle", Libelle));
				foreach (var compte in inventaire.Value)
					Inserer(Metier, "inventairedet", new Field("no_inventaire", no), new Field("no_article", compte.Key), new Field("qte", compte.Value));
				IExtracteur.Message(LoadPack.StringFormat("Création de l'inventaire N° {0} du magasin {1}", no, inventaire.Key));
			}
		}
	}
}
