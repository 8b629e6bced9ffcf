// Stand-in for the host ERP's photo sequences (ralrifen_Systeme.Utilitaire.MetierSequencePhoto, saved through RepMetier.CMetier):
// a sequence (sequencephoto) of photos (photo: file name, md5, size, media type) in order (listesequencephoto).
// The members that the model import calls only.
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet.ParamsControl;

namespace RepMetier
{
    public abstract class CMetier
    {
        public abstract void Sauvegarde(ContexteMetier Contexte, bool Transaction);
    }
}

namespace ralrifen_Systeme.Utilitaire
{
    public class MetierSequencePhoto : RepMetier.CMetier
    {
        private long? _No_SequencePhoto;
        private readonly List<(string Fichier, TypeMedia Type)> _Photos = new List<(string, TypeMedia)>();

        public MetierSequencePhoto(IParamsValues UserParams) { }

        public void SetOldNoSequencePhoto(long? No) => _No_SequencePhoto = No;
        public void AddPhoto(string Fichier, TypeMedia Type) => _Photos.Add((Fichier, Type));
        public long? GetSequencePhotoNoSequencePhoto() => _No_SequencePhoto;

        /// <summary>Une nouvelle séquence avec les photos ajoutées ; l'ancienne séquence reste à ses critères.</summary>
        public override void Sauvegarde(ContexteMetier Contexte, bool Transaction)
        {
            _No_SequencePhoto = (long)Contexte.SQLReader("INSERT INTO sequencephoto DEFAULT VALUES RETURNING no_sequencephoto");
            int index = 0;
            foreach (var photo in _Photos)
            {
                byte[] octets = File.ReadAllBytes(photo.Fichier);
                string md5 = string.Concat(System.Array.ConvertAll(MD5.Create().ComputeHash(octets), b => b.ToString("x2")));
                object noPhoto = Contexte.SQLReader(string.Format("INSERT INTO photo (nom, md5, size, typemedia) VALUES ({0}, {1}, {2}, {3}) RETURNING no_photo",
                    StringSQL.Litteral(Path.GetFileName(photo.Fichier)), StringSQL.Litteral(md5), octets.Length, (int)photo.Type));
                Contexte.Execute($"INSERT INTO listesequencephoto (no_sequencephoto, no_photo, index) VALUES ({_No_SequencePhoto}, {noPhoto}, {index++})");
            }
        }
    }
}
