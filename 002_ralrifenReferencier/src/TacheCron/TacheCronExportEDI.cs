/*
 * Gathers the supplier orders created since the last error-free run and writes each one as an
 * EDIFACT ORDERS interchange file. Run reads every order line in one query and groups the lines by
 * order number into Commande objects. Message turns each order into the text of its file. Depose
 * uploads the files when the URL names a host; otherwise the files stay in the URL's local path.
 * Errors are logged rather than thrown, and the run is flagged in error when the log holds errors
 * or warnings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LoadResources;
using mellaNia.Common;
using NetworkLayer.Utilitaires;
using RepGestionBase;
using TemplateObjet.API;

namespace mellaNia.TacheCron
{
    /// <summary>Les arguments de la tâche "Exportation EDI" : où déposer les messages, et les identifiants de l'interchange.</summary>
    public class CronArgsExportationEDI
    {
        public UrlServeur URL = new UrlServeur();
        /// <summary>L'émetteur de l'interchange (le client) et son destinataire (le fournisseur).</summary>
        public string ID_Client = "";
        public string ID_Fourniseur = "";
    }

    /// <summary>
    /// L'exportation EDI, pendant de l'importation : chaque commande fournisseur (entcde, ligcde) créée depuis la dernière
    /// exécution sans erreur est écrite en message EANCOM D96A ORDERS dans le dossier ou sur le serveur FTP des arguments.
    /// </summary>
    public class TacheCronExportEDI : CronTacheWithArgs<CronArgsExportationEDI>
    {
        private class Commande
        {
            public long No;
            public string Tag, Magasin;
            public DateTime Date;
            public DateTime? DateLiv;
            public List<string[]> Lignes = new List<string[]>();
        }

        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            using (ctx.UseLog("Exportation EDI", true, true, false))
            {
                try
                {
                    var commandes = new Dictionary<long, Commande>();
                    // The LATERAL subquery keeps one barcode per line: the non-cancelled code with
                    // the lowest no_code for its criterion and size. Lines with no such code are
                    // left out by the join. The order date falls back to the creation date.
                    ctx.SQLReader(string.Format("SELECT e.no_entcde, e.tag, m.code_magasin, COALESCE(e.date_cde, e.date_creation::date), l.date_liv, c.code, l.qte, COALESCE(l.pa_hc, 0), COALESCE(l.pv, 0) " +
                        "FROM entcde AS e JOIN magasin AS m USING(no_magasin) JOIN ligcde AS l USING(no_entcde) " +
                        "JOIN LATERAL (SELECT c.code FROM critcode AS cc JOIN code AS c USING(no_code) WHERE cc.no_critmod = l.no_critmod AND cc.no_libtaille = l.no_libtaille AND NOT c.annulation ORDER BY c.no_code LIMIT 1) AS c ON TRUE " +
                        "WHERE e.date_creation >= '{0:yyyy-MM-dd HH:mm:ss}' ORDER BY e.no_entcde, l.no_ligcde", LastExecutionWithoutError), data =>
                    {
                        long no = data.DataReader.GetInt64(0);
                        // Only the first row of an order fills its header, so DateLiv is the
                        // delivery date of its first line by no_ligcde.
                        if (!commandes.TryGetValue(no, out Commande commande))
                            commandes.Add(no, commande = new Commande
                            {
                                No = no,
                                Tag = data.DataReader.GetString(1),
                                Magasin = data.DataReader.GetString(2),
                                Date = data.DataReader.GetDateTime(3),
                                DateLiv = data.DataReader.IsDBNull(4) ? (DateTime?)null : data.DataReader.GetDateTime(4),
                            });
                        // Each line holds the code, quantity, net purchase price and retail price,
                        // already as text for the segments.
                        commande.Lignes.Add(new[] { data.DataReader.GetString(5), data.DataReader.GetString(6), Montant(data.DataReader.GetDecimal(7)), Montant(data.DataReader.GetDecimal(8)) });
                    });

                    // With FTP, files are written to a temporary folder named after the licence
                    // and task, then uploaded.
                    bool ftp = _Configuration.URL.Host != "";
                    string dossier = ftp ? Path.Combine(ctx.Daemon.Config.TmpExePath, "export-" + ctx.Daemon.Licence.Name + "-" + NoTache) : _Configuration.URL.Path;
                    Directory.CreateDirectory(dossier);
                    var fichiers = new List<string>();
                    foreach (Commande commande in commandes.Values)
                    {
                        string nom = LoadPack.StringFormat("ORDERS-{0}.edi", commande.No);
                        // ISO-8859-1 matches the UNOC character set declared in UNB.
                        File.WriteAllText(Path.Combine(dossier, nom), Message(commande), Encoding.GetEncoding("iso-8859-1"));
                        fichiers.Add(nom);
                        ctx.Logs.Info(LoadPack.StringFormat("Exportation de la commande {0} : {1}", commande.Tag, nom));
                    }
                    if (ftp)
                    {
                        Depose(ctx, dossier, fichiers);
                        // The temporary folder is deleted only after every upload succeeds; if
                        // Depose throws, the catch logs the error and the folder stays.
                        Directory.Delete(dossier, true);
                    }
                    ctx.Logs.Info(LoadPack.StringFormat("{0} commande(s) exportée(s)", commandes.Count));
                }
                catch (Exception e)
                {
                    ctx.Logs.Error(e.Message, e);
                }
                // Warnings also mark the run as failed.
                OutArgs.IsError = ctx.Logs.HasErrors || ctx.Logs.HasWarning;
                OutArgs.Message += logger.SUlogInfo.GetLien(ctx.Logs);
            }
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark declared in UNA, with up to four
        /// decimals, for example 12.50 becomes "12.5".
        /// </summary>
        private static string Montant(decimal Valeur) => Valeur.ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>Une valeur dont les séparateurs sont protégés par le caractère suspensif.</summary>
        private static string Texte(string Valeur) => Valeur.Replace("?", "??").Replace("+", "?+").Replace(":", "?:").Replace("'", "?'");

        /// <summary>Le message ORDERS de la commande, avec les séparateurs par défaut déclarés dans UNA.</summary>
        private string Message(Commande Commande)
        {
            var segments = new List<string>
            {
                "UNH+1+ORDERS:D:96A:UN:EAN008",
                "BGM+220+" + Texte(Commande.Tag) + "+9",
                "DTM+137:" + Commande.Date.ToString("yyyyMMdd") + ":102",
            };
            if (Commande.DateLiv.HasValue)
                segments.Add("DTM+2:" + Commande.DateLiv.Value.ToString("yyyyMMdd") + ":102");
            segments.Add("RFF+ON:" + Texte(Commande.Tag));
            segments.Add("NAD+DP+" + Texte(Commande.Magasin) + "::9");
            for (int i = 0; i < Commande.Lignes.Count; i++)
            {
                string[] ligne = Commande.Lignes[i];
                // Line numbers start at 1, and the barcode is qualified as an EAN article number.
                segments.Add(string.Format("LIN+{0}++{1}:EN", i + 1, Texte(ligne[0])));
                segments.Add("QTY+21:" + ligne[1] + ":PCE");
                // NTP carries the net purchase price and SRP the suggested retail price.
                segments.Add("PRI+AAA:" + ligne[2] + "::NTP");
                segments.Add("PRI+AAA:" + ligne[3] + "::SRP");
            }
            segments.Add("UNS+S");
            // UNT counts the segments from UNH through UNT itself, hence the +1. One line and no
            // delivery date gives UNH, BGM, DTM, RFF, NAD, four line segments and UNS, that is 10,
            // so the result is UNT+11+1.
            segments.Add(string.Format("UNT+{0}+1", segments.Count + 1));
            string reference = Commande.No.ToString();
            // UNA declares ':' for components, '+' for elements, '.' for decimals, '?' for release
            // and '\'' as the terminator; each segment then ends with ' and a line break.
            var message = new StringBuilder("UNA:+.? '\r\n");
            // The order number serves as the interchange reference, which UNZ repeats together
            // with its count of one message.
            message.AppendFormat("UNB+UNOC:3+{0}+{1}+{2:yyMMdd:HHmm}+{3}'\r\n", Texte(_Configuration.ID_Client), Texte(_Configuration.ID_Fourniseur), DateTime.Now, reference);
            foreach (string segment in segments)
                message.Append(segment).Append("'\r\n");
            message.AppendFormat("UNZ+1+{0}'\r\n", reference);
            return message.ToString();
        }

        /// <summary>Dépose les fichiers du dossier sur le serveur FTP de l'URL des arguments.</summary>
        private void Depose(ContexteReplicateur ctx, string Dossier, List<string> Fichiers)
        {
            var ftpclient = new FtpClient(ctx.Daemon.Config.Proxy) { URL = _Configuration.URL };
            // Login must succeed before any upload, and the finally block closes the connection
            // even when an upload fails.
            ftpclient.Login(ctx.ProgressTraitment);
            try
            {
                foreach (string nom in Fichiers)
                    ftpclient.Upload(ctx.ProgressTraitment, Path.Combine(Dossier, nom), nom);
            }
            finally
            {
                ftpclient.Close();
            }
        }
    }
}
