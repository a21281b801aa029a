using Xunit;

namespace Quameno.Tesztek
{
    /// <summary>
    /// Az OnlineSzamla adatrétege (MyData): egy kapcsolat és egy parancs minden hívónak
    /// </summary>
    public class MyDataTests
    {
        const string Db = "OnlineSzamlaAdat";

        public MyDataTests()
        {
            Teszt.AdatbazisLetrehoz(Db, "alapadatok.sql");
            string hiba = null;
            Assert.True(MyData.Kapcsolodas("localhost", Db, null, ref hiba), hiba);
        }

        /// <summary>
        /// Két szál egyszerre: a közös parancsot egymás után használják.
        /// </summary>
        [Fact]
        public void KetSzalEgyszerre()
        {
            Teszt.KetSzalEgyszerre();
        }

        /// <summary>
        /// Adatbázis váltás után a megszakadt (itt: lezárt) kapcsolat a váltott adatbázisba csatlakozik újra.
        /// </summary>
        [Fact]
        public void AdatbazisValtasUjracsatlakozasUtan()
        {
            Teszt.AdatbazisLetrehoz("OnlineSzamlaMasik");
            Assert.Equal(1, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM CEG"));
            MyData.AdatbazisValtas = "OnlineSzamlaMasik";
            MyData.Lezaras();
            Assert.Equal(0, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM CEG"));
        }
    }
}
