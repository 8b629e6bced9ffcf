using System;
using System.Collections.Generic;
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
			_No_Fournisseur = IExtracteur.DonneeMoiLeNoDe(Source, string.Format("SELECT no_fournisseur FROM param_referencier WHERE no_param_referencier = '{0}'", _No_Param_Referencier.Replace("'", "''")));
		}

		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			string no_magasin = Magasin(Source, _No_Magasin);
			if (no_magasin == "")
				return;
			Article article = Articles(Source, Cpt, Ligne, no_magasin, false).LastOrDefault();
			if (article == null)
				return;
			int qte = _InfoImportation[ChampDImportation.Qte].ChampInt;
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
			ligne.Qte += qte;
			ligne.PA_HC = Prix(ChampDImportation.PA, no_magasin) ?? ligne.PA_HC;
			ligne.PA = Prix(ChampDImportation.PA_Reel, no_magasin) ?? ligne.PA_HC * _Coef_Pa;
			ligne.PV = Prix(ChampDImportation.PV, no_magasin) ?? ligne.PV;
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
				long? no = tag == "" ? null : Metier.SqlGet<long?>("SELECT no_entcde FROM entcde WHERE lower(tag) = {0} AND no_magasin = {1} ORDER BY no_entcde DESC LIMIT 1",
				                                                  StringSQL.Litteral(tag), commande.Key.Magasin);
				if (no == null)
					no = Inserer(Metier, "entcde", entete);
				else
					Metier.SendToReplicateur(new InsUpdateMagic("entcde", entete, no.Value), RepPriorities.Entity, JobTypes.Auto);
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
}
