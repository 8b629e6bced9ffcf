/*
 * Imports product photos on a schedule: it collects image files from an FTP server or a local
 * folder into a fresh temporary folder, hands that folder to the archive extractor, and reads
 * product keys out of each file name with a configurable name pattern. Files whose captured keys
 * are identical form one group, and a SQL query per group finds the matching critmod rows. For
 * each row, `_CalculPhoto` compares the resized images with the critmod's stored photo sequence
 * and saves a new or updated sequence when they differ. Every step adds names to the `_Liste*`
 * fields, which `InfoWrite` turns into info or warning log lines; any warning marks the run as an
 * error.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using IOLicence;
using LoadResources;
using logger;
using NetworkLayer.Utilitaires;
using ralrifen_Systeme.Utilitaire;
using RepCommon;
using RepCommon.Constantes;
using RepGestionSQL;
using mellaNia.Utilitaire;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionBase.Utilitaire;
using RepMetier;
using TemplateObjet;
using TemplateObjet.API;

namespace mellaNia.TacheCron
{
    /// <summary>
    /// Scheduled task whose settings come from `_Configuration`: source URL, file masks, name
    /// pattern, barcode form, media type and the Modifier, DeleteServeur and NonReTelechargement
    /// switches.
    /// </summary>
    public class TacheCronPhotoParDossier : CronTacheWithArgs<CronArgsPhotoParDossier>
    {
        /// <summary>
        /// One group of photo files whose names gave the same captured values; fields left empty
        /// mean the placeholder was absent or matched nothing, and `no_critmod` is 0 when not
        /// captured.
        /// </summary>
        private class _DonnnePhoto
        {
            public string Code_Modele = "";
            public string Niveau1 = "";
            public string Niveau2 = "";
            public string Niveau3 = "";
            public string Niveau4 = "";
            public string LibelleModele = "";
            public string codebarre = "";
            public long? no_critmod;
            public List<filePhoto> Files = new List<filePhoto>();
            public string marque = "";
            public string coderef = "";
        }

        /// <summary>
        /// One image file in the temporary folder; `PhotoBytes` and `Md5` are filled by
        /// `_CalculPhoto` and `PhotoBytes` is cleared again when that call ends.
        /// </summary>
        private class filePhoto
        {
            public byte[] PhotoBytes;
            public string FileName = "";
            public string Md5 = "";
            public string ordre = "";
        }

        /// <summary>
        /// Default photo order when no ordre is captured: shorter full paths sort first, so
        /// "a2.jpg" comes before "a10.jpg", and paths of equal length are compared as strings.
        /// </summary>
        private class comp : IComparer<filePhoto>
        {
            public int Compare(filePhoto x, filePhoto y)
            {
                if (x.FileName.Length == y.FileName.Length)
                    return x.FileName.CompareTo(y.FileName);
                return x.FileName.Length > y.FileName.Length ? 1 : -1;
            }
        }

        /// <summary>
        /// Connection, environment and log are assigned at the start of `Run`, so the helpers that
        /// use them only work once `Run` has set them.
        /// </summary>
        private DbConnection _SqlConnection;
        private RepEnvironment _RepEnvironment;
        private ULog _Ulog;

        /// <summary>
        /// The cutoff is three days before the last error-free run; with NonReTelechargement on,
        /// FTP files dated earlier than that are skipped.
        /// </summary>
        protected override void Run(ContexteReplicateur ContexteMetier, CronTacheRunOutArgs OutArgs)
        {
            DateTime LastExecutionChange = LastExecutionWithoutError.AddDays(-3);

            this._SqlConnection = ContexteMetier.SqlConnection;
            this._RepEnvironment = ContexteMetier.RepEnvironment;

            OutArgs.IsError = false;

            // `_Ulog` is taken from the context inside this scope, so every helper that logs
            // depends on it being open.
            using (ContexteMetier.UseLog("Importation"))
            {
                this._Ulog = ContexteMetier.Logs;
                this._Ulog.Info("Importation automatique des photos".StringFormat());
                try
                {
                    this._Ulog.NF525.Audit140_ImportationDonnees("Importation des photos".StringFormat());

                    // Keys are the source file names that were fetched; they stop a file that
                    // matches several masks from being fetched twice, and they list the files to
                    // delete from the source at the end.
                    Dictionary<string, string> ListeDone = new Dictionary<string, string>();
                    // recupération des donnée
                    String racine = ContexteMetier.Daemon.Config.TmpExePath.TrimEnd(Path.DirectorySeparatorChar);

                    // The folder name is made unique per licence, with quote, space, slash, star
                    // and question mark turned into underscores, e.g. licence "Shop A/B" gives
                    // "importphoto-Shop_A_B".
                    String dossierCopie = racine + Path.DirectorySeparatorChar
                                             + "importphoto"
                                             + "-" + ContexteMetier.Daemon.Licence.Name
                                                 .Replace("'", "_")
                                                 .Replace(" ", "_")
                                                 .Replace("/", "_")
                                                 .Replace("*", "_")
                                                 .Replace("?", "_");
                    DirectoryInfo direct = null;
                    // Any folder left from an earlier run is deleted and recreated empty, so old
                    // files are never scanned again.
                    if (Directory.Exists(dossierCopie))
                    {
                        direct = new DirectoryInfo(dossierCopie);

                        _Message("Suppression des fichiers temporaires dans le dossier {0}".StringFormat(dossierCopie));
                        IOPlus.DeleteDossier(dossierCopie);
                    }
                    direct = Directory.CreateDirectory(dossierCopie);
                    _Message("Création du dossier {0}".StringFormat(dossierCopie));
                    // A non-empty host selects FTP; otherwise `URL.Path` is read as a local
                    // folder.
                    if (_Configuration.URL.Host != "")
                    {
                        //  téléchargement des fichiers si c'est un FTP
                        FtpClient ftps = new FtpClient(ContexteMetier.Daemon.Config.Proxy);
                        ftps.URL = _Configuration.URL;
                        ftps.Login(ContexteMetier.ProgressTraitment);

                        try
                        {
                            // NameFiles holds semicolon-separated masks; each is escaped and its
                            // escaped `?` and `*` become `(.)` and `(.*)`, e.g. "*.zip" gives
                            // `^(.*)\.zip$`. In this FTP branch the match is case-sensitive.
                            string[] lesformats = _Configuration.NameFiles.Split(';');
                            var lstd = ftps.GetFileListAll(ContexteMetier.ProgressTraitment);
                            foreach (var format in lesformats)
                            {
                                var reg = new Regex(("^" + Regex.Escape(format) + "$")
                                    .Replace(@"\?", "(.)")
                                    .Replace(@"\*", "(.*)"));

                                foreach (var finfo in lstd)
                                {
                                    // A name already in `ListeDone` was taken by an earlier mask
                                    // and is skipped.
                                    if (reg.IsMatch(@"" + finfo.Name) && !ListeDone.ContainsKey(finfo.Name))
                                    {
                                        // si on rajoute pas +3 cela retélécharge des fois des fichiers déjà existant !!
                                        if (finfo.Date >= LastExecutionChange || !_Configuration.NonReTelechargement)
                                        {
                                            // The name is recorded before the download so a second
                                            // mask cannot fetch it again.
                                            ListeDone.Add(finfo.Name, "");
                                            _ListeTele.Add(finfo.Name);

                                            try
                                            {
                                                ftps.Download(ContexteMetier.ProgressTraitment, @"" + finfo.Name, dossierCopie.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + finfo.Name);
                                            }
                                            catch (Exception Exception)
                                            {
                                                // A failed download is removed from `ListeDone`, so
                                                // that file is not deleted from the server later;
                                                // the lists so far and the exception are logged and
                                                // the loop goes on.
                                                ListeDone.Remove(finfo.Name);
                                                this.InfoWrite();
                                                this._WriteException(Exception);
                                            }
                                        }
                                        else
                                        {
                                            // Files older than the cutoff are only listed; they
                                            // are not added to `ListeDone`, so DeleteServeur
                                            // leaves them on the server.
                                            _ListeNonTele.Add(finfo.Name);
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // The FTP session is closed even when listing or downloading throws.
                            ftps.Close();
                        }
                    }
                    else
                    {
                        // Slashes become the platform separator and the trailing separator is
                        // dropped; this rewrites the configuration's own path.
                        _Configuration.URL.Path = _Configuration.URL.Path.Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

                        string[] lesformats = _Configuration.NameFiles.Split(';');

                        // Only files directly in the folder are listed; subfolders are not
                        // searched.
                        var lstd = new DirectoryInfo(_Configuration.URL.Path).GetFiles();

                        foreach (var format in lesformats)
                        {
                            // Unlike the FTP branch, both the mask and the file name are
                            // lowercased here, so matching ignores case.
                            var reg = new Regex(("^" + Regex.Escape(format.ToLower()) + "$")
                                .Replace(@"\?", "(.)")
                                .Replace(@"\*", "(.*)"));

                            foreach (var finfo in lstd)
                            {
                                // The duplicate check and the copy use the original name, while
                                // `_ListeCopy` stores it lowercased; the copy overwrites any file
                                // of the same name.
                                if (reg.IsMatch(finfo.Name.ToLower()) && !ListeDone.ContainsKey(finfo.Name))
                                {
                                    ListeDone.Add(finfo.Name, "");
                                    _ListeCopy.Add(finfo.Name.ToLower());
                                    finfo.CopyTo(dossierCopie.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + finfo.Name, true);

                                }
                            }
                        }
                    }
                    // Runs on the temporary folder after every download or copy, with `ListeDone`
                    // and `_ListeExtraction` passed along.
                    Extracteur.DecompressionLocal(dossierCopie, ListeDone, _ListeExtraction);

                    // FormeNom has its slashes turned into backslashes and is anchored at both
                    // ends, so the whole file name must match.
                    string lamodif = "^" + _Configuration.FormeNom.Replace('/', '\\') + "$";

                    // If FormeNom contains "polaris" in any case, `?` and `*` are left as regex
                    // operators and the text is used as a raw regular expression.
                    if ( ! Regex.IsMatch(lamodif, "polaris",RegexOptions.IgnoreCase))
                    {
                        // Plain masks get their wildcards converted, e.g. "<modele>*.jpg" becomes
                        // "^<modele>(.*).jpg$" before the placeholders are replaced below.
                        lamodif = lamodif.Replace("?", "(.)");
                        lamodif = lamodif.Replace("*", "(.*)");
                    }

                    // Each placeholder becomes a named group; coderef also accepts hyphens, and
                    // these groups need at least one word or space character.
                    lamodif = Regex.Replace(lamodif, @"<coderef>", @"(?<coderefpolaris>[\w\s-]+)", RegexOptions.IgnoreCase);
                    lamodif = Regex.Replace(lamodif, @"<modele>", @"(?<modelepolaris>[\w\s]+)", RegexOptions.IgnoreCase);
                    lamodif = Regex.Replace(lamodif, @"<marque>", @"(?<marquepolaris>[\w\s]+)", RegexOptions.IgnoreCase);
                    // The accented spelling `<modèle>` fills the same group as `<modele>`.
                    lamodif = Regex.Replace(lamodif, @"<modèle>", @"(?<modelepolaris>[\w\s]+)", RegexOptions.IgnoreCase);
                    lamodif = Regex.Replace(lamodif, @"<libellemodele>", @"(?<libellemodelepolaris>[\w\s]+)", RegexOptions.IgnoreCase);
                    lamodif = Regex.Replace(lamodif, @"<codebarre>", @"(?<codebarrepolaris>[\w\s]+)", RegexOptions.IgnoreCase);
                    lamodif = Regex.Replace(lamodif, @"<nocritmod>", @"(?<nocritmodpolaris>[\w\s]+)", RegexOptions.IgnoreCase);
                    // The ordre group keeps the name "ordre", so the flag below looks for that
                    // name rather than a "polaris" suffix.
                    lamodif = Regex.Replace(lamodif, @"<ordre>", @"(?<ordre>[\w\s]+)", RegexOptions.IgnoreCase);
                    // These replacements lowercase any extension in the pattern, e.g. ".JPG"
                    // becomes ".jpg", because file names are lowercased before matching.
                    lamodif = Regex.Replace(lamodif, @".jpg", @".jpg", RegexOptions.IgnoreCase);
                    lamodif = Regex.Replace(lamodif, @".gif", @".gif", RegexOptions.IgnoreCase);
                    lamodif = Regex.Replace(lamodif, @".bmp", @".bmp", RegexOptions.IgnoreCase);
                    lamodif = Regex.Replace(lamodif, @".png", @".png", RegexOptions.IgnoreCase);
                    // Level groups use `*`, so a level may be empty in the file name and is then
                    // captured as an empty string.
                    lamodif = Regex.Replace(lamodif, @"<niveau1>", @"(?<niveau1polaris>[\w\s]*)", RegexOptions.IgnoreCase);
                    lamodif = Regex.Replace(lamodif, @"<niveau2>", @"(?<niveau2polaris>[\w\s]*)", RegexOptions.IgnoreCase);
                    lamodif = Regex.Replace(lamodif, @"<niveau3>", @"(?<niveau3polaris>[\w\s]*)", RegexOptions.IgnoreCase);
                    lamodif = Regex.Replace(lamodif, @"<niveau4>", @"(?<niveau4polaris>[\w\s]*)", RegexOptions.IgnoreCase);

                    // Each flag records whether the final pattern holds that group; the flags
                    // decide which filters the critmod query gets and whether photos are ordered
                    // by their ordre value.
                    bool recuperecoderef = Regex.IsMatch(lamodif, @"<coderefpolaris>", RegexOptions.IgnoreCase);
                    bool recupereordre = Regex.IsMatch(lamodif, @"<ordre>", RegexOptions.IgnoreCase);
                    bool recuperemodele = Regex.IsMatch(lamodif, @"<modelepolaris>", RegexOptions.IgnoreCase);
                    bool recuperemarque = Regex.IsMatch(lamodif, @"<marquepolaris>", RegexOptions.IgnoreCase);
                    bool recupereniveau1 = Regex.IsMatch(lamodif, @"<niveau1polaris>", RegexOptions.IgnoreCase);
                    bool recupereniveau2 = Regex.IsMatch(lamodif, @"<niveau2polaris>", RegexOptions.IgnoreCase);
                    bool recupereniveau3 = Regex.IsMatch(lamodif, @"<niveau3polaris>", RegexOptions.IgnoreCase);
                    bool recupereniveau4 = Regex.IsMatch(lamodif, @"<niveau4polaris>", RegexOptions.IgnoreCase);
                    bool recuperelibellemodele = Regex.IsMatch(lamodif, @"<libellemodelepolaris>", RegexOptions.IgnoreCase);
                    bool recuperecodebarre = Regex.IsMatch(lamodif, @"<codebarrepolaris>", RegexOptions.IgnoreCase);
                    bool recuperenocritmod = Regex.IsMatch(lamodif, @"<nocritmodpolaris>", RegexOptions.IgnoreCase);

                    // Built without IgnoreCase: names are lowercased before matching, so any
                    // literal text in FormeNom other than the extensions must be lowercase to
                    // match.
                    Regex fmt = new Regex(lamodif);

                    var photo = new Dictionary<string, _DonnnePhoto>();

                    // Only the top level of the temporary folder is scanned; subfolder entries are
                    // skipped.
                    foreach (var dinfo in direct.GetFileSystemInfos())
                    {
                        if ((dinfo.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
                        {
                            if (fmt.IsMatch(dinfo.Name.ToLower()))
                            {
                                // The pattern is anchored, so each matching name gives exactly one
                                // match.
                                foreach (Match match in fmt.Matches(dinfo.Name.ToLower()))
                                {
                                    GroupCollection groupes = match.Groups;
                                    // Groups missing from the pattern return an empty string, so
                                    // every field has a value whatever placeholders were used.
                                    string coderef = groupes["coderefpolaris"].Value.Trim();
                                    string codeModele = groupes["modelepolaris"].Value.Trim();
                                    string marque = groupes["marquepolaris"].Value.Trim();

                                    string niveau1 = groupes["niveau1polaris"].Value.Trim();
                                    string niveau2 = groupes["niveau2polaris"].Value.Trim();
                                    string niveau3 = groupes["niveau3polaris"].Value.Trim();
                                    string niveau4 = groupes["niveau4polaris"].Value.Trim();
                                    string lelibellemodele = groupes["libellemodelepolaris"].Value.Trim();
                                    string codebarre = groupes["codebarrepolaris"].Value.Trim();

                                    string ordre = groupes["ordre"].Value.Trim();

                                    // An empty or absent nocritmod stays 0; a non-numeric value
                                    // makes `Convert.ToInt64` throw, which ends the whole import
                                    // in the outer catch.
                                    long nocritmod = 0;
                                    if (groupes["nocritmodpolaris"].Value.Trim() != "")
                                        nocritmod = Convert.ToInt64(groupes["nocritmodpolaris"].Value.Trim());

                                    // The group key joins every captured value except ordre, so
                                    // files that differ only by ordre share a group; e.g.
                                    // "abc_1.jpg" and "abc_2.jpg" with "<modele>_<ordre>.jpg" both
                                    // give "abc-------0--".
                                    string cherche = string.Format("{0}-{1}-{2}-{3}-{4}-{5}-{6}-{7}-{8}-{9}"
                                        , codeModele
                                        , niveau1
                                        , niveau2
                                        , niveau3
                                        , niveau4
                                        , lelibellemodele
                                        , codebarre
                                        , nocritmod
                                        , marque
                                        , coderef);

                                    if (!photo.ContainsKey(cherche))
                                    {
                                        var donneePhoto = new _DonnnePhoto();
                                        donneePhoto.Code_Modele = codeModele;
                                        donneePhoto.Niveau1 = niveau1;
                                        donneePhoto.Niveau2 = niveau2;
                                        donneePhoto.Niveau3 = niveau3;
                                        donneePhoto.Niveau4 = niveau4;
                                        donneePhoto.LibelleModele = lelibellemodele;
                                        donneePhoto.codebarre = codebarre;
                                        donneePhoto.no_critmod = nocritmod;
                                        donneePhoto.marque = marque;
                                        donneePhoto.coderef = coderef;

                                        photo.Add(cherche, donneePhoto);
                                    }
                                    filePhoto file = new filePhoto();
                                    file.FileName = dinfo.FullName;
                                    file.ordre = ordre;

                                    photo[cherche].Files.Add(file);
                                }
                            }
                            else
                            {
                                // Names that do not fit the pattern are reported later as a
                                // warning, which marks the run as an error.
                                _ListeFormat.Add(dinfo.Name);
                            }
                        }
                    }

                    // Each group is looked up on its own; one group may match several critmods,
                    // and the same files are then imported for each of them.
                    foreach (var donne in photo.Values)
                    {
                        List<_Critmod> listemod = new List<_Critmod>();

                        StringBuilder req = new StringBuilder();
                        // `distinct` removes the duplicate rows the optional joins to barcodes can
                        // produce.
                        req.Append("SELECT distinct c.no_critmod, c.no_sequencephoto ");
                        req.Append("FROM critmod AS c ");
                        req.Append("LEFT JOIN modele AS m ON(c.no_modele = m.no_modele) ");
                        req.Append("LEFT JOIN marque AS ma ON(ma.no_marque = m.no_marque) ");
                        req.Append("LEFT JOIN niveau1 AS n1 ON(n1.no_niveau1 = c.no_niveau1) ");
                        req.Append("LEFT JOIN niveau2 AS n2 ON(n2.no_niveau2 = c.no_niveau2) ");
                        req.Append("LEFT JOIN niveau3 AS n3 ON(n3.no_niveau3 = c.no_niveau3) ");
                        req.Append("LEFT JOIN niveau4 AS n4 ON(n4.no_niveau4 = c.no_niveau4) ");
                        // The barcode tables are joined only when a barcode is captured, because
                        // the barcode filter is the only part that uses them.
                        if (recuperecodebarre)
                        {
                            req.Append("LEFT JOIN critcode AS cc ON(cc.no_critmod = c.no_critmod) ");
                            req.Append("LEFT JOIN code AS co ON(co.no_code = cc.no_code) ");
                        }
                        // Critmods or models in quarantine are left out; a critmod with no model
                        // row also fails this condition and is never found.
                        req.AppendFormat("WHERE m.quarantaine = 0 AND  c.quarantaine = 0 "
                                        );

                        // Each filter is added only when its placeholder is in the pattern; single
                        // quotes are doubled to keep the value inside the SQL literal.
                        if (recuperemodele)
                        {
                            req.AppendFormat("AND m.code_modele = '{0}'", donne.Code_Modele.Replace("'", "''"));
                        }
                        if (recuperemarque)
                        {
                            req.AppendFormat("AND ma.nom = '{0}'", donne.marque.Replace("'", "''"));
                        }

                        if (recuperelibellemodele)
                        {
                            req.AppendFormat("AND m.libelle = '{0}'", donne.LibelleModele.Replace("'", "''"));
                        }

                        if (recupereniveau1)
                        {
                            req.AppendFormat("AND n1.libelle = '{0}' ", donne.Niveau1.Replace("'", "''"));
                        }
                        if (recupereniveau2)
                        {
                            req.AppendFormat("AND n2.libelle = '{0}' ", donne.Niveau2.Replace("'", "''"));
                        }
                        if (recupereniveau3)
                        {
                            req.AppendFormat("AND n3.libelle = '{0}' ", donne.Niveau3.Replace("'", "''"));
                        }
                        if (recupereniveau4)
                        {
                            req.AppendFormat("AND n4.libelle = '{0}' ", donne.Niveau4.Replace("'", "''"));
                        }
                        if (recuperecodebarre)
                        {
                            // FormeCode is a LIKE template: it is lowercased, the captured barcode
                            // replaces `<codebarre>`, then `*` becomes `%` and `?` becomes `_`;
                            // e.g. "*<codebarre>" with "123" gives "%123". Only codes with type
                            // below 3 count.
                            req.AppendFormat("AND co.code like '{0}' AND (co.type < 3) "
                                , _Configuration.FormeCode.ToLower().Replace("<codebarre>", donne.codebarre).Replace("*", "%").Replace("?", "_").Replace("'", "''"));
                        }
                        if (recuperecoderef)
                        {
                            // Compares the value the database function `coderef` returns for the
                            // model's and the critmod's coderef.
                            req.AppendFormat("AND coderef(m.coderef, c.coderef) = '{0}' ", donne.coderef.Replace("'", "''"));
                        }
                        if (recuperenocritmod)
                        {
                            req.AppendFormat("AND c.no_critmod = '{0}' ", donne.no_critmod);
                        }

                        SQLDirectReader Sdr = new SQLDirectReader(_SqlConnection, req.ToString());
                        // Runs on the query results, keeping one `_Critmod` per row; a NULL
                        // sequence number is left null, so the photos start a new sequence.
                        Sdr.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                        {
                            while (SqlDataResult.DataReader.Read())
                            {
                                Reader.CancelCheck();
                                _Critmod Donnee = new _Critmod();
                                Donnee.No_Critmod = SqlDataResult.DataReader.GetInt64(0);
                                if (!SqlDataResult.DataReader.IsDBNull(1))
                                    Donnee.No_SequencePhoto = SqlDataResult.DataReader.GetInt64(1);

                                listemod.Add(Donnee);
                            }
                        };
                        Sdr.Execute(ContexteMetier.ProgressTraitment);

                        // Each critmod found gets the group's files through `_CalculPhoto`, which
                        // sorts them and recomputes their bytes on every call.
                        if (listemod.Count > 0)
                        {

                            foreach (_Critmod elemod in listemod)
                            {
                                _CalculPhoto(ContexteMetier, donne.Files, elemod.No_Critmod, elemod.No_SequencePhoto, _Configuration.TypeMedia, recupereordre);
                            }
                        }
                        else
                        {
                            // With no matching critmod every file of the group is listed for the
                            // "no model found" warning.
                            for (int j = 0; j < donne.Files.Count; j++)
                            {
                                _ListeErreur.Add(new FileInfo(donne.Files[j].FileName).Name);
                            }
                        }
                    }

                    // Source deletion runs only when nothing escaped to the outer catch; failures
                    // inside `_CalculPhoto` are caught there and do not stop it.
                    if (_Configuration.DeleteServeur)
                    {
                        if (_Configuration.URL.Host != "")
                        {
                            FtpClient ftps = new FtpClient(ContexteMetier.Daemon.Config.Proxy);
                            ftps.URL = _Configuration.URL;
                            ftps.Login(ContexteMetier.ProgressTraitment);
                            try
                            {
                                // Deletes by the names in `ListeDone`, i.e. every file fetched
                                // this run whether or not it matched a critmod.
                                foreach (string fileNames in ListeDone.Keys)
                                {
                                    ftps.DeleteRemoteFile(ContexteMetier.ProgressTraitment, fileNames);
                                }
                            }
                            finally
                            {
                                ftps.Close();
                            }
                        }
                        else
                        {
                            _Configuration.URL.Path = _Configuration.URL.Path.Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);

                            foreach (string fileNames in ListeDone.Keys)
                            {
                                // Local deletion uses the normalised path with the same separator
                                // handling as the copy step.
                                File.Delete(_Configuration.URL.Path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + fileNames);
                            }
                        }
                    }

                    // The lists are written both on success and in the catch, so a partial run
                    // still reports what it did.
                    this.InfoWrite();
                }
                catch (Exception e)
                {
                    this.InfoWrite();
                    this._WriteException(e);
                }
                // Warnings count too, so an unmatched or badly named file makes the run report an
                // error.
                if (this._Ulog.HasErrors || this._Ulog.HasWarning)
                {
                    OutArgs.IsError = true;
                }

                this._Ulog.Info("Fin du traitement".StringFormat());

                // A link to the log is appended to the message returned to the scheduler.
                OutArgs.Message += SUlogInfo.GetLien(ContexteMetier.Logs);
            }
        }

        /// <summary>
        /// Writes every non-empty list as one log line; badly named files and files with no model
        /// are warnings, the rest are info.
        /// </summary>
        private void InfoWrite()
        {
            this.AddListe(_ListeTele, "Téléchargement de: ", Typeligne.Info);
            this.AddListe(_ListeNonTele, "Déjà Téléchargement précédemment de: ", Typeligne.Info);
            this.AddListe(_ListeCopy, "Copie de : ", Typeligne.Info);
            this.AddListe(_ListeExtraction, "Extraction de : ", Typeligne.Info);
            this.AddListe(_ListeFormat, "Le format n'est pas correct : ", Typeligne.Warning);
            this.AddListe(_ListeErreur, "Aucun modèle trouvé pour les photos : ", Typeligne.Warning);
            this.AddListe(_ListeImport, "Importation de : ", Typeligne.Info);
        }
        /// <summary>
        /// These lists are filled during `Run` and `_CalculPhoto` and read only by `InfoWrite`.
        /// </summary>
        List<string> _ListeCopy = new List<string>();
        List<string> _ListeErreur = new List<string>();
        List<string> _ListeImport = new List<string>();
        List<string> _ListeTele = new List<string>();
        List<string> _ListeNonTele = new List<string>();
        List<string> _ListeExtraction = new List<string>();
        List<string> _ListeFormat = new List<string>();

        /// <summary>
        /// Imports one file group into one critmod's photo sequence; a null critmod number returns
        /// without doing anything.
        /// </summary>
        private void _CalculPhoto(ContexteReplicateur ContexteMetier, List<filePhoto> name_files, long? No_CritMod, long? No_SequencePhoto, TypeMedia TypeMedia, bool bordre)
        {
            if (No_CritMod == null)
                return;
            string fichierencours = "";
            try
            {
                // Each image is resized to the user's maximum diaporama photo size and re-encoded
                // in its file's format, so the MD5 and size compared below belong to the stored
                // form, not the source file.
                foreach (var filephoto in name_files)
                {
                    fichierencours = filephoto.FileName;
                    _ListeImport.Add(new FileInfo(filephoto.FileName).Name);
                    using (var photoImageOrigine = Image.FromFile(filephoto.FileName))
                    using (Image photoImageRetailler = LoadPack.RetailImg(photoImageOrigine, ContexteMetier.UserParams.LocalComportement.DiaporamaInsertPhotoMaxSize))
                    {
                        filephoto.PhotoBytes = LoadPack.HiResSaveImg(photoImageRetailler, MetierSequencePhoto.GetImageFormat(filephoto.FileName));
                        filephoto.Md5 = Md5Hash.HexaHash(filephoto.PhotoBytes);
                    }
                }

                // With ordre captured, files sort by ordre as integers when both parse, otherwise
                // by full path; e.g. ordre "2" comes before "10".
                if (bordre)
                {
                    name_files.Sort(delegate(filePhoto a, filePhoto b)
                     {
                         int a1;
                         int a2;
                         if (int.TryParse(a.ordre, out a1)
                             && int.TryParse(b.ordre, out a2))
                         {
                             return a1.CompareTo(a2);
                         }

                         return a.FileName.CompareTo(b.FileName);
                     });
                }
                else
                {
                    name_files.Sort(new comp());
                }

                bool testmodification = false;
                int cpt = 0;

                // Reads the stored photos of the critmod's sequence in index order; photos in
                // quarantine and sequences in quarantine are excluded.
                string selformat = string.Format(
                  @"SELECT p.md5, p.size, lsp.index
FROM sequencephoto AS sp
LEFT JOIN listesequencephoto AS lsp ON(lsp.no_sequencephoto = sp.no_sequencephoto)
LEFT JOIN photo AS p ON(lsp.no_photo = p.no_photo)
WHERE sp.no_sequencephoto IN(SELECT no_sequencephoto FROM critmod WHERE no_critmod = '{0}') AND sp.quarantaine = 0 AND p.quarantaine = 0
ORDER BY lsp.index", No_CritMod);
                // Called once per row; after the first difference the remaining rows are ignored.
                ContexteMetier.SQLReader(selformat, data =>
                {
                    if (testmodification)
                        return;

                    string md5bd = data.DataReader.GetString(0);
                    int sizebd = data.DataReader.GetInt32(1);
                    int index = data.DataReader.GetInt32(2);
                    // In ordre mode the row's index is matched to the file whose ordre text equals
                    // it exactly, so index 2 matches "2" but not "02"; a missing file, other MD5
                    // or other size marks a change.
                    if (bordre)
                    {
                        var matchs = name_files.Find(delegate(filePhoto f) { return f.ordre == index.ToString(); });
                        if (matchs == null
                            || matchs.Md5 != md5bd
                            || matchs.PhotoBytes.Length != sizebd)
                        {
                            testmodification = true;
                            return;
                        }
                        cpt++;
                    }
                    else
                    {
                        // Without ordre the n-th row is compared with the n-th sorted file; more
                        // rows than files also marks a change.
                        if (cpt >= name_files.Count
                            || name_files[cpt].Md5 != md5bd
                            || name_files[cpt].PhotoBytes.Length != sizebd)
                        {
                            testmodification = true;
                            return;
                        }

                        cpt++;
                    }
                });

                // No matching stored photo (cpt 0) always imports, even when Modifier is off;
                // otherwise a change or a count difference imports only with Modifier on. E.g. 2
                // stored photos matching and 3 files gives cpt 2, imported only with Modifier.
                if (cpt == 0 || ((testmodification || cpt != name_files.Count) && _Configuration.Modifier))
                {

                    MetierSequencePhoto metierPhoto = null;
                    var metierOut = new MetierSequencePhoto(ContexteMetier.UserParams);
                    // In ordre mode an existing sequence is loaded and the photos are added at
                    // their rank, without removing anything.
                    if (bordre && No_SequencePhoto.HasValue)
                    {
                        metierPhoto = MetierSequencePhoto.LoadFromSequencePhoto(ContexteMetier, No_SequencePhoto.Value);
                    }
                    else
                    {
                        // With a media type set, the existing sequence is loaded and its photos of
                        // that same type are removed before the new ones are added.
                        if (TypeMedia != RepCommon.TypeMedia.Aucun && No_SequencePhoto.HasValue)
                        {
                            metierPhoto = MetierSequencePhoto.LoadFromSequencePhoto(ContexteMetier, No_SequencePhoto.Value);
                            // Supprimer les anciens fichiers
                            foreach (var photo in metierPhoto.GetPhotos())
                            {
                                if (photo.typeMedia == TypeMedia)
                                    metierPhoto.DeletePhoto(photo.No_Photo);
                            }
                        }
                        else
                        {
                            // Otherwise a new sequence is built, passing the previous sequence
                            // number, which may be null.
                            metierPhoto = new MetierSequencePhoto(ContexteMetier.UserParams);
                            metierPhoto.SetOldNoSequencePhoto(No_SequencePhoto);
                        }
                    }

                    // Index recalculation is forced only when no ordre was captured.
                    metierPhoto.ForceCalculIndex = !bordre;

                    foreach (var filephoto in name_files)
                    {
                        // The rank is the ordre parsed as a short in ordre mode, e.g. "3" gives 3;
                        // a non-numeric ordre or positional mode passes null.
                        metierPhoto.AddPhoto(filephoto.FileName, TypeMedia, bordre && short.TryParse(filephoto.ordre, out short rang) ? rang : default(int?));
                    }

                    try
                    {
                        // The sequence is linked to the critmod before saving, so the save
                        // attaches it to that row.
                        metierPhoto.SetLien("critmod", "no_critmod", No_CritMod.Value);
                        metierPhoto.Sauvegarde(ContexteMetier, true);
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                // On any failure the current file and every file of the group are logged with the
                // exception, and the error does not propagate, so other groups and critmods still
                // run.
                this._Ulog.Info("Tentative importation : " + fichierencours);
                foreach (var filephoto in name_files)
                {
                    this._Ulog.Info(new FileInfo(filephoto.FileName).Name);
                }
                this._WriteException(e);
            }
            finally
            {
                // The image bytes are dropped after each call whatever the outcome; the next call
                // for the same group re-reads the files.
                foreach (var filephoto in name_files)
                {
                    filephoto.PhotoBytes = null;
                }

            }
        }

        /// <summary>
        /// Builds one line from a list: the message, then the items comma-separated, with
        /// "&lt;br/&gt;" before items 0, 10, 20 and so on; e.g. 12 items give "Msg&lt;br/&gt;a, …,
        /// j, &lt;br/&gt;k, l". An empty list logs nothing.
        /// </summary>
        private void AddListe(List<string> Liste, string Message, Typeligne Typeligne)
        {
            if (Liste.Count > 0)
            {
                StringBuilder builder = new StringBuilder();
                builder.Append(Message);
                int i = 0;
                foreach (var libelle in Liste)
                {
                    if (i != 0)
                        builder.Append(", ");
                    if (i % 10 == 0)
                        builder.Append("<br/>");
                    i++;
                    builder.Append(libelle);
                }

                // The line type picks the log level; a value not listed here logs nothing.
                switch (Typeligne)
                {
                    case Typeligne.Info:
                        _Ulog.Info(builder.ToString());
                        break;
                    case Typeligne.Warning:
                        _Ulog.Warning(builder.ToString());
                        break;
                    case Typeligne.Error:
                        _Ulog.Error(builder.ToString());
                        break;
                    case Typeligne.Critical:
                        _Ulog.Critical(builder.ToString());
                        break;
                }
            }
        }

        private void _Message(string Msg)
        {
            this._Ulog.Info(Msg);
        }

        /// <summary>
        /// Wraps one or several instructions in a high-priority operation and runs it with the
        /// environment and connection stored by `Run`.
        /// </summary>
        private NoReturns _SendToReplicateur(ProgressTraitment Source, Instructions Instructions)
        {
            Operation Operation = new Operation();
            Operation.Instructions.Add(Instructions);
            Operation.Priority = RepPriorities.High;
            return Operation.TraitementOperation(Source, _RepEnvironment, _SqlConnection);
        }

        /// <summary>
        /// Single-instruction form of the overload above, with the same priority and processing.
        /// </summary>
        private NoReturns _SendToReplicateur(ProgressTraitment Source, Instruction Instruction)
        {
            Operation Operation = new Operation();
            Operation.Instructions.Add(Instruction);
            Operation.Priority = RepPriorities.High;
            return Operation.TraitementOperation(Source, _RepEnvironment, _SqlConnection);
        }

        /// <summary>
        /// Logs the exception and then each inner exception as a separate error, turning line
        /// breaks into "&lt;br/&gt;" and setting source and stack trace in italics.
        /// </summary>
        private void _WriteException(Exception e)
        {
            while (e != null)
            {
                this._Ulog.Error(e.Message.Replace("\n", "<br/>") + "<br/><br/><i>" + e.Source.Replace("\n", "<br/>") + e.StackTrace.Replace("\n", "<br/>") + "</i>");
                e = e.InnerException;
            }
        }

        /// <summary>
        /// One row of the critmod query: the critmod number and its photo sequence number, null
        /// when the critmod has no sequence.
        /// </summary>
        private class _Critmod
        {
            public long? No_Critmod;
            public long? No_SequencePhoto;
        }
    }
}
