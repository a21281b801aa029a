/*
 * These tests run the invoice-sending program against the SzamlaXml test database and check the
 * XML it recorded as sent for each invoice. Each test calls SzamlaTeszt.Adatbazis first. It then
 * sends invoices by ID, either with a single manageInvoice run through Futtat or through
 * TombbenKuld. Kuldott reads back the sent XML together with the operation name. The assertions
 * compare the ordered value lists that Ertekek returns for an element name. The first test depends
 * on call order: invoice 4 modifies invoice 1, and invoice 5 is a later storno in the same chain.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Quameno.Tesztek
{
    /// <summary>
    /// A számla XML összeállításának szabályai, a beküldött (és a NAV által befogadott) számlán
    /// </summary>
    public class SzamlaXmlTests
    {
        /// <summary>
        /// Every test here calls SzamlaTeszt.Adatbazis with this name before sending, so each one
        /// starts from that setup and not from another test's sends.
        /// </summary>
        const string Db = "SzamlaXml";

        [Fact]
        public void AfaCsoportokKedvezmenyEsModositoSzamlak()
        {
            SzamlaTeszt.Adatbazis(Db);
            // Invoice 5, the storno at the end of the chain, is kept in status 'E' during the
            // early steps and set to 'K' only just before its own send.
            MyData.Karbantartas("UPDATE ONLINEST SET OnSzlaStat = 'E' WHERE SzamlaID = 5");
            // A módosító számla vár, amíg az eredetije nincs befogadva.
            SzamlaTeszt.Futtat(Db, "-operation:manageInvoice -invoiceID:4");
            // Status 'K' and no ONLINESZ row with SendType 'M' show that invoice 4 was left
            // waiting rather than sent.
            Assert.Equal("K", SzamlaTeszt.Statusz(4));
            Assert.Equal(0, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM ONLINESZ WHERE SendType = 'M'"));

            SzamlaTeszt.Futtat(Db, "-operation:manageInvoice -invoiceID:1");
            Assert.Equal("O", SzamlaTeszt.Statusz(1));
            string muvelet;
            XElement xml = SzamlaTeszt.Kuldott(1, out muvelet);
            // Négy tétel, utánuk áfa csoportonként egy 10 %-os kedvezmény sor.
            Assert.Equal(new[] { "1", "2", "3", "4", "5", "6", "7" }, SzamlaTeszt.Ertekek(xml, "lineNumber"));
            Assert.Equal(new[] { "Csavar", "Tanácsadás", "Cement", "Könyv" }, SzamlaTeszt.Ertekek(xml, "lineDescription").Take(4));
            Assert.Equal(new[] { "PIECE", "HOUR", "OWN", "OWN", "PIECE", "PIECE", "PIECE" }, SzamlaTeszt.Ertekek(xml, "unitOfMeasure"));
            // Only three product codes appear for four items, so one item carries none and these
            // lists are shorter than the line list.
            Assert.Equal(new[] { "VTSZ", "SZJ", "VTSZ" }, SzamlaTeszt.Ertekek(xml, "productCodeCategory"));
            Assert.Equal(new[] { "731815", "7414", "490199" }, SzamlaTeszt.Ertekek(xml, "productCodeValue"));
            // Each discount is 10 % of its group's net amount. For example, 17000 gives -1700,
            // 2000 gives -200 and 3000 gives -300.
            Assert.Equal(new[] { "-1700.00", "-200.00", "-300.00" }, SzamlaTeszt.Ertekek(xml, "lineNetAmount").Skip(4));
            XElement[] csoportok = xml.Descendants(SzamlaTeszt.Data + "summaryByVatRate").ToArray();
            // vatRate wraps one child element, and its first leaf is either a percentage or an
            // exemption code such as TAM. The groups are checked in this order.
            Assert.Equal(new[] { "0.27", "0.05", "TAM" }, csoportok.Select(x => x.Element(SzamlaTeszt.Data + "vatRate").Descendants().First(e => !e.HasElements).Value));
            // Group net amounts are after the discount, for example 17000 - 1700 = 15300.
            Assert.Equal(new[] { "15300.00", "1800.00", "2700.00" }, csoportok.Select(x => x.Descendants(SzamlaTeszt.Data + "vatRateNetAmount").First().Value));

            // Az eredeti befogadása után a program maga küldi a módosítót; tételei az eredeti 7
            // sora után következnek.
            SzamlaTeszt.VarOK(4);
            xml = SzamlaTeszt.Kuldott(4, out muvelet);
            Assert.Equal("MODIFY", muvelet);
            Assert.Equal(new[] { "1", "8", "false" }, new[] { "modificationIndex", "lineNumberReference", "modifyWithoutMaster" }.Select(x => SzamlaTeszt.Ertekek(xml, x).Single()));

            // A stornó a lánc második módosítása, tételei a módosító sora után.
            MyData.Karbantartas("UPDATE ONLINEST SET OnSzlaStat = 'K' WHERE SzamlaID = 5");
            SzamlaTeszt.TombbenKuld(Db, 5);
            xml = SzamlaTeszt.Kuldott(5, out muvelet);
            Assert.Equal("STORNO", muvelet);
            // Index 2 and reference 9 follow from the modifier's single line at 8: 7 original
            // lines + 1 modifier line + 1.
            Assert.Equal(new[] { "2", "9" }, new[] { "modificationIndex", "lineNumberReference" }.Select(x => SzamlaTeszt.Ertekek(xml, x).Single()));
            // Waiting for acceptance happens after the sent XML has been checked.
            SzamlaTeszt.VarOK(5);
        }

        [Fact]
        public void EgyszerusitettSzamlaAfaTartalommal()
        {
            SzamlaTeszt.Adatbazis(Db);
            SzamlaTeszt.TombbenKuld(Db, 2);
            SzamlaTeszt.VarOK(2);
            string muvelet;
            XElement xml = SzamlaTeszt.Kuldott(2, out muvelet);
            Assert.Equal(new[] { "SIMPLIFIED" }, SzamlaTeszt.Ertekek(xml, "invoiceCategory"));
            // Tételenként és áfa csoportonként (summarySimplified) az áfa tartalom.
            Assert.Equal(new[] { "0.2126", "0.0476", "0.2126", "0.0476" }, SzamlaTeszt.Ertekek(xml, "vatContent"));
            // 1270 gross at 27 % is 1000 net + 270 VAT, and 1050 at 5 % is 1000 net + 50 VAT.
            Assert.Equal(new[] { "1270.00", "1050.00" }, SzamlaTeszt.Ertekek(xml, "lineGrossAmountSimplified"));
            Assert.Equal(2, xml.Descendants(SzamlaTeszt.Data + "summarySimplified").Count());
            Assert.Equal(new[] { "1270.00", "1050.00" }, SzamlaTeszt.Ertekek(xml, "vatContentGrossAmount"));
        }

        [Fact]
        public void DevizasSzamlaTaroltArfolyamNelkul()
        {
            SzamlaTeszt.Adatbazis(Db);
            SzamlaTeszt.TombbenKuld(Db, 3);
            SzamlaTeszt.VarOK(3);
            string muvelet;
            XElement xml = SzamlaTeszt.Kuldott(3, out muvelet);
            // Árfolyam a forint és a deviza bruttó értékéből (39000 / 127), hat tizedesre.
            Assert.Equal(new[] { "EUR", "307.086614" }, new[] { "currencyCode", "exchangeRate" }.Select(x => SzamlaTeszt.Ertekek(xml, x).Single()));
            // The HUF amounts use the derived rate. 100 × 307.086614 = 30708.6614 rounds to
            // 30708.66, and 127 × 307.086614 rounds to 39000.00.
            Assert.Equal(new[] { "100.00", "30708.66", "127.00", "39000.00" },
                new[] { "invoiceNetAmount", "invoiceNetAmountHUF", "invoiceGrossAmount", "invoiceGrossAmountHUF" }.Select(x => SzamlaTeszt.Ertekek(xml, x).Single()));
            Assert.Equal(new[] { "DE123456789" }, SzamlaTeszt.Ertekek(xml, "communityVatNumber"));
        }

        [Fact]
        public void ElozmenyErtekekASzamlaKeszitesekor()
        {
            SzamlaTeszt.Adatbazis(Db);
            // No VarOK call here, because only the content of the built XML matters in this test.
            SzamlaTeszt.TombbenKuld(Db, 6);
            string muvelet;
            XElement xml = SzamlaTeszt.Kuldott(6, out muvelet);
            // A számla 2024.02.01-jén készült: a vevő később (02.15) váltott nevet, a mértékegység
            // neve korábban (01.10) változott.
            Assert.Equal(new[] { "Régi Név Kft." }, SzamlaTeszt.Ertekek(xml, "customerName"));
            Assert.Equal(new[] { "db" }, SzamlaTeszt.Ertekek(xml, "unitOfMeasureOwn"));
        }
    }
}
