/*
 * Wraps one shared SQL Server connection and one shared SqlDataAdapter, whose SelectCommand
 * carries every statement that runs on that connection. A Kapcsolodas overload must succeed first:
 * it builds the connection string, opens the connection, saves the string to the application
 * settings and creates the adapter. The query methods then call Muvelet, which makes sure the
 * connection is open and rewrites each ? placeholder to a numbered @par parameter. They run the
 * command, and when no transaction is attached they retry once after a second; LekerdezesDS
 * retries only on the thread that first used the class. Failures come back as -1 or null, with the
 * message in LastException. The typed helpers convert these results, TranzakcioStart attaches a
 * transaction to the shared command, and the MasikSzerver methods use their own short-lived
 * connections instead.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Diagnostics;
using Quameno.Properties;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.CompilerServices;

namespace Quameno
{
    public static class MyData
    {
        /// <summary>
        /// The one connection behind every method except the MasikSzerver ones; it is never
        /// replaced, only closed, given a new connection string and reopened.
        /// </summary>
        private static SqlConnection conn = new SqlConnection();
        /// <summary>
        /// Null until a Kapcsolodas call succeeds; the execute methods read adapter.SelectCommand
        /// before their try blocks, so calling them earlier throws.
        /// </summary>
        private static SqlDataAdapter adapter;
        /// <summary>
        /// Set by TranzakcioStart and used by the commit and rollback methods.
        /// </summary>
        private static SqlTransaction tranzakcio;
        public static string server;
        public static string adatbazis;
        public static string felhasznalo;
        public static string jelszo;
        /// <summary>
        /// The last string built by a Kapcsolodas call; it stays empty until one runs.
        /// </summary>
        public static string connectionString = "";
        public static bool trustedConnection;
        public static string dsnNev;
        /// <summary>
        /// Message of the most recent failed statement; Muvelet clears it at the start of every
        /// call, so it only describes the latest statement.
        /// </summary>
        public static string LastException;
        /// <summary>
        /// When true, the execute methods time each statement and log the elapsed milliseconds
        /// together with the SQL text.
        /// </summary>
        private static bool debug = false;
        /// <summary>
        /// Captured during static initialization, so it holds the thread that first touched the
        /// class; LekerdezesDS only retries on that thread.
        /// </summary>
        private static int mainThreadID = Thread.CurrentThread.ManagedThreadId; 

        /// <summary>
        /// Hitelesített connection az adatbáziskezelőhöz
        /// </summary>
        /// <param name="server">A server neve, pl. "szerver\\sqlexpress" formátumban</param>
        /// <param name="adatbazis">Az adatbázis neve</param>
        /// <returns></returns>
        public static bool Kapcsolodas(string server, string adatbazis, string dsnNev, ref string hiba)
        {
            // The values are stored before connecting, so KapcsolatEllenoriz can later switch to
            // adatbazis even if this attempt fails.
            MyData.server = server;
            MyData.adatbazis = adatbazis;
            trustedConnection = true;
            MyData.dsnNev = dsnNev;
            
            try
            {
                // The connection must be closed before ConnectionString can be changed; errors are
                // ignored so that a first call on a never-opened connection continues.
                try
                {
                    conn.Close();
                }
                catch
                {
                }

                // Windows authentication; a Connect Timeout of 0 makes Open wait without a limit.
                connectionString = "Server=" + server +
                                            ";Database=" + adatbazis +
                                            ";Integrated Security=true" + 
                                            ";Connect Timeout=0";

                conn.ConnectionString = connectionString;
                conn.Open();
                // The string is saved to the settings only after Open has succeeded.
                Settings.Default["QuamenoConnectionString"] = connectionString;
                Settings.Default.Save();
                // The command text starts empty and is filled by Muvelet for each call; a
                // CommandTimeout of 0 lets statements run without a time limit.
                adapter = new SqlDataAdapter("", conn);
                adapter.SelectCommand.CommandTimeout = 0;
                return true;
            }
            catch (Exception e)
            {
                // hiba is only written on failure; on success the caller's value is left as it
                // was.
                hiba = "Nem sikerült kapcsolódni az adatbázishoz! Hibás adatbázis vagy szerver név!\n\nError:\n" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Felhasználó azonosítóval csatlakozunk az adatbázishoz
        /// </summary>
        /// <param name="server">A server neve, pl. "szerver\\sqlexpress" formátumban</param>
        /// <param name="adatbazis">Az adatbázis neve</param>
        /// <param name="felhasznalo">Felhasználó azonosító</param>
        /// <param name="jelszo">Felhasználó jelszó</param>
        /// <returns>True ha a Connection sikeres</returns>
        public static bool Kapcsolodas(string server, string adatbazis, string felhasznalo, string jelszo, string dsnNev, ref string hiba)
        {
            MyData.server = server;
            MyData.adatbazis = adatbazis;
            MyData.felhasznalo = felhasznalo;
            MyData.jelszo = jelszo;
            trustedConnection = false;
            MyData.dsnNev = dsnNev;

            try
            {
                try
                {
                    conn.Close();
                }
                catch
                {
                }

                // Same sequence as the trusted overload, but with SQL login credentials placed in
                // the connection string that is also saved to the settings.
                connectionString = "Server=" + server +
                                            ";Database=" + adatbazis +
                                            ";User ID=" + felhasznalo +
                                            ";Password=" + jelszo +
                                            ";Connect Timeout=0";

                conn.ConnectionString = connectionString;
                conn.Open();
                Settings.Default["QuamenoConnectionString"] = connectionString;
                Settings.Default.Save();
                adapter = new SqlDataAdapter("", conn);
                adapter.SelectCommand.CommandTimeout = 0;
                return true;
            }
            catch (Exception e)
            {
                hiba = "Nem sikerült kapcsolódni az adatbázishoz! Hibás adatbázis vagy szerver név!\n\nError:\n" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Átváltás egy másik adatbázisra a meglévő kapcsolaton
        /// </summary>
        public static string AdatbazisValtas
        {
            set
            {
                // adatbazis is updated only after ChangeDatabase succeeds, so KapcsolatEllenoriz
                // switches back to the new database after a reconnect.
                conn.ChangeDatabase(value);
                adatbazis = value;
            }
        }

        /// <summary>
        /// Prepares the shared command for one statement; it assumes the caller holds the type lock
        /// taken by the Synchronized execute methods.
        /// </summary>
        private static void Muvelet(string sql, params object[] param)
        {
            LastException = null;
            // KapcsolatEllenoriz either returns true or throws, so this loop never repeats; a
            // failed reopen reaches the caller's catch block.
            while (!KapcsolatEllenoriz()) { }

            // The command is shared, so parameters from the previous statement must be removed
            // first.
            adapter.SelectCommand.Parameters.Clear();
            for (int i = 0; i < param.Length; i++)
            {
                string pn = "@par" + i;

                // Each pass replaces the leftmost remaining ?, so "WHERE a = ? AND b = ?" with two
                // values becomes "WHERE a = @par0 AND b = @par1". A ? inside a string literal is
                // replaced as well. Surplus ? marks stay unchanged, and if there are more values
                // than marks, IndexOf returns -1 and Remove throws.
                int p = sql.IndexOf('?');
                sql = sql.Remove(p, 1).Insert(p, pn);

                // A null argument is sent as DBNull.Value so it reaches the server as SQL NULL.
                adapter.SelectCommand.Parameters.AddWithValue(pn, param[i] == null ? DBNull.Value : param[i]);
            }
            adapter.SelectCommand.CommandText = sql;
        }

        /// <summary>
        /// Az adott parancs elvégzése, visszatérés az érintett sorok számával
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="param"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static int Karbantartas(string sql, params object[] param)
        {

            // Read before the attempt: with a transaction attached, a failure is reported at once
            // instead of being retried.
            bool tran = adapter.SelectCommand.Transaction != null;
            Stopwatch stw = null;

            try
            {
                Muvelet(sql, param);
                if (debug)
                {
                    stw = new Stopwatch();
                    stw.Start();
                }
                // Returns the number of affected rows.
                return adapter.SelectCommand.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                if (!tran)
                {
                    // After a one-second pause, Muvelet runs again, which gives KapcsolatEllenoriz
                    // a chance to reopen a broken connection. Muvelet changed only its own copy of
                    // the string, so sql still holds the ? placeholders and the parameters are
                    // rebuilt from scratch.
                    Thread.Sleep(1000);

                    try
                    {
                        Muvelet(sql, param);
                        return adapter.SelectCommand.ExecuteNonQuery();
                    }
                    catch (Exception e1)
                    {
                        // Only the second failure's message is kept.
                        LastException = e1.Message;
                        return -1;
                    }
                }
                else
                {
                    LastException = e.Message;
                    return -1;
                }
            }
            finally
            {
                // Runs on success and on failure, so the logged time includes any retry pause that
                // came after the stopwatch started.
                if (debug)
                {
                    stw.Stop();
                    // The SQL is logged with its ? placeholders rather than the values, and every
                    // run of whitespace is collapsed to one space, e.g. "15ms: SELECT * FROM t
                    // WHERE a = ?".
                    MyFile.Log(Convert.ToInt32(stw.Elapsed.TotalMilliseconds) + "ms: " + System.Text.RegularExpressions.Regex.Replace(sql.Replace("\r\n", " "), @"\s+", " "), LogTipus.Adat);
                }
            }
        }

        /// <summary>
        /// Az adott parancs elvégzése, visszatérési érték igaz, ha nincs hiba
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="param"></param>
        public static bool KarbantartasBool(string sql, params object[] param)
        {
            // Karbantartas reports failure as -1, so a statement that affected 0 rows still counts
            // as success here.
            return Karbantartas(sql, param) >= 0;
        }

        /// <summary>
        /// Az adott parancs elvégzése, visszatérés a beszúrt id-val
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="param"></param>
        public static int? Insert(string sql, params object[] param)
        {
            // Adding SCOPE_IDENTITY to the same batch returns the identity value created by the
            // insert. It comes back as a numeric value, e.g. 57, which Convert.ToInt32 turns into
            // 57.
            sql += "\nSELECT SCOPE_IDENTITY()";

            object id = LekerdezesErtekObject(sql, param);
            // A NULL result arrives as DBNull, whose ToString is empty, so inserts without an
            // identity value, like failed calls, return null.
            if (id != null && id.ToString().Trim() != "")
                return Convert.ToInt32(id);
            else
                return null;
        }

        /// <summary>
        /// Az adott parancs elvégzése, visszatérési érték igaz, ha volt érintett sor
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="param"></param>
        public static bool InsertBool(string sql, params object[] param)
        {
            // Unlike KarbantartasBool, this needs at least one affected row.
            return Karbantartas(sql, param) >= 1;
        }

        /// <summary>
        /// Újracsatlakozik, amíg a kapcsolat megszakadt vagy zárva van
        /// </summary>
        /// <returns></returns>
        public static bool KapcsolatEllenoriz()
        {
            // Keeps reopening until the state is neither Broken nor Closed; if Open throws, the
            // exception leaves the loop and goes to the caller. ChangeDatabase is needed because
            // the connection string may still name the database from before an AdatbazisValtas.
            while (conn.State == ConnectionState.Broken || conn.State == ConnectionState.Closed)
            {
                Splash.Show("A kapcsolat megszakadt, újra csatlakozás");

                try
                {
                    conn.Close();
                }
                catch
                {
                }

                conn.Open();
                conn.ChangeDatabase(adatbazis);
            }

            // The only possible return value; failure is signalled by an exception.
            return true;
        }

        /// <summary>
        /// Az adott SQL parancs visszatérésével DataTable típusú típusú változóval
        /// </summary>
        /// <param name="sql">Az SQL parancs, a paraméterek helyén ?-lel, ugyanilyen sorrendben paraméterben adjuk át</param>
        /// <param name="param">A paraméterek</param>
        /// <returns></returns>
        public static DataTable Lekerdezes(string sql, params object[] param)
        {
            // Only the first result set is returned; null means the query failed, and the reason
            // is in LastException.
            DataSet ds = LekerdezesDS(sql, param);
            if (ds != null)
                return ds.Tables[0];
            else
                return null;
        }

        /// <summary>
        /// Az adott SQL parancs elsö sorát visszatérésével DataRow típusú változóval
        /// </summary>
        /// <param name="sql">Az SQL parancs, a paraméterek helyén ?-lel, ugyanilyen sorrendben paraméterben adjuk át</param>
        /// <param name="param">A paraméterek</param>
        /// <returns></returns>
        public static DataRow LekerdezesDR(string sql, params object[] param)
        {
            // Returns null both when the query failed and when it found no rows; only
            // LastException tells the two apart.
            DataTable dt = Lekerdezes(sql, param);
            if (dt != null && dt.Rows.Count > 0)
                return dt.Rows[0];
            else
                return null;
        }

        /// <summary>
        /// Synchronized on a static method locks on the type, so this method, Karbantartas and
        /// LekerdezesDS never use the shared command at the same time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static object LekerdezesErtekObject(string sql, params object[] param)
        {
            bool tran = adapter.SelectCommand.Transaction != null;
            Stopwatch stw = null;

            try
            {
                Muvelet(sql, param);
                if (debug)
                {
                    stw = new Stopwatch();
                    stw.Start();
                }
                // ExecuteScalar gives the first column of the first row: null when there are no
                // rows and DBNull when the value is NULL.
                return adapter.SelectCommand.ExecuteScalar();
            }
            catch (Exception e)
            {
                if (!tran)
                {
                    Thread.Sleep(1000);

                    try
                    {
                        Muvelet(sql, param);
                        return adapter.SelectCommand.ExecuteScalar();
                    }
                    catch (Exception e1)
                    {
                        LastException = e1.Message;
                        return null;
                    }
                }
                else
                {
                    LastException = e.Message;
                    return null;
                }
            }
            finally
            {
                if (debug)
                {
                    stw.Stop();
                    MyFile.Log(Convert.ToInt32(stw.Elapsed.TotalMilliseconds) + "ms: " + System.Text.RegularExpressions.Regex.Replace(sql.Replace("\r\n", " "), @"\s+", " "), LogTipus.Adat);
                }
            }
        }

        /// <summary>
        /// A NULL value comes back as an empty string, while no rows or a failure come back as
        /// null.
        /// </summary>
        public static string LekerdezesErtek(string sql, params object[] param)
        {
            object o = LekerdezesErtekObject(sql, param);

            if (o == null)
                return null;
            else
                return o.ToString();
        }

        /// <summary>
        /// Null, DBNull and blank results become null; a non-numeric value makes Convert throw, and
        /// the exception reaches the caller.
        /// </summary>
        public static int? LekerdezesErtekInt(string sql, params object[] param)
        {
            object o = LekerdezesErtekObject(sql, param);
            if (o != null && o.ToString().Trim() != "")
                return Convert.ToInt32(o);
            else
                return null;
        }

        /// <summary>
        /// Same as LekerdezesErtekInt, but converts to a 64-bit value.
        /// </summary>
        public static long? LekerdezesErtekLong(string sql, params object[] param)
        {
            object o = LekerdezesErtekObject(sql, param);
            if (o != null && o.ToString().Trim() != "")
                return Convert.ToInt64(o);
            else
                return null;
        }

        /// <summary>
        /// Same null handling; the value is converted with Convert.ToDecimal.
        /// </summary>
        public static decimal? LekerdezesErtekDecimal(string sql, params object[] param)
        {
            object o = LekerdezesErtekObject(sql, param);
            if (o != null && o.ToString().Trim() != "")
                return Convert.ToDecimal(o);
            else
                return null;
        }

        /// <summary>
        /// Same null handling; a bit column converts directly, and a string must read True or
        /// False.
        /// </summary>
        public static bool? LekerdezesErtekBool(string sql, params object[] param)
        {
            object o = LekerdezesErtekObject(sql, param);
            if (o != null && o.ToString().Trim() != "")
                return Convert.ToBoolean(o);
            else
                return null;
        }

        /// <summary>
        /// Same null handling; a string result is parsed with the current culture.
        /// </summary>
        public static DateTime? LekerdezesErtekDateTime(string sql, params object[] param)
        {
            object o = LekerdezesErtekObject(sql, param);
            if (o != null && o.ToString().Trim() != "")
                return Convert.ToDateTime(o);
            else
                return null;
        }

        /// <summary>
        /// Az adott SQL parancs visszatérésével DataSet típusú típusú változóval
        /// </summary>
        /// <param name="sql">Az SQL parancs, a paraméterek helyén ?-lel, ugyanilyen sorrendben paraméterben adjuk át</param>
        /// <param name="param">A paraméterek</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static DataSet LekerdezesDS(string sql, params object[] param)
        {
            // Captured before the attempt, so that a statement inside a transaction is never
            // retried.
            bool tran = adapter.SelectCommand.Transaction != null;
            Stopwatch stw = null;

            try
            {
                // A new DataSet is created for each attempt, so rows from a failed first fill are
                // not returned.
                DataSet ds = new DataSet();
                Muvelet(sql, param);
                if (debug)
                {
                    stw = new Stopwatch();
                    stw.Start();
                }
                adapter.Fill(ds);
                return ds;
            }
            catch (Exception e)
            {
                // Only the main thread retries; other threads get null at once. The lock is held
                // during the pause, so other callers wait as well.
                if (!tran && Thread.CurrentThread.ManagedThreadId == mainThreadID)
                {
                    Thread.Sleep(1000);

                    try
                    {
                        DataSet ds = new DataSet();
                        Muvelet(sql, param);
                        adapter.Fill(ds);
                        return ds;
                    }
                    catch (Exception ee)
                    {
                        LastException = ee.Message;
                        return null;
                    }
                }
                else
                {
                    LastException = e.Message;
                    return null;
                }
            }
            finally
            {
                if (debug)
                {
                    stw.Stop();
                    MyFile.Log(Convert.ToInt32(stw.Elapsed.TotalMilliseconds) + "ms: " + System.Text.RegularExpressions.Regex.Replace(sql.Replace("\r\n", " "), @"\s+", " "), LogTipus.Adat);
                }
            }
        }

        /// <summary>
        /// Ellenőrzi, hogy létezik-e a tábla az adatbázisban
        /// </summary>
        /// <param name="tableName">Tábla neve</param>
        /// <returns>A visszatérési érték igaz, ha létezik a tábla es false, ha nem.</returns>
        public static bool TablaLetezik(string tableName)
        {
            // SysObjects lists every kind of object, so any object with this name, not only a
            // table, gives true.
            string ertek = Quameno.MyData.LekerdezesErtek("SELECT id FROM SysObjects WHERE Name = ?", tableName);

            if (!string.IsNullOrEmpty(ertek))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Létrehozza az ideiglenes táblát
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static bool TempTablaLetrehoz(string sql)
        {
            // The name runs from the first # to the next space, e.g. "CREATE TABLE #tmp (id int)"
            // gives "#tmp"; without a space after it, the length is negative and Substring throws.
            int táblaNévKezdete = sql.IndexOf('#');
            if (táblaNévKezdete == -1) return false;
            string TáblaNév = sql.Substring(táblaNévKezdete, sql.IndexOf(" ", táblaNévKezdete) - táblaNévKezdete).Replace("\r", "").Replace("\n", "");
            // Temp tables live in tempdb, so OBJECT_ID needs the tempdb.. prefix; dropping an
            // existing copy lets the CREATE run again.
            Karbantartas("IF OBJECT_ID('tempdb.." + TáblaNév + "') IS NOT NULL DROP TABLE " + TáblaNév);
            Karbantartas(sql);
            // OBJECT_ID returns NULL when the table was not created. A failed query returns null,
            // which ?? also maps to DBNull, so both cases give false.
            return (LekerdezesErtekObject("SELECT OBJECT_ID('tempdb.." + TáblaNév + "')") ?? DBNull.Value) != DBNull.Value;
        }

        /// <summary>
        /// Kiüríti az ideiglenes táblát
        /// </summary>
        /// <param name="tablaNev"></param>
        /// <returns></returns>
        public static bool TempTablaUrit(string tablaNev)
        {
            // Adds the # prefix and quotes the name in brackets, doubling any ] inside it, e.g.
            // "tmp" becomes "[#tmp]"; a null name is treated as empty.
            string idezettNev = "[#" + (tablaNev ?? "").Replace("]", "]]") + "]";
            Karbantartas("TRUNCATE TABLE " + idezettNev);
            int? darab = LekerdezesErtekInt("SELECT COUNT(*) FROM " + idezettNev);
            // A failed count query gives null, which is not 0, so only a confirmed count of zero
            // returns true.
            if (darab != 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Kapcsolat létrehozása
        /// </summary>
        public static void Megnyitas()
        {
            // Throws if the connection is already open.
            conn.Open();
        }

        /// <summary>
        /// Kapcsolat lezárása
        /// </summary>
        public static void Lezaras()
        {
            try
            {
                // Errors from closing are ignored.
                conn.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tranzakció létrehozása
        /// </summary>
        public static void TranzakcioStart()
        {
            // Needs an open connection. Attaching the transaction to the shared command puts every
            // later statement inside it and switches off the retries in the execute methods.
            tranzakcio = conn.BeginTransaction();
            adapter.SelectCommand.Transaction = tranzakcio;
        }

        /// <summary>
        /// Tranzakció lezárása
        /// </summary>
        public static void TranzakcioCommit()
        {
            // Commits the transaction from TranzakcioStart and throws if none was started.
            tranzakcio.Commit();
        }

        /// <summary>
        /// Tranzakció visszaállítása
        /// </summary>
        public static void TranzakcioRollBack()
        {
            // The transaction's Connection becomes null once it has been committed or rolled back,
            // so repeated calls, or calls after a commit, do nothing.
            if (tranzakcio != null && tranzakcio.Connection != null)
                tranzakcio.Rollback();
        }

        /// <summary>
        /// Az adott parancs elvégzése egy másik szerveren, visszatérési érték igaz, ha nincs hiba
        /// </summary>
        /// <param name="sql"></param>
        public static bool MasikSzerverKarbantartasBool(string server, string adatbazis, string felhasznalo, string jelszo, string sql, ref string hiba)
        {
            try
            {
                // A separate connection with a 10 second timeout, closed by the using block; the
                // shared conn field is not touched because this local hides it.
                using (SqlConnection conn = new SqlConnection("Server=" + server +
                                            ";Database=" + adatbazis +
                                            ";User ID=" + felhasznalo +
                                            ";Password=" + jelszo +
                                            ";Connect Timeout=10"))
                {
                    conn.Open();

                    // The SQL runs as given, with no parameter handling.
                    SqlCommand cmd = new SqlCommand(sql, conn);

                    // A non-negative row count counts as success; otherwise hiba gets a generic
                    // message.
                    if (cmd.ExecuteNonQuery() >= 0)
                        return true;

                    hiba = "Sikertelen SQL parancs futtatás";
                    return false;
                }
            }
            catch (Exception e)
            {
                hiba = e.Message;
                return false;
            }
        }

        public static DataTable MasikSzerverLekerdezes(string server, string adatbazis, string felhasznalo, string jelszo, string sql, ref string hiba)
        {
            try
            {
                // Same separate-connection pattern as MasikSzerverKarbantartasBool, returning the
                // first result set as a table.
                using (SqlConnection conn = new SqlConnection("Server=" + server +
                                            ";Database=" + adatbazis +
                                            ";User ID=" + felhasznalo +
                                            ";Password=" + jelszo +
                                            ";Connect Timeout=10"))
                {
                    conn.Open();

                    SqlDataAdapter adap = new SqlDataAdapter(sql, conn);
                    DataSet ds = new DataSet();
                    adap.Fill(ds);
                    return ds.Tables[0];
                }
            }
            catch (Exception e)
            {
                // Any error, including a failed connect, ends up in hiba and gives a null result.
                hiba = e.Message;
                return null;
            }

        }

    }

}
