// Stand-in for the host ERP's photo sequences (ralrifen_Systeme.Utilitaire.MetierSequencePhoto, saved through RepMetier.CMetier):
// a sequence (sequencephoto) of photos (photo: file name, the image reduced to the user's size and its md5 and size, media
// type) in order (listesequencephoto), linked to the row that shows it (critmod.no_sequencephoto). The called members only.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using LoadResources;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Utilitaire;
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
        public class Photo
        {
            public long No_Photo;
            public TypeMedia typeMedia;
            public int Index;
        }

        private readonly IParamsValues _UserParams;
        private long? _No_SequencePhoto;
        private bool _Charge;
        private readonly List<Photo> _Existantes = new List<Photo>();
        private readonly List<long> _Supprimees = new List<long>();
        private readonly List<(string Fichier, TypeMedia Type, int? Index)> _Photos = new List<(string, TypeMedia, int?)>();
        private (string Table, string Colonne, long No)? _Lien;

        public MetierSequencePhoto(IParamsValues UserParams) { _UserParams = UserParams; }

        /// <summary>Les nouvelles photos prennent les rangs qui suivent les photos gardées, plutôt que celui qui leur est donné
        /// (une photo ajoutée à un rang donné remplace celle qui l'occupait).</summary>
        public bool ForceCalculIndex { get; set; }

        public static ImageFormat GetImageFormat(string Fichier)
        {
            switch (Path.GetExtension(Fichier).ToLowerInvariant())
            {
                case ".png": return ImageFormat.Png;
                case ".gif": return ImageFormat.Gif;
                case ".bmp": return ImageFormat.Bmp;
                default: return ImageFormat.Jpeg;
            }
        }

        public static MetierSequencePhoto LoadFromSequencePhoto(ContexteMetier Contexte, long No_SequencePhoto)
        {
            var sequence = new MetierSequencePhoto(Contexte.UserParams) { _No_SequencePhoto = No_SequencePhoto, _Charge = true };
            Contexte.SQLReader($"SELECT p.no_photo, p.typemedia, l.index FROM listesequencephoto AS l JOIN photo AS p USING(no_photo) WHERE l.no_sequencephoto = {No_SequencePhoto} ORDER BY l.index",
                data => sequence._Existantes.Add(new Photo { No_Photo = data.DataReader.GetInt64(0), typeMedia = (TypeMedia)data.DataReader.GetInt32(1), Index = data.DataReader.GetInt32(2) }));
            return sequence;
        }

        public List<Photo> GetPhotos() => _Existantes;
        public void DeletePhoto(long No_Photo) => _Supprimees.Add(No_Photo);
        public void SetOldNoSequencePhoto(long? No) => _No_SequencePhoto = No;
        public void AddPhoto(string Fichier, TypeMedia Type, int? Index = null) => _Photos.Add((Fichier, Type, Index));
        public long? GetSequencePhotoNoSequencePhoto() => _No_SequencePhoto;
        /// <summary>La ligne de Table dont Colonne vaut No montre la séquence.</summary>
        public void SetLien(string Table, string Colonne, long No) => _Lien = (Table, Colonne, No);

        /// <summary>
        /// Une séquence chargée garde ses photos non supprimées et reçoit les nouvelles ; sinon une nouvelle séquence est créée
        /// (l'ancienne reste aux lignes qui la montrent).
        /// </summary>
        public override void Sauvegarde(ContexteMetier Contexte, bool Transaction)
        {
            if (!_Charge)
                _No_SequencePhoto = (long)Contexte.SQLReader("INSERT INTO sequencephoto DEFAULT VALUES RETURNING no_sequencephoto");
            foreach (long no in _Supprimees)
                Contexte.Execute($"DELETE FROM listesequencephoto WHERE no_sequencephoto = {_No_SequencePhoto} AND no_photo = {no}");
            int index = 0;
            foreach (Photo photo in _Existantes)
                if (!_Supprimees.Contains(photo.No_Photo))
                    index = System.Math.Max(index, photo.Index + 1);
            foreach (var photo in _Photos)
            {
                byte[] octets;
                using (Image origine = Image.FromFile(photo.Fichier))
                using (Image reduite = LoadPack.RetailImg(origine, _UserParams.LocalComportement.DiaporamaInsertPhotoMaxSize))
                    octets = LoadPack.HiResSaveImg(reduite, GetImageFormat(photo.Fichier));
                object noPhoto = Contexte.SQLReader(string.Format("INSERT INTO photo (nom, md5, size, typemedia, donnees) VALUES ({0}, {1}, {2}, {3}, decode({4}, 'base64')) RETURNING no_photo",
                    StringSQL.Litteral(Path.GetFileName(photo.Fichier)), StringSQL.Litteral(Md5Hash.HexaHash(octets)), octets.Length, (int)photo.Type, StringSQL.Litteral(System.Convert.ToBase64String(octets))));
                int rang = ForceCalculIndex || photo.Index == null ? index++ : photo.Index.Value;
                Contexte.Execute($"DELETE FROM listesequencephoto WHERE no_sequencephoto = {_No_SequencePhoto} AND index = {rang}");
                Contexte.Execute($"INSERT INTO listesequencephoto (no_sequencephoto, no_photo, index) VALUES ({_No_SequencePhoto}, {noPhoto}, {rang})");
            }
            if (_Lien.HasValue)
                Contexte.Execute($"UPDATE {_Lien.Value.Table} SET no_sequencephoto = {_No_SequencePhoto} WHERE {_Lien.Value.Colonne} = {_Lien.Value.No}");
        }
    }
}
