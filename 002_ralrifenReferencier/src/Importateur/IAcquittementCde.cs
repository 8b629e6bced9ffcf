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
			string no_magasin = IExtracteur.DonneeMoiLeNoDe(Source, string.Format("SELECT no_magasin FROM entcde WHERE lower(tag) = '{0}' ORDER BY no_entcde DESC LIMIT 1", tag.Replace("'", "''")));
			if (no_magasin == "")
			{
				MessageErr(LoadPack.StringFormat("La commande ({0}) n'existe pas", tag));
				return;
			}
			Article article = Articles(Source, Cpt, Ligne, no_magasin, false).LastOrDefault();
			if (article == null)
				return;
			string no_ligcde = IExtracteur.DonneeMoiLeNoDe(Source, string.Format("SELECT l.no_ligcde FROM ligcde AS l JOIN entcde AS e USING(no_entcde) WHERE lower(e.tag) = '{0}' " +
			                                                                     "AND l.no_critmod = {1} AND l.no_libtaille = {2} ORDER BY l.no_ligcde DESC LIMIT 1", tag.Replace("'", "''"), article.No_CritMod, article.No_LibTaille));
			if (no_ligcde == "")
			{
				MessageErr(LoadPack.StringFormat("Le code ({0}) n'est pas dans la commande ({1})", Gencod(Ligne, true), tag));
				return;
			}
			DateTime? date = DateLigne(null);
			var champs = new List<Field> { new Field("qte_confirmee", _InfoImportation[ChampDImportation.Qte].ChampInt) };
			if (date != null)
				champs.Add(new Field("date_confirmee", date.Value.Date));
			_Confirmations[Convert.ToInt64(no_ligcde)] = champs.ToArray();
		}

		protected override void Ecrire(ProgressTraitment Source, ContexteMetier Metier)
		{
			foreach (var confirmation in _Confirmations)
				Metier.SendToReplicateur(new InsUpdateMagic("ligcde", confirmation.Value, confirmation.Key), RepPriorities.Entity, JobTypes.Auto);
			IExtracteur.Message(LoadPack.StringFormat("Acquittement de {0} lignes de commande", _Confirmations.Count));
		}
	}
}
