// Stand-in for the host ERP's model business objects: MetierModele (tables modele, critmod, article, code, critcode and the
// levels niveau1..4 that a critère names), and the base-setup objects that the model import calls: MetierColis (colisgrille),
// MetierGrilleTaille (the natural order of sizes), MetierClassification (classification), MetierCategorie (the built labels),
// MetierCollection.AutoCreateCollection (collection), MetierDisponibilite (its availability types). Plain rows on PostgreSQL
// through the ContexteMetier; the called members only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;

namespace ralrifen_GestionStock.Metier.Mouvement
{
    public enum UnitePoid { Kg }
    public enum UniteMettre { Cm }

    /// <summary>Un modèle, ses critères (couleurs...), leurs articles par magasin et taille et leurs codes.</summary>
    public class MetierModele
    {
        private long? _No_Modele;
        private readonly Dictionary<string, object> _Colonnes = new Dictionary<string, object>();
        private readonly int[] _Volume = new int[3];
        private readonly List<CritMod> _CritMods = new List<CritMod>();
        private readonly List<(CritMod CritMod, Taille Taille, string Code, TTypeDeCode Type)> _Codes = new List<(CritMod, Taille, string, TTypeDeCode)>();
        private Dictionary<string, object> _Lu = new Dictionary<string, object>();

        public string garantielegale { get => (string)Valeur("garantielegale"); set => _Colonnes["garantielegale"] = value; }
        public string garantiedure { get => (string)Valeur("garantiedure"); set => _Colonnes["garantiedure"] = value; }

        private object Valeur(string Colonne) => _Colonnes.TryGetValue(Colonne, out object v) ? v : _Lu.TryGetValue(Colonne, out v) ? v : null;

        /// <summary>Les colonnes Colonnes de la ligne de Table de clé No.</summary>
        internal static Dictionary<string, object> Lire(ContexteMetier Contexte, string Table, long No, string Colonnes)
        {
            var ligne = new Dictionary<string, object>();
            Contexte.SQLReader($"SELECT {Colonnes} FROM {Table} WHERE no_{Table} = {No}", data =>
            {
                foreach (string colonne in Colonnes.Split(','))
                    ligne[colonne.Trim()] = data.DataReader.IsDBNull(ligne.Count) ? null : data.DataReader.GetValue(ligne.Count);
            });
            return ligne;
        }

        /// <summary>Insère la ligne (sans clé) ou la met à jour ; rend sa clé.</summary>
        internal static long Ecrire(ContexteMetier Contexte, string Table, long? No, Dictionary<string, object> Colonnes)
        {
            string Litteral(object v) => v is int[] t ? "ARRAY[" + string.Join(",", t) + "]::integer[]" : StringSQL.Litteral(v);
            if (No != null)
            {
                if (Colonnes.Count > 0)
                    Contexte.Execute($"UPDATE {Table} SET {string.Join(", ", Colonnes.Select(c => c.Key + " = " + Litteral(c.Value)))} WHERE no_{Table} = {No}");
                return No.Value;
            }
            return Convert.ToInt64(Contexte.SQLReader(Colonnes.Count == 0 ? $"INSERT INTO {Table} DEFAULT VALUES RETURNING no_{Table}"
                : $"INSERT INTO {Table} ({string.Join(", ", Colonnes.Keys)}) VALUES ({string.Join(", ", Colonnes.Values.Select(Litteral))}) RETURNING no_{Table}"));
        }

        public static MetierModele LoadFromModeleOnly(ContexteMetier Contexte, long No_Modele)
            => new MetierModele { _No_Modele = No_Modele, _Lu = Lire(Contexte, "modele", No_Modele, "no_grille_taille, coderef, zonage, garantielegale, garantiedure") };

        public static MetierModele LoadFromCritMod(ContexteMetier Contexte, long No_CritMod)
        {
            Dictionary<string, object> critmod = Lire(Contexte, "critmod", No_CritMod, "no_modele, zonage, pm, coderef");
            MetierModele modele = LoadFromModeleOnly(Contexte, Convert.ToInt64(critmod["no_modele"]));
            modele._CritMods.Add(new CritMod { No_CritMod = No_CritMod, Zonage = (string)critmod["zonage"], Pm = (bool)critmod["pm"], CodeRef = (int?)critmod["coderef"] });
            return modele;
        }

        public long AddCritMod()
        {
            _CritMods.Add(new CritMod());
            return -_CritMods.Count;
        }

        /// <summary>Le critère de numéro No, ou celui qu'AddCritMod a ajouté (numéro négatif).</summary>
        public CritMod GetCritMod(long No) => No < 0 ? _CritMods[(int)-No - 1] : _CritMods.First(c => c.No_CritMod == No);

        public long? GetModeleNoModele() => _No_Modele;
        public long? GetModeleGrilleTaille() => Valeur("no_grille_taille") == null ? (long?)null : Convert.ToInt64(Valeur("no_grille_taille"));
        public int? GetModeleCodeRef() => (int?)Valeur("coderef");
        public string GetModeleZonage() => (string)Valeur("zonage");

        public void SetModeleGrilleTaille(long? No) => _Colonnes["no_grille_taille"] = No;
        public void SetModeleSous_Famille(long? No) => _Colonnes["no_classification"] = No;
        /// <summary>
        /// In this stub Libelle is ignored; only the number is stored, in the column no_categorie
        /// followed by Numero.
        /// </summary>
        public void SetModeleCategorie(int Numero, long? No, string Libelle) => _Colonnes["no_categorie" + Numero] = No;
        public void SetModeleMarque(long No) => _Colonnes["no_marque"] = No;
        public void SetModeleLibelle(string Libelle) => _Colonnes["libelle"] = Libelle;
        public void SetModeleCode_Modele(string Code) => _Colonnes["code_modele"] = Code;
        public void SetModeleCodeDouane(string Code) => _Colonnes["codedouane"] = Code;
        public void SetModeleZonage(string Zonage) => _Colonnes["zonage"] = Zonage;
        public void SetModeleGroupeTaxe(long No) => _Colonnes["no_groupe_taxe"] = No;
        public void SetModeleEtiquette(long No) => _Colonnes["no_etiquette"] = No;
        public void SetModeleEcoTaxe(decimal EcoTaxe) => _Colonnes["ecotaxeht"] = EcoTaxe;
        public void SetModeleCodeRef(int CodeRef) => _Colonnes["coderef"] = CodeRef;
        public void SetModelePays(long? No) => _Colonnes["no_pays"] = No;
        public void SetModeleEncombrement(int Indice) => _Colonnes["encombrement"] = Indice;
        /// <summary>
        /// Unite is ignored here; the value is stored as given.
        /// </summary>
        public void SetModelePoids(int Poids, UnitePoid Unite) => _Colonnes["poids"] = Poids;
        public void SetModeleLongueur(int Valeur, UniteMettre Unite) => SetVolume(0, Valeur);
        public void SetModeleLargeur(int Valeur, UniteMettre Unite) => SetVolume(1, Valeur);
        public void SetModeleHauteur(int Valeur, UniteMettre Unite) => SetVolume(2, Valeur);
        /// <summary>
        /// Calculee is ignored in this stub, and a null Valeur is stored as an empty string.
        /// </summary>
        public void SetModelePropriete(byte Numero, string Valeur, bool Calculee) => _Colonnes["propriete" + Numero] = Valeur ?? "";

        private void SetVolume(int Index, int Valeur)
        {
            _Volume[Index] = Valeur;
            _Colonnes["volume"] = _Volume;
        }

        public Taille GetTaille(long No_LibTaille) => new Taille { No_LibTaille = No_LibTaille };

        /// <summary>
        /// Controle and Croix have no effect in this stub.
        /// </summary>
        public Gencodeur AddGencod(ContexteMetier Contexte, bool Controle, bool Croix, TTypeDeCode Calcul) => new Gencodeur(this, Contexte, Calcul);

        /// <summary>Enregistre le modèle, ses critères, leurs articles, leurs codes.</summary>
        public void Sauvegarde(ContexteMetier Contexte)
        {
            _No_Modele = Ecrire(Contexte, "modele", _No_Modele, _Colonnes);
            foreach (CritMod critmod in _CritMods)
                critmod.Sauvegarde(Contexte, _No_Modele.Value);
            foreach (var code in _Codes)
            {
                long noCritMod = code.CritMod.No_CritMod.Value;
                // A code added without a value is built as "2", then the critère number on six
                // digits, then the size number on five digits, with no check digit. For example,
                // critère 42 and size 7 give "200004200007".
                string valeur = code.Code ?? string.Format(CultureInfo.InvariantCulture, "2{0:D6}{1:D5}", noCritMod, code.Taille.No_LibTaille);
                long noCode = Ecrire(Contexte, "code", null, new Dictionary<string, object> { ["code"] = valeur, ["type"] = (int)code.Type });
                Contexte.Execute($"INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES ({noCode}, {noCritMod}, {code.Taille.No_LibTaille})");
            }
            _Codes.Clear();
        }

        public class Taille
        {
            public long No_LibTaille;
        }

        public class Code
        {
            public long? No_Code;
        }

        /// <summary>Ajoute les codes des tailles d'un critère : le code existant est gardé (son numéro est rendu), un nouveau est créé à la sauvegarde.</summary>
        public class Gencodeur
        {
            private readonly MetierModele _Modele;
            private readonly ContexteMetier _Contexte;
            private readonly TTypeDeCode _Calcul;

            internal Gencodeur(MetierModele Modele, ContexteMetier Contexte, TTypeDeCode Calcul)
            {
                _Modele = Modele;
                _Contexte = Contexte;
                _Calcul = Calcul;
            }

            public Code AddGencod(CritMod CritMod, Taille Taille, string Gencod)
                => Ajoute(CritMod, Taille, Gencod, TTypeDeCode.CODE_EAN, $"c.code = {StringSQL.Litteral(Gencod)} AND c.type = {(int)TTypeDeCode.CODE_EAN}");

            /// <summary>
            /// In this stub the Type argument is ignored; the code's type is the Calcul passed to
            /// the model's AddGencod.
            /// </summary>
            public Code AddGencod(CritMod CritMod, Taille Taille, TTypeDeCode Type)
                => Ajoute(CritMod, Taille, null, _Calcul, $"c.type = {(int)_Calcul} AND cc.no_critmod = {CritMod.No_CritMod ?? 0} AND cc.no_libtaille = {Taille.No_LibTaille}");

            private Code Ajoute(CritMod CritMod, Taille Taille, string Valeur, TTypeDeCode Type, string Condition)
            {
                object no = _Contexte.SQLReader("SELECT c.no_code FROM code AS c LEFT JOIN critcode AS cc USING(no_code) WHERE NOT c.annulation AND " + Condition);
                if (no == null)
                    _Modele._Codes.Add((CritMod, Taille, Valeur, Type));
                return new Code { No_Code = no == null ? (long?)null : Convert.ToInt64(no) };
            }
        }

        public class CritMod
        {
            private readonly Dictionary<string, object> _Colonnes = new Dictionary<string, object>();
            private readonly Dictionary<int, string> _Niveaux = new Dictionary<int, string>();
            private readonly List<Dictionary<string, object>> _Articles = new List<Dictionary<string, object>>();

            public long? No_CritMod { get; internal set; }
            public string Zonage { get; internal set; }
            public bool Pm { get; internal set; }
            public int? CodeRef { get; set; }

            public void SetZonage(string Zonage) => _Colonnes["zonage"] = this.Zonage = Zonage;
            public void SetNoSequencePhoto(long? No) => _Colonnes["no_sequencephoto"] = No;
            public void SetLibelle(string Libelle) => _Colonnes["libelle"] = Libelle;
            public void SetTag(string Tag) => _Colonnes["tag"] = Tag;
            /// <summary>
            /// Libelle is ignored here, and a number of 0 is stored as NULL. SetSaison below does
            /// the same.
            /// </summary>
            public void SetCollection(long No, string Libelle) => _Colonnes["no_collection"] = No == 0 ? (long?)null : No;
            public void SetSaison(long No, string Libelle) => _Colonnes["no_saison"] = No == 0 ? (long?)null : No;
            public void SetPrixDif(bool Pm) => _Colonnes["pm"] = this.Pm = Pm;
            public void SetVrac(bool Vrac) => _Colonnes["vrac"] = Vrac;
            public void SetPropriete(byte Numero, string Valeur, bool Calculee) => _Colonnes["propriete" + Numero] = Valeur ?? "";
            public void SetNoColisGrille(long? No) => _Colonnes["no_colisgrille"] = No;
            public void SetNoColisGrille1(long? No) => _Colonnes["no_colisgrille1"] = No;
            public void SetNoColisGrille2(long? No) => _Colonnes["no_colisgrille2"] = No;
            public void SetNoColisGrille3(long? No) => _Colonnes["no_colisgrille3"] = No;
            public void SetNoColisGrille4(long? No) => _Colonnes["no_colisgrille4"] = No;

            /// <summary>Le niveau Numero (couleur...) : le numéro donné, ou celui du libellé (créé s'il n'existe pas ; "" est le niveau aucun).</summary>
            public void SetNiveau(int Numero, long? No, string Libelle)
            {
                if (No != null && No != 0)
                    _Colonnes["no_niveau" + Numero] = No;
                else
                    _Niveaux[Numero] = Libelle;
            }

            /// <summary>L'article du magasin et de la taille, écrit (créé ou mis à jour) à la sauvegarde.</summary>
            public void AddArticle(ContexteMetier Contexte, long No_Magasin, long No_LibTaille, decimal Pcf, decimal Pa, decimal Pv, decimal PvHT)
                => _Articles.Add(new Dictionary<string, object>
                {
                    ["no_magasin"] = No_Magasin, ["no_libtaille"] = No_LibTaille, ["pa_hc"] = Pcf, ["pa"] = Pa, ["pamp"] = Pa, ["pva"] = Pv, ["pvaht"] = PvHT,
                });

            internal void Sauvegarde(ContexteMetier Contexte, long No_Modele)
            {
                _Colonnes["no_modele"] = No_Modele;
                foreach (var niveau in _Niveaux)
                {
                    string table = "niveau" + niveau.Key;
                    object no = Contexte.SQLReader($"SELECT no_{table} FROM {table} WHERE lower(libelle) = lower({StringSQL.Litteral(niveau.Value)})");
                    _Colonnes["no_" + table] = no ?? Ecrire(Contexte, table, null, new Dictionary<string, object> { ["libelle"] = niveau.Value });
                }
                No_CritMod = Ecrire(Contexte, "critmod", No_CritMod, _Colonnes);
                foreach (Dictionary<string, object> article in _Articles)
                {
                    object no = Contexte.SQLReader($"SELECT no_article FROM article WHERE no_critmod = {No_CritMod} AND no_magasin = {article["no_magasin"]} AND no_libtaille = {article["no_libtaille"]}");
                    article["no_critmod"] = No_CritMod;
                    Ecrire(Contexte, "article", no == null ? (long?)null : Convert.ToInt64(no), article);
                }
                _Articles.Clear();
            }
        }
    }
}

namespace ralrifen_GestionStock.Metier.BaseSetup
{
    /// <summary>Une grille de colis (colisgrille), retrouvée par son libellé.</summary>
    public class MetierColis
    {
        private long? _No;

        public static MetierColis LoadFromColisGrilleLibelle(ContexteMetier Contexte, string Libelle)
        {
            object no = Contexte.SQLReader("SELECT no_colisgrille FROM colisgrille WHERE libelle = " + StringSQL.Litteral(Libelle));
            return new MetierColis { _No = no == null ? (long?)null : Convert.ToInt64(no) };
        }

        public long? GetColisGrilleNoColisGrille() => _No;
    }

    public class MetierGrilleTaille
    {
        /// <summary>L'ordre naturel de deux libellés de taille : les nombres par leur valeur, avant les autres libellés.</summary>
        public static int OrdreNaturel(string x, string y)
        {
            bool nx = decimal.TryParse(x, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal dx);
            bool ny = decimal.TryParse(y, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal dy);
            return nx && ny ? dx.CompareTo(dy) : nx != ny ? (nx ? -1 : 1) : string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class MetierClassification
    {
        /// <summary>La classification (RFS) de code Code, créée avec son libellé si elle n'existe pas ; rend son code.</summary>
        public static string CreateClassification(ContexteMetier Contexte, string ChaineRFS, string ChaineLibelleRFS, string Code, string Libelle, string Construction)
        {
            if (Contexte.SQLReader("SELECT no_classification FROM classification WHERE code = " + StringSQL.Litteral(Code)) == null)
                Mouvement.MetierModele.Ecrire(Contexte, "classification", null, new Dictionary<string, object> { ["code"] = Code, ["libelle"] = Libelle });
            return Code;
        }
    }

    public static class MetierCategorie
    {
        /// <summary>Le libellé construit pour le code (Construction, où {0} est le code) ; null sans construction.</summary>
        public static object AutoLibelle(ContexteMetier Contexte, string Construction, string Code, string DateDebut, Dictionary<string, string> Cache)
        {
            if (string.IsNullOrEmpty(Construction))
                return null;
            if (!Cache.ContainsKey(Code))
                Cache[Code] = string.Format(Construction, Code);
            return Cache[Code];
        }
    }

    public static partial class MetierCollection
    {
        /// <summary>La collection de code Code, créée (libellé : Construction où {0} est le code) si elle n'existe pas.</summary>
        public static long? AutoCreateCollection(ContexteMetier Contexte, string Construction, string Code, string DateDebut, Dictionary<string, long?> Cache)
        {
            if (!Cache.ContainsKey(Code))
            {
                object no = Contexte.SQLReader("SELECT no_collection FROM collection WHERE code_collection = " + StringSQL.Litteral(Code));
                Cache[Code] = no != null ? Convert.ToInt64(no) : Mouvement.MetierModele.Ecrire(Contexte, "collection", null, new Dictionary<string, object>
                {
                    ["code_collection"] = Code, ["libelle"] = string.IsNullOrEmpty(Construction) ? Code : string.Format(Construction, Code),
                });
            }
            return Cache[Code];
        }
    }

    public class MetierDisponibilite
    {
        public enum TypeDispo { AucuneSaisie = 0, Disponible = 1, Indisponible = 2, SurCommande = 3 }
    }
}
