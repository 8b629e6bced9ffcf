/*
 * Reads an EDIFACT interchange made of UNA/UNB, UNH, BGM … UNT and UNZ segments, and turns each
 * line item into one text record of double-quoted fields separated by semicolons. Each record is
 * handed to the extraction and header callbacks of the base LecteurFile. Traitement first reads
 * the separators from the UNA string, or uses the defaults. It then reopens the file and takes one
 * segment at a time from _ReadEDI, which hides escaped separators behind marker strings before
 * LigneEdi, Segment and ChampSegment split the segment into data elements and components. A step
 * counter enforces the opening order; after that, body segments fill a shared BuffChamp that LIN
 * and UNT flush through _Enregistrement. Control counts and references from UNB, UNH and BGM are
 * checked again at UNT and UNZ, and a finally block reports a message or interchange left open.
 */
using logger;
using LoadResources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace mellaNia.EDI
{
    /// <summary>
    /// Only Traitement is an override, and it does all the parsing. The nested classes are private
    /// helpers for that parse; the one public field, BonCde, is written during the parse.
    /// </summary>
    public class EanComD96A : mellaNia.Utilitaire.LecteurFile
    {
        /// <summary>
        /// Marker strings that _ReadEDI puts in place of a release character followed by a
        /// separator, so that a later Split on that separator does not cut through an escaped
        /// value. ChampSegment.Extraction turns each marker back into the bare separator it
        /// replaced.
        /// </summary>
        private static string TagTerminaison = "<Terminaison>";
        private static string TagDonnee = "<Donnee>";
        private static string TagElement = "<Element>";
        private static string TagDecimal = "<Decimal>";
        /// <summary>
        /// The doubled release character is replaced by this marker first in _ReadEDI, so a literal
        /// release character is not taken as escaping the separator after it.
        /// </summary>
        private static string TagSuspensif = "<Suspensif>";
        /// <summary>
        /// Order reference taken from the last RFF segment with qualifier ON or VN. It is written
        /// as the last field of order-type records. Within the parse it is only overwritten by a
        /// later RFF ON or VN, so it applies to every later line item and message.
        /// </summary>
        public string BonCde = "";

        /// <summary>
        /// Passes every argument to LecteurFile unchanged. The file name, encoding, import options,
        /// import type and callbacks that Traitement uses all come from that base.
        /// </summary>
        public EanComD96A(string NameFile, mellaNia.Common.InfoImportation InfoImportation, mellaNia.Utilitaire.LecteurFile.TraitmentEntete TraitmentEntete, mellaNia.Utilitaire.IExtracteur IExtracteur, mellaNia.Common.TImp TypeImport)
            : base(NameFile, InfoImportation, TraitmentEntete, IExtracteur, TypeImport)
        {
        }

        /// <summary>
        /// Always throws, so the first record that fails ends the whole parse. The wrapped
        /// exception gets one argument of the form "count - record", where count is the number of
        /// records the step switch had finished before the failing one.
        /// </summary>
        private void _BadLLigne(int cptligne, string ligne, Exception e)
        {
            // The original exception is passed as the inner exception, so its message and stack
            // stay available to whoever catches this one.
            throw new UEG_Exception(e, 16777338, new object[1]
            {
                string.Format("{0} - {1}", cptligne, ligne)
            });
        }

        /// <summary>
        /// The two end flags, finDeFichierNormal and finDeMessageNormal, are read in the finally
        /// block. An early return or an exception therefore still reports a message without UNT or
        /// an interchange without UNZ.
        /// </summary>
        protected override void Traitement(TemplateObjet.ProgressTraitment Source, mellaNia.Utilitaire.Extracteur Extracteur)
        {
            // Limits the wrong-message-type error to one report per message; every BGM met in the
            // body clears it again.
            bool erreurBgmSignalee = false;
            StreamReader streamReader = null;
            bool finDeFichierNormal = false;
            // Starts true because no message is open before the first BGM. _TraitmentBGM sets it
            // to false and UNT sets it back to true.
            bool finDeMessageNormal = true;
            EanComD96A.UNA una = null;
            // This first reader is used only to detect the UNA header and is closed right after.
            streamReader = new StreamReader(this._NameFile, this._Encoding());
            try
            {
                // Returns the separators declared by UNA, or the default set when the file does
                // not start with a nine-character UNA string.
                una = EanComD96A.UNA.Lecture(streamReader);
            }
            finally
            {
                streamReader.Close();
            }
            // A fresh reader starts again at the first character, so the main loop sees the UNA
            // segment itself and checks it at step 0.
            streamReader = new StreamReader(this._NameFile, this._Encoding());
            try
            {
                EanComD96A.BuffChamp BuffChamp = null;
                // BuffChamp is still null here; the copy constructor returns early on null, so the
                // first buffer starts with every field empty.
                this._InitChamp(ref BuffChamp);
                // Counts records that went through the step switch without an exception. It is
                // only used in the error text built by _BadLLigne. Later UNH records leave through
                // continue and are not counted.
                int cptLigne = 0;
                // Position in the opening sequence: 0 expects UNA, 1 UNB, 2 UNH, 3 BGM, and any
                // higher value means the message body. It grows after every record handled by the
                // switch, so once it passes 3 it stays in the default branch.
                int etape = 0;
                // Segments counted in the current message for the UNT check. UNH is not counted
                // when read, and UNT adds itself twice, which makes up for it. For UNH, BGM, one
                // body segment and UNT, the count is 1 at BGM, 2 at the body segment, then 3 and 4
                // at UNT, which matches a UNT total of 4.
                int nombreSegments = 0;
                // Counts BGM segments, that is, messages opened; UNZ must carry the same number.
                int nombreInterchange = 0;
                EanComD96A.LigneEdi ligneEdi = null;
                // Set by PGI and cleared by LIN. PRI segments that follow a PGI are reported and
                // ignored until the next line item starts.
                bool tagPGI = false;
                // True while a LIN has opened a line item that has not been written yet.
                // _Enregistrement only writes when it is true, and clears it.
                bool tagLIN = false;
                // Import type derived from the BGM of the current message. Body segments are
                // processed only while it equals the reader's own _TypeImport; UNZ is the one
                // exception.
                mellaNia.Common.TImp typeMessage = mellaNia.Common.TImp.Aucun;
                // Control references from UNB and UNH. UNZ and UNT must repeat them.
                string refInterchange = "";
                string refMessage = "";
                // A trailing fragment without a terminator is still returned by _ReadEDI and
                // handled like a segment. An empty result is skipped without touching the
                // counters.
                while (!streamReader.EndOfStream)
                {
                    // Gets one segment that includes its terminator, with escaped separators
                    // already replaced by markers and line breaks before it dropped.
                    string Ligne = this._ReadEDI(streamReader, una);
                    if (Ligne != "")
                    {
                        try
                        {
                            // A file that starts directly with UNB has no UNA. etape jumps to 1 so
                            // the same record is handled by the UNB case below, and the default
                            // separators from UNA.Lecture stay in force. A record shorter than
                            // three characters makes Substring throw, and the catch below reports
                            // it as a bad line.
                            if (etape == 0 && Ligne.Substring(0, 3).ToUpper() == "UNB")
                            {
                                ++etape;
                                this._IExtracteur.Message(LoadPack.Translate("Les sépateurs par défaut sont utilisés"));
                            }
                            switch (etape)
                            {
                                // Reached only when the first record is not UNB. Any record other
                                // than UNA is reported, but the step still advances, so the next
                                // record must be UNB.
                                case 0:
                                    if (Ligne.Substring(0, 3).ToUpper() != "UNA")
                                        this.MessageErr(LoadPack.StringFormat("Balise UNA/UNB attendue", new object[0]));
                                    break;
                                case 1:
                                    // With default separators, UNB+UNOC:3+S1+R1+X+REF' splits into
                                    // Segments[1] = [UNOC, 3], Segments[2] = [S1], Segments[3] =
                                    // [R1] and Segments[5] = [REF]. The reference in Segments[5]
                                    // is what UNZ must repeat.
                                    ligneEdi = EanComD96A.LigneEdi.Extraction(una, Ligne);
                                    if (ligneEdi.NomSegment == "UNB")
                                    {
                                        // The syntax version is the second component of the first
                                        // data element, and only 2, 3 or 4 are accepted. A
                                        // non-numeric value makes Convert throw, and the catch
                                        // reports the line.
                                        int version = Convert.ToInt32(ligneEdi.Segments[1].ChampSegments[1].Champ);
                                        if (version != 3 && version != 2 && version != 4)
                                            throw new UEG_Exception(16777337, new object[0]);
                                        // Expected sender and recipient come from the import
                                        // options; an empty option turns that check off.
                                        string idFournisseur = (string)this._InfoImportation[mellaNia.Common.OptionImportion.ID_Fourniseur].Donnee;
                                        string idClient = (string)this._InfoImportation[mellaNia.Common.OptionImportion.ID_Client].Donnee;
                                        if (idFournisseur != "" && idFournisseur != ligneEdi.Segments[2].ChampSegments[0].Champ)
                                        {
                                            this.MessageErr(LoadPack.StringFormat("Emetteur de l'interchange {0} n'est pas attendu", ligneEdi.Segments[2].ChampSegments[0].Champ));
                                            // Returning inside the try still runs the finally
                                            // block. No UNZ has been seen at this point, so the
                                            // missing end of file is reported as well.
                                            return;
                                        }
                                        if (idClient != "" && idClient != ligneEdi.Segments[3].ChampSegments[0].Champ)
                                        {
                                            this.MessageErr(LoadPack.StringFormat("Destinataire de l'interchange {0} n'est pas attendu", ligneEdi.Segments[3].ChampSegments[0].Champ));
                                            return;
                                        }
                                        refInterchange = ligneEdi.Segments[5].ChampSegments[0].Champ;
                                    }
                                    else
                                        throw new UEG_Exception(16777338, new object[1]
                                        {
                                            string.Format("{0} - {1}", "UNB", Ligne)
                                        });
                                    break;
                                case 2:
                                    // Message header: Segments[1] is the message reference that
                                    // UNT must repeat. Segments[2] is the message identifier,
                                    // whose components are type, version and release.
                                    ligneEdi = EanComD96A.LigneEdi.Extraction(una, Ligne);
                                    if (ligneEdi.NomSegment == "UNH")
                                    {
                                        refMessage = ligneEdi.Segments[1].ChampSegments[0].Champ;
                                        string Valeur = ligneEdi.Segments[2].ChampSegments[0].Champ;
                                        // Accepted only when the version is D and the release is
                                        // 96A or 01B, compared case-insensitively. ORDERS:D:96A:UN
                                        // passes; ORDERS:D:93A:UN is reported and then aborts the
                                        // parse.
                                        if (!(ligneEdi.Segments[2].ChampSegments[1].Champ.ToUpper() == "D") || !(ligneEdi.Segments[2].ChampSegments[2].Champ.ToUpper() == "96A") && !(ligneEdi.Segments[2].ChampSegments[2].Champ.ToUpper() == "01B"))
                                        {
                                            this.MessageErr(LoadPack.StringFormat("La version de {0} en {1}{2} n'est pas prise en charge par le programme", Valeur, ligneEdi.Segments[2].ChampSegments[1].Champ.ToUpper(), ligneEdi.Segments[2].ChampSegments[2].Champ.ToUpper()));
                                            throw new UEG_Exception(16777337, new object[0]);
                                        }
                                    }
                                    else
                                        throw new UEG_Exception(16777338, new object[1]
                                        {
                                            string.Format("{0} - {1}", "UNH", Ligne)
                                        });
                                    break;
                                case 3:
                                    // The record after UNH must be BGM, or _TraitmentBGM throws.
                                    // This BGM is the first segment counted toward the UNT total.
                                    typeMessage = this._TraitmentBGM(una, Ligne, ref nombreInterchange, ref finDeMessageNormal);
                                    ++nombreSegments;
                                    break;
                                default:
                                    // Every body segment is counted before it is parsed, including
                                    // UNT and later UNH segments; a following BGM resets the
                                    // count.
                                    ++nombreSegments;
                                    ligneEdi = EanComD96A.LigneEdi.Extraction(una, Ligne);
                                    // A new message inside the same interchange. Its reference
                                    // replaces refMessage, and tagLIN is cleared so nothing opened
                                    // before this header is written into the new message.
                                    if (ligneEdi.NomSegment == "UNH")
                                    {
                                        refMessage = ligneEdi.Segments[1].ChampSegments[0].Champ;
                                        string Valeur = ligneEdi.Segments[2].ChampSegments[0].Champ;
                                        if (!(ligneEdi.Segments[2].ChampSegments[1].Champ.ToUpper() == "D") || !(ligneEdi.Segments[2].ChampSegments[2].Champ.ToUpper() == "96A") && !(ligneEdi.Segments[2].ChampSegments[2].Champ.ToUpper() == "01B"))
                                        {
                                            this.MessageErr(LoadPack.StringFormat("La version de {0} en {1}{2} n'est pas prise en charge par le programme", Valeur, ligneEdi.Segments[2].ChampSegments[1].Champ.ToUpper(), ligneEdi.Segments[2].ChampSegments[2].Champ.ToUpper()));
                                            throw new UEG_Exception(16777337, new object[0]);
                                        }
                                        tagLIN = false;
                                        // continue skips both counters. etape is already past 3,
                                        // so body handling stays in force, and the BGM that must
                                        // follow resets nombreSegments.
                                        continue;
                                    }
                                    // A BGM inside the body restarts the segment count at 1 and
                                    // allows one new wrong-type report for the new message.
                                    if (ligneEdi.NomSegment == "BGM")
                                    {
                                        typeMessage = this._TraitmentBGM(una, Ligne, ref nombreInterchange, ref finDeMessageNormal);
                                        nombreSegments = 1;
                                        erreurBgmSignalee = false;
                                    }
                                    else if (this._TypeImport != typeMessage && ligneEdi.NomSegment != "UNZ")
                                    {
                                        finDeMessageNormal = true;
                                        if (!erreurBgmSignalee)
                                        {
                                            this.MessageErr(LoadPack.Translate("Le block BGM n'est pas du bon type"));
                                            erreurBgmSignalee = true;
                                        }
                                    }
                                    else
                                    {
                                        string Valeur;
                                        string qualifiant;
                                        switch (ligneEdi.NomSegment)
                                        {
                                            // These segments are accepted without a message but
                                            // add nothing to the record.
                                            case "UNS":
                                            case "BGM":
                                            case "CNT":
                                            case "CCI":
                                            case "CAV":
                                            case "PAC":
                                            case "PCI":
                                            case "LOC":
                                            case "GPS":
                                            case "GIN":
                                            case "TAX":
                                            case "TDT":
                                            case "TOD":
                                            case "MOA":
                                            case "MEA":
                                            case "EUP":
                                            case "ALI":
                                            case "HYN":
                                            case "HAN":
                                                break;
                                            // Closes the interchange. Segments[1] must equal the
                                            // number of BGM segments read and Segments[2] must
                                            // equal the UNB reference; a mismatch is only
                                            // reported. The return ends the parse with
                                            // finDeFichierNormal set, and any records after UNZ
                                            // are not read.
                                            case "UNZ":
                                                if (Convert.ToInt32(ligneEdi.Segments[1].ChampSegments[0].Champ) != nombreInterchange)
                                                    this.MessageErr(LoadPack.Translate("Le nombre d'interchange traité et le nombre de message attendu ne sont pas identique"));
                                                if (refInterchange != ligneEdi.Segments[2].ChampSegments[0].Champ)
                                                    this.MessageErr(LoadPack.Translate("Erreur sur le contrôle de l'interchange"));
                                                finDeFichierNormal = true;
                                                return;
                                            // Closes a message. This extra increment completes the
                                            // count explained at nombreSegments, and the reference
                                            // in Segments[2] must match UNH.
                                            case "UNT":
                                                ++nombreSegments;
                                                if (refMessage != ligneEdi.Segments[2].ChampSegments[0].Champ)
                                                    this.MessageErr(LoadPack.Translate("Erreur sur le contrôle de message"));
                                                // The last line item of the message is flushed here,
                                                // before the count check, so a count mismatch does
                                                // not hold back its record.
                                                this._Enregistrement(Source, ref tagLIN, ref BuffChamp, Extracteur);
                                                if (Convert.ToInt32(ligneEdi.Segments[1].ChampSegments[0].Champ) != nombreSegments)
                                                    this.MessageErr(LoadPack.Translate("Le nombre de message traité et le nombre de message attendu ne sont pas identique"));
                                                // The message counts as closed even after a reported
                                                // mismatch, so the next BGM or the finally block
                                                // does not report a missing UNT.
                                                finDeMessageNormal = true;
                                                break;
                                            // Segments[1] holds qualifier:value. Qualifiers 2, 69
                                            // and 63 set DateLiv, and 171 and 11 set DateBon.
                                            // Values are cut to their first 8 characters, so a
                                            // 12-character value keeps only its first 8. Unlisted
                                            // qualifiers are ignored without a message.
                                            case "DTM":
                                                Valeur = ligneEdi.Segments[1].ChampSegments[0].Champ;
                                                switch (Valeur)
                                                {
                                                    case "2":
                                                    case "69":
                                                    case "63":
                                                        BuffChamp.DateLiv = ligneEdi.Segments[1].ChampSegments[1].Champ;
                                                        if (BuffChamp.DateLiv.Length > 8)
                                                            BuffChamp.DateLiv = BuffChamp.DateLiv.Substring(0, 8);
                                                        break;
                                                    case "171":
                                                    case "11":
                                                        BuffChamp.DateBon = ligneEdi.Segments[1].ChampSegments[1].Champ;
                                                        if (BuffChamp.DateBon.Length > 8)
                                                            BuffChamp.DateBon = BuffChamp.DateBon.Substring(0, 8);
                                                        break;
                                                    // Qualifier 137 fills DateBon and also shortens a
                                                    // DateLiv already set to 8 characters.
                                                    case "137":
                                                        if (BuffChamp.DateLiv.Length > 8)
                                                            BuffChamp.DateLiv = BuffChamp.DateLiv.Substring(0, 8);
                                                        BuffChamp.DateBon = ligneEdi.Segments[1].ChampSegments[1].Champ;
                                                        if (BuffChamp.DateBon.Length > 8)
                                                            BuffChamp.DateBon = BuffChamp.DateBon.Substring(0, 8);
                                                        break;
                                                }
                                                break;
                                            // Only the DP party is kept: its identifier in
                                            // Segments[2] becomes Code_Magasin. The buffer copy
                                            // constructor carries it into every later line item of
                                            // the parse. The other listed qualifiers are ignored,
                                            // and an unlisted one is reported as unsupported.
                                            case "NAD":
                                                Valeur = ligneEdi.Segments[1].ChampSegments[0].Champ;
                                                switch (Valeur)
                                                {
                                                    case "SU":
                                                    case "BY":
                                                    case "IV":
                                                    case "UC":
                                                    case "MF":
                                                    case "VN":
                                                    case "PO":
                                                        break;
                                                    case "DP":
                                                        BuffChamp.Code_Magasin = ligneEdi.Segments[2].ChampSegments[0].Champ;
                                                        break;
                                                    default:
                                                        this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", ligneEdi.Segments[1].ChampSegments[0].Champ, Ligne));
                                                        break;
                                                }
                                                break;
                                            case "FTX":
                                                // A count check comes before each index, so FTX
                                                // segments too short for a branch are skipped
                                                // without a message.
                                                if (ligneEdi.Segments.Count <= 1)
                                                    break;
                                                Valeur = ligneEdi.Segments[1].ChampSegments[0].Champ;
                                                switch (Valeur)
                                                {
                                                    case "SUR":
                                                        break;
                                                    // AAI with subject SEA sets Collection from the text
                                                    // element Segments[4]. When that element is missing,
                                                    // Collection keeps its current value.
                                                    case "AAI":
                                                        if (ligneEdi.Segments.Count <= 3)
                                                            break;
                                                        if (ligneEdi.Segments[3].ChampSegments[0].Champ == "SEA")
                                                            BuffChamp.Collection = ligneEdi.Segments.Count > 4 ? ligneEdi.Segments[4].ChampSegments[0].Champ : BuffChamp.Collection;
                                                        else
                                                            this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", ligneEdi.Segments[3].ChampSegments[0].Champ, Ligne));
                                                        break;
                                                    // ACL with QLT sets Matiere from the fourth
                                                    // component of Segments[3], only when Matiere is
                                                    // still empty, so the first value wins.
                                                    case "ACL":
                                                        if (ligneEdi.Segments.Count <= 3)
                                                            break;
                                                        if (ligneEdi.Segments[3].ChampSegments[0].Champ != "QLT")
                                                            this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", ligneEdi.Segments[3].ChampSegments[0].Champ, Ligne));
                                                        else if (BuffChamp.Matiere == "" && ligneEdi.Segments[3].ChampSegments.Count >= 4)
                                                            BuffChamp.Matiere = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                        break;
                                                    // PRD with DIV sets Code_Rayon from Segments[4] when
                                                    // present, or leaves it unchanged.
                                                    case "PRD":
                                                        if (ligneEdi.Segments.Count <= 3)
                                                            break;
                                                        if (ligneEdi.Segments[3].ChampSegments[0].Champ != "DIV")
                                                            this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", ligneEdi.Segments[3].ChampSegments[0].Champ, Ligne));
                                                        else
                                                            BuffChamp.Code_Rayon = ligneEdi.Segments.Count > 4 ? ligneEdi.Segments[4].ChampSegments[0].Champ : BuffChamp.Code_Rayon;
                                                        break;
                                                    default:
                                                        this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", ligneEdi.Segments[1].ChampSegments[0].Champ, Ligne));
                                                        break;
                                                }
                                                break;
                                            // Currency details: the first component must be 2, or
                                            // the parse aborts. A currency other than EUR is only
                                            // reported, and processing continues.
                                            case "CUX":
                                                if (ligneEdi.Segments[1].ChampSegments[0].Champ != "2")
                                                {
                                                    this.MessageErr(LoadPack.StringFormat("Le fichier EDI n'est pas dans le monnaie de référence", new object[0]));
                                                    throw new UEG_Exception(16777337, new object[0]);
                                                }
                                                if (ligneEdi.Segments[1].ChampSegments[1].Champ.ToUpper() != "EUR")
                                                    this.MessageErr(LoadPack.StringFormat("La monnais n'est pas l'euro?!", new object[0]));
                                                break;
                                            // An unexpected PGI qualifier is reported, yet tagPGI
                                            // is set in every case.
                                            case "PGI":
                                                Valeur = ligneEdi.Segments[1].ChampSegments[0].Champ;
                                                if (Valeur != "2" && Valeur != "3")
                                                    this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", "PGI", Ligne));
                                                tagPGI = true;
                                                break;
                                            // Prices are skipped while tagPGI is set. Segments[1]
                                            // is then padded with empty components up to four, so
                                            // indexes 1 and 3 always exist. PRI+AAA:12.5' becomes
                                            // [AAA, 12.5, "", ""], and its empty fourth component
                                            // falls to the unsupported report.
                                            case "PRI":
                                                if (tagPGI)
                                                {
                                                    this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", "PRI", Ligne));
                                                    break;
                                                }
                                                while (ligneEdi.Segments[1].ChampSegments.Count < 4)
                                                    ligneEdi.Segments[1].ChampSegments.Add(new EanComD96A.ChampSegment());
                                                Valeur = ligneEdi.Segments[1].ChampSegments[0].Champ.ToUpper();
                                                switch (Valeur)
                                                {
                                                    // AAB prices are ignored without a message.
                                                    case "AAB":
                                                        break;
                                                    // AAA with a fourth component NTP, EUP or LIU sets
                                                    // Pa, and with SRP sets Pv. The price is the second
                                                    // component, copied as text without parsing.
                                                    case "AAA":
                                                        qualifiant = ligneEdi.Segments[1].ChampSegments[3].Champ.ToUpper();
                                                        switch (qualifiant)
                                                        {
                                                            case "NTP":
                                                            case "EUP":
                                                            case "LIU":
                                                                BuffChamp.Pa = ligneEdi.Segments[1].ChampSegments[1].Champ;
                                                                break;
                                                            case "SRP":
                                                                BuffChamp.Pv = ligneEdi.Segments[1].ChampSegments[1].Champ;
                                                                break;
                                                            default:
                                                                this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", ligneEdi.Segments[1].ChampSegments[3].Champ.ToUpper(), Ligne));
                                                                break;
                                                        }
                                                        break;
                                                    // AAE is kept only with SRP, and then also fills Pv;
                                                    // a later price segment overwrites an earlier one.
                                                    case "AAE":
                                                        if (ligneEdi.Segments[1].ChampSegments[3].Champ.ToUpper() == "SRP")
                                                            BuffChamp.Pv = ligneEdi.Segments[1].ChampSegments[1].Champ;
                                                        else
                                                            this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", ligneEdi.Segments[1].ChampSegments[3].Champ.ToUpper(), Ligne));
                                                        break;
                                                    // INF with DPR is the only source of Pvs, which
                                                    // appears only in the non-order record layout.
                                                    case "INF":
                                                        if (ligneEdi.Segments[1].ChampSegments[3].Champ.ToUpper() == "DPR")
                                                            BuffChamp.Pvs = ligneEdi.Segments[1].ChampSegments[1].Champ;
                                                        else
                                                            this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", ligneEdi.Segments[1].ChampSegments[3].Champ.ToUpper(), Ligne));
                                                        break;
                                                    default:
                                                        this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", ligneEdi.Segments[1].ChampSegments[0].Champ.ToUpper(), Ligne));
                                                        break;
                                                }
                                                break;
                                            // Starts a new line item. The previous item is flushed
                                            // first, so only values read after this LIN, plus
                                            // Code_Magasin, DateBon, DateLiv and BonCde, reach the
                                            // next record. Values put into the buffer before this
                                            // LIN are lost.
                                            case "LIN":
                                                tagPGI = false;
                                                this._Enregistrement(Source, ref tagLIN, ref BuffChamp, Extracteur);
                                                // Segments[3] holds code:type. For LIN+1++0001:EN'
                                                // the split gives Segments[3] = [0001, EN], so
                                                // Gencod becomes 0001. A type other than EN, UP or
                                                // SRV aborts the parse.
                                                Valeur = ligneEdi.Segments[3].ChampSegments[1].Champ.ToUpper();
                                                if (Valeur == "EN" || Valeur == "UP" || Valeur == "SRV")
                                                {
                                                    BuffChamp.Gencod = ligneEdi.Segments[3].ChampSegments[0].Champ;
                                                }
                                                else
                                                {
                                                    this.MessageErr(LoadPack.StringFormat("Format de codes barres \"{0}\" non supporté : {1}", ligneEdi.Segments[3].ChampSegments[1].Champ.ToUpper(), Ligne));
                                                    throw new UEG_Exception(16777337, new object[0]);
                                                }
                                                // Set only after Gencod is stored, so the item is
                                                // written by the next LIN or UNT.
                                                tagLIN = true;
                                                break;
                                            // Segments[2] holds identifier:type. Code_Modele, the
                                            // three categories, Taille and Color take the last
                                            // value seen, while Marque and Sous_Famille keep the
                                            // first.
                                            case "PIA":
                                                Valeur = ligneEdi.Segments[2].ChampSegments[1].Champ.ToUpper();
                                                switch (Valeur)
                                                {
                                                    case "HS":
                                                    case "IN":
                                                    case "CC":
                                                    case "ST":
                                                    case "SRV":
                                                        break;
                                                    case "SA":
                                                        BuffChamp.Code_Modele = ligneEdi.Segments[2].ChampSegments[0].Champ;
                                                        break;
                                                    case "GU":
                                                        if (BuffChamp.Marque == "")
                                                            BuffChamp.Marque = ligneEdi.Segments[2].ChampSegments[0].Champ;
                                                        break;
                                                    case "GS":
                                                    case "GN":
                                                        if (BuffChamp.Sous_Famille == "")
                                                            BuffChamp.Sous_Famille = ligneEdi.Segments[2].ChampSegments[0].Champ;
                                                        break;
                                                    case "CG":
                                                        BuffChamp.Categorie1 = ligneEdi.Segments[2].ChampSegments[0].Champ;
                                                        break;
                                                    case "GD":
                                                        BuffChamp.Categorie2 = ligneEdi.Segments[2].ChampSegments[0].Champ;
                                                        break;
                                                    case "MN":
                                                        BuffChamp.Categorie3 = ligneEdi.Segments[2].ChampSegments[0].Champ;
                                                        break;
                                                    case "SZ":
                                                        BuffChamp.Taille = ligneEdi.Segments[2].ChampSegments[0].Champ;
                                                        break;
                                                    case "CL":
                                                        BuffChamp.Color = ligneEdi.Segments[2].ChampSegments[0].Champ;
                                                        break;
                                                    // Type EN sets Filtre, which makes _Enregistrement
                                                    // drop this whole line item.
                                                    case "EN":
                                                        BuffChamp.Filtre = true;
                                                        break;
                                                    default:
                                                        this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", ligneEdi.Segments[2].ChampSegments[1].Champ.ToUpper(), Ligne));
                                                        break;
                                                }
                                                break;
                                            // Description segments: Segments[1] is the format
                                            // code, Segments[2] the characteristic code, and the
                                            // text is the fourth component of Segments[3]. Where a
                                            // Count >= 4 check is present, a shorter description
                                            // leaves the field as it was.
                                            case "IMD":
                                                Valeur = ligneEdi.Segments[1].ChampSegments[0].Champ.ToUpper();
                                                switch (Valeur)
                                                {
                                                    case "FC":
                                                    case "E":
                                                        break;
                                                    // Format A only fills Color or Code_Modele when
                                                    // still empty, so a value from an earlier PIA or IMD
                                                    // wins; other characteristic codes are ignored
                                                    // without a message.
                                                    case "A":
                                                        qualifiant = ligneEdi.Segments[2].ChampSegments[0].Champ.ToUpper();
                                                        switch (qualifiant)
                                                        {
                                                            case "35":
                                                                if (ligneEdi.Segments[3].ChampSegments.Count >= 4 && BuffChamp.Color == "")
                                                                    BuffChamp.Color = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                            case "DSC":
                                                            case "ANM":
                                                                if (ligneEdi.Segments[3].ChampSegments.Count >= 4 && BuffChamp.Code_Modele == "")
                                                                    BuffChamp.Code_Modele = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                        }
                                                        break;
                                                    // Format B fills Color when still empty, and
                                                    // overwrites LongueurJambe for code UP5.
                                                    case "B":
                                                        qualifiant = ligneEdi.Segments[2].ChampSegments[0].Champ.ToUpper();
                                                        switch (qualifiant)
                                                        {
                                                            case "35":
                                                                if (ligneEdi.Segments[3].ChampSegments.Count >= 4 && BuffChamp.Color == "")
                                                                    BuffChamp.Color = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                            case "UP5":
                                                                if (ligneEdi.Segments[3].ChampSegments.Count >= 4)
                                                                    BuffChamp.LongueurJambe = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                        }
                                                        break;
                                                    // Format C reports unknown characteristic codes,
                                                    // unlike A and B; an empty code is ignored without a
                                                    // message.
                                                    case "C":
                                                        qualifiant = ligneEdi.Segments[2].ChampSegments[0].Champ.ToUpper();
                                                        switch (qualifiant)
                                                        {
                                                            case "":
                                                                break;
                                                            case "35":
                                                                if (ligneEdi.Segments[3].ChampSegments.Count >= 4 && BuffChamp.Color == "")
                                                                    BuffChamp.Color = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                            // Taille and Collection are overwritten here, and
                                                            // set to empty when the description has fewer than
                                                            // four components.
                                                            case "98":
                                                                BuffChamp.Taille = ligneEdi.Segments[3].ChampSegments.Count < 4 ? "" : ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                            case "XX6":
                                                                BuffChamp.Collection = ligneEdi.Segments[3].ChampSegments.Count < 4 ? "" : ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                            // Matiere and Sous_Famille are only filled when
                                                            // still empty, so the first source wins.
                                                            case "TDS":
                                                                if (BuffChamp.Matiere == "" && ligneEdi.Segments[3].ChampSegments.Count >= 4)
                                                                    BuffChamp.Matiere = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                            case "TPE":
                                                                if (BuffChamp.Sous_Famille == "" && ligneEdi.Segments[3].ChampSegments.Count >= 4)
                                                                    BuffChamp.Sous_Famille = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                            default:
                                                                this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", ligneEdi.Segments[2].ChampSegments[0].Champ.ToUpper(), Ligne));
                                                                break;
                                                        }
                                                        break;
                                                    // Format D fills Sous_Famille when still empty,
                                                    // whatever the characteristic code.
                                                    case "D":
                                                        if (BuffChamp.Sous_Famille == "")
                                                            BuffChamp.Sous_Famille = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                        break;
                                                    // Format F covers the remaining item fields. Most of
                                                    // its codes overwrite the field; codes 2 and TPE
                                                    // fill it only when empty.
                                                    case "F":
                                                        qualifiant = ligneEdi.Segments[2].ChampSegments[0].Champ.ToUpper();
                                                        switch (qualifiant)
                                                        {
                                                            case "SB":
                                                            case "":
                                                                break;
                                                            case "35":
                                                                if (ligneEdi.Segments[3].ChampSegments.Count >= 4)
                                                                    BuffChamp.LongueurJambe = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                            case "FIC":
                                                                BuffChamp.LongueurJambe = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                            case "DSC":
                                                                BuffChamp.LargeurJambe = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                            case "ANM":
                                                                BuffChamp.LibelleModele = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                            case "TPE":
                                                                if (BuffChamp.Marque == "")
                                                                    BuffChamp.Marque = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                            case "SEA":
                                                                BuffChamp.Collection = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                            case "2":
                                                                if (BuffChamp.Sous_Famille == "")
                                                                    BuffChamp.Sous_Famille = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                            case "STE":
                                                                BuffChamp.Sous_Famille = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                            // Marque is replaced when it holds at most one
                                                            // character, so an empty or one-character brand set
                                                            // earlier gives way to the BRN text.
                                                            case "BRN":
                                                                if (BuffChamp.Marque.Length <= 1)
                                                                    BuffChamp.Marque = ligneEdi.Segments[3].ChampSegments[3].Champ;
                                                                break;
                                                            default:
                                                                this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", ligneEdi.Segments[2].ChampSegments[0].Champ.ToUpper(), Ligne));
                                                                break;
                                                        }
                                                        break;
                                                    default:
                                                        this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", ligneEdi.Segments[1].ChampSegments[0].Champ.ToUpper(), Ligne));
                                                        break;
                                                }
                                                break;
                                            // Quantities are kept only for the four order and
                                            // reception import types; for other types QTY is
                                            // ignored without a message.
                                            case "QTY":
                                                if (typeMessage != mellaNia.Common.TImp.Commande && typeMessage != mellaNia.Common.TImp.Reception && typeMessage != mellaNia.Common.TImp.RecCde && typeMessage != mellaNia.Common.TImp.CommandeTwo)
                                                    break;
                                                // A quantity with no unit, such as QTY+21:10', gets
                                                // PCE added as its third component, so it is treated
                                                // as a piece count.
                                                if (ligneEdi.Segments[1].ChampSegments.Count == 2)
                                                {
                                                    ligneEdi.Segments[1].ChampSegments.Add(new EanComD96A.ChampSegment());
                                                    ligneEdi.Segments[1].ChampSegments[2].Champ = "PCE";
                                                }
                                                Valeur = ligneEdi.Segments[1].ChampSegments[2].Champ;
                                                if (Valeur == "PCE")
                                                {
                                                    qualifiant = ligneEdi.Segments[1].ChampSegments[0].Champ;
                                                    // Only qualifiers 17, 21, 12, 192 and 193 are
                                                    // stored. Any other qualifier, or any unit other
                                                    // than PCE, is reported and ignored.
                                                    if (qualifiant == "17" || qualifiant == "21" || qualifiant == "12" || qualifiant == "192" || qualifiant == "193")
                                                        BuffChamp.Qte = ligneEdi.Segments[1].ChampSegments[1].Champ;
                                                    else
                                                        this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", ligneEdi.Segments[1].ChampSegments[0].Champ, Ligne));
                                                }
                                                else
                                                {
                                                    this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", ligneEdi.Segments[1].ChampSegments[2].Champ.ToUpper(), Ligne));
                                                }
                                                break;
                                            // ON and VN set the reader-wide BonCde rather than the
                                            // buffer, so the reference outlives the current line
                                            // item. SEA sets Collection for the current item only.
                                            case "RFF":
                                                Valeur = ligneEdi.Segments[1].ChampSegments[0].Champ.ToUpper();
                                                switch (Valeur)
                                                {
                                                    case "VA":
                                                    case "DQ":
                                                    case "PL":
                                                    case "GN":
                                                    case "SS":
                                                    case "YC1":
                                                        break;
                                                    case "ON":
                                                    case "VN":
                                                        this.BonCde = ligneEdi.Segments[1].ChampSegments[1].Champ;
                                                        break;
                                                    case "SEA":
                                                        BuffChamp.Collection = ligneEdi.Segments[1].ChampSegments[1].Champ;
                                                        break;
                                                    default:
                                                        this._IExtracteur.Message(LoadPack.StringFormat("Segment \"{0}\" non supporté : {1}", ligneEdi.Segments[1].ChampSegments[0].Champ.ToUpper(), Ligne));
                                                        break;
                                                }
                                                break;
                                            // Only packaging level 1 passes without a message; the
                                            // segment is not otherwise used.
                                            case "CPS":
                                                if (ligneEdi.Segments[1].ChampSegments[0].Champ != "1")
                                                    this._IExtracteur.Message(LoadPack.StringFormat("Descriteur CPS non supporté {0}", Ligne));
                                                break;
                                            // Unlisted segments are reported and otherwise
                                            // ignored, so the parse goes on.
                                            default:
                                                this._IExtracteur.Message(LoadPack.StringFormat("Le segment EDI {0} n'est pas pris en charge par le programme : {1}", ligneEdi.NomSegment, Ligne));
                                                break;
                                        }
                                    }
                                    break;
                            }
                            // Both counters move only after the record was handled without an
                            // exception; etape is what steers the opening sequence.
                            ++cptLigne;
                            ++etape;
                        }
                        catch (Exception ex)
                        {
                            // Every exception raised while handling the record is wrapped again
                            // with its position and text, including the UEG_Exceptions thrown
                            // above. _BadLLigne always throws, so the loop ends here and the
                            // finally block runs.
                            this._BadLLigne(cptLigne, Ligne, ex);
                        }
                    }
                }
            }
            finally
            {
                // Runs on normal end, after the early returns and on exceptions. The reader is
                // closed first; then a message opened by BGM without UNT, and an interchange
                // without UNZ, are each reported.
                streamReader.Close();
                if (!finDeMessageNormal)
                    this.MessageErr(LoadPack.StringFormat("Erreur de fin de message la ligne UNT n'a pas été traité", new object[0]));
                if (!finDeFichierNormal)
                    this.MessageErr(LoadPack.StringFormat("Erreur de fin de fichier la ligne UNZ n'a pas été traité", new object[0]));
            }
        }

        /// <summary>
        /// Parses a BGM and maps its document code in Segments[1] to an import type. Codes 25, 25E
        /// and 9 return the reader's own _TypeImport, so those messages are always processed. 351
        /// maps to RecCde, and 231 and 220 map to Commande; these are processed only when the
        /// reader was built with that type. Any other code, or a segment other than BGM, aborts the
        /// parse.
        /// </summary>
        private mellaNia.Common.TImp _TraitmentBGM(EanComD96A.UNA Una, string Ligne, ref int NombreInterchange, ref bool FinDeMessageNormal)
        {
            EanComD96A.LigneEdi ligneEdi = EanComD96A.LigneEdi.Extraction(Una, Ligne);
            if (ligneEdi.NomSegment == "BGM")
            {
                // A BGM that arrives while the previous message is still open means its UNT never
                // came; this is reported before the new message starts.
                if (!FinDeMessageNormal)
                    this.MessageErr(LoadPack.StringFormat("Erreur de fin de message la ligne UNT n'a pas été traité", new object[0]));
                string typeDocument = ligneEdi.Segments[1].ChampSegments[0].Champ;
                string numeroDocument = ligneEdi.Segments[2].ChampSegments[0].Champ;
                // Each BGM counts as one message for the UNZ check and marks the message open
                // until UNT.
                ++NombreInterchange;
                FinDeMessageNormal = false;
                switch (typeDocument)
                {
                    case "25":
                    case "25E":
                    case "9":
                        return this._TypeImport;
                    case "351":
                        return mellaNia.Common.TImp.RecCde;
                    case "231":
                    case "220":
                        return mellaNia.Common.TImp.Commande;
                    default:
                        this.MessageErr(LoadPack.StringFormat("Format \"{0}\" non supporté : {1}", typeDocument, Ligne));
                        throw new UEG_Exception(16777337, new object[0]);
                }
            }
            else
                throw new UEG_Exception(16777338, new object[1]
                {
                    string.Format("{0} - {1}", "BGM", Ligne)
                });
        }

        private void _InitChamp(ref EanComD96A.BuffChamp BuffChamp)
        {
            // The new buffer keeps Code_Magasin, DateBon and DateLiv from the old one, or starts
            // empty when the old one is null.
            BuffChamp = new EanComD96A.BuffChamp(BuffChamp);
        }

        /// <summary>
        /// Writes the pending line item, if there is one, and always starts a new buffer. Nothing
        /// is written when no LIN opened an item since the last flush, or when Filtre was set.
        /// tagLIN is cleared every time, so two calls in a row write at most one record.
        /// </summary>
        private void _Enregistrement(TemplateObjet.ProgressTraitment Source, ref bool TagLIN, ref EanComD96A.BuffChamp BuffChamp, mellaNia.Utilitaire.Extracteur Extracteur)
        {
            if (TagLIN && !BuffChamp.Filtre)
            {
                // The layout follows the reader's _TypeImport, not the message's BGM type. Both
                // are equal here because segments of messages with another type never reach LIN or
                // UNT handling.
                string Chaine = BuffChamp.ReturnChaine(this._TypeImport, this.BonCde);
                // The same record goes first to the base class field extraction with the
                // Extracteur, then to the header callback with the progress source.
                this._ExtactionChamps(Chaine, Extracteur);
                try
                {
                    this._TraitmentEntete(Source, Chaine);
                }
                catch
                {
                    throw;
                }
            }
            // Clearing the flag and renewing the buffer happen after the write, so the carried
            // fields come from the item just written.
            TagLIN = false;
            this._InitChamp(ref BuffChamp);
        }

        /// <summary>
        /// Reads one segment, character by character, up to and including its terminator.
        /// Characters are appended one at a time, so very long segments are built slowly but
        /// completely.
        /// </summary>
        private string _ReadEDI(StreamReader File, EanComD96A.UNA UNA)
        {
            char[] chars = new char[1];
            string str = "";
            int nombreSuspensifs = 0;
            while (File.Read(chars, 0, 1) != 0)
            {
                str += chars[0].ToString();
                // Counts an unbroken run of release characters. A terminator ends the segment only
                // after an even run: with defaults, ?' continues the segment and ??' ends it.
                if (chars[0] == UNA.Suspensif)
                    ++nombreSuspensifs;
                if (chars[0] == UNA.Terminaison && (nombreSuspensifs & 1) == 0)
                    break;
                // A CR or LF empties what was read so far, which drops line breaks between
                // segments. Any text read before a line break in the same call is discarded with
                // it.
                if (chars[0] == '\n' || chars[0] == '\r')
                    str = "";
                // Any other character breaks the run, so only release characters right before a
                // separator count toward escaping it.
                if (chars[0] != UNA.Suspensif)
                    nombreSuspensifs = 0;
            }
            // Escaped pairs become markers, with the doubled release character replaced first.
            // With defaults, ABC?+D becomes ABC<Donnee>D, so splitting on + keeps it whole, while
            // ??+ becomes <Suspensif>+ and the + stays a real separator.
            return str.Replace(UNA.Suspensif.ToString() + UNA.Suspensif.ToString(), EanComD96A.TagSuspensif).Replace(UNA.Suspensif.ToString() + UNA.Terminaison.ToString(), EanComD96A.TagTerminaison).Replace(UNA.Suspensif.ToString() + UNA.Donnee.ToString(), EanComD96A.TagDonnee).Replace(UNA.Suspensif.ToString() + UNA.Element.ToString(), EanComD96A.TagElement).Replace(UNA.Suspensif.ToString() + UNA.Decimal.ToString(), EanComD96A.TagDecimal);
        }

        /// <summary>
        /// Holds the values of one line item as text while its segments are read. All fields start
        /// empty, so the emptiness checks in Traitement can tell whether a value was already set.
        /// Filtre marks an item that must not be written.
        /// </summary>
        private class BuffChamp
        {
            public bool Filtre = false;
            public string Code_Modele = "";
            public string LibelleModele = "";
            public string Matiere = "";
            public string Color = "";
            public string LongueurJambe = "";
            public string LargeurJambe = "";
            public string Code_Rayon = "";
            public string Sous_Famille = "";
            public string Taille = "";
            public string Gencod = "";
            public string Pa = "";
            public string Pv = "";
            public string Pvs = "";
            public string Marque = "";
            public string Collection = "";
            public string Categorie1 = "";
            public string Categorie2 = "";
            public string Categorie3 = "";
            public string Code_Magasin = "";
            public string Qte = "";
            public string DateLiv = "";
            public string DateBon = "";

            public BuffChamp()
            {
            }

            /// <summary>
            /// Carries only the store code and the two dates from the previous buffer, since they
            /// come from the message header and apply to all its line items. Every other field,
            /// Filtre included, starts at its default.
            /// </summary>
            public BuffChamp(EanComD96A.BuffChamp BuffChamp)
            {
                if (BuffChamp == null)
                    return;
                this.Code_Magasin = BuffChamp.Code_Magasin;
                this.DateBon = BuffChamp.DateBon;
                this.DateLiv = BuffChamp.DateLiv;
            }

            /// <summary>
            /// Builds one record as double-quoted fields separated by semicolons. The four order
            /// and reception types give eight fields: DateBon, Code_Magasin, Gencod, Qte, Pa, Pv,
            /// DateLiv and BonCde. Every other type gives eighteen item-description fields.
            /// </summary>
            public string ReturnChaine(mellaNia.Common.TImp TypeImport, string BonCde)
            {
                StringBuilder sb = new StringBuilder();
                switch (TypeImport)
                {
                    case mellaNia.Common.TImp.Commande:
                    case mellaNia.Common.TImp.Reception:
                    case mellaNia.Common.TImp.RecCde:
                    case mellaNia.Common.TImp.CommandeTwo:
                        sb.Append("\"");
                        sb.Append(this.DateBon);
                        sb.Append("\";\"");
                        // Quotes inside text fields are doubled, so a Code_Magasin of A"B is
                        // written "A""B". Gencod, quantities, prices, dates and BonCde are written
                        // exactly as read.
                        sb.Append(this.Code_Magasin.Replace("\"", "\"\""));
                        sb.Append("\";\"");
                        sb.Append(this.Gencod);
                        sb.Append("\";\"");
                        sb.Append(this.Qte);
                        sb.Append("\";\"");
                        sb.Append(this.Pa);
                        sb.Append("\";\"");
                        sb.Append(this.Pv);
                        sb.Append("\";\"");
                        sb.Append(this.DateLiv);
                        sb.Append("\";\"");
                        sb.Append(BonCde);
                        sb.Append("\"");
                        break;
                    default:
                        // Field order here is Code_Modele, LibelleModele, Matiere, Color,
                        // LongueurJambe, LargeurJambe, Code_Rayon, Sous_Famille, Taille, Gencod,
                        // Pa, Pv, Pvs, Marque, Collection and then the three categories.
                        sb.Append("\"");
                        sb.Append(this.Code_Modele.Replace("\"", "\"\""));
                        sb.Append("\";\"");
                        sb.Append(this.LibelleModele.Replace("\"", "\"\""));
                        sb.Append("\";\"");
                        sb.Append(this.Matiere.Replace("\"", "\"\""));
                        sb.Append("\";\"");
                        sb.Append(this.Color.Replace("\"", "\"\""));
                        sb.Append("\";\"");
                        sb.Append(this.LongueurJambe.Replace("\"", "\"\""));
                        sb.Append("\";\"");
                        sb.Append(this.LargeurJambe.Replace("\"", "\"\""));
                        sb.Append("\";\"");
                        sb.Append(this.Code_Rayon.Replace("\"", "\"\""));
                        sb.Append("\";\"");
                        sb.Append(this.Sous_Famille.Replace("\"", "\"\""));
                        sb.Append("\";\"");
                        sb.Append(this.Taille.Replace("\"", "\"\""));
                        sb.Append("\";\"");
                        sb.Append(this.Gencod);
                        sb.Append("\";\"");
                        sb.Append(this.Pa);
                        sb.Append("\";\"");
                        sb.Append(this.Pv);
                        sb.Append("\";\"");
                        sb.Append(this.Pvs);
                        sb.Append("\";\"");
                        sb.Append(this.Marque.Replace("\"", "\"\""));
                        sb.Append("\";\"");
                        sb.Append(this.Collection.Replace("\"", "\"\""));
                        sb.Append("\";\"");
                        sb.Append(this.Categorie1.Replace("\"", "\"\""));
                        sb.Append("\";\"");
                        sb.Append(this.Categorie2.Replace("\"", "\"\""));
                        sb.Append("\";\"");
                        sb.Append(this.Categorie3.Replace("\"", "\"\""));
                        sb.Append("\"");
                        break;
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Holds the five separators declared by a UNA service string: component separator
        /// (Element), data element separator (Donnee), decimal mark, release character (Suspensif)
        /// and segment terminator (Terminaison).
        /// </summary>
        private class UNA
        {
            public readonly char Element;
            public readonly char Donnee;
            public readonly char Decimal;
            public readonly char Suspensif;
            public readonly char Terminaison;

            /// <summary>
            /// Reads fixed positions 3 to 8 of the string and skips position 7, which is a space in
            /// the default. The string must start with UNA in any letter case and have at least
            /// nine characters, or an exception is thrown.
            /// </summary>
            public UNA(string Ligne)
            {
                if (!(Ligne.Substring(0, 3).ToUpper() == "UNA"))
                    throw new UEG_Exception(16777338, new object[1]
                    {
                        string.Format("{0} - {1}", "UNA", Ligne)
                    });
                this.Element = Ligne[3];
                this.Donnee = Ligne[4];
                this.Decimal = Ligne[5];
                this.Suspensif = Ligne[6];
                this.Terminaison = Ligne[8];
            }

            /// <summary>
            /// Default separators: component :, data element +, decimal ., release ? and terminator
            /// '.
            /// </summary>
            public UNA()
                : this("UNA:+.? '")
            {
            }

            /// <summary>
            /// Reads up to nine characters from the reader's current position. When fewer than nine
            /// come back, or they do not start with UNA, the default separators are returned.
            /// Either way the characters read are consumed, so the caller must reopen or rewind the
            /// file to read them again.
            /// </summary>
            public static EanComD96A.UNA Lecture(StreamReader File)
            {
                char[] chars = new char[9];
                if (File.Read(chars, 0, 9) == 9)
                {
                    string Ligne = "";
                    foreach (char ch in chars)
                        Ligne += ch.ToString();
                    if (Ligne.Substring(0, 3).ToUpper() == "UNA")
                        return new EanComD96A.UNA(Ligne);
                }
                return new EanComD96A.UNA();
            }

            /// <summary>
            /// Opens the file with the given encoding only for the UNA check, and closes it even
            /// when reading throws.
            /// </summary>
            public static EanComD96A.UNA Lecture(string Fichier, Encoding Encoding)
            {
                StreamReader File = new StreamReader(Fichier, Encoding);
                try
                {
                    return EanComD96A.UNA.Lecture(File);
                }
                finally
                {
                    File.Close();
                }
            }
        }

        /// <summary>
        /// One segment split into data elements. Segments[0] holds the tag, so Segments[n] is the
        /// n-th data element after it, and its ChampSegments are that element's components.
        /// </summary>
        private class LigneEdi
        {
            /// <summary>
            /// Text after the first terminator. _ReadEDI stops at the terminator, so this is
            /// normally empty.
            /// </summary>
            public string Commentaire = "";

            public List<EanComD96A.Segment> Segments;

            /// <summary>
            /// Tag of the segment, such as LIN. Returns an empty string instead of throwing when
            /// the lists are missing, so comparisons in Traitement just fall through.
            /// </summary>
            public string NomSegment
            {
                get
                {
                    string str = "";
                    try
                    {
                        str = this.Segments[0].ChampSegments[0].Champ;
                    }
                    catch
                    {
                    }
                    return str;
                }
            }

            public static EanComD96A.LigneEdi Extraction(EanComD96A.UNA UNA, string Ligne)
            {
                EanComD96A.LigneEdi ligneEdi = new EanComD96A.LigneEdi();
                // Escaped terminators are already markers here and do not split the segment; only
                // the part before the first terminator is parsed.
                string[] strArray = Ligne.Split(UNA.Terminaison);
                if (strArray.Length > 1)
                    ligneEdi.Commentaire = strArray[1];
                ligneEdi.Segments = EanComD96A.Segment.Extraction(UNA, strArray[0]);
                return ligneEdi;
            }
        }

        private class Segment
        {
            public List<EanComD96A.ChampSegment> ChampSegments;

            /// <summary>
            /// Splits on the data element separator. Consecutive separators give empty elements, so
            /// positions stay fixed: LIN+1++X gives an empty element at index 2 and X at index 3.
            /// </summary>
            public static List<EanComD96A.Segment> Extraction(EanComD96A.UNA UNA, string Ligne)
            {
                List<EanComD96A.Segment> segmentList = new List<EanComD96A.Segment>();
                foreach (string donnee in Ligne.Split(UNA.Donnee))
                {
                    EanComD96A.Segment segment = new EanComD96A.Segment();
                    segment.ChampSegments = EanComD96A.ChampSegment.Extraction(UNA, donnee);
                    segmentList.Add(segment);
                }
                return segmentList;
            }
        }

        /// <summary>
        /// One component value, with markers already turned back into the literal characters.
        /// </summary>
        private class ChampSegment
        {
            public string Champ = "";

            /// <summary>
            /// Splits on the component separator, then replaces each marker by the single character
            /// it was made from. ABC&lt;Donnee&gt;D yields ABC+D, and &lt;Suspensif&gt; yields one
            /// release character.
            /// </summary>
            public static List<EanComD96A.ChampSegment> Extraction(EanComD96A.UNA UNA, string Ligne)
            {
                List<EanComD96A.ChampSegment> champSegmentList = new List<EanComD96A.ChampSegment>();
                foreach (string str in Ligne.Split(UNA.Element))
                {
                    EanComD96A.ChampSegment champSegment = new EanComD96A.ChampSegment();
                    champSegment.Champ = str.Replace(EanComD96A.TagTerminaison, UNA.Terminaison.ToString()).Replace(EanComD96A.TagDonnee, UNA.Donnee.ToString()).Replace(EanComD96A.TagElement, UNA.Element.ToString()).Replace(EanComD96A.TagDecimal, UNA.Decimal.ToString()).Replace(EanComD96A.TagSuspensif, UNA.Suspensif.ToString());
                    champSegmentList.Add(champSegment);
                }
                return champSegmentList;
            }
        }
    }
}
