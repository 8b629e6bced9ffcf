using System.Collections.Generic;
using mellaNia.Common;
using TemplateObjet;

namespace mellaNia.Utilitaire
{
    /// <summary>La recherche d'un article par les champs du modèle de la ligne plutôt que par son code barre.</summary>
    public class RModele
    {
        private readonly Extracteur _Extracteur;
        private readonly string _No_Marque;

        public RModele(Extracteur Extracteur, string No_Marque)
        {
            _Extracteur = Extracteur;
            _No_Marque = No_Marque;
        }

        /// <summary>
        /// La condition sur les alias m, cm, lt, n1..n4 des champs actifs de la ligne ; Gencod devient la clé modèle-critère-taille.
        /// SansTaille : la taille n'entre pas dans la recherche.
        /// </summary>
        public string RetourWhere(ProgressTraitment Source, int Cpt, string Ligne, ref string Gencod, bool SansTaille)
        {
            InfoImportation info = _Extracteur._InfoImportation;
            var conditions = new List<string>();
            var cle = new List<string>();
            void Ajoute(ChampDImportation Champ, string Colonne)
            {
                if (!info[Champ].Actif)
                    return;
                conditions.Add(string.Format("{0} = '{1}'", Colonne, info[Champ].Champ.Replace("'", "''")));
                cle.Add(info[Champ].Champ);
            }
            Ajoute(ChampDImportation.Code_modele, "m.code_modele");
            Ajoute(ChampDImportation.LibCrit, "cm.libelle");
            if (!SansTaille)
                Ajoute(ChampDImportation.Taille, "lt.libelle");
            Ajoute(ChampDImportation.Niveau1, "n1.code");
            Ajoute(ChampDImportation.Niveau2, "n2.code");
            Ajoute(ChampDImportation.Niveau3, "n3.code");
            Ajoute(ChampDImportation.Niveau4, "n4.code");
            if (!string.IsNullOrEmpty(_No_Marque))
                conditions.Add(string.Format("m.no_marque = '{0}'", _No_Marque.Replace("'", "''")));
            Gencod = string.Join("-", cle);
            return conditions.Count == 0 ? "FALSE" : string.Join(" AND ", conditions);
        }
    }

    public static class ConditionCode
    {
        /// <summary>La condition d'un code d'article valide sur la table code d'alias Alias.</summary>
        public static string RetourWhereArticle(string Alias) => string.Format("NOT {0}.annulation", Alias);
    }

    public static class Ean13
    {
        /// <summary>Le code EAN-13 des chiffres de Valeur : ses 12 derniers chiffres (complétés de zéros) et la clé de contrôle.</summary>
        public static string CalculEan(string Valeur)
        {
            string chiffres = new string(System.Array.FindAll((Valeur ?? "").ToCharArray(), char.IsDigit)).PadLeft(12, '0');
            chiffres = chiffres.Substring(chiffres.Length - 12);
            int somme = 0;
            for (int i = 0; i < 12; i++)
                somme += (chiffres[i] - '0') * (i % 2 == 0 ? 1 : 3);
            return chiffres + ((10 - somme % 10) % 10);
        }
    }
}
