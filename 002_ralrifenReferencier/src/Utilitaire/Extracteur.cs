using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using LoadResources;
using mellaNia.Common;
using mellaNia.EDI;
using ralrifen_GestionStock.Metier.BaseSetup;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace mellaNia.Utilitaire
{
    /// <summary>
    /// La base des importateurs : Importer lit le fichier, appelle Init, Import pour chaque ligne, Fin, puis Enregistrement.
    /// </summary>
    public abstract class Extracteur
    {
        protected IExtracteur _IExtracteur;
        protected internal InfoImportation _InfoImportation;
        protected Instructions _Instructions = new Instructions();
        protected IParamsValues _UserParams;
        protected string _No_Param_Referencier;
        protected string _No_Collection;
        protected bool _ForcerMonnaies;
        protected MetierMonnaiesParites _MetierMonnaiesParites;
        protected string _FileName;
        protected int CptError;
        protected bool _ToBeContinue;
        private int _Cpt;

        /// <summary>Requêtes du numéro interne d'un code du fichier : {0} le code, {1} le référencier.</summary>
        protected string _RMagasin = "SELECT no_magasin FROM ref_magasin WHERE code_magasin = '{0}' AND no_param_referencier = '{1}'";
        protected string _RCollection = "SELECT no_collection FROM ref_collection WHERE code_collection = '{0}' AND no_param_referencier = '{1}'";
        /// <summary>Les codes déjà signalés comme non définis.</summary>
        protected List<string> _ErrMagasin = new List<string>();
        protected List<string> _ErrCollection = new List<string>();
        protected bool _OpenMagasin;
        protected bool _OpenCollection;

        protected Extracteur(IExtracteur IExtracteur, IParamsValues UserParams, OptionImp OptionImp, string No_Param_Referencier, string No_Collection, bool ForcerMonnaies, string No_Monnaies)
        {
            _IExtracteur = IExtracteur;
            _UserParams = UserParams;
            this.OptionImp = OptionImp;
            _InfoImportation = new InfoImportation(OptionImp, TypeImport);
            _No_Param_Referencier = No_Param_Referencier;
            _No_Collection = No_Collection;
            _ForcerMonnaies = ForcerMonnaies;
            if (ForcerMonnaies)
                _MetierMonnaiesParites = MetierMonnaiesParites.Charger(IExtracteur.CreateContexteMetier(), Convert.ToInt64(No_Monnaies));
        }

        public IExtracteur IExtracteur => _IExtracteur;
        public OptionImp OptionImp { get; protected set; }
        public abstract TImp TypeImport { get; }

        protected abstract void Import(ProgressTraitment Source, int Cpt, string Ligne);
        protected virtual void Init(ProgressTraitment Source) { }
        public virtual void Enregistrement(ProgressTraitment Source) { }

        /// <summary>Après la lecture : rien n'est enregistré si une ligne était en erreur ; une interface enregistre ici.</summary>
        protected virtual void Fin(ProgressTraitment Source)
        {
            if (CptError != 0)
            {
                _ToBeContinue = false;
                return;
            }
            if (_IExtracteur.Graphique)
                Enregistrement(Source);
        }

        public void Importer(string FileName, ProgressTraitment Source)
        {
            _FileName = FileName;
            _ToBeContinue = true;
            CptError = 0;
            _Cpt = 0;
            _IExtracteur.Message(LoadPack.StringFormat("Importation du fichier {0}", new FileInfo(FileName).Name));
            Init(Source);
            LecteurFile lecteur = _InfoImportation.Param.Format == "EDI"
                ? (LecteurFile)new EanComD96A(FileName, _InfoImportation, _TraitementLigne, _IExtracteur, TypeImport)
                : new LecteurTexte(FileName, _InfoImportation, _TraitementLigne, _IExtracteur, TypeImport);
            lecteur.Lecture(Source, this);
            CptError += lecteur.CptError;
            Fin(Source);
            if (_ToBeContinue && !_IExtracteur.Graphique)
                Enregistrement(Source);
        }

        private void _TraitementLigne(ProgressTraitment Source, string Ligne)
        {
            _Cpt++;
            try
            {
                Import(Source, _Cpt, Ligne);
            }
            catch (Exception e)
            {
                CptError++;
                _IExtracteur.Erreur(LoadPack.StringFormat("Ligne {0} : {1}", _Cpt, e.Message));
            }
        }

        protected void MessageErr(string Msg) => _IExtracteur.Erreur(Msg);

        /// <summary>Le numéro interne du Code par la requête de correspondance du référencier ; "" quand il n'est pas défini,
        /// la correspondance à compléter étant alors ajoutée aux instructions.</summary>
        protected string _CalculNo(ProgressTraitment Source, string Code, List<string> Err, string RequeteFormat, ref bool Open, ref string CodeOut, string RefTable, string RefChamp, string MsgNonDefini, ref string Cle, Dictionary<string, InstInsertToUpdateMagic> DicInstruction = null)
        {
            CodeOut = Code;
            string no = _IExtracteur.DonneeMoiLeNoDe(Source, string.Format(RequeteFormat, Code.Replace("'", "''"), _No_Param_Referencier));
            if (_AModifier(no))
                return no;
            _NonDefini(Code, Err, RefTable, RefChamp, MsgNonDefini, DicInstruction);
            return "";
        }

        /// <summary>Signale une fois le code non défini, et ajoute sa correspondance à compléter à DicInstruction (sous le code) ou aux instructions.</summary>
        protected void _NonDefini(string Code, List<string> Err, string RefTable, string RefChamp, string MsgNonDefini, Dictionary<string, InstInsertToUpdateMagic> DicInstruction)
        {
            if (Err.Contains(Code))
                return;
            Err.Add(Code);
            MessageErr(LoadPack.StringFormat(MsgNonDefini, Code));
            var instruction = new InstInsertToUpdateMagic(RefTable, new[] { RefChamp, "no_param_referencier" },
                new[] { new Field(RefChamp, Code), new Field("no_param_referencier", _No_Param_Referencier) });
            if (DicInstruction != null)
                DicInstruction[Code] = instruction;
            else
                _Instructions.Add(instruction);
        }

        protected bool _AModifier(string No) => !string.IsNullOrEmpty(No) && No != "%nil%" && No != "0";

        protected string ALaBonneTaille(string Valeur, DescriptionChamp Champ) =>
            Valeur != null && Champ.Taille > 0 && Valeur.Length > Champ.Taille ? Valeur.Substring(0, Champ.Taille) : Valeur;

        /// <summary>Le code barre de la ligne, tel quel ou sans ses blancs.</summary>
        protected string Gencod(string Ligne, bool Nettoyer)
        {
            InfoChamp champ = _InfoImportation[ChampDImportation.Gencod];
            return Nettoyer ? champ.Champ : champ.ChampBrut;
        }

        /// <summary>Le second code barre de la ligne (champ GencodBis).</summary>
        protected string GencodBis(string Ligne) => _InfoImportation[ChampDImportation.GencodBis].Champ;

        /// <summary>Le numéro du magasin de code CodeMagasin, "" s'il n'existe pas.</summary>
        protected string NoMagasin(ProgressTraitment Source, string CodeMagasin)
        {
            string no = _IExtracteur.DonneeMoiLeNoDe(Source, string.Format("SELECT no_magasin FROM magasin WHERE code_magasin = '{0}'", CodeMagasin.Replace("'", "''")));
            if (no == "")
                MessageErr(LoadPack.StringFormat("Le code magasin ({0}) n'est pas défini", CodeMagasin));
            return no;
        }

        protected TypeParametre.Arrondi GetArrondi() => new TypeParametre.Arrondi();

        protected decimal GetPV(decimal Pv, TypeParametre.Arrondi Arrondi) => Arrondi.Round(Pv, _UserParams.LocalComportement.TailleDecimal);

        protected MetierMonnaiesParites RetourMonnaiesMagasin(ContexteMetier Contexte, string No_Magasin) => MetierMonnaiesParites.ChargerMagasin(Contexte, Convert.ToInt64(No_Magasin));

        /// <summary>La date de la valeur au format donné par l'option (sans format : jj/mm/aaaa ou aaaa-mm-jj).</summary>
        protected DateTime DeFormatDate(string Valeur, OptionImportion OptionFormat)
        {
            string format = _InfoImportation[OptionFormat].String;
            return string.IsNullOrEmpty(format)
                ? DateTime.Parse(Valeur, CultureInfo.GetCultureInfo("fr-FR"))
                : DateTime.ParseExact(Valeur, format, CultureInfo.InvariantCulture);
        }

        /// <summary>Décompresse dans Dossier les archives zip parmi les fichiers reçus Fichiers ; les fichiers extraits sont ajoutés à Extraits.</summary>
        public static void DecompressionLocal(string Dossier, Dictionary<string, string> Fichiers, List<string> Extraits)
        {
            foreach (string nom in Fichiers.Keys)
            {
                string zip = Path.Combine(Dossier, nom);
                if (!nom.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || !File.Exists(zip))
                    continue;
                using (ZipArchive archive = ZipFile.OpenRead(zip))
                    foreach (ZipArchiveEntry entree in archive.Entries)
                        if (entree.Name != "")
                        {
                            entree.ExtractToFile(Path.Combine(Dossier, entree.Name), true);
                            Extraits.Add(entree.Name);
                        }
                File.Delete(zip);
            }
        }

        /// <summary>Le numéro du magasin de la ligne : son champ Magasin par la correspondance du référencier (par le code de l'ERP
        /// avec MagasinPolaris), sinon Defaut ; "" avec un message s'il n'est pas défini.</summary>
        protected string NoMagasinLigne(ProgressTraitment Source, string Defaut)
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

        /// <summary>La date du champ (au format de l'option TypeDate), null s'il est vide.</summary>
        protected DateTime? DateChamp(ChampDImportation Champ)
        {
            string valeur = _InfoImportation[Champ].Champ;
            return valeur != "" ? DeFormatDate(valeur, OptionImportion.TypeDate) : (DateTime?)null;
        }

        /// <summary>Avec ForcerMonnaies, le montant converti de la monnaie du magasin dans la monnaie forcée.</summary>
        protected decimal EnMonnaie(decimal Montant, string No_Magasin) =>
            _ForcerMonnaies ? RetourMonnaiesMagasin(IExtracteur.CreateContexteMetier(), No_Magasin).ToConvert(Montant, _MetierMonnaiesParites, _UserParams.LocalComportement.TailleDecimal) : Montant;

        /// <summary>Écrit dans une transaction, avec le fichier noté dans controle_fichier ; l'annule sur une erreur.</summary>
        protected void EnTransaction(ProgressTraitment Source, Action<ContexteMetier> Ecriture)
        {
            ContexteMetier metier = IExtracteur.CreateContexteMetier(Source);
            metier.Transaction(true);
            try
            {
                Ecriture(metier);
                metier.SendToReplicateur(AddControlFile(), RepCommon.Constantes.RepPriorities.Entity, RepCommon.Constantes.JobTypes.Auto);
                metier.Commit();
            }
            catch (Exception e)
            {
                metier.RollBack();
                throw new Exception("RollBack", e);
            }
        }

        /// <summary>L'instruction qui note le fichier importé dans controle_fichier.</summary>
        protected Instruction AddControlFile() =>
            new InstInsertToUpdateMagic("controle_fichier", new[] { "nom_fichier", "type_import" }, new[]
            {
                new Field("nom_fichier", new FileInfo(_FileName).Name),
                new Field("type_import", (long)TypeImport),
                new Field("no_param_referencier", _No_Param_Referencier),
                new Field("date_import", DateTime.Now),
            });
    }
}
