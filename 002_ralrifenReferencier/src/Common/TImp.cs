/*
 * Declares the enums that key an import configuration. TImp selects a ParamImportation, and
 * ChampDImportation names the field that a ParamChamp maps to a column. OptionImportion names a
 * ParamOption whose string InfoImportation turns into a TBool, TBonMvt, TypeMedia or text.
 * XmlSerializer stores enum members by name, so renaming a member changes the names written to and
 * expected from saved configurations.
 */
using System;

namespace mellaNia.Common
{
    /// <summary>Les types d'importation, combinables dans la configuration d'une tâche.</summary>
    [Flags]
    public enum TImp : long
    {
        /// <summary>
        /// Zero, so a HasFlag(Aucun) test is true for every value; it is also what a TImp field
        /// holds until set.
        /// </summary>
        Aucun = 0,
        Referencier = 1L << 0,
        Cat1 = 1L << 1,
        Cat2 = 1L << 2,
        Cat3 = 1L << 3,
        Cat4 = 1L << 4,
        GrilleTaille = 1L << 5,
        Taille = 1L << 6,
        Niv1 = 1L << 7,
        Niv2 = 1L << 8,
        Niv3 = 1L << 9,
        Niv4 = 1L << 10,
        Saison = 1L << 11,
        Collection = 1L << 12,
        Magasin = 1L << 13,
        Marque = 1L << 14,
        RFS = 1L << 15,
        Client = 1L << 16,
        ChangementDeModele = 1L << 17,
        Colis = 1L << 18,
        Modele = 1L << 19,
        DescriptionInternet = 1L << 20,
        Disponibilite = 1L << 21,
        Commande = 1L << 22,
        CommandeTwo = 1L << 23,
        AcquittementCde = 1L << 24,
        RecCde = 1L << 25,
        Reception = 1L << 26,
        Transfert = 1L << 27,
        ChangementPrix = 1L << 28,
        Solde = 1L << 29,
        Budget = 1L << 30,
        /// <summary>
        /// From here the values pass int.MaxValue (1L &lt;&lt; 31 is 2147483648, 1L &lt;&lt; 32 is
        /// 4294967296), which the long base type holds.
        /// </summary>
        Objectif = 1L << 31,
        /// <summary>
        /// Single bits combine: Vente | Inventaire is 1L &lt;&lt; 32 plus 1L &lt;&lt; 33,
        /// 12884901888, which OptionImp's indexer matches only against an entry with that exact
        /// value.
        /// </summary>
        Vente = 1L << 32,
        Inventaire = 1L << 33,
        ChequeCad = 1L << 34,
        Reservation = 1L << 35,
    }

    public enum TBool
    {
        /// <summary>
        /// An option string is parsed into this by name ignoring case, or by number, so "true" and
        /// "1" give True; an unset option reads False.
        /// </summary>
        False = 0,
        True = 1,
    }

    /// <summary>Type de bon des réceptions : livraison, retour de provenance, retour fournisseur (défectueux), ajustement, stock fixe.</summary>
    public enum TBonMvt
    {
        /// <summary>
        /// LD is the default of the MvtRpBon option.
        /// </summary>
        LD,
        RP,
        RF,
        RFD,
        AE,
        SF,
    }

    /// <summary>Les champs qu'une ligne de fichier peut porter.</summary>
    public enum ChampDImportation
    {
        /// <summary>
        /// Members take implicit values in declared order, so inserting one renumbers every member
        /// after it; XML configurations store the names instead.
        /// </summary>
        Gencod, Magasin, Collection, Marque, Saison, Code_modele, LibModele, LibCrit, Taille, Qte, PA, PA_Reel, PV, PVHT,
        EnteteCde, EnteteMvt, memo, DateLiv, DateStockFix, Cle,
        DateDebutSolde, DateDebut2, DateDebut3, DateDebut4, DateDebut5, DateDebut6, DateFinSolde, Promo, SoldeEnMagasin, SoldeInternet, CodePromo,
        PVS, PVS2, PVS3, PVS4, PVS5, PVS6, P, P2, P3, P4, P5, P6,
        Niveau1, Niveau2, Niveau3, Niveau4, Categorie1, Categorie2, Categorie3, Categorie4,
        NomGrille, NomGrille1, NomGrille2, NomGrille3, NomGrille4, Code_Grille, Indice, VracTaille, Vrac,
        ecotaxe, garantielegale, garantiedure, qteEclatShowroom, qteCdeShowroom, dateCdeShowroom, EnteteCdeShowroom,
        ZoneModele, ZoneCritmod, TagCritMod, StockAlert, Poids, Photo, PaysOrigine, Longueur, Largeur, Hauteur, Libellefour, CodeDouane,
        libelleRFS, libelleRFS2, libelleRFS3, libelleRFS4, TypeDispo, TypeDispoPack, DateDispo, DateDispoPack, DateMEP, StockFounisseur,
        Remise, MCodeRef, CCodeRef, Groupe3, FCoef, GencodBis,
        Libelle,
        Code_Client, Nom, Prenom, Adresse, CodePostal, Ville, Telephone, Email, Montant, DateDebut, DateFin, Description,
        // les propriétés des critères et des modèles (IModeleNew)
        CritPropriete1, CritPropriete2, CritPropriete3, CritPropriete4, CritPropriete5, CritPropriete6, CritPropriete7, CritPropriete8,
        CritPropriete9, CritPropriete10, CritPropriete11, CritPropriete12, CritPropriete13, CritPropriete14, CritPropriete15,
        CritPropriete16, CritPropriete17, CritPropriete18, CritPropriete19, CritPropriete20, CritPropriete21, CritPropriete22,
        CritPropriete23, CritPropriete24, CritPropriete25, CritPropriete26, CritPropriete27, CritPropriete28, CritPropriete29,
        CritPropriete30, CritPropriete31, CritPropriete32, CritPropriete33, CritPropriete34, CritPropriete35, CritPropriete36,
        CritPropriete37, CritPropriete38, CritPropriete39, CritPropriete40,
        ModPropriete1, ModPropriete2, ModPropriete3, ModPropriete4, ModPropriete5, ModPropriete6, ModPropriete7, ModPropriete8,
        ModPropriete9, ModPropriete10, ModPropriete11, ModPropriete12, ModPropriete13, ModPropriete14, ModPropriete15, ModPropriete16,
        ModPropriete17, ModPropriete18, ModPropriete19, ModPropriete20, ModPropriete21, ModPropriete22, ModPropriete23, ModPropriete24,
        ModPropriete25, ModPropriete26, ModPropriete27, ModPropriete28, ModPropriete29, ModPropriete30, ModPropriete31, ModPropriete32,
        ModPropriete33, ModPropriete34, ModPropriete35, ModPropriete36, ModPropriete37, ModPropriete38, ModPropriete39, ModPropriete40,
        ModPropriete41, ModPropriete42, ModPropriete43, ModPropriete44, ModPropriete45, ModPropriete46, ModPropriete47, ModPropriete48,
        ModPropriete49, ModPropriete50, ModPropriete51, ModPropriete52, ModPropriete53, ModPropriete54, ModPropriete55, ModPropriete56,
        ModPropriete57, ModPropriete58, ModPropriete59, ModPropriete60,
    }

    /// <summary>Les options d'une importation.</summary>
    public enum OptionImportion
    {
        /// <summary>
        /// InfoImportation.Defaut decides each option's type: MvtRpBon is a TBonMvt, TypeMedia a
        /// RepCommon.TypeMedia, the text options a string, and every other member here, such as
        /// TagCle, a TBool that defaults to False.
        /// </summary>
        MagasinPolaris, TagCle, RechercheModele, StopImportGencod, NoCloture, MvtRp, MvtRpBon, ForceLesTaille0, stocknegatiffix,
        AutoTransaction, TransactionOff, CrontroleTaille, AutoCollection, AutoModeleCde, TypeDePrix, Inversermonnaies, ChangementMonnaisPA,
        /// <summary>
        /// These four are listed as text options, so their Valeur stays a string and an unset one
        /// reads as "".
        /// </summary>
        DateStockFix, TypeDate, ID_Fourniseur, ID_Client,
        /// <summary>
        /// ChaineLibelleRFS and ChaineRFS are text options too; the others on this line are TBool.
        /// </summary>
        AutoCreateRFS, AutoMarque, AutoRFS, ChaineLibelleRFS, ChaineRFS, CodeBizarre, CodeDoublon, CodeNiv1, CodeNiv2, CodeNiv3, CodeNiv4,
        /// <summary>
        /// Every name from here starting with "Construction" is a text option through the prefix
        /// test, so a new member named that way needs no list entry.
        /// </summary>
        CodePolaris, CodeTaille, ConstructionCollectionDateDebut, ConstructionLibelleCategorie1, ConstructionLibelleCategorie2,
        ConstructionLibelleCategorie3, ConstructionLibelleCategorie4, ConstructionLibelleCollection, ConstructionLibelleNiveau1,
        ConstructionLibelleNiveau2, ConstructionLibelleNiveau3, ConstructionLibelleNiveau4, ConstructionLibelleRFS,
        ConstructionNiveau1DateDebut, ConstructionNiveau2DateDebut, ConstructionNiveau3DateDebut, ConstructionNiveau4DateDebut,
        Constructioncategorie1DateDebut, Constructioncategorie2DateDebut, Constructioncategorie3DateDebut, Constructioncategorie4DateDebut,
        CreationCategorie1, CreationCategorie2, CreationCategorie3, CreationCategorie4, CreationCollection,
        CreationNiveau1, CreationNiveau2, CreationNiveau3, CreationNiveau4,
        CrontroleCat1, CrontroleCat2, CrontroleCat3, CrontroleCat4, CrontroleMarque, CrontroleNiv1, CrontroleNiv2, CrontroleNiv3, CrontroleNiv4,
        /// <summary>
        /// TypeMedia defaults to RepCommon.TypeMedia.Aucun, and its Valeur must name a member of
        /// that enum.
        /// </summary>
        CrontroleRFS, DoubleLigne, RFSPolaris, ShowroomOnly, TypeMedia,
    }
}
