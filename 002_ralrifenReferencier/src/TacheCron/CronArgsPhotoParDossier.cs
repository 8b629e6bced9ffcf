using NetworkLayer.Utilitaires;
using RepCommon;

namespace mellaNia.TacheCron
{
    /// <summary>Les arguments de la tâche "Importation de photos" : où prendre les images et comment leur nom désigne le modèle.</summary>
    public class CronArgsPhotoParDossier
    {
        public UrlServeur URL = new UrlServeur();
        /// <summary>Les motifs des fichiers à prendre, séparés par des ;.</summary>
        public string NameFiles = "*.jpg";
        public bool NonReTelechargement;
        /// <summary>Le nom d'un fichier : ses balises (&lt;modele&gt;, &lt;codebarre&gt;, &lt;ordre&gt;...) et les jokers * et ?.</summary>
        public string FormeNom = "<modele>*";
        /// <summary>Le code cherché pour la balise &lt;codebarre&gt; (LIKE).</summary>
        public string FormeCode = "<codebarre>";
        public TypeMedia TypeMedia;
        /// <summary>Remplacer les photos d'un critère qui en a déjà de différentes.</summary>
        public bool Modifier;
        public bool DeleteServeur;
    }
}
