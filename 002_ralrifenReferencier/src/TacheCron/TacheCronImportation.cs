/*
 * Runs a scheduled import job. It fetches files that match semicolon-separated wildcard patterns,
 * either from an FTP server or from a local folder, into a fresh temp folder for this task. It can
 * zip them into an archive, passes them to Extracteur.DecompressionLocal, and then feeds each file
 * in the temp folder to every importer whose type is both enabled in TypeImportations and given a
 * filename pattern. The FilesSend dictionary built while fetching is the shared record of what was
 * received, and archiving, decompression and source deletion all read it. The Referencier and
 * Client imports install the option set that later importers receive through IOService.OptionImp,
 * so the fixed order of the import blocks matters. Any exception ends the job through one catch,
 * and the job is flagged in error when the log holds errors or warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using LoadResources;
using logger;
using NetworkLayer.Utilitaires;
using RepGestionBase;
using TemplateObjet;
using TemplateObjet.API;
using mellaNia.Common;
using mellaNia.Importateur;
using mellaNia.Utilitaire;
using ralrifen_Systeme.Utilitaire;

namespace mellaNia.TacheCron
{
    /// <summary>
    /// Scheduled task driven entirely by the CronArgsImportation settings read through
    /// _Configuration. All of its work is done in Run.
    /// </summary>
    public class TacheCronImportation : CronTacheWithArgs<CronArgsImportation>
    {
        /// <summary>
        /// Suffix that numbers archive zips. It is static and only ever incremented, so it keeps
        /// rising across runs and instances in the same process. Two archives created within the
        /// same second therefore still get different names, for example Archive-…-0.zip and then
        /// Archive-…-1.zip.
        /// </summary>
        private static int CptArchive;

        /// <summary>
        /// The steps run in a fixed order: clear the temp folder, fetch, archive, decompress,
        /// import by type, optionally delete the sources, then remove the temp folder. A failure in
        /// any step jumps to the catch and skips every later step, including source deletion and
        /// temp cleanup.
        /// </summary>
        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            // Cutoff for the FTP re-download filter, set three days before the last error-free
            // run. For example, if the last clean run was on day 10, only server files dated day 7
            // or later are fetched when NonReTelechargement is on. The local-folder branch does
            // not use this value.
            DateTime dd = LastExecutionWithoutError.AddDays(-3);

            // Starts as success. It is only switched to true at the end, from the state of the
            // log.
            OutArgs.IsError = false;

            // One service instance is shared by the whole run. It carries progress messages and
            // exception logging, and its OptionImp is handed to every importer built below.
            IEReplicateur IOService = new IEReplicateur(ctx.ProgressTraitment, ctx.SqlConnection, ctx.RepEnvironment, _Configuration.No_Param_Referencier);
            // Every message written inside this scope goes to ctx.Logs. The error and warning
            // checks after the try read that same log, so they must stay inside the using.
            using (ctx.UseLog("Importation", true, true, false))
            {
                // Gives the service the scope's log before the service is used for any message.
                IOService.SetLog(ctx.Logs);

                ctx.Logs.Info(LoadPack.StringFormat("Importation automatique"));
                try
                {
                    // Record of received files shared by all later steps. In the FTP branch the
                    // key is the exact remote name and the value is empty. In the local branch the
                    // key is the lowercased name and the value is the original name, which the
                    // source deletion needs. Download failures are removed from it, so archive,
                    // decompression and deletion only see files that arrived.
                    Dictionary<string, string> FilesSend = new Dictionary<string, string>();

                    // Folder name per licence and task, for example licence X and task 5 give
                    // "import-X-5". TmpExePath is concatenated with no separator added, so it must
                    // end with one for the folder to sit inside it.
                    string localpath = ctx.Daemon.Config.TmpExePath + "import-" + ctx.Daemon.Licence.Name + "-" + this.NoTache;
                    DirectoryInfo TempDir = null;
                    // A folder left by an earlier run, for example one that failed before its own
                    // cleanup, is deleted first. This way the imports only see files from this
                    // run.
                    if (Directory.Exists(localpath))
                    {
                        TempDir = new DirectoryInfo(localpath);

                        IOService.Message(LoadPack.StringFormat("Suppression des fichiers temporaires dans le dossier {0}", localpath));
                        IOPlus.DeleteDossier(localpath);
                    }
                    // Recreated empty, and kept as TempDir for the file listing after
                    // decompression and for the final cleanup.
                    TempDir = Directory.CreateDirectory(localpath);
                    IOService.Message(LoadPack.StringFormat("Création du dossier {0}", localpath));

                    // A non-empty host selects FTP. An empty host means URL.Path is read as a
                    // local or network folder.
                    if (_Configuration.URL.Host != "")
                    {
                        FtpClient ftpclient = new FtpClient(ctx.Daemon.Config.Proxy);

                        ftpclient.URL = _Configuration.URL;
                        // The progress tracker is passed in so login progress shows in the task's
                        // progress display.
                        ftpclient.Login(ctx.ProgressTraitment);
                        try
                        {
                            // Semicolon-separated wildcard patterns. An empty entry, as in "a;;b",
                            // becomes the regex "^$" and matches nothing.
                            string[] name = _Configuration.NameFiles.Split(';');

                            // The remote listing is fetched once and tested against every pattern.
                            // The order of downloads follows the order of this list.
                            FtpClient.InfoFileFTP[] list = ftpclient.GetFileListAll(ctx.ProgressTraitment);
                            foreach (string n in name)
                            {
                                // Converts a wildcard to a regex. Escape turns "?" and "*" into
                                // "\?" and "\*", which are then replaced, so "stock*.csv" becomes
                                // "^stock(.*)\.csv$". This comparison is case-sensitive, unlike
                                // the local branch.
                                Regex reg = new Regex(("^" + Regex.Escape(n) + "$").Replace(@"\?", "(.)").Replace(@"\*", "(.*)"));

                                foreach (FtpClient.InfoFileFTP f in list)
                                {
                                    // A file matching several patterns is handled once. The first
                                    // pattern that matches it claims it.
                                    if (reg.IsMatch(f.Name) && FilesSend.ContainsKey(f.Name) == false)
                                    {
                                        // Re-downloads everything when NonReTelechargement is off.
                                        // Otherwise it only takes files dated on or after the
                                        // three-day cutoff, and older ones are just logged.
                                        if (f.Date >= dd || _Configuration.NonReTelechargement == false)
                                        {
                                            // Added before the download so a later pattern cannot
                                            // pick the same file again. The entry is taken back
                                            // out below if the transfer fails.
                                            FilesSend.Add(f.Name, "");

                                            IOService.Message(LoadPack.StringFormat("Téléchargement du fichier : {0}", f.Name));

                                            try
                                            {
                                                // Saved under its remote name, without changing its
                                                // case. The later pattern matching lowercases the
                                                // name, so case still does not matter for the
                                                // import.
                                                ftpclient.Download(ctx.ProgressTraitment, f.Name, localpath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + f.Name);
                                            }
                                            catch (Exception ex)
                                            {
                                                // A failed transfer is logged and dropped from
                                                // FilesSend, so it is not archived or deleted from
                                                // the server. The loop then carries on with the
                                                // remaining files.
                                                FilesSend.Remove(f.Name);
                                                IOService.WriteException(ex);
                                            }
                                        }
                                        else
                                        {
                                            // Skipped because it is older than the cutoff while
                                            // NonReTelechargement is on. A file is only re-fetched
                                            // here if its server date moves forward.
                                            IOService.Message(LoadPack.StringFormat("Déjà Téléchargement précédemment de : {0}", f.Name));
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // The connection is closed even when listing or a pattern throws, and
                            // the exception then goes on to the outer catch.
                            ftpclient.Close();
                        }
                    }
                    else
                    {
                        // Normalises the folder path in place in the configuration: slashes become
                        // the platform separator and a trailing separator is removed. For example
                        // "D:/in/" becomes "D:\in" on Windows. The deletion step repeats this, and
                        // repeating it does not change the result.
                        _Configuration.URL.Path = _Configuration.URL.Path.Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
                        string[] name = _Configuration.NameFiles.Split(';');
                        List<FileInfo> list = new List<FileInfo>();
                        // GetFiles without arguments lists only the top level of the folder, with
                        // no subfolders. If the folder is missing it throws, and the outer catch
                        // ends the run.
                        list.AddRange(new DirectoryInfo(_Configuration.URL.Path).GetFiles());
                        // Sorting by name with the culture-aware CompareTo gives a stable order
                        // for copies and log lines.
                        list.Sort((x, y) => x.Name.CompareTo(y.Name));
                        foreach (string n in name)
                        {
                            // Both the pattern and the file name are lowercased, so matching in a
                            // local folder does not depend on case.
                            Regex reg = new Regex(("^" + Regex.Escape(n.ToLower()) + "$").Replace(@"\?", "(.)").Replace(@"\*", "(.*)"));

                            foreach (FileInfo f in list)
                            {
                                // Because the key is lowercased, two source files whose names
                                // differ only by case count as one. Only the first in sorted order
                                // is taken.
                                if (reg.IsMatch(f.Name.ToLower()) && FilesSend.ContainsKey(f.Name.ToLower()) == false)
                                {
                                    // The original-case name is kept as the value because the
                                    // source file is deleted later by that name.
                                    FilesSend.Add(f.Name.ToLower(), f.Name);

                                    IOService.Message(LoadPack.StringFormat("Copie du fichier : {0}", f));

                                    // Copied under its lowercased name, which equals the FilesSend
                                    // key. Archiving and decompression can then build the temp
                                    // path from the key alone. The overwrite flag only matters if
                                    // the name is already present.
                                    f.CopyTo(localpath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + f.Name.ToLower(), true);
                                }
                            }
                        }
                    }

                    // Archives only when archiving is enabled and at least one file arrived, and
                    // before decompression, so the zip holds the files exactly as received.
                    if (_Configuration.Archive && FilesSend.Count != 0)
                    {
                        // Fichier reçu avec succès = Archivage
                        string archive = "";
                        // An empty CheminArchive falls back to a folder named after the licence
                        // under the user's LocalApplicationData.
                        if (_Configuration.CheminArchive != "")
                            archive = _Configuration.CheminArchive.Replace('/', Path.DirectorySeparatorChar);
                        else
                            archive = (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + "Archive-" + ctx.Daemon.Licence.Name);

                        if (Directory.Exists(archive) == false)
                        {
                            Directory.CreateDirectory(archive);
                            IOService.Message(LoadPack.StringFormat("Création du dossier {0}", archive));
                        }
                        // The "s" format gives yyyy-MM-ddTHH:mm:ss. Colons are then replaced with
                        // dots because Windows file names cannot contain them. The counter keeps
                        // names distinct when two archives share the same second.
                        string name = archive.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + LoadPack.StringFormat("Archive-{0:s}-{1}.zip", DateTime.Now, CptArchive++).Replace(':', '.');
                        IOService.Message(LoadPack.StringFormat("Création de l'archive : {0}", name));

                        using (FileStream fs2 = new FileStream(name, FileMode.OpenOrCreate))
                        {
                            using (ZipSecurizedArchive zipfile = new ZipSecurizedArchive(fs2))
                            {
                                // A null password means the archive entries are written without
                                // protection.
                                zipfile.Password = null;

                                // Each entry is named by its FilesSend key, which in both branches
                                // is exactly the file's name in the temp folder.
                                foreach (string fl in FilesSend.Keys)
                                {
                                    zipfile.AddFile(localpath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + fl, fl);
                                }

                                zipfile.Close();
                            }
                        }

                    }

                    // Filled by DecompressionLocal with the names it reports, which are logged
                    // just below.
                    List<string> decompresse = new List<string>();
                    // It receives the temp folder and the FilesSend record, so it works on what
                    // this run fetched.
                    Extracteur.DecompressionLocal(localpath, FilesSend, decompresse);

                    foreach (string n in decompresse)
                    {
                        IOService.Message(LoadPack.StringFormat("Extraction de {0}", n));
                    }

                    // The listing is taken once, after decompression, so every import block sees
                    // the same set. It includes files produced by extraction, and it also holds
                    // subfolders, which each block skips.
                    FileSystemInfo[] listfile = TempDir.GetFileSystemInfos();

                    // Maps each import type to its filename pattern. A type with no entry here is
                    // never imported, even if its flag is set.
                    Dictionary<TImp, Regex> ListPattern = new Dictionary<TImp, Regex>();
                    foreach (CronArgsImportation.ImportFile fi in _Configuration.TypeFileImport)
                    {
                        // An empty pattern means every file. This writes "*" back into the
                        // configuration object.
                        if (fi.TypeFile == "")
                            fi.TypeFile = "*";

                        // Same wildcard-to-regex conversion as above, lowercased. The blocks below
                        // lowercase the file name too, so matching does not depend on case.
                        Regex reg = new Regex(("^" + Regex.Escape(fi.TypeFile.ToLower()) + "$").Replace(@"\?", "(.)").Replace(@"\*", "(.*)"));
                        // Add throws on a second entry with the same TImp. That exception lands in
                        // the outer catch and ends the run before any import.
                        ListPattern.Add(fi.TImp, reg);
                    }

                    // Each block runs only when the type's flag is set in the TypeImportations bit
                    // mask and a pattern exists for it. Referencier comes first because it can
                    // replace the option set that every later importer receives.
                    if (((_Configuration.TypeImportations & TImp.Referencier) == TImp.Referencier) && ListPattern.ContainsKey(TImp.Referencier))
                        foreach (FileSystemInfo f in listfile)
                        {
                            // Directories are skipped. A single file can match the patterns of
                            // several types and is then imported once by each of them.
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Referencier].IsMatch(f.Name.ToLower()))
                            {
                                // A new importer is built for each file with the current
                                // IOService.OptionImp, so it sees any option change made by an
                                // earlier file.
                                IReferencier Importer = new IReferencier(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                                // A null option set after import is treated as fatal. The
                                // exception goes to the outer catch and skips all remaining
                                // imports, the source deletion and the temp cleanup.
                                if (Importer.OptionImp == null)
                                    throw (new UEG_Exception(16777376, LoadPack.Translate("Paramétrages de référenciers")));
                                // Publishes the importer's option set so that every importer
                                // constructed afterwards is built with it.
                                IOService.SetOption(Importer.OptionImp);
                            }
                        }

                    // This and the following blocks share the same shape: the flag and the pattern
                    // gate the block, directories are skipped, and a new importer runs for each
                    // matching file. They differ only in the importer class and the configuration
                    // values they pass.
                    if (((_Configuration.TypeImportations & TImp.Cat1) == TImp.Cat1) && ListPattern.ContainsKey(TImp.Cat1))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Cat1].IsMatch(f.Name.ToLower()))
                            {
                                // Like most blocks, it only reads IOService.OptionImp and does not
                                // publish a new one.
                                ICategorie1 Importer = new ICategorie1(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Cat2) == TImp.Cat2) && ListPattern.ContainsKey(TImp.Cat2))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Cat2].IsMatch(f.Name.ToLower()))
                            {
                                ICategorie2 Importer = new ICategorie2(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Cat3) == TImp.Cat3) && ListPattern.ContainsKey(TImp.Cat3))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Cat3].IsMatch(f.Name.ToLower()))
                            {
                                ICategorie3 Importer = new ICategorie3(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Cat4) == TImp.Cat4) && ListPattern.ContainsKey(TImp.Cat4))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Cat4].IsMatch(f.Name.ToLower()))
                            {
                                ICategorie4 Importer = new ICategorie4(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.GrilleTaille) == TImp.GrilleTaille) && ListPattern.ContainsKey(TImp.GrilleTaille))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.GrilleTaille].IsMatch(f.Name.ToLower()))
                            {
                                ITailleGrille Importer = new ITailleGrille(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Taille) == TImp.Taille) && ListPattern.ContainsKey(TImp.Taille))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Taille].IsMatch(f.Name.ToLower()))
                            {
                                ITaille Importer = new ITaille(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Niv1) == TImp.Niv1) && ListPattern.ContainsKey(TImp.Niv1))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Niv1].IsMatch(f.Name.ToLower()))
                            {
                                INiveau1 Importer = new INiveau1(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Niv2) == TImp.Niv2) && ListPattern.ContainsKey(TImp.Niv2))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Niv2].IsMatch(f.Name.ToLower()))
                            {
                                INiveau2 Importer = new INiveau2(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Niv3) == TImp.Niv3) && ListPattern.ContainsKey(TImp.Niv3))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Niv3].IsMatch(f.Name.ToLower()))
                            {
                                INiveau3 Importer = new INiveau3(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Niv4) == TImp.Niv4) && ListPattern.ContainsKey(TImp.Niv4))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Niv4].IsMatch(f.Name.ToLower()))
                            {
                                INiveau4 Importer = new INiveau4(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Saison) == TImp.Saison) && ListPattern.ContainsKey(TImp.Saison))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Saison].IsMatch(f.Name.ToLower()))
                            {
                                ISaison Importer = new ISaison(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Collection) == TImp.Collection) && ListPattern.ContainsKey(TImp.Collection))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Collection].IsMatch(f.Name.ToLower()))
                            {
                                ICollection Importer = new ICollection(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Magasin) == TImp.Magasin) && ListPattern.ContainsKey(TImp.Magasin))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Magasin].IsMatch(f.Name.ToLower()))
                            {
                                IMagasin Importer = new IMagasin(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Marque) == TImp.Marque) && ListPattern.ContainsKey(TImp.Marque))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Marque].IsMatch(f.Name.ToLower()))
                            {
                                IMarque Importer = new IMarque(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.RFS) == TImp.RFS) && ListPattern.ContainsKey(TImp.RFS))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.RFS].IsMatch(f.Name.ToLower()))
                            {
                                ISous_Famille Importer = new ISous_Famille(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Client) == TImp.Client) && ListPattern.ContainsKey(TImp.Client))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Client].IsMatch(f.Name.ToLower()))
                            {
                                // Client import also needs the "ImpClient" licence specific. The
                                // check is made per file, so each matching file adds its own
                                // warning when the specific is absent.
                                if (ctx.RepEnvironment.Daemon.Licence.ContainsAllSpecifics(new string[] { "ImpClient" }))
                                {
                                    // Only Client and Referencier carry a store number beyond the
                                    // common arguments here, and only these two write an option
                                    // set back.
                                    IClient Importer = new IClient(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier, _Configuration.No_Magasin);
                                    Importer.Importer(f.FullName, ctx.ProgressTraitment);
                                    // Same rule as Referencier: a missing option set after import
                                    // aborts the whole run through the outer catch.
                                    if (Importer.OptionImp == null)
                                        throw (new UEG_Exception(16777376, LoadPack.Translate("Paramétrages de référenciers")));
                                    IOService.SetOption(Importer.OptionImp);
                                }
                                else
                                {
                                    // Logged as a warning and not thrown, so the other imports
                                    // continue. The warning still turns OutArgs.IsError on at the
                                    // end.
                                    ctx.Logs.Warning(LoadPack.Translate("Votre licence ne vous permet pas d'importer les clients.\nContacter le service commercial."));
                                }
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.ChangementDeModele) == TImp.ChangementDeModele) && ListPattern.ContainsKey(TImp.ChangementDeModele))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.ChangementDeModele].IsMatch(f.Name.ToLower()))
                            {
                                IChangementDeModele Importer = new IChangementDeModele(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Colis) == TImp.Colis) && ListPattern.ContainsKey(TImp.Colis))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Colis].IsMatch(f.Name.ToLower()))
                            {
                                IColis Importer = new IColis(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Modele) == TImp.Modele) && ListPattern.ContainsKey(TImp.Modele))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Modele].IsMatch(f.Name.ToLower()))
                            {
                                // The importer is obtained through the CreateIModele factory
                                // instead of a constructor. It gets the user's default collection,
                                // the configured brand, season and store list, and the currency
                                // settings.
                                IModeleNew.CreateIModele(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier, ctx.UserParams.LocalComportement.CollectionDefaut, _Configuration.No_Marque, _Configuration.No_Saison, _Configuration.ListMagasin, _Configuration.ForcerMonnaies, _Configuration.No_Monnaies, _Configuration.TempListe).Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.DescriptionInternet) == TImp.DescriptionInternet) && ListPattern.ContainsKey(TImp.DescriptionInternet))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.DescriptionInternet].IsMatch(f.Name.ToLower()))
                            {
                                // The description import adds No_Site to the brand number it
                                // passes.
                                IDescription Importer = new IDescription(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier, _Configuration.No_Marque, _Configuration.No_Site);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Disponibilite) == TImp.Disponibilite) && ListPattern.ContainsKey(TImp.Disponibilite))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Disponibilite].IsMatch(f.Name.ToLower()))
                            {
                                // Availability takes the brand number as its only value beyond the
                                // common arguments.
                                IDispo Importer = new IDispo(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier, _Configuration.No_Marque);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Commande) == TImp.Commande) && ListPattern.ContainsKey(TImp.Commande))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Commande].IsMatch(f.Name.ToLower()))
                            {
                                // DateTime.Now is evaluated twice for the two date arguments, so
                                // the two values can differ slightly.
                                ICommande Importer = new ICommande(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier, ctx.UserParams.LocalComportement.CollectionDefaut, _Configuration.No_Marque, _Configuration.No_Magasin, DateTime.Now, _Configuration.Coef_Pa, DateTime.Now, _Configuration.TypeCde, _Configuration.ForcerMonnaies, _Configuration.No_Monnaies);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.CommandeTwo) == TImp.CommandeTwo) && ListPattern.ContainsKey(TImp.CommandeTwo))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.CommandeTwo].IsMatch(f.Name.ToLower()))
                            {
                                // Takes the same arguments as the Commande block. The two types
                                // are imported separately, each with its own pattern.
                                ICommandeTwo Importer = new ICommandeTwo(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier, ctx.UserParams.LocalComportement.CollectionDefaut, _Configuration.No_Marque, _Configuration.No_Magasin, DateTime.Now, _Configuration.Coef_Pa, DateTime.Now, _Configuration.TypeCde, _Configuration.ForcerMonnaies, _Configuration.No_Monnaies);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.AcquittementCde) == TImp.AcquittementCde) && ListPattern.ContainsKey(TImp.AcquittementCde))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.AcquittementCde].IsMatch(f.Name.ToLower()))
                            {
                                IAcquittementCde Importer = new IAcquittementCde(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.RecCde) == TImp.RecCde) && ListPattern.ContainsKey(TImp.RecCde))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.RecCde].IsMatch(f.Name.ToLower()))
                            {
                                // RecCde and Reception pass the literal 0 where the order imports
                                // pass a type value.
                                IRecCde Importer = new IRecCde(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier, ctx.UserParams.LocalComportement.CollectionDefaut, _Configuration.No_Marque, _Configuration.No_Magasin, DateTime.Now, _Configuration.Coef_Pa, 0, _Configuration.ForcerMonnaies, _Configuration.No_Monnaies);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Reception) == TImp.Reception) && ListPattern.ContainsKey(TImp.Reception))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Reception].IsMatch(f.Name.ToLower()))
                            {
                                IReception Importer = new IReception(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier, ctx.UserParams.LocalComportement.CollectionDefaut, _Configuration.No_Marque, _Configuration.No_Magasin, DateTime.Now, _Configuration.Coef_Pa, 0, _Configuration.ForcerMonnaies, _Configuration.No_Monnaies);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Transfert) == TImp.Transfert) && ListPattern.ContainsKey(TImp.Transfert))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Transfert].IsMatch(f.Name.ToLower()))
                            {
                                // Transfer takes the two store numbers No_MagasinE and
                                // No_MagasinR, plus TypeUniversalMvt.
                                ITransfert Importer = new ITransfert(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier, ctx.UserParams.LocalComportement.CollectionDefaut, _Configuration.No_Marque, _Configuration.No_MagasinE, _Configuration.No_MagasinR, DateTime.Now, _Configuration.Coef_Pa, _Configuration.TypeUniversalMvt);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.ChangementPrix) == TImp.ChangementPrix) && ListPattern.ContainsKey(TImp.ChangementPrix))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.ChangementPrix].IsMatch(f.Name.ToLower()))
                            {
                                // Price changes apply to the configured store list and not to a
                                // single store.
                                IPrix Importer = new IPrix(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier, ctx.UserParams.LocalComportement.CollectionDefaut, _Configuration.No_Marque, _Configuration.ListMagasin, DateTime.Now, _Configuration.ForcerMonnaies, _Configuration.No_Monnaies);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Solde) == TImp.Solde) && ListPattern.ContainsKey(TImp.Solde))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Solde].IsMatch(f.Name.ToLower()))
                            {
                                // Both date arguments are DateTime.Now. The final argument is an
                                // empty string.
                                ISolde Importer = new ISolde(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier, _Configuration.No_Marque, _Configuration.ListMagasin, DateTime.Now, DateTime.Now, _Configuration.ForcerMonnaies, _Configuration.No_Monnaies, _Configuration.Promo, _Configuration.TypeMagasin, _Configuration.TypeInternet, "");
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Budget) == TImp.Budget) && ListPattern.ContainsKey(TImp.Budget))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Budget].IsMatch(f.Name.ToLower()))
                            {
                                IBudget Importer = new IBudget(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier, _Configuration.ForcerMonnaies, _Configuration.No_Monnaies);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Objectif) == TImp.Objectif) && ListPattern.ContainsKey(TImp.Objectif))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Objectif].IsMatch(f.Name.ToLower()))
                            {
                                IObjectif Importer = new IObjectif(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier, _Configuration.ForcerMonnaies, _Configuration.No_Monnaies);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Vente) == TImp.Vente) && ListPattern.ContainsKey(TImp.Vente))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Vente].IsMatch(f.Name.ToLower()))
                            {
                                // The sales import receives the SansModifStock setting.
                                IVente Importer = new IVente(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier, _Configuration.No_Sous_Famille, _Configuration.No_Vendeur, _Configuration.ForcerMonnaies, _Configuration.No_Monnaies, _Configuration.SansModifStock);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Inventaire) == TImp.Inventaire) && ListPattern.ContainsKey(TImp.Inventaire))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Inventaire].IsMatch(f.Name.ToLower()))
                            {
                                // Inventory passes only the common arguments.
                                IInventaireBarres Importer = new IInventaireBarres(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.ChequeCad) == TImp.ChequeCad) && ListPattern.ContainsKey(TImp.ChequeCad))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.ChequeCad].IsMatch(f.Name.ToLower()))
                            {
                                IChequeCad Importer = new IChequeCad(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    if (((_Configuration.TypeImportations & TImp.Reservation) == TImp.Reservation) && ListPattern.ContainsKey(TImp.Reservation))
                        foreach (FileSystemInfo f in listfile)
                        {
                            if (((f.Attributes & FileAttributes.Directory) != FileAttributes.Directory) && ListPattern[TImp.Reservation].IsMatch(f.Name.ToLower()))
                            {
                                // Last import block. Source deletion only follows if every block
                                // finished without throwing.
                                IReservation Importer = new IReservation(IOService, ctx.UserParams, IOService.OptionImp, _Configuration.No_Param_Referencier);
                                Importer.Importer(f.FullName, ctx.ProgressTraitment);
                            }
                        }

                    // Suppression des fichiers
                    if (_Configuration.DeleteServeur)
                    {
                        // Deletion only reaches this point after all imports have succeeded. It
                        // only removes files in FilesSend, so failed downloads and files skipped
                        // by the date filter stay on the server.
                        if (_Configuration.URL.Host != "")
                        {
                            FtpClient ftpclient = new FtpClient(ctx.Daemon.Config.Proxy);
                            ftpclient.URL = _Configuration.URL;
                            // The FTP session opened for fetching was closed earlier, so a new one
                            // is opened just for the deletions.
                            ftpclient.Login(ctx.ProgressTraitment);
                            try
                            {
                                foreach (string name in FilesSend.Keys)
                                {
                                    // Deleted by its exact remote name, which is the key stored in
                                    // the FTP branch.
                                    ftpclient.DeleteRemoteFile(ctx.ProgressTraitment, name);
                                }
                            }
                            finally
                            {
                                ftpclient.Close();
                            }
                        }
                        else
                        {
                            // Same in-place path normalisation as in the fetch branch, so the
                            // folder path matches the one the files were copied from.
                            _Configuration.URL.Path = _Configuration.URL.Path.Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

                            foreach (string name in FilesSend.Keys)
                            {
                                // Uses the stored original-case name, because the key is
                                // lowercased and may not match the actual file name.
                                File.Delete(_Configuration.URL.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + FilesSend[name]);
                            }
                        }
                    }

                    // Only reached on success. After a failure the temp folder stays in place
                    // until the next run of this task deletes it at the start.
                    IOPlus.DeleteDossier(TempDir);
                }
                catch (Exception e)
                {
                    // Every failure in the steps above ends here and is logged through the
                    // service. The end-of-run checks below still execute.
                    IOService.WriteException(e);
                }

                // A warning alone also marks the run as failed, for example a file refused by the
                // licence check.
                if (ctx.Logs.HasErrors || ctx.Logs.HasWarning)
                    OutArgs.IsError = true;

                ctx.Logs.Info(LoadPack.StringFormat("Fin du traitement"));
                // Appends a reference built from this run's log to the task's output message.
                OutArgs.Message += SUlogInfo.GetLien(ctx.Logs);
            }
        }
    }
}
