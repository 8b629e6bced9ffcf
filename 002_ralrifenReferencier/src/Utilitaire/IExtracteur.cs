using System;
using System.Data.Common;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;

namespace mellaNia.Utilitaire
{
    /// <summary>Ce dont un importateur a besoin de son hôte : la base, ses tables, le réplicateur et les messages.</summary>
    public interface IExtracteur
    {
        ContexteMetier CreateContexteMetier(ProgressTraitment Source = null);
        InfoTables InfoTables { get; }
        DbConnection SqlConnection { get; }
        void SendToReplicateur(ProgressTraitment Source, Instruction Instruction);
        /// <summary>La première colonne de la première ligne de la requête, "" sans résultat.</summary>
        string DonneeMoiLeNoDe(ProgressTraitment Source, string Sql);
        void Message(string Message);
        void Warning(string Message);
        void Erreur(string Message);
        void WriteException(Exception Exception);
        /// <summary>Le dossier des fichiers de travail (les photos des modèles).</summary>
        string TmpPath { get; }
        /// <summary>Vrai quand l'importation est conduite par une interface qui enregistre à la fin de la lecture.</summary>
        bool Graphique { get; }
    }
}
