using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Quameno.Tesztek
{
    /// <summary>
    /// A számlaküldés tesztjeinek segédei: adatbázis a szamlak.sql-lel, a program futtatása, a
    /// beküldött számla XML-je
    /// </summary>
    static class SzamlaTeszt
    {
        public static readonly XNamespace Data = "http://schemas.nav.gov.hu/OSA/3.0/data";

        /// <summary>
        /// Új adatbázis a cég NAV azonosítóival; a számlaszámok (és hivatkozásaik) egyedi előtagot
        /// kapnak, mert a NAV helyettesítő a futás minden számláját megőrzi. Visszaadja az előtagot.
        /// </summary>
        public static string Adatbazis(string db)
        {
            Teszt.AdatbazisLetrehoz(db, "alapadatok.sql", "szamlak.sql");
            NavTeszt.CegAzonosito(db, "quamenotech0001", "Teszt.Jelszo.01");
            string elotag = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper() + "/";
            Assert.True(MyData.KarbantartasBool("UPDATE SZAMLAK SET Szszam = ? + Szszam, SzlaHiv = ? + SzlaHiv", elotag, elotag), MyData.LastException);
            return elotag;
        }

        /// <summary>
        /// OnlineSzamla futtatása a teszt adatbázison; a futás log sorai
        /// </summary>
        public static string Futtat(string db, string args, int masodperc = 180)
        {
            return Teszt.OnlineSzamla("-test:1 -server:localhost -database:" + db + " " + args, masodperc);
        }

        /// <summary>
        /// A számla egyedül, a 3. (üres) tömbben küldve: a tömbös küldés nem vár a státuszra
        /// </summary>
        public static void TombbenKuld(string db, int szamlaID)
        {
            MyData.Karbantartas("UPDATE SZAMLAK SET TombID = 3 WHERE SzamlaID = ?", szamlaID);
            Futtat(db, "-operation:manageInvoice -invoiceBook:3");
        }

        public static string Statusz(int szamlaID)
        {
            return MyData.LekerdezesErtek("SELECT OnSzlaStat FROM ONLINEST WHERE SzamlaID = ?", szamlaID);
        }

        /// <summary>
        /// Vár, amíg a számlák státusza végleges (a program által indított folyamatok írják), és 'O'
        /// </summary>
        public static void VarOK(params int[] szamlaIDk)
        {
            for (int i = 0; i < 180 && szamlaIDk.Any(x => !"OXH".Contains(Statusz(x))); i++) Thread.Sleep(500);
            Assert.Equal(szamlaIDk.Select(x => "O"), szamlaIDk.Select(Statusz));
        }

        /// <summary>
        /// A számla utoljára beküldött adata (ONLINESZ.SendXml invoiceData, csomagban az ONLINESS
        /// index szerint) és a művelete (CREATE, MODIFY, STORNO)
        /// </summary>
        public static XElement Kuldott(int szamlaID, out string muvelet)
        {
            DataRow sor = MyData.LekerdezesDR(@"SELECT ONLINESZ.SendXml, ISNULL(ONLINESS.SzlaIndex, 1) AS SzlaIndex FROM ONLINESZ
                LEFT JOIN ONLINESS ON ONLINESS.OnLineSzID = ONLINESZ.OnLineSzID
                WHERE ONLINESZ.SendType = 'M' AND (ONLINESZ.SzamlaID = ? OR ONLINESS.SzamlaID = ?) ORDER BY ONLINESZ.OnLineSzID DESC", szamlaID, szamlaID);
            Assert.NotNull(sor);
            XNamespace api = "http://schemas.nav.gov.hu/OSA/3.0/api";
            XElement op = XDocument.Parse(sor["SendXml"].ToString()).Descendants(api + "invoiceOperation")
                .First(x => x.Element(api + "index")?.Value == sor["SzlaIndex"].ToString());
            muvelet = op.Element(api + "invoiceOperation").Value;
            return XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(op.Element(api + "invoiceData").Value)));
        }

        /// <summary>
        /// Az elem (Data névtér) összes előfordulásának szövege
        /// </summary>
        public static string[] Ertekek(XElement xml, string elem)
        {
            return xml.Descendants(Data + elem).Select(x => x.Value).ToArray();
        }
    }

    /// <summary>
    /// 1-4. manageInvoice (-invoiceID, -invoiceBook), queryInvoiceStatus, queryInvoiceData -invoiceID,
    /// és hibaágaik: hibás adat, ismételt számlaszám, újrapróbálkozás
    /// </summary>
    public class ManageInvoiceTests
    {
        const string Db = "SzamlaKuldes";

        [Fact]
        public void SzamlaBekuldesMaganszemelynek()
        {
            SzamlaTeszt.Adatbazis(Db);
            SzamlaTeszt.Futtat(Db, "-operation:manageInvoice -invoiceID:7");
            Assert.Equal("O", SzamlaTeszt.Statusz(7));
            Assert.NotNull(MyData.LekerdezesErtek("SELECT OnSzlaTrID FROM ONLINEST WHERE SzamlaID = 7"));
            string muvelet;
            XElement xml = SzamlaTeszt.Kuldott(7, out muvelet);
            Assert.Equal("CREATE", muvelet);
            // Magánszemélynek név és cím nélkül; 0 %-os ÁTK tétel: áfa tárgyi hatályán kívül.
            Assert.Equal(new[] { "PRIVATE_PERSON" }, SzamlaTeszt.Ertekek(xml, "customerVatStatus"));
            Assert.Empty(SzamlaTeszt.Ertekek(xml, "customerName"));
            Assert.Equal(new[] { "ATK", "ATK" }, xml.Descendants(SzamlaTeszt.Data + "vatOutOfScope").Select(x => x.Element(SzamlaTeszt.Data + "case").Value));
        }

        [Fact]
        public void SzamlatombBekuldesStatuszFolyamattal()
        {
            SzamlaTeszt.Adatbazis(Db);
            SzamlaTeszt.Futtat(Db, "-operation:manageInvoice -invoiceBook:2");
            // Egy csomag, egy tranzakció; az OK státuszt a tranzakcióra indított státusz folyamat írja.
            Assert.Equal(3, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM ONLINESS"));
            Assert.Equal(1, MyData.LekerdezesErtekInt("SELECT COUNT(DISTINCT OnSzlaTrID) FROM ONLINEST WHERE SzamlaID IN (11,12,13)"));
            SzamlaTeszt.VarOK(11, 12, 13);
        }

        /// <summary>
        /// Az eredeti befogadása után a program a módosítót és a stornót egyszerre, külön
        /// folyamatokban küldi; kapcsolódáskor egyik sem ír user.config-ot (a többi olvasását rontaná).
        /// </summary>
        [Fact]
        public void ModositoEsStornoKulonFolyamatokban()
        {
            DateTime kezdet = DateTime.UtcNow.AddSeconds(-1);
            SzamlaTeszt.Adatbazis(Db);
            SzamlaTeszt.Futtat(Db, "-operation:manageInvoice -invoiceID:1");
            SzamlaTeszt.VarOK(1, 4, 5);
            string mappa = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OnlineSzamla");
            Assert.Empty(Directory.Exists(mappa) ? Directory.GetFiles(mappa, "user.config", SearchOption.AllDirectories).Where(f => File.GetLastWriteTimeUtc(f) > kezdet) : new string[0]);
        }

        [Fact]
        public void StatuszLekerdezesSzamlaraEsTranzakciora()
        {
            SzamlaTeszt.Adatbazis(Db);
            SzamlaTeszt.Futtat(Db, "-operation:manageInvoice -invoiceBook:2");
            SzamlaTeszt.VarOK(11, 12, 13);
            string tranzakcio = MyData.LekerdezesErtek("SELECT OnSzlaTrID FROM ONLINEST WHERE SzamlaID = 11");

            MyData.Karbantartas("UPDATE ONLINEST SET OnSzlaStat = 'B'");
            SzamlaTeszt.Futtat(Db, "-operation:queryInvoiceStatus -invoiceBook:2 -transactionID:" + tranzakcio);
            Assert.Equal(new[] { "O", "O", "O" }, new[] { 11, 12, 13 }.Select(SzamlaTeszt.Statusz));

            MyData.Karbantartas("UPDATE ONLINEST SET OnSzlaStat = 'B' WHERE SzamlaID = 12");
            SzamlaTeszt.Futtat(Db, "-operation:queryInvoiceStatus -invoiceID:12");
            Assert.Equal("O", SzamlaTeszt.Statusz(12));
        }

        [Fact]
        public void SzamlaAdatLekerdezesTranzakcioAzonositot()
        {
            SzamlaTeszt.Adatbazis(Db);
            SzamlaTeszt.Futtat(Db, "-operation:manageInvoice -invoiceBook:2");
            SzamlaTeszt.VarOK(11, 12, 13);
            string tranzakcio = MyData.LekerdezesErtek("SELECT OnSzlaTrID FROM ONLINEST WHERE SzamlaID = 13");

            MyData.Karbantartas("UPDATE ONLINEST SET OnSzlaStat = 'B', OnSzlaTrID = NULL WHERE SzamlaID = 13");
            SzamlaTeszt.Futtat(Db, "-operation:queryInvoiceData -invoiceID:13");
            Assert.Equal(tranzakcio, MyData.LekerdezesErtek("SELECT OnSzlaTrID FROM ONLINEST WHERE SzamlaID = 13"));
            Assert.Equal("O", SzamlaTeszt.Statusz(13));
        }

        [Fact]
        public void HibasAdatuSzamlaNemKerulBekuldesre()
        {
            SzamlaTeszt.Adatbazis(Db);
            Assert.Contains("Ismeretelen NAV fizetésmód", SzamlaTeszt.Futtat(Db, "-operation:manageInvoice -invoiceID:9"));
            // A hibás címvégű számla a tömb elején: a többi elmegy nélküle.
            MyData.Karbantartas("UPDATE SZAMLAK SET TombID = 2 WHERE SzamlaID = 8");
            Assert.Contains("Sikertelen cím kikódolás", SzamlaTeszt.Futtat(Db, "-operation:manageInvoice -invoiceBook:2"));
            Assert.Equal("11,12,13", string.Join(",", MyData.Lekerdezes("SELECT SzamlaID FROM ONLINESS ORDER BY SzlaIndex").Rows.Cast<DataRow>().Select(x => x[0])));
            SzamlaTeszt.VarOK(11, 12, 13);
            MyData.Karbantartas("UPDATE CEG SET Adoszam = '1234567-2-41'");
            Assert.Contains("Az adószámnak 11 karakternek kell lennie", SzamlaTeszt.Futtat(Db, "-operation:manageInvoice -invoiceID:7"));
            Assert.Equal(new[] { "X", "X", "X" }, new[] { 9, 8, 7 }.Select(SzamlaTeszt.Statusz));
            Assert.Equal(1, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM ONLINESZ WHERE SendType = 'M'"));
        }

        [Fact]
        public void IsmeteltSzamlaszamATarolt()
        {
            SzamlaTeszt.Adatbazis(Db);
            SzamlaTeszt.TombbenKuld(Db, 6);
            SzamlaTeszt.VarOK(6);
            // A 10. számla száma a 6.-é: a NAV elutasítja (INVOICE_NUMBER_NOT_UNIQUE), a program
            // lekéri a tárolt számlát, és annak tranzakcióját veszi át.
            SzamlaTeszt.Futtat(Db, "-operation:manageInvoice -invoiceID:10");
            Assert.Contains("INVOICE_NUMBER_NOT_UNIQUE", MyData.LekerdezesErtek("SELECT ReceiveXML FROM ONLINESZ WHERE SzamlaID = 10 AND SendType = 'S' ORDER BY OnLineSzID"));
            Assert.Equal("O", SzamlaTeszt.Statusz(10));
            Assert.Equal(MyData.LekerdezesErtek("SELECT OnSzlaTrID FROM ONLINEST WHERE SzamlaID = 6"), MyData.LekerdezesErtek("SELECT OnSzlaTrID FROM ONLINEST WHERE SzamlaID = 10"));
        }

        [Fact]
        public void StatuszUjraprobaKetszeresIdokozzel()
        {
            SzamlaTeszt.Adatbazis(Db);
            MyData.Karbantartas("UPDATE ONLINEST SET OnSzlaStat = 'B', OnSzlaTrID = 'ISMERETLEN' WHERE SzamlaID = 11");
            // A NAV hibát ad (ismeretlen tranzakció): újra 15, majd 30 másodperc múlva.
            Assert.Throws<TimeoutException>(() => SzamlaTeszt.Futtat(Db, "-operation:queryInvoiceStatus -invoiceID:11", 56));
            DateTime[] idok = MyData.Lekerdezes("SELECT CreTime FROM ONLINESZ WHERE SendType = 'S' ORDER BY OnLineSzID").Rows
                .Cast<DataRow>().Select(x => (DateTime)x["CreTime"]).ToArray();
            Assert.Equal(3, idok.Length);
            Assert.InRange((idok[1] - idok[0]).TotalSeconds, 15, 20);
            Assert.InRange((idok[2] - idok[1]).TotalSeconds, 30, 35);
            Assert.Equal("B", SzamlaTeszt.Statusz(11));
        }
    }
}
