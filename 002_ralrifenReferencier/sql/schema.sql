-- Schéma de la base de l'ERP utilisée par le plug-in Referencier : les tables, colonnes et fonctions que ses requêtes
-- et les stand-ins de l'hôte lisent ou écrivent. psql -f schema.sql sur une base vide.

-- Comme dans la base de l'ERP, les codes et libellés que les requêtes comparent en minuscules ignorent la casse (citext).
CREATE EXTENSION IF NOT EXISTS citext;
CREATE EXTENSION IF NOT EXISTS unaccent;

-- Les paramètres de l'hôte enregistrés dans la base (ParamLocation.InDataBase), par leur nom.
CREATE TABLE parametre (
    nom varchar(100) PRIMARY KEY,
    valeur text
);

CREATE TABLE param_referencier (
    no_param_referencier bigserial PRIMARY KEY,
    libelle varchar(100),
    no_fournisseur bigint,
    options text
);

CREATE TABLE monnaies (
    no_monnaies bigserial PRIMARY KEY,
    code varchar(3),
    taux numeric(18,6) NOT NULL DEFAULT 1
);

CREATE TABLE magasin (
    no_magasin bigserial PRIMARY KEY,
    code_magasin varchar(20) UNIQUE,
    libelle varchar(100),
    no_monnaies bigint
);

CREATE TABLE ref_magasin (
    no_ref_magasin bigserial PRIMARY KEY,
    no_param_referencier bigint,
    code_magasin varchar(20),
    no_magasin bigint
);

CREATE TABLE collection (
    no_collection bigserial PRIMARY KEY,
    code_collection varchar(20),
    libelle varchar(100) NOT NULL DEFAULT '',
    date_debut date,
    date_fin date
);

CREATE TABLE ref_collection (
    no_ref_collection bigserial PRIMARY KEY,
    no_param_referencier bigint,
    code_collection varchar(20),
    no_collection bigint
);

CREATE TABLE niveau1 (no_niveau1 bigserial PRIMARY KEY, code varchar(20), libelle citext);
CREATE TABLE niveau2 (no_niveau2 bigserial PRIMARY KEY, code varchar(20), libelle citext);
CREATE TABLE niveau3 (no_niveau3 bigserial PRIMARY KEY, code varchar(20), libelle citext);
CREATE TABLE niveau4 (no_niveau4 bigserial PRIMARY KEY, code varchar(20), libelle citext);

CREATE TABLE libtaille (
    no_libtaille bigserial PRIMARY KEY,
    libelle varchar(20),
    ordre integer NOT NULL DEFAULT 0
);

CREATE TABLE modele (
    no_modele bigserial PRIMARY KEY,
    code_modele citext,
    libelle citext,
    no_marque bigint,
    no_groupe_taxe bigint NOT NULL DEFAULT 1,
    no_classification bigint,
    no_sous_famille bigint GENERATED ALWAYS AS (no_classification) STORED,
    no_categorie1 bigint, no_categorie2 bigint, no_categorie3 bigint, no_categorie4 bigint,
    no_grille_taille bigint, no_pays bigint, no_etiquette bigint,
    codedouane varchar(40) NOT NULL DEFAULT '', zonage varchar(40) NOT NULL DEFAULT '',
    garantielegale varchar(40) NOT NULL DEFAULT '', garantiedure varchar(40) NOT NULL DEFAULT '',
    ecotaxeht numeric(18,4), poids integer NOT NULL DEFAULT 0, encombrement integer NOT NULL DEFAULT 0,
    volume integer[], coderef integer, quarantaine integer NOT NULL DEFAULT 0
);

CREATE TABLE critmod (
    no_critmod bigserial PRIMARY KEY,
    no_modele bigint,
    libelle varchar(100),
    pm boolean NOT NULL DEFAULT false,
    no_collection bigint,
    no_niveau1 bigint,
    no_niveau2 bigint,
    no_niveau3 bigint,
    no_niveau4 bigint,
    no_saison bigint, tag varchar(50) NOT NULL DEFAULT '', zonage varchar(40) NOT NULL DEFAULT '',
    vrac boolean NOT NULL DEFAULT false, coderef integer, no_sequencephoto bigint,
    no_colisgrille bigint, no_colisgrille1 bigint, no_colisgrille2 bigint, no_colisgrille3 bigint, no_colisgrille4 bigint,
    quarantaine integer NOT NULL DEFAULT 0
);

CREATE TABLE code (
    no_code bigserial PRIMARY KEY,
    code varchar(40),
    typecode integer NOT NULL DEFAULT 0,
    annulation boolean NOT NULL DEFAULT false,
    type integer NOT NULL DEFAULT 1 -- type : 1 EAN, 2 code interne, 3 code bizarre, 4 doublon (RepCommon.TTypeDeCode)
);

CREATE TABLE critcode (
    no_code bigint,
    no_critmod bigint,
    no_libtaille bigint,
    no_dispotaille bigint
);

CREATE TABLE article (
    no_article bigserial PRIMARY KEY,
    no_critmod bigint,
    no_libtaille bigint,
    no_magasin bigint,
    pa_hc numeric(18,4) NOT NULL DEFAULT 0,
    pva numeric(18,4),
    pvaht numeric(18,4),
    stock integer NOT NULL DEFAULT 0,
    pa numeric(18,4) NOT NULL DEFAULT 0,
    pamp numeric(18,4) NOT NULL DEFAULT 0,
    qsm integer NOT NULL DEFAULT 0
);

CREATE TABLE detvte (
    no_detvte bigserial PRIMARY KEY,
    no_article bigint,
    qt_vte integer,
    maj integer NOT NULL DEFAULT 2,
    date_vte date,
    no_magasin bigint,
    pv numeric(18,4),
    no_sous_famille bigint,
    no_vendeur bigint
);

CREATE TABLE mvtmagasin (
    no_mvtmagasin bigserial PRIMARY KEY,
    maj integer NOT NULL DEFAULT 2,
    typeent integer,
    annulation boolean NOT NULL DEFAULT false,
    datevaleur date,
    no_magasin bigint,
    no_magasin_lie bigint,
    type_mvt varchar(20),
    libelle varchar(100)
);

CREATE TABLE mvtlig (
    no_mvtlig bigserial PRIMARY KEY,
    no_mvtmagasin bigint,
    no_critmod bigint
);

CREATE TABLE mvtdet (
    no_mvtdet bigserial PRIMARY KEY,
    no_mvtlig bigint,
    no_article bigint,
    qt_mvt integer,
    no_libtaille bigint,
    pa numeric(18,4)
);

-- Fichiers importés (Extracteur.AddControlFile).
CREATE TABLE controle_fichier (
    no_controle_fichier bigserial PRIMARY KEY,
    nom_fichier varchar(255),
    type_import bigint,
    no_param_referencier bigint,
    date_import timestamp
);

-- Commandes fournisseur : les réceptions sur commande (MetierRecCde) les retrouvent par leur tag.
CREATE TABLE entcde (
    no_entcde bigserial PRIMARY KEY,
    tag varchar(50),
    no_magasin bigint,
    no_fournisseur bigint,
    no_collection bigint,
    date_cde date,
    type_cde varchar(20),
    libelle varchar(100),
    date_creation timestamp NOT NULL DEFAULT now(), -- l'exportation EDI prend les commandes créées depuis sa dernière exécution
    entmulti bigint
);

CREATE TABLE ligcde (
    no_ligcde bigserial PRIMARY KEY,
    no_entcde bigint,
    no_critmod bigint,
    no_libtaille bigint,
    qte integer NOT NULL DEFAULT 0,
    pa numeric(18,4),
    pv numeric(18,4),
    date_liv date,
    pa_hc numeric(18,4),
    qte_confirmee integer,
    date_confirmee date
);

-- Bons d'entrée en stock (MetierEntrer, MetierRecCde) : en-têtes, lignes par critère, détails par taille.
CREATE TABLE entmvt (
    no_entmvt bigserial PRIMARY KEY,
    code_ent bigint,
    entmulti bigint,
    flag_type integer NOT NULL DEFAULT 0,
    no_magasin bigint,
    no_fournisseur bigint,
    no_collection bigint,
    no_entcde bigint,
    date_ent date,
    libelle varchar(100),
    tag varchar(50),
    memo text,
    frais numeric(18,4) NOT NULL DEFAULT 0,
    coef_pa numeric(18,6) NOT NULL DEFAULT 1,
    maj integer NOT NULL DEFAULT 2,
    annulation boolean NOT NULL DEFAULT false,
    cloture boolean NOT NULL DEFAULT false
);

CREATE TABLE ligmvt (
    no_ligmvt bigserial PRIMARY KEY,
    no_entmvt bigint,
    no_critmod bigint
);

CREATE TABLE detmvt (
    no_detmvt bigserial PRIMARY KEY,
    no_ligmvt bigint,
    no_article bigint,
    no_libtaille bigint,
    qt_liv integer NOT NULL DEFAULT 0,
    pa_hc numeric(18,4) NOT NULL DEFAULT 0,
    pa numeric(18,4) NOT NULL DEFAULT 0,
    pv numeric(18,4) NOT NULL DEFAULT 0,
    pvht numeric(18,4) NOT NULL DEFAULT 0,
    no_monnaies2 bigint,
    pa_hc2 numeric(18,4) NOT NULL DEFAULT 0,
    pa2 numeric(18,4) NOT NULL DEFAULT 0,
    pv2 numeric(18,4) NOT NULL DEFAULT 0,
    pvht2 numeric(18,4) NOT NULL DEFAULT 0
);

-- Plans de solde ou de promotion (MetierSolde) : en-tête, magasins, prix ou pourcentage par article et démarque.
CREATE TABLE soldeentete (
    no_soldeentete bigserial PRIMARY KEY,
    date_debut date,
    date_fin date,
    ndemarque integer NOT NULL DEFAULT 1,
    periode1 integer NOT NULL DEFAULT 0,
    periode2 integer NOT NULL DEFAULT 0,
    periode3 integer NOT NULL DEFAULT 0,
    periode4 integer NOT NULL DEFAULT 0,
    periode5 integer NOT NULL DEFAULT 0,
    promotion boolean NOT NULL DEFAULT false,
    internet boolean NOT NULL DEFAULT false,
    magasin boolean NOT NULL DEFAULT false,
    code varchar(20) NOT NULL DEFAULT '',
    libelle varchar(100) NOT NULL DEFAULT '',
    typearrondi integer NOT NULL DEFAULT 0
);

CREATE TABLE soldemagasin (
    no_soldemagasin bigserial PRIMARY KEY,
    no_soldeentete bigint,
    no_magasin bigint,
    coche boolean NOT NULL DEFAULT false
);

CREATE TABLE soldeprix (
    no_soldeprix bigserial PRIMARY KEY,
    no_soldeentete bigint,
    no_article bigint,
    demarque integer,
    pvs numeric(18,4),
    pourcentage numeric(9,4)
);

-- Référentiels (ICategorie1..4, ISaison, IMarque, ISous_Famille, ITailleGrille) : une ligne crée ou met à jour la ligne de son code.
CREATE TABLE categorie1 (no_categorie1 bigserial PRIMARY KEY, code_categorie1 varchar(20), libelle varchar(100));
CREATE TABLE categorie2 (no_categorie2 bigserial PRIMARY KEY, code_categorie2 varchar(20), libelle varchar(100));
CREATE TABLE categorie3 (no_categorie3 bigserial PRIMARY KEY, code_categorie3 varchar(20), libelle varchar(100));
CREATE TABLE categorie4 (no_categorie4 bigserial PRIMARY KEY, code_categorie4 varchar(20), libelle varchar(100));
CREATE TABLE saison (no_saison bigserial PRIMARY KEY, code_saison varchar(20), libelle varchar(100));
CREATE TABLE marque (no_marque bigserial PRIMARY KEY, code_marque varchar(20), nom citext);
CREATE TABLE sous_famille (no_sous_famille bigserial PRIMARY KEY, code_sous_famille varchar(20), libelle varchar(100),
    no_groupe_taxe bigint, no_etiquette bigint, t_coderef integer NOT NULL DEFAULT 0);
CREATE TABLE grille_taille (no_grille_taille bigserial PRIMARY KEY, code_grille_taille varchar(20), libelle varchar(100));
-- Les tailles de chaque grille.
CREATE TABLE grille_taille_libtaille (no_grille_taille bigint, no_libtaille bigint);

-- Commandes (ICommande, ICommandeTwo) et leurs acquittements (IAcquittementCde), transferts (ITransfert), ventes (IVente),
-- inventaires (IInventaireBarres) : les tables des inventaires.
CREATE TABLE inventaire (
    no_inventaire bigserial PRIMARY KEY,
    no_magasin bigint,
    date_inventaire date,
    libelle varchar(100)
);

CREATE TABLE inventairedet (
    no_inventairedet bigserial PRIMARY KEY,
    no_inventaire bigint,
    no_article bigint,
    qte integer NOT NULL DEFAULT 0
);

-- Clients, disponibilités par taille, grilles de colis, budgets et objectifs, chèques cadeaux, réservations,
-- descriptions internet des modèles (les changements de modèle déplacent critcode et article).
CREATE TABLE client (
    no_client bigserial PRIMARY KEY,
    no_magasin bigint,
    code_client varchar(20),
    nom varchar(100),
    prenom varchar(100),
    adresse varchar(200),
    code_postal varchar(10),
    ville varchar(100),
    telephone varchar(30),
    email varchar(100)
);

CREATE TABLE dispotaille (
    no_dispotaille bigserial PRIMARY KEY,
    no_critmod bigint,
    no_libtaille bigint,
    libellefour varchar(40) NOT NULL DEFAULT '',
    ftaille numeric(18,4),
    typedispo integer NOT NULL DEFAULT 0,
    stockfourn integer NOT NULL DEFAULT 0,
    datedispo timestamp,
    t_lastmodif timestamp
);

CREATE TABLE colisgrille (
    no_colisgrille bigserial PRIMARY KEY,
    libelle varchar(100),
    poids numeric(18,3),
    longueur integer,
    largeur integer,
    hauteur integer
);

CREATE TABLE budget (
    no_budget bigserial PRIMARY KEY,
    no_magasin bigint,
    date_debut date,
    date_fin date,
    montant numeric(18,4)
);

CREATE TABLE objectif (
    no_objectif bigserial PRIMARY KEY,
    no_magasin bigint,
    date_debut date,
    date_fin date,
    montant numeric(18,4)
);

CREATE TABLE chequecad (
    no_chequecad bigserial PRIMARY KEY,
    numero varchar(40),
    no_magasin bigint,
    montant numeric(18,4),
    date_emission date,
    date_validite date
);

CREATE TABLE reservation (
    no_reservation bigserial PRIMARY KEY,
    no_magasin bigint,
    no_client bigint,
    no_article bigint,
    qte integer,
    date_reservation date
);

CREATE TABLE descriptioninternet (
    no_descriptioninternet bigserial PRIMARY KEY,
    no_modele bigint,
    no_site bigint,
    libelle varchar(100),
    description text
);

-- Importation des modèles (IModeleNew : liste du showroom tmpmodele) et création des modèles du showroom
-- (UtilitaireTmpModele, MetierModele). Les tables des référentiels, dispotaille et colisgrille sont celles d'au-dessus.
-- La classification des modèles est la sous-famille (modele.no_classification ; no_sous_famille en est l'autre nom).
CREATE VIEW classification AS SELECT no_sous_famille AS no_classification, code_sous_famille AS code, libelle, t_coderef FROM sous_famille;
CREATE FUNCTION classLibelle(integer, text) RETURNS text LANGUAGE sql AS 'SELECT $2';
CREATE FUNCTION getnomclassification(bigint) RETURNS text[] LANGUAGE sql AS 'SELECT ARRAY(SELECT libelle FROM sous_famille WHERE no_sous_famille = $1)';
-- Le texte sans ses accents ; le code de référence du critère, ou celui du modèle quand le critère n'en a pas.
CREATE FUNCTION polaris_unaccent(text) RETURNS text LANGUAGE sql AS 'SELECT unaccent($1)';
CREATE FUNCTION coderef(integer, integer) RETURNS text LANGUAGE sql AS 'SELECT COALESCE($2, $1)::text';
-- Correspondances du référencier : le code du fichier et l'élément de l'ERP (NULL : à compléter), ou son libellé.
CREATE TABLE ref_saison (no_ref_saison bigserial PRIMARY KEY, no_param_referencier bigint, code_saison varchar(20), no_saison bigint);
CREATE TABLE ref_sous_famille (no_ref_sous_famille bigserial PRIMARY KEY, no_param_referencier bigint, code_sous_famille varchar(20), no_sous_famille bigint);
CREATE TABLE ref_marque (no_ref_marque bigserial PRIMARY KEY, no_param_referencier bigint, code_marque varchar(20), no_marque bigint);
CREATE TABLE ref_categorie1 (no_ref_categorie1 bigserial PRIMARY KEY, no_param_referencier bigint, code_categorie1 varchar(20), no_categorie1 bigint);
CREATE TABLE ref_categorie2 (no_ref_categorie2 bigserial PRIMARY KEY, no_param_referencier bigint, code_categorie2 varchar(20), no_categorie2 bigint);
CREATE TABLE ref_categorie3 (no_ref_categorie3 bigserial PRIMARY KEY, no_param_referencier bigint, code_categorie3 varchar(20), no_categorie3 bigint);
CREATE TABLE ref_categorie4 (no_ref_categorie4 bigserial PRIMARY KEY, no_param_referencier bigint, code_categorie4 varchar(20), no_categorie4 bigint);
CREATE TABLE ref_niveau1 (no_ref_niveau1 bigserial PRIMARY KEY, no_param_referencier bigint, code_niveau1 varchar(20), libelle varchar(100));
CREATE TABLE ref_niveau2 (no_ref_niveau2 bigserial PRIMARY KEY, no_param_referencier bigint, code_niveau2 varchar(20), libelle varchar(100));
CREATE TABLE ref_niveau3 (no_ref_niveau3 bigserial PRIMARY KEY, no_param_referencier bigint, code_niveau3 varchar(20), libelle varchar(100));
CREATE TABLE ref_niveau4 (no_ref_niveau4 bigserial PRIMARY KEY, no_param_referencier bigint, code_niveau4 varchar(20), libelle varchar(100));
CREATE TABLE ref_taille (no_ref_taille bigserial PRIMARY KEY, no_param_referencier bigint, code_taille varchar(20), libelle varchar(20));
CREATE TABLE ref_rfs_modele (no_modele bigint, no_ref_sous_famille bigint);
CREATE TABLE pays (no_pays bigserial PRIMARY KEY, pays varchar(100), province varchar(100) NOT NULL DEFAULT '');
CREATE TABLE fournisseur (no_fournisseur bigserial PRIMARY KEY, nom varchar(100), quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE lienfourmarque (no_fournisseur bigint, no_marque bigint);
-- Les propriétés des modèles (propriete1..60) et des critères (propriete1..40).
DO $$
BEGIN
    FOR i IN 1..60 LOOP
        EXECUTE format('ALTER TABLE modele ADD COLUMN propriete%s varchar(100) NOT NULL DEFAULT ''''', i);
    END LOOP;
    FOR i IN 1..40 LOOP
        EXECUTE format('ALTER TABLE critmod ADD COLUMN propriete%s varchar(100) NOT NULL DEFAULT ''''', i);
    END LOOP;
END $$;
-- Liste du showroom : un modèle importé (JSON de IModeleNew.StructureModele) jusqu'à sa création ; datemodele la demande.
CREATE TABLE tmpmodele (
    no_tmpmodele bigserial PRIMARY KEY,
    modele jsonb,
    dateinsert timestamp,
    datemodification timestamp,
    datemodele timestamp,
    groupinsert varchar(100),
    no_fournisseur bigint,
    no_classification bigint,
    no_collection bigint,
    no_marque bigint,
    no_critmod bigint,
    no_modele bigint,
    auto_importation boolean NOT NULL DEFAULT false,
    iscde boolean NOT NULL DEFAULT false,
    erreur text,
    quarantaine integer NOT NULL DEFAULT 0
);
CREATE TABLE tmpmodelecde (no_entcde bigint, no_tmpmodele bigint);
-- Photos des critères (MetierSequencePhoto).
CREATE TABLE sequencephoto (no_sequencephoto bigserial PRIMARY KEY, quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE photo (no_photo bigserial PRIMARY KEY, nom varchar(255), md5 varchar(32), size integer, typemedia integer, donnees bytea, quarantaine integer NOT NULL DEFAULT 0);
CREATE TABLE listesequencephoto (no_sequencephoto bigint, no_photo bigint, index integer);
-- Messages système (UMessage) et profils abonnés aux alertes.
CREATE TABLE profil (no_profil bigserial PRIMARY KEY, nom varchar(100));
CREATE TABLE profil_alerte (no_profil bigint, typeinfosyst integer);
CREATE TABLE umessage (no_umessage bigserial PRIMARY KEY, expediteur varchar(100), destinataires text, sujet varchar(255), resume text, corps text, piecesjointes text);
