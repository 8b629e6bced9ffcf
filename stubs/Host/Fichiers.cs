// Stand-in for the host ERP's file utilities: FtpClient (handing on to .NET's FtpWebRequest), ZipSecurizedArchive
// (handing on to System.IO.Compression), IOPlus and the log link SUlogInfo: the called members only.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using logger;
using TemplateObjet;

namespace NetworkLayer.Utilitaires
{
    /// <summary>L'adresse d'un dossier : un serveur FTP quand Host est renseigné, sinon le dossier local Path.</summary>
    public class UrlServeur
    {
        [XmlAttribute] public string Host = "";
        [XmlAttribute] public int Port = 21;
        [XmlAttribute] public string Path = "";
        [XmlAttribute] public string Utilisateur = "anonymous";
        [XmlAttribute] public string MotDePasse = "";
    }

    public class FtpClient
    {
        private readonly IWebProxy _Proxy;
        private readonly string _Groupe = Guid.NewGuid().ToString("N");

        public FtpClient(IWebProxy Proxy) { _Proxy = Proxy; }

        public UrlServeur URL { get; set; }

        public class InfoFileFTP
        {
            public string Name;
            public DateTime Date;
        }

        private Uri Adresse(string Fichier) => new Uri($"ftp://{URL.Host}:{URL.Port}/" + string.Join("/", new[] { URL.Path.Trim('/'), Fichier }.Where(p => p != "")));

        private FtpWebRequest Creer(ProgressTraitment Source, string Fichier, string Methode)
        {
            Source?.CancelCheck();
            var requete = (FtpWebRequest)WebRequest.Create(Adresse(Fichier));
            requete.Method = Methode;
            requete.Credentials = new NetworkCredential(URL.Utilisateur, URL.MotDePasse);
            requete.Proxy = _Proxy;
            requete.ConnectionGroupName = _Groupe;
            return requete;
        }

        private FtpWebResponse Requete(ProgressTraitment Source, string Fichier, string Methode) => (FtpWebResponse)Creer(Source, Fichier, Methode).GetResponse();

        public void Login(ProgressTraitment Source) => Requete(Source, "", WebRequestMethods.Ftp.PrintWorkingDirectory).Close();

        /// <summary>Les fichiers du dossier (LIST, sans les sous-dossiers), avec leur date de modification (MDTM).</summary>
        public InfoFileFTP[] GetFileListAll(ProgressTraitment Source)
        {
            var noms = new List<string>();
            // The stub keeps only listing lines whose first character is '-' and takes the name as
            // everything after the eighth whitespace-separated field, so it understands only a
            // Unix-style LIST reply.
            using (var reponse = Requete(Source, "", WebRequestMethods.Ftp.ListDirectoryDetails))
            using (var lecteur = new StreamReader(reponse.GetResponseStream()))
                for (string ligne = lecteur.ReadLine(); ligne != null; ligne = lecteur.ReadLine())
                    if (ligne.StartsWith("-"))
                        noms.Add(Regex.Match(ligne, @"^(\S+\s+){8}(.*)$").Groups[2].Value);
            return noms.ConvertAll(nom =>
            {
                using (var reponse = Requete(Source, nom, WebRequestMethods.Ftp.GetDateTimestamp))
                    return new InfoFileFTP { Name = nom, Date = reponse.LastModified };
            }).ToArray();
        }

        public void Download(ProgressTraitment Source, string Fichier, string Destination)
        {
            using (var reponse = Requete(Source, Fichier, WebRequestMethods.Ftp.DownloadFile))
            using (var fichier = File.Create(Destination))
                reponse.GetResponseStream().CopyTo(fichier);
        }

        public void Upload(ProgressTraitment Source, string Fichier, string Destination)
        {
            FtpWebRequest requete = Creer(Source, Destination, WebRequestMethods.Ftp.UploadFile);
            using (var flux = requete.GetRequestStream())
            using (var fichier = File.OpenRead(Fichier))
                fichier.CopyTo(flux);
            requete.GetResponse().Close();
        }

        public void DeleteRemoteFile(ProgressTraitment Source, string Fichier) => Requete(Source, Fichier, WebRequestMethods.Ftp.DeleteFile).Close();

        /// <summary>Ferme les connexions gardées ouvertes pour ce client.</summary>
        public void Close() => ServicePointManager.FindServicePoint(Adresse("")).CloseConnectionGroup(_Groupe);
    }
}

namespace ralrifen_Systeme.Utilitaire
{
    /// <summary>Une archive zip écrite dans un flux (System.IO.Compression ne chiffre pas : le mot de passe n'est pas appliqué).</summary>
    public class ZipSecurizedArchive : IDisposable
    {
        private readonly ZipArchive _Archive;
        public ZipSecurizedArchive(Stream Flux) { _Archive = new ZipArchive(Flux, ZipArchiveMode.Create); }
        public string Password { get; set; }
        public void AddFile(string Chemin, string Nom) => _Archive.CreateEntryFromFile(Chemin, Nom);
        public void Close() => _Archive.Dispose();
        public void Dispose() => _Archive.Dispose();
    }

    public static class IOPlus
    {
        public static void DeleteDossier(string Dossier) => Directory.Delete(Dossier, true);
        public static void DeleteDossier(DirectoryInfo Dossier) => Dossier.Delete(true);
    }
}
