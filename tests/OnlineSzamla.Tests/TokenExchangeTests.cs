using Xunit;

namespace Quameno.Tesztek
{
    /// <summary>
    /// 5. tokenExchangeTest: a CEG.TokenOk a NAV válasza szerint
    /// </summary>
    public class TokenExchangeTests
    {
        const string Db = "TokenTeszt";

        static void CegAzonosito(string login, string jelszo)
        {
            string hiba = null;
            Assert.True(MyData.Kapcsolodas("localhost", Db, null, ref hiba), hiba);
            Assert.True(MyData.KarbantartasBool("UPDATE CEG SET OtSzlaTnev = ?, OtSzlaPass = ?, OtSzlaKey = ?, OtSzlaCky = ?, TokenOk = ?",
                Teszt.NavAzonositoKodol(login), Teszt.NavAzonositoKodol(jelszo), Teszt.NavAzonositoKodol("5a-1f3c-9e27b4d8c6a0f1e3Q7KX2M9P4R"),
                Teszt.NavAzonositoKodol("4f8a2c6e1b9d3f7a"), false), MyData.LastException);
        }

        [Fact]
        public void TokenOkBeallitva()
        {
            Teszt.AdatbazisLetrehoz(Db, "alapadatok.sql");
            CegAzonosito("quamenotech0001", "Teszt.Jelszo.01");
            Teszt.OnlineSzamla("-operation:tokenExchangeTest -test:1 -server:localhost -database:" + Db);
            Assert.Equal(true, MyData.LekerdezesErtekBool("SELECT TokenOk FROM CEG"));
        }

        [Fact]
        public void HibasJelszoTokenOkHamis()
        {
            Teszt.AdatbazisLetrehoz(Db, "alapadatok.sql");
            CegAzonosito("quamenotech0001", "Rossz.Jelszo");
            MyData.Karbantartas("UPDATE CEG SET TokenOk = ?", true);
            string log = Teszt.OnlineSzamla("-operation:tokenExchangeTest -test:1 -server:localhost -database:" + Db);
            Assert.Equal(false, MyData.LekerdezesErtekBool("SELECT TokenOk FROM CEG"));
            Assert.Contains("Helytelen authentikációs adatok", log);
        }
    }
}
