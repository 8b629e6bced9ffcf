/*
 * Reads an import file and hands each record to the importer. Lecture calls the subclass's
 * Traitement. For delimited text, that reads line by line in the encoding named by the import
 * parameters and skips header and blank lines. For each remaining line it extracts the fields into
 * InfoImportation, then calls the TraitmentEntete delegate with the raw line, so the delegate
 * reads the fields of the current line.
 */
using System.IO;
using System.Text;
using mellaNia.Common;
using TemplateObjet;

namespace mellaNia.Utilitaire
{
    /// <summary>Lit un fichier à importer et passe chacune de ses lignes, ses champs extraits, au traitement de l'importateur.</summary>
    public abstract class LecteurFile
    {
        public delegate void TraitmentEntete(ProgressTraitment Source, string Ligne);

        protected string _NameFile;
        protected InfoImportation _InfoImportation;
        protected TraitmentEntete _TraitmentEntete;
        protected IExtracteur _IExtracteur;
        protected TImp _TypeImport;

        /// <summary>Les erreurs de structure du fichier.</summary>
        public int CptError { get; private set; }

        protected LecteurFile(string NameFile, InfoImportation InfoImportation, TraitmentEntete TraitmentEntete, IExtracteur IExtracteur, TImp TypeImport)
        {
            _NameFile = NameFile;
            _InfoImportation = InfoImportation;
            _TraitmentEntete = TraitmentEntete;
            _IExtracteur = IExtracteur;
            _TypeImport = TypeImport;
        }

        protected Encoding _Encoding() => Encoding.GetEncoding(_InfoImportation.Param.Encodage);

        /// <summary>
        /// The Extracteur argument is ignored: the fields land in _InfoImportation, whose state the
        /// TraitmentEntete callback reads next.
        /// </summary>
        protected void _ExtactionChamps(string Chaine, Extracteur Extracteur) => _InfoImportation.Extraction(Chaine);

        protected void MessageErr(string Msg)
        {
            CptError++;
            _IExtracteur.Erreur(Msg);
        }

        protected abstract void Traitement(ProgressTraitment Source, Extracteur Extracteur);

        public void Lecture(ProgressTraitment Source, Extracteur Extracteur) => Traitement(Source, Extracteur);
    }

    /// <summary>Fichier texte délimité : une ligne par enregistrement, après les lignes d'entête.</summary>
    public class LecteurTexte : LecteurFile
    {
        public LecteurTexte(string NameFile, InfoImportation InfoImportation, TraitmentEntete TraitmentEntete, IExtracteur IExtracteur, TImp TypeImport)
            : base(NameFile, InfoImportation, TraitmentEntete, IExtracteur, TypeImport)
        {
        }

        protected override void Traitement(ProgressTraitment Source, Extracteur Extracteur)
        {
            int cpt = 0;
            // File.ReadLines streams the file, so large files are not loaded whole, and the file
            // stays open until the loop ends.
            foreach (string ligne in File.ReadLines(_NameFile, _Encoding()))
            {
                if (++cpt <= _InfoImportation.Param.LignesEntete || ligne.Trim() == "")
                    continue;
                // Checked once per record, after the skips; a null Source disables cancellation.
                Source?.CancelCheck();
                // Extraction must come before the callback, or the callback would see the previous
                // line's fields.
                _ExtactionChamps(ligne, Extracteur);
                _TraitmentEntete(Source, ligne);
            }
        }
    }
}
