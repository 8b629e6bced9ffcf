// Stand-in for the host ERP's stock-movement business objects (ralrifen_GestionStock.Metier.Mouvement): the stock
// entry documents (MetierEntrer; MetierRecCde, a reception against an order) written into entmvt/ligmvt/detmvt and,
// when closed, into article.stock; the sale and promotion plans (MetierSolde) written into soldeentete/soldemagasin/
// soldeprix. The called members only, doing the plain real work on PostgreSQL through the ContexteMetier.
using System;
using System.Collections.Generic;
using System.Linq;
using ralrifen_GestionStock.Metier.BaseSetup;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet.ParamsControl;

namespace ralrifen_GestionStock.Metier.Mouvement
{
    /// <summary>Type d'un bon d'entrée (entmvt.flag_type).</summary>
    [Flags]
    public enum TypeMvt
    {
        EntBonLiv = 2,
        EntBonRetour = 4,
        EntBonRetourDef = 8,
        EntAE = 16,
        EntStockFix = 32,
        Ent_RetourProvenanceMvt = 64,
        Reception_attendu = 128
    }

    /// <summary>Bons d'entrée en stock (réception, retour, ajustement, stock fixe) : un en-tête par magasin, les en-têtes
    /// d'un même document partageant leur entmulti ; une ligne par critère, un détail par taille.</summary>
    public class MetierEntrer
    {
        private class Entete
        {
            public long No, No_Magasin;
            public string Ecrit;
            public List<Ligne> Lignes = new List<Ligne>();
        }

        public class Ligne
        {
            internal long No, No_Magasin, No_CritMod;
            internal string Ecrit;
            internal List<Detail> Details = new List<Detail>();

            public Detail GetDetail(long No_LibTaille) => Details.Find(d => d.No_LibTaille == No_LibTaille);

            /// <summary>Ajoute le détail de l'article, ou sans article celui de la taille du critère dans le magasin, à ses prix.</summary>
            public Detail AddDetail(ContexteMetier Contexte, long? No_Article, long No_LibTaille = 0)
            {
                var detail = new Detail { No_LibTaille = No_LibTaille };
                string condition = No_Article.HasValue ? "no_article = " + Sql("{0}", No_Article)
                    : Sql("no_critmod = {0} AND no_libtaille = {1} AND no_magasin = {2}", No_CritMod, No_LibTaille, No_Magasin);
                Contexte.SQLReader("SELECT no_article, no_libtaille, pa_hc, pva, pvaht FROM article WHERE " + condition, data =>
                {
                    detail.No_Article = data.DataReader.GetInt64(0);
                    detail.No_LibTaille = data.DataReader.GetInt64(1);
                    detail.PCF = detail.PA = data.DataReader.GetDecimal(2);
                    detail.SetPV(data.DataReader.GetDecimal(3), data.DataReader.GetDecimal(4));
                });
                Details.Add(detail);
                return detail;
            }
        }

        public class Detail
        {
            internal long No, No_LibTaille;
            internal long? No_Article, No_Monnaies2;
            internal decimal PV, PVHT, PCF2, PA2, PV2, PVHT2;
            internal string Ecrit;

            public int Qte { get; set; }
            public decimal PCF { get; set; }
            public decimal PA { get; set; }
            public void SetPV(decimal PV, decimal PVHT) { this.PV = PV; this.PVHT = PVHT; }
            /// <summary>Les prix d'achat dans la seconde monnaie.</summary>
            public void AddPaMonnaies(long No_Monnaies, decimal PCF, decimal PA) { No_Monnaies2 = No_Monnaies; PCF2 = PCF; PA2 = PA; }
            public void SetPV2(decimal PV, decimal PVHT) { PV2 = PV; PVHT2 = PVHT; }
        }

        private readonly List<Entete> _Entetes = new List<Entete>();
        private TypeMvt _FlagType;
        private long? _No_Fournisseur, _No_Collection, _No_Monnaies2;
        protected long? _No_EntCde;
        private DateTime _DateEnt = DateTime.Today;
        private string _Libelle, _Tag, _Memo;
        private decimal _Frais, _CoefPa = 1;
        private long _EntMulti;

        public static MetierEntrer CreateReception(ContexteMetier Contexte) => new MetierEntrer { _FlagType = TypeMvt.EntBonLiv };

        public void AddEntete(long No_Magasin) => _Entetes.Add(new Entete { No_Magasin = No_Magasin });

        public void SetAllCoefPa(decimal CoefPa) => _CoefPa = CoefPa;
        public void SetAllDateEnt(DateTime DateEnt) => _DateEnt = DateEnt;
        public void SetAllNoFournisseur(long? No_Fournisseur) => _No_Fournisseur = No_Fournisseur;
        public void SetAllFlagType(TypeMvt FlagType) => _FlagType = FlagType;
        public void SetAllNoCollection(long No_Collection) => _No_Collection = No_Collection;
        public void SetAllFrais(decimal Frais) => _Frais = Frais;
        public void SetAllLibelle(string Libelle) => _Libelle = Libelle;
        public void SetAllTag(string Tag) => _Tag = Tag;
        public void SetAllMemo(string Memo) => _Memo = Memo;
        /// <summary>La seconde monnaie des détails (detmvt.no_monnaies2).</summary>
        public void SetDoubleMonnaie(ContexteMetier Contexte, MetierMonnaiesParites Parites) => _No_Monnaies2 = Parites.GetPariteNoMonnaies();

        /// <summary>La ligne du critère dans chaque en-tête (ajoutée au besoin) ; aucune si le critère n'existe pas.</summary>
        public List<Ligne> AddLigne(ContexteMetier Contexte, long critmod)
        {
            var lignes = new List<Ligne>();
            if (Contexte.SqlGet<long>("SELECT COUNT(*) FROM critmod WHERE no_critmod = {0}", Sql("{0}", critmod)) == 0)
                return lignes;
            foreach (Entete entete in _Entetes)
            {
                Ligne ligne = entete.Lignes.Find(l => l.No_CritMod == critmod);
                if (ligne == null)
                    entete.Lignes.Add(ligne = new Ligne { No_Magasin = entete.No_Magasin, No_CritMod = critmod });
                lignes.Add(ligne);
            }
            return lignes;
        }

        /// <summary>Le détail de la taille dans les lignes du critère (dans le magasin donné), ajouté au besoin.</summary>
        protected List<Detail> Details(ContexteMetier Contexte, long No_CritMod, long No_LibTaille, long? No_Article, long? No_Magasin)
            => AddLigne(Contexte, No_CritMod).Where(l => No_Magasin == null || l.No_Magasin == No_Magasin)
                .Select(l => l.GetDetail(No_LibTaille) ?? l.AddDetail(Contexte, No_Article, No_LibTaille)).ToList();

        public void Sauvegarde(ContexteMetier Contexte) => Enregistrer(Contexte, new Dictionary<long, int>());

        /// <summary>Écrit les en-têtes, lignes et détails : insérés la première fois, mis à jour ensuite s'ils ont changé.
        /// Un nouvel en-tête reçoit le numéro de bon (code_ent) suivant de son magasin, gardé dans Numeros.</summary>
        protected void Enregistrer(ContexteMetier Contexte, Dictionary<long, int> Numeros)
        {
            foreach (Entete entete in _Entetes)
            {
                if (entete.No == 0)
                {
                    if (!Numeros.TryGetValue(entete.No_Magasin, out int numero))
                        numero = Contexte.SqlGet<int>("SELECT COALESCE(MAX(code_ent), 0) FROM entmvt WHERE no_magasin = {0}", Sql("{0}", entete.No_Magasin));
                    Numeros[entete.No_Magasin] = ++numero;
                    entete.No = Ecrire(Contexte, "entmvt", 0, Sql("no_magasin = {0}, code_ent = {1}", entete.No_Magasin, numero), ref entete.Ecrit);
                    if (_EntMulti == 0)
                        _EntMulti = entete.No;
                }
                Ecrire(Contexte, "entmvt", entete.No, Sql("entmulti = {0}, flag_type = {1}, no_fournisseur = {2}, no_collection = {3}, no_entcde = {4}, date_ent = {5}, " +
                    "libelle = {6}, tag = {7}, memo = {8}, frais = {9}, coef_pa = {10}, maj = 2, annulation = FALSE",
                    _EntMulti, _FlagType, _No_Fournisseur, _No_Collection, _No_EntCde, _DateEnt, _Libelle, _Tag, _Memo, _Frais, _CoefPa), ref entete.Ecrit);
                foreach (Ligne ligne in entete.Lignes)
                {
                    ligne.No = Ecrire(Contexte, "ligmvt", ligne.No, Sql("no_entmvt = {0}, no_critmod = {1}", entete.No, ligne.No_CritMod), ref ligne.Ecrit);
                    foreach (Detail d in ligne.Details)
                        d.No = Ecrire(Contexte, "detmvt", d.No, Sql("no_ligmvt = {0}, no_article = {1}, no_libtaille = {2}, qt_liv = {3}, pa_hc = {4}, pa = {5}, pv = {6}, pvht = {7}, " +
                            "no_monnaies2 = {8}, pa_hc2 = {9}, pa2 = {10}, pv2 = {11}, pvht2 = {12}",
                            ligne.No, d.No_Article, d.No_LibTaille, d.Qte, d.PCF, d.PA, d.PV, d.PVHT,
                            d.No_Monnaies2 ?? _No_Monnaies2, d.PCF2, d.PA2, d.PV2, d.PVHT2), ref d.Ecrit);
                }
            }
        }

        /// <summary>Clôture les en-têtes sauvés et pas encore clos, et ajoute leurs quantités au stock de leurs articles.
        /// (Le booléen de l'hôte n'a pas d'effet ici.)</summary>
        public void Cloture(ContexteMetier Contexte, bool Impression)
        {
            foreach (Entete entete in _Entetes.Where(e => e.No != 0))
                if (Contexte.Execute("UPDATE entmvt SET cloture = TRUE WHERE NOT cloture AND no_entmvt = " + entete.No) == 1)
                    Contexte.Execute("UPDATE article AS a SET stock = a.stock + m.qte FROM (SELECT d.no_article, SUM(d.qt_liv) AS qte FROM detmvt AS d " +
                        "JOIN ligmvt AS l USING(no_ligmvt) WHERE l.no_entmvt = " + entete.No + " GROUP BY d.no_article) AS m WHERE a.no_article = m.no_article");
        }

        public List<long> GetNoEntetes() => _Entetes.Where(e => e.No != 0).Select(e => e.No).ToList();

        /// <summary>Le texte SQL où chaque {n} est la valeur n en littéral SQL.</summary>
        internal static string Sql(string Format, params object[] Valeurs) => string.Format(Format, Valeurs.Select(StringSQL.Litteral).ToArray());

        // Insère la ligne de Table si No vaut 0, puis lui donne les valeurs Set si elles diffèrent des dernières écrites.
        private static long Ecrire(ContexteMetier Contexte, string Table, long No, string Set, ref string Ecrit)
        {
            if (No == 0)
                No = Contexte.SqlGet<long>($"INSERT INTO {Table} DEFAULT VALUES RETURNING no_{Table}");
            if (Set != Ecrit)
                Contexte.Execute($"UPDATE {Table} SET {Set} WHERE no_{Table} = {No}");
            Ecrit = Set;
            return No;
        }
    }

    /// <summary>Réception sur commande : un bon d'entrée du magasin de réception, rattaché à la commande (entcde) de son tag.
    /// Les tailles ajoutées sont posées sur le bon à la sauvegarde.</summary>
    public class MetierRecCde : MetierEntrer
    {
        private readonly List<Action<ContexteMetier>> _Ajouts = new List<Action<ContexteMetier>>();

        public void AddEntCde(ContexteMetier Contexte, string Tag)
            => _No_EntCde = Contexte.SqlGet<long?>("SELECT no_entcde FROM entcde WHERE lower(tag) = lower({0}) ORDER BY no_entcde DESC LIMIT 1", Sql("{0}", Tag));

        public void SetFourniseurDefaut(long No_Fournisseur) => SetAllNoFournisseur(No_Fournisseur);
        public void SetMagasinReception(long No_Magasin) => AddEntete(No_Magasin);
        public void SetDoubleMonnaie(MetierMonnaiesParites Parites) => SetDoubleMonnaie(null, Parites);

        public void Add(long No_CritMod, long No_LibTaille, int Qte, long? No_Article, decimal? PCF, decimal? PA, decimal? PV, decimal? PVHT)
            => _Ajouts.Add(contexte =>
            {
                foreach (Detail detail in Details(contexte, No_CritMod, No_LibTaille, No_Article, null))
                {
                    detail.Qte += Qte;
                    detail.PCF = PCF ?? detail.PCF;
                    detail.PA = PA ?? detail.PA;
                    detail.SetPV(PV ?? detail.PV, PVHT ?? detail.PVHT);
                }
            });

        public void AddPaMonnaies(long No_CritMod, long No_LibTaille, long No_Monnaies, long No_Magasin, decimal PCF, decimal PA, decimal PV, decimal PVHT)
            => _Ajouts.Add(contexte =>
            {
                foreach (Detail detail in Details(contexte, No_CritMod, No_LibTaille, null, No_Magasin))
                {
                    detail.AddPaMonnaies(No_Monnaies, PCF, PA);
                    detail.SetPV2(PV, PVHT);
                }
            });

        public void Sauvegarde(ContexteMetier Contexte, Dictionary<long, int> Numeros)
        {
            foreach (Action<ContexteMetier> ajout in _Ajouts)
                ajout(Contexte);
            _Ajouts.Clear();
            Enregistrer(Contexte, Numeros);
        }

        public void Cloture(ContexteMetier Contexte) => Cloture(Contexte, false);
    }

    /// <summary>Plan de solde ou de promotion : l'en-tête (soldeentete), ses magasins (soldemagasin) et les prix ou
    /// pourcentages par article et démarque (soldeprix).</summary>
    public class MetierSolde
    {
        private long _No;
        private DateTime _DateDebut = DateTime.Today, _DateFin = DateTime.Today;
        private int _NDemarque = 1, _TypeArrondi;
        private readonly int[] _Periodes = new int[5];
        private bool _Promotion, _Internet, _Magasin;
        private string _Code = "", _Libelle = "", _MagasinsEcrits;
        private readonly Dictionary<long, bool> _Magasins = new Dictionary<long, bool>();
        private readonly HashSet<long> _Articles = new HashSet<long>();
        private readonly Dictionary<(long Article, int Demarque), (decimal? Pvs, decimal? Pourcentage)> _Prix = new Dictionary<(long, int), (decimal?, decimal?)>();

        /// <summary>Le dernier plan qui a ces drapeaux et ce code, avec ses magasins ; un plan à créer s'il n'y en a pas.</summary>
        public static MetierSolde LoadFromSoldeEntete(ContexteMetier Contexte, DateTime DateDebut, DateTime DateFin, bool Promotion, bool Magasin, bool Internet, string Code)
        {
            var solde = new MetierSolde();
            Contexte.SQLReader(Sql("SELECT no_soldeentete, date_debut, date_fin, ndemarque, periode1, periode2, periode3, periode4, periode5, libelle, typearrondi " +
                "FROM soldeentete WHERE promotion = {0} AND magasin = {1} AND internet = {2} AND code = {3} ORDER BY no_soldeentete DESC LIMIT 1",
                Promotion, Magasin, Internet, Code), data =>
            {
                var r = data.DataReader;
                solde._No = r.GetInt64(0);
                solde._DateDebut = r.GetDateTime(1);
                solde._DateFin = r.GetDateTime(2);
                solde._NDemarque = r.GetInt32(3);
                for (int i = 0; i < 5; i++)
                    solde._Periodes[i] = r.GetInt32(4 + i);
                solde._Libelle = r.GetString(9);
                solde._TypeArrondi = r.GetInt32(10);
                (solde._Promotion, solde._Magasin, solde._Internet, solde._Code) = (Promotion, Magasin, Internet, Code);
            });
            if (!solde.IsCreation())
                Contexte.SQLReader("SELECT no_magasin, coche FROM soldemagasin WHERE no_soldeentete = " + solde._No,
                    data => solde._Magasins[data.DataReader.GetInt64(0)] = data.DataReader.GetBoolean(1));
            return solde;
        }

        public bool IsCreation() => _No == 0;
        public static MetierSolde CreateSolde(ContexteMetier Contexte) => new MetierSolde();

        public void SetEnteteSoldeDateDebut(DateTime Date) => _DateDebut = Date;
        public void SetEnteteSoldeDateFin(DateTime Date) => _DateFin = Date;
        public void SetSoldeEnteteNDemarque(int NDemarque) => _NDemarque = NDemarque;
        /// <summary>La durée en jours de la période n (1 à 5).</summary>
        public void SetSoldeEntetePeriode(int Periode, int Jours) => _Periodes[Periode - 1] = Jours;
        public void SetSoldeEntetePromotion(bool Promotion) => _Promotion = Promotion;
        public void SetSoldeEnteteInternet(bool Internet) => _Internet = Internet;
        public void SetSoldeEnteteMagasin(bool Magasin) => _Magasin = Magasin;
        public void SetSoldeEnteteCode(string Code) => _Code = Code;
        public void SetSoldeEnteteLibelle(string Libelle) => _Libelle = Libelle;
        public string GetSoldeEnteteLibelle() => _Libelle;
        public void SetSoldeEnteteTypeArrondi(TypeParametre.Arrondi Arrondi) => _TypeArrondi = (int)Arrondi.Mode;

        public void RemouveAllMagaisin() => _Magasins.Clear();
        public void AddMagasin(long No_Magasin) { if (!_Magasins.ContainsKey(No_Magasin)) _Magasins.Add(No_Magasin, false); }
        public void SetMagasinCheck(long No_Magasin, bool Coche) => _Magasins[No_Magasin] = Coche;

        /// <summary>Charge les articles du critère : seuls eux peuvent recevoir un prix.</summary>
        public void LoadCritMod(ContexteMetier Contexte, string No_CritMod)
        {
            _Articles.Clear();
            Contexte.SQLReader(Sql("SELECT no_article FROM article WHERE no_critmod = {0}", Convert.ToInt64(No_CritMod)), data => _Articles.Add(data.DataReader.GetInt64(0)));
        }

        /// <summary>Le prix soldé de l'article à la démarque n. (Le booléen de l'hôte n'a pas d'effet ici.)</summary>
        public void SetSoldePrixPVSX(long No_Article, int Demarque, decimal Pvs, bool Recalcul) => _Prix[(Article(No_Article), Demarque)] = (Pvs, null);

        /// <summary>Le pourcentage de démarque de l'article à la démarque n. (Le booléen de l'hôte n'a pas d'effet ici.)</summary>
        public void SetSoldePrixPX(long No_Article, int Demarque, decimal Pourcentage, bool Recalcul) => _Prix[(Article(No_Article), Demarque)] = (null, Pourcentage);

        private long Article(long No_Article)
            => _Articles.Contains(No_Article) ? No_Article : throw new ArgumentException(string.Format("L'article {0} n'est pas du critère chargé", No_Article));

        /// <summary>Écrit l'en-tête (créé la première fois), ses magasins et les prix posés depuis la dernière sauvegarde.
        /// (Le booléen de l'hôte n'a pas d'effet ici.)</summary>
        public void Sauvegarde(ContexteMetier Contexte, bool Verification)
        {
            if (_No == 0)
                _No = Contexte.SqlGet<long>("INSERT INTO soldeentete DEFAULT VALUES RETURNING no_soldeentete");
            Contexte.Execute(Sql("UPDATE soldeentete SET date_debut = {0}, date_fin = {1}, ndemarque = {2}, periode1 = {3}, periode2 = {4}, periode3 = {5}, periode4 = {6}, " +
                "periode5 = {7}, promotion = {8}, internet = {9}, magasin = {10}, code = {11}, libelle = {12}, typearrondi = {13} WHERE no_soldeentete = {14}",
                _DateDebut.Date, _DateFin.Date, _NDemarque, _Periodes[0], _Periodes[1], _Periodes[2], _Periodes[3], _Periodes[4],
                _Promotion, _Internet, _Magasin, _Code, _Libelle, _TypeArrondi, _No));
            string magasins = string.Join(", ", _Magasins.Select(m => Sql("({0}, {1}, {2})", _No, m.Key, m.Value)));
            if (magasins != _MagasinsEcrits)
            {
                Contexte.Execute("DELETE FROM soldemagasin WHERE no_soldeentete = " + _No);
                if (_Magasins.Count > 0)
                    Contexte.Execute("INSERT INTO soldemagasin (no_soldeentete, no_magasin, coche) VALUES " + magasins);
                _MagasinsEcrits = magasins;
            }
            foreach (var prix in _Prix)
                if (Contexte.Execute(Sql("UPDATE soldeprix SET pvs = {0}, pourcentage = {1} WHERE no_soldeentete = {2} AND no_article = {3} AND demarque = {4}",
                    prix.Value.Pvs, prix.Value.Pourcentage, _No, prix.Key.Article, prix.Key.Demarque)) == 0)
                    Contexte.Execute(Sql("INSERT INTO soldeprix (no_soldeentete, no_article, demarque, pvs, pourcentage) VALUES ({0}, {1}, {2}, {3}, {4})",
                        _No, prix.Key.Article, prix.Key.Demarque, prix.Value.Pvs, prix.Value.Pourcentage));
            _Prix.Clear();
        }

        private static string Sql(string Format, params object[] Valeurs) => MetierEntrer.Sql(Format, Valeurs);
    }
}
