using System;
using System.IO;
using System.Linq;
using mellaNia;
using mellaNia.Utilitaire;
using Npgsql;
using PlugIns;
using RepGestionBase;
using TemplateObjet.ParamsControl;

namespace Exemple
{
    /// <summary>La part de l'hôte pour le plug-in Referencier : ce qu'il déclare, et ses tâches lancées sur la base.</summary>
    internal static class Hote
    {
        /// <summary>La connexion à la base de l'ERP : le réglage REFERENCIER_DB, par défaut PostgreSQL sur cette machine.</summary>
        static NpgsqlConnection Connexion()
        {
            // The variable replaces the whole connection string, not single keys. The connection
            // is returned already open, and the caller's using closes it.
            var connexion = new NpgsqlConnection(Environment.GetEnvironmentVariable("REFERENCIER_DB") ?? "Host=127.0.0.1;Username=postgres;Password=postgres;Database=referencier");
            connexion.Open();
            return connexion;
        }

        /// <summary>
        /// ConnexionPropre is left at its default, so the context does not take ownership of the
        /// connection; the connection's own using disposes it.
        /// </summary>
        static ContexteReplicateur Contexte(NpgsqlConnection Connexion) => new ContexteReplicateur(Connexion, new ParamsValues(Connexion), new RepEnvironment());

        /// <summary>Ce que PlugInfos déclare : nom, licence, paramètres, tâches planifiées et leurs droits.</summary>
        public static int Plugin()
        {
            var plugin = new PlugInfos();
            var parametres = new ParamsSet();
            plugin.SetParamsList(parametres);
            Console.WriteLine("Plug-in {0}, licence : {1}", plugin.Name, string.Join(", ", plugin.LicenceNeed));
            foreach (ParamCategory categorie in parametres.Categories)
                Console.WriteLine("Catégorie {0} ({1}) : {2}", categorie.Id, categorie.Parent, categorie.Libelle);
            foreach (Param param in parametres.Params)
                Console.WriteLine("Paramètre {0}/{1} [{2}, {3}, {4}] : {5}", param.Categorie, param.Nom, param.Ordre, param.Type, param.Location, param.Libelle);
            foreach (PluginCronTache tache in plugin.Entries.OfType<PluginCronTache>())
                Console.WriteLine("Tâche « {0} » ({1}) : {2}, arguments {3}, droits {4}", tache.Libelle, tache.Groupe, tache.TypeTache.FullName, tache.TypeArguments, string.Join(", ", tache.Droits));
            return 0;
        }

        /// <summary>
        /// Lance la tâche planifiée de libellé Libelle avec les arguments du fichier XML ; la date de sa dernière exécution
        /// sans erreur est gardée à côté des arguments (Arguments.derniere).
        /// </summary>
        public static int Tache(string Libelle, string Arguments)
        {
            // First throws when no task has this label. Main catches it and exits with 2.
            PluginCronTache entree = new PlugInfos().Entries.OfType<PluginCronTache>().First(e => e.Libelle == Libelle);
            // The task types derive from CronTacheWithArgs with different argument types, so
            // Lancer and LastExecutionWithoutError are bound at run time. Activator needs a public
            // parameterless constructor.
            dynamic tache = Activator.CreateInstance(entree.TypeTache);
            string derniere = Arguments + ".derniere";
            // With no saved file, the run treats everything since 2000-01-01 as new. The file
            // holds a round-trip ("o") date, which Parse reads back.
            tache.LastExecutionWithoutError = File.Exists(derniere) ? DateTime.Parse(File.ReadAllText(derniere)) : new DateTime(2000, 1, 1);
            // The start time is taken before the run, so rows changed while the task runs are seen
            // again by the next run.
            DateTime debut = DateTime.Now;
            using (NpgsqlConnection connexion = Connexion())
            using (var lecteur = new StreamReader(Arguments))
            {
                using ContexteReplicateur ctx = Contexte(connexion);
                var sortie = tache.Lancer(ctx, lecteur);
                Console.WriteLine("{0} : {1}{2}", Libelle, sortie.IsError ? "en erreur" : "sans erreur", sortie.Message);
                if (!sortie.IsError)
                    File.WriteAllText(derniere, debut.ToString("o"));
                // Exit code 3 marks a task that reported an error, apart from 2 for an exception.
                return sortie.IsError ? 3 : 0;
            }
        }

        /// <summary>Crée les modèles de la liste du showroom, comme le fait l'hôte.</summary>
        public static int Showroom()
        {
            using (NpgsqlConnection connexion = Connexion())
            using (ContexteReplicateur ctx = Contexte(connexion))
            {
                bool traite = UtilitaireTmpModele.Traitement(ctx);
                Console.WriteLine("Importation Showroom : {0}", traite ? "traitée" : "rien à traiter");
                return 0;
            }
        }
    }
}
