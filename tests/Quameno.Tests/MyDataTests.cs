/*
 * These tests exercise the static MyData data-access layer against a SQL Server database built
 * from workflow.sql. MyData keeps shared state across calls: the connection, the current database,
 * a transaction and LastException. The constructor therefore reconnects before every test.
 * Statements take ? placeholders that are filled in order from the extra arguments. Failures
 * return -1, false or null, set LastException, and are retried once after a second unless a
 * transaction is open.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Quameno.Tesztek
{
    /// <summary>
    /// 12. MyData (001): kapcsolódás, lekérdezés, karbantartás, tranzakció, temp tábla, lezárás
    /// </summary>
    public class MyDataTests
    {
        const string Db = "MyDataTeszt";

        /// <summary>
        /// xUnit creates a new instance for every test, so this database creation and connection
        /// run before each test.
        /// </summary>
        public MyDataTests()
        {
            Teszt.AdatbazisLetrehoz(Db, "workflow.sql");
            string hiba = null;
            Assert.True(MyData.Kapcsolodas("localhost", Db, ref hiba), hiba);
        }

        [Fact]
        public void KapcsolodasSqlLoginnalEsAdatbazisValtas()
        {
            Teszt.AdatbazisLetrehoz("MyDataMasik");
            string hiba = null;
            // This overload logs in with an SQL user, so trustedConnection must be false
            // afterwards.
            Assert.True(MyData.Kapcsolodas("localhost", Db, "sa", "jelszo", ref hiba), hiba);
            Assert.False(MyData.trustedConnection);
            // workflow.sql creates two USERS rows.
            Assert.Equal(2, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM USERS"));
            // Assigning AdatbazisValtas moves the open connection to another database. The 0 count
            // below shows that queries now run there.
            MyData.AdatbazisValtas = "MyDataMasik";
            Assert.Equal(0, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM USERS"));
            // Megszakadt (itt: lezárt) kapcsolat után az újracsatlakozás a váltott adatbázisban folytatja.
            MyData.Lezaras();
            // The query after Lezaras succeeds without an explicit connect, and it still sees
            // MyDataMasik.
            Assert.Equal(0, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM USERS"));
            // A jelszó nem kerül a felhasználói beállítások fájljába.
            string mappa = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // All user.config files under LocalApplicationData are searched. A missing folder
            // counts as an empty list.
            Assert.DoesNotContain(Directory.Exists(mappa) ? Directory.GetFiles(mappa, "user.config", SearchOption.AllDirectories) : new string[0],
                f => File.ReadAllText(f).Contains("Password=jelszo"));
        }

        /// <summary>
        /// Két szál egyszerre: a közös parancsot egymás után használják.
        /// </summary>
        [Fact]
        public void KetSzalEgyszerre()
        {
            Teszt.KetSzalEgyszerre();
        }

        [Fact]
        public void HibasSqlJelszo()
        {
            // Rossz jelszó: a szerver 18456-os hibával elutasítja a bejelentkezést.
            string hiba = null;
            Assert.False(MyData.Kapcsolodas("localhost", Db, "sa", "rossz", ref hiba));
            // hiba receives the server's login error text.
            Assert.Contains("Login failed for user 'sa'", hiba);
        }

        [Theory]
        [InlineData("127.0.0.1,1", Db)]
        [InlineData("localhost", "NincsIlyenAdatbazis")]
        public void HibasSzerverVagyAdatbazis(string server, string adatbazis)
        {
            string hiba = null;
            Assert.False(MyData.Kapcsolodas(server, adatbazis, ref hiba));
            Assert.StartsWith("Nem sikerült kapcsolódni az adatbázishoz! Hibás adatbázis vagy szerver név!", hiba);
        }

        [Fact]
        public void LekerdezesekParameterekkel()
        {
            // A ?-ek sorban kapják a paramétereket, a null SQL NULL lesz.
            DataTable dt = MyData.Lekerdezes("SELECT UserID, UserNev FROM USERS WHERE UserID >= ? AND UserNev <> ? ORDER BY UserID", 1, "Teszt Elek");
            Assert.Equal(new object[] { 2, "Kovács Anna" }, dt.Rows[0].ItemArray);
            Assert.Equal(1, dt.Rows.Count);
            // A null argument makes "? IS NULL" true, so only the SZEMELYID condition filters the
            // rows.
            Assert.Equal(1, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM USERS WHERE SZEMELYID IS NULL AND ? IS NULL", (object)null));
            // LekerdezesDR gives null when no row matches, otherwise a row that can be indexed by
            // column name.
            Assert.Null(MyData.LekerdezesDR("SELECT * FROM USERS WHERE UserID = ?", 99));
            Assert.Equal("Kovács Anna", MyData.LekerdezesDR("SELECT UserNev FROM USERS WHERE UserID = ?", 2)["UserNev"]);
            // Two SELECTs in one batch produce two tables in the DataSet.
            DataSet ds = MyData.LekerdezesDS("SELECT 1 AS a SELECT 2 AS b");
            Assert.Equal(2, ds.Tables.Count);
            Assert.Equal(2, ds.Tables[1].Rows[0]["b"]);

            Assert.Equal("Beszerzés", MyData.LekerdezesErtek("SELECT Nev FROM WFSEMAS WHERE WFsemasID = ?", 2));
            // The argument is above the int range, so it must travel as a long.
            Assert.Equal(5000000000L, MyData.LekerdezesErtekLong("SELECT ? * 2", 2500000000L));
            Assert.Equal(12.5m, MyData.LekerdezesErtekDecimal("SELECT CAST(? AS decimal(10,2))", 12.5m));
            Assert.Equal(true, MyData.LekerdezesErtekBool("SELECT CAST(1 AS bit)"));
            Assert.Equal(new DateTime(2024, 2, 29, 13, 5, 0), MyData.LekerdezesErtekDateTime("SELECT ?", new DateTime(2024, 2, 29, 13, 5, 0)));
            // SQL NULL: a típusos változatok null-t adnak, az Object DBNull-t.
            Assert.Null(MyData.LekerdezesErtekInt("SELECT SZEMELYID FROM USERS WHERE UserID = 1"));
            Assert.Null(MyData.LekerdezesErtekDateTime("SELECT TimeLimit FROM WFSOR"));
            Assert.Equal(DBNull.Value, MyData.LekerdezesErtekObject("SELECT SendTime FROM WFSOR"));
            // Successful calls leave LastException null.
            Assert.Null(MyData.LastException);
        }

        [Fact]
        public void KarbantartasEsInsert()
        {
            // Insert returns the new row's key, 2 and then 3.
            Assert.Equal(2, MyData.Insert("INSERT INTO WFFEJ (WFsemasID, Nev) VALUES (?, ?)", 1, "Első"));
            Assert.Equal(3, MyData.Insert("INSERT INTO WFFEJ (WFsemasID, Nev) VALUES (?, ?)", 1, "Második"));
            // Karbantartas returns the number of affected rows: both rows just inserted.
            Assert.Equal(2, MyData.Karbantartas("UPDATE WFFEJ SET Nev = ? WHERE WFsemasID = ?", "Új", 1));
            // 0 érintett sor: a KarbantartasBool sikeres, az InsertBool nem.
            Assert.True(MyData.KarbantartasBool("UPDATE WFFEJ SET Nev = ? WHERE WFfejID = ?", "x", 99));
            // WFsemasID 99 selects no row, so nothing is inserted and InsertBool reports failure.
            Assert.False(MyData.InsertBool("INSERT INTO WFFEJ (WFsemasID, Nev) SELECT WFsemasID, Nev FROM WFSEMAS WHERE WFsemasID = ?", 99));
            Assert.True(MyData.InsertBool("INSERT INTO WFFEJ (WFsemasID, Nev) SELECT WFsemasID, Nev FROM WFSEMAS WHERE WFsemasID = ?", 1));
            Assert.Equal(3, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM WFFEJ WHERE WFsemasID = ?", 1));
        }

        /// <summary>
        /// Hibás utasítás: -1 / null és LastException; tranzakción kívül egy másodperc múlva még
        /// egyszer próbálja, tranzakcióban nem.
        /// </summary>
        [Fact]
        public void HibasUtasitasUjraprobalasTranzakcionKivul()
        {
            Stopwatch sw = Stopwatch.StartNew();
            // The elapsed time of at least 1000 ms shows the retry after one second outside a
            // transaction.
            Assert.Equal(-1, MyData.Karbantartas("UPDATE NINCS SET a = 1"));
            Assert.True(sw.ElapsedMilliseconds >= 1000);
            Assert.Contains("NINCS", MyData.LastException);
            Assert.False(MyData.KarbantartasBool("UPDATE NINCS SET a = 1"));
            Assert.Null(MyData.Lekerdezes("SELECT * FROM NINCS"));
            Assert.Null(MyData.LekerdezesErtek("SELECT a FROM NINCS"));
            // On failure Insert returns null, while Karbantartas returns -1.
            Assert.Null(MyData.Insert("INSERT INTO NINCS (a) VALUES (?)", 1));
            Assert.NotNull(MyData.LastException);

            MyData.TranzakcioStart();
            sw.Restart();
            Assert.Equal(-1, MyData.Karbantartas("UPDATE NINCS SET a = 1"));
            Assert.Null(MyData.LekerdezesErtekObject("SELECT a FROM NINCS"));
            Assert.Null(MyData.LekerdezesDS("SELECT a FROM NINCS"));
            // Inside the transaction there is no retry, so the failing calls finish within a
            // second.
            Assert.True(sw.ElapsedMilliseconds < 1000);
            MyData.TranzakcioRollBack();
        }

        [Fact]
        public void Tranzakcio()
        {
            MyData.TranzakcioStart();
            MyData.Insert("INSERT INTO WFSEMAS (WFsemasID, Nev) VALUES (?, ?)", 3, "Visszavont");
            Assert.Equal(3, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM WFSEMAS"));
            MyData.TranzakcioRollBack();
            // A second rollback with no transaction open does not throw and changes nothing.
            MyData.TranzakcioRollBack();
            Assert.Equal(2, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM WFSEMAS"));

            MyData.TranzakcioStart();
            Assert.True(MyData.InsertBool("INSERT INTO WFSEMAS (WFsemasID, Nev) VALUES (?, ?)", 3, "Megtartott"));
            MyData.TranzakcioCommit();
            // A rollback after the commit does not undo the committed row.
            MyData.TranzakcioRollBack();
            Assert.Equal("Megtartott", MyData.LekerdezesErtek("SELECT Nev FROM WFSEMAS WHERE WFsemasID = 3"));
        }

        [Fact]
        public void TablaEsTempTabla()
        {
            Assert.True(MyData.TablaLetezik("WFSOR"));
            Assert.False(MyData.TablaLetezik("NINCS"));

            // A table name without the # prefix is refused.
            Assert.False(MyData.TempTablaLetrehoz("CREATE TABLE proba (id int)"));
            Assert.True(MyData.TempTablaLetrehoz("CREATE TABLE #proba (id int)"));
            MyData.Karbantartas("INSERT INTO #proba (id) VALUES (?)", 1);
            // Újra létrehozva a régi eldobódik.
            Assert.True(MyData.TempTablaLetrehoz("CREATE TABLE #proba (id int, nev nvarchar(10))"));
            MyData.Karbantartas("INSERT INTO #proba (id, nev) VALUES (?, ?)", 2, "b");
            // Only the row inserted after re-creation remains, so the first #proba was dropped.
            Assert.Equal(1, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM #proba"));
            // TempTablaUrit takes the name without #, and returns false for a temp table that does
            // not exist.
            Assert.True(MyData.TempTablaUrit("proba"));
            Assert.Equal(0, MyData.LekerdezesErtekInt("SELECT COUNT(*) FROM #proba"));
            Assert.False(MyData.TempTablaUrit("nincs"));
        }

        [Fact]
        public void ValtozasFigyelesEsLezaras()
        {
            string hiba = null;
            Assert.True(MyData.SqlDependencyStart(ref hiba), hiba);
            Assert.Null(hiba);
            MyData.Lezaras();
            Assert.Equal(ConnectionState.Closed, MyData.conn.State);
            // Calling Lezaras again on a closed connection must not throw.
            MyData.Lezaras();
        }
    }
}
