/*
 * These tests check that the tokenExchangeTest operation sets CEG.TokenOk from the server's reply.
 * Each test creates the TokenTeszt database from alapadatok.sql and runs the program with -test:1
 * against localhost, then reads TokenOk through MyData. Both failure cases first force TokenOk to
 * true, so a false result can only come from that run. They also check the logged message, and for
 * the signature case the ONLINESZ row holding the error response.
 */
using Xunit;

namespace Quameno.Tesztek
{
    /// <summary>
    /// 5. tokenExchangeTest: a CEG.TokenOk a NAV válasza szerint
    /// </summary>
    public class TokenExchangeTests
    {
        const string Db = "TokenTeszt";

        [Fact]
        public void TokenOkBeallitva()
        {
            // a minta adatbázis saját, titkosítva tárolt teszt azonosítóival (alapadatok.sql)
            Teszt.AdatbazisLetrehoz(Db, "alapadatok.sql");
            // The program's log output is not needed here, because success is judged only from the
            // database flag.
            Teszt.OnlineSzamla("-operation:tokenExchangeTest -test:1 -server:localhost -database:" + Db);
            string hiba = null;
            // MyData must be connected to the new database before it can read CEG. hiba becomes
            // the assertion message if the connection fails.
            Assert.True(MyData.Kapcsolodas("localhost", Db, null, ref hiba), hiba);
            Assert.Equal(true, MyData.LekerdezesErtekBool("SELECT TokenOk FROM CEG"));
        }

        [Fact]
        public void HibasJelszoTokenOkHamis()
        {
            Teszt.AdatbazisLetrehoz(Db, "alapadatok.sql");
            // The stored credentials are overwritten with a wrong password for the same login.
            NavTeszt.CegAzonosito(Db, "quamenotech0001", "Rossz.Jelszo");
            // TokenOk is preset to true so that the false read afterwards proves this run cleared
            // it.
            MyData.Karbantartas("UPDATE CEG SET TokenOk = ?", true);
            string log = Teszt.OnlineSzamla("-operation:tokenExchangeTest -test:1 -server:localhost -database:" + Db);
            Assert.Equal(false, MyData.LekerdezesErtekBool("SELECT TokenOk FROM CEG"));
            Assert.Contains("Helytelen authentikációs adatok", log);
        }

        /// <summary>
        /// Rossz aláíró kulcs: a NAV INVALID_REQUEST_SIGNATURE hibát ad; a program naplózza, a TokenOk
        /// hamis, a hibaválasz az ONLINESZ-ben.
        /// </summary>
        [Fact]
        public void HibasAlairoKulcsTokenOkHamis()
        {
            Teszt.AdatbazisLetrehoz(Db, "alapadatok.sql");
            // The password is correct here and only the signing key is wrong, so the request fails
            // on its signature rather than on login.
            NavTeszt.CegAzonosito(Db, "quamenotech0001", "Teszt.Jelszo.01", "rossz-alairo-kulcs");
            MyData.Karbantartas("UPDATE CEG SET TokenOk = ?", true);
            string log = Teszt.OnlineSzamla("-operation:tokenExchangeTest -test:1 -server:localhost -database:" + Db);
            Assert.Equal(false, MyData.LekerdezesErtekBool("SELECT TokenOk FROM CEG"));
            Assert.Contains("Helytelen kérés aláírás", log);
            // The SendType 'T' row records the exchange with FuncCode 'E', and its ReceiveXML
            // keeps the server's error code.
            Assert.Equal("E", MyData.LekerdezesErtek("SELECT FuncCode FROM ONLINESZ WHERE SendType = 'T'"));
            Assert.Contains("INVALID_REQUEST_SIGNATURE", MyData.LekerdezesErtek("SELECT ReceiveXML FROM ONLINESZ"));
        }
    }
}
