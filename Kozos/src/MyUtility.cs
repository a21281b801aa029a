using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Ionic.Zip;
using Quameno.MyTools;

namespace Quameno
{
    /// <summary>
    /// Közös segédfüggvények: parancssori paraméterek, programfrissítés, kódolások.
    /// </summary>
    public static class MyUtility
    {
        /// <summary>
        /// Az OnlineSzamla műveletei (a -operation: paraméter értékei)
        /// </summary>
        public enum MuveletTipus
        {
            ManageInvoice,
            QueryInvoiceStatus,
            QueryInvoiceData,
            TokenExchangeTest,
            QueryTaxpayer,
            QueryInvoiceDigest
        }

        /// <summary>
        /// Támogatás számlanév kódja: ezek a számlasorok nem kerülnek beküldésre
        /// </summary>
        public const string TamogSznevekKod = "TAMOG";

        /// <summary>
        /// Téli rezsicsökkentés számlanév kódja: ezek a számlasorok nem kerülnek beküldésre
        /// </summary>
        public const string TeliRezsicsokkentesSznevekKod = "TELIREZS";

        /// <summary>
        /// Paraméterek ellenőrzése. A paraméterek "-nev:ertek" alakúak, a név kis- és nagybetűre
        /// érzéketlen. Hibás vagy hiányzó kötelező paraméternél false, az ok a hiba-ban és a logban.
        /// </summary>
        /// <param name="operation">-operation: művelet neve</param>
        /// <param name="teszt">-test: 1 = teszt szolgáltatás, 0 = éles (kötelező)</param>
        /// <param name="server">-server: adatbázis szerver</param>
        /// <param name="adatbazis">-database: adatbázis neve</param>
        /// <param name="szamlaId">-invoiceID: SzamlaID</param>
        /// <param name="userId">-user: UserID</param>
        /// <param name="stationId">-station: StationID</param>
        /// <param name="adoszam">-taxNumber: lekérdezendő adószám (8 számjegy)</param>
        /// <param name="tombId">-invoiceBook: TombID</param>
        /// <param name="datumTol">-dateFrom: kezdő dátum</param>
        /// <param name="datumIg">-dateTo: záró dátum</param>
        /// <param name="transactionId">-transactionID: tranzakció azonosító</param>
        /// <param name="reservedParameter">-wait: fenntartott (másodperc)</param>
        /// <param name="vfpPath">-vfp: FoxPro adatkönyvtár</param>
        /// <param name="szamlaszam">-invoiceNumber: számlaszám</param>
        /// <param name="invoiceDirection">-invoiceDirection: 1 = kimenő, 0 = bejövő</param>
        public static bool ParameterEllenoriz(string[] args, ref string operation, ref string teszt, ref string server, ref string adatbazis, ref string szamlaId,
            ref string userId, ref string stationId, ref string adoszam, ref string tombId, ref string datumTol, ref string datumIg, ref string transactionId,
            ref string reservedParameter, ref string vfpPath, ref string szamlaszam, ref string invoiceDirection, ref MuveletTipus muvelet, ref string hiba)
        {
            if (!ParameterKeres(args, "operation", true, ref operation, ref hiba)
                || !ParameterKeres(args, "test", true, ref teszt, ref hiba)
                || !ParameterKeres(args, "vfp", false, ref vfpPath, ref hiba)
                || !ParameterKeres(args, "server", vfpPath == null, ref server, ref hiba)
                || !ParameterKeres(args, "database", vfpPath == null, ref adatbazis, ref hiba)
                || !ParameterKeres(args, "invoiceID", false, ref szamlaId, ref hiba)
                || !ParameterKeres(args, "user", false, ref userId, ref hiba)
                || !ParameterKeres(args, "station", false, ref stationId, ref hiba)
                || !ParameterKeres(args, "taxNumber", false, ref adoszam, ref hiba)
                || !ParameterKeres(args, "invoiceBook", false, ref tombId, ref hiba)
                || !ParameterKeres(args, "dateFrom", false, ref datumTol, ref hiba)
                || !ParameterKeres(args, "dateTo", false, ref datumIg, ref hiba)
                || !ParameterKeres(args, "transactionID", false, ref transactionId, ref hiba)
                || !ParameterKeres(args, "wait", false, ref reservedParameter, ref hiba)
                || !ParameterKeres(args, "invoiceNumber", false, ref szamlaszam, ref hiba)
                || !ParameterKeres(args, "invoiceDirection", false, ref invoiceDirection, ref hiba))
                return ParameterHiba(hiba);

            string muveletNev = operation;
            if (!Enum.GetNames(typeof(MuveletTipus)).Any(x => x.Equals(muveletNev, StringComparison.OrdinalIgnoreCase)))
                return ParameterHiba(hiba = "Ismeretlen művelet: " + operation);
            muvelet = (MuveletTipus)Enum.Parse(typeof(MuveletTipus), operation, true);

            if (!TipusEllenorzo.BoolTipus(teszt, "A test", ref hiba)
                || szamlaId != null && !TipusEllenorzo.Int32Tipus(szamlaId, false, "Az invoiceID", ref hiba)
                || userId != null && !TipusEllenorzo.Int32Tipus(userId, false, "A user", ref hiba)
                || stationId != null && !TipusEllenorzo.Int32Tipus(stationId, false, "A station", ref hiba)
                || tombId != null && !TipusEllenorzo.Int32Tipus(tombId, false, "Az invoiceBook", ref hiba)
                || reservedParameter != null && !TipusEllenorzo.Int32Tipus(reservedParameter, false, "A wait", ref hiba)
                || datumTol != null && !TipusEllenorzo.DatumTipus(datumTol, "A dateFrom", ref hiba)
                || datumIg != null && !TipusEllenorzo.DatumTipus(datumIg, "A dateTo", ref hiba)
                || invoiceDirection != null && !TipusEllenorzo.BoolTipus(invoiceDirection, "Az invoiceDirection", ref hiba))
                return ParameterHiba(hiba);

            // Az adószám a törzsszám 8 számjegye.
            if (adoszam != null && (adoszam.Length != 8 || !adoszam.All(char.IsDigit)))
                return ParameterHiba(hiba = "A taxNumber nem 8 számjegyű adószám: " + adoszam);

            // A műveletekhez szükséges paraméterek
            switch (muvelet)
            {
                case MuveletTipus.ManageInvoice:
                    if (szamlaId == null && tombId == null) return ParameterHiba(hiba = "Hiányzó paraméter: invoiceID vagy invoiceBook");
                    break;
                case MuveletTipus.QueryInvoiceStatus:
                    if (szamlaId == null && (tombId == null || transactionId == null)) return ParameterHiba(hiba = "Hiányzó paraméter: invoiceID vagy invoiceBook és transactionID");
                    break;
                case MuveletTipus.QueryInvoiceData:
                    if (szamlaId == null && (szamlaszam == null || invoiceDirection == null)) return ParameterHiba(hiba = "Hiányzó paraméter: invoiceID vagy invoiceNumber és invoiceDirection");
                    break;
                case MuveletTipus.QueryTaxpayer:
                    if (adoszam == null) return ParameterHiba(hiba = "Hiányzó paraméter: taxNumber");
                    break;
                case MuveletTipus.QueryInvoiceDigest:
                    if (datumTol == null || datumIg == null || invoiceDirection == null) return ParameterHiba(hiba = "Hiányzó paraméter: dateFrom, dateTo és invoiceDirection");
                    break;
            }
            return true;
        }

        /// <summary>
        /// Egy paraméter kiolvasása a program saját parancssorából (név vagy másik név)
        /// </summary>
        public static bool ParameterEllenoriz(string name, string altName, bool required, ref string value)
        {
            string hiba = null;
            string[] args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            if (!ParameterKeres(args, name, false, ref value, ref hiba)) return ParameterHiba(hiba);
            if (value == null && !ParameterKeres(args, altName, required, ref value, ref hiba)) return ParameterHiba(hiba);
            return true;
        }

        /// <summary>
        /// "-nev:ertek" paraméter keresése; kétszer megadva vagy kötelezőként hiányozva false
        /// </summary>
        internal static bool ParameterKeres(string[] args, string name, bool required, ref string value, ref string hiba)
        {
            string[] talalatok = args.Where(x => x.StartsWith("-" + name + ":", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (talalatok.Length > 1)
            {
                hiba = "Többször megadott paraméter: " + name;
                return false;
            }
            if (talalatok.Length == 0)
            {
                if (required) hiba = "Hiányzó paraméter: " + name;
                return !required;
            }
            value = talalatok[0].Substring(name.Length + 2).Trim().Trim('"');
            return true;
        }

        private static bool ParameterHiba(string hiba)
        {
            MyFile.Log(hiba, LogTipus.Program);
            return false;
        }

        /// <summary>
        /// Van-e az adatbázisban (PROGRAMS.PrgVersion) újabb verzió a programból, mint az exe
        /// melletti fájl. A hiányzó fájl régebbinek számít.
        /// </summary>
        public static bool UjVerzio(string programNev)
        {
            string dbVerzio = MyData.LekerdezesErtek("SELECT PrgVersion FROM PROGRAMS WHERE PrgName = ? AND PrgZip IS NOT NULL", programNev);
            Version ujVerzio;
            if (dbVerzio == null || !Version.TryParse(dbVerzio.Trim(), out ujVerzio))
                return false;
            string path = Path.Combine(Application.StartupPath, programNev + ".exe");
            if (!File.Exists(path))
                return true;
            return ujVerzio > new Version(FileVersionInfo.GetVersionInfo(path).FileVersion ?? "0.0");
        }

        /// <summary>
        /// A tömörítve tárolt program (PROGRAMS.PrgZip) kicsomagolása az exe könyvtárába
        /// </summary>
        public static bool ProgramFrissit(string programNev, ref string hiba)
        {
            try
            {
                object zip = MyData.LekerdezesErtekObject("SELECT PrgZip FROM PROGRAMS WHERE PrgName = ?", programNev);
                if (!(zip is byte[]))
                {
                    hiba = "Nincs frissítés: " + programNev + (MyData.LastException != null ? "\n" + MyData.LastException : "");
                    return false;
                }
                using (ZipFile zipFile = ZipFile.Read(new MemoryStream((byte[])zip)))
                    zipFile.ExtractAll(Application.StartupPath, ExtractExistingFileAction.OverwriteSilently);
                return true;
            }
            catch (Exception e)
            {
                hiba = "Sikertelen programfrissítés: " + programNev + "\n" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// A kért szerelvény betöltése az exe könyvtárából (AssemblyResolve)
        /// </summary>
        public static Assembly AssemblyLoad(string dllFileName)
        {
            string path = Path.Combine(Application.StartupPath, dllFileName);
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        }

        /// <summary>
        /// Főverzió: az első két tag, pl. "1.4.2.7" -> "1.4"
        /// </summary>
        public static string FoVerzio(string verzio)
        {
            return string.Join(".", verzio.Split('.').Take(2));
        }

        /// <summary>
        /// A címvég (VEVO.vcimveg, SZALLITO.cimveg) kikódolása. Formátum: hét, "|"-lal elválasztott
        /// mező: házszám-tól|házszám-ig|épület|emelet|lépcsőház|ajtó|helyrajzi szám, pl.
        /// "12|14|A|2||5|". Az üres mező null. Más mezőszám vagy nem szám házszám: false.
        /// </summary>
        public static bool CimKiKodolas(string cimveg, ref decimal? hazszamTol, ref decimal? hazszamIg, ref string epulet, ref string emelet, ref string lph, ref string ajto, ref string hrsz)
        {
            string[] mezok = cimveg.Trim().Split('|');
            decimal tol, ig;
            if (mezok.Length != 7
                || mezok[0].Trim() != "" && !decimal.TryParse(mezok[0].Trim(), out tol)
                || mezok[1].Trim() != "" && !decimal.TryParse(mezok[1].Trim(), out ig))
                return false;
            mezok = mezok.Select(x => x.Trim()).ToArray();
            hazszamTol = mezok[0] == "" ? (decimal?)null : decimal.Parse(mezok[0]);
            hazszamIg = mezok[1] == "" ? (decimal?)null : decimal.Parse(mezok[1]);
            epulet = mezok[2] == "" ? null : mezok[2];
            emelet = mezok[3] == "" ? null : mezok[3];
            lph = mezok[4] == "" ? null : mezok[4];
            ajto = mezok[5] == "" ? null : mezok[5];
            hrsz = mezok[6] == "" ? null : mezok[6];
            return true;
        }

        /// <summary>
        /// Csak az A-Z betűk és a 0-9 számjegyek maradnak
        /// </summary>
        public static string CsakNagybetuSzam(string szoveg)
        {
            return new string(szoveg.Where(c => c >= 'A' && c <= 'Z' || c >= '0' && c <= '9').ToArray());
        }

        /// <summary>
        /// Jól formált XML-e a szöveg (a bevezető szemét/BOM az első '&lt;' előtt levágva)
        /// </summary>
        public static bool ValidXmlString(ref string xml)
        {
            if (xml == null || xml.IndexOf('<') < 0) return false;
            xml = xml.Substring(xml.IndexOf('<'));
            try
            {
                XDocument.Parse(xml);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A CEG/SZALLITO táblában titkosítva tárolt NAV azonosítók visszafejtése: a kulcs a
        /// kulcsszöveg kriptoTipus szerinti hash-e (MD5: 16 bájt), a tárolt szöveg karakterenként egy
        /// bájt (base64: true esetén Base64 szöveg), TripleDES ECB PKCS7.
        /// </summary>
        public static string JelszoKiKodol(string kulcs, string szoveg, CryptoTipus cryptoTipus, bool base64)
        {
            byte[] kulcsBajtok = Encoding.UTF8.GetBytes(kulcs);
            byte[] hash = cryptoTipus == CryptoTipus.MD5 || cryptoTipus == CryptoTipus.MD5Salt
                ? MD5.Create().ComputeHash(kulcsBajtok)
                : SHA512.Create().ComputeHash(kulcsBajtok).Take(24).ToArray();
            byte[] adat = base64 ? Convert.FromBase64String(szoveg) : szoveg.Select(c => (byte)c).ToArray();
            using (TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider())
            {
                tdes.Key = hash;
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.PKCS7;
                byte[] eredmeny = tdes.CreateDecryptor().TransformFinalBlock(adat, 0, adat.Length);
                return Encoding.UTF8.GetString(eredmeny);
            }
        }

        /// <summary>
        /// NAV hiba levélben (SMTP szerver és címzett a beállításokból; nincs címzett: nincs levél)
        /// </summary>
        public static void NAVHibaEmailKuld(string szoveg)
        {
            Properties.Settings beallitas = Properties.Settings.Default;
            if (string.IsNullOrEmpty(beallitas.HibaEmailCimzett)) return;
            using (SmtpClient smtpClient = new SmtpClient(beallitas.SmtpServer, beallitas.SmtpPort))
            using (MailMessage level = new MailMessage(beallitas.HibaEmailFelado, beallitas.HibaEmailCimzett, "NAV on-line számla hiba", szoveg))
                smtpClient.Send(level);
        }

        /// <summary>
        /// Karakterenként egy bájtot tartalmazó szöveg fájlba írása
        /// </summary>
        public static void StrToFile(string path, string szoveg)
        {
            File.WriteAllBytes(path, szoveg.Select(c => (byte)c).ToArray());
        }

        /// <summary>
        /// A szöveg első n karaktere (rövidebb szöveg változatlan)
        /// </summary>
        public static string Left(this string szoveg, int n)
        {
            return szoveg.Length <= n ? szoveg : szoveg.Substring(0, n);
        }
    }
}
