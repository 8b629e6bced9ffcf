using System.Collections.Generic;
using System.Xml.Serialization;
using mellaNia.Common;
using NetworkLayer.Utilitaires;

namespace mellaNia.TacheCron
{
    /// <summary>Les arguments de la tâche "Importations" : où prendre les fichiers, quel importateur pour quels noms, et leurs paramètres.</summary>
    public class CronArgsImportation
    {
        /// <summary>Le type d'importation des fichiers dont le nom répond au motif TypeFile (* et ?).</summary>
        public class ImportFile
        {
            [XmlAttribute] public TImp TImp;
            [XmlAttribute] public string TypeFile = "";
        }

        public string No_Param_Referencier = "";
        public UrlServeur URL = new UrlServeur();
        /// <summary>Les motifs des fichiers à prendre, séparés par des ;.</summary>
        public string NameFiles = "*";
        public bool NonReTelechargement;
        public bool Archive;
        public string CheminArchive = "";
        public bool DeleteServeur;
        public TImp TypeImportations;
        public List<ImportFile> TypeFileImport = new List<ImportFile>();

        public string No_Marque = "";
        public string No_Magasin = "";
        public string No_MagasinE = "";
        public string No_MagasinR = "";
        public string No_Saison = "";
        public string No_Site = "";
        public string No_Sous_Famille = "";
        public string No_Vendeur = "";
        public List<string> ListMagasin = new List<string>();
        public bool ForcerMonnaies;
        public string No_Monnaies = "";
        public decimal Coef_Pa = 1;
        public string TypeCde = "";
        public string TypeUniversalMvt = "";
        public bool Promo;
        public bool TypeMagasin = true;
        public bool TypeInternet;
        public bool SansModifStock;
    }
}
