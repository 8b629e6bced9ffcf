using System;
using System.Collections.Generic;
using System.Linq;
using LoadResources;
using mellaNia.Common;
using mellaNia.Utilitaire;
using RepGestionBase;
using RepGestionBase.Replication;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace mellaNia.Importateur
{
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
			string no_magasin = Magasin(Source, _No_MagasinE);
			if (no_magasin == "")
				return;
			Article e = Articles(Source, Cpt, Ligne, no_magasin, true).LastOrDefault();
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
			foreach (var document in _Transferts.GroupBy(t => (t.MagasinE, t.Date)))
			{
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
				foreach (var article in critmod.GroupBy(t => Article(t).No_Article.Value))
				{
					int qte = article.Sum(t => t.Qte);
					Inserer(Metier, "mvtdet", new Field("no_mvtlig", no_mvtlig), new Field("no_article", article.Key), new Field("no_libtaille", Article(article.First()).No_LibTaille),
					        new Field("qt_mvt", qte), new Field("pa", article.First().PA));
					AjouteStock(Metier, article.Key, TypeEnt == 64 ? qte : -qte);
				}
			}
			return no;
		}
	}
}
