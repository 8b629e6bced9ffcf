/*
 * Holds the in-memory shape of an imported model and what the model import exposes to its host. A
 * StructureModele carries its reference data as GroupRef entries and its sizes in a dictionary of
 * structureTaille. Each size keeps its per-store orders in a dictionary of CdeMagasin. The array
 * properties Tailles and CdeMagasins are the JSON view of those dictionaries, and setting them
 * rebuilds the dictionaries. CalculCde then copies prices down from the size, or failing that from
 * the model, to every order, while StuctureGrille gathers the distinct size labels met for one
 * grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ralrifen_GestionStock.Metier.BaseSetup;
using TemplateObjet;

namespace mellaNia.Properties
{
}

namespace mellaNia.Importateur
{
    /// <summary>Ce que l'importation des modèles montre à son hôte : les correspondances à ouvrir et les modèles lus.</summary>
    public interface IModeleRef
    {
        bool OpenSous_Famille { get; set; }
        bool OpenCollection { get; set; }
        bool OpenMagasin { get; set; }
        bool OpenSaison { get; set; }
        bool OpenMarque { get; set; }
        string No_Param_Referencier { get; }
        Dictionary<string, IModeleNew.StructureModele> DicListeModele { get; }
    }

    /// <summary>Un élément du référentiel : son numéro, son code chez le fournisseur et son libellé dans l'ERP.</summary>
    public class GroupRef
    {
        public long? No;
        public string LibelleFourn = "";
        public string LibellePolaris = "";
    }

    public partial class IModeleNew
    {
        /// <summary>Un modèle lu dans le fichier, gardé en JSON dans tmpmodele.modele jusqu'à sa création.</summary>
        public class StructureModele : SerializableJSON<StructureModele>
        {
            public string Code_Modele = "", LibelleModele = "", CodeDouane = "", garantielegale = "", garantiedure = "", LibelleCritere = "";
            public string ZoneModele = "", ZoneCritmod = "", TagCritere = "", TagCde = "", CheminDeLaPhoto = "", LibelleRFS = "", RFS_Original = "";
            public string clegrille = "", Dateprecde = "", Indices = "", Poids = "", Longueurs = "", Largeurs = "", Hauteurs = "";
            public GroupRef Classification = new GroupRef(), Categorie1 = new GroupRef(), Categorie2 = new GroupRef(), Categorie3 = new GroupRef(), Categorie4 = new GroupRef();
            public GroupRef Marque = new GroupRef(), Collection = new GroupRef(), Saison = new GroupRef(), Pays = new GroupRef(), Fournisseur = new GroupRef();
            public GroupRef Niveau1 = new GroupRef(), Niveau2 = new GroupRef(), Niveau3 = new GroupRef(), Niveau4 = new GroupRef(), GrilleTaille = new GroupRef();
            public GroupRef GrilleColis = new GroupRef(), GrilleColis1 = new GroupRef(), GrilleColis2 = new GroupRef(), GrilleColis3 = new GroupRef(), GrilleColis4 = new GroupRef();
            public List<GroupRef> NoMagasins { get; set; } = new List<GroupRef>();
            public bool? Vrac, Pm;
            public bool ModifModele, ModifCritmod, ModifPhoto, DejaImporter, isFTaille;
            public decimal? Ecotaxe = 0, PCF = 0, PA_Reel = 0, Pv = 0, PvHT = 0, CoefPa;
            public int MCodeReg, CCodeReg;
            public long? No_Modele, No_CritMod, No_SequencePhoto, NoTmpModele, No_Ref_Sous_Famille;
            /// <summary>
            /// Fixed slots: indexes 0 to 39 for the criterion properties and 0 to 59 for the model
            /// properties; slots never filled stay null.
            /// </summary>
            public string[] ProprieteCritmod = new string[40];
            public string[] ProprieteModele = new string[60];
            public List<_Photo> Photos = new List<_Photo>();

            /// <summary>Les tailles par gencod (ou taille-taille fournisseur) ; Tailles en est la liste, celle du JSON.</summary>
            internal Dictionary<string, structureTaille> _Tailles = new Dictionary<string, structureTaille>();

            /// <summary>
            /// Each get builds a new array, so adding to or removing from it leaves the dictionary
            /// unchanged, while edits to a returned structureTaille do reach it.
            /// </summary>
            public structureTaille[] Tailles
            {
                get => _Tailles.Values.ToArray();
                set
                {
                    // A set replaces every size already held rather than merging with them.
                    _Tailles = new Dictionary<string, structureTaille>();
                    foreach (structureTaille taille in value)
                    {
                        // The key is the barcode, or Taille-TailleFour when there is none; a clash
                        // gets "+" appended until it is unique, so two sizes without barcode, both
                        // M and 38, are kept as "M-38" and "M-38+".
                        string cle = string.IsNullOrEmpty(taille.Gencod) ? taille.Taille + "-" + taille.TailleFour : taille.Gencod;
                        while (_Tailles.ContainsKey(cle))
                            cle += "+";
                        _Tailles[cle] = taille;
                    }
                }
            }

            /// <summary>Les prix des commandes du showroom : ceux de leur taille, à défaut ceux du modèle.</summary>
            public void CalculCde()
            {
                foreach (structureTaille taille in _Tailles.Values)
                    foreach (CdeMagasin cde in taille._CdeMagasins.Values)
                    {
                        // Size prices default to 0, so the model price is used only where the
                        // size's own price is null, for instance null in the JSON; a size left at
                        // 0 gives its orders 0. Each call overwrites the order prices.
                        cde.PCF = taille.PCF ?? PCF;
                        cde.Pv = taille.Pv ?? Pv;
                    }
            }
        }

        public class structureTaille
        {
            public string Taille = "", TailleFour = "", Gencod = "", GencodBis = "";
            public decimal? PCF = 0, PA_Reel = 0, Pv = 0, PvHT = 0, FTaille;
            public int StockA, StockFourn;
            public bool VracTaille;
            public MetierDisponibilite.TypeDispo TypeDispo, TypeDispoPack;
            public DateTime? DateDispo, DateDispoPack, DateMEP;

            /// <summary>Les commandes par code magasin ; CdeMagasins en est la liste, celle du JSON.</summary>
            internal Dictionary<string, CdeMagasin> _CdeMagasins = new Dictionary<string, CdeMagasin>();

            public CdeMagasin[] CdeMagasins
            {
                get => _CdeMagasins.Values.ToArray();
                // Keyed by the store code as text, 12 giving "12"; two orders with the same store
                // code make ToDictionary throw.
                set => _CdeMagasins = value.ToDictionary(c => c.CodeMagasin.ToString());
            }
        }

        public class CdeMagasin
        {
            public int CodeMagasin;
            public int? Qte, QteEcla;
            public decimal? PCF, Pv;
        }

        /// <summary>Les tailles lues pour une même grille (modèle, marque, catégories, RFS).</summary>
        public class StuctureGrille
        {
            public string clegrille = "", RFS_Original = "", LibelleRFS = "";
            public int Count;
            public long? no_rfs;
            public string groupeclassification = "";
            public List<string> Tailles = new List<string>();

            public void AddTaille(string Taille)
            {
                // Keeps the order in which sizes were first seen and drops repeats; the comparison
                // is case-sensitive, so "xl" and "XL" are both kept.
                if (!Tailles.Contains(Taille))
                    Tailles.Add(Taille);
            }
        }

        public class _Photo
        {
            public string NamePhoto;
        }

        /// <summary>Une taille d'une grille : son libellé de taille.</summary>
        public class _ITaille
        {
            public string No_LibTaille;
        }
    }
}
