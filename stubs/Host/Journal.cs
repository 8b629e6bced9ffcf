// Stand-in for the host ERP's log (logger.ULog), its translations (LoadResources.LoadPack.Translate), the progress
// steps of a treatment (TemplateObjet.ProgressTraitment.Stats): the called members only.
// The log keeps its lines in memory and writes them to the console.
using System;
using System.Collections.Generic;

namespace logger
{
    public class ULog
    {
        /// <summary>Le fichier où le journal est aussi écrit, s'il en a un.</summary>
        public string Chemin { get; set; }
        public List<string> Lignes { get; } = new List<string>();
        public bool HasErrors { get; private set; }
        public bool HasWarning { get; private set; }

        private void Ecrire(string Niveau, string Message)
        {
            string ligne = Niveau + " : " + Message;
            lock (Lignes)
            {
                Lignes.Add(ligne);
                if (Chemin != null)
                    System.IO.File.AppendAllText(Chemin, ligne + Environment.NewLine);
            }
            Console.WriteLine(ligne);
        }

        public void Info(string Message) => Ecrire("Info", Message);
        public void Debug(string Message) => Ecrire("Debug", Message);
        public void Warning(string Message) { HasWarning = true; Ecrire("Warning", Message); }
        public void Error(string Message) { HasErrors = true; Ecrire("Error", Message); }
        public void Error(string Message, Exception Exception) => Error(Message + " : " + Exception);
        public void Critical(string Message) { HasErrors = true; Ecrire("Critical", Message); }

        /// <summary>Le journal d'audit des traitements (NF525).</summary>
        public AuditNF525 NF525 => new AuditNF525(this);
    }

    public class AuditNF525
    {
        private readonly ULog _Log;
        public AuditNF525(ULog Log) { _Log = Log; }
        /// <summary>Trace d'audit 140 : une importation de données.</summary>
        public void Audit140_ImportationDonnees(string Libelle) => _Log.Info("Audit 140 : " + Libelle);
    }

    public static class SUlogInfo
    {
        /// <summary>Le lien vers le journal, pour le message de fin d'une tâche.</summary>
        public static string GetLien(ULog Log) => Log.Chemin == null ? "" : " Journal : " + Log.Chemin;
    }
}

namespace LoadResources
{
    public static partial class LoadPack
    {
        /// <summary>Le texte dans la langue de l'utilisateur : ici le français d'origine.</summary>
        public static string Translate(string Texte) => Texte;
    }
}

namespace TemplateObjet
{
    public class ProgressStep
    {
        public ProgressStep(string Titre, string Etape, bool Compteur = false)
        {
            this.Titre = Titre;
            this.Etape = Etape;
        }
        public string Titre { get; }
        public string Etape { get; }
    }

    public class ProgressStats
    {
        public List<ProgressStep> Steps { get; } = new List<ProgressStep>();
        public int CurrentStep { get; private set; }
        public int CurrentNbMade { get; set; }
        public int CurrentNbTotal { get; private set; }

        public void ClearSteps() => Steps.Clear();
        public void AddStep(ProgressStep Step) => Steps.Add(Step);
        public void ChangeToStep(int Step, int NbTotal)
        {
            CurrentStep = Step;
            CurrentNbTotal = NbTotal;
            CurrentNbMade = 0;
        }
        /// <summary>Redessine l'avancement : l'hôte sans interface n'a rien à redessiner.</summary>
        public void Invalidate() { }
    }

    public partial class ProgressTraitment
    {
        public ProgressStats Stats { get; } = new ProgressStats();
    }
}
