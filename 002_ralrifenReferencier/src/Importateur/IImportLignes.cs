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
	/// La base des importations ligne à ligne (clients, disponibilités, colis, budgets, objectifs, chèques cadeaux, réservations,
	/// descriptions, changements de modèle) : chaque ligne ajoute ses créations ou mises à jour, écrites en une transaction
	/// à la fin d'un fichier sans erreur.
	/// </summary>
	public abstract class IImportLignes : Extracteur
	{
		private readonly string _Traitement;
		private readonly string _No_Marque;
		private readonly Instructions _Lignes = new Instructions();

		protected IImportLignes(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string Traitement,
		                        string No_Marque = "", bool ForcerMonnaies = false, string No_Monnaies = "") : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, "", ForcerMonnaies, No_Monnaies)
		{
			_Traitement = Traitement;
			_No_Marque = No_Marque;
		}

		protected InfoChamp Champ(ChampDImportation Champ) => _InfoImportation[Champ];

		protected override void Init(ProgressTraitment Source)
		{
			IExtracteur.Message(LoadPack.Translate("Traitement " + _Traitement));
			_Lignes.Clear();
		}

		public override void Enregistrement(ProgressTraitment Source)
		{
			EnTransaction(Source, metier => metier.SendToReplicateur(_Lignes, RepPriorities.Entity, JobTypes.Auto));
			IExtracteur.Message(LoadPack.StringFormat("{0} ligne(s) enregistrée(s)", _Lignes.Count));
		}

		/// <summary>Crée ou met à jour la ligne de Table qui a les valeurs des colonnes Cles ; les champs inactifs (null) sont ignorés.</summary>
		protected void Ecrire(string Table, string[] Cles, params Field[] Champs)
		{
			foreach(Field f in Champs.Where(f => f?.Valeur is string))
				f.Valeur = ALaBonneTaille((string)f.Valeur, IExtracteur.InfoTables[Table].Champs[f.Nom]);
			_Lignes.Add(new InstInsertToUpdateMagic(Table, Cles, Champs.Where(f => f != null).ToArray()));
		}

		/// <summary>Met à jour les lignes de Table qui répondent à Condition.</summary>
		protected void Modifier(string Table, string Condition, params Field[] Champs) => _Lignes.Add(new InsUpdateConditionMagic(Table, Champs, Condition));

		protected Field Texte(string Colonne, ChampDImportation Champ) => this.Champ(Champ).Actif ? new Field(Colonne, this.Champ(Champ).Champ) : null;

		protected Field Nombre(string Colonne, ChampDImportation Champ) => this.Champ(Champ).Actif ? new Field(Colonne, this.Champ(Champ).ChampNumeric) : null;

		protected Field Date(string Colonne, ChampDImportation Champ) => DateChamp(Champ) is DateTime date ? new Field(Colonne, date) : null;

		/// <summary>Le modèle de la ligne (de la marque No_Marque quand elle est donnée), "" avec un message s'il n'existe pas.</summary>
		protected string NoModele(ProgressTraitment Source)
		{
			string code = Champ(ChampDImportation.Code_modele).Champ;
			return Numero(Source, string.Format("SELECT no_modele FROM modele WHERE code_modele = '{0}'{1}", code.Replace("'", "''"),
			                                    _AModifier(_No_Marque) ? " AND no_marque = " + Convert.ToInt64(_No_Marque) : ""), "Le modèle ({0}) n'existe pas dans la base", code);
		}

		/// <summary>La première colonne de la requête, "" avec le message Inconnu (sur Args) sans résultat.</summary>
		protected string Numero(ProgressTraitment Source, string Sql, string Inconnu, params object[] Args)
		{
			string no = IExtracteur.DonneeMoiLeNoDe(Source, Sql);
			if(no == "")
				MessageErr(LoadPack.StringFormat(LoadPack.Translate(Inconnu), Args));
			return no;
		}

		/// <summary>Le code barre de la ligne : no_code, no_critmod, no_libtaille et, avec un magasin, l'article du magasin ;
		/// null avec un message s'il n'existe pas (ou n'a pas d'article dans le magasin).</summary>
		protected string[] Code(ProgressTraitment Source, string No_Magasin = null)
		{
			string gencod = Gencod(null, true);
			string ligne = Numero(Source, string.Format(
				"SELECT concat(c.no_code, '|', cc.no_critmod, '|', cc.no_libtaille, '|', a.no_article) FROM code AS c JOIN critcode AS cc USING(no_code) " +
				"LEFT JOIN article AS a ON(a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin = {2}) WHERE c.code = '{0}' AND {1}{3}",
				gencod.Replace("'", "''"), ConditionCode.RetourWhereArticle("c"), No_Magasin ?? "NULL", No_Magasin == null ? "" : " AND a.no_article IS NOT NULL"),
				"Le code ({0}) n'existe pas dans la base", gencod);
			return ligne == "" ? null : ligne.Split('|');
		}
	}

	/// <summary>Les clients du magasin No_Magasin (ou du magasin de la ligne), par leur code.</summary>
	public class IClient : IImportLignes
	{
		private readonly string _No_Magasin;

		public IClient(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Magasin)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, "des clients")
		{
			_No_Magasin = No_Magasin;
		}

		public override TImp TypeImport { get { return TImp.Client; } }

		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			string no_magasin = NoMagasinLigne(Source, _No_Magasin);
			if(no_magasin == "")
				return;
			Ecrire("client", new[] { "no_magasin", "code_client" }, new Field("no_magasin", no_magasin), Texte("code_client", ChampDImportation.Code_Client),
			       Texte("nom", ChampDImportation.Nom), Texte("prenom", ChampDImportation.Prenom), Texte("adresse", ChampDImportation.Adresse),
			       Texte("code_postal", ChampDImportation.CodePostal), Texte("ville", ChampDImportation.Ville), Texte("telephone", ChampDImportation.Telephone),
			       Texte("email", ChampDImportation.Email));
		}
	}

	/// <summary>Les disponibilités d'un modèle (de la marque No_Marque) par taille, pour chacun de ses critères (dispotaille).</summary>
	public class IDispo : IImportLignes
	{
		public IDispo(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Marque)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, "des disponibilités", No_Marque)
		{
		}

		public override TImp TypeImport { get { return TImp.Disponibilite; } }

		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			string no_modele = NoModele(Source);
			if(no_modele == "")
				return;
			string taille = Champ(ChampDImportation.Taille).Champ;
			string no_libtaille = Numero(Source, string.Format("SELECT no_libtaille FROM libtaille WHERE libelle = '{0}'", taille.Replace("'", "''")), "La taille ({0}) n'existe pas dans la base", taille);
			if(no_libtaille == "")
				return;
			var critmods = new List<long>();
			IExtracteur.CreateContexteMetier(Source).SQLReader("SELECT no_critmod FROM critmod WHERE no_modele = " + no_modele, r => critmods.Add(r.DataReader.GetInt64(0)));
			foreach(long no_critmod in critmods)
				Ecrire("dispotaille", new[] { "no_critmod", "no_libtaille" }, new Field("no_critmod", no_critmod), new Field("no_libtaille", no_libtaille),
				       new Field("libellefour", taille), Nombre("typedispo", ChampDImportation.TypeDispo), Nombre("stockfourn", ChampDImportation.StockFounisseur),
				       Date("datedispo", ChampDImportation.DateDispo), new Field("t_lastmodif", DateTime.Now));
		}
	}

	/// <summary>Les grilles de colis (colisgrille), par leur libellé : poids et dimensions.</summary>
	public class IColis : IImportLignes
	{
		public IColis(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, "des grilles de colis")
		{
		}

		public override TImp TypeImport { get { return TImp.Colis; } }

		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			Ecrire("colisgrille", new[] { "libelle" }, Texte("libelle", ChampDImportation.NomGrille), Nombre("poids", ChampDImportation.Poids),
			       Nombre("longueur", ChampDImportation.Longueur), Nombre("largeur", ChampDImportation.Largeur), Nombre("hauteur", ChampDImportation.Hauteur));
		}
	}

	/// <summary>Les budgets par magasin et période (table budget) ; IObjectif, les objectifs de vente (table objectif).
	/// Avec ForcerMonnaies, le montant est converti de la monnaie du magasin dans la monnaie No_Monnaies.</summary>
	public class IBudget : IImportLignes
	{
		public IBudget(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, bool ForcerMonnaies, string No_Monnaies)
			: this(IExtracteur, UserParams, OptionImp, No_Param_Referencier, ForcerMonnaies, No_Monnaies, "des budgets")
		{
		}

		protected IBudget(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, bool ForcerMonnaies, string No_Monnaies, string Traitement)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, Traitement, "", ForcerMonnaies, No_Monnaies)
		{
		}

		public override TImp TypeImport { get { return TImp.Budget; } }

		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			string no_magasin = NoMagasinLigne(Source, "");
			if(no_magasin == "")
				return;
			Field montant = Nombre("montant", ChampDImportation.Montant);
			if(montant != null)
				montant.Valeur = EnMonnaie((decimal)montant.Valeur, no_magasin);
			string table = TypeImport.ToString().ToLower();
			Ecrire(table, new[] { "no_magasin", "date_debut", "date_fin" }, new Field("no_magasin", no_magasin),
			       Date("date_debut", ChampDImportation.DateDebut), Date("date_fin", ChampDImportation.DateFin), montant);
		}
	}

	public class IObjectif : IBudget
	{
		public IObjectif(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, bool ForcerMonnaies, string No_Monnaies)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, ForcerMonnaies, No_Monnaies, "des objectifs")
		{
		}

		public override TImp TypeImport { get { return TImp.Objectif; } }
	}

	/// <summary>Les chèques cadeaux, par leur numéro (le code barre de la ligne) : magasin émetteur, montant, dates d'émission et de validité.</summary>
	public class IChequeCad : IImportLignes
	{
		public IChequeCad(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, "des chèques cadeaux")
		{
		}

		public override TImp TypeImport { get { return TImp.ChequeCad; } }

		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			string no_magasin = NoMagasinLigne(Source, "%nil%");
			if(no_magasin == "")
				return;
			Ecrire("chequecad", new[] { "numero" }, Texte("numero", ChampDImportation.Gencod), new Field("no_magasin", no_magasin),
			       Nombre("montant", ChampDImportation.Montant), Date("date_emission", ChampDImportation.DateDebut), Date("date_validite", ChampDImportation.DateFin));
		}
	}

	/// <summary>Les réservations des clients d'un magasin : le client (par son code dans le magasin), l'article du code barre, la quantité et la date.</summary>
	public class IReservation : IImportLignes
	{
		public IReservation(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, "des réservations")
		{
		}

		public override TImp TypeImport { get { return TImp.Reservation; } }

		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			string no_magasin = NoMagasinLigne(Source, "");
			if(no_magasin == "")
				return;
			string client = Champ(ChampDImportation.Code_Client).Champ;
			string no_client = Numero(Source, string.Format("SELECT no_client FROM client WHERE no_magasin = {0} AND code_client = '{1}'", no_magasin, client.Replace("'", "''")),
			                          "Le client ({0}) n'est pas défini dans le magasin", client);
			string[] code = no_client == "" ? null : Code(Source, no_magasin);
			if(code == null)
				return;
			Ecrire("reservation", new[] { "no_magasin", "no_client", "no_article" }, new Field("no_magasin", no_magasin), new Field("no_client", no_client),
			       new Field("no_article", code[3]), Nombre("qte", ChampDImportation.Qte), Date("date_reservation", ChampDImportation.DateDebut));
		}
	}

	/// <summary>Le code barre de la ligne et les articles de sa taille passent au modèle Code_modele, dans son critère de même libellé
	/// (ou de libellé LibCrit).</summary>
	public class IChangementDeModele : IImportLignes
	{
		public IChangementDeModele(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, "des changements de modèle")
		{
		}

		public override TImp TypeImport { get { return TImp.ChangementDeModele; } }

		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			string[] code = Code(Source);
			if(code == null)
				return;
			string no_modele = NoModele(Source);
			if(no_modele == "")
				return;
			InfoChamp libcrit = Champ(ChampDImportation.LibCrit);
			string libelle = libcrit.Actif ? libcrit.Champ : IExtracteur.DonneeMoiLeNoDe(Source, "SELECT libelle FROM critmod WHERE no_critmod = " + code[1]);
			string no_critmod = Numero(Source, string.Format("SELECT no_critmod FROM critmod WHERE no_modele = {0} AND libelle = '{1}'", no_modele, libelle.Replace("'", "''")),
			                           "Le critère ({0}) n'existe pas dans le modèle ({1})", libelle, Champ(ChampDImportation.Code_modele).Champ);
			if(no_critmod == "")
				return;
			Modifier("critcode", "no_code = " + code[0], new Field("no_critmod", no_critmod));
			string taille = string.Format("no_critmod = {0} AND no_libtaille = {1}", code[1], code[2]);
			Modifier("article", taille, new Field("no_critmod", no_critmod));
			Modifier("dispotaille", taille, new Field("no_critmod", no_critmod)); // la disponibilité de la taille suit ses articles
		}
	}

	/// <summary>Les descriptions internet des modèles de la marque No_Marque pour le site No_Site : titre et texte.</summary>
	public class IDescription : IImportLignes
	{
		private readonly string _No_Site;

		public IDescription(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Marque, string No_Site)
			: base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, "des descriptions internet", No_Marque)
		{
			_No_Site = No_Site;
		}

		public override TImp TypeImport { get { return TImp.DescriptionInternet; } }

		protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
		{
			string no_modele = NoModele(Source);
			if(no_modele == "")
				return;
			Ecrire("descriptioninternet", new[] { "no_modele", "no_site" }, new Field("no_modele", no_modele), new Field("no_site", _No_Site),
			       Texte("libelle", ChampDImportation.LibModele), Texte("description", ChampDImportation.Description));
		}
	}
}
