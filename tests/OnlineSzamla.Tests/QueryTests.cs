/*
 * Builds one shared query environment per test class and runs NAV query operations against it.
 * LekerdezesKornyezet starts a private NAV stub on port 8082, copies OnlineSzamla.exe with
 * NavTesztCim pointed at that stub, builds the LekerTeszt database and sends invoice book 2
 * through the program's own manageInvoice. QueryTests receives that fixture through IClassFixture
 * and reconnects MyData in each test instance. Each test uses its own station/user number, so its
 * TMPONLSZ rows stay apart from the other tests' rows.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Quameno.Tesztek
{
    /// <summary>
    /// A lekérdezések adatbázisa és NAV példánya: a 2. számlatömb (három számla) a program saját
    /// manageInvoice műveletével beküldve a saját NAV példányba (oldalanként egy kivonat).
    /// </summary>
    public sealed class LekerdezesKornyezet : IDisposable
    {
        public const string Db = "LekerTeszt";
        /// <summary>
        /// Field initializers run in textual order before the constructor body, so the stub is
        /// listening and the exe copy exists before the manageInvoice run below.
        /// </summary>
        public readonly NavPeldany Nav = new NavPeldany();
        public readonly string Exe = NavTeszt.ExeMasolat("Lekerdezes", "NavTesztCim", NavPeldany.Cim);
        public readonly string[] Szamlaszamok;

        public LekerdezesKornyezet()
        {
            Teszt.AdatbazisLetrehoz(Db, "alapadatok.sql", "szamlak.sql");
            NavTeszt.CegAzonosito(Db, "quamenotech0001", "Teszt.Jelszo.01");
            // The send uses station/user 1; the tests use 4 and 7, so their TMPONLSZ reads never
            // see rows from this run.
            NavTeszt.Futtat(Exe, "-operation:manageInvoice -test:1 -server:localhost -database:" + Db + " -invoiceBook:2 -station:1 -user:1");
            // Ordered by SzamlaID and trimmed, so the numbers compare equal to NAV response values
            // and index 0..2 match the digest pages in send order.
            Szamlaszamok = MyData.Lekerdezes("SELECT Szszam FROM SZAMLAK WHERE TombID = 2 ORDER BY SzamlaID").Rows.Cast<DataRow>()
                .Select(x => x["Szszam"].ToString().Trim()).ToArray();
            // Each of the three invoices must have a transaction ID, proving the send finished
            // before any test queries NAV.
            Assert.Equal(3, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM ONLINEST INNER JOIN SZAMLAK ON SZAMLAK.SzamlaID = ONLINEST.SzamlaID WHERE TombID = 2 AND OnSzlaTrID IS NOT NULL"));
        }

        public void Dispose()
        {
            // Only the stub process is stopped; the database is kept.
            Nav.Dispose();
        }
    }

    /// <summary>
    /// 4. queryInvoiceData számlaszám szerint, 6. queryTaxpayer, 7. queryInvoiceDigest
    /// </summary>
    public class QueryTests : IClassFixture<LekerdezesKornyezet>
    {
        static readonly XNamespace Api = "http://schemas.nav.gov.hu/OSA/3.0/api";
        readonly LekerdezesKornyezet k;

        public QueryTests(LekerdezesKornyezet k)
        {
            this.k = k;
            string hiba = null;
            // xUnit makes a new instance per test, and MyData is used as one static connection, so
            // reconnecting here pins it to LekerTeszt whatever ran before.
            Assert.True(MyData.Kapcsolodas("localhost", LekerdezesKornyezet.Db, null, ref hiba), hiba);
        }

        /// <summary>
        /// A StationID/CreUser TMPONLSZ sorainak válaszai, sorrendben
        /// </summary>
        static XDocument[] TmpValaszok(int station)
        {
            // The tests pass the same number as -station and -user, so one argument filters on
            // both columns.
            return MyData.Lekerdezes("SELECT ReceiveXML FROM TMPONLSZ WHERE StationID = ? AND CreUser = ? ORDER BY TmpOnlSzID", station, station)
                .Rows.Cast<DataRow>().Select(x => XDocument.Parse(x["ReceiveXML"].ToString())).ToArray();
        }

        /// <summary>
        /// Kimenő számla szám szerint: a válasz a számla adataival a TMPONLSZ-be; ugyanaz bejövőként
        /// nincs (a vevő nem a cég): a válasz számla nélkül, és a régi sor törölve.
        /// </summary>
        [Fact]
        public void SzamlaLekeresSzamlaszamSzerint()
        {
            string args = "-operation:queryInvoiceData -test:1 -server:localhost -database:" + LekerdezesKornyezet.Db + " -station:4 -user:4 -invoiceNumber:" + k.Szamlaszamok[1];
            NavTeszt.Futtat(k.Exe, args + " -invoiceDirection:1");
            XDocument[] valaszok = TmpValaszok(4);
            Assert.Single(valaszok);
            string adat = Encoding.UTF8.GetString(Convert.FromBase64String(valaszok[0].Descendants(Api + "invoiceData").Single().Value));
            Assert.Equal(k.Szamlaszamok[1], XDocument.Parse(adat).Root.Elements().Single(x => x.Name.LocalName == "invoiceNumber").Value);

            // Same invoice again, same station: the single row left proves the earlier row was
            // removed. The empty log shows that no error was logged.
            string log = NavTeszt.Futtat(k.Exe, args + " -invoiceDirection:0");
            valaszok = TmpValaszok(4);
            Assert.Single(valaszok);
            Assert.Equal("QueryInvoiceDataResponse", valaszok[0].Root.Name.LocalName);
            Assert.Empty(valaszok[0].Descendants(Api + "invoiceDataResult"));
            Assert.Equal("", log);
        }

        /// <summary>
        /// Számlakivonat: minden oldal (egy-egy számla) külön TMPONLSZ sorba
        /// </summary>
        [Fact]
        public void SzamlaListaMindenOldala()
        {
            // With the stub's page size of 1, three invoices in March give pages 1, 2 and 3.
            NavTeszt.Futtat(k.Exe, "-operation:queryInvoiceDigest -test:1 -server:localhost -database:" + LekerdezesKornyezet.Db +
                " -station:7 -user:7 -dateFrom:2024.03.01 -dateTo:2024.03.31 -invoiceDirection:1");
            XDocument[] oldalak = TmpValaszok(7);
            Assert.Equal(new[] { "1", "2", "3" }, oldalak.Select(x => x.Descendants(Api + "currentPage").Single().Value));
            Assert.Equal(k.Szamlaszamok, oldalak.Select(x => x.Descendants(Api + "invoiceDigest").Single().Element(Api + "invoiceNumber").Value));
        }

        /// <summary>
        /// Adózó lekérdezés: a kérés és a válasz az ONLINESZ-be ('P' sor, funcCode OK)
        /// </summary>
        [Fact]
        public void AdozoLekerdezes()
        {
            // This call runs the build-output exe, which talks to the shared stub rather than the
            // private 8082 instance.
            Teszt.OnlineSzamla("-operation:queryTaxpayer -test:1 -server:localhost -database:" + LekerdezesKornyezet.Db + " -taxNumber:11111111 -station:1 -user:1");
            DataRow sor = MyData.LekerdezesDR("SELECT FuncCode, SendXml, ReceiveXML FROM ONLINESZ WHERE SendType = 'P'");
            Assert.Equal("O", sor["FuncCode"]);
            Assert.Equal("11111111", XDocument.Parse(sor["SendXml"].ToString()).Root.Element(Api + "taxNumber").Value);
            Assert.Equal("Példa Péter egyéni vállalkozó", XDocument.Parse(sor["ReceiveXML"].ToString()).Descendants(Api + "taxpayerName").Single().Value);
        }
    }
}
