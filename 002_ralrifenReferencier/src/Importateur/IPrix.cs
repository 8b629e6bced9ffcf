using System;
using System.Collections.Generic;
using System.Linq;
using LoadResources;
using mellaNia.Common;
using mellaNia.Utilitaire;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace mellaNia.Importateur
{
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
			var magasins = _InfoImportation[ChampDImportation.Magasin].Actif ? new List<string> { Magasin(Source, "") } : _ListMagasin;
			foreach (string no_magasin in magasins.Where(m => m != ""))
			{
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
}
