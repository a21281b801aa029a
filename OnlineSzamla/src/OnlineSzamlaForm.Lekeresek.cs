/*
 * Queries an online invoice web service and keeps a record of each exchange, alongside the form's
 * designer setup and shared types. Each query method follows the same path. It reserves a record
 * (an ONLINESZ or TMPONLSZ row, or in FoxPro mode the Onlinesor counter) and uses its key as the
 * request ID in the header from FejlecXElement. It then checks the document against the schemas in
 * Properties.Resources, posts it to the https base plus the operation name, deserializes the reply
 * with XmlSerializer, and writes the raw reply or the error text to the row or list file. Errors
 * travel through the shared hiba field, and a reply is parsed only while hiba is still null after
 * PostXMLData.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Data;
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Drawing;
using Ionic.Zip;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Threading;

namespace Quameno
{
    public partial class OnlineSzamlaForm : Form
    {
        private enum SzamlaTipus
        {
            Altalanos,
            Tavho,
            Kenyszerkezelt,
            Lakber,
            Viz,
            Hulladek,
        }

        /// <summary>
        /// Outcome chosen by SzamlaLeker(): Rendben when the reply carried invoice data, Ujra when
        /// a record write failed or no reply could be deserialized, and Kilep when the invoice has
        /// no ONLINEST row, the request fails the schema check, or the reply had no invoice data.
        /// </summary>
        private enum HibaTipus
        {
            Rendben,
            Ujra,
            Kilep,
        }

        private struct GyujtoSzamla
        {
            public decimal netto;
            public decimal brutto;

            public GyujtoSzamla(decimal netto, decimal brutto)
            {
                this.netto = netto;
                this.brutto = brutto;
            }
        }

        /// <summary>
        /// The constructor sets all nine fields together; mentesKod is nullable, so a row can carry
        /// no MentesKod value at all.
        /// </summary>
        private struct AfaRovat
        {
            public decimal szazalek;
            public ItemChoiceType2 itemChoiceType;
            public decimal netto;
            public decimal nettoFt;
            public decimal afa;
            public decimal afaFt;
            public decimal brutto;
            public decimal bruttoFt;
            public MentesKod? mentesKod;

            public AfaRovat(decimal szazalek, ItemChoiceType2 itemChoiceType, decimal netto, decimal nettoFt, decimal afa, decimal afaFt, decimal brutto, decimal bruttoFt, MentesKod? mentesKod)
            {
                this.szazalek = szazalek;
                this.itemChoiceType = itemChoiceType;
                this.netto = netto;
                this.nettoFt = nettoFt;
                this.afa = afa;
                this.afaFt = afaFt;
                this.brutto = brutto;
                this.bruttoFt = bruttoFt;
                this.mentesKod = mentesKod;
            }
        }

        public enum MentesKod
        {
            /// <summary>
            /// Általános adómentesség
            /// </summary>
            AAM,

            /// <summary>
            /// Tárgyi adómentesség
            /// </summary>
            TAM,

            /// <summary>
            /// Közösségen belüli értékesítés miatti adómentesség
            /// </summary>
            KBAET,

            /// <summary>
            /// Export miatti adómentesség
            /// </summary>
            EAM,

            /// <summary>
            /// Nemzetközi szabályok miatti adómentesség
            /// </summary>
            NAM,

            ATK,

            EUFAD37,

            EUFADE,

            EUE,

            /// <summary>
            /// Azon szolgáltatások, illetve termékértékesítések esetén, ahol "belföldi fordított adózás" módszert alkalmaztuk
            /// </summary>
            HO,

            UNKNOWN
        }

        private struct OnlineSzamlaXML
        {
            public int szamlaID;
            public string szamlaBase64String;
            public ManageInvoiceOperationType manageInvoiceOperationType;

            public OnlineSzamlaXML(int szamlaID, string szamlaBase64String, ManageInvoiceOperationType manageInvoiceOperationType)
            {
                this.szamlaID = szamlaID;
                this.szamlaBase64String = szamlaBase64String;
                this.manageInvoiceOperationType = manageInvoiceOperationType;
            }
        }

        public enum FolyamatTipus
        {
            XMLGeneral,
            TokenKer,
            SzamlaKuld,
            SzamlaStatusz,
            SzamlaLeker,
        }

        public enum SzamlaLekerTipus
        {
            Lekerdez,
            Folytat,
            Tovabbi,
        }

        struct SzlaHiv
        {
            public string szszam;
            public int modificationIndex;
            public int lineModificationReference;
            public string szlaHivOnSzlaStat;

            public SzlaHiv(string szszam, int modificationIndex, int lineModificationReference, string szlaHivOnSzlaStat)
            {
                this.szszam = szszam;
                this.modificationIndex = modificationIndex;
                this.lineModificationReference = lineModificationReference;
                this.szlaHivOnSzlaStat = szlaHivOnSzlaStat;
            }
        }

        /// <summary>
        /// SzamlaLeker() reads szamlaID from the first entry of szamlaKeresek. After a successful
        /// query it replaces that entry with a new value that carries the reply's transaction ID
        /// and audit index, with lekeres set to false.
        /// </summary>
        struct SzamlaKer
        {
            public int szamlaID;
            public string transactionId;
            public int index;
            public bool lekeres;

            public SzamlaKer(int szamlaID, string transactionId, int index, bool lekeres)
            {
                this.szamlaID = szamlaID;
                this.transactionId = transactionId;
                this.index = index;
                this.lekeres = lekeres;
            }
        }
        #region Számla lekérő eljárások

        /// <summary>
        /// Számla lekérése
        /// </summary>
        /// <returns>hiba</returns>
        HibaTipus SzamlaLeker()
        {
            // hiba is cleared first so that a non-null value after PostXMLData belongs to this
            // call; the check after the post depends on it.
            hiba = null;
            int? index;
            QueryInvoiceDataResponse szamlaResponse = null;
            // szszam holds the invoice number Szszam, found only if the invoice has an
            // ONLINEST row.
            string szszam = MyData.LekerdezesErtek(@"
                SELECT SZAMLAK.Szszam
                FROM ONLINEST
                     INNER JOIN SZAMLAK ON SZAMLAK.SzamlaID = ONLINEST.SzamlaID
                WHERE SZAMLAK.SzamlaID = ?", szamlaKeresek[0].szamlaID);

            // A missing number is treated as final (Kilep), unlike the record-keeping failures
            // below, which return Ujra.
            if (szszam == null)
                return LogHiba(HibaTipus.Kilep, "Nem azonosítható online számla");

            //Online számla leíró felvitele
            index = MyData.Insert(@"
                INSERT INTO ONLINESZ (SzamlaID, SendType, StationID, CreUser) 
                              VALUES (?,?,?,?)", szamlaKeresek[0].szamlaID, 'D', Vezerlo.StationID, Vezerlo.UserID);
            // The key of the new ONLINESZ row is used as the request ID in the header and as the
            // key of every later update of this row. SendType is 'D' here and 'P' in AdozoLeker,
            // which separates the rows of the two queries.
            if (!index.HasValue)
                return LogHiba(HibaTipus.Ujra, "Sikertelen számla lekérés bejegyzés");

            //Online számla leíró xml összeállítás
            XDocument szamlakXML = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                FejlecXElement("QueryInvoiceDataRequest", index.Value.ToString(), "",

                    //------------------------------------------------
                    // Body
                    //------------------------------------------------

                    new XElement(xNamespaceApi + "invoiceNumberQuery",
                        new XElement(xNamespaceApi + "invoiceNumber", szszam.Trim()),
                        new XElement(xNamespaceApi + "invoiceDirection", InvoiceDirectionType.OUTBOUND)
                    )
                )
            );

            // The request is stored before the schema check, so a document that fails the check is
            // still kept in its ONLINESZ row.
            if (!MyData.KarbantartasBool("UPDATE ONLINESZ SET SendXml = ? WHERE OnLineSzID = ?", szamlakXML.ToString(), index))
                return LogHiba(HibaTipus.Ujra, "Sikertelen számla lekérés küldés XML bejegyzés");

            //XML ellenőrzés a bejegyzés miatt
            if (!XMLEllenorzes(szamlakXML, Properties.Resources.common, Properties.Resources.invoiceBase, Properties.Resources.invoiceApi, Properties.Resources.invoiceData))
                return LogHiba(HibaTipus.Kilep, "Hiba a számla lekérés XML struktúrában");

            string funcCode = null;
            string returnString = PostXMLData(new Uri(https + "queryInvoiceData"), szamlakXML);
            // Set only when the reply has an invoiceDataResult; it decides between Rendben and
            // Kilep at the end.
            bool lekerteVoltASzamla = false;

            if (hiba == null)
            {
                if (MyUtility.ValidXmlString(ref returnString))
                {
                    XmlReader szamlakReader = XmlReader.Create(new StringReader(returnString));
                    XmlSerializer szamlakSerializer = new XmlSerializer(typeof(QueryInvoiceDataResponse));
                    if (szamlakSerializer.CanDeserialize(szamlakReader))
                    {
                        szamlaResponse = (QueryInvoiceDataResponse)szamlakSerializer.Deserialize(szamlakReader);
                        // Only the first character of the result code's enum name is kept; for
                        // example, a name starting with E is stored as "E".
                        funcCode = szamlaResponse.result.funcCode.ToString()[0].ToString();

                        if (szamlaResponse.invoiceDataResult != null)
                        {
                            // The transaction ID from the reply's audit data goes into ONLINEST
                            // first. Only if that write succeeds is szamlaKeresek[0] replaced, so
                            // the table and the in-memory entry do not disagree on success.
                            if (!MyData.KarbantartasBool("UPDATE ONLINEST SET OnSzlaTrID = ? WHERE SzamlaID = ?",
                                szamlaResponse.invoiceDataResult.auditData.transactionId, szamlaKeresek[0].szamlaID))
                                return LogHiba(HibaTipus.Ujra, "Sikertelen \"Tranzakció azonosító\" bejegyzés");

                            szamlaKeresek[0] = new SzamlaKer(szamlaKeresek[0].szamlaID, szamlaResponse.invoiceDataResult.auditData.transactionId,
                                szamlaResponse.invoiceDataResult.auditData.index, false);

                            lekerteVoltASzamla = true;
                        }
                    }
                    else
                        HibaKezel(szamlakReader, "számla lekérés", ref funcCode, ref hiba);
                }
            }
            else
                returnString = hiba;

            // The reply is stored before the outcome is judged, so an exchange that got this far
            // keeps both request and reply. If storing fails, an earlier error is kept in front of
            // the new message.
            if (!MyData.KarbantartasBool("UPDATE ONLINESZ SET ReceiveXML = ?, FuncCode = ? WHERE OnLineSzID = ?",
                returnString, funcCode, index))
                return LogHiba(HibaTipus.Ujra, (hiba != null ? hiba + "\n" : "") + "Sikertelen számla státusz lekérés válasz bejegyzés");

            // Example: a reply that deserialized but has a null invoiceDataResult leaves
            // szamlaResponse set and lekerteVoltASzamla false, which gives Kilep. A failed post or
            // an error document leaves szamlaResponse null, which gives Ujra.
            if (szamlaResponse == null)
                return HibaTipus.Ujra;

            return (lekerteVoltASzamla ? HibaTipus.Rendben : HibaTipus.Kilep);
        }

        #endregion

        #region ADÓZÓ LEKÉRÉS

        private void adoszamEllenorzesButton_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Same path as SzamlaLeker() for a taxpayer query on the adoszam field. It reports
        /// problems only through hiba and returns the deserialized response, or null.
        /// </summary>
        QueryTaxpayerResponse AdozoLeker()
        {
            //Online számla leíró felvitele
            int? index = MyData.Insert(@"
                INSERT INTO ONLINESZ (SendType, StationID, CreUser) 
                              VALUES (?,?,?)", 'P', Vezerlo.StationID, Vezerlo.UserID);
            if (!index.HasValue)
            {
                hiba = "Sikertelen adózó lekérdezés bejegyzés";
                return null;
            }

            //Számla küldés xml összeállítás
            XDocument adozoXML = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                FejlecXElement("QueryTaxpayerRequest", index.Value.ToString(), "",

                    //------------------------------------------------
                    // Body
                    //------------------------------------------------

                    new XElement(xNamespaceApi + "taxNumber", adoszam)
                )
            );

            if (!MyData.KarbantartasBool("UPDATE ONLINESZ SET SendXml = ? WHERE OnLineSzID = ?", adozoXML.ToString(), index))
            {
                hiba = "Sikertelen adózó lekérdezés küldés XML bejegyzés";
                return null;
            }

            //XML ellenőrzés a bejegyzés miatt
            if (!XMLEllenorzes(adozoXML, Properties.Resources.common, Properties.Resources.invoiceBase, Properties.Resources.invoiceApi, Properties.Resources.invoiceData))
            {
                hiba = "Hiba az adózó lekérdezés XML struktúrában";
                return null;
            }

            QueryTaxpayerResponse adozoResponse = null;
            string funcCode = null;
            string returnString = PostXMLData(new Uri(https + "queryTaxpayer"), adozoXML);

            if (hiba == null)
            {
                if (MyUtility.ValidXmlString(ref returnString))
                {
                    XmlReader adozoReader = XmlReader.Create(new StringReader(returnString));
                    XmlSerializer adozoSerializer = new XmlSerializer(typeof(QueryTaxpayerResponse));
                    if (adozoSerializer.CanDeserialize(adozoReader))
                    {
                        adozoResponse = (QueryTaxpayerResponse)adozoSerializer.Deserialize(adozoReader);
                        funcCode = adozoResponse.result.funcCode.ToString()[0].ToString();
                    }
                    else
                        HibaKezel(adozoReader, "adózó lekérdezés", ref funcCode, ref hiba);
                }
            }
            else
                returnString = hiba;


            if (!MyData.KarbantartasBool("UPDATE ONLINESZ SET ReceiveXML = ?, FuncCode = ? WHERE OnLineSzID = ?",
                returnString, funcCode, index))
            {
                // hiba is appended to, not replaced. A post error and the storage failure are then
                // reported together, separated by a line break.
                hiba += (hiba != null ? "\n" : "") + "Sikertelen adózó lekérdezés válasz bejegyzés";
                return null;
            }

            return adozoResponse;
        }

        #endregion

        #region SZÁMLALISTA

        /// <summary>
        /// Fetches one page of the invoice digest for datumTol to datumIg, then calls itself for
        /// the next page while the reply announces more. With dbf set, pages are merged into
        /// szamlalista.xml in that folder; otherwise each page's raw reply gets its own TMPONLSZ
        /// row. Page 1 clears earlier results first. The first caller receives only page 1's
        /// response; later pages reach it only through that storage.
        /// </summary>
        QueryInvoiceDigestResponse SzamlaListaLeker(int oldalszam, InvoiceDirectionType invoiceDirection)
        {
            // Null when dbf is null; in that mode the file is never touched.
            string szlaListaFile = (dbf != null ? dbf + "\\szamlalista.xml" : null);
            // Clearing happens only for page 1, so the recursive calls for later pages add to what
            // page 1 stored.
            if (oldalszam == 1)
            {
                if (dbf != null)
                {
                    if (File.Exists(szlaListaFile))
                    {
                        try { File.Delete(szlaListaFile); }
                        catch { hiba = "Sikertelen xml fájl törlés"; return null; }
                    }
                }
                else
                {
                    if (!TablaTorol(ref hiba))
                        return null;
                }
            }

            // The header receives this as "T" + index; for example, 57 becomes T57, unlike the
            // bare numbers that SzamlaLeker() and AdozoLeker() send.
            int? index;
            index = null;

            // In FoxPro mode the ID comes from the Onlinesor counter in CEG, which is incremented
            // and then read back. Otherwise the ID is the key of a new TMPONLSZ row.
            if (dbf != null)
            {
                FoxProMyData.Karbantartas("UPDATE CEG SET Onlinesor = Onlinesor + 1");
                index = FoxProMyData.LekerdezesErtekInt("SELECT Onlinesor FROM CEG");
            }
            else
            {
                //Számla lista leíró felvitele
                index = MyData.Insert(@"
                    INSERT INTO TMPONLSZ (StationID, CreUser) 
                                  VALUES (?,?)", Vezerlo.StationID, Vezerlo.UserID);
                if (!index.HasValue)
                {
                    hiba = "Sikertelen számla lista lekérdezés bejegyzés";
                    return null;
                }
            }

            //Számla lista leíró xml összeállítás
            XDocument szamlakXML = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                FejlecXElement("QueryInvoiceDigestRequest", "T" + index.Value, "",

                    //------------------------------------------------
                    // Body
                    //------------------------------------------------

                    new XElement(xNamespaceApi + "page", oldalszam),
                    new XElement(xNamespaceApi + "invoiceDirection", invoiceDirection),
                    new XElement(xNamespaceApi + "invoiceQueryParams",
                        new XElement(xNamespaceApi + "mandatoryQueryParams",
                            new XElement(xNamespaceApi + "invoiceIssueDate",
                                new XElement(xNamespaceApi + "dateFrom", DateType(datumTol)),
                                new XElement(xNamespaceApi + "dateTo", DateType(datumIg))
                            )
                        )
                    )
                )
            );

            //XML ellenőrzés a bejegyzés miatt
            if (!XMLEllenorzes(szamlakXML, Properties.Resources.common, Properties.Resources.invoiceBase, Properties.Resources.invoiceApi, Properties.Resources.invoiceData))
            {
                hiba = "Hiba a számla lista lekérdezés XML struktúrában";
                return null;
            }

            QueryInvoiceDigestResponse szamlakResponse = null;
            string returnString = PostXMLData(new Uri(https + "queryInvoiceDigest"), szamlakXML);

            if (hiba == null)
            {
                if (MyUtility.ValidXmlString(ref returnString))
                {
                    XmlReader szamlakReader = XmlReader.Create(new StringReader(returnString));
                    XmlSerializer szamlakSerializer = new XmlSerializer(typeof(QueryInvoiceDigestResponse));
                    if (szamlakSerializer.CanDeserialize(szamlakReader))
                    {
                        szamlakResponse = (QueryInvoiceDigestResponse)szamlakSerializer.Deserialize(szamlakReader);
                    }
                    else
                    {
                        // funcCode exists here only as HibaKezel's ref argument; its value is not
                        // stored anywhere in this method.
                        string funcCode = null;
                        HibaKezel(szamlakReader, "számla lista lekérdezés", ref funcCode, ref hiba);
                    }
                }
            }
            else
                returnString = hiba;


            if (dbf != null)
            {
                // A failed request or a reply that is not XML can't go into the list file: logged.
                if (!MyUtility.ValidXmlString(ref returnString))
                {
                    LogHiba(HibaTipus.Kilep, returnString);
                    return null;
                }
                // The reply is parsed again as a plain XDocument so that its elements can be
                // copied, independently of the deserialized object.
                XDocument doc = XDocument.Parse(returnString);

                // Page 1 writes the whole reply as the file. Later pages load the file and add
                // only their invoiceDigest elements under its invoiceDigestResult, so the file
                // ends up as one reply holding the digests of all pages. If a page lacks
                // invoiceDigestResult, ?. yields null and Add ignores it.
                if (oldalszam == 1)
                    doc.Save(szlaListaFile);
                else
                {
                    XDocument szamlalistaDoc = XDocument.Load(szlaListaFile);
                    szamlalistaDoc.Root.Element(xNamespaceApi + "invoiceDigestResult").Add(doc.Root.Element(xNamespaceApi + "invoiceDigestResult")?.Elements(xNamespaceApi + "invoiceDigest"));
                    szamlalistaDoc.Save(szlaListaFile);
                }
            }
            else
            {
                if (!MyData.KarbantartasBool("UPDATE TMPONLSZ SET ReceiveXML = ? WHERE TmpOnlSzID = ?", returnString, index))
                {
                    hiba += (hiba != null ? "\n" : "") + "Sikertelen számla lista lekérdezés válasz bejegyzés";
                    return null;
                }
            }

            if (szamlakResponse != null)
            {
                // availablePage is the page count given in the reply. Example with 3: the call for
                // page 1 recurses for page 2, which recurses for page 3, which stops. The nested
                // return values are dropped here; their content is already in the file or
                // TMPONLSZ, and any hiba they set stays in the field.
                if (szamlakResponse.invoiceDigestResult.availablePage > oldalszam)
                    SzamlaListaLeker(++oldalszam, invoiceDirection);

                return szamlakResponse;
            }

            // Reached when the page could not be deserialized, after whatever reply text passed
            // the checks above has been stored.
            return null;
        }

        #endregion 

        #region SZÁMLA (Számlaszám szerinti lekérés)

        /// <summary>
        /// Queries one invoice by number in the given direction. It first clears this station's and
        /// user's TMPONLSZ rows, then records the reply in a fresh row. Unlike SzamlaLeker() it
        /// writes nothing to ONLINESZ or ONLINEST and does not store the request XML. It returns
        /// the deserialized response, or null on failure.
        /// </summary>
        QueryInvoiceDataResponse SzamlaLeker(string szamlaszam, InvoiceDirectionType invoiceDirection)
        {
            if (!TablaTorol(ref hiba))
                return null;

            //Számla lista leíró felvitele
            int? index = MyData.Insert(@"
                    INSERT INTO TMPONLSZ (StationID, CreUser) 
                                  VALUES (?,?)", Vezerlo.StationID, Vezerlo.UserID);
            if (!index.HasValue)
            {
                hiba = "Sikertelen számla lekérés bejegyzés";
                return null;
            }

            //Számla lista leíró xml összeállítás
            XDocument szamlakXML = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                FejlecXElement("QueryInvoiceDataRequest", "T" + index.Value, "",

                    //------------------------------------------------
                    // Body
                    //------------------------------------------------

                    new XElement(xNamespaceApi + "invoiceNumberQuery",
                        new XElement(xNamespaceApi + "invoiceNumber", szamlaszam.Trim()),
                        new XElement(xNamespaceApi + "invoiceDirection", invoiceDirection)
                    )
                )
            );

            //XML ellenőrzés a bejegyzés miatt
            if (!XMLEllenorzes(szamlakXML, Properties.Resources.common, Properties.Resources.invoiceBase, Properties.Resources.invoiceApi, Properties.Resources.invoiceData))
            {
                hiba = "Hiba a számla lekérés XML struktúrában";
                return null;
            }

            QueryInvoiceDataResponse szamlaResponse = null;
            string returnString = PostXMLData(new Uri(https + "queryInvoiceData"), szamlakXML);

            if (hiba == null)
            {
                if (MyUtility.ValidXmlString(ref returnString))
                {
                    //Megadott számlaszám lekérése
                    XmlReader szamlaReader = XmlReader.Create(new StringReader(returnString));
                    XmlSerializer szamlaSerializer = new XmlSerializer(typeof(QueryInvoiceDataResponse));
                    if (szamlaSerializer.CanDeserialize(szamlaReader))
                    {
                        szamlaResponse = (QueryInvoiceDataResponse)szamlaSerializer.Deserialize(szamlaReader);

                        // With ?., a missing invoiceDataResult counts as not compressed.
                        if (szamlaResponse.invoiceDataResult?.compressedContentIndicator == true)
                        {
                            //Tömörített XML fájl kicsomagolása és átalakítása base64Stringé
                            string decompressed;
                            // invoiceData arrives as bytes. When flagged as compressed, they are
                            // gunzipped and read as text; the GZipStream also disposes the
                            // MemoryStream it wraps.
                            using (GZipStream stream = new GZipStream(new MemoryStream(szamlaResponse.invoiceDataResult.invoiceData), CompressionMode.Decompress))
                            {
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                    decompressed = reader.ReadToEnd();
                                }
                            }

                            // Only the stored reply text is rewritten: the content of each
                            // unprefixed invoiceData element becomes the UTF-8 base64 of the
                            // unpacked document. The returned szamlaResponse still holds the
                            // compressed bytes.
                            returnString = Regex.Replace(returnString, @"<invoiceData>.*?</invoiceData>", "<invoiceData>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(decompressed)) + "</invoiceData>");
                        }
                    }
                    else
                    {
                        string funcCode = null;
                        HibaKezel(szamlaReader, "számla lekérés", ref funcCode, ref hiba);
                    }
                }
            }
            else
                returnString = hiba;

            if (!MyData.KarbantartasBool("UPDATE TMPONLSZ SET ReceiveXML = ? WHERE TmpOnlSzID = ?", returnString, index))
            {
                hiba += (hiba != null ? "\n" : "") + "Sikertelen számla lekérés válasz bejegyzés";
                return null;
            }

            // A deserialized reply is returned even when its invoiceDataResult is null.
            if (szamlaResponse != null)
                return szamlaResponse;

            return null;
        }
        #endregion

        #region Egyéb eljárások

        /// <summary>
        /// Deletes this station's and user's TMPONLSZ rows, then counts what is left. A delete
        /// reported as successful that still leaves rows also fails; for example, a count of 2
        /// returns false and sets hiba. The ref parameter hides the hiba field, and the callers
        /// shown pass that field, so the message lands there.
        /// </summary>
        bool TablaTorol(ref string hiba)
        {
            //Temp tábla törlése
            if (!MyData.KarbantartasBool("DELETE FROM TMPONLSZ WHERE StationID = ? AND CreUser = ?", Vezerlo.StationID, Vezerlo.UserID))
            {
                hiba = "Sikertelen temp xml tábla törlés";
                return false;
            }

            if (MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM TMPONLSZ WHERE StationID = ? AND CreUser = ?", Vezerlo.StationID, Vezerlo.UserID).Value > 0)
            {
                hiba = "Sikertelen temp xml tábla törlés";
                return false;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// components owns the timer created in InitializeComponent, so disposing the form also
        /// disposes the timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the tax number button starts disabled, and the timer calls timer_Tick
        /// every 10000 ms (10 s) once enabled. Load and Shown are wired to the form's own handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.adoszamEllenorzesButton = new System.Windows.Forms.Button();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.cegLabel = new System.Windows.Forms.Label();
            this.szamlaLabel = new System.Windows.Forms.Label();
            this.esemenyListBox = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // adoszamEllenorzesButton
            // 
            this.adoszamEllenorzesButton.Enabled = false;
            this.adoszamEllenorzesButton.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.adoszamEllenorzesButton.Location = new System.Drawing.Point(14, 283);
            this.adoszamEllenorzesButton.Margin = new System.Windows.Forms.Padding(1);
            this.adoszamEllenorzesButton.Name = "adoszamEllenorzesButton";
            this.adoszamEllenorzesButton.Size = new System.Drawing.Size(120, 26);
            this.adoszamEllenorzesButton.TabIndex = 5;
            this.adoszamEllenorzesButton.Text = "Adószám ell.";
            this.adoszamEllenorzesButton.UseVisualStyleBackColor = true;
            this.adoszamEllenorzesButton.Click += new System.EventHandler(this.adoszamEllenorzesButton_Click);
            // 
            // timer
            // 
            this.timer.Interval = 10000;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // cegLabel
            // 
            this.cegLabel.AutoSize = true;
            this.cegLabel.BackColor = System.Drawing.Color.Transparent;
            this.cegLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.cegLabel.Location = new System.Drawing.Point(11, 10);
            this.cegLabel.Margin = new System.Windows.Forms.Padding(1);
            this.cegLabel.Name = "cegLabel";
            this.cegLabel.Size = new System.Drawing.Size(35, 16);
            this.cegLabel.TabIndex = 7;
            this.cegLabel.Text = "Cég:";
            // 
            // szamlaLabel
            // 
            this.szamlaLabel.AutoSize = true;
            this.szamlaLabel.BackColor = System.Drawing.Color.Transparent;
            this.szamlaLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.szamlaLabel.Location = new System.Drawing.Point(11, 31);
            this.szamlaLabel.Margin = new System.Windows.Forms.Padding(1);
            this.szamlaLabel.Name = "szamlaLabel";
            this.szamlaLabel.Size = new System.Drawing.Size(56, 16);
            this.szamlaLabel.TabIndex = 8;
            this.szamlaLabel.Text = "Számla:";
            // 
            // esemenyListBox
            // 
            this.esemenyListBox.Font = new System.Drawing.Font("Arial Narrow", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.esemenyListBox.FormattingEnabled = true;
            this.esemenyListBox.ItemHeight = 20;
            this.esemenyListBox.Location = new System.Drawing.Point(14, 53);
            this.esemenyListBox.Margin = new System.Windows.Forms.Padding(5);
            this.esemenyListBox.Name = "esemenyListBox";
            this.esemenyListBox.Size = new System.Drawing.Size(236, 204);
            this.esemenyListBox.TabIndex = 9;
            // 
            // OnlineSzamlaForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(264, 321);
            this.Controls.Add(this.esemenyListBox);
            this.Controls.Add(this.szamlaLabel);
            this.Controls.Add(this.cegLabel);
            this.Controls.Add(this.adoszamEllenorzesButton);
            this.Name = "OnlineSzamlaForm";
            this.Text = "Online számla";
            this.Load += new System.EventHandler(this.OnlineSzamlaForm_Load);
            this.Shown += new System.EventHandler(this.OnlineSzamlaForm_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
