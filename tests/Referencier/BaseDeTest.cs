/*
 * Gives each test-class instance its own PostgreSQL database, seeded with a small product
 * catalogue, and drops it again in Dispose. A template database is built once per process from the
 * shipped schema.sql. Each instance then clones that template, inserts fixed rows with explicit
 * ids, and moves the id sequences past those ids. Helpers run SQL on the instance's connection,
 * read results as text, build import options, and create the import host with those options stored
 * on record 1 of param_referencier. Fichier writes input files into a fresh temporary folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using logger;
using mellaNia.Common;
using mellaNia.Utilitaire;
using Npgsql;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace Tests.Referencier
{
    /// <summary>
    /// Une base neuve créée du schéma livré (REFERENCIER_DB, par défaut PostgreSQL sur 127.0.0.1), avec un petit référentiel :
    /// le magasin M1 (1), le référencier 1 (fournisseur 7), le modèle MOD1 / critère 1 en tailles S (1) et M (2),
    /// codes 3000000000011 et 3000000000028, articles 1 et 2 du magasin 1 (stock 5), la commande de tag cde1.
    /// </summary>
    public class BaseDeTest : IDisposable
    {
        public static readonly string Connexion = Environment.GetEnvironmentVariable("REFERENCIER_DB") ?? "Host=127.0.0.1;Username=postgres;Password=postgres;Database=referencier";
        /// <summary>
        /// Lazy runs CreerModele only once, on first use; the default Lazy mode also guards it when
        /// several test classes are constructed in parallel.
        /// </summary>
        private static readonly Lazy<string> _Modele = new Lazy<string>(CreerModele);
        private readonly string _Base;
        public readonly NpgsqlConnection Connection;
        public readonly ULog Log = new ULog();
        public readonly ProgressTraitment Progress = new ProgressTraitment();

        public BaseDeTest()
        {
            // The clone is named after the template plus 8 hex digits of a GUID (for example
            // referencier_modele_ followed by those digits), so parallel instances never share a
            // database.
            _Base = _Modele.Value + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // PostgreSQL refuses to copy a template that has other open sessions. This is why
            // CreerModele and Administrer open their connections with pooling disabled: the
            // connections really close, and the template is free here.
            Administrer($"CREATE DATABASE {_Base} TEMPLATE {_Modele.Value}");
            Connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Connexion) { Database = _Base }.ConnectionString);
            Connection.Open();
            Execute(@"INSERT INTO monnaies (no_monnaies, code, taux) VALUES (1, 'EUR', 1), (2, 'USD', 2);
                INSERT INTO magasin (no_magasin, code_magasin, libelle, no_monnaies) VALUES (1, 'M1', 'Magasin 1', 1);
                INSERT INTO param_referencier (no_param_referencier, libelle, no_fournisseur) VALUES (1, 'Fournisseur', 7);
                INSERT INTO collection (no_collection, code_collection, libelle, date_debut, date_fin) VALUES (1, 'E24', 'Eté 2024', '2024-01-01', '2024-12-31');
                INSERT INTO libtaille (no_libtaille, libelle) VALUES (1, 'S'), (2, 'M');
                INSERT INTO modele (no_modele, code_modele, libelle) VALUES (1, 'MOD1', 'Chemise');
                INSERT INTO critmod (no_critmod, no_modele, libelle, no_collection) VALUES (1, 1, 'Bleu', 1);
                INSERT INTO code (no_code, code) VALUES (1, '3000000000011'), (2, '3000000000028');
                INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (1, 1, 1), (2, 1, 2);
                INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, pa_hc, pva, stock) VALUES (1, 1, 1, 1, 10, 20, 5), (2, 1, 2, 1, 10, 20, 5);
                INSERT INTO entcde (no_entcde, tag) VALUES (1, 'cde1');");
            // Moves every sequence to 100, so rows created by the code under test get ids from 101
            // upwards and never collide with the fixed ids 1 and 2. This relies on each table's
            // key column being named no_<table>, for example entcde and no_entcde.
            foreach (string table in new[] { "monnaies", "magasin", "param_referencier", "collection", "libtaille", "modele", "critmod", "code", "article", "entcde" })
                Execute($"SELECT setval(pg_get_serial_sequence('{table}', 'no_{table}'), 100)");
        }

        private static string CreerModele()
        {
            // The template name comes from the configured database name, for example
            // referencier_modele for the default connection string.
            string modele = new NpgsqlConnectionStringBuilder(Connexion).Database + "_modele";
            string schema = Path.Combine(Racine(), "002_ralrifenReferencier", "sql", "schema.sql");
            // The template is rebuilt from scratch on each run, so it always matches the current
            // schema.sql.
            Administrer($"DROP DATABASE IF EXISTS {modele}");
            Administrer($"CREATE DATABASE {modele}");
            using (var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Connexion) { Database = modele, Pooling = false }.ConnectionString))
            {
                connection.Open();
                // The whole schema file is sent as one command, since Npgsql accepts several
                // statements separated by semicolons in a single command text.
                new NpgsqlCommand(File.ReadAllText(schema), connection).ExecuteNonQuery();
            }
            return modele;
        }

        public static string Racine()
        {
            var dossier = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the build output folder until it reaches the folder holding
            // Program.sln. If no ancestor holds it, Parent becomes null and the next step throws.
            while (!File.Exists(Path.Combine(dossier.FullName, "Program.sln")))
                dossier = dossier.Parent;
            return dossier.FullName;
        }

        private static void Administrer(string Sql)
        {
            // CREATE and DROP DATABASE run from the postgres maintenance database, because a
            // database cannot be dropped while a session is connected to it.
            using (var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Connexion) { Database = "postgres", Pooling = false }.ConnectionString))
            {
                connection.Open();
                new NpgsqlCommand(Sql, connection).ExecuteNonQuery();
            }
        }

        public void Execute(string Sql) => new NpgsqlCommand(Sql, Connection).ExecuteNonQuery();

        /// <summary>
        /// Convert.ChangeType converts the scalar to the caller's type, for example the long that
        /// count(*) returns, or an int for a stock column.
        /// </summary>
        public T Valeur<T>(string Sql) => (T)Convert.ChangeType(new NpgsqlCommand(Sql, Connection).ExecuteScalar(), typeof(T));

        /// <summary>Les lignes de la requête, colonnes jointes par |.</summary>
        public List<string> Lignes(string Sql)
        {
            var lignes = new List<string>();
            using (var reader = new NpgsqlCommand(Sql, Connection).ExecuteReader())
                while (reader.Read())
                    lignes.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture))));
            return lignes;
        }

        /// <summary>Les paramètres d'un type d'importation : colonnes des champs, valeurs des options.</summary>
        public static OptionImp Option(TImp TypeImport, string Format, (ChampDImportation, int)[] Champs, params (OptionImportion, string)[] Options)
        {
            // Each field is mapped to a 1-based column number of the input line, and each option
            // to its text value, all inside a single ParamImportation.
            var param = new ParamImportation { TImp = TypeImport, Format = Format };
            param.Champs.AddRange(Champs.Select(c => new ParamChamp { Champ = c.Item1, Colonne = c.Item2 }));
            param.Options.AddRange(Options.Select(o => new ParamOption { Option = o.Item1, Valeur = o.Item2 }));
            var option = new OptionImp();
            option.Importations.Add(param);
            return option;
        }

        /// <summary>L'hôte d'importation des tâches sur la base de test, les paramètres donnés enregistrés au référencier 1.</summary>
        public IEReplicateur Replicateur(OptionImp Option)
        {
            // The options are stored as XML in the referencier record, with single quotes doubled
            // so the XML can sit inside the SQL literal.
            Execute($"UPDATE param_referencier SET options = '{Option.ToXml().Replace("'", "''")}' WHERE no_param_referencier = 1");
            var replicateur = new IEReplicateur(Progress, Connection, new RepGestionBase.RepEnvironment(), "1");
            replicateur.SetLog(Log);
            return replicateur;
        }

        public IParamsValues UserParams => new ParamsValues(Connection);

        public static string Fichier(string Nom, params string[] Lignes)
        {
            // Each call gets its own folder, so the file keeps exactly the given name, which the
            // importer records (see controle_fichier in the tests).
            string dossier = Path.Combine(Path.GetTempPath(), "referencier-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            string chemin = Path.Combine(dossier, Nom);
            File.WriteAllLines(chemin, Lignes);
            return chemin;
        }

        public void Dispose()
        {
            Connection.Dispose();
            // Clearing the pools closes idle pooled connections to this database; without it, DROP
            // DATABASE would fail while those sessions remain.
            NpgsqlConnection.ClearAllPools();
            Administrer($"DROP DATABASE IF EXISTS {_Base}");
        }
    }
}
