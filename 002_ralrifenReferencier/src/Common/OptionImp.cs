/*
 * Holds an import configuration that round-trips through XmlSerializer, and turns it into per-line
 * values. OptionImp keeps one ParamImportation per TImp with its column mappings and option
 * strings. InfoImportation picks one of them and converts each option string to the type its
 * default implies. After each call to Extraction it exposes the trimmed column values through
 * InfoChamp. Unconfigured fields and options come back as fresh inactive or default objects, so
 * callers never receive null from InfoImportation's indexers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace mellaNia.Common
{
    /// <summary>
    /// Les paramètres d'un référencier (param_referencier.options) : pour chaque type d'importation, le format du fichier,
    /// la colonne de chaque champ et la valeur de chaque option.
    /// </summary>
    public class OptionImp
    {
        public List<ParamImportation> Importations = new List<ParamImportation>();

        /// <summary>
        /// Matches on the whole TImp value: the first match wins, a combined flags value matches
        /// only an entry with exactly that value, and no match gives null.
        /// </summary>
        public ParamImportation this[TImp TypeImport] => Importations.FirstOrDefault(p => p.TImp == TypeImport);

        public string ToXml()
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(OptionImp)).Serialize(writer, this);
                return writer.ToString();
            }
        }

        public static OptionImp FromXml(string Xml)
        {
            using (var reader = new StringReader(Xml))
                return (OptionImp)new XmlSerializer(typeof(OptionImp)).Deserialize(reader);
        }
    }

    public class ParamImportation
    {
        [XmlAttribute] public TImp TImp;
        /// <summary>TXT : texte délimité ; EDI : EANCOM D96A.</summary>
        [XmlAttribute] public string Format = "TXT";
        [XmlAttribute] public string Separateur = ";";
        [XmlAttribute] public int LignesEntete;
        [XmlAttribute] public string Encodage = "utf-8";
        public List<ParamChamp> Champs = new List<ParamChamp>();
        public List<ParamOption> Options = new List<ParamOption>();
    }

    public class ParamChamp
    {
        [XmlAttribute] public ChampDImportation Champ;
        /// <summary>Numéro de la colonne dans la ligne, à partir de 1.</summary>
        [XmlAttribute] public int Colonne;
    }

    public class ParamOption
    {
        [XmlAttribute] public OptionImportion Option;
        /// <summary>
        /// Kept as text here; InfoImportation parses it into an enum when the option's default is
        /// one.
        /// </summary>
        [XmlAttribute] public string Valeur;
    }

    /// <summary>La valeur d'un champ pour la ligne en cours.</summary>
    public class InfoChamp
    {
        public int Colonne;
        /// <summary>
        /// Colonne 0 or negative means the field is not mapped; Extraction then leaves it empty.
        /// </summary>
        public bool Actif => Colonne > 0;
        public string ChampBrut = "";
        public string Champ { get; set; } = "";

        /// <summary>
        /// A comma becomes a decimal point before invariant parsing, so "12,5" gives 12.5; empty
        /// gives 0, and text that is not a number throws.
        /// </summary>
        public decimal ChampNumeric => Champ == "" ? 0 : decimal.Parse(Champ.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture);
        /// <summary>
        /// The cast truncates toward zero, so "12,9" gives 12, and a value beyond the int range
        /// throws OverflowException.
        /// </summary>
        public int ChampInt => (int)ChampNumeric;

        public bool ChampBool
        {
            get
            {
                // Case-insensitive: "oui" and "Yes" give true, an empty field gives false, and any
                // other text throws FormatException carrying the value.
                switch (Champ.ToUpperInvariant())
                {
                    case "1": case "O": case "OUI": case "Y": case "YES": case "TRUE": case "VRAI": return true;
                    case "": case "0": case "N": case "NON": case "NO": case "FALSE": case "FAUX": return false;
                    default: throw new FormatException(Champ);
                }
            }
        }
    }

    /// <summary>La valeur d'une option : un TBool, un TBonMvt, un TypeMedia ou une chaîne.</summary>
    public class InfoOption
    {
        public object Donnee;
        /// <summary>
        /// Anything that is not a TBool, such as a string option, reads as False.
        /// </summary>
        public TBool TBool => Donnee is TBool b ? b : TBool.False;
        public string String => Donnee as string;
    }

    /// <summary>Les champs et les options d'un type d'importation, lus dans l'OptionImp.</summary>
    public class InfoImportation
    {
        /// <summary>
        /// These options default to an empty string, alongside every option whose name begins with
        /// "Construction".
        /// </summary>
        private static readonly OptionImportion[] _OptionsTexte =
        {
            OptionImportion.DateStockFix, OptionImportion.TypeDate, OptionImportion.ID_Fourniseur, OptionImportion.ID_Client,
            OptionImportion.ChaineRFS, OptionImportion.ChaineLibelleRFS, OptionImportion.ConstructionLibelleRFS, OptionImportion.ConstructionCollectionDateDebut,
        };
        private readonly Dictionary<ChampDImportation, InfoChamp> _Champs = new Dictionary<ChampDImportation, InfoChamp>();
        private readonly Dictionary<OptionImportion, InfoOption> _Options = new Dictionary<OptionImportion, InfoOption>();

        public InfoImportation(OptionImp OptionImp, TImp TypeImport)
        {
            // A null OptionImp or a type absent from it gives an empty ParamImportation, so no
            // fields are mapped and every option takes its default.
            Param = OptionImp?[TypeImport] ?? new ParamImportation { TImp = TypeImport };
            foreach (ParamChamp champ in Param.Champs)
                _Champs[champ.Champ] = new InfoChamp { Colonne = champ.Colonne };
            foreach (ParamOption option in Param.Options)
            {
                object defaut = Defaut(option.Option);
                // Enum.Parse ignores case and also accepts a number, so "true" or "1" gives
                // TBool.True; an unknown name or a null Valeur makes the constructor throw.
                _Options[option.Option] = new InfoOption { Donnee = defaut is Enum ? Enum.Parse(defaut.GetType(), option.Valeur, true) : option.Valeur };
            }
        }

        public ParamImportation Param { get; }

        private static object Defaut(OptionImportion Option)
        {
            if (Option == OptionImportion.MvtRpBon)
                return TBonMvt.LD;
            if (Option == OptionImportion.TypeMedia)
                return RepCommon.TypeMedia.Aucun;
            // The prefix test is case-sensitive but still matches names such as
            // Constructioncategorie1DateDebut.
            if (_OptionsTexte.Contains(Option) || Option.ToString().StartsWith("Construction"))
                return "";
            return TBool.False;
        }

        /// <summary>
        /// An unmapped field gets a new inactive InfoChamp that is not stored, so Extraction never
        /// fills it and its Champ stays empty.
        /// </summary>
        public InfoChamp this[ChampDImportation Champ] => _Champs.TryGetValue(Champ, out InfoChamp info) ? info : new InfoChamp();

        public InfoOption this[OptionImportion Option] => _Options.TryGetValue(Option, out InfoOption info) ? info : new InfoOption { Donnee = Defaut(Option) };

        public bool ContainsKey(ChampDImportation Champ) => _Champs.ContainsKey(Champ);

        /// <summary>Répartit les colonnes d'une ligne dans les champs actifs.</summary>
        public void Extraction(string Ligne)
        {
            List<string> colonnes = Decoupe(Ligne, Param.Separateur);
            foreach (InfoChamp champ in _Champs.Values)
            {
                // Colonne is 1-based: with "a; b" and ";", column 2 gives ChampBrut " b" and Champ
                // "b"; a column past the end of the line gives "".
                champ.ChampBrut = champ.Actif && champ.Colonne <= colonnes.Count ? colonnes[champ.Colonne - 1] : "";
                champ.Champ = champ.ChampBrut.Trim();
            }
        }

        /// <summary>Découpe une ligne délimitée ; une colonne entre guillemets peut contenir le séparateur et des "" doublés.</summary>
        private static List<string> Decoupe(string Ligne, string Separateur)
        {
            var colonnes = new List<string>();
            var courante = new System.Text.StringBuilder();
            // Quoting starts only on a quote at the start of a column; elsewhere a quote is kept
            // as text, and an unclosed quote takes the rest of the line, separators included.
            bool guillemets = false;
            for (int i = 0; i < Ligne.Length; i++)
            {
                char c = Ligne[i];
                // Inside quotes, a "" pair yields one quote and a lone quote ends quoting;
                // characters after it and before the separator are still appended, so "a"b gives
                // ab.
                if (guillemets)
                {
                    if (c != '"')
                        courante.Append(c);
                    else if (i + 1 < Ligne.Length && Ligne[i + 1] == '"')
                        courante.Append(Ligne[++i]);
                    else
                        guillemets = false;
                }
                else if (c == '"' && courante.Length == 0)
                    guillemets = true;
                else if (string.CompareOrdinal(Ligne, i, Separateur, 0, Separateur.Length) == 0)
                {
                    colonnes.Add(courante.ToString());
                    courante.Clear();
                    // Skips the rest of a multi-character separator; the loop's own increment
                    // passes its last character.
                    i += Separateur.Length - 1;
                }
                else
                    courante.Append(c);
            }
            // The last column is always added, so an empty line gives one empty column and "a;"
            // gives "a" and "".
            colonnes.Add(courante.ToString());
            return colonnes;
        }
    }
}
