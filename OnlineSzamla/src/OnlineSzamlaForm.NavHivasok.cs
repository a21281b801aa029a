/*
 * Runs the client side of the NAV online invoice interface: it asks for an exchange token, submits
 * invoices with that token, and polls the processing status of submitted transactions. Each
 * request follows the same path: insert an ONLINESZ log row, build the XML with the shared header
 * from FejlecXElement, store it as SendXml, validate it against the bundled schemas, POST it
 * through PostXMLData, parse the reply or the error reply through HibaKezel, then store ReceiveXML
 * and FuncCode. The form-level hiba field carries the current error text between these methods, so
 * each request method clears it first. The results of TokenKer (ter) and SzamlaBekuld
 * (transactionId) are left in fields for the later steps. SzamlaStatuszKer may start the next step
 * itself and return null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Org.BouncyCastle.Crypto.Digests;
using System.Net;
using System.Diagnostics;

namespace Quameno
{
    public partial class OnlineSzamlaForm : Form
    {
        /// <summary>
        /// Token kérése
        /// </summary>
        private HibaTipus TokenKer()
        {
            // Both fields are cleared so a stale error or an earlier token reply cannot be
            // mistaken for this call's outcome; the final return depends on ter being set by this
            // call.
            hiba = null;
            ter = null;

            // SendType 'T' marks a token request. The generated row ID becomes the request ID in
            // the XML header, so without a row no request can be built.
            int? onlineSzID = MyData.Insert(@"
                INSERT INTO ONLINESZ (SendType, StationID, CreUser) 
                              VALUES (?,?,?)", 'T', Vezerlo.StationID, Vezerlo.UserID);
            if (onlineSzID == null)
                return LogHiba(HibaTipus.Ujra, $"Sikertelen token beküldés bejegyzés");

            // A token request signs only requestID, timestamp and key, so invoiceData is empty and
            // no child elements follow the header.
            XDocument requestXDocument = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                FejlecXElement("TokenExchangeRequest", onlineSzID.Value.ToString(), "", null));

            if (!MyData.KarbantartasBool(@"UPDATE ONLINESZ SET SendXml = ? WHERE OnLineSzID = ?",
                requestXDocument.ToString(), onlineSzID))
                return LogHiba(HibaTipus.Ujra, $"Sikertelen token küldés XML bejegyzés");

            // A schema failure returns Kilep rather than Ujra, because resending the same XML
            // would fail the same way; the database failures above return Ujra.
            if (!XMLEllenorzes(requestXDocument, Properties.Resources.common, Properties.Resources.invoiceBase,
                Properties.Resources.invoiceApi, Properties.Resources.invoiceData))
                return LogHiba(HibaTipus.Kilep, $"Hiba a token küldés XML struktúrában");
            string funcCode = null;
            // The stopwatch is created once and then stopped, reset and restarted, so it always
            // measures time from the latest token request. This is done only when tombID is set.
            if (tombID != null)
            {
                if (tokenStopwatch == null)
                    tokenStopwatch = new Stopwatch();
                else
                {
                    tokenStopwatch.Stop();
                    tokenStopwatch.Reset();
                }
                tokenStopwatch.Start();
            }
            // On a transport exception PostXMLData stores the message in hiba and returns null. An
            // HTTP error that carries a body returns that body, which then goes through the error
            // parsing below.
            string receiveXml = PostXMLData(new Uri(https + "tokenExchange"), requestXDocument);
            GeneralErrorResponse ger = null;
            // A non-null hiba here can only come from PostXMLData; in that case the error text is
            // stored as ReceiveXML instead of a reply.
            if (hiba == null)
            {
                if (MyUtility.ValidXmlString(ref receiveXml))
                {
                    XmlReader xmlReader = XmlReader.Create(new StringReader(receiveXml));
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(TokenExchangeResponse));
                    // CanDeserialize checks the root element, so a reply that is not a
                    // TokenExchangeResponse falls through to the generic error and exception types
                    // in HibaKezel.
                    if (xmlSerializer.CanDeserialize(xmlReader))
                    {
                        ter = (TokenExchangeResponse)xmlSerializer.Deserialize(xmlReader);
                        // Only the first letter of the funcCode enum name is kept for the FuncCode
                        // column.
                        funcCode = ter.result.funcCode.ToString().Substring(0, 1);
                    }
                    else
                    {
                        ger = HibaKezel(xmlReader, "token", ref funcCode, ref hiba);
                    }
                }
            }
            else
                receiveXml = hiba;

            // The reply or error text is stored even when the request failed. A failure to store
            // it returns Ujra regardless of the reply.
            if (!MyData.KarbantartasBool(@"UPDATE ONLINESZ SET ReceiveXML = ?, FuncCode = ? WHERE OnLineSzID = ?",
                receiveXml, funcCode, onlineSzID))
            {
                hiba += (hiba != null ? "\n" : "") + "Sikertelen Token kérés válasz bejegyzés";
                return HibaTipus.Ujra;
            }

            // These error codes make the call final through SikertelenHiba, which logs and returns
            // Kilep; any other error falls through to Ujra so the caller can try again.
            if (ger != null && ((ger.result.errorCode == "INVALID_SECURITY_USER" ||
                ger.result.errorCode == "NOT_REGISTERED_CUSTOMER" ||
                ger.result.errorCode == "INVALID_CUSTOMER" ||
                ger.result.errorCode == "INVALID_USER_RELATION" ||
                ger.result.errorCode == "FORBIDDEN") || ger.result.errorCode == "INVALID_REQUEST_SIGNATURE"))
                return SikertelenHiba(hiba);
            // A token counts as received only if a TokenExchangeResponse was deserialized.
            return (ter != null ? HibaTipus.Rendben : HibaTipus.Ujra);
        }

        /// <summary>
        /// Hiba üzenet kezelése
        /// </summary>
        private GeneralErrorResponse HibaKezel(XmlReader xmlReader, string muveletNev, ref string funcCode, ref string hiba)
        {
            // Tries GeneralErrorResponse first and GeneralExceptionResponse second on the same
            // reader. funcCode and hiba are filled from whichever matches. Only the first type is
            // returned, so callers get null for an exception reply or an unrecognised one.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(GeneralErrorResponse));
            if (xmlSerializer.CanDeserialize(xmlReader))
            {
                GeneralErrorResponse ger = (GeneralErrorResponse)xmlSerializer.Deserialize(xmlReader);
                funcCode = ger.result.funcCode.ToString().Substring(0, 1);
                hiba = ger.result.message;
                return ger;
            }
            else
            {
                xmlSerializer = new XmlSerializer(typeof(GeneralExceptionResponse));
                if (xmlSerializer.CanDeserialize(xmlReader))
                {
                    GeneralExceptionResponse ger = (GeneralExceptionResponse)xmlSerializer.Deserialize(xmlReader);
                    funcCode = ger.funcCode.ToString().Substring(0, 1);
                    hiba = ger.message;
                }
                else
                    hiba = "Ismeretlen " + muveletNev + " válasz XML";
                // With neither type matching, hiba names the operation, e.g. "Ismeretlen token
                // válasz XML", and funcCode is left unchanged.
                return null;
            }
        }


        /// <summary>
        /// XML kérés fejléce
        /// </summary>
        private XElement FejlecXElement(string rootName, string requestID, string invoiceData, params XElement[] subXElement)
        {
            // When dbf is null the timestamp comes from the database server's UTC clock rather
            // than the local one. The same value is used for both the timestamp element and the
            // signature, so they always agree.
            DateTime requestDateTimeNow = DateTime.UtcNow;
            if (dbf == null)
                requestDateTimeNow = MyData.LekerdezesErtekDateTime("SELECT GETUTCDATE()").Value;

            // The tax number has its hyphens removed and is cut to its first 8 characters.
            // Appended to the fixed prefix, this gives an 18-character softwareId, and the same 8
            // characters go into taxNumber.
            string softwareId = "HU00000000" + Vezerlo.QuamenoDS.CEG[0].Adoszam.Replace("-", "").Trim().Substring(0, 8);
            string softwareDevName = "Minta Fejlesztő";
            string softwareDevContact = "developer@vendor.example";
            // Program title and main version are read from PROGRAMS row 1 only once and then kept
            // in fields for every later header. The row must exist.
            if (softwareName == null || softwareMainVersion == null)
            {
                DataTable dataTable = MyData.Lekerdezes("SELECT Prgtitle, PrgVersion FROM PROGRAMS WHERE Prgid = ?", 1);
                softwareName = dataTable.Rows[0]["Prgtitle"].ToString().Trim();
                softwareMainVersion = MyUtility.FoVerzio(dataTable.Rows[0]["PrgVersion"].ToString().Trim());
            }

            // The login, password and signing key are decoded from the CEG row, with the
            // test-system columns used when teszt is set. The login is cut to 15 characters. The
            // password is sent as an uppercase SHA-512 hex hash. requestSignature is the SHA3-512
            // of requestID, the timestamp as yyyyMMddHHmmss, the decoded key and invoiceData. For
            // example, request ID "42" is followed by the 14-digit timestamp, then the key and
            // then the concatenated invoice hashes from SzamlaBekuld. Any extra child elements are
            // appended after software.
            return new XElement(xNamespaceApi + rootName,
                new XAttribute(XNamespace.Xmlns + "common", xNamespaceCommon),
                new XElement(xNamespaceCommon + "header",
                    new XElement(xNamespaceCommon + "requestId", requestID),
                    new XElement(xNamespaceCommon + "timestamp", DateTimeToTimestampType(requestDateTimeNow)),
                    new XElement(xNamespaceCommon + "requestVersion", "3.0"),
                    new XElement(xNamespaceCommon + "headerVersion", "1.0")
                ),
                new XElement(xNamespaceCommon + "user",
                    new XElement(xNamespaceCommon + "login", MyUtility.JelszoKiKodol("YOUR_DECODE_KEY", (teszt ? Vezerlo.QuamenoDS.CEG[0].OtSzlaTnev :
                    Vezerlo.QuamenoDS.CEG[0].OnSzlaTnev).Trim(' ').Replace("0x00000000", "\0"), CryptoTipus.MD5, false).Left(15)),
                    new XElement(xNamespaceCommon + "passwordHash", new XAttribute("cryptoType", "SHA-512"),
                        StringToSHA512(MyUtility.JelszoKiKodol("YOUR_DECODE_KEY", (teszt ? Vezerlo.QuamenoDS.CEG[0].OtSzlaPass :
                        Vezerlo.QuamenoDS.CEG[0].OnSzlaPass).Trim(' ').Replace("0x00000000", "\0"), CryptoTipus.MD5, false))
                    ),
                    new XElement(xNamespaceCommon + "taxNumber", Vezerlo.QuamenoDS.CEG[0].Adoszam.Replace("-", "").Trim().Substring(0, 8)),
                    new XElement(xNamespaceCommon + "requestSignature", new XAttribute("cryptoType", "SHA3-512"),
                        StringToSHA3_512(requestID + requestDateTimeNow.ToString("yyyyMMddHHmmss") + MyUtility.JelszoKiKodol("YOUR_DECODE_KEY", (teszt ?
                        Vezerlo.QuamenoDS.CEG[0].OtSzlaKey : Vezerlo.QuamenoDS.CEG[0].OnSzlaKey).Trim(' ').Replace("0x00000000", "\0"), CryptoTipus.MD5, false) + invoiceData)
                    )
                ),
                new XElement(xNamespaceApi + "software",
                    new XElement(xNamespaceApi + "softwareId", softwareId),
                    new XElement(xNamespaceApi + "softwareName", SimpleText50NotBlankType("Kristály program, " + softwareName)),
                    new XElement(xNamespaceApi + "softwareOperation", SoftwareOperationType.LOCAL_SOFTWARE),
                    new XElement(xNamespaceApi + "softwareMainVersion", SimpleText15NotBlankType(softwareMainVersion)),
                    new XElement(xNamespaceApi + "softwareDevName", SimpleText512NotBlankType(softwareDevName)),
                    new XElement(xNamespaceApi + "softwareDevContact", SimpleText200NotBlankType(softwareDevContact))
                ),
                subXElement
            );
        }
        /// <summary>
        /// XML hiba
        /// </summary>
        private HibaTipus XmlHiba()
        {
            // All XmlHiba overloads end in StatuszBejegyez and return Kilep; this one leaves hiba
            // unchanged and touches no invoice.
            return XmlHiba((int?)null);
        }

        /// <summary>
        /// XML hiba
        /// </summary>
        private HibaTipus XmlHiba(string hiba)
        {
            return XmlHiba(null, hiba);
        }
        /// <summary>
        /// XML hiba
        /// </summary>
        private HibaTipus XmlHiba(int? szamlaID, string hiba)
        {
            // Sets the error text before delegating, so the logged message is this one.
            this.hiba = hiba;
            return XmlHiba(szamlaID);
        }
        /// <summary>
        /// XML hiba
        /// </summary>
        private HibaTipus XmlHiba(int? szamlaID)
        {
            // With an invoice ID the row pointer aktSzamlaSor moves past the failed invoice before
            // its status is written.
            if (szamlaID != null)
                aktSzamlaSor++;
            // StatuszBejegyez stores only the first character, so this writes 'X' into OnSzlaStat.
            return StatuszBejegyez(szamlaID, "XML hiba");
        }
        /// <summary>
        /// Sikertelen hiba
        /// </summary>
        private HibaTipus SikertelenHiba(string hiba)
        {
            // Writes no invoice status; it only logs hiba and returns Kilep, e.g. for final token
            // errors or an unknown status in a status reply.
            this.hiba = hiba;
            return StatuszBejegyez(null, "Sikertelen");
        }
        /// <summary>
        /// Sikertelen művelet számla státusz bejegyzés
        /// </summary>
        private HibaTipus StatuszBejegyez(int? szamlaID, string statusz)
        {
            // Only the first character of the status text is stored, e.g. "Sikertelen" becomes
            // 'S'. A failed update appends to hiba, so the log shows both errors.
            if (szamlaID != null)
                if (!MyData.KarbantartasBool(@"UPDATE ONLINEST SET OnSzlaStat = ? WHERE SzamlaID = ?", statusz[0], szamlaID))
                    hiba += "Sikertelen \"" + statusz + "\" számla státusz bejegyzés";
            // Logging happens whether or not a status was written, and the result is always Kilep.
            LogHiba();
            return HibaTipus.Kilep;
        }
        /// <summary>
        /// Pinges
        /// </summary>
        public bool Ping()
        {
            esemenyListBox.Items.Add("Pingelés");
            // The timer interval is switched to the ping retry time before pinging, so the next
            // tick follows that interval whatever the result.
            timer.Interval = pingUjraIdo;
            using System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();
            System.Net.NetworkInformation.PingReply reply = pingSender.Send(Properties.Settings.Default.PingCim1);
            if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                return true;
            // The second address is tried only when the first did not answer with Success.
            reply = pingSender.Send(Properties.Settings.Default.PingCim2);
            return reply.Status == System.Net.NetworkInformation.IPStatus.Success;
        }
        /// <summary>
        /// Log hiba esemény
        /// </summary>
        private HibaTipus LogHiba(HibaTipus hibaTipus, string hiba)
        {
            // Sets the error text, logs it and returns the given type unchanged, so callers can
            // log and return in one statement.
            this.hiba = hiba;
            LogHiba();
            return hibaTipus;
        }
        /// <summary>
        /// Log hiba
        /// </summary>
        private void LogHiba()
        {
            // The same hiba text goes to the list box, the program log (with company label and the
            // form's szamlaID) and an e-mail.
            esemenyListBox.Items.Add(hiba);
            MyFile.Log(hiba + $"\r\n{cegLabel.Text} - SzamlaID: {(szamlaID != null ? szamlaID.Value.ToString() : "")}", LogTipus.Program);
            // Any exception from sending the e-mail is swallowed, so a mail failure cannot
            // interrupt the calling flow after the error is already logged.
            try
            {
                MyUtility.NAVHibaEmailKuld(Vezerlo.QuamenoDS.CEG[0].cegnev.Trim() + " " + hiba);
            }
            catch { }
        }
        /// <summary>
        /// String to SHA512
        /// </summary>
        private string StringToSHA512(string szoveg)
        {
            // The text is encoded in code page 1250 before hashing, so accented characters hash as
            // their single-byte 1250 values.
            Encoding ec = Encoding.GetEncoding(1250);
            using (SHA512 sha512 = SHA512.Create())
            {
                byte[] hash = sha512.ComputeHash(ec.GetBytes(szoveg));
                // Produces 128 uppercase hex characters from the 64-byte hash.
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToUpper();
            }
        }
        /// <summary>
        /// String to SHA3-512
        /// </summary>
        public string StringToSHA3_512(string szoveg)
        {
            // Uses the BouncyCastle SHA-3 digest with a 512-bit output.
            Sha3Digest keccak = new Sha3Digest(512);
            // Encoding.ASCII replaces every non-ASCII character with '?', so such characters all
            // hash the same.
            byte[] keccakBytes = System.Text.Encoding.ASCII.GetBytes(szoveg);
            keccak.BlockUpdate(keccakBytes, 0, keccakBytes.Length);
            // 512 bits give 64 bytes, which become 128 uppercase hex characters after the dashes
            // are removed.
            byte[] result = new byte[64];
            keccak.DoFinal(result, 0);
            string hash = BitConverter.ToString(result);
            hash = hash.Replace("-", "").ToUpperInvariant();
            return hash;
        }
        /// <summary>
        /// XML POST
        /// </summary>
        public string PostXMLData(Uri uri, XDocument xDocument)
        {
            try
            {
                // This sets TLS 1.2 on the process-wide ServicePointManager, so it also applies to
                // other HttpWebRequest calls in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
                // ContentLength must be the UTF-8 byte count, not the string length, because
                // accented characters take more than one byte.
                byte[] buffer = Encoding.UTF8.GetBytes(xDocument.ToString());

                httpWebRequest.ContentType = "application/xml";
                httpWebRequest.Accept = "application/xml";

                httpWebRequest.ContentLength = buffer.Length;
                httpWebRequest.Method = "POST";
                using (var stream = httpWebRequest.GetRequestStream())
                {
                    stream.Write(buffer, 0, buffer.Length);
                }
                HttpWebResponse httpResponse = null;
                try
                {
                    // GetResponse throws a WebException for non-success HTTP status codes; the
                    // handler below returns the error body in that case.
                    httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                    using (Stream stream = httpResponse.GetResponseStream())
                    {
#pragma warning disable S3966 // Objects should not be disposed more than once
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
#pragma warning restore S3966 // Objects should not be disposed more than once
                            return reader.ReadToEnd();
                    }
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    // Both listed status codes and any other code read the body the same way, so
                    // the caller gets the error XML to parse.
                    HttpWebResponse hibaHttpResponse = (HttpWebResponse)ex.Response;
                    switch (hibaHttpResponse.StatusCode)
                    {
                        case HttpStatusCode.BadRequest: break;// HTTP 400 is dispatched when the system was not able to process the incoming request
                        case HttpStatusCode.InternalServerError: break;// HTTP 500 is dispatched when the application on NAV side had an error during the processing of the request
                    }
                    using (Stream stream = hibaHttpResponse.GetResponseStream())
                    {
#pragma warning disable S3966 // Objects should not be disposed more than once
                        using (var reader = new StreamReader(stream))
#pragma warning restore S3966 // Objects should not be disposed more than once
                            return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including a WebException without a response, stores the
                // message in hiba and returns null; callers check hiba instead of the return
                // value.
                hiba = ex.Message;
                return null;
            }
        }
        /// <summary>
        /// Számla beküldés
        /// </summary>
        private HibaTipus SzamlaBekuld(byte[] encodedExchangeToken)
        {
            // Clearing transactionId matters because the status query and the return value below
            // depend on it being set only by this reply.
            hiba = null;
            transactionId = null;

            XElement invoiceOperationsXElement = new XElement(xNamespaceApi + "invoiceOperations");
            invoiceOperationsXElement.Add(new XElement(xNamespaceApi + "compressedContent", false));

            using AesManaged encryptAlg = new AesManaged();
            // The decoded key text is used as UTF-8 bytes for AES, so its byte length must be a
            // valid AES key size or AesManaged throws.
            encryptAlg.Key = Encoding.UTF8.GetBytes(MyUtility.JelszoKiKodol("YOUR_DECODE_KEY", (teszt ? Vezerlo.QuamenoDS.CEG[0].OtSzlaCky :
                Vezerlo.QuamenoDS.CEG[0].OnSzlaCky).Trim(' ').Replace("0x00000000", "\0"), CryptoTipus.MD5, false));
            encryptAlg.Mode = CipherMode.ECB;
            encryptAlg.Padding = PaddingMode.PKCS7;
            using ICryptoTransform decryptor = encryptAlg.CreateDecryptor();
            // The exchange token from the token reply arrives encrypted and is decrypted here with
            // AES-ECB and PKCS7 padding. The plain token goes into the exchangeToken element as
            // UTF-8 text.
            byte[] decodedExchangeToken = decryptor.TransformFinalBlock(encodedExchangeToken, 0, encodedExchangeToken.Length);

            int? onlineSzID = null;
            string requestId = "";
            // Each entry of onlineSzamlaXMLList becomes one invoiceOperation, numbered from 1 in
            // list order. The status reply refers back to invoices by this index.
            for (int i = 0; i < onlineSzamlaXMLList.Count; i++)
            {
                var onlineSzamlaXML = this.onlineSzamlaXMLList[i];

                // The per-invoice SHA3-512 hex strings are concatenated and passed as invoiceData
                // to the header signature; two invoices give 256 hex characters.
                requestId += StringToSHA3_512(onlineSzamlaXML.manageInvoiceOperationType + onlineSzamlaXML.szamlaBase64String);

                invoiceOperationsXElement.Add(
                    new XElement(xNamespaceApi + "invoiceOperation",
                        new XElement(xNamespaceApi + "index", i + 1),
                        new XElement(xNamespaceApi + "invoiceOperation", onlineSzamlaXML.manageInvoiceOperationType),
                        new XElement(xNamespaceApi + "invoiceData", onlineSzamlaXML.szamlaBase64String)
                    )
                );
                
                // One ONLINESZ row ('M') is written for the whole batch. It carries the SzamlaID
                // only when the batch holds a single invoice.
                if (i == 0)
                {
                    onlineSzID = MyData.Insert(@"
                        INSERT INTO ONLINESZ (SzamlaID, SendType, StationID, CreUser) 
                                      VALUES (?,?,?,?)", (onlineSzamlaXMLList.Count == 1 ? (int?)onlineSzamlaXML.szamlaID : null), 'M', Vezerlo.StationID, Vezerlo.UserID);
                    if (onlineSzID == null)
                        return LogHiba(HibaTipus.Ujra, "Sikertelen számla beküldés bejegyzés");
                }

                // For batches, each invoice and its index go to ONLINESS under the batch row;
                // Index later reads them to map status results back to invoices.
                if (onlineSzamlaXMLList.Count > 1)
                {
                    if (!MyData.InsertBool(@"
                        INSERT INTO ONLINESS (OnLineSzID, SzamlaID, SzlaIndex) 
                                      VALUES (?,?,?)", 
                                      onlineSzID, onlineSzamlaXML.szamlaID, i + 1))
                    {
                        return LogHiba(HibaTipus.Ujra, $"Sikertelen tömeges számla beküldés bejegyzés");
                    }
                }
            }

            // The header's requestId is the batch row ID, while the invoice hash string only feeds
            // the signature.
            XDocument requestXDocument = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                FejlecXElement("ManageInvoiceRequest", onlineSzID.Value.ToString(), requestId,
                new XElement(xNamespaceApi + "exchangeToken", Encoding.UTF8.GetString(decodedExchangeToken)),
                invoiceOperationsXElement));

            if (!MyData.KarbantartasBool(@"UPDATE ONLINESZ SET SendXml = ? WHERE OnLineSzID = ?",
                requestXDocument.ToString(), onlineSzID))
                return LogHiba(HibaTipus.Ujra, "Sikertelen számla küldés XML bejegyzés");

            // A schema failure here goes through XmlHiba, which logs and returns Kilep without
            // marking any invoice.
            if (!XMLEllenorzes(requestXDocument, Properties.Resources.common, Properties.Resources.invoiceBase,
                Properties.Resources.invoiceApi, Properties.Resources.invoiceData))
                return XmlHiba("Hiba a számla beküldés XML struktúrában");

            string funcCode = null;
            // The reply handling matches TokenKer; only a successful ManageInvoiceResponse sets
            // transactionId.
            string receiveXml = PostXMLData(new Uri(https + "manageInvoice"), requestXDocument);
            if (hiba == null)
            {
                if (MyUtility.ValidXmlString(ref receiveXml))
                {
                    XmlReader xmlReader = XmlReader.Create(new StringReader(receiveXml));
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(ManageInvoiceResponse));
                    if (xmlSerializer.CanDeserialize(xmlReader))
                    {
                        ManageInvoiceResponse mir = (ManageInvoiceResponse)xmlSerializer.Deserialize(xmlReader);
                        funcCode = mir.result.funcCode.ToString().Substring(0, 1);
                        // The transaction ID is kept in the field so SzamlaStatuszKer can query
                        // the same transaction.
                        transactionId = mir.transactionId;
                    }
                    else
                        HibaKezel(xmlReader, "számla beküldés", ref funcCode, ref hiba);
                }
            }
            else
                receiveXml = hiba;

            // A failed write appends the reply text to hiba, so the log still holds it.
            if (!MyData.KarbantartasBool(@"UPDATE ONLINESZ SET ReceiveXML = ?, FuncCode = ? WHERE OnLineSzID = ?", receiveXml, funcCode, onlineSzID))
                hiba += (hiba != null ? "\n" : "") + "Sikertelen számla beküldés válasz bejegyzés\n" + receiveXml;

            // A transaction ID means the invoices were accepted for processing. All of them get
            // status 'B' and the ID, matching the 'B' that "Befogad" writes in the status query.
            if (transactionId != null)
            {
                // The IN list is built from the integer invoice IDs of the batch, e.g. "12,15".
                if (!MyData.KarbantartasBool(@"UPDATE ONLINEST SET OnSzlaStat = ?, OnSzlaTrID = ? WHERE SzamlaID IN (" + 
                    string.Join(",", onlineSzamlaXMLList.Select(x => x.szamlaID.ToString()).ToArray()) + ")", 
                    'B', transactionId))
                    hiba += (hiba != null ? "\n" : "") + "Sikertelen \"Befogadott\" számla bejegyzés";

                if (hiba != null)
                    LogHiba();

                // Returns Rendben once the transaction ID exists, even if writing the reply or
                // statuses failed; those errors are only logged.
                return HibaTipus.Rendben;
            }
            // No transaction ID means the submission is to be retried.
            return HibaTipus.Ujra;
        }
        /// <summary>
        /// Számla státusz kérése
        /// </summary>
        private HibaTipus? SzamlaStatuszKer()
        {
            // Returns Rendben when finished, Ujra to poll again, Kilep on failure, or null when it
            // has already started the next step (SzamlaLekeres or SzamlaStatuszKeres).
            hiba = null;
            int? szamlaID = null;
            // An empty list means this is not a just-submitted batch, so the query works from the
            // front entry of szamlaKeresek.
            if (onlineSzamlaXMLList.Count == 0)
            {
                // An entry without a transaction ID takes it from ONLINEST, which first requires
                // that row to exist for the invoice.
                if (szamlaKeresek[0].transactionId == null)
                {
                    DataTable dt = MyData.Lekerdezes("SELECT OnSzlaTrID, OnSzlaStat FROM ONLINEST WHERE SzamlaID = ?", szamlaKeresek[0].szamlaID);
                    // 'O' is the first character of "OK" as written below, so an invoice already
                    // finished needs no query.
                    if (dt.Rows[0]["OnSzlaStat"].ToString().Trim() == "O")
                        return HibaTipus.Rendben;
                    // With no stored transaction ID there is nothing to poll. The entry is
                    // switched to a fetch request (lekeres = true), the retry counter is reset and
                    // SzamlaLekeres runs instead.
                    if (dt.Rows[0]["OnSzlaTrID"] == DBNull.Value || dt.Rows[0]["OnSzlaTrID"].ToString().Trim() == "")
                    {
                        ujraProba = 0;
                        szamlaKeresek[0] = new SzamlaKer(szamlaKeresek[0].szamlaID, null, szamlaKeresek[0].index, true);
                        SzamlaLekeres();
                        return null;
                    }
                    transactionId = dt.Rows[0]["OnSzlaTrID"].ToString().Trim();
                    // The entry is rebuilt with the found transaction ID and the invoice's index
                    // in that batch, so results can be matched by both.
                    szamlaKeresek[0] = new SzamlaKer(szamlaKeresek[0].szamlaID, transactionId, Index(transactionId, szamlaKeresek[0].szamlaID), false);
                }
                else
                    transactionId = szamlaKeresek[0].transactionId;
                szamlaID = szamlaKeresek[0].szamlaID;
            }
            else
            {
                // After a batch submission only a single invoice gives a SzamlaID for the log row;
                // for larger batches it stays null.
                if (onlineSzamlaXMLList.Count == 1)
                    szamlaID = onlineSzamlaXMLList[0].szamlaID;
            }

            // SendType 'S' marks a status query. transactionId comes either from SzamlaBekuld or
            // from the queue entry above.
            int? onlineSzID = MyData.Insert(@"
                INSERT INTO ONLINESZ (SzamlaID, SendType, StationID, CreUser) 
                              VALUES (?,?,?,?)", szamlaID, 'S', Vezerlo.StationID, Vezerlo.UserID);
            if (onlineSzID == null)
                return LogHiba(HibaTipus.Ujra, "Sikertelen számla státusz lekérés bejegyzés");

            // The query sends only the transaction ID after the header, and invoiceData is empty.
            XDocument requestXDocument = new XDocument(new XDeclaration("1.0", "UTF-8", null),
                FejlecXElement("QueryTransactionStatusRequest", onlineSzID.Value.ToString(), "",
                new XElement(xNamespaceApi + "transactionId", transactionId))
            );

            if (!MyData.KarbantartasBool(@"UPDATE ONLINESZ SET SendXml = ? WHERE OnLineSzID = ?",
                requestXDocument.ToString(), onlineSzID))
                return LogHiba(HibaTipus.Ujra, "Sikertelen számla státusz lekérés küldés XML bejegyzés");

            if (!XMLEllenorzes(requestXDocument, Properties.Resources.common, Properties.Resources.invoiceBase,
                Properties.Resources.invoiceApi, Properties.Resources.invoiceData))
                return XmlHiba("Hiba a számla státusz lekérés XML struktúrában");

            QueryTransactionStatusResponse qtsr = null;
            string funcCode = null;
            string receiveXml = PostXMLData(new Uri(https + "queryTransactionStatus"), requestXDocument);
            if (hiba == null)
            {
                if (MyUtility.ValidXmlString(ref receiveXml))
                {
                    XmlReader xmlReader = XmlReader.Create(new StringReader(receiveXml));
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(QueryTransactionStatusResponse));
                    if (xmlSerializer.CanDeserialize(xmlReader))
                    {
                        qtsr = (QueryTransactionStatusResponse)xmlSerializer.Deserialize(xmlReader);
                        funcCode = qtsr.result.funcCode.ToString().Substring(0, 1);
                    }
                    else
                        HibaKezel(xmlReader, "számla státusz lekérés", ref funcCode, ref hiba);
                }
            }
            else
                receiveXml = hiba;

            if (!MyData.KarbantartasBool(@"UPDATE ONLINESZ SET ReceiveXML = ?, FuncCode = ? WHERE OnLineSzID = ?", receiveXml, funcCode, onlineSzID))
                hiba += (hiba != null ? "\n" : "") + "Sikertelen számla státusz lekérés válasz bejegyzés\n" + receiveXml;

            // rendben starts as Rendben and drops to Ujra if any result is still in progress, so
            // one unfinished invoice makes the whole query repeat.
            if (qtsr != null)
            {
                HibaTipus rendben = HibaTipus.Rendben;
                foreach (ProcessingResultType prt in qtsr.processingResults.processingResult)
                {
                    int? eredmenySzamlaID = null;
                    int szamlaIdIndex = 0;
                    // After a submission the result index is 1-based into onlineSzamlaXMLList; in
                    // queue mode the entry must match both transaction ID and index.
                    if (onlineSzamlaXMLList.Count > 0)
                        eredmenySzamlaID = onlineSzamlaXMLList[prt.index - 1].szamlaID;
                    else
                    {
                        for (int i = 0; i < szamlaKeresek.Count; i++)
                        {
                            // If no entry matches, eredmenySzamlaID stays null and that result is
                            // skipped.
                            if (szamlaKeresek[i].transactionId == transactionId && szamlaKeresek[i].index == prt.index)
                            {
                                eredmenySzamlaID = szamlaKeresek[i].szamlaID;
                                szamlaIdIndex = i;
                                break;
                            }
                        }
                    }
                    // Each recognised status is stored as its first character: 'H' for Hibás, 'O'
                    // for OK, 'M' for Mentett, 'F' for Feldolgozás alatt, 'B' for Befogad.
                    if (eredmenySzamlaID != null)
                    {
                        bool isInvoiceNumberNotUnique = false;
                        string sikeresStatusz = "";
                        switch (prt.invoiceStatus)
                        {
                            // A duplicate invoice number is not stored as an error. The invoice is
                            // queued for fetching instead, either as a new entry after a
                            // submission or by replacing its queue entry.
                            case InvoiceStatusType.ABORTED:
                                foreach (BusinessValidationResultType bvrt in prt.businessValidationMessages)
                                {
                                    if (bvrt.validationErrorCode == "INVOICE_NUMBER_NOT_UNIQUE")
                                    {
                                        isInvoiceNumberNotUnique = true;
                                        if (onlineSzamlaXMLList.Count > 0)
                                            szamlaKeresek.Add(new SzamlaKer(eredmenySzamlaID.Value, null, 0, true));
                                        else
                                            szamlaKeresek[szamlaIdIndex] = new SzamlaKer(eredmenySzamlaID.Value, null, szamlaKeresek[szamlaIdIndex].index, true);
                                    }
                                }
                                // Any other rejection is final, so the query for it is done.
                                if (!isInvoiceNumberNotUnique && onlineSzamlaXMLList.Count == 0)
                                    szamlaKeresek.Remove(szamlaKeresek[szamlaIdIndex]);
                                sikeresStatusz = "Hibás";
                                break;
                            // DONE is final, so the invoice leaves the queue in queue mode.
                            case InvoiceStatusType.DONE:
                                sikeresStatusz = "OK";
                                if (onlineSzamlaXMLList.Count == 0)
                                    szamlaKeresek.Remove(szamlaKeresek[szamlaIdIndex]);
                                break;
                            // SAVED, PROCESSING and RECEIVED are not final: the status is still
                            // stored, but the method returns Ujra after the loop so the query
                            // repeats.
                            case InvoiceStatusType.SAVED:
                                sikeresStatusz = "Mentett";
                                rendben = HibaTipus.Ujra;
                                break;
                            case InvoiceStatusType.PROCESSING:
                                sikeresStatusz = "Feldolgozás alatt";
                                rendben = HibaTipus.Ujra;
                                break;
                            case InvoiceStatusType.RECEIVED:
                                sikeresStatusz = "Befogad";
                                rendben = HibaTipus.Ujra;
                                break;
                            // An unknown status stops the whole query at once with Kilep, and
                            // results after it are not processed.
                            default:
                                return SikertelenHiba("Sikertelen számla státusz lekérés válasz");
                        }
                        if (!isInvoiceNumberNotUnique)
                        {
                            // Duplicate-number rejections skip this block because their queued
                            // fetch decides the final status.
                            if (!MyData.KarbantartasBool(@"UPDATE ONLINEST SET OnSzlaStat = ? WHERE SzamlaID = ?", sikeresStatusz[0], eredmenySzamlaID))
                                hiba += (hiba != null ? "\n" : "") + "Sikertelen \"" + sikeresStatusz + "\" számla státusz bejegyzés";
                            // Once an invoice is finished or rejected, related invoices are looked
                            // up, but only when this query concerns a single invoice.
                            if (szamlaID != null && (prt.invoiceStatus == InvoiceStatusType.DONE || prt.invoiceStatus == InvoiceStatusType.ABORTED))
                                ModositoStornoSzamlaLeker();
                            if (hiba != null)
                                LogHiba();
                        }
                    }
                }
                // Returning Ujra before the queue handling keeps the same transaction for the next
                // poll.
                if (rendben == HibaTipus.Ujra)
                    return rendben;

                // Any remaining queue entry starts the next step at once. The submitted list is
                // cleared so the next call runs in queue mode, and null tells the caller that
                // processing continues.
                if (szamlaKeresek.Count > 0)
                {
                    ujraProba = 0;
                    onlineSzamlaXMLList.Clear();
                    if (szamlaKeresek[0].lekeres)
                        SzamlaLekeres();
                    else
                        SzamlaStatuszKeres();
                    return null;
                }
                return rendben;
            }
            // No parsed status reply means the query is retried.
            return HibaTipus.Ujra;
        }

        /// <summary>
        /// Számla index lekérdezése a tranzakció azonosító alapján
        /// </summary>
        private int Index(string transactionId, int szamlaID)
        {
            // Finds the invoice's position in a batch submission by matching the transaction ID
            // inside stored ReceiveXML under either of two API namespaces. The ID is read as
            // varchar(30).
            int? index = MyData.LekerdezesErtekInt(@"
                    ;WITH XMLNAMESPACES('http://schemas.nav.gov.hu/OSA/2.0/api' as ns, '" + xNamespaceApi + @"' as ns30)
                    SELECT ONLINESS.SzlaIndex
                    FROM ONLINESZ
	                        INNER JOIN ONLINESS ON ONLINESS.OnLineSzID = ONLINESZ.OnLineSzID
                    WHERE ONLINESZ.SendType = 'M' AND ONLINESS.SzamlaID = ? AND (
                          ReceiveXML.value('(/ns:ManageInvoiceResponse/ns:transactionId)[1]', 'varchar(30)') = ? OR
                          ReceiveXML.value('(/ns30:ManageInvoiceResponse/ns30:transactionId)[1]', 'varchar(30)') = ?)", szamlaID, transactionId, transactionId);
            // Single-invoice submissions have no ONLINESS rows, so a missing index falls back to
            // 1, their only index.
            if (index == null)
                return 1;
            return index.Value;
        }

        /// <summary>
        /// Looks up invoices whose SzlaHiv equals this invoice's Szszam and whose online status is
        /// 'K' or 'S', and for each one starts this same executable to run manageInvoice for that
        /// invoice ID. The query uses the form's szamlaID field, not the caller's local of the same
        /// name.
        /// </summary>
        private void ModositoStornoSzamlaLeker()
        {
            DataTable dataTable = MyData.Lekerdezes(@"
                SELECT ONLINEST.SzamlaID 
                FROM SZAMLAK
                     INNER JOIN SZAMLAK SZLAHIV_SZAMLAK ON SZAMLAK.SzlaHiv = SZLAHIV_SZAMLAK.Szszam
                     INNER JOIN ONLINEST ON ONLINEST.SzamlaID = SZAMLAK.SzamlaID
                WHERE SZLAHIV_SZAMLAK.SzamlaID = ? AND ONLINEST.OnSzlaStat IN('K','S')", szamlaID);
            // Each matching invoice gets its own process. Test flag, server and database are
            // passed on with embedded quotes escaped as \", so the child process connects to the
            // same data.
            foreach (DataRow dataRow in dataTable.Rows)
                Process.Start(
                    Application.StartupPath + "\\" + Assembly.GetExecutingAssembly().GetName().Name + ".exe",
                    $"-operation:\"manageInvoice\" -test:{(teszt ? 1 : 0)} -server:\"{server?.Replace("\"", "\\\"")}\" -database:\"{adatbazis?.Replace("\"", "\\\"")}\" -invoiceID:{dataRow["SzamlaID"]}"
                );
        }
    }
}
