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
			string no_magasin = Magasin(Source, "");
			Article article = no_magasin == "" ? null : Articles(Source, Cpt, Ligne, no_magasin, true).LastOrDefault();
			if (article == null)
				return;
			if (!_Inventaires.TryGetValue(no_magasin, out var comptes))
				_Inventaires.Add(no_magasin, comptes = new Dictionary<long, int>());
			comptes.TryGetValue(article.No_Article.Value, out int qte);
			InfoChamp champ = _InfoImportation[ChampDImportation.Qte];
			comptes[article.No_Article.Value] = qte + (champ.Actif ? champ.ChampInt : 1);
		}

		protected override void Ecrire(ProgressTraitment Source, ContexteMetier Metier)
		{
			foreach (var inventaire in _Inventaires)
			{
				long no = Inserer(Metier, "inventaire", new Field("no_magasin", No(inventaire.Key)), new Field("date_inventaire", DateTime.Today), new Field("libelle", Libelle));
				foreach (var compte in inventaire.Value)
					Inserer(Metier, "inventairedet", new Field("no_inventaire", no), new Field("no_article", compte.Key), new Field("qte", compte.Value));
				IExtracteur.Message(LoadPack.StringFormat("Création de l'inventaire N° {0} du magasin {1}", no, inventaire.Key));
			}
		}
	}
}
