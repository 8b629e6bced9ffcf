/*
 * Acts as the IExtracteur host for scheduled imports. At construction it reads the import options
 * of one param_referencier row. Each database query or replicator send gets a fresh ContexteMetier
 * built from the connection and the user parameters. Messages, warnings and errors go to a ULog
 * journal. Graphique is always false, so importers see a host that does not save at the end of
 * reading.
 */
using System;
using System.Data.Common;
using logger;
using mellaNia.Common;
using RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace mellaNia.Utilitaire
{
    /// <summary>L'hôte des importations des tâches planifiées : la base du réplicateur, les paramètres du référencier, le journal de la tâche.</summary>
    public class IEReplicateur : IExtracteur
    {
        private readonly RepEnvironment _RepEnvironment;
        private readonly IParamsValues _UserParams;
        private InfoTables _InfoTables;
        /// <summary>
        /// A default journal, so messages are written even if SetLog is never called; SetLog
        /// replaces it for the whole host.
        /// </summary>
        private ULog _Log = new ULog();

        public IEReplicateur(ProgressTraitment ProgressTraitment, DbConnection SqlConnection, RepEnvironment RepEnvironment, string No_Param_Referencier)
        {
            this.SqlConnection = SqlConnection;
            _RepEnvironment = RepEnvironment;
            // This must be set before the next line, because DonneeMoiLeNoDe builds its
            // ContexteMetier from _UserParams.
            _UserParams = new ParamsValues(SqlConnection);
            // Single quotes in the number are doubled so it stays one SQL string literal; for
            // example O'B becomes 'O''B'.
            string options = DonneeMoiLeNoDe(ProgressTraitment, string.Format("SELECT options FROM param_referencier WHERE no_param_referencier = '{0}'", No_Param_Referencier.Replace("'", "''")));
            // With no row or an empty value, OptionImp stays null until SetOption supplies one.
            if (options != "")
                OptionImp = OptionImp.FromXml(options);
        }

        public OptionImp OptionImp { get; private set; }
        public void SetOption(OptionImp OptionImp) => this.OptionImp = OptionImp;
        public void SetLog(ULog Log) => _Log = Log;

        public DbConnection SqlConnection { get; }
        /// <summary>
        /// Built on first access and then reused for every later caller.
        /// </summary>
        public InfoTables InfoTables => _InfoTables ?? (_InfoTables = new InfoTables(SqlConnection));
        public bool Graphique => false;

        /// <summary>
        /// Source is not used, and every call builds a new context on the same connection.
        /// </summary>
        public ContexteMetier CreateContexteMetier(ProgressTraitment Source = null) => new ContexteMetier(SqlConnection, _UserParams);

        public void SendToReplicateur(ProgressTraitment Source, Instruction Instruction) => CreateContexteMetier(Source).SendToReplicateur(Instruction, RepPriorities.Normal, JobTypes.Auto);

        /// <summary>
        /// The invariant culture keeps numbers and dates read by the query in the same text form on
        /// every machine.
        /// </summary>
        public string DonneeMoiLeNoDe(ProgressTraitment Source, string Sql) => Convert.ToString(CreateContexteMetier(Source).SQLReader(Sql), System.Globalization.CultureInfo.InvariantCulture);

        public void Message(string Message) => _Log.Info(Message);
        public void Warning(string Message) => _Log.Warning(Message);
        public void Erreur(string Message) => _Log.Error(Message);
        public void WriteException(Exception Exception) => _Log.Error(Exception.Message, Exception);
        /// <summary>Le dossier des fichiers temporaires du réplicateur.</summary>
        public string TmpPath => _RepEnvironment.Daemon.Config.TmpExePath;
    }
}
