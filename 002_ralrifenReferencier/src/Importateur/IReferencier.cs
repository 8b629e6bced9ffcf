/*
 * Reads a parameter file into a fresh OptionImp and files each line under its import type as a
 * field column, an option or a format setting. The result replaces OptionImp only when no line
 * failed. Enregistrement then stores it as XML in the referencier's param_referencier row and
 * notes the file in controle_fichier.
 */
using System;
using LoadResources;
using mellaNia.Common;
using mellaNia.Utilitaire;
using RepGestionBase.Replication;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace mellaNia.Importateur
{
    /// <summary>
    /// Les paramètres du référencier, une ligne par paramètre : type d'importation ; nom ; valeur. Le nom est un champ
    /// (valeur : sa colonne), une option (valeur : la sienne) ou Format, Separateur, LignesEntete, Encodage.
    /// Sans erreur, ils remplacent l'OptionImp de l'importateur et param_referencier.options.
    /// </summary>
    public class IReferencier : Extracteur
    {
        private OptionImp _Lue;

        /// <summary>
        /// No collection and no forced currency are passed, so the base class loads no exchange
        /// rates.
        /// </summary>
        public IReferencier(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier)
            : base(IExtracteur, UserParams, OptionImp, No_Param_Referencier, "", false, "")
        {
        }

        public override TImp TypeImport => TImp.Referencier;

        protected override void Init(ProgressTraitment Source) => _Lue = new OptionImp();

        protected override void Import(ProgressTraitment Source, int Cpt, string Ligne)
        {
            // At most three parts, so the value may itself contain the separator: with ";" the
            // line "Modele;Separateur;;" gives Modele, Separateur and ";". A line with fewer parts
            // throws, and the caller counts it as an error.
            string[] colonnes = Ligne.Split(new[] { _InfoImportation.Param.Separateur }, 3, StringSplitOptions.None);
            TImp type = (TImp)Enum.Parse(typeof(TImp), colonnes[0].Trim(), true);
            string nom = colonnes[1].Trim(), valeur = colonnes[2].Trim();
            ParamImportation param = _Lue[type];
            if (param == null)
                _Lue.Importations.Add(param = new ParamImportation { TImp = type });
            // A name counts as a field only when its value is a whole number; otherwise it is
            // tried as an option. Unlike the import type, these names must match their case.
            if (Enum.TryParse(nom, out ChampDImportation champ) && int.TryParse(valeur, out int colonne))
                param.Champs.Add(new ParamChamp { Champ = champ, Colonne = colonne });
            else if (Enum.TryParse(nom, out OptionImportion option))
                param.Options.Add(new ParamOption { Option = option, Valeur = valeur });
            else if (nom == "Format")
                param.Format = valeur;
            else if (nom == "Separateur")
                param.Separateur = colonnes[2];
            else if (nom == "LignesEntete")
                param.LignesEntete = int.Parse(valeur);
            else if (nom == "Encodage")
                param.Encodage = valeur;
            else
                throw new Exception(LoadPack.StringFormat("Le paramètre ({0}) n'est pas défini", nom));
        }

        protected override void Fin(ProgressTraitment Source)
        {
            // Set before base.Fin, which may call Enregistrement at once, so the XML saved is the
            // one just read.
            if (CptError == 0)
                OptionImp = _Lue;
            base.Fin(Source);
        }

        public override void Enregistrement(ProgressTraitment Source)
        {
            IExtracteur.SendToReplicateur(Source, new InsUpdateMagic("param_referencier", new[] { new Field("options", OptionImp.ToXml()) }, Convert.ToInt64(_No_Param_Referencier)));
            IExtracteur.SendToReplicateur(Source, AddControlFile());
        }
    }
}
