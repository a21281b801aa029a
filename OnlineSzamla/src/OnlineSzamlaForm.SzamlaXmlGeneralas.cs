/*
 * Builds online invoice data XML documents from invoice rows in the database and queues them,
 * Base64-encoded, in onlineSzamlaXMLList for sending. OnlineSzamlaXMLGeneral first loads the
 * invoices waiting in ONLINEST, the history tables, the lookup tables and the item lines. It then
 * walks the invoices from aktSzamlaSor, resolving modification references, supplier and customer
 * data as of each invoice's creation time, line amounts, discounts and VAT summaries. State kept
 * on the form (szamlakDT, sztetelDT, aktSzamlaSor, onlineSzamlaXMLList, szamlaKeresek,
 * elozmenyesSzamlak and the token stopwatch) lets a later call resume where this one stopped.
 * Invoices that already have a transaction ID go to szamlaKeresek for a status query instead, and
 * the method calls itself in Tovabbi mode to fill a batch while the token still has time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Quameno.Properties;

namespace Quameno {
    public partial class OnlineSzamlaForm : Form {
        /// <summary>
        /// Returns Rendben when the queued XMLs (or status queries) are ready to send, Kilep when
        /// there is nothing to do or a referenced invoice blocks processing, and Ujra or a logged
        /// error when a status update in ONLINEST fails. Invoice-level problems are reported
        /// through XmlHiba and the loop moves on, so one bad invoice does not stop the others.
        /// </summary>
        private HibaTipus OnlineSzamlaXMLGeneral() {
            // hiba is the shared error text filled by the history and validation helpers through
            // ref parameters; it is cleared so an earlier message does not make the first check
            // below fail.
            hiba = null;

            // Only a fresh query (Lekerdez) or a follow-up fill of the same batch (Tovabbi)
            // reloads the data; in any other mode the szamlakDT and sztetelDT kept from the
            // previous call are reused and the loop resumes at aktSzamlaSor.
            if (szamlaLekerTipus == SzamlaLekerTipus.Lekerdez || szamlaLekerTipus == SzamlaLekerTipus.Tovabbi) {
                esemenyListBox.Items.Add("Számlák legyűjtése");
                // Builds a comma-separated list of invoice IDs to exclude from the query: those
                // already turned into XML, those waiting for a status query, and those deferred
                // because of their references. For example XMLs for 5 and 7 plus a pending query
                // for 9 give "5,7,9".
                var tmpStr = "";
                if (onlineSzamlaXMLList.Count > 0)
                    tmpStr = String.Join(",", onlineSzamlaXMLList.Select(x => x.szamlaID.ToString()).ToArray());
                if (szamlaKeresek.Count > 0)
                    tmpStr += (tmpStr != "" ? "," : "") + String.Join(",", szamlaKeresek.Select(x => x.szamlaID.ToString()).ToArray());
                if (elozmenyesSzamlak.Count > 0)
                    tmpStr += (tmpStr != "" ? "," : "") + String.Join(",", elozmenyesSzamlak.Select(x => x.ToString()).ToArray());
                // With tombID set, TOP limits the result to the package size: the full
                // csomagSzamlaDb for utility batches, otherwise what is left of it, e.g. 100 minus
                // 30 already generated gives TOP 70. In batch mode only status 'K' rows are
                // picked; a single invoice also matches S, F, E and B. The one parameter is
                // szamlaID when given, else tombID. UTCCreTime shifts CreTime by the server's
                // current hour offset, and SzlaHivOnSzlaStat carries the online status of the
                // referenced invoice.
                szamlakDT = MyData.Lekerdezes(@"
                    SELECT" + (tombID != null ? " TOP " + (kozuzemiKoteg ? csomagSzamlaDb : csomagSzamlaDb - onlineSzamlaXMLList.Count) : "") + @" SZAMLAK.SzamlaID, SZAMLAK.Szszam, SZAMLAK.Szkelt, SZAMLAK.Tkelt, ISNULL(SZAMLAK.Storno,0) AS 'Storno',
                           SZAMLAK.CreTime, VEVO.VevoID, VEVO.VevoNev, VEVO.Adoszam, VAROSOK.VarosID,
                           VAROSOK.VarosIrsz, VAROSOK.VarosNev, VAROSOK.Kerulet, UTCAK.UtcaID, UTCAK.CsakNev, 
                           UTCAK.UtcaNev, KOZTERTP.KoztertpID, KOZTERTP.KoztertpNv, VEVO.Cim, VEVO.vcimveg,
                           ISNULL(SZAMLAK.DevizaID, 1) AS 'DevizaID', ISNULL(SZAMLAK.Stornozott, 0) AS 'Stornozott', SZLATOMB.TombAfa, SZLATOMB.TombJel, 
                           SZLATOMB.Kozuzemi, SZAMLAKV.HaviMegtak, SZAMLAKV.HaviMegta2, SZAMLAK.Fizhat, 
                           DEVIZA.DevizaJel, SZAMLAK.Eszolgal, SZAMLAK.Netto, SZAMLAK.AFA, SZAMLAK.Brutto,
                           VEVO.VCsopID, SZAMLAKV.Zona, SZAMLAK.KpVevonev, VEVO.VevoNevF,
                           SZAMLAKV.Tkelt1, SZAMLAKV.Tkelt2, SZAMLAK.Arfolyam, SZAMLAK.DevizaErt, ISNULL(SZAMLAK.Kedvezmeny, 0) AS 'Kedvezmeny',
                           ISNULL(RIPORTOS.MennyisegT, 4) AS 'MennyisegT', ISNULL(RIPORTOS.EgysegarT, 4) AS 'EgysegarT', ISNULL(RIPORTOS.ErtekT, 2) AS 'ErtekT',
                           ORSZAG.OrszagID, ORSZAG.AbevKod, ORSZAG.EUtag, FIZMODOK.NAVPayment, VEVO.CsAzon, 
                           SZLAHIV_SZAMLAK.Szszam AS 'SzlaHivSzszam', DATEADD(HOUR, DATEDIFF(HOUR, GETDATE(), GETUTCDATE()), SZAMLAK.CreTime) AS 'UTCCreTime',
                           RIPORTOK.Egyszeru, (SELECT ONLINEST.OnSzlaStat FROM ONLINEST WHERE ONLINEST.SzamlaID = SZLAHIV_SZAMLAK.SzamlaID AND CAST(ONLINEST.CreTime AS date) >= '2018.07.01') AS 'SzlaHivOnSzlaStat',
                           SZAMLAKV.Veg, ONLINEST.OnSzlaTrID, PROGRAMS.Prgtitle, SZAMLAK.VerzioSzam, SZAMLAK.KulonAFA, SZAMLAK.TombID, SZLATOMB.MegbizoID, ISNULL(SZAMLAK.Kerekites,0) AS 'Kerekites', ISNULL(VEVO.Ebesorol, 'N') AS 'Ebesorol'
                    FROM ONLINEST
                         INNER JOIN SZAMLAK ON SZAMLAK.SzamlaID = ONLINEST.SzamlaID
                         INNER JOIN VEVO ON VEVO.VevoID = ISNULL(SZAMLAK.Fizeto,SZAMLAK.VevoID)
                         INNER JOIN SZLATOMB ON SZLATOMB.TombID = SZAMLAK.TombID
			     LEFT JOIN VAROSOK ON VAROSOK.VarosID = VEVO.VarosID
                         LEFT JOIN ORSZAG ON ORSZAG.OrszagID = VAROSOK.OrszagID
                         LEFT JOIN UTCAK ON UTCAK.UtcaID = VEVO.UtcaID
                         LEFT JOIN KOZTERTP ON KOZTERTP.KoztertpID = UTCAK.KoztertpID
                         LEFT JOIN SZAMLAKV ON SZAMLAKV.SzamlaID = SZAMLAK.SzamlaID
	                     LEFT JOIN FIZMODOK ON FIZMODOK.FizmodId = SZAMLAK.FizmodID
	                     LEFT JOIN DEVIZA ON DEVIZA.DevizaID = ISNULL(SZAMLAK.DevizaID, 1)
                         LEFT JOIN RIPORTOS ON RIPORTOS.RiportosID = SZAMLAK.RiportosID
                         LEFT JOIN RIPORTOK ON RIPORTOK.RiportokID = RIPORTOS.RiportokID
                         LEFT JOIN SZAMLAK SZLAHIV_SZAMLAK ON SZAMLAK.SzlaHiv = SZLAHIV_SZAMLAK.Szszam
                         LEFT JOIN PROGRAMS ON PROGRAMS.PrgID = SZAMLAK.KeszPrgID
                    WHERE ONLINEST.OnSzlaStat IN('K'" + (tombID == null ? ",'S','F','E','B'" : "") + ") AND " +
                    (szamlaID != null ? "ONLINEST.SzamlaID = ?" : "SZAMLAK.TombID = ?" + (tmpStr != "" ? " AND SZAMLAK.SzamlaID NOT IN (" + tmpStr + ")" : "")) + @"
                    ORDER BY SZAMLAK.SzamlaID"
                , szamlaID != null ? szamlaID : tombID);
                // An empty result has three meanings: in Tovabbi mode the batch simply cannot
                // grow, so what was already generated is sent; after a successful send it means
                // the work is done; otherwise no invoice matched and that is logged.
                if (szamlakDT.Rows.Count == 0) {
                    if (szamlaLekerTipus == SzamlaLekerTipus.Tovabbi) {
                        tokenStopwatch.Stop();
                        return HibaTipus.Rendben;
                    }
                    if (sikeresBekuldes)
                        return HibaTipus.Kilep;
                    else
                        return LogHiba(HibaTipus.Kilep, "Nincs a feltételnek megfelelő számla");
                }

                esemenyListBox.Items.Add("Előzmények legyűjtése");
                // Each HistoryDataTable is built from a table name and the columns whose earlier
                // values must be recoverable; after each one hiba is checked, so a failed load
                // aborts the whole generation through XmlHiba before any invoice is touched.
                cegHDT = new HistoryDataTable("CEG", new string[] { "Adoszam", "cegnev", "Irsz", "Varos", "Kerulet", "KoztertpID", "KozterNev", "Hazszam", "Epulet", "Lepcsohaz", "Szint", "Ajto", "Utca", "Jovedeki", "Kisadozo" }, ref hiba);
                if (hiba != null) return XmlHiba();
                // The company table holds a single record, so its record ID is fixed at 1 here,
                // while the other history tables get their RekordID per invoice or per line below.
                cegHDT.RekordID = 1;

                vevoHDT = new HistoryDataTable("VEVO", new string[] { "Adoszam", "VevoNev", "VevoNevF", "VarosID", "UtcaID", "Cim", "vcimveg", "CsAzon" }, ref hiba);
                if (hiba != null) return XmlHiba();

                varosokHDT = new HistoryDataTable("VAROSOK", new string[] { "VarosIrsz", "Varosnev", "Kerulet", "OrszagID" }, ref hiba);
                if (hiba != null) return XmlHiba();

                orszagHDT = new HistoryDataTable("ORSZAG", new string[] { "OrszagID", "AbevKod", "EUtag" }, ref hiba);
                if (hiba != null) return XmlHiba();

                utcakHDT = new HistoryDataTable("UTCAK", new string[] { "CsakNev", "UtcaNev", "KoztertpID" }, ref hiba);
                if (hiba != null) return XmlHiba();

                // KOZTERTP is loaded without a column list, unlike the others.
                koztertpHDT = new HistoryDataTable("KOZTERTP", ref hiba);
                if (hiba != null) return XmlHiba();

                cikkHDT = new HistoryDataTable("CIKK", new string[] { "CikkNev", "MeID", "VTSZ", "VTSZType" }, ref hiba);
                if (hiba != null) return XmlHiba();

                szolgalHDT = new HistoryDataTable("SZOLGAL", new string[] { "SzolgNev", "SzolgLeir", "SZJ", "SzolgKod", "MeID", "KozvSzolg" }, ref hiba);
                if (hiba != null) return XmlHiba();

                meeHDT = new HistoryDataTable("MEE", new string[] { "MeNev" }, ref hiba);
                if (hiba != null) return XmlHiba();

                sznevekHDT = new HistoryDataTable("SZNEVEK", new string[] { "SznevekNev", "SznevekNeH" }, ref hiba);
                if (hiba != null) return XmlHiba();

                szlatombHDT = new HistoryDataTable("SZLATOMB", new string[] { "MegbizoID" }, ref hiba);
                if (hiba != null) return XmlHiba();

                szallitoHDT = new HistoryDataTable("SZALLITO", new string[] { "Adoszama", "Szneve", "SzneveFoly", "VarosID", "UtcaID", "Cim", "cimveg", "CsAzon" }, ref hiba);
                if (hiba != null) return XmlHiba();

                // These lookup tables are read in full and keyed by their ID so Rows.Find can
                // resolve cities, countries, streets, public space types and units of measure by
                // ID during the loop.
                varosokDT = MyData.Lekerdezes(@"SELECT VarosID, VarosIrsz, Kerulet, VarosNev, OrszagID FROM VAROSOK");
                varosokDT.PrimaryKey = new DataColumn[] { varosokDT.Columns["VarosID"] };

                orszagDT = MyData.Lekerdezes(@"SELECT OrszagID, AbevKod, EUtag FROM ORSZAG");
                orszagDT.PrimaryKey = new DataColumn[] { orszagDT.Columns["OrszagID"] };

                utcakDT = MyData.Lekerdezes(@"SELECT UtcaID, CsakNev, UtcaNev, KoztertpID FROM UTCAK");
                utcakDT.PrimaryKey = new DataColumn[] { utcakDT.Columns["UtcaID"] };

                koztertpDT = MyData.Lekerdezes(@"SELECT KoztertpID, KoztertpNv FROM KOZTERTP");
                koztertpDT.PrimaryKey = new DataColumn[] { koztertpDT.Columns["KoztertpID"] };

                meeDT = MyData.Lekerdezes(@"SELECT MeID, MeNev FROM MEE");
                meeDT.PrimaryKey = new DataColumn[] { meeDT.Columns["MeID"] };

                esemenyListBox.Items.Add("Számlatételek legyűjtése");
                // Item lines whose name code is one of the two codes held in MyUtility are left
                // out of the invoice lines; ISNULL lets lines without a name code pass the NOT IN
                // test.
                var tmpStr2 = " AND ISNULL(SZNEVEK.SznevekKod, '') NOT IN('" + MyUtility.TamogSznevekKod + "','" + MyUtility.TeliRezsicsokkentesSznevekKod + "')";

                // Mennyiseg is the product of the quantity factors, each defaulting to 1 when
                // null; the m3 factor is multiplied in unless the company code is the one compared
                // in the condition. For example Mennyiseg 2, m3 1.5, Korrekcios null and
                // Mennyiseg2 null give 3. The IN list covers every invoice in szamlakDT, so one
                // query serves the whole loop.
                sztetelDT = MyData.Lekerdezes(@"
                    SELECT SZTETEL.SztetelID, SZTETEL.SzamlaID, SZTETEL.Tipus, CIKK.CikkID, CIKK.CikkNev, CIKK.VTSZ,
	                        (CASE WHEN SZTETEL.Tipus = 'C' THEN MEECIKK.MeID WHEN SZTETEL.Tipus = 'S' THEN MEESZOLGAL.MeID ELSE NULL END) AS 'MeID',
	                        (CASE WHEN SZTETEL.Tipus = 'C' THEN MEECIKK.MeNev WHEN SZTETEL.Tipus = 'S' THEN MEESZOLGAL.MeNev ELSE NULL END) AS 'MeNev',
                            SZOLGAL.SzolgID, SZOLGAL.SzolgNev, SZOLGAL.SzolgLeir, SZOLGAL.SZJ, SZOLGAL.SzolgKod, ISNULL(SZOLGAL.KozvSzolg, 0) AS 'KozvSzolg',
                            SZTETEL.Egyeb, SZTETEL.Afakulcs, SZTETEL.AfaID, SZTETEL.EgysegAr, SZTETEL.DevizaAr, 
                            ISNULL(SZTETEL.Mennyiseg, 1)" + (Vezerlo.QuamenoDS.CEG[0].IsCegkodNull() || Vezerlo.QuamenoDS.CEG[0].Cegkod.ToUpper().Trim() != "VGY" ? " * ISNULL(SZTETEL.m3, 1)" : "") + @" * ISNULL(SZTETEL.Korrekcios, 1) * ISNULL(SZTETEL.Mennyiseg2, 1) AS 'Mennyiseg',
                            ISNULL(SZTETEL.Engedmeny, 0) AS 'Engedmeny', BIZFEJ.Kelt AS 'SzallitolevelKelt', SZNEVEK.SznevekID, SZNEVEK.SznevekKod, 
                            SZNEVEK.SznevekNev, SZNEVEK.SznevekNeH, SZTETEL.FohelyID, KEDENYEK.KedenyekNv, CIKK.VTSZType, AFAK.MentesKod
                    FROM SZTETEL 
                            LEFT JOIN CIKK ON CIKK.CikkID = SZTETEL.CikkID
                            LEFT JOIN MEE MEECIKK ON MEECIKK.MeID = CIKK.MeID
                            LEFT JOIN SZOLGAL ON SZOLGAL.SzolgID = SZTETEL.SzolgID
                            LEFT JOIN MEE MEESZOLGAL ON MEESZOLGAL.MeID = SZOLGAL.MeID
                            LEFT JOIN BIZSOR ON BIZSOR.SztetelID = SZTETEL.SztetelID
                            LEFT JOIN BIZFEJ ON BIZFEJ.BizfejID = BIZSOR.BizfejID
                            LEFT JOIN SZNEVEK ON SZNEVEK.SznevekID = SZTETEL.SznevekID
			        LEFT JOIN KEDENY ON KEDENY.KEdenyID = SZTETEL.FohelyID
			        LEFT JOIN KEDENYEK ON KEDENYEK.KedenyekID = KEDENY.Kedenyekid
                            LEFT JOIN AFAK ON AFAK.AfaID = SZTETEL.AfaID
                    WHERE SZTETEL.SzamlaID IN(" + String.Join(",", szamlakDT.AsEnumerable().Select(x => x["SzamlaID"].ToString()).ToArray()) + ")" + tmpStr2);
                // The key on SztetelID lets the storno branch find a line with Rows.Find to
                // restore its delivery note date.
                sztetelDT.PrimaryKey = new DataColumn[] { sztetelDT.Columns["SztetelID"] };
                var sztetelIdx = new DataTableIndex(sztetelDT, new[] { "SzamlaID" });
            }

            // The row itself is addressed through aktSzamlaSor, the position kept between calls,
            // so a later call continues after the invoices already handled.
            for (var k = aktSzamlaSor; k < szamlakDT.Rows.Count; k++) {
                var szamlaRow = szamlakDT.Rows[aktSzamlaSor];
                var tmpSzamlaID = Convert.ToInt32(szamlaRow["SzamlaID"]);
                // The invoice type drives reference parsing, line filtering and line texts.
                // Utility tombs are district heating for tomb mark "TF", water for the two listed
                // company codes, and waste for "H"; a "KÖZ" tomb with customer group 10 is
                // forced-management regardless of the utility flag.
                var szamlaTipus = SzamlaTipus.Altalanos;
                if (Convert.ToBoolean(szamlaRow["Kozuzemi"])) {
                    if (szamlaRow["TombJel"].ToString().Trim() == "TF")
                        szamlaTipus = SzamlaTipus.Tavho;
                    else if (!Vezerlo.QuamenoDS.CEG[0].IsCegkodNull() && (Vezerlo.QuamenoDS.CEG[0].Cegkod.ToUpper().Trim() == "KAVÍZ" || Vezerlo.QuamenoDS.CEG[0].Cegkod.ToUpper().Trim() == "DPMV"))
                        szamlaTipus = SzamlaTipus.Viz;
                    else if (szamlaRow["TombJel"].ToString().Trim() == "H")
                        szamlaTipus = SzamlaTipus.Hulladek;
                }
                if (szamlaRow["TombJel"].ToString().Trim() == "KÖZ" && Convert.ToInt32(szamlaRow["VCsopID"]) == 10)
                    szamlaTipus = SzamlaTipus.Kenyszerkezelt;

                // Defaults to a new invoice; it becomes MODIFY or STORNO below once at least one
                // referenced invoice number is found.
                var manageInvoiceOperation = ManageInvoiceOperationType.CREATE;
                int? lineModificationReference = null;
                var invoice = new XElement(xNamespaceData + "invoice");
                var szlaHivSzszamok = new List<string>();
                // The reference from the invoice's own SzlaHiv column is always first in the list,
                // which is why the j == 0 pass below can reuse its status from the main query.
                if (szamlaRow["SzlaHivSzszam"] != DBNull.Value && szamlaRow["SzlaHivSzszam"].ToString().Trim() != "")
                    szlaHivSzszamok.Add(szamlaRow["SzlaHivSzszam"].ToString().Trim());
                // Utility batch invoices can carry further referenced invoice numbers in the
                // multi-line KpVevonev text: either when Veg is "V", or for district heating when
                // Veg is not "I" and the text is not empty.
                if (kozuzemiKoteg && (
                    (szamlaRow["Veg"] != DBNull.Value && szamlaRow["Veg"].ToString() == "V") ||
                    (szamlaTipus == SzamlaTipus.Tavho && szamlaRow["Veg"].ToString() != "I" && szamlaRow["KpVevonev"].ToString() != ""))) {
                    var szovegek = szamlaRow["KpVevonev"].ToString().Split('\n');
                    // For water invoices lines from index 3 onward list referenced invoices; the
                    // first space-separated word of each non-blank line is taken and added unless
                    // already present, compared case-insensitively.
                    if (szamlaTipus == SzamlaTipus.Viz) {
                        if (szovegek.Length > 3) {
                            for (var i = 3; i < szovegek.Length; i++)
                                if (szovegek[i].Trim() != "") {
                                    var tmpSzszam = szovegek[i].Trim().Split(' ')[0].Trim();
                                    if (!szlaHivSzszamok.Contains(tmpSzszam, StringComparer.InvariantCultureIgnoreCase))
                                        szlaHivSzszamok.Add(tmpSzszam);
                                }
                        }
                    } else if (szamlaTipus == SzamlaTipus.Tavho) {
                        // For district heating each line is split on '|', and only lines whose
                        // first field is "R" contribute their second field as a referenced invoice
                        // number; others are skipped by the continue.
                        foreach (var tmpStr in szovegek) {
                            var splitSorok = tmpStr.Split('|');
                            switch (splitSorok[0]) {
                                case "R":
                                    break;
                                default:
                                    continue;
                            }
                            szlaHivSzszamok.Add(splitSorok[1]);
                        }
                    }
                }

                var szlaHivList = new List<SzlaHiv>();
                // A storno invoice references what it cancels; any other invoice with references
                // is reported as a modification.
                if (szlaHivSzszamok.Count > 0) {
                    if (Convert.ToBoolean(szamlaRow["Storno"]))
                        manageInvoiceOperation = ManageInvoiceOperationType.STORNO;
                    else
                        manageInvoiceOperation = ManageInvoiceOperationType.MODIFY;

                    // An invoice with several references becomes a batch of sub-invoices, so it is
                    // accepted only while nothing has been queued yet in this package. Otherwise
                    // it is pushed back: either the whole package is sent now because the token
                    // has under 60 seconds left, or the invoice is skipped and recorded in
                    // elozmenyesSzamlak so the next query excludes it.
                    if (szlaHivSzszamok.Count > 1) {
                        if (onlineSzamlaXMLList.Count > 0) {
                            if (tokenStopwatch != null && tokenErvenyes - tokenStopwatch.Elapsed.TotalSeconds < 60) {
                                tokenStopwatch.Stop();
                                return HibaTipus.Rendben;
                            }
                            aktSzamlaSor++;
                            elozmenyesSzamlak.Add(tmpSzamlaID);
                            continue;
                        }
                    }

                    var szlaHivBreak = false;
                    // For each referenced number three counts are needed: the item lines already
                    // reported for it, the discount lines already reported, and how many invoices
                    // already exist in its chain. A failed query aborts this invoice through
                    // szlaHivBreak.
                    for (var j = 0; j < szlaHivSzszamok.Count; j++) {
                        // Counts item lines of the referenced invoice plus those of earlier
                        // invoices modifying it (lower SzamlaID). E.g. 3 original lines and one
                        // earlier modification with 2 lines give 5.
                        int? tmpInt = MyData.LekerdezesErtekInt(@"
                                SELECT COUNT(*)
                                FROM SZAMLAK
                                     INNER JOIN SZTETEL ON SZTETEL.SzamlaID = SZAMLAK.SzamlaID
                                WHERE SZAMLAK.Szszam = ? OR (SZAMLAK.SzlaHiv = ? AND SZAMLAK.SzamlaID < ?)
                            ", szlaHivSzszamok[j], szlaHivSzszamok[j], tmpSzamlaID);
                        if (tmpInt == null) {
                            XmlHiba(tmpSzamlaID, "Sikertelen számla tételsorszám lekérdezés");
                            szlaHivBreak = true;
                            break;
                        }
                        int? firstLineNumberReference = tmpInt;

                        // Counts the discount lines those invoices produced: one per invoice and
                        // VAT rate for invoices with a non-zero discount, matching the discount
                        // loop below. Two VAT rates on one discounted invoice add 2.
                        tmpInt = MyData.LekerdezesErtekInt(@"
                            SELECT COUNT(*) FROM (
                            SELECT SZAMLAK.SzamlaID, AFAK.Szaz
                            FROM SZAMLAK
                                 INNER JOIN SZTETEL ON SZTETEL.SzamlaID = SZAMLAK.SzamlaID
			                         LEFT JOIN AFAK ON AFAK.AfaID = SZTETEL.AfaID
                            WHERE (SZAMLAK.Szszam = ? OR (SZAMLAK.SzlaHiv = ? AND SZAMLAK.SzamlaID < ?)) AND ISNULL(SZAMLAK.Kedvezmeny,0) <> 0
                            GROUP BY SZAMLAK.SzamlaID, AFAK.Szaz) L
                            ", szlaHivSzszamok[j], szlaHivSzszamok[j], tmpSzamlaID);
                        // Adds the discount lines to the item lines; if either count is missing
                        // the sum stays null and the invoice is rejected just below.
                        tmpInt = firstLineNumberReference == null || tmpInt == null ? (int?)null : firstLineNumberReference.Value + tmpInt.Value;
                        if (tmpInt == null) {
                            XmlHiba(tmpSzamlaID, "Sikertelen számla kedvezmény tételsorszám lekérdezés");
                            szlaHivBreak = true;
                            break;
                        }
                        firstLineNumberReference = tmpInt == null ? (int?)null : (tmpInt.Value + 1);
                        // Counts the referenced invoice and the earlier modifications of it,
                        // giving the modification index: original plus one earlier modification
                        // yields 2.
                        tmpInt = MyData.LekerdezesErtekInt(@"
                            SELECT COUNT(*)
                            FROM SZAMLAK
                            WHERE Szszam = ? OR (SZAMLAK.SzlaHiv = ? AND SZAMLAK.SzamlaID < ?)
                        ", szlaHivSzszamok[j], szlaHivSzszamok[j], tmpSzamlaID);

                        var szlaHivInvoiceIndex = tmpInt;
                        if (szlaHivInvoiceIndex == null) {
                            XmlHiba(tmpSzamlaID, "Sikertelen módosító számla index lekérdezés");
                            szlaHivBreak = true;
                            break;
                        }

                        string onSzlaStat = null;
                        // For the first reference the status already joined in the main query is
                        // reused; other references, or an empty joined status, are looked up in
                        // ONLINEST, limited to entries created from a fixed cut-off date.
                        if (j == 0 && szamlaRow["SzlaHivSzszam"] != DBNull.Value && szamlaRow["SzlaHivSzszam"].ToString().Trim() != "" && szamlaRow["SzlaHivOnSzlaStat"].ToString() != "")
                            onSzlaStat = szamlaRow["SzlaHivOnSzlaStat"].ToString();
                        if (onSzlaStat == null)
                            onSzlaStat = MyData.LekerdezesErtek(@"
                                SELECT ONLINEST.OnSzlaStat
                                FROM ONLINEST
                                     INNER JOIN SZAMLAK ON SZAMLAK.SzamlaID = ONLINEST.SzamlaID
                                WHERE SZAMLAK.Szszam = ? AND CAST(ONLINEST.CreTime AS date) >= '2018.07.01'
                            ", szlaHivSzszamok[j]);
                        // A referenced invoice that is still in ONLINEST with a status other than
                        // "O" or "H" must be processed first. In batch mode this invoice is
                        // deferred via elozmenyesSzamlak and the next one is tried; for a single
                        // invoice the method stops with Kilep. A null status, meaning no entry,
                        // lets it through.
                        if (onSzlaStat != null && onSzlaStat != "O" && onSzlaStat != "H") {
                            if (tombID != null) {
                                aktSzamlaSor++;
                                elozmenyesSzamlak.Add(tmpSzamlaID);
                                szlaHivBreak = true;
                                break;
                            }
                            return HibaTipus.Kilep;
                        }

                        // The .Value reads are safe here because both counts were null-checked
                        // above.
                        szlaHivList.Add(new SzlaHiv(szlaHivSzszamok[j], szlaHivInvoiceIndex.Value, firstLineNumberReference.Value, onSzlaStat));
                    }
                    if (szlaHivBreak)
                        continue;
                    // Line numbering and the invoiceReference element come from the first
                    // reference; additional references get their own copies in the batch step near
                    // the end.
                    lineModificationReference = szlaHivList[0].lineModificationReference;
                    invoice.Add(InvoiceReferenceXElement(szlaHivList[0]));
                }

                // All history tables are set to the invoice creation time, so every
                // Ertek/ErtekTrim call below returns the value the record had when the invoice was
                // made rather than today's value.
                cegHDT.Ido = szlatombHDT.Ido = szallitoHDT.Ido = sznevekHDT.Ido = szolgalHDT.Ido = cikkHDT.Ido = koztertpHDT.Ido = utcakHDT.Ido = orszagHDT.Ido = varosokHDT.Ido = vevoHDT.Ido = meeHDT.Ido = Convert.ToDateTime(szamlaRow["CreTime"]);
                szlatombHDT.RekordID = Convert.ToInt32(szamlaRow["TombID"]);
                // The tomb's MegbizoID at invoice time decides who the supplier is: a value above
                // -1 selects a SZALLITO record, otherwise the company's own data in CEG is used.
                var tmpObj = szlatombHDT.Ertek("MegbizoID", szamlaRow["MegbizoID"]);
                object szallitoNev = null, szallitoIrsz = null, szallitoTelepules = null, szallitoTK = null;
                string hazszam = null, epulet = null, lepcsohaz = null, szint = null, ajto = null, hrsz = null;
                object szallitoJovedeki = null, szallitoOrszagKod = "HU", szallitoKozteruletTipus = null, szallitoCim = null;
                string taxNumber = null;
                // selfBillingIndicator stays false here, so its element is never written in the
                // invoice head.
                var szallitoPenzforgalm = false;
                var szallitoKisadozom = false;
                var selfBillingIndicator = false;
                if (tmpObj != DBNull.Value && tmpObj != null && Convert.ToInt32(tmpObj) > -1) {
                    szallitoHDT.RekordID = Convert.ToInt32(tmpObj);
                    // szallitoRow is a form field loaded only while it is null, so the row read
                    // for the first such invoice is reused by later invoices in the same run.
                    if (szallitoRow == null) {
                        szallitoRow = MyData.LekerdezesDR(@"
                                SELECT SZALLITO.Szneve, SZALLITO.SzneveFoly, SZALLITO.Adoszama, SZALLITO.CsAzon, VAROSOK.VarosID,
	                                   VAROSOK.VarosIrsz, VAROSOK.VarosNev, VAROSOK.Kerulet, UTCAK.UtcaID, UTCAK.CsakNev, 
                                       UTCAK.UtcaNev, KOZTERTP.KoztertpID, KOZTERTP.KoztertpNv, SZALLITO.Cim, SZALLITO.cimveg,
                                       ORSZAG.OrszagID, ORSZAG.AbevKod, ORSZAG.EUtag, ISNULL(SZALLITO.PenzForgal,0) AS 'PenzForgal', ISNULL(SZALLITO.Kisadozo,0) AS 'Kisadozo',
                                       REPLACE(SZALLITO.OnSzlaTnev, CHAR(0), master.dbo.fn_varbintohexstr(0)) AS 'OnSzlaTnev',
					                                   REPLACE(SZALLITO.OnSzlaPass, CHAR(0), master.dbo.fn_varbintohexstr(0)) AS 'OnSzlaPass',
					                                   REPLACE(SZALLITO.OnSzlaKey, CHAR(0), master.dbo.fn_varbintohexstr(0)) AS 'OnSzlaKey',
					                                   REPLACE(SZALLITO.OnSzlaCky, CHAR(0), master.dbo.fn_varbintohexstr(0)) AS 'OnSzlaCky'
                                FROM SZALLITO
	                                 LEFT JOIN VAROSOK ON VAROSOK.VarosID = SZALLITO.VarosID
	                                 LEFT JOIN UTCAK ON UTCAK.UtcaID = SZALLITO.UtcaID
	                                 LEFT JOIN KOZTERTP ON KOZTERTP.KoztertpID = UTCAK.KoztertpID
                                     LEFT JOIN ORSZAG ON ORSZAG.OrszagID = VAROSOK.OrszagID
                                WHERE SZALLITO.SzallitoID = ?", tmpObj);
                    }

                    // Cash accounting and small business flags of the supplier are taken as of
                    // invoice time; null or DBNull counts as false.
                    object szallitoErtek = szallitoHDT.Ertek("PenzForgal", szallitoRow["PenzForgal"]);
                    szallitoPenzforgalm = szallitoErtek != DBNull.Value && szallitoErtek != null && Convert.ToBoolean(szallitoErtek);
                    szallitoErtek = szallitoHDT.Ertek("Kisadozo", szallitoRow["Kisadozo"]);
                    szallitoKisadozom = szallitoErtek != DBNull.Value && szallitoErtek != null && Convert.ToBoolean(szallitoErtek);

                    // The supplier tax number without dashes is written into the company row
                    // because later steps (supplierTaxNum and the individual exemption check) read
                    // it from there; the community VAT number is cleared so none is carried over.
                    szallitoErtek = szallitoHDT.ErtekTrim("Adoszama", szallitoRow["Adoszama"]);
                    if (szallitoErtek != DBNull.Value && szallitoErtek != null) szallitoErtek = szallitoErtek.ToString().Replace("-", "").Trim();
                    Vezerlo.QuamenoDS.CEG[0].Adoszam = szallitoErtek.ToString();
                    Vezerlo.QuamenoDS.CEG[0].SetKozAdoszamNull();

                    object szallitoCsAzon = szallitoHDT.ErtekTrim("CsAzon", szallitoRow["CsAzon"]);
                    if (szallitoCsAzon != DBNull.Value && szallitoCsAzon != null) szallitoCsAzon = szallitoCsAzon.ToString().Replace("-", "").Trim();

                    // The name continuation, when not blank, is appended to the name with a space.
                    szallitoNev = szallitoHDT.ErtekTrim("Szneve", szallitoRow["Szneve"]);
                    object tmpObj2 = szallitoHDT.ErtekTrim("SzneveFoly", szallitoRow["SzneveFoly"]);
                    if (tmpObj2 != DBNull.Value && tmpObj2 != null && tmpObj2.ToString().Trim() != "")
                        szallitoNev = szallitoNev + " " + tmpObj2.ToString().Trim();

                    // CimHistory resolves the historical address into szallitoRow and the address
                    // parts; on failure this invoice is reported and skipped.
                    if (!CimHistory(false, szallitoHDT, ref szallitoRow, ref hazszam, ref epulet, ref szint, ref lepcsohaz, ref ajto, ref hrsz, ref hiba)) { XmlHiba(tmpSzamlaID); continue; }

                    szallitoIrsz = szallitoRow["VarosIrsz"];
                    szallitoTelepules = szallitoRow["VarosNev"];
                    szallitoTK = szallitoRow["CsakNev"];
                    szallitoKozteruletTipus = szallitoRow["KoztertpNv"];
                    szallitoCim = szallitoHDT.Ertek("Cim", szallitoRow["Cim"]);

                    // The online invoicing credentials of the supplier replace the company's ones
                    // in the shared row, and the Ot* credential columns are nulled, so the
                    // submission that follows uses the supplier's login.
                    Vezerlo.QuamenoDS.CEG[0].OnSzlaTnev = szallitoRow["OnSzlaTnev"].ToString();
                    Vezerlo.QuamenoDS.CEG[0].OnSzlaPass = szallitoRow["OnSzlaPass"].ToString();
                    Vezerlo.QuamenoDS.CEG[0].OnSzlaKey = szallitoRow["OnSzlaKey"].ToString();
                    Vezerlo.QuamenoDS.CEG[0].OnSzlaCky = szallitoRow["OnSzlaCky"].ToString();
                    Vezerlo.QuamenoDS.CEG[0].SetOtSzlaTnevNull();
                    Vezerlo.QuamenoDS.CEG[0].SetOtSzlaPassNull();
                    Vezerlo.QuamenoDS.CEG[0].SetOtSzlaKeyNull();
                    Vezerlo.QuamenoDS.CEG[0].SetOtSzlaCkyNull();
                } else {
                    object cegErtek = null;
                    // Tomb VAT mark 'E' needs the supplier's community VAT number; if one was
                    // recorded for the invoice time it must pass IsCommunityVatNumberType,
                    // otherwise the invoice is skipped.
                    if (Convert.ToChar(szamlaRow["TombAfa"]) == 'E') {
                        cegErtek = cegHDT.ErtekTrim("Kozadoszam", Vezerlo.QuamenoDS.CEG[0].IsKozAdoszamNull() ? null : Vezerlo.QuamenoDS.CEG[0].KozAdoszam);
                        if (cegErtek != DBNull.Value && cegErtek != null && cegErtek.ToString().Trim() != "") {
                            taxNumber = cegErtek.ToString().Replace("-", "").Trim();
                            if (!IsCommunityVatNumberType(taxNumber)) {
                                XmlHiba(tmpSzamlaID);
                                continue;
                            }
                        }
                    }
                    // Company cash accounting and small business flags, taken as of invoice time
                    // the same way as for a SZALLITO supplier.
                    cegErtek = cegHDT.Ertek("Penzforgal", Vezerlo.QuamenoDS.CEG[0].Penzforgal);
                    szallitoPenzforgalm = cegErtek != DBNull.Value && cegErtek != null && Convert.ToBoolean(cegErtek);
                    cegErtek = cegHDT.Ertek("Kisadozo", Vezerlo.QuamenoDS.CEG[0].Kisadozo);
                    szallitoKisadozom = cegErtek != DBNull.Value && cegErtek != null && Convert.ToBoolean(cegErtek);

                    // The public space type ID valid at invoice time is compared with the current
                    // one: if it changed, the name is looked up for the historical ID, then
                    // koztertpHDT returns that type's name as of invoice time. An ID of 0 keeps
                    // the current name.
                    var tmpInt = Convert.ToInt32(cegHDT.Ertek("KoztertpID", Vezerlo.QuamenoDS.CEG[0].KoztertpID));
                    szallitoKozteruletTipus = Vezerlo.QuamenoDS.CEG[0].KoztertpNv;
                    if (tmpInt != 0) {
                        if (tmpInt != Vezerlo.QuamenoDS.CEG[0].KoztertpID) {
                            var tmpDR = koztertpDT.Rows.Find(tmpInt);
                            szallitoKozteruletTipus = tmpDR["KoztertpNv"].ToString();
                        }
                        koztertpHDT.RekordID = tmpInt;
                        szallitoKozteruletTipus = koztertpHDT.ErtekTrim("KoztertpNv", szallitoKozteruletTipus);
                    }

                    szallitoNev = cegHDT.Ertek("cegnev", Vezerlo.QuamenoDS.CEG[0].cegnev);
                    szallitoIrsz = cegHDT.Ertek("Irsz", Vezerlo.QuamenoDS.CEG[0].Irsz);
                    szallitoTelepules = cegHDT.Ertek("Varos", Vezerlo.QuamenoDS.CEG[0].Varos);
                    szallitoTK = cegHDT.Ertek("KozterNev", Vezerlo.QuamenoDS.CEG[0].KozterNev);

                    cegErtek = cegHDT.Ertek("Hazszam", Vezerlo.QuamenoDS.CEG[0].Hazszam);
                    if (cegErtek != DBNull.Value && cegErtek != null) hazszam = cegErtek.ToString();

                    cegErtek = cegHDT.Ertek("Epulet", Vezerlo.QuamenoDS.CEG[0].IsEpuletNull() ? null : Vezerlo.QuamenoDS.CEG[0].Epulet);
                    if (cegErtek != DBNull.Value && cegErtek != null) epulet = cegErtek.ToString();

                    cegErtek = cegHDT.Ertek("Lepcsohaz", Vezerlo.QuamenoDS.CEG[0].IsLepcsohazNull() ? null : Vezerlo.QuamenoDS.CEG[0].Lepcsohaz);
                    if (cegErtek != DBNull.Value && cegErtek != null) lepcsohaz = cegErtek.ToString();

                    cegErtek = cegHDT.Ertek("Szint", Vezerlo.QuamenoDS.CEG[0].IsSzintNull() ? null : Vezerlo.QuamenoDS.CEG[0].Szint);
                    if (cegErtek != DBNull.Value && cegErtek != null) szint = cegErtek.ToString();

                    cegErtek = cegHDT.Ertek("Ajto", Vezerlo.QuamenoDS.CEG[0].IsAjtoNull() ? null : Vezerlo.QuamenoDS.CEG[0].Ajto);
                    if (cegErtek != DBNull.Value && cegErtek != null) ajto = cegErtek.ToString();

                    // The company path never sends a land registry number.
                    hrsz = null;

                    szallitoCim = cegHDT.Ertek("Utca", Vezerlo.QuamenoDS.CEG[0].Utca);
                    // The excise licence number is sent only for invoices whose Veg mark is "J".
                    if (szamlaRow["Veg"] != DBNull.Value && szamlaRow["Veg"].ToString() == "J")
                        szallitoJovedeki = cegHDT.Ertek("Jovedeki", Vezerlo.QuamenoDS.CEG[0].Jovedeki);
                }

                // An invoice that already has a transaction ID was accepted earlier, so it is not
                // resubmitted: its status becomes 'B' and it is queued in szamlaKeresek for a
                // status query.
                if (szamlaRow["OnSzlaTrID"] != DBNull.Value && szamlaRow["OnSzlaTrID"].ToString().Trim() != "") {
                    if (!MyData.KarbantartasBool(@"UPDATE ONLINEST SET OnSzlaStat = ? WHERE SzamlaID = ?", 'B', tmpSzamlaID))
                        return LogHiba(HibaTipus.Ujra, "Sikertelen \"Befogadott\" számla bejegyzés");

                    aktSzamlaSor++;
                    szamlaKeresek.Add(new SzamlaKer(tmpSzamlaID, szamlaRow["OnSzlaTrID"].ToString().Trim(), Index(szamlaRow["OnSzlaTrID"].ToString(), tmpSzamlaID), false));
                } else {
                    // Marks the invoice as started ('E') and counts the attempt in Proba, which
                    // stops at 255: a value of 255 stays 255 instead of becoming 256.
                    if (!MyData.KarbantartasBool(@"UPDATE ONLINEST SET OnSzlaStat = ?, Proba = (CASE WHEN ISNULL(Proba,0) + 1 <= 255 THEN ISNULL(Proba,0) + 1 ELSE 255 END) WHERE SzamlaID = ?", 'E', tmpSzamlaID))
                        return LogHiba(HibaTipus.Ujra, "Sikertelen \"Elindítva\" számla státusz bejegyzés");

                    try {
                        // The root element declares the common and base namespace prefixes so the
                        // nested elements built by the helpers serialize with those prefixes.
                        var invoiceData = new XElement(xNamespaceData + "InvoiceData",
                                new XAttribute(XNamespace.Xmlns + "common", xNamespaceCommon),
                                new XAttribute(XNamespace.Xmlns + "base", xNamespaceBase));
                        invoiceData.Add(
                            new XElement(xNamespaceData + "invoiceNumber", SimpleText50NotBlankType(szamlaRow["Szszam"])),
                            new XElement(xNamespaceData + "invoiceIssueDate", DateType(szamlaRow["Szkelt"])),
                            new XElement(xNamespaceData + "completenessIndicator", false));

                        esemenyListBox.Items.Add("XML generálás");

                        // Customer data is read as of invoice time and written back into
                        // szamlaRow, so the rest of the method reads the historical values from
                        // the same row.
                        vevoHDT.RekordID = Convert.ToInt32(szamlaRow["VevoID"]);
                        szamlaRow["Cim"] = vevoHDT.ErtekTrim("Cim", szamlaRow["Cim"]);
                        var vevoHazszam = "";
                        string vevoEpulet = null;
                        string vevoLepcsohaz = null;
                        string vevoEmelet = null;
                        string vevoAjto = null;
                        string vevoHrsz = null;

                        // The ID of the cash (walk-in) customer is read once from SETUP and kept
                        // for later invoices.
                        if (kpVevoID == null)
                            kpVevoID = MyData.LekerdezesErtekInt(@"SELECT Ertek FROM SETUP WHERE SetupID = 41");
                        if (Convert.ToInt32(szamlaRow["VevoID"]) == kpVevoID) {
                            var strings = szamlaRow["KpVevonev"].ToString().Split('\n');
                            for (var i = 0; i < strings.Length; i++) strings[i] = strings[i].Trim();
                            szamlaRow["VevoNev"] = strings[0];
                            szamlaRow["VevoNevF"] = strings[1];
                            szamlaRow["VarosIrsz"] = strings[2];
                            szamlaRow["VarosNev"] = strings[3];
                            szamlaRow["CsakNev"] = strings[4];
                            // The tax number line may carry a label; dashes and both label
                            // variants are stripped. An empty line clears the tax number.
                            if (strings[6] != "") szamlaRow["Adoszam"] = strings[6].Replace("-", "").Replace("Adószáma: ", "").Replace("Adószám: ", "").Trim(); else szamlaRow["Adoszam"] = DBNull.Value;
                            if (strings.Length > 7) {
                                szamlaRow["Kerulet"] = strings[7];
                                szamlaRow["CsakNev"] = strings[8];
                                szamlaRow["KoztertpNv"] = strings[9];
                                vevoHazszam = strings[10];
                                vevoEpulet = strings[11];
                                vevoLepcsohaz = strings[12];
                                vevoEmelet = strings[13];
                                vevoAjto = strings[14];
                            }
                            // The city is identified by postal code and name compared without case
                            // and spaces, e.g. "1051 " and "Budapest" match "1051" and "BUDAPEST";
                            // no match rejects the invoice.
                            var rows = varosokDT.AsEnumerable().Where(x =>
                                x["VarosIrsz"].ToString().Trim().ToUpper().Replace(" ", "") == szamlaRow["VarosIrsz"].ToString().Trim().ToUpper().Replace(" ", "") &&
                                x["VarosNev"].ToString().Trim().ToUpper().Replace(" ", "") == szamlaRow["VarosNev"].ToString().Trim().ToUpper().Replace(" ", ""));
                            if (rows.Count() == 0) {
                                XmlHiba(tmpSzamlaID, "Sikertelen gyűjtő vevő város azonosítás");
                                continue;
                            }
                            // The country data of the matched city replaces the customer's, so the
                            // address country code follows the written-in city.
                            var row = orszagDT.Rows.Find(rows.First()["OrszagID"]);
                            szamlaRow["OrszagID"] = row["OrszagID"];
                            szamlaRow["AbevKod"] = row["AbevKod"];
                            szamlaRow["EUtag"] = row["EUtag"];
                        } else {
                            szamlaRow["Adoszam"] = vevoHDT.ErtekTrim("Adoszam", szamlaRow["Adoszam"]);
                            if (szamlaRow["Adoszam"] != DBNull.Value)
                                szamlaRow["Adoszam"] = szamlaRow["Adoszam"].ToString().Replace("-", "").Trim();
                            szamlaRow["CsAzon"] = vevoHDT.ErtekTrim("CsAzon", szamlaRow["CsAzon"]);
                            if (szamlaRow["CsAzon"] != DBNull.Value)
                                szamlaRow["CsAzon"] = szamlaRow["CsAzon"].ToString().Replace("-", "").Trim();
                            szamlaRow["VevoNev"] = vevoHDT.ErtekTrim("VevoNev", szamlaRow["VevoNev"]);
                            szamlaRow["VevoNevF"] = vevoHDT.ErtekTrim("VevoNevF", szamlaRow["VevoNevF"]);

                            if (!CimHistory(true, vevoHDT, ref szamlaRow, ref vevoHazszam, ref vevoEpulet, ref vevoEmelet, ref vevoLepcsohaz, ref vevoAjto, ref vevoHrsz, ref hiba)) { XmlHiba(tmpSzamlaID); continue; }
                        }

                        // Tax numbers shorter than 8 or longer than 20 characters after trimming
                        // are dropped, so such a customer is treated as having none. The same rule
                        // applies to the group ID below.
                        if (!(szamlaRow["Adoszam"].ToString() != "" && szamlaRow["Adoszam"].ToString().Trim().Length >= 8) || szamlaRow["Adoszam"].ToString().Trim().Length > 20)
                            szamlaRow["Adoszam"] = DBNull.Value;

                        if (!(szamlaRow["CsAzon"].ToString() != "" && szamlaRow["CsAzon"].ToString().Trim().Length >= 8) || szamlaRow["CsAzon"].ToString().Trim().Length > 20)
                            szamlaRow["CsAzon"] = DBNull.Value;

                        // The supplier tax number comes from the company row, which the SZALLITO
                        // branch may have overwritten for this invoice; an invalid number rejects
                        // the invoice.
                        var supplierTaxNum = Vezerlo.QuamenoDS.CEG[0].Adoszam.Replace("-", "").Trim();
                        if (!AdoszamEllenorzes(supplierTaxNum)) {
                            XmlHiba(tmpSzamlaID);
                            continue;
                        }

                        var supplierTaxNumberXElement = new XElement(xNamespaceData + "supplierTaxNumber", AdoszamXElement(supplierTaxNum));

                        // CimXElement returns null when the address cannot be built, which skips
                        // the invoice.
                        var supplierAddressXElement = CimXElement(
                            szallitoOrszagKod, szallitoIrsz, szallitoTelepules, szallitoTK, szallitoKozteruletTipus, hazszam, epulet, lepcsohaz, szint, ajto, hrsz, szallitoCim
                        );
                        if (supplierAddressXElement == null) {
                            XmlHiba(tmpSzamlaID);
                            continue;
                        }

                        XElement customerVatDataXElement = null;
                        string customerTaxNum = null;
                        string groupMemberTaxNumber = null;
                        // A group ID takes the place of the customer tax number, and the
                        // customer's own tax number is then sent as groupMemberTaxNumber.
                        if (szamlaRow["CsAzon"] != DBNull.Value) {
                            customerTaxNum = szamlaRow["CsAzon"].ToString().Trim();
                            groupMemberTaxNumber = szamlaRow["Adoszam"] != DBNull.Value ? szamlaRow["Adoszam"].ToString().Trim() : null;
                        } else {
                            customerTaxNum = szamlaRow["Adoszam"] != DBNull.Value ? szamlaRow["Adoszam"].ToString().Trim() : null;
                        }
                        // Customer status starts as private person for Ebesorol "L", otherwise
                        // OTHER, and becomes DOMESTIC when a tax number passes AdoszamEllenorzes.
                        var customerVatStatus = szamlaRow["Ebesorol"].ToString() == "L" ? CustomerVatStatusType.PRIVATE_PERSON : CustomerVatStatusType.OTHER;
                        if (customerTaxNum != null) {
                            if (AdoszamEllenorzes(customerTaxNum)) {
                                customerVatStatus = CustomerVatStatusType.DOMESTIC;
                                var tmpXElement = new XElement(xNamespaceData + "customerTaxNumber");
                                tmpXElement.Add(AdoszamXElement(customerTaxNum));
                                if (groupMemberTaxNumber != null) {
                                    if (!AdoszamEllenorzes(groupMemberTaxNumber)) {
                                        XmlHiba(tmpSzamlaID);
                                        continue;
                                    }
                                    tmpXElement.Add(new XElement(xNamespaceData + "groupMemberTaxNumber", AdoszamXElement(groupMemberTaxNumber)));
                                }
                                customerVatDataXElement = new XElement(xNamespaceData + "customerVatData", tmpXElement);
                            } else {
                                // The failed domestic check may have left text in hiba, so it is
                                // cleared before the number is tried as a foreign identifier.
                                hiba = null;
                                // With tomb VAT mark 'E' or an EU member country the number must
                                // be a valid community VAT number, or the invoice is skipped;
                                // otherwise it is sent as a third state tax ID.
                                if (Convert.ToChar(szamlaRow["TombAfa"]) == 'E' || (szamlaRow["EUtag"] != DBNull.Value && Convert.ToBoolean(szamlaRow["EUtag"]))) {
                                    if (!IsCommunityVatNumberType(customerTaxNum)) {
                                        XmlHiba(tmpSzamlaID);
                                        continue;
                                    }
                                    customerVatDataXElement = new XElement(xNamespaceData + "customerVatData", new XElement(xNamespaceData + "communityVatNumber", customerTaxNum));
                                } else customerVatDataXElement = new XElement(xNamespaceData + "customerVatData", new XElement(xNamespaceData + "thirdStateTaxId", SimpleText50NotBlankType(customerTaxNum)));
                            }
                        }
                        XElement customerAddressXElement = null;
                        // Private persons are reported without name and address, so the address is
                        // built only for other statuses.
                        if (customerVatStatus != CustomerVatStatusType.PRIVATE_PERSON) {
                            customerAddressXElement = CimXElement(
                                szamlaRow["AbevKod"], szamlaRow["VarosIrsz"], szamlaRow["VarosNev"], szamlaRow["CsakNev"], szamlaRow["KoztertpNv"], vevoHazszam, vevoEpulet, vevoLepcsohaz, vevoEmelet, vevoAjto, vevoHrsz, szamlaRow["Cim"]
                            );
                            if (customerAddressXElement == null) {
                                XmlHiba(tmpSzamlaID);
                                continue;
                            }
                        }

                        // DevizaID 1 is treated as forints with rate 1; any other currency needs a
                        // three-letter code and an exchange rate.
                        var currencyCode = "HUF";
                        var exchangeRate = decimal.One;
                        var tmpInt2 = Convert.ToInt32(szamlaRow["DevizaID"]);
                        if (tmpInt2 != 1) {
                            currencyCode = szamlaRow["DevizaJel"].ToString().Trim().ToUpper();
                            if (currencyCode.Length != 3) {
                                XmlHiba(tmpSzamlaID, "A devizajel nem 3 karakter");
                                continue;
                            }

                            // The stored rate is used when present; otherwise it is derived from
                            // the forint gross and the foreign-currency gross, rounded to 6
                            // decimals. E.g. Brutto 39000 and DevizaErt 100 give 390; with both
                            // missing the rate stays 1.
                            if (szamlaRow["Arfolyam"] != DBNull.Value)
                                exchangeRate = Convert.ToDecimal(szamlaRow["Arfolyam"]);
                            else if (Convert.ToDecimal(szamlaRow["Brutto"]) != 0 && szamlaRow["DevizaErt"] != DBNull.Value && Convert.ToDecimal(szamlaRow["DevizaErt"]) != 0)
                                exchangeRate = Math.Round(Convert.ToDecimal(szamlaRow["Brutto"]) / Convert.ToDecimal(szamlaRow["DevizaErt"]), 6, MidpointRounding.AwayFromZero);
                            // ExchangeRateType returns null for a rate it does not accept, which
                            // skips the invoice.
                            if (ExchangeRateType(exchangeRate) == null) {
                                XmlHiba(tmpSzamlaID);
                                continue;
                            }
                        }

                        var paymentMethod = PaymentMethodType.TRANSFER;
                        // The payment method code must be present and be one of "1" to "5", mapped
                        // in that order to transfer, cash, card, voucher and other; anything else
                        // rejects the invoice.
                        if (szamlaRow["NAVPayment"] == DBNull.Value) {
                            XmlHiba(tmpSzamlaID, "A NAV fizetésmód üres");
                            continue;
                        }

                        var ismeretlenFizetesmod = false;
                        switch (szamlaRow["NAVPayment"].ToString().Trim()) {
                            case "1":
                                paymentMethod = PaymentMethodType.TRANSFER;
                                break;
                            case "2":
                                paymentMethod = PaymentMethodType.CASH;
                                break;
                            case "3":
                                paymentMethod = PaymentMethodType.CARD;
                                break;
                            case "4":
                                paymentMethod = PaymentMethodType.VOUCHER;
                                break;
                            case "5":
                                paymentMethod = PaymentMethodType.OTHER;
                                break;
                            default:
                                ismeretlenFizetesmod = true;
                                break;
                        }
                        if (ismeretlenFizetesmod) {
                            XmlHiba(tmpSzamlaID, "Ismeretelen NAV fizetésmód");
                            continue;
                        }


                        // District heating lines with one of the listed name codes and zero
                        // quantity are left out of the XML.
                        var szlaWhere = "";
                        if (szamlaTipus == SzamlaTipus.Tavho)
                            szlaWhere = " AND NOT (SznevekKod IN ('M1','M4','V1','V4','C1','C4','T1','A1','A2') AND Mennyiseg = 0)";
                        // The invoice's lines are taken from the shared item table in SztetelID
                        // order, which fixes the line numbering.
                        var sztetelDRs = sztetelDT.Select("SzamlaID = " + tmpSzamlaID + szlaWhere, "SztetelID");

                        // For a cancelled general invoice the delivery note date of each line is
                        // recovered from history entries whose old content is that line's ID,
                        // overwriting the value from the join.
                        if (szamlaTipus == SzamlaTipus.Altalanos && Convert.ToBoolean(szamlaRow["Stornozott"])) {
                            var beasDT = MyData.Lekerdezes(@"
                        SELECT BIZFEJ.Kelt, HISTORYS.RegiTartal
                        FROM HISTORY
                             INNER JOIN HISTORYS ON HISTORYS.HistID = HISTORY.histID
                             LEFT JOIN BIZSOR ON BIZSOR.BizsorID = HISTORY.Rekordid
                             LEFT JOIN BIZFEJ ON BIZFEJ.BizfejID = BIZSOR.BizfejID
                        WHERE ISNULL(HISTORY.Sikertelen, 0) = 0 AND HISTORY.Esemeny = 'J' AND HISTORY.Tablaid = 59 AND HISTORYS.MltID = 375 AND
                              HISTORYS.RegiTartal IN(SELECT SZTETEL.SztetelID FROM SZTETEL WHERE SZTETEL.SzamlaID = ?)",
                                tmpSzamlaID);

                            foreach (DataRow row in beasDT.Rows) {
                                var tmpDR = sztetelDT.Rows.Find(row["RegiTartal"]);
                                if (tmpDR != null)
                                    tmpDR["SzallitolevelKelt"] = row["Kelt"];
                            }
                        }
                        var linesXElement = new XElement(xNamespaceData + "invoiceLines");

                        // The Egyszeru flag of the report setting chooses simplified invoices,
                        // where lines and summaries use VAT content on gross amounts instead of
                        // net, VAT and gross.
                        var invoiceCategory =
                            szamlaRow["Egyszeru"] != DBNull.Value && Convert.ToBoolean(szamlaRow["Egyszeru"])
                                ? InvoiceCategoryType.SIMPLIFIED
                                : InvoiceCategoryType.NORMAL;
                        var gyujtoSzamlak = new Dictionary<string, GyujtoSzamla>();
                        // afaRovatok collects per VAT group totals (net, VAT, gross in invoice
                        // currency and forint) that feed the discount lines and the invoice
                        // summary.
                        var afaRovatok = new Dictionary<string, AfaRovat>();
                        var rovatok = new Dictionary<string, AfaRovat>();
                        // Line numbers start at 1 and are advanced only when a line element is
                        // added, so item lines and discount lines share one sequence.
                        int lineNumber = 1;
                        bool szlaSorBreak = false;

                        foreach (var sztetelDR in sztetelDRs) {
                            var itemChoiceType = invoiceCategory == InvoiceCategoryType.SIMPLIFIED ? ItemChoiceType2.vatContent : ItemChoiceType2.vatPercentage;
                            string lineDescription = null;
                            string productCode = null, productCodeCategory = null, szjCode = null;
                            int? unitOfMeasure = null;
                            var quantityCorrection = false;
                            var semleges = "";
                            var semlegesIdx = 0;
                            // The free text field is split into lines on CRLF; items without a
                            // name, article or service take their description, unit and product
                            // code from its first three lines.
                            var semlegesSorok = sztetelDR["Egyeb"].ToString().Trim() != "" ? sztetelDR["Egyeb"].ToString().Split(new string[] { "\r\n" }, StringSplitOptions.None) : new string[] { };
                            var kedvezmenyCsoport = false;
                            string szolgkkCsoportNev = null;

                            // District heating invoices from a fixed cut-off date use the
                            // historical printed name with a serial number read from Egyeb by
                            // GyariszamKiolvas, plus the SZJ code on 5% lines; older ones use the
                            // plain name.
                            if (sztetelDR["SznevekID"] != DBNull.Value) {
                                if (szamlaTipus == SzamlaTipus.Tavho) {
                                    if (Convert.ToDateTime(szamlaRow["Szkelt"]) >= new DateTime(2014, 1, 17)) {
                                        lineDescription = sznevekHDT.ErtekTrim(Convert.ToInt32(sztetelDR["SznevekID"]), "SznevekNeH", sztetelDR["SznevekNeH"]);
                                        GyariszamKiolvas(ref lineDescription, sztetelDR["Egyeb"]);
                                        if (Convert.ToDecimal(sztetelDR["AfaKulcs"]) == 5 && sztetelDR["SZJ"] != DBNull.Value && sztetelDR["SZJ"].ToString().Trim() != "")
                                            lineDescription += " (SZJ: " + sztetelDR["SZJ"].ToString().Trim() + ")";
                                    } else
                                        lineDescription = sznevekHDT.ErtekTrim(Convert.ToInt32(sztetelDR["SznevekID"]), "SznevekNev", sztetelDR["SznevekNev"]);
                                } else {
                                    // Other invoices prefer the historical printed name and fall
                                    // back to the plain name, then add the serial number.
                                    sztetelDR["SznevekNeH"] = sznevekHDT.ErtekTrim(Convert.ToInt32(sztetelDR["SznevekID"]), "SznevekNeH", sztetelDR["SznevekNeH"]);
                                    if (sztetelDR["SznevekNeH"] != DBNull.Value && sztetelDR["SznevekNeH"] != null)
                                        lineDescription = sztetelDR["SznevekNeH"].ToString();
                                    else lineDescription = sznevekHDT.ErtekTrim(Convert.ToInt32(sztetelDR["SznevekID"]), "SznevekNev", sztetelDR["SznevekNev"]);
                                    GyariszamKiolvas(ref lineDescription, sztetelDR["Egyeb"]);
                                }
                            }

                            // An article line takes its name (if none yet), customs tariff code,
                            // its type and unit from the article history as of invoice time.
                            if (sztetelDR["CikkID"] != DBNull.Value && Convert.ToInt32(sztetelDR["CikkID"]) != 0) {
                                cikkHDT.RekordID = Convert.ToInt32(sztetelDR["CikkID"]);
                                if (lineDescription == null) lineDescription = cikkHDT.ErtekTrim("CikkNev", sztetelDR["CikkNev"]);
                                productCode = cikkHDT.ErtekTrim("VTSZ", sztetelDR["VTSZ"]);
                                productCodeCategory = cikkHDT.ErtekTrim("VTSZType", sztetelDR["VTSZType"]);
                                unitOfMeasure = Convert.ToInt32(cikkHDT.Ertek("MeID", sztetelDR["MeID"]));
                            } else if (sztetelDR["SzolgID"] != DBNull.Value && Convert.ToInt32(sztetelDR["SzolgID"]) != 0) {
                                szolgalHDT.RekordID = Convert.ToInt32(sztetelDR["SzolgID"]);
                                // Waste invoices with a delivery period ending on or after a fixed
                                // date get fixed texts: outside the listed zones and for services
                                // whose name lacks "bérlet" the line is an emptying fee and marked
                                // as a candidate for the "Havidíj" text; otherwise it is container
                                // rental.
                                if (szamlaTipus == SzamlaTipus.Hulladek && Convert.ToDateTime(szamlaRow["Tkelt2"]) >= new DateTime(2014, 1, 1)) {
                                    sztetelDR["SzolgNev"] = szolgalHDT.ErtekTrim("SzolgNev", sztetelDR["SzolgNev"]);
                                    if ((szamlaRow["Zona"] != DBNull.Value ? Convert.ToInt32(szamlaRow["Zona"]) : 0) != 3 && (szamlaRow["Zona"] != DBNull.Value ? Convert.ToInt32(szamlaRow["Zona"]) : 0) != 14 && (szamlaRow["Zona"] != DBNull.Value ? Convert.ToInt32(szamlaRow["Zona"]) : 0) != 20 && (szamlaRow["Zona"] != DBNull.Value ? Convert.ToInt32(szamlaRow["Zona"]) : 0) != 6 && (szamlaRow["Zona"] != DBNull.Value ? Convert.ToInt32(szamlaRow["Zona"]) : 0) != 13 && (szamlaRow["Zona"] != DBNull.Value ? Convert.ToInt32(szamlaRow["Zona"]) : 0) != 9 && (szamlaRow["Zona"] != DBNull.Value ? Convert.ToInt32(szamlaRow["Zona"]) : 0) != 22 && !sztetelDR["SzolgNev"].ToString().ToLower().Contains("bérlet")) {
                                        lineDescription = "Ürítési díj";
                                        kedvezmenyCsoport = true;
                                    } else
                                        lineDescription = "Edénybérleti díj";
                                    // A known container name is appended to the fixed text after
                                    // the unit check below.
                                    if (sztetelDR["KedenyekNv"] != DBNull.Value && sztetelDR["KedenyekNv"].ToString().ToLower().Trim() != "ismeretlen")
                                        szolgkkCsoportNev = sztetelDR["KedenyekNv"].ToString().Trim();
                                }
                                // Without a waste text the description is service name and
                                // description joined by a space, trimmed when the description is
                                // null.
                                if (lineDescription == null) {
                                    sztetelDR["SzolgNev"] = szolgalHDT.ErtekTrim("SzolgNev", sztetelDR["SzolgNev"]);
                                    sztetelDR["SzolgLeir"] = szolgalHDT.ErtekTrim("SzolgLeir", sztetelDR["SzolgLeir"]);
                                    lineDescription = (sztetelDR["SzolgNev"] + " " + (sztetelDR["SzolgLeir"] != DBNull.Value ? sztetelDR["SzolgLeir"].ToString() : "")).Trim();
                                }

                                szjCode = szolgalHDT.ErtekTrim("SZJ", sztetelDR["SZJ"]);
                                // For this one forced-management combination the unit name is set
                                // to "üzlet" and unitOfMeasure stays null, so the unit lookup
                                // below is bypassed and the text is sent as is.
                                if (szamlaTipus == SzamlaTipus.Kenyszerkezelt && Convert.ToInt32(szamlaRow["Zona"]) == 291 && Convert.ToInt32(sztetelDR["FohelyID"]) == 1982 && sztetelDR["SzolgKod"].ToString().Trim() == "KKEZEL") {
                                    sztetelDR["MeNev"] = "üzlet";
                                } else
                                    unitOfMeasure = Convert.ToInt32(szolgalHDT.Ertek("MeID", sztetelDR["MeID"]));
                                // The service's KozvSzolg flag at invoice time becomes the line's
                                // quantity correction indicator.
                                quantityCorrection = Convert.ToBoolean(szolgalHDT.Ertek("KozvSzolg", sztetelDR["KozvSzolg"]));
                            }

                            // Lines with no name, article or service fall back to the free text:
                            // missing lines become "Ismeretlen". semlegesIdx marks where the
                            // unused text begins, e.g. 5 lines give index 3 and 1 line gives 1.
                            if (lineDescription == null) {
                                lineDescription = semlegesSorok.Length > 0 ? semlegesSorok[0].Trim() : "Ismeretlen";
                                sztetelDR["MeNev"] = semlegesSorok.Length > 1 ? semlegesSorok[1].Trim() : "Ismeretlen";
                                productCode = semlegesSorok.Length > 2 ? semlegesSorok[2].Trim() : "Ismeretlen";
                                semlegesIdx = semlegesSorok.Length > 2 ? 3 : semlegesSorok.Length;
                            }
                            // Empty codes become null so that no empty element is written for
                            // them.
                            if (productCode == "") productCode = null;
                            if (szjCode == "") szjCode = null;
                            for (int i = semlegesIdx; i < semlegesSorok.Length; i++) semleges += semlegesSorok[i] + "\r\n";
                            semleges = semleges.Trim();

                            // When the historical unit ID differs from the line's, the current
                            // name of that unit is looked up first; then the name valid at invoice
                            // time is taken from the unit history.
                            if (unitOfMeasure != null) {
                                if (unitOfMeasure != Convert.ToInt32(sztetelDR["MeID"])) {
                                    sztetelDR["MeID"] = unitOfMeasure;
                                    var tmpDR = meeDT.Rows.Find(unitOfMeasure);
                                    sztetelDR["MeNev"] = tmpDR["MeNev"].ToString().Trim();
                                }
                                meeHDT.RekordID = (int)unitOfMeasure;
                                sztetelDR["MeNev"] = meeHDT.ErtekTrim("MeNev", sztetelDR["MeNev"]);
                                // A waste emptying fee billed per month ("hónap") is described as
                                // "Havidíj".
                                if (kedvezmenyCsoport && sztetelDR["MeNev"].ToString().ToLower().Trim() == "hónap") lineDescription = "Havidíj";
                            } else if (sztetelDR["MeNev"].ToString().Trim() == "" && szamlaTipus == SzamlaTipus.Viz) {
                                sztetelDR["MeNev"] = "m3";
                            }
                            if (szolgkkCsoportNev != null)
                                lineDescription += " " + szolgkkCsoportNev;

                            decimal lineNetAmount = 0;
                            decimal lineNetAmountHUF = 0;
                            decimal unitPrice = 0;
                            decimal lineVatAmount = 0;
                            decimal lineVatAmountHUF = 0;
                            decimal lineGrossAmountNormal = 0;
                            decimal lineGrossAmountHUF = 0;
                            // The VAT key percentage becomes a rate, e.g. 27 becomes 0.27; it is
                            // nullable because RateType below may reject it.
                            decimal? tmpDecimal = Math.Round(Convert.ToDecimal(sztetelDR["Afakulcs"]), 2, MidpointRounding.AwayFromZero) / 100;
                            // Quantity, unit price and amounts are rounded to the decimals
                            // configured in the report setting (defaults 4, 4 and 2 from the
                            // query), half away from zero.
                            var quantity = Math.Round(Convert.ToDecimal(sztetelDR["Mennyiseg"]), Convert.ToInt32(szamlaRow["MennyisegT"]), MidpointRounding.AwayFromZero);
                            // Simplified: the unit price is gross (price times 1 plus rate) and
                            // only a gross amount is computed, in forint or the foreign currency
                            // price as DevizaID decides.
                            if (invoiceCategory == InvoiceCategoryType.SIMPLIFIED) {
                                unitPrice =
                                    Math.Round(
                                        Convert.ToDecimal(tmpInt2 == 1 ? sztetelDR["EgysegAr"] : sztetelDR["DevizaAr"]) * (1 + tmpDecimal.Value),
                                        Convert.ToInt32(szamlaRow["EgysegarT"]), MidpointRounding.AwayFromZero);
                                lineGrossAmountHUF = lineGrossAmountNormal = Math.Round(quantity * unitPrice, Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                                // The rate is turned into the VAT content ratio of the gross, rate
                                // / (1 + rate): 27% gives 27/127 ≈ 0.2126, 25% gives 0.2, 5% gives
                                // 5/105 ≈ 0.0476. Other rates keep their value.
                                if (tmpDecimal.Value == 0.27m)
                                    tmpDecimal = 0.2126m;
                                else if (tmpDecimal.Value == 0.25m)
                                    tmpDecimal = 0.2m;
                                else if (tmpDecimal.Value == 0.2m)
                                    tmpDecimal = 0.1667m;
                                else if (tmpDecimal.Value == 0.18m)
                                    tmpDecimal = 0.1525m;
                                else if (tmpDecimal.Value == 0.05m)
                                    tmpDecimal = 0.0476m;
                                // For a foreign currency the forint gross is the document gross
                                // times the exchange rate, rounded again.
                                if (tmpInt2 != 1)
                                    lineGrossAmountHUF = Math.Round(lineGrossAmountNormal * exchangeRate, Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                            } else {
                                // Normal: net is quantity times unit price, VAT and gross are each
                                // rounded from the net. E.g. 2 × 1000.50 at 0.27 with 2 decimals
                                // gives net 2001.00, VAT 540.27, gross 2541.27.
                                unitPrice = Math.Round(Convert.ToDecimal(tmpInt2 == 1 ? sztetelDR["EgysegAr"] : sztetelDR["DevizaAr"]), Convert.ToInt32(szamlaRow["EgysegarT"]), MidpointRounding.AwayFromZero);
                                lineNetAmountHUF = lineNetAmount = Math.Round(quantity * unitPrice, Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                                lineVatAmountHUF = lineVatAmount = Math.Round(lineNetAmount * tmpDecimal.Value, Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                                lineGrossAmountNormal = Math.Round(lineNetAmount * (1 + tmpDecimal.Value), Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                                if (tmpInt2 != 1) {
                                    lineNetAmountHUF = Math.Round(lineNetAmount * exchangeRate, Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                                    lineVatAmountHUF = Math.Round(lineVatAmount * exchangeRate, Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                                }
                                // The forint gross is the sum of the separately converted forint
                                // net and VAT, not the converted gross, so the forint figures add
                                // up.
                                lineGrossAmountHUF = lineNetAmountHUF + lineVatAmountHUF;
                            }

                            string itemCodeValue = null;
                            MentesKod? mentesKod = null;
                            // Tomb VAT mark 'F' makes every line domestic reverse charge;
                            // otherwise a zero rate needs an exemption code.
                            if (Convert.ToChar(szamlaRow["TombAfa"]) == 'F')
                                itemChoiceType = ItemChoiceType2.vatDomesticReverseCharge;
                            else if (tmpDecimal.Value == 0) {
                                // A zero-rate line without an exemption code stops the line loop
                                // and the invoice is rejected with this message.
                                if (sztetelDR["MentesKod"] == DBNull.Value) {
                                    hiba = "Nincs megadva az ÁFA mentes kód";
                                    szlaSorBreak = true;
                                    break;
                                }
                                // Letter codes T, K, E, N and A are exemptions; Á, 3, 2, 1, H and
                                // R are out of scope. Another character leaves the item choice
                                // unchanged and no code set.
                                if (Convert.ToChar(sztetelDR["MentesKod"]) == 'T') {
                                    itemChoiceType = ItemChoiceType2.vatExemption;
                                    mentesKod = MentesKod.TAM;
                                } else if (Convert.ToChar(sztetelDR["MentesKod"]) == 'K') {
                                    itemChoiceType = ItemChoiceType2.vatExemption;
                                    mentesKod = MentesKod.KBAET;
                                } else if (Convert.ToChar(sztetelDR["MentesKod"]) == 'E') {
                                    itemChoiceType = ItemChoiceType2.vatExemption;
                                    mentesKod = MentesKod.EAM;
                                } else if (Convert.ToChar(sztetelDR["MentesKod"]) == 'N') {
                                    itemChoiceType = ItemChoiceType2.vatExemption;
                                    mentesKod = MentesKod.NAM;
                                } else if (Convert.ToChar(sztetelDR["MentesKod"]) == 'A') {
                                    itemChoiceType = ItemChoiceType2.vatExemption;
                                    mentesKod = MentesKod.AAM;
                                } else if (Convert.ToChar(sztetelDR["MentesKod"]) == 'Á') {
                                    itemChoiceType = ItemChoiceType2.vatOutOfScope;
                                    mentesKod = MentesKod.ATK;
                                } else if (Convert.ToChar(sztetelDR["MentesKod"]) == '3') {
                                    itemChoiceType = ItemChoiceType2.vatOutOfScope;
                                    mentesKod = MentesKod.EUFAD37;
                                } else if (Convert.ToChar(sztetelDR["MentesKod"]) == '2') {
                                    itemChoiceType = ItemChoiceType2.vatOutOfScope;
                                    mentesKod = MentesKod.EUFADE;
                                } else if (Convert.ToChar(sztetelDR["MentesKod"]) == '1') {
                                    itemChoiceType = ItemChoiceType2.vatOutOfScope;
                                    mentesKod = MentesKod.EUE;
                                } else if (Convert.ToChar(sztetelDR["MentesKod"]) == 'H') {
                                    itemChoiceType = ItemChoiceType2.vatOutOfScope;
                                    mentesKod = MentesKod.HO;
                                } else if (Convert.ToChar(sztetelDR["MentesKod"]) == 'R') {
                                    itemChoiceType = ItemChoiceType2.vatOutOfScope;
                                    mentesKod = MentesKod.UNKNOWN;
                                }
                            }

                            // RateType returns null for a rate it does not accept, which rejects
                            // the invoice.
                            tmpDecimal = RateType(tmpDecimal);
                            if (tmpDecimal == null) {
                                szlaSorBreak = true;
                                break;
                            }

                            // The group key combines the rate and the exemption code, so zero-rate
                            // lines with different codes get separate summary rows while lines
                            // with the same rate and no code share one.
                            var afaRovatKey = tmpDecimal.Value.ToString() + (mentesKod != null ? mentesKod.Value.ToString() : "");
                            // AfaRovat is reassigned after the changes, which keeps the totals
                            // correct whether it is a struct or a class.
                            if (afaRovatok.ContainsKey(afaRovatKey)) {
                                var ar = afaRovatok[afaRovatKey];
                                ar.netto += lineNetAmount;
                                ar.nettoFt += lineNetAmountHUF;
                                ar.afa += lineVatAmount;
                                ar.afaFt += lineVatAmountHUF;
                                ar.brutto += lineGrossAmountNormal;
                                ar.bruttoFt += lineGrossAmountHUF;
                                afaRovatok[afaRovatKey] = ar;
                            } else {
                                afaRovatok.Add(afaRovatKey, new AfaRovat(tmpDecimal.Value, itemChoiceType, lineNetAmount, lineNetAmountHUF, lineVatAmount, lineVatAmountHUF, lineGrossAmountNormal, lineGrossAmountHUF, mentesKod));
                            }
                            // LineXElement returns null for a line it cannot build, which stops
                            // the loop and rejects the invoice; lineModificationReference advances
                            // in step with the line number.
                            var lineXElement = LineXElement(
                                invoiceCategory, lineNumber, lineDescription, itemCodeValue, productCode, productCodeCategory, szjCode, quantity, sztetelDR["MeNev"].ToString().Trim(), quantityCorrection, lineNetAmount, lineNetAmountHUF,
                                unitPrice, itemChoiceType, mentesKod, tmpDecimal.Value, lineVatAmount, lineVatAmountHUF, lineGrossAmountNormal, lineGrossAmountHUF, lineModificationReference
                            );
                            if (lineXElement == null) {
                                szlaSorBreak = true;
                                break;
                            } else {
                                linesXElement.Add(lineXElement);
                                lineNumber++;
                                if (lineModificationReference != null)
                                    lineModificationReference++;
                            }
                        }
                        if (szlaSorBreak) {
                            XmlHiba(tmpSzamlaID);
                            continue;
                        }

                        // A percentage discount adds one negative line per VAT group, built from
                        // the group totals gathered above.
                        var kedvezmeny = Convert.ToDecimal(szamlaRow["Kedvezmeny"]);
                        if (kedvezmeny != 0) {
                            var list = new List<string>(afaRovatok.Keys);
                            foreach (var s in list) {
                                var ar = afaRovatok[s];
                                decimal lineNetAmount = 0;
                                decimal lineNetAmountHUF = 0;
                                decimal lineVatAmount = 0;
                                decimal lineVatAmountHUF = 0;
                                decimal lineGrossAmountHUF = 0;
                                decimal lineGrossAmountNormal = 0;
                                // Simplified: the discount is the percentage of the group gross,
                                // negated. E.g. gross 12700 at 10% gives -1270.
                                if (invoiceCategory == InvoiceCategoryType.SIMPLIFIED) {
                                    lineGrossAmountHUF = lineGrossAmountNormal =
                                        Math.Round(ar.brutto * (kedvezmeny / 100), Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero) * -1;
                                    if (tmpInt2 != 1)
                                        lineGrossAmountHUF = Math.Round(lineGrossAmountNormal * exchangeRate, Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                                } else {
                                    // Normal: net discount is the percentage of the group net,
                                    // negated, and VAT and gross follow at the group rate. E.g.
                                    // net 10000, 10%, 0.27 gives -1000, -270 and -1270.
                                    lineNetAmountHUF = lineNetAmount =
                                        Math.Round(ar.netto * (kedvezmeny / 100), Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero) * -1;
                                    lineVatAmountHUF = lineVatAmount =
                                        Math.Round(lineNetAmount * ar.szazalek, Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                                    lineGrossAmountHUF = lineGrossAmountNormal =
                                        Math.Round(lineNetAmount * (1 + ar.szazalek), Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                                    if (tmpInt2 != 1) {
                                        lineNetAmountHUF = Math.Round(lineNetAmount * exchangeRate, Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                                        lineVatAmountHUF = Math.Round(lineVatAmount * exchangeRate, Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                                        lineGrossAmountHUF = lineNetAmountHUF + lineVatAmountHUF;
                                    }
                                }

                                // The discount is added into the group, so the summaries below
                                // show amounts after discount.
                                ar.netto += lineNetAmount;
                                ar.nettoFt += lineNetAmountHUF;
                                ar.afa += lineVatAmount;
                                ar.afaFt += lineVatAmountHUF;
                                ar.brutto += lineGrossAmountNormal;
                                ar.bruttoFt += lineGrossAmountHUF;
                                afaRovatok[s] = ar;

                                // The discount line has quantity 1, unit "db", a text such as "10%
                                // kedvezmény", and its unit price equals its gross (simplified) or
                                // net amount.
                                var lineXElement = LineXElement(
                                    invoiceCategory, lineNumber, kedvezmeny + "% kedvezmény", null, null, null, null, 1, "db", false, lineNetAmount, lineNetAmountHUF,
                                    (invoiceCategory == InvoiceCategoryType.SIMPLIFIED) ? lineGrossAmountNormal : lineNetAmount, ar.itemChoiceType, ar.mentesKod, ar.szazalek, lineVatAmount, lineVatAmountHUF, lineGrossAmountNormal,
                                    lineGrossAmountHUF, lineModificationReference
                                );
                                // A failed discount line sets szlaSorBreak but the invoice is
                                // rejected only at the check after the summaries.
                                if (lineXElement == null) {
                                    szlaSorBreak = true;
                                    break;
                                } else {
                                    linesXElement.Add(lineXElement);
                                    lineNumber++;
                                    if (lineModificationReference != null)
                                        lineModificationReference++;
                                }
                            }
                        }

                        // The individual exemption element is written when the ninth character of
                        // the supplier tax number is '1'; optional elements are passed as null,
                        // which XElement skips.
                        invoice.Add(
                            new XElement(xNamespaceData + "invoiceHead", new[] {
                                new XElement(xNamespaceData + "supplierInfo", new object[] {
                                    supplierTaxNumberXElement,
                                    taxNumber == null ? null : new XElement(xNamespaceData + "communityVatNumber", taxNumber),
                                    new XElement(xNamespaceData + "supplierName", SimpleText512NotBlankType(szallitoNev)),
                                    new XElement(xNamespaceData + "supplierAddress", supplierAddressXElement),
                                    supplierTaxNum[8] == '1' ? new XElement(xNamespaceData + "individualExemption", true) : null,
                                    szallitoJovedeki == null ? null : new XElement(xNamespaceData + "exciseLicenceNum", SimpleText512NotBlankType(szallitoJovedeki))
                                }),
                                new XElement(xNamespaceData + "customerInfo", new object[] {
                                    new XElement(xNamespaceData + "customerVatStatus", customerVatStatus.ToString()),
                                    customerVatDataXElement,
                                    customerVatStatus != CustomerVatStatusType.PRIVATE_PERSON ? new XElement(xNamespaceData + "customerName", SimpleText512NotBlankType(szamlaRow["VevoNev"] + " " + (szamlaRow["VevoNevF"] != DBNull.Value ? szamlaRow["VevoNevF"].ToString() : ""))) : null,
                                    customerVatStatus != CustomerVatStatusType.PRIVATE_PERSON ? new XElement(xNamespaceData + "customerAddress", customerAddressXElement) : null
                                }),
                                new XElement(xNamespaceData + "invoiceDetail", new object[] {
                                    new XElement(xNamespaceData + "invoiceCategory", invoiceCategory),
                                    new XElement(xNamespaceData + "invoiceDeliveryDate", DateType(szamlaRow["Tkelt"])),
                                    ((szamlaRow["Tkelt1"] != DBNull.Value) ? new XElement(xNamespaceData + "invoiceDeliveryPeriodStart", DateType(szamlaRow["Tkelt1"])) : null),
                                    ((szamlaRow["Tkelt2"] != DBNull.Value) ? new XElement(xNamespaceData + "invoiceDeliveryPeriodEnd", DateType(szamlaRow["Tkelt2"])) : null),
                                    ((szamlaRow["KulonAFA"] != DBNull.Value && szamlaRow["KulonAFA"].ToString() == "L") ? new XElement(xNamespaceData + "periodicalSettlement", true) : null),
                                    szallitoKisadozom ? new XElement(xNamespaceData + "smallBusinessIndicator", szallitoKisadozom) : null,
                                    new XElement(xNamespaceData + "currencyCode", currencyCode),
                                    new XElement(xNamespaceData + "exchangeRate", exchangeRate),
                                    selfBillingIndicator ? new XElement(xNamespaceData + "selfBillingIndicator", selfBillingIndicator) : null,
                                    new XElement(xNamespaceData + "paymentMethod", paymentMethod),
                                    new XElement(xNamespaceData + "paymentDate", DateType(szamlaRow["Fizhat"])),
                                    szallitoPenzforgalm ? new XElement(xNamespaceData + "cashAccountingIndicator", szallitoPenzforgalm) : null,
                                    new XElement(xNamespaceData + "invoiceAppearance", (szamlaRow["Eszolgal"] != DBNull.Value && Convert.ToChar(szamlaRow["Eszolgal"]) != '-') ? InvoiceAppearanceType.ELECTRONIC : InvoiceAppearanceType.PAPER)
                                })
                            })
                        );

                        // With no lines, no invoiceLines element is written and a zero group is
                        // added (rate 27% for normal, 0 for simplified) so the summary still has
                        // one VAT row.
                        if (sztetelDRs.Length > 0) {
                            linesXElement.AddFirst(new XElement(xNamespaceData + "mergedItemIndicator", false));
                            invoice.Add(linesXElement);
                        } else {
                            afaRovatok.Add("27", new AfaRovat((invoiceCategory == InvoiceCategoryType.SIMPLIFIED) ? 0 : 0.27m, (invoiceCategory == InvoiceCategoryType.SIMPLIFIED) ? ItemChoiceType2.vatContent : ItemChoiceType2.vatPercentage, 0, 0, 0, 0, 0, 0, null));
                        }

                        var summaryNormal = new XElement(xNamespaceData + "summaryNormal");
                        var summarySimplified = new List<XElement>();
                        decimal? invoiceNetAmount = 0;
                        decimal? invoiceNetAmountHUF = 0;
                        decimal? invoiceVatAmount = 0;
                        decimal? invoiceVatAmountHUF = 0;
                        // A stored rounding is removed when the gross is divisible by 5, and the
                        // net is recomputed as gross minus VAT. E.g. Brutto 1270, Kerekites 2 and
                        // AFA 270 give 1268 and 998.
                        if (Convert.ToDecimal(szamlaRow["Kerekites"]) != 0 && Convert.ToDecimal(szamlaRow["Brutto"]) % 5 == 0) {
                            szamlaRow["Brutto"] = Convert.ToDecimal(szamlaRow["Brutto"]) - Convert.ToDecimal(szamlaRow["Kerekites"]);
                            szamlaRow["Netto"] = Convert.ToDecimal(szamlaRow["Brutto"]) - Convert.ToDecimal(szamlaRow["AFA"]);
                        }
                        // Invoice totals come from the invoice header, not from summing lines; the
                        // forint gross starts equal to the header gross.
                        decimal? invoiceGrossAmount = Math.Round(Convert.ToDecimal(szamlaRow["Brutto"]), Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                        decimal? invoiceGrossAmountHUF = invoiceGrossAmount;
                        // For normal invoices the header net and VAT are the forint amounts; for a
                        // foreign currency the document-currency net and VAT are summed from the
                        // VAT groups instead.
                        if (invoiceCategory != InvoiceCategoryType.SIMPLIFIED) {
                            invoiceNetAmountHUF = invoiceNetAmount = Math.Round(Convert.ToDecimal(szamlaRow["Netto"]), Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                            invoiceVatAmountHUF = invoiceVatAmount = Math.Round(Convert.ToDecimal(szamlaRow["AFA"]), Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                            if (tmpInt2 != 1) {
                                invoiceNetAmount = Math.Round(afaRovatok.Sum(x => x.Value.netto), Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                                invoiceVatAmount = Math.Round(afaRovatok.Sum(x => x.Value.afa), Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                            }

                            // MonetaryType returns null for an amount it does not accept, which
                            // rejects the invoice.
                            invoiceNetAmount = MonetaryType(invoiceNetAmount);
                            if (invoiceNetAmount == null) {
                                XmlHiba(tmpSzamlaID);
                                continue;
                            }
                            invoiceNetAmountHUF = MonetaryType(invoiceNetAmountHUF);
                            if (invoiceNetAmountHUF == null) {
                                XmlHiba(tmpSzamlaID);
                                continue;
                            }
                            invoiceVatAmount = MonetaryType(invoiceVatAmount);
                            if (invoiceVatAmount == null) {
                                XmlHiba(tmpSzamlaID);
                                continue;
                            }
                            invoiceVatAmountHUF = MonetaryType(invoiceVatAmountHUF);
                            if (invoiceVatAmountHUF == null) {
                                XmlHiba(tmpSzamlaID);
                                continue;
                            }
                        }
                        // For a foreign currency the document gross is the stored currency value,
                        // and the net is set to gross minus VAT when they do not add up, so
                        // rounding differences land in the net.
                        if (tmpInt2 != 1) {
                            invoiceGrossAmount = Math.Round(Convert.ToDecimal(szamlaRow["DevizaErt"]), Convert.ToInt32(szamlaRow["ErtekT"]), MidpointRounding.AwayFromZero);
                            if (invoiceCategory != InvoiceCategoryType.SIMPLIFIED && invoiceNetAmount + invoiceVatAmount != invoiceGrossAmount)
                                invoiceNetAmount = invoiceGrossAmount - invoiceVatAmount;
                        }
                        // With a single VAT group its totals are replaced by the invoice totals,
                        // so the summary row matches the header exactly even where line rounding
                        // differs.
                        if (afaRovatok.Count == 1) {
                            var key = afaRovatok.First().Key;
                            var rov = afaRovatok[key];
                            rov.netto = invoiceNetAmount.Value;
                            rov.nettoFt = invoiceNetAmountHUF.Value;
                            rov.afa = invoiceVatAmount.Value;
                            rov.afaFt = invoiceVatAmountHUF.Value;
                            rov.brutto = invoiceGrossAmount.Value;
                            rov.bruttoFt = invoiceGrossAmountHUF.Value;
                            afaRovatok[key] = rov;
                        }
                        // Each VAT group becomes a summary row: simplified ones carry gross VAT
                        // content amounts, normal ones net, VAT and gross data in both currencies;
                        // an amount or rate the helpers reject aborts the summary and the invoice.
                        foreach (var afaRovat in afaRovatok) {
                            var au = MonetaryType(afaRovat.Value.brutto);
                            if (au == null) {
                                szlaSorBreak = true;
                                break;
                            }
                            var auft = MonetaryType(afaRovat.Value.bruttoFt);
                            if (auft == null) {
                                szlaSorBreak = true;
                                break;
                            }
                            if (invoiceCategory == InvoiceCategoryType.SIMPLIFIED) {
                                summarySimplified.Add(new XElement(xNamespaceData + "summarySimplified",
                                    new XElement(xNamespaceData + "vatRate", VatRateValueXElement(afaRovat.Value.itemChoiceType, afaRovat.Value.szazalek, afaRovat.Value.mentesKod)),
                                    new XElement(xNamespaceData + "vatContentGrossAmount", au),
                                    new XElement(xNamespaceData + "vatContentGrossAmountHUF", auft)
                                ));
                            } else {
                                var vatRateXElement = VatRateValueXElement(afaRovat.Value.itemChoiceType, afaRovat.Value.szazalek, afaRovat.Value.mentesKod);
                                if (vatRateXElement == null) {
                                    szlaSorBreak = true;
                                    break;
                                }
                                var tel = new XElement(xNamespaceData + "summaryByVatRate",
                                    new XElement(xNamespaceData + "vatRate", vatRateXElement)
                                );
                                var n = MonetaryType(afaRovat.Value.netto);
                                if (n == null) {
                                    szlaSorBreak = true;
                                    break;
                                }
                                var nft = MonetaryType(afaRovat.Value.nettoFt);
                                if (nft == null) {
                                    szlaSorBreak = true;
                                    break;
                                }
                                var a = MonetaryType(afaRovat.Value.afa);
                                if (a == null) {
                                    szlaSorBreak = true;
                                    break;
                                }
                                var aft = MonetaryType(afaRovat.Value.afaFt);
                                if (aft == null) {
                                    szlaSorBreak = true;
                                    break;
                                }
                                tel.Add(new XElement(xNamespaceData + "vatRateNetData", new object[] { new XElement(xNamespaceData + "vatRateNetAmount", n), new XElement(xNamespaceData + "vatRateNetAmountHUF", nft) }));
                                tel.Add(new XElement(xNamespaceData + "vatRateVatData", new object[] { new XElement(xNamespaceData + "vatRateVatAmount", a), new XElement(xNamespaceData + "vatRateVatAmountHUF", aft) }));
                                tel.Add(new XElement(xNamespaceData + "vatRateGrossData", new object[] { new XElement(xNamespaceData + "vatRateGrossAmount", au), new XElement(xNamespaceData + "vatRateGrossAmountHUF", auft) }));
                                summaryNormal.Add(tel);
                            }
                        }
                        // Also catches a failed discount line from the discount loop.
                        if (szlaSorBreak) {
                            XmlHiba(tmpSzamlaID);
                            continue;
                        }
                        // Normal invoices put the invoice net and VAT totals after the VAT rows;
                        // the gross totals follow in their own element.
                        var xElement = new XElement(xNamespaceData + "invoiceSummary");
                        if (invoiceCategory == InvoiceCategoryType.SIMPLIFIED)
                            xElement.Add(summarySimplified);
                        else {
                            summaryNormal.Add(
                                new XElement(xNamespaceData + "invoiceNetAmount", invoiceNetAmount),
                                new XElement(xNamespaceData + "invoiceNetAmountHUF", invoiceNetAmountHUF),
                                new XElement(xNamespaceData + "invoiceVatAmount", invoiceVatAmount),
                                new XElement(xNamespaceData + "invoiceVatAmountHUF", invoiceVatAmountHUF)
                            );
                            xElement.Add(summaryNormal);
                        }

                        invoiceGrossAmount = MonetaryType(invoiceGrossAmount);
                        if (invoiceGrossAmount == null) {
                            XmlHiba(tmpSzamlaID);
                            continue;
                        }
                        xElement.Add(
                            new XElement(xNamespaceData + "summaryGrossData",
                                new XElement(xNamespaceData + "invoiceGrossAmount", invoiceGrossAmount),
                                new XElement(xNamespaceData + "invoiceGrossAmountHUF", invoiceGrossAmountHUF)
                            )
                        );
                        invoice.Add(xElement);

                        // With several referenced invoices the finished invoice is copied into one
                        // batchInvoice per reference, numbered from 1.
                        if (szlaHivList.Count > 1) {
                            XElement invoiceMain = new XElement(xNamespaceData + "invoiceMain");
                            for (int szlaHivIdx = 0; szlaHivIdx < szlaHivList.Count; szlaHivIdx++) {
                                var subInvoice = new XElement(invoice);
                                if (szlaHivIdx > 0) {
                                    // Later copies get their own invoiceReference, and when their
                                    // first line number differs from the first reference's, the
                                    // line references are renumbered from it.
                                    subInvoice.Element(xNamespaceData + "invoiceReference").ReplaceWith(InvoiceReferenceXElement(szlaHivList[szlaHivIdx]));
                                    if (szlaHivList[0].lineModificationReference != szlaHivList[szlaHivIdx].lineModificationReference) {
                                        // E.g. if the first reference starts at 8 and this one at
                                        // 4, the copied lines refer to 4, 5, 6 and so on,
                                        // following the order of the lines.
                                        var lmr = szlaHivList[szlaHivIdx].lineModificationReference;
                                        var subInvoiceLines = subInvoice.Element(xNamespaceData + "invoiceLines");
                                        if (subInvoiceLines != null) {
                                            foreach (var subInvoiceLine in subInvoiceLines.Elements(xNamespaceData + "line")) {
                                                subInvoiceLine.Element(xNamespaceData + "lineModificationReference").Element(xNamespaceData + "lineNumberReference").Value = lmr.ToString();
                                                lmr++;
                                            }
                                        }
                                    }
                                }
                                invoiceMain.Add(new XElement(xNamespaceData + "batchInvoice",
                                        new XElement(xNamespaceData + "batchIndex", szlaHivIdx + 1),
                                        subInvoice)
                                );
                            }
                            invoiceData.Add(invoiceMain);
                        } else
                            invoiceData.Add(new XElement(xNamespaceData + "invoiceMain", invoice));

                        // The document is checked against the three schemas kept in resources
                        // before it is queued; a failing invoice is skipped.
                        var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null));
                        doc.Add(invoiceData);

                        if (!XMLEllenorzes(doc, new[] {
                            Resources.common,
                            Resources.invoiceBase,
                            Resources.invoiceData
                        })) {
                            XmlHiba(tmpSzamlaID, "Hiba a számla generálás XML struktúrában");
                            continue;
                        }

                        // The software name and main version are taken from the first invoice that
                        // has both, and kept for the rest of the run.
                        if (softwareName == null && softwareMainVersion == null && szamlaRow["Prgtitle"].ToString().Trim() != "" && szamlaRow["VerzioSzam"].ToString().Trim() != "") {
                            softwareName = szamlaRow["Prgtitle"].ToString().Trim();
                            softwareMainVersion = MyUtility.FoVerzio(szamlaRow["VerzioSzam"].ToString().Trim());
                        }

                        // The XML is stored UTF-8 encoded as Base64 together with the operation
                        // chosen above.
                        onlineSzamlaXMLList.Add(new OnlineSzamlaXML(tmpSzamlaID, Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.ToString())), manageInvoiceOperation));
                        aktSzamlaSor++;
                        // A fresh query generates a single invoice per call; a batch invoice also
                        // drops the result set so it is not reused by a later call.
                        if (szamlaLekerTipus == SzamlaLekerTipus.Lekerdez) {
                            if (szlaHivList.Count > 1)
                                szamlakDT = null;
                            return HibaTipus.Rendben;
                        }
                        // In Tovabbi mode the loop keeps going until the token has under 60
                        // seconds left, then the package is sent.
                        if (tokenErvenyes - tokenStopwatch.Elapsed.TotalSeconds < 60) {
                            tokenStopwatch.Stop();
                            return HibaTipus.Rendben;
                        }
                    } catch (Exception ex) {
                        // Any exception while building one invoice is reported for that invoice
                        // and the loop continues with the next pass.
                        XmlHiba(tmpSzamlaID, ex.Message);
                    }
                }
            }

            // Nothing generated and nothing waiting for a status query means there is nothing to
            // send.
            if (onlineSzamlaXMLList.Count == 0 && szamlaKeresek.Count == 0)
                return HibaTipus.Kilep;

            // If the package has room and the token has more than 60 seconds left, the row pointer
            // is reset and the method calls itself in Tovabbi mode, whose query excludes the
            // invoices already handled, to fill the package further.
            if (onlineSzamlaXMLList.Count > 0 && onlineSzamlaXMLList.Count < csomagSzamlaDb && tokenErvenyes - tokenStopwatch.Elapsed.TotalSeconds > 60) {
                aktSzamlaSor = 0;
                szamlaLekerTipus = SzamlaLekerTipus.Tovabbi;
                return OnlineSzamlaXMLGeneral();
            }

            if (tokenStopwatch != null) tokenStopwatch.Stop();
            return HibaTipus.Rendben;
        }
    }
}
