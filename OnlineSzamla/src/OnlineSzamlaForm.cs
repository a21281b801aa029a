/*
 * Drives the NAV online invoice workflows as a form that runs one requested operation (sending
 * invoices, querying their status or data, testing a token, querying a taxpayer or an invoice
 * digest) and then closes itself. The Shown handler picks the workflow. Each step records itself
 * in folyamatTipus, so when a network check or request asks for a retry, the timer tick re-enters
 * that same step later. Sending with an invoice book given works in batches: generate XML, get a
 * token, send, start a separate status-query process for the transaction, reset the batch state,
 * and generate again until nothing is left. Retry delays grow through MuveletUjraIndit, which
 * shares the ujraProba counter with the steps that reset it.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Linq;

using System.Windows.Forms;
using System.Diagnostics;

using System.Xml.Linq;

using static Quameno.MyUtility;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509;

#endregion

namespace Quameno {
    public partial class OnlineSzamlaForm : Form {

        /// <summary>
        /// Created in the Load handler rather than the constructor. Its mode depends on whether a
        /// dbf path was passed.
        /// </summary>
        private Vezerlo vezerlo;

        /// <summary>
        /// Service base address, chosen once in the constructor from the test or production setting
        /// according to teszt.
        /// </summary>
        private string https;
        /// <summary>
        /// Selects which workflow OnlineSzamlaForm_Shown starts. It is fixed for the life of the
        /// form.
        /// </summary>
        private MuveletTipus muveletTipus;
        /// <summary>
        /// When true, the status and data query steps check connectivity with Ping before calling
        /// the service. The query workflows and every retry path set it.
        /// </summary>
        private bool teszt, pingel = false;
        private string server, adatbazis;
        /// <summary>
        /// szamlaID limits work to one invoice. tombID marks invoice-book batch mode, which sends
        /// repeatedly and hands status checks to separate processes.
        /// </summary>
        private int? szamlaID, tombID, kpVevoID;
        private DateTime? datumTol, datumIg;
        private string transactionId;
        private string dbf;
        private string szamlaszam;
        private InvoiceDirectionType invoiceDirectionType;
        private string adoszam;
        private List<OnlineSzamlaXML> onlineSzamlaXMLList = new List<OnlineSzamlaXML>();
        private int ujraProba = 0;
        private int pingUjraIdo = 10000, muveletUjraIdo = 15000;            // 10s ill. 15s
        /// <summary>
        /// The step that is currently running. timer_Tick switches on it to resume the right step
        /// after a delay, so each step method sets it first.
        /// </summary>
        private FolyamatTipus folyamatTipus;
        private string hiba;
        /// <summary>
        /// Result of the last token request. SzamlaKuldes reads its encodedExchangeToken, so a
        /// token must be fetched before any send.
        /// </summary>
        private TokenExchangeResponse ter;                                  
        private bool szamlaKuldesUjra = false;                              // Szamla kuldes ujraprobalkozasa
        private XNamespace xNamespaceCommon = "http://schemas.nav.gov.hu/NTCA/1.0/common";
        private XNamespace xNamespaceData = "http://schemas.nav.gov.hu/OSA/3.0/data";
        private XNamespace xNamespaceApi = "http://schemas.nav.gov.hu/OSA/3.0/api";
        private XNamespace xNamespaceBase = "http://schemas.nav.gov.hu/OSA/3.0/base";
        private int csomagSzamlaDb = 100;                                   // XML-ben seybadonként küldendő számlák max. száma (API 3.0 szerint)
        private int tokenErvenyes = 300;                                    // Tokenek érvényessége szekundumban (API 3.0 szerint)
        private Stopwatch tokenStopwatch = null;                            // Token visszavonásáig eltelt idő mérése
        
        /// <summary>
        /// Invoices whose status or data is to be queried, each with its transaction id.
        /// </summary>
        private List<SzamlaKer> szamlaKeresek = new List<SzamlaKer>();
        private List<int> elozmenyesSzamlak = new List<int>();              // Módostó/helyesbítő számlák eredeti számlái
        private DataTable szamlakDT, sztetelDT;
        private bool kozuzemiKoteg = false;

        /// <summary>
        /// Lekerdez means the next batch still needs a token before sending. Folytat means the
        /// token just obtained is reused and XML generation goes straight on to SzamlaKuldes.
        /// </summary>
        private SzamlaLekerTipus szamlaLekerTipus = SzamlaLekerTipus.Lekerdez;
        private int aktSzamlaSor = 0;                                       // Aktualis OnlineSzamlaXML pointere
        /// <summary>
        /// Set to true after a batch has been sent in invoice-book mode, before the next batch is
        /// generated.
        /// </summary>
        private bool sikeresBekuldes = false;

        // Egyéb HistoryDataTablek
        private HistoryDataTable cegHDT, vevoHDT, varosokHDT, orszagHDT, utcakHDT, koztertpHDT, cikkHDT, szolgalHDT, meeHDT, sznevekHDT, szlatombHDT, szallitoHDT;
        private DataTable varosokDT, orszagDT, utcakDT, koztertpDT, meeDT;
        private DataRow szallitoRow;

        /// <summary>
        /// Filled only when a dbf path is given. Otherwise both stay null.
        /// </summary>
        private string softwareName;
        private string softwareMainVersion;
        private Button adoszamEllenorzesButton;
        private Timer timer;
        private Label cegLabel;
        private Label szamlaLabel;
        private ListBox esemenyListBox;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// NAV on-line számla szolgáltatás űrlap konstrûktor
        /// </summary>
        /// <param name="muveletTipus">Számla műveletek típusa: ManageInvoice, QueryInvoiceStatus, QueryInvoiceData, TokenExchangeTest, QueryTaxpayer, QueryInvoiceDigest</param>
        /// <param name="szamlaID">null vagy SzamlaID ha csak egy számlát akarunk feldolgozni</param>
        public OnlineSzamlaForm(MuveletTipus muveletTipus, bool teszt, string server, string adatbazis, int? szamlaID, string adoszam, int? tombID,
                                        DateTime? datumTol, DateTime? datumIg, string transactionID, string dbf, string szamlaszam, InvoiceDirectionType invoiceDirectionType) {
            InitializeComponent();
            this.muveletTipus = muveletTipus;
            this.teszt = teszt;
            this.server = server;
            this.adatbazis = adatbazis;
            this.szamlaID = szamlaID;
            this.adoszam = adoszam;
            this.tombID = tombID;
            this.datumTol = datumTol;
            this.datumIg = datumIg;
            transactionId = transactionID;
            this.dbf = dbf;
            this.szamlaszam = szamlaszam;
            this.invoiceDirectionType = invoiceDirectionType;
            // The test flag decides here, once, which endpoint every later request of this form
            // uses.
            https = teszt ? Properties.Settings.Default.NavTesztCim : Properties.Settings.Default.NavCim;
            // Registers this form in a static property of Vezerlo, so code reached through Vezerlo
            // can refer to the running form.
            Vezerlo.FoForm = this;

            if (dbf != null) {
                softwareName = "Kolibri";
                softwareMainVersion = "1.4";
            }
        }

        private void OnlineSzamlaForm_Load(object sender, EventArgs e) {
            vezerlo = new Vezerlo(dbf != null);
            // Assumes the CEG table holds at least one row. Index 0 is treated as the issuing
            // company throughout this form.
            cegLabel.Text = "Cég: " + Vezerlo.QuamenoDS.CEG[0].cegnev.Trim();
            szamlaLabel.Text = "Számla: " + (szamlaID.HasValue ? szamlaID.Value.ToString() : "");
        }

        /// <summary>
        /// Runs once the form is visible, so the long-running work starts with the event list on
        /// screen. Any exception thrown during this dispatch is logged and the form closes.
        /// </summary>
        private void OnlineSzamlaForm_Shown(object sender, EventArgs e) {
            try {
                switch (muveletTipus) {
                    case MuveletTipus.ManageInvoice:
                        OnlineSzamlaXMLGeneralas();
                        break;
                    case MuveletTipus.QueryInvoiceStatus:
                        pingel = true;
                        if (szamlaID.HasValue) {
                            szamlaKeresek.Add(new SzamlaKer(szamlaID.Value, null, 0, false));
                            MegbizasosSzallitoBetolt(szamlaID.Value);
                        } else {
                            // Collects every invoice of the given transaction except those whose
                            // status is 'O' or 'X'. ORDER BY makes Rows[0] the lowest SzamlaID,
                            // and that invoice supplies the issuer credentials below.
                            DataTable tranzakciosSzamlakDT = MyData.Lekerdezes(@"SELECT SzamlaID FROM ONLINEST WHERE OnSzlaTrID = ? AND OnSzlaStat NOT IN('O','X') ORDER BY SzamlaID", new object[] { transactionId });
                            if (tranzakciosSzamlakDT.Rows.Count == 0) {
                                LogHiba(HibaTipus.Kilep, "Nincs a megadott tranzakció azonosítónak megfelelő számla");
                                Close();
                                return;
                            }
                            // Each request carries the transaction id and the value Index computes
                            // for that invoice within it. The final false matches the status-only
                            // query, while QueryInvoiceData passes true.
                            foreach (DataRow tranzakciosSzamlaRow in tranzakciosSzamlakDT.Rows) szamlaKeresek.Add(new SzamlaKer(Convert.ToInt32(tranzakciosSzamlaRow["SzamlaID"]), transactionId, Index(transactionId, Convert.ToInt32(tranzakciosSzamlaRow["SzamlaID"])), false));
                            MegbizasosSzallitoBetolt(Convert.ToInt32(tranzakciosSzamlakDT.Rows[0]["SzamlaID"]));
                        }
                        SzamlaStatuszKeres();
                        break;
                    case MuveletTipus.QueryInvoiceData:
                        pingel = true;
                        if (szamlaID.HasValue) { 
                            szamlaKeresek.Add(new SzamlaKer(szamlaID.Value, null, 0, true));
                            MegbizasosSzallitoBetolt(szamlaID.Value);
                            SzamlaLekeres();
                        } else {
                            // Without an invoice id the query goes by invoice number and direction
                            // and runs synchronously. The form then closes without entering the
                            // timer-driven retry loop.
                            SzamlaLeker(szamlaszam, invoiceDirectionType);
                            Close();
                        }
                        break;
                    case MuveletTipus.TokenExchangeTest:
                        // Stores whether a token could be obtained (the result is Rendben) as a
                        // boolean flag in CEG.
                        MyData.KarbantartasBool(@"UPDATE CEG SET TokenOk = ?", new object[] { TokenKer() == HibaTipus.Rendben });
                        Close();
                        break;
                    case MuveletTipus.QueryTaxpayer:
                        AdozoLeker();
                        Close();
                        break;
                    case MuveletTipus.QueryInvoiceDigest:
                        SzamlaListaLeker(1, invoiceDirectionType);
                        Close();
                        break;
                }
            } catch (Exception eex) {
                    LogHiba(HibaTipus.Kilep, eex.Message);
                    Close();
            }
        }

        /// <summary>
        /// Megbizzás xml-hez a számlakibocsátó adatainak átvétele
        /// </summary>
        private void MegbizasosSzallitoBetolt(int szamlaID) {
            // Follows invoice to invoice book (SZLATOMB) to the supplier referenced by the book's
            // MegbizoID. It returns no row when the join finds nothing, and then the company's own
            // credentials stay in place.
            szallitoRow = MyData.LekerdezesDR(@"
                SELECT SZALLITO.Adoszama,
                       REPLACE(SZALLITO.OnSzlaTnev, CHAR(0), master.dbo.fn_varbintohexstr(0)) AS 'OnSzlaTnev',
					   REPLACE(SZALLITO.OnSzlaPass, CHAR(0), master.dbo.fn_varbintohexstr(0)) AS 'OnSzlaPass',
                       REPLACE(SZALLITO.OnSzlaKey, CHAR(0), master.dbo.fn_varbintohexstr(0)) AS 'OnSzlaKey',
                       REPLACE(SZALLITO.OnSzlaCky, CHAR(0), master.dbo.fn_varbintohexstr(0)) AS 'OnSzlaCky'
                FROM SZAMLAK
	                 INNER JOIN SZLATOMB ON SZLATOMB.TombID = SZAMLAK.TombID
	                 INNER JOIN SZALLITO ON SZALLITO.SzallitoID = SZLATOMB.MegbizoID
                WHERE SZAMLAK.SzamlaID = ?", new object[] { szamlaID });
            if (szallitoRow != null) {
                // Overwrites the in-memory company row with the supplier's tax number, hyphens
                // removed, and credentials. Later requests therefore act for the supplier. Nothing
                // in this method writes the row back to the database.
                Vezerlo.QuamenoDS.CEG[0].Adoszam = szallitoRow["Adoszama"].ToString().Replace("-", "").Trim();
                Vezerlo.QuamenoDS.CEG[0].OnSzlaTnev = szallitoRow["OnSzlaTnev"].ToString();
                Vezerlo.QuamenoDS.CEG[0].OnSzlaPass = szallitoRow["OnSzlaPass"].ToString();
                Vezerlo.QuamenoDS.CEG[0].OnSzlaKey = szallitoRow["OnSzlaKey"].ToString();
                Vezerlo.QuamenoDS.CEG[0].OnSzlaCky = szallitoRow["OnSzlaCky"].ToString();
                // The Ot* credential columns are nulled so they cannot be used alongside the
                // supplier's credentials.
                Vezerlo.QuamenoDS.CEG[0].SetOtSzlaTnevNull();
                Vezerlo.QuamenoDS.CEG[0].SetOtSzlaPassNull();
                Vezerlo.QuamenoDS.CEG[0].SetOtSzlaKeyNull();
                Vezerlo.QuamenoDS.CEG[0].SetOtSzlaCkyNull();
            }
        }

        private void timer_Tick(object sender, EventArgs e) {
            // Stopped first so a slow step cannot be re-entered by another tick. Each branch
            // restarts the timer itself when it needs another round.
            timer.Stop();
            switch (folyamatTipus) {
                case FolyamatTipus.XMLGeneral:
                    OnlineSzamlaXMLGeneralas();
                    break;
                case FolyamatTipus.TokenKer:
                    // A failed ping restarts the timer with its current interval and does not
                    // change the retry counter.
                    if (Ping()) TokenKeres(); else timer.Start();
                    break;
                case FolyamatTipus.SzamlaKuld:
                    if (Ping()) SzamlaKuldes(); else timer.Start();
                    break;
                case FolyamatTipus.SzamlaStatusz:
                    SzamlaStatuszKeres();
                    break;
                case FolyamatTipus.SzamlaLeker:
                    SzamlaLekeres();
                    break;
            }
        }

        /// <summary>
        /// Entry point for each batch. With no connectivity it waits on the timer and comes back
        /// here through the XMLGeneral case.
        /// </summary>
        private void OnlineSzamlaXMLGeneralas() {
            folyamatTipus = FolyamatTipus.XMLGeneral;
            if (Ping()) {
                switch (OnlineSzamlaXMLGeneral()) {
                    case HibaTipus.Kilep:
                        // Closes only if OnlineSzamlaXMLGeneral left folyamatTipus unchanged. If
                        // it moved the form on to another step, the form stays open for that step.
                        if (folyamatTipus == FolyamatTipus.XMLGeneral) Close();
                        break;
                    case HibaTipus.Ujra:
                        timer.Start();
                        break;
                    default:
                        if (onlineSzamlaXMLList.Count > 0) {
                            // In Folytat mode a token was already obtained for this run, so
                            // generation goes straight to sending.
                            if (szamlaLekerTipus == SzamlaLekerTipus.Lekerdez) TokenKeres(); else SzamlaKuldes();
                        } else {
                            // Nothing was left to send. In invoice-book mode each distinct
                            // transaction gets its own status-query process and this form closes.
                            // Otherwise the status is queried here.
                            if (tombID.HasValue && szamlaKeresek.Count > 0) {                                               
                               foreach (string transactionID in szamlaKeresek.Select(x => x.transactionId).Distinct()) {
                                    try {
                                        // Starts this same executable again with, for example,
                                        // -operation:"queryInvoiceStatus" -test:1 -server:"..."
                                        // -database:"..." -invoiceBook:5 -transactionID:"..."
                                        // -wait:10. A failure to start is only logged.
                                        Process.Start(Application.StartupPath + "\\" + Process.GetCurrentProcess().ProcessName + ".exe",
                                        @"-operation:""queryInvoiceStatus"" -test:" + (teszt ? "1" : "0") + @" -server:""" + server + @""" -database:""" + adatbazis + @""" -invoiceBook:" + tombID +
                                        @" -transactionID:""" + transactionID + @""" -wait:10");
                                    } catch (Exception eex) {
                                        LogHiba(HibaTipus.Rendben, eex.Message);
                                    }
                                }
                                Close();
                            } else SzamlaStatuszKeres();
                        }
                        break;
                }
            } else timer.Start();
        }

        private void TokenKeres() {
            folyamatTipus = FolyamatTipus.TokenKer;
            switch (TokenKer()) {
                case HibaTipus.Kilep:
                    Close();
                    break;
                case HibaTipus.Ujra:
                    pingel = true;
                    MuveletUjraIndit();
                    break;
                default:
                    // With more than one invoice row loaded in invoice-book mode, the fresh token
                    // is kept and generation continues in Folytat mode before sending.
                    if (szamlakDT != null && tombID.HasValue && szamlakDT.Rows.Count > 1) {
                        szamlaLekerTipus = SzamlaLekerTipus.Folytat;
                        OnlineSzamlaXMLGeneralas();
                    } else {
                        // Resets the backoff counter except when this token request follows a
                        // failed send. In that case the growing delay is kept.
                        if (!szamlaKuldesUjra) ujraProba = 0;
                        SzamlaKuldes();
                    }
                    break;
            }
        }

        private void SzamlaKuldes() {
            folyamatTipus = FolyamatTipus.SzamlaKuld;
            // Requires ter to be set by a successful TokenKer.
            switch (SzamlaBekuld(ter.encodedExchangeToken)) {
                case HibaTipus.Kilep:
                    Close();
                    break;
                case HibaTipus.Ujra:
                    szamlaKuldesUjra = true;
                    // A retry after a failed send goes through TokenKer first, so a new token is
                    // fetched before the invoices are resent.
                    folyamatTipus = FolyamatTipus.TokenKer;
                    MuveletUjraIndit();
                    break;
                default:
                    if (tombID.HasValue) {
                        try {
                                // Same child-process launch as in OnlineSzamlaXMLGeneralas, here
                                // for this form's current transactionId.
                                Process.Start(Application.StartupPath + "\\" + Process.GetCurrentProcess().ProcessName + ".exe",
                                                                    @"-operation:""queryInvoiceStatus"" -test:" + (teszt ? "1" : "0") + @" -server:""" + server + @""" -database:""" + adatbazis + @""" -invoiceBook:" + tombID +
                                                                    @" -transactionID:""" + transactionId + @""" -wait:10");
                        } catch (Exception eex) {
                            LogHiba(HibaTipus.Rendben, eex.Message);
                        }
                        // Clears all batch state so the next OnlineSzamlaXMLGeneralas call starts
                        // with a fresh query (Lekerdez) for the remaining invoices.
                        ujraProba = 0;
                        szamlakDT = null;
                        sztetelDT = null;
                        aktSzamlaSor = 0;
                        szamlaLekerTipus = SzamlaLekerTipus.Lekerdez;
                        onlineSzamlaXMLList.Clear();
                        sikeresBekuldes = true;
                        elozmenyesSzamlak.Clear();
                        OnlineSzamlaXMLGeneralas();
                    } else {
                        // Without an invoice book the status is polled in this form. The first
                        // check waits one backoff interval (15 s) after the send.
                        folyamatTipus = FolyamatTipus.SzamlaStatusz;
                        ujraProba = 0;
                        MuveletUjraIndit();
                    }
                    break;
            }
        }

        private void SzamlaStatuszKeres() {
            folyamatTipus = FolyamatTipus.SzamlaStatusz;
            if (pingel) {
                if (!Ping()) {
                    timer.Start();
                    return;
                }
            }
            switch (SzamlaStatuszKer()) {
                // A null result takes no further step here and leaves the form open.
                case null:
                    break;
                case HibaTipus.Kilep:
                    Close();
                    break;
                case HibaTipus.Ujra:
                    pingel = true;
                    MuveletUjraIndit();
                    break;
                default:
                    Close();
                    break;
            }
        }

        private void SzamlaLekeres() {
            folyamatTipus = FolyamatTipus.SzamlaLeker;
            if (pingel) {
                if (!Ping()) {
                    timer.Start();
                    return;
                }
            }
            switch (SzamlaLeker()) {
                case HibaTipus.Kilep:
                    Close(); 
                    break;
                case HibaTipus.Ujra:
                    pingel = true;
                    MuveletUjraIndit();    
                    break;
                default:
                    // A successful data query resets the backoff and then continues straight to
                    // the status query for the same requests.
                    ujraProba = 0;
                    SzamlaStatuszKeres();
                    break;
            }
        }

        /// <summary>
        /// Exponential backoff. The count is capped at 7 and the interval is 15 s doubled for each
        /// attempt after the first: attempt 1 gives 15 s, 3 gives 60 s, and 7 or later gives
        /// 15000·2⁶ = 960000 ms (16 min).
        /// </summary>
        private void MuveletUjraIndit() {
            if (ujraProba < 7) ujraProba++;
            timer.Interval = muveletUjraIdo;
            for (int i = 2; i <= ujraProba; i++) timer.Interval *= 2;
            timer.Start();
        }
    }
}
