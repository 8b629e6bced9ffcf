// Stand-in for the host ERP's image and text utilities used by the photo import: LoadPack.RetailImg and HiResSaveImg
// (System.Drawing), Md5Hash, the StringFormat extension and the log line types. The called members only.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;

namespace LoadResources
{
    public static partial class LoadPack
    {
        /// <summary>L'image réduite pour que son plus grand côté ne dépasse pas TailleMax (une copie si elle est déjà plus petite).</summary>
        public static Image RetailImg(Image Origine, int TailleMax)
        {
            double echelle = Math.Min(1.0, (double)TailleMax / Math.Max(Origine.Width, Origine.Height));
            var image = new Bitmap(Math.Max(1, (int)(Origine.Width * echelle)), Math.Max(1, (int)(Origine.Height * echelle)));
            using (Graphics graphique = Graphics.FromImage(image))
            {
                graphique.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphique.DrawImage(Origine, 0, 0, image.Width, image.Height);
            }
            return image;
        }

        /// <summary>Les octets de l'image enregistrée au format donné, en qualité maximale pour le JPEG.</summary>
        public static byte[] HiResSaveImg(Image Image, ImageFormat Format)
        {
            using (var flux = new MemoryStream())
            {
                ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
                if (Format.Guid == ImageFormat.Jpeg.Guid && jpeg != null)
                {
                    var parametres = new EncoderParameters(1);
                    parametres.Param[0] = new EncoderParameter(Encoder.Quality, 100L);
                    Image.Save(flux, jpeg, parametres);
                }
                else
                    Image.Save(flux, Format);
                return flux.ToArray();
            }
        }
    }

    public static class ChaineExtensions
    {
        public static string StringFormat(this string Format, params object[] Args) => LoadPack.StringFormat(Format, Args);
    }
}

namespace RepGestionBase.Utilitaire
{
    public static class Md5Hash
    {
        public static string HexaHash(byte[] Octets)
        {
            using (var md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Octets)).Replace("-", "").ToLowerInvariant();
        }
    }
}

namespace logger
{
    public enum Typeligne { Info, Warning, Error, Critical }
}
