// Stand-in for the host ERP's framework members that the model import (IModeleNew) and the showroom model creation call:
// the ContexteMetier's scalar reader, list reader, log and replicator shop (RepNoMagasin), the insert instruction that returns
// its new key (InsInsertMagic, MagicField), TemplateObjet.SerializableJSON (JSON by Newtonsoft.Json), the enums of code types
// and property types, FormatString, the user parameters read by name, and the namespaces that the model files import.
// The called members only.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using logger;
using Newtonsoft.Json;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace RepGestionBase
{
    public partial class ContexteMetier
    {
        /// <summary>Le journal du contexte (celui de la tâche pour un ContexteReplicateur).</summary>
        public ULog Logs { get; set; } = new ULog();

        /// <summary>Le magasin du réplicateur : le premier magasin de la base.</summary>
        public string RepNoMagasin => SqlGet<string>("SELECT min(no_magasin) FROM magasin");

        /// <summary>La première colonne de la première ligne ; null sans ligne ou pour NULL.</summary>
        public object SQLReader(string Sql)
        {
            using (DbCommand command = Command(Sql))
            {
                object valeur = command.ExecuteScalar();
                return valeur is DBNull ? null : valeur;
            }
        }

        public List<T> SqlList<T>(string Sql)
        {
            var liste = new List<T>();
            SQLReader(Sql, data => liste.Add(SQLResultReader.Convertir<T>(data.DataReader.GetValue(0))));
            return liste;
        }

        public NoReturns SendToReplicateur(int Taille, Instructions Instructions, RepPriorities Priority, JobTypes JobType, object Contexte = null, bool Attente = false)
            => SendToReplicateur(Instructions, Priority, JobType, Contexte, Attente);
    }
}

namespace RepGestionBase.Replication
{
    public class NoReturns
    {
        /// <summary>Les clés créées par les MagicField des instructions.</summary>
        public List<Field> ListMagic { get; } = new List<Field>();
    }

    public partial class Field
    {
        public object Value => Valeur;
    }

    /// <summary>La colonne clé que l'insertion crée.</summary>
    public class MagicField : Field
    {
        public MagicField(string Nom) : base(Nom, null) { }
    }

    /// <summary>Insère une ligne ; la valeur créée de son MagicField est gardée dans ce champ.</summary>
    public class InsInsertMagic : InstructionIU
    {
        public InsInsertMagic(string Table, Field[] Fields) : base(Table, Fields) { }

        public override void Executer(ContexteMetier Contexte)
        {
            List<Field> colonnes = Fields.Where(f => !(f is MagicField)).ToList();
            MagicField magic = Fields.OfType<MagicField>().FirstOrDefault();
            string sql = $"INSERT INTO {Table} ({string.Join(", ", colonnes.Select(f => f.Nom))}) VALUES ({string.Join(", ", colonnes.Select(f => StringSQL.Litteral(f.Valeur)))})";
            if (magic == null)
                Contexte.Execute(sql);
            else
                magic.Valeur = Contexte.SQLReader(sql + " RETURNING " + magic.Nom);
        }
    }
}

namespace RepGestionSQL
{
    public static partial class StringSQL
    {
        /// <summary>La chaîne avec ses apostrophes doublées, pour un littéral SQL.</summary>
        public static string AddSlash(string Valeur) => (Valeur ?? "").Replace("'", "''");
        public static string GenerationINCote(List<string> Valeurs) => Valeurs.Count == 0 ? "NULL" : string.Join(",", Valeurs.Select(v => "'" + AddSlash(v) + "'"));
    }

    public partial class SQLResultReader
    {
        public int FieldCount => _Reader.FieldCount;
    }
}

namespace TemplateObjet
{
    /// <summary>Un objet enregistré en JSON (ses champs et propriétés publics).</summary>
    public class SerializableJSON<T>
    {
        public string ToJSON() => JsonConvert.SerializeObject(this);
        public static T LoadFromJSON(string Json) => JsonConvert.DeserializeObject<T>(Json);
    }
}

namespace TemplateObjet.ParamsControl.LocalComportement
{
    public partial class LocalComportementValues
    {
        /// <summary>Groupe de taxe et étiquette par défaut des modèles créés ("" : ceux des sous-familles).</summary>
        public string TaxeDefault = "";
        public string EtiquetteDefault = "";
        public bool ForceTaxe;
        public bool ForceEtiquette;
    }
}

namespace TemplateObjet.API
{
    public static partial class ProcedureFormatage
    {
        /// <summary>Le code d'un magasin tel que l'hôte l'affiche : son code et son libellé.</summary>
        public static string PMagasin(TemplateObjet.ParamsControl.IParamsValues UserParams, object Format, int Code, int Code2, string Libelle, string Libelle2)
            => Code.ToString(CultureInfo.InvariantCulture) + " " + Libelle;
    }

    public static class FormatString
    {
        /// <summary>Les valeurs non vides, séparées d'un blanc.</summary>
        public static string SansChaineVide(params string[] Valeurs) => string.Join(" ", Valeurs.Where(v => !string.IsNullOrEmpty(v)));

        public static bool IsNumeric(string Valeur) => decimal.TryParse(Valeur.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out _);
    }
}

namespace RepCommon
{
    /// <summary>Les types de code (code.type). Les noms d'une même valeur sont ceux des différentes versions de l'hôte.</summary>
    public enum TTypeDeCode
    {
        /// <summary>Pas de code fourni : un code interne est calculé.</summary>
        AucunGencod = 0,
        CODE_EAN = 1, GENCOD = CODE_EAN,
        CODE_POLARIS = 2, POLARIS = CODE_POLARIS, CodeInterne = CODE_POLARIS,
        CODE_BIZARRE = 3, INTERNE_M3E = CODE_BIZARRE,
        CODE_DOUBLON_POLARIS = 4, AUTRE = CODE_DOUBLON_POLARIS,
    }

    /// <summary>Le type d'une propriété de modèle ou de critère (paramètres Params{Mod|Crit}TypePropriete{n}).</summary>
    public enum TypePropriete
    {
        Texte = 0,
        PropNumerique = 1, Numerique = PropNumerique,
        PropDate = 2, Date = PropDate,
        Formule = 3,
        FormuleSecure = 4,
        Liste = 5,
    }

    public enum TypeMedia { Aucun, Photo, Video }

    public enum CodeRetourErreur
    {
        PAS_MAGASIN_DANS_DROIT_UTILISATEUR = 16777326,
        RECHERCHE_AVEC_RESULTAT_MULTIPLE = 16777327,
    }
}

// Les espaces de noms que les fichiers des modèles importent sans en utiliser de type ici.
namespace NetworkLayer { internal static class EspaceDeNoms { } }
namespace RepMetier.CoreMetier { internal static class EspaceDeNoms { } }
namespace RepMetier.CoreMetier.Base { internal static class EspaceDeNoms { } }
namespace RepMetier.CoreMetier.Value { internal static class EspaceDeNoms { } }
namespace RepMetier.Metier { internal static class EspaceDeNoms { } }
namespace RepMetier.Metier.Base { internal static class EspaceDeNoms { } }
namespace RepMetier.Metier.BaseSetup { internal static class EspaceDeNoms { } }
namespace RepMetier.Metier.Reference { internal static class EspaceDeNoms { } }
namespace RepMetier.Metier.Tarif { internal static class EspaceDeNoms { } }
namespace RepMetier.Runtime { internal static class EspaceDeNoms { } }
namespace RepCommon.CoreMetier { internal static class EspaceDeNoms { } }
namespace RepCommon.CoreMetier.Journalisation { internal static class EspaceDeNoms { } }
namespace RepCommon.Fichiers { internal static class EspaceDeNoms { } }
namespace ralrifen_Clients.Metier.Reference { internal static class EspaceDeNoms { } }
namespace ralrifen_iCatalog.Metier { internal static class EspaceDeNoms { } }
namespace ralrifen_iCatalog.Metier.BaseSetup { internal static class EspaceDeNoms { } }
namespace ralrifen_iCatalog.Metier.Reference { internal static class EspaceDeNoms { } }
namespace ralrifen_iCatalog.Runtime { internal static class EspaceDeNoms { } }
namespace ralrifen_Systeme.GestionAdministrative { internal static class EspaceDeNoms { } }
namespace ralrifen_Ventes.Metier.Commande { internal static class EspaceDeNoms { } }
namespace TemplateObjet.API.UGE { internal static class EspaceDeNoms { } }
namespace ralrifen_GestionStock { internal static class EspaceDeNoms { } }
namespace ralrifen_Systeme.Serializer { internal static class EspaceDeNoms { } }
namespace ralrifen_Systeme.Utilitaire.CronTache { internal static class EspaceDeNoms { } }
namespace RepGestionBase.EntityFramework { internal static class EspaceDeNoms { } }
namespace RepGestionBase.Nomenclatures { internal static class EspaceDeNoms { } }
namespace RepGestionBase.Nomenclatures.Sp { internal static class EspaceDeNoms { } }
namespace RepGestionBase.Other { internal static class EspaceDeNoms { } }
namespace RepGestionBase.Utilitaire.IMessage { internal static class EspaceDeNoms { } }
namespace TemplateObjet.Delegues { internal static class EspaceDeNoms { } }
