// Stand-in for the host ERP's replicator side (the daemon that runs the plug-ins' cron tasks): ContexteReplicateur,
// CronTacheWithArgs, CronTacheRunOutArgs, the daemon's configuration and licence. The called members only, and what the
// host does to run a task: its arguments read from XML, its log opened by UseLog.
using System;
using System.Data.Common;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using logger;
using RepGestionBase;
using TemplateObjet.ParamsControl;

namespace RepGestionBase
{
    public class DaemonConfig
    {
        /// <summary>Le dossier des fichiers temporaires du réplicateur, terminé par un séparateur.</summary>
        public string TmpExePath = Path.GetTempPath();
        public IWebProxy Proxy;
    }

    public class Daemon
    {
        public DaemonConfig Config = new DaemonConfig();
        public IOLicence.Licence Licence = new IOLicence.Licence("licence");
    }

    /// <summary>L'environnement du réplicateur qui exécute les tâches.</summary>
    public class RepEnvironment
    {
        public Daemon Daemon = new Daemon();
    }

    /// <summary>Le contexte d'une tâche du réplicateur : sa base, son environnement, son journal.</summary>
    public class ContexteReplicateur : ContexteMetier, IDisposable
    {
        private readonly bool _ConnexionPropre;

        public ContexteReplicateur(DbConnection SqlConnection, IParamsValues UserParams, RepEnvironment RepEnvironment, bool ConnexionPropre = false)
            : base(SqlConnection, UserParams)
        {
            this.RepEnvironment = RepEnvironment;
            _ConnexionPropre = ConnexionPropre;
        }

        public RepEnvironment RepEnvironment { get; }
        public Daemon Daemon => RepEnvironment.Daemon;
        public TemplateObjet.ProgressTraitment ProgressTraitment { get; } = new TemplateObjet.ProgressTraitment();
        // Logs is ContexteMetier's (ModeleHote.cs), so that business objects given this context write to its log.

        /// <summary>Ouvre le journal Nom de la tâche, écrit dans le dossier temporaire du réplicateur, jusqu'au Dispose.</summary>
        public IDisposable UseLog(string Nom, bool Info = false, bool Warning = false, bool Debug = false)
        {
            Logs = new ULog { Chemin = Path.Combine(Daemon.Config.TmpExePath, $"{Nom}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log") };
            return this;
        }

        /// <summary>Un contexte sur une seconde connexion à la même base.</summary>
        public ContexteReplicateur GetNewConnexion()
        {
            var connexion = (DbConnection)((ICloneable)SqlConnection).Clone();
            connexion.Open();
            return new ContexteReplicateur(connexion, UserParams, RepEnvironment, true) { Logs = Logs };
        }

        public void Dispose()
        {
            if (_ConnexionPropre)
                SqlConnection.Dispose();
        }
    }
}

namespace TemplateObjet.API
{
    public partial class CronTacheRunOutArgs // partial: more members in UMessage.cs
    {
        public bool IsError { get; set; }
        public string Message { get; set; } = "";
    }

    /// <summary>Une tâche planifiée dont les arguments sont lus en XML.</summary>
    public abstract class CronTacheWithArgs<TArgs>
    {
        protected TArgs _Configuration;
        public int NoTache { get; set; }
        /// <summary>La date de la dernière exécution sans erreur de la tâche.</summary>
        public DateTime LastExecutionWithoutError { get; set; }

        protected abstract void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs);

        /// <summary>Exécute la tâche avec les arguments du document XML.</summary>
        public CronTacheRunOutArgs Lancer(ContexteReplicateur ctx, TextReader Arguments)
        {
            _Configuration = (TArgs)new XmlSerializer(typeof(TArgs)).Deserialize(Arguments);
            var outArgs = new CronTacheRunOutArgs();
            Run(ctx, outArgs);
            return outArgs;
        }
    }
}
