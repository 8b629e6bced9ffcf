/*
 * Compares a model being imported with what the database already holds, through two checks that
 * update the shared stModele structure as they run. _ControleModification reads one critmod row
 * together with its model, country, level, size-grid and property columns. It sets the ModifModele
 * and ModifCritmod flags and copies stored ids back into stModele. It then calls _CalculPhoto and
 * reports whether anything changed. _ControlGencod looks up the model's barcodes across the target
 * stores and sets DejaImporter when every code already exists with a matching size, critmod and
 * article in each store.
 */
using logger;
using ralrifen_GestionStock.Metier.BaseSetup;
using mellaNia.Common;
using mellaNia.Utilitaire;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace mellaNia.Importateur
{
	public partial class IModeleNew :
		Extracteur,
		IModeleRef
	{
		private bool _ControleModification(
			ContexteMetier contextemetier,
			long no_critmod,
			IModeleNew.StructureModele stModele)
		{
			// Column order matters: the query places the 60 model properties at reader indices 38
			// to 97 and the 40 critmod properties at 98 to 137, which the GetString(37 + index)
			// and GetString(97 + index) loops rely on.
			StringBuilder proprietesModele = new StringBuilder();
			int i;
			for (i = 1; i <= 60; ++i)
				proprietesModele.Append(", m.propriete" + i.ToString());
			StringBuilder proprietesCritmod = new StringBuilder();
			for (i = 1; i <= 40; ++i)
				proprietesCritmod.Append(", c.propriete" + i.ToString());
			bool isNull = false;
			long? noColisGrille = new long?();
			// If no row comes back, the callback never runs, the flags keep their prior values,
			// and noColisGrille stays null with isNull false.
			contextemetier.SQLReader(string.Format("SELECT c.no_collection, c.no_saison, c.libelle, m.code_modele, m.libelle, m.no_sous_famille, m.no_categorie1, m.no_categorie2, m.no_categorie3, m.no_categorie4, n1.libelle, n2.libelle, n3.libelle, n4.libelle, m.no_grille_taille, c.pm, m.no_modele, c.no_critmod, c.no_sequencephoto, c.tag, c.vrac, c.no_colisgrille, m.encombrement, m.poids, m.volume, m.ecotaxeht, c.zonage, m.zonage, m.codedouane, m.no_pays, polaris_unaccent(COALESCE(p.pays, '')), n1.no_niveau1, n2.no_niveau2, n3.no_niveau3, n4.no_niveau4,g.libelle,m.garantielegale,m.garantiedure{1}{2}  FROM critmod AS c LEFT JOIN modele AS m USING(no_modele) LEFT JOIN pays as p USING(no_pays) LEFT JOIN niveau1 AS n1 USING(no_niveau1) LEFT JOIN niveau2 AS n2 USING(no_niveau2) LEFT JOIN niveau3 AS n3 USING(no_niveau3) LEFT JOIN niveau4 AS n4 USING(no_niveau4) LEFT JOIN grille_taille as g USING(no_grille_taille) WHERE c.no_critmod = '{0}'", (object)no_critmod, (object)proprietesModele.ToString(), (object)proprietesCritmod.ToString()), data =>
			{
				// Model-level change test; codedouane is compared case-insensitively and every
				// other field exactly.
				stModele.ModifModele = stModele.Code_Modele != data.DataReader.GetString(3)
					|| stModele.LibelleModele != data.DataReader.GetString(4)
					|| stModele.Classification.No != data.DataReader.GetInt64(5)
					|| stModele.Categorie1.No != data.DataReader.GetInt64(6)
					|| stModele.Categorie2.No != data.DataReader.GetInt64(7)
					|| stModele.Categorie3.No != data.DataReader.GetInt64(8)
					|| stModele.Categorie4.No != data.DataReader.GetInt64(9)
					|| stModele.ZoneModele != data.DataReader.GetString(27)
					|| stModele.CodeDouane.ToLower() != data.DataReader.GetString(28).ToLower()
					|| stModele.garantielegale != data.DataReader.GetString(36)
					|| stModele.garantiedure != data.DataReader.GetString(37);
				for (int index = 1; index <= 60; ++index)
					stModele.ModifModele |= stModele.ProprieteModele[index - 1] != data.DataReader.GetString(37 + index);
				// A null stored country is never treated as a change, whatever the imported
				// country is.
				if (!data.DataReader.IsDBNull(29))
				{
					if (stModele.Pays.No != data.DataReader.GetInt64(29))
						stModele.ModifModele = true;
				}
				// m.volume is read as an integer array; when it is null it becomes {0, 0, 0}, so
				// the imported dimensions must be "0" to match.
				int[] dimensions = null;
				if (!data.DataReader.IsDBNull(24))
					dimensions = (int[]) data.DataReader.GetValue(24);
				else
					dimensions = new int[3];
				// When an imported level label matches the stored one, the stored level id is
				// adopted; a mismatch leaves No untouched and makes ModifCritmod true below.
				if (stModele.Niveau1.LibellePolaris == data.DataReader.GetString(10))
					stModele.Niveau1.No = new long?(data.DataReader.GetInt64(31));
				if (stModele.Niveau2.LibellePolaris == data.DataReader.GetString(11))
					stModele.Niveau2.No = new long?(data.DataReader.GetInt64(32));
				if (stModele.Niveau3.LibellePolaris == data.DataReader.GetString(12))
					stModele.Niveau3.No = new long?(data.DataReader.GetInt64(33));
				if (stModele.Niveau4.LibellePolaris == data.DataReader.GetString(13))
					stModele.Niveau4.No = new long?(data.DataReader.GetInt64(34));
				stModele.ModifCritmod = stModele.LibelleCritere != data.DataReader.GetString(2)
					|| stModele.TagCritere != data.DataReader.GetString(19)
					|| stModele.Collection.No != data.DataReader.GetInt64(0)
					|| stModele.Saison.No != data.DataReader.GetInt64(1)
					|| stModele.Niveau1.LibellePolaris != data.DataReader.GetString(10)
					|| stModele.Niveau2.LibellePolaris != data.DataReader.GetString(11)
					|| stModele.Niveau3.LibellePolaris != data.DataReader.GetString(12)
					|| stModele.Niveau4.LibellePolaris != data.DataReader.GetString(13)
					|| stModele.Vrac.GetValueOrDefault() != data.DataReader.GetBoolean(20)
					|| stModele.Indices != data.DataReader.GetString(22)
					|| stModele.Poids != data.DataReader.GetString(23)
					|| stModele.ZoneCritmod != data.DataReader.GetString(26);
				// Each dimension is compared as text; for example, stored {120, 40, 30} matches
				// only Longueurs "120", Largeurs "40" and Hauteurs "30".
				if (dimensions != null)
					stModele.ModifCritmod = stModele.ModifCritmod || stModele.Longueurs != Convert.ToString(dimensions[0]) || stModele.Largeurs != Convert.ToString(dimensions[1]) || stModele.Hauteurs != Convert.ToString(dimensions[2]);
				for (int index = 1; index <= 40; ++index)
					stModele.ModifCritmod |= stModele.ProprieteCritmod[index - 1] != data.DataReader.GetString(97 + index);
				// When ecotaxe is imported, a null stored value counts as 0 and any difference,
				// including a null imported value, flags the model; otherwise the stored value (0
				// if null) replaces the imported one.
				if (this._InfoImportation[ChampDImportation.ecotaxe].Actif)
				{
					Decimal ecotaxe = new Decimal();
					if (!data.DataReader.IsDBNull(25))
						ecotaxe = data.DataReader.GetDecimal(25);
					stModele.ModifModele = stModele.ModifModele || ecotaxe != stModele.Ecotaxe;
				}
				else
				{
					Decimal ecotaxe = new Decimal();
					if (!data.DataReader.IsDBNull(25))
						ecotaxe = data.DataReader.GetDecimal(25);
					stModele.Ecotaxe = new Decimal?(ecotaxe);
				}
				// The stored colis grid id is kept aside because GrilleColis.No is resolved from
				// its imported label after the query and then compared with it.
				noColisGrille = new long?();
				if (!data.DataReader.IsDBNull(21))
				{
					isNull = false;
					noColisGrille = new long?(data.DataReader.GetInt64(21));
				}
				else
					isNull = true;
				// Stored ids and flags overwrite the structure unconditionally; GetInt64 and
				// GetBoolean throw on DBNull, so columns 14 to 17 must be filled.
				stModele.GrilleTaille.No = new long?(data.DataReader.GetInt64(14));
				stModele.GrilleTaille.LibellePolaris = data.DataReader.GetString(35);
				stModele.Pm = new bool?(data.DataReader.GetBoolean(15));
				stModele.No_Modele = new long?(data.DataReader.GetInt64(16));
				stModele.No_CritMod = new long?(data.DataReader.GetInt64(17));
				if (!data.DataReader.IsDBNull(18))
				{
					stModele.No_SequencePhoto = new long?(data.DataReader.GetInt64(18));
				}
				else
				{
					stModele.No_SequencePhoto = new long?();
				}
			});
			// Each of the five colis grids with a non-empty supplier label has its id resolved by
			// label, but only GrilleColis is compared with the stored row below.
			if (stModele.GrilleColis.LibelleFourn != null && stModele.GrilleColis.LibelleFourn != "")
			{
				stModele.GrilleColis.No = MetierColis.LoadFromColisGrilleLibelle(contextemetier, stModele.GrilleColis.LibelleFourn).GetColisGrilleNoColisGrille();
			}
			if (stModele.GrilleColis1.LibelleFourn != null && stModele.GrilleColis1.LibelleFourn != "")
			{
				stModele.GrilleColis1.No = MetierColis.LoadFromColisGrilleLibelle(contextemetier, stModele.GrilleColis1.LibelleFourn).GetColisGrilleNoColisGrille();
			}
			if (stModele.GrilleColis2.LibelleFourn != null && stModele.GrilleColis2.LibelleFourn != "")
			{
				stModele.GrilleColis2.No = MetierColis.LoadFromColisGrilleLibelle(contextemetier, stModele.GrilleColis2.LibelleFourn).GetColisGrilleNoColisGrille();
			}
			if (stModele.GrilleColis3.LibelleFourn != null && stModele.GrilleColis3.LibelleFourn != "")
			{
				stModele.GrilleColis3.No = MetierColis.LoadFromColisGrilleLibelle(contextemetier, stModele.GrilleColis3.LibelleFourn).GetColisGrilleNoColisGrille();
			}
			if (stModele.GrilleColis4.LibelleFourn != null && stModele.GrilleColis4.LibelleFourn != "")
			{
				stModele.GrilleColis4.No = MetierColis.LoadFromColisGrilleLibelle(contextemetier, stModele.GrilleColis4.LibelleFourn).GetColisGrilleNoColisGrille();
			}
			bool modifCritmod;
			// Critmod counts as changed if it already was, if the stored grid id differs from the
			// resolved one, or, when the stored id is null, if a grid was resolved; for example,
			// stored 12 and resolved 12 means no change, while stored null and resolved 7 means a
			// change.
			if (!stModele.ModifCritmod)
			{
				if (!isNull)
					modifCritmod = stModele.GrilleColis.No != noColisGrille;
				else
					modifCritmod = stModele.GrilleColis.No.HasValue;
			}
			else
				modifCritmod = true;
			stModele.ModifCritmod = modifCritmod;
			// After the comparison, the stored grid id replaces the resolved one, so
			// GrilleColis.No reflects the database rather than the import.
			if (!isNull)
			{
				stModele.GrilleColis.No = noColisGrille;
			}
			else
			{
				stModele.GrilleColis.No = new long?();
			}
			// Runs after the row is read, so stModele already holds the stored model, critmod and
			// photo sequence ids.
			this._CalculPhoto(contextemetier, stModele);
			// The result is true when any of ModifModele, ModifPhoto or ModifCritmod is set.
			if (!stModele.ModifModele && !stModele.ModifPhoto)
				return stModele.ModifCritmod;
			return true;
		}

		/// <summary>
		/// Decides whether the model's barcodes are already fully imported, stores the answer in
		/// stModele.DejaImporter and returns it.
		/// </summary>
		private bool _ControlGencod(
			ContexteMetier contextemetier,
			List<string> listegencod,
			IModeleNew.StructureModele stModele)
		{
			string magasins = "";
			// Target stores are the model's own store list when it has one, otherwise
			// _ListMagasin; an empty IN list raises PAS_MAGASIN_DANS_DROIT_UTILISATEUR.
			if (stModele.NoMagasins.Count > 0)
				magasins = StringSQL.GenerationIN(stModele.NoMagasins.Select(x => x.No.Value).ToList());
			else
				magasins = StringSQL.GenerationIN(this._ListMagasin);
			if (magasins == "")
				throw new UEG_Exception((int)CodeRetourErreur.PAS_MAGASIN_DANS_DROIT_UTILISATEUR, Array.Empty<object>());
			// Code type precedence is CodePolaris, then CodeBizarre, then CodeDoublon, with GENCOD
			// as the default when none is set.
			TTypeDeCode typeDeCode = TTypeDeCode.GENCOD;
			if (this._InfoImportation[OptionImportion.CodePolaris].TBool == mellaNia.Common.TBool.True)
				typeDeCode = TTypeDeCode.POLARIS;
			else if (this._InfoImportation[OptionImportion.CodeBizarre].TBool == mellaNia.Common.TBool.True)
				typeDeCode = TTypeDeCode.INTERNE_M3E;
			else if (this._InfoImportation[OptionImportion.CodeDoublon].TBool == mellaNia.Common.TBool.True)
				typeDeCode = TTypeDeCode.AUTRE;
			InfoChamp infoChamp = this._InfoImportation[ChampDImportation.Taille];
			// With CodeDoublon set, a code attached to a different critmod is not counted as an
			// error.
			bool doublonSupport = this._InfoImportation[OptionImportion.CodeDoublon].TBool == mellaNia.Common.TBool.True;

			Dictionary<string, int> dictionary = new Dictionary<string, int>();
			int erreur = 0;
			// The left joins yield one row per code and matching article per store; a code with no
			// article in any target store still gives one row with a null no_article.
			contextemetier.SQLReader(string.Format("SELECT co.code, cc.no_libtaille, lt.libelle, a.no_article, cc.no_critmod FROM code AS co LEFT JOIN critcode AS cc ON(cc.no_code = co.no_code) LEFT JOIN libtaille AS lt ON(lt.no_libtaille = cc.no_libtaille) LEFT JOIN article AS a ON(a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin IN({2})) WHERE co.code IN({0}) AND co.type = '{1}'", (object)StringSQL.GenerationINCote(listegencod), (object)((int)typeDeCode), (object)magasins), data =>
			{
				string key = data.DataReader.GetString(0).Trim();
				// Returned codes that are absent from _Tailles are skipped and do not count toward
				// the found-code total.
				if (stModele._Tailles.ContainsKey(key))
				{
					// For Polaris codes with no imported size column, the stored size label is
					// adopted and the barcode cleared, so the size comparison below then passes.
					if (this._InfoImportation[OptionImportion.CodePolaris].TBool == mellaNia.Common.TBool.True && !infoChamp.Actif && !data.DataReader.IsDBNull(2))
					{
						stModele._Tailles[key].Taille = data.DataReader.GetString(2);
						stModele._Tailles[key].Gencod = "";
					}
					if (!dictionary.ContainsKey(key))
						dictionary.Add(key, 0);
					++dictionary[key];
					// A row counts as an error when it has no article, when its size label is null
					// or different, or when its critmod differs.
					if (data.DataReader.IsDBNull(3))
						++erreur;
					if (data.DataReader.IsDBNull(2) || data.DataReader.GetString(2) != stModele._Tailles[data.DataReader.GetString(0).Trim()].Taille)
						++erreur;
					long? noCritModLu = data.DataReader.IsDBNull(4) ? (long?)null : data.DataReader.GetInt64(4);
					if (noCritModLu != stModele.No_CritMod && !doublonSupport)
						++erreur;
				}
			});

			// Each code must have one row per distinct target store; for example, with 3 stores
			// and the article present in only 2, the code has 2 rows and counts as an error.
			foreach(int i in dictionary.Values)
			{
				if (i != (stModele.NoMagasins.Count > 0 ? stModele.NoMagasins.Select(x => x.No).Distinct().Count() : this._ListMagasin.Count))
				{
					erreur++;
				}
			}
			// DejaImporter requires every listed code to be found and no error; duplicate entries
			// in listegencod raise the expected count, so they prevent a match.
			stModele.DejaImporter = ((dictionary.Count == listegencod.Count) && (erreur==0));

			if (stModele.DejaImporter)
				return true;
			return false;
		}

	}
}
