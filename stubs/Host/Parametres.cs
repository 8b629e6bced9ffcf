// Stand-in for the host ERP's user parameters (TemplateObjet.ParamsControl), its system cache and its replication
// constants (RepCommon.Constantes): the called members only.
using System;
using System.Data.Common;
using RepGestionBase;
using TemplateObjet.ParamsControl.LocalComportement;

namespace TemplateObjet.ParamsControl
{
    public interface IParamsValues
    {
        LocalComportementValues LocalComportement { get; }
        SystemCaches.SystemCache SystemCache { get; }
        /// <summary>La valeur du paramètre Nom enregistré dans la base (parametre) ; 0 ou "" s'il n'y est pas.</summary>
        int GetInt32(string Nom);
        string GetString(string Nom);
    }

    /// <summary>Paramètres de l'utilisateur, le cache système lisant la base de la connexion.</summary>
    public class ParamsValues : IParamsValues
    {
        private readonly DbConnection _Connection;

        public ParamsValues(DbConnection SqlConnection)
        {
            _Connection = SqlConnection;
            SystemCache = new SystemCaches.SystemCache(SqlConnection);
            LocalComportement.CollectionDefaut = GetString("CollectionDefaut");
        }
        public LocalComportementValues LocalComportement { get; } = new LocalComportementValues();
        public SystemCaches.SystemCache SystemCache { get; }

        public string GetString(string Nom) => new ContexteMetier(_Connection, this).SqlGet<string>("SELECT valeur FROM parametre WHERE nom = '{0}'", Nom.Replace("'", "''")) ?? "";
        public int GetInt32(string Nom) => int.TryParse(GetString(Nom), out int valeur) ? valeur : 0;
    }

    public static class TypeParametre
    {
        /// <summary>Règle d'arrondi des prix.</summary>
        public class Arrondi
        {
            public MidpointRounding Mode = MidpointRounding.AwayFromZero;
            public decimal Round(decimal Valeur, int Decimales) => Math.Round(Valeur, Decimales, Mode);
        }
    }
}

namespace TemplateObjet.ParamsControl.LocalComportement
{
    public partial class LocalComportementValues // partial: more members in ModeleHote.cs
    {
        public int TailleDecimal = 2;
        public string CollectionDefaut = "";
        /// <summary>Le plus grand côté, en pixels, d'une photo enregistrée.</summary>
        public int DiaporamaInsertPhotoMaxSize = 800;
    }
}

namespace TemplateObjet.SystemCaches
{
    public partial class SystemCache // partial: more members in UMessage.cs
    {
        public SystemCache(DbConnection SqlConnection)
        {
            Magasins = new CacheMagasins(SqlConnection);
        }
        public CacheMagasins Magasins { get; }
    }

    public class Magasin
    {
        public long No;
        public string Code;
    }

    public class CacheMagasins
    {
        internal readonly DbConnection _Connection; // internal: UMessage.cs reads the profiles on it
        public CacheMagasins(DbConnection SqlConnection) { _Connection = SqlConnection; }

        /// <summary>Le magasin de numéro No ; avec Vide, un magasin sans code s'il n'existe pas.</summary>
        public Magasin GetByNo(string No, bool Vide)
        {
            string code = new ContexteMetier(_Connection, null).SqlGet<string>("SELECT code_magasin FROM magasin WHERE no_magasin = {0}", Convert.ToInt64(No));
            if (code == null && !Vide)
                return null;
            return new Magasin { No = Convert.ToInt64(No), Code = code ?? "" };
        }
    }
}

namespace RepCommon.Constantes
{
    public enum RepPriorities { Entity, medium, High, Normal, MOYENNE, MediumHigh }
    public enum JobTypes { Auto, New, Workspace, JobCommunication, ADMIN_USER, Deplacable, ObligatoireEtUnique }
}
