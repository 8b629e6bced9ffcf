// Stand-in for the host ERP's data access (RepGestionBase.ContexteMetier, RepGestionSQL readers and table descriptions):
// the called members only, running the plug-in's SQL on the real database connection it is given (PostgreSQL through Npgsql).
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace RepGestionBase
{
    public partial class ContexteMetier // partial: more members in ModeleHote.cs
    {
        private ContexteTransaction _Transaction;

        public ContexteMetier(DbConnection SqlConnection, IParamsValues UserParams)
        {
            this.SqlConnection = SqlConnection;
            this.UserParams = UserParams;
        }

        public DbConnection SqlConnection { get; }
        public IParamsValues UserParams { get; }

        public class ContextEventCommitArgs : EventArgs
        {
        }

        public class ContexteTransaction
        {
            internal DbTransaction DbTransaction;
            public event EventHandler<ContextEventCommitArgs> EvCloture;
            internal void Cloture(ContexteMetier ctx) => EvCloture?.Invoke(ctx, new ContextEventCommitArgs());
        }

        /// <summary>Ouvre une transaction sur la connexion ; EvCloture est levé au Commit, avant la validation.</summary>
        public ContexteTransaction Transaction(bool Demarrer)
        {
            if (_Transaction == null)
                _Transaction = new ContexteTransaction { DbTransaction = Demarrer ? SqlConnection.BeginTransaction() : null };
            return _Transaction;
        }

        public void Commit()
        {
            var transaction = _Transaction;
            if (transaction == null)
                return;
            transaction.Cloture(this);
            transaction.DbTransaction?.Commit();
            _Transaction = null;
        }

        public void RollBack()
        {
            _Transaction?.DbTransaction?.Rollback();
            _Transaction = null;
        }

        public DbCommand Command(string Sql)
        {
            DbCommand command = SqlConnection.CreateCommand();
            command.CommandText = Sql;
            command.Transaction = _Transaction?.DbTransaction;
            return command;
        }

        public int Execute(string Sql)
        {
            using (DbCommand command = Command(Sql))
                return command.ExecuteNonQuery();
        }

        /// <summary>Appelle Traitement pour chaque ligne du résultat.</summary>
        public void SQLReader(string Sql, Action<SQLReaderResult> Traitement)
        {
            using (DbCommand command = Command(Sql))
            using (DbDataReader reader = command.ExecuteReader())
            {
                var result = new SQLReaderResult(reader);
                while (reader.Read())
                    Traitement(result);
            }
        }

        public T SqlGet<T>(string Format, params object[] Args)
        {
            using (DbCommand command = Command(string.Format(Format, Args)))
                return SQLResultReader.Convertir<T>(command.ExecuteScalar());
        }

        /// <summary>
        /// In this stub the instruction runs at once through this context instead of going to a
        /// queue; Priority, JobType, Contexte and Attente have no effect, and the returned list
        /// holds only the instruction's Magics.
        /// </summary>
        public NoReturns SendToReplicateur(Instruction Instruction, RepPriorities Priority, JobTypes JobType, object Contexte = null, bool Attente = false)
        {
            Instruction.Executer(this);
            var retour = new NoReturns();
            retour.ListMagic.AddRange(Instruction.Magics);
            return retour;
        }
    }
}

namespace RepGestionSQL
{
    /// <summary>Lecteur de résultat qui convertit les valeurs comme le lecteur de l'hôte (un numéro lu en chaîne...).</summary>
    public partial class SQLResultReader // partial: more members in ModeleHote.cs
    {
        private readonly DbDataReader _Reader;
        public SQLResultReader(DbDataReader Reader) { _Reader = Reader; }

        public static T Convertir<T>(object Valeur)
        {
            if (Valeur == null || Valeur is DBNull)
                return default(T);
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(Valeur, type, CultureInfo.InvariantCulture);
        }

        public bool Read() => _Reader.Read();
        public bool IsDBNull(int i) => _Reader.IsDBNull(i);
        public object GetValue(int i) => _Reader.GetValue(i);
        public string GetString(int i) => Convertir<string>(_Reader.GetValue(i));
        public int GetInt32(int i) => Convertir<int>(_Reader.GetValue(i));
        public long GetInt64(int i) => Convertir<long>(_Reader.GetValue(i));
        public decimal GetDecimal(int i) => Convertir<decimal>(_Reader.GetValue(i));
        public bool GetBoolean(int i) => Convertir<bool>(_Reader.GetValue(i));
        public DateTime GetDateTime(int i) => Convertir<DateTime>(_Reader.GetValue(i));
    }

    public class SQLReaderResult
    {
        public SQLReaderResult(DbDataReader Reader) { DataReader = new SQLResultReader(Reader); }
        public SQLResultReader DataReader { get; }
    }

    /// <summary>Exécute une requête et passe son lecteur aux abonnés de DatasTraitment.</summary>
    public class SQLDirectReader : ProgressTraitment
    {
        public delegate void DataTraitmentEventHandler(SQLDirectReader Reader, SQLReaderResult SqlDataResult);
        public event DataTraitmentEventHandler DatasTraitment;
        private readonly DbConnection _Connection;
        private readonly string _Sql;

        public SQLDirectReader(DbConnection Connection, string Sql)
        {
            _Connection = Connection;
            _Sql = Sql;
        }

        public object ContextReturnData { get; set; }

        /// <summary>
        /// The stub makes one DatasTraitment call with the open reader. It checks Source only for
        /// cancellation, before the query runs, and reports no progress. Its command is not
        /// enlisted in any ContexteMetier transaction.
        /// </summary>
        public void Execute(ProgressTraitment Source)
        {
            Source?.CancelCheck();
            using (DbCommand command = _Connection.CreateCommand())
            {
                command.CommandText = _Sql;
                using (DbDataReader reader = command.ExecuteReader())
                    DatasTraitment?.Invoke(this, new SQLReaderResult(reader));
            }
        }
    }

    public static partial class StringSQL // partial: more members in ModeleHote.cs
    {
        public static string GenerationIN(List<long> Valeurs) => Valeurs.Count == 0 ? "NULL" : string.Join(",", Valeurs);
        public static string FormatSQLDate(DateTime Date) => Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        public static string FormatSQLDateTime(DateTime Date) => Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        /// <summary>Valeur écrite en littéral SQL (null : NULL).</summary>
        public static string Litteral(object Valeur)
        {
            switch (Valeur)
            {
                case null: return "NULL";
                case bool b: return b ? "TRUE" : "FALSE";
                case DateTime d: return "'" + FormatSQLDateTime(d) + "'";
                case string s: return "'" + s.Replace("'", "''") + "'";
                case Enum e: return Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture);
                default: return Convert.ToString(Valeur, CultureInfo.InvariantCulture);
            }
        }
    }

    public class ListeInfo<T> : Dictionary<string, T>
    {
        public T ReturnObject(string Nom) => this[Nom];
    }

    public class DescriptionChamp
    {
        public string Nom;
        /// <summary>Longueur maximale de la colonne (0 : sans limite).</summary>
        public int Taille;
    }

    public class InfoTable
    {
        public string Nom;
        public ListeInfo<DescriptionChamp> Champs = new ListeInfo<DescriptionChamp>();
    }

    /// <summary>Description des tables de la base, lue dans information_schema.</summary>
    public class InfoTables : ListeInfo<InfoTable>
    {
        public InfoTables(DbConnection Connection)
        {
            using (DbCommand command = Connection.CreateCommand())
            {
                command.CommandText = "SELECT table_name, column_name, COALESCE(character_maximum_length, 0) FROM information_schema.columns WHERE table_schema = current_schema()";
                using (DbDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        string table = reader.GetString(0);
                        if (!ContainsKey(table))
                            Add(table, new InfoTable { Nom = table });
                        this[table].Champs[reader.GetString(1)] = new DescriptionChamp { Nom = reader.GetString(1), Taille = Convert.ToInt32(reader.GetValue(2)) };
                    }
            }
        }
    }
}

namespace TemplateObjet.API
{
    public static partial class ProcedureFormatage // partial: more members in ModeleHote.cs
    {
        /// <summary>Code d'un document tel que l'hôte l'affiche.</summary>
        public static string PCode(IParamsValues UserParams, object Format, long Code) => Code.ToString(CultureInfo.InvariantCulture);
    }
}
