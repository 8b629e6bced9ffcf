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
			string no_magasin = Magasin(Source, "");
			Article article = no_magasin == "" ? null : Articles(Source, Cpt, Ligne, no_magasin, true).LastOrDefault();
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
				if (!_SansModifStock)
					AjouteStock(Metier, (long)vente[0].Valeur, -(int)vente[2].Valeur);
			}
			IExtracteur.Message(LoadPack.StringFormat("Importation de {0} ventes", _Ventes.Count));
		}
	}
}
