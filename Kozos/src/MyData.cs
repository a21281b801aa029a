/*
 * Opens and holds one SQL Server connection and runs every statement through the SelectCommand of
 * one shared SqlDataAdapter, returning rows, scalars or affected-row counts. A Kapcsolodas
 * overload must succeed first, because it creates the adapter. Each executing method is
 * Synchronized, calls Muvelet to reconnect if needed and bind '?' placeholders, then runs the
 * command. Outside a transaction, a failed call is retried once after a second; a failure sets
 * LastException and yields -1 or null instead of throwing. TranzakcioStart attaches a transaction
 * to the shared command, so later calls run inside it and are not retried.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;

namespace Quameno
{
    /// <summary>
    /// Static data-access layer sharing one connection, one adapter and one transaction across all
    /// callers; the calls that use the shared command run one at a time.
    /// </summary>
    public static class MyData
    {
        /// <summary>
        /// When true, the three executing methods time the command and append the elapsed
        /// milliseconds and the SQL text to the data log through MyFile.Log.
        /// </summary>
        static Boolean debug = false;

        /// <summary>
        /// Holds the ID of the thread that runs the static initializer; LekerdezesDS retries a
        /// failed query only on that thread.
        /// </summary>
        static Int32 mainThreadID = Thread.CurrentThread.ManagedThreadId;

        public static SqlConnection conn = new SqlConnection();

        /// <summary>
        /// Created anew by each successful Kapcsolodas call; its SelectCommand carries every
        /// statement, including non-queries and scalars.
        /// </summary>
        static SqlDataAdapter adapter;
        static SqlTransaction tranzakcio;

        /// <summary>
        /// Set by Kapcsolodas even when Open fails; SqlDependency Start and Stop use it to find the
        /// listener.
        /// </summary>
        static String connectionString = "";

        public static String server;
        public static String adatbazis;
        public static String felhasznalo;
        public static String jelszo;

        public static Boolean trustedConnection;

        /// <summary>
        /// Message of the latest failed statement; Muvelet resets it to null, so after a call it is
        /// non-null only if that call failed.
        /// </summary>
        public static String LastException;

        /// <summary>
        /// Connects with Windows authentication. On success it returns true and leaves hiba
        /// unchanged; on failure it sets hiba to a message with the exception text and returns
        /// false.
        /// </summary>
        public static Boolean Kapcsolodas(String server, String adatbazis, ref String hiba)
        {
            MyData.server = server;
            MyData.adatbazis = adatbazis;

            trustedConnection = true;

            try
            {
                // Close on an already closed connection is harmless; any exception is swallowed so
                // the reconnect still proceeds.
                try{ conn.Close(); }catch { }

                // The default Connect Timeout (15 s): a wrong server or database fails with the
                // message below instead of Open retrying for ever.
                connectionString = "Server=" + server + ";Database=" + adatbazis + ";Integrated Security=true";
                conn.ConnectionString = connectionString;

                conn.Open();

                // Written only after Open succeeded, so the stored OLE DB string always names a
                // server and database that just accepted a connection.
                Properties.Settings.Default["QuamenoConnectionString"] = "Provider=SQLOLEDB;Data Source=" + server + ";Initial Catalog=" + adatbazis + ";Integrated Security=SSPI;Connect Timeout=0";
                Properties.Settings.Default.Save();

                adapter = new SqlDataAdapter("", conn);
                // A CommandTimeout of 0 lets statements run without a time limit.
                adapter.SelectCommand.CommandTimeout = 0;

                return true;
            }
            catch (Exception ex)
            {
                hiba = "Nem sikerült kapcsolódni az adatbázishoz! Hibás adatbázis vagy szerver név!\n\nError:\n" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Same steps as the other overload, but uses a SQL login and keeps the credentials in the
        /// static fields.
        /// </summary>
        public static Boolean Kapcsolodas(String server, String adatbazis, String felhasznalo, String jelszo, ref String hiba)
        {
            MyData.server = server;
            MyData.adatbazis = adatbazis;
            MyData.felhasznalo = felhasznalo;
            MyData.jelszo = jelszo;

            trustedConnection = false;

            try
            {
                try{ conn.Close(); }catch { }

                connectionString = "Server=" + server + ";Database=" + adatbazis + ";User ID=" + felhasznalo + ";Password=" + jelszo;
                conn.ConnectionString = connectionString;

                conn.Open();

                Properties.Settings.Default["QuamenoConnectionString"] = "Provider=SQLOLEDB;Data Source=" + server + ";Initial Catalog=" + adatbazis + ";User Id=" + felhasznalo + ";Password=" + jelszo + ";Connect Timeout=0";
                Properties.Settings.Default.Save();

                adapter = new SqlDataAdapter("", conn);
                adapter.SelectCommand.CommandTimeout = 0;

                return true;
            }
            catch (Exception ex)
            {
                hiba = "Nem sikerült kapcsolódni az adatbázishoz! Hibás adatbázis vagy szerver név!\n\nError:\n" + ex.Message;
                return false;
            }
        }
        
        /// <summary>
        /// Switches the open connection to another database and records the name, so
        /// KapcsolatEllenoriz reconnects to it. If ChangeDatabase throws, adatbazis keeps its old
        /// value.
        /// </summary>
        public static String AdatbazisValtas
        {
            set
            {
                conn.ChangeDatabase(value);
                adatbazis = value;
            }
        }

        static void Muvelet(String sql, params Object[] param)
        {
            LastException = null;

            while (!KapcsolatEllenoriz()) ;

            // The loop above returns only once KapcsolatEllenoriz reports an open connection. The
            // parameters of the previous statement are cleared because the command is shared.
            adapter.SelectCommand.Parameters.Clear();

            for (Int32 idx = 0; idx < param.Length; idx++)
            {
                String pNev = "@par" + idx;

                Int32 pos = sql.IndexOf('?');
                sql = sql.Remove(pos, 1).Insert(pos, pNev);

                adapter.SelectCommand.Parameters.AddWithValue(pNev, param[idx] == null ? DBNull.Value : param[idx]);
            }

            adapter.SelectCommand.CommandText = sql;
         }

        /// <summary>
        /// Synchronized on a static method locks the type, so this method, LekerdezesErtekObject
        /// and LekerdezesDS never overlap. The one-second retry pause holds that lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static Int32 Karbantartas(String sql, params Object[] param)
        {
            // Checked before running: inside a transaction, the first error is returned without a
            // retry.
            Boolean tranz = adapter.SelectCommand.Transaction != null;

            Stopwatch s = null;
            try
            {
                Muvelet(sql, param);
                if (debug)
                {
                    s = new Stopwatch();
                    s.Start();
                }
                // Returns the affected-row count; for statements other than INSERT, UPDATE and
                // DELETE, ExecuteNonQuery returns -1.
                return adapter.SelectCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                if (!tranz)
                {
                    Thread.Sleep(1000);
                    try
                    {
                        // The local sql still holds the '?' form, because Muvelet rewrote its own
                        // copy, so the retry rebinds from the original text.
                        Muvelet(sql, param);
                        return adapter.SelectCommand.ExecuteNonQuery();
                    }
                    catch (Exception ex2)
                    {
                        LastException = ex2.Message;
                        return -1;
                    }                    
                }
                else
                {
                    LastException = ex.Message;
                    return -1;
                }
            }
            finally
            {
                if (debug)
                {
                    s.Stop();
                    // Line breaks and whitespace runs collapse to single spaces, so "SELECT *\r\n
                    // FROM t" is logged as "SELECT * FROM t".
                    MyFile.Log(Convert.ToInt32(s.Elapsed.TotalMilliseconds) + "ms: " + Regex.Replace(sql.Replace("\r\n", " "), @"\s+", " "), LogTipus.Adat);
                }
            }
        }

        /// <summary>
        /// Returns false on failure, but also when a successful statement makes ExecuteNonQuery
        /// return -1. LastException is null only in the second case.
        /// </summary>
        public static Boolean KarbantartasBool(String sql, params Object[] param)
        {
           return Karbantartas(sql, param) >= 0;
        }


        /// <summary>
        /// Appends SELECT SCOPE_IDENTITY() to the same batch, so the scalar is the identity
        /// generated by the insert. If no identity was generated, the result is DBNull and the
        /// method returns null.
        /// </summary>
        public static Int32? Insert(String sql, params Object[] param)
        {
            sql += "\nSELECT SCOPE_IDENTITY()";

            Object id = LekerdezesErtekObject(sql, param);

            // DBNull.Value.ToString() is empty, so DBNull, a blank value and a failed call all
            // become null.
            if (id != null && id.ToString().Trim() != "")
                return Convert.ToInt32(id);
            else
                return null;
        }

        /// <summary>
        /// True only if at least one row was affected; a failure (-1) or zero rows gives false.
        /// </summary>
        public static Boolean InsertBool(String sql, params Object[] param)
        {
            return Karbantartas(sql, param) >= 1;
        }

        /// <summary>
        /// Reopens a closed or broken connection and returns to the current database, showing a
        /// splash message on each attempt. An exception from Open propagates to the caller, where
        /// the executing methods catch it. It never returns false.
        /// </summary>
        public static Boolean KapcsolatEllenoriz()
        {
            while (conn.State == ConnectionState.Broken || conn.State == ConnectionState.Closed)
            {
                Splash.Show("A kapcsolat megszakadt, újra csatlakozás");
                try { conn.Close(); }
                catch { }
                conn.Open();
                conn.ChangeDatabase(adatbazis);
            }
            return true;
        }

       
       /// <summary>
       /// Returns the first result table, or null when the query failed. If the batch produces no
       /// result set, Tables[0] throws.
       /// </summary>
       public static DataTable Lekerdezes(String sql, params Object[] param)
        {
            DataSet ds = LekerdezesDS(sql, param);
            return ds != null ? ds.Tables[0] : null;
        }

        /// <summary>
        /// First row of the first table; null both when there are no rows and when the query
        /// failed.
        /// </summary>
        public static DataRow LekerdezesDR(String sql, params Object[] param)
        {
            DataTable dt = Lekerdezes(sql, param);
            return dt != null && dt.Rows.Count > 0 ? dt.Rows[0] : null;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static Object LekerdezesErtekObject(String sql, params Object[] param)
        {
            Boolean tranz = adapter.SelectCommand.Transaction != null;

            Stopwatch s = null;
            try
            {
                Muvelet(sql, param);
                if (debug)
                {
                    s = new Stopwatch();
                    s.Start();
                }
                // ExecuteScalar gives the first column of the first row. It returns null when
                // there are no rows and DBNull for an SQL NULL, so a null result can also mean an
                // empty result, not only a failure.
                return adapter.SelectCommand.ExecuteScalar();
            }
            catch (Exception ex)
            {
                if (!tranz)
                {
                    Thread.Sleep(1000);
                    try
                    {
                        Muvelet(sql, param);
                        return adapter.SelectCommand.ExecuteScalar();
                    }
                    catch (Exception ex2)
                    {
                        LastException = ex2.Message;
                        return null;
                    }
                }
                else
                {
                    LastException = ex.Message;
                    return null;
                }
            }
            finally
            {
                if (debug)
                {
                    s.Stop();
                    MyFile.Log(Convert.ToInt32(s.Elapsed.TotalMilliseconds) + "ms: " + Regex.Replace(sql.Replace("\r\n", " "), @"\s+", " "), LogTipus.Adat);
                }
            }
        }
        /// <summary>
        /// A DBNull result becomes an empty string here, not null.
        /// </summary>
        public static String LekerdezesErtek(String sql, params Object[] param)
        {
            Object val = LekerdezesErtekObject(sql, param);
            return val == null ? null : val.ToString();
        }
        /// <summary>
        /// The typed variants below share this pattern: null, DBNull or blank becomes null, and
        /// anything else is converted. A value the conversion cannot parse throws a
        /// FormatException, which is not caught here.
        /// </summary>
        public static Int32? LekerdezesErtekInt(String sql, params Object[] param)
        {
            Object id = LekerdezesErtekObject(sql, param);

            if (id != null && id.ToString().Trim() != "")
                return Convert.ToInt32(id);
            else
                return null;
        }

        public static Int64? LekerdezesErtekLong(String sql, params Object[] param)
        {
            Object id = LekerdezesErtekObject(sql, param);

            if (id != null && id.ToString().Trim() != "")
                return Convert.ToInt64(id);
            else
                return null;
        }

        public static Decimal? LekerdezesErtekDecimal(String sql, params Object[] param)
        {
            Object id = LekerdezesErtekObject(sql, param);

            if (id != null && id.ToString().Trim() != "")
                return Convert.ToDecimal(id);
            else
                return null;
        }

        public static Boolean? LekerdezesErtekBool(String sql, params Object[] param)
        {
            Object id = LekerdezesErtekObject(sql, param);

            if (id != null && id.ToString().Trim() != "")
                return Convert.ToBoolean(id);
            else
                return null;
        }

        public static DateTime? LekerdezesErtekDateTime(String sql, params Object[] param)
        {
            Object id = LekerdezesErtekObject(sql, param);

            if (id != null && id.ToString().Trim() != "")
                return Convert.ToDateTime(id);
            else
                return null;
        }

        /// <summary>
        /// Unlike the other executing methods, this one retries only on the main thread; on other
        /// threads the first error returns null at once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static DataSet LekerdezesDS(String sql, params Object[] param)
        {
            Boolean tranz = adapter.SelectCommand.Transaction != null;
            Stopwatch s = null;
            try
            {
                DataSet ds = new DataSet();                
                Muvelet(sql, param);
                if (debug)
                {
                    s = new Stopwatch();
                    s.Start();
                }
                
                adapter.Fill(ds);
                
                return ds;
            }
            catch (Exception ex)
            {
                if (!tranz)
                {
                    if (Thread.CurrentThread.ManagedThreadId == mainThreadID)
                    {
                        Thread.Sleep(1000);
                        try
                        {
                            DataSet ds = new DataSet();
                            Muvelet(sql, param);
                            adapter.Fill(ds);
                            return ds;
                        }     
                        catch (Exception ex2)
                        {
                            LastException = ex2.Message;
                            return null;
                        }
                    }
                    else
                    {
                        LastException = ex.Message;
                        return null;
                    }
                }
                LastException = ex.Message;
                return null;
            }
            finally
            {
                if (debug)
                {
                    s.Stop();
                    MyFile.Log(Convert.ToInt32(s.Elapsed.TotalMilliseconds) + "ms: " + Regex.Replace(sql.Replace("\r\n", " "), @"\s+", " "), LogTipus.Adat);
                }
            }
        }        

        /// <summary>
        /// Looks up the name in SysObjects of the current database, so any object with that name
        /// counts, not only tables. A failed query also gives false.
        /// </summary>
        public static Boolean TablaLetezik(String tableName)
        {
            return !String.IsNullOrEmpty(LekerdezesErtek("SELECT id FROM SysObjects WHERE Name = ?", tableName));
        }

        /// <summary>
        /// Takes the table name from the first '#' up to the next space. "CREATE TABLE #tmp (id
        /// int)" gives "#tmp": it drops any existing tempdb..#tmp, runs the SQL, then checks
        /// OBJECT_ID.
        /// </summary>
        public static Boolean TempTablaLetrehoz(String sql)
        {
            Int32 start = sql.IndexOf('#');
            
            if (start == -1)
                return false;

            String tableName = sql.Substring(start, sql.IndexOf(" ", start) - start).Replace("\r", "").Replace("\n", "");

            Karbantartas("IF OBJECT_ID(?) IS NOT NULL DROP TABLE " + tableName, "tempdb.." + tableName);
           
            Karbantartas(sql);
            
            // OBJECT_ID returns NULL, read as DBNull, when the table is absent; a failed call
            // returns null, which ?? also maps to DBNull. Both give false.
            return (LekerdezesErtekObject("SELECT OBJECT_ID(?)", "tempdb.." + tableName) ?? DBNull.Value) != DBNull.Value;
        }

        public static Boolean TempTablaUrit(String tablaNev)
        {
            // Brackets the name and doubles any ']', so "a]b" becomes "[#a]]b]".
            String tabla = "[#" + (tablaNev ?? "").Replace("]", "]]") + "]";

            Karbantartas("TRUNCATE TABLE " + tabla);

            Int32? sorSzam = LekerdezesErtekInt("SELECT COUNT(*) FROM " + tabla);

            // A failed count gives null; only a confirmed count of zero returns true.
            if (sorSzam == null || sorSzam != 0)
                return false;

            return true;
        }
        
        public static void Megnyitas()
        {
            conn.Open();
        }

        /// <summary>
        /// Stops the change-notification listener first; each step swallows its own error so the
        /// connection is still closed.
        /// </summary>
        public static void Lezaras()
        {
            try { SqlDependency.Stop(connectionString, dependencyQueueName); }
            catch { }
            try { conn.Close(); }
            catch { }
        }

        /// <summary>
        /// Attaches the new transaction to the shared command, so every later call from any thread
        /// runs inside it until the command is replaced. SqlConnection allows only one pending
        /// transaction at a time.
        /// </summary>
        public static void TranzakcioStart()
        {
            tranzakcio = conn.BeginTransaction();
            adapter.SelectCommand.Transaction = tranzakcio;
        }

        public static void TranzakcioCommit()
        {
            tranzakcio.Commit();
        }

        public static void TranzakcioRollBack()
        {
            // A transaction's Connection becomes null after commit or rollback, so a repeated
            // rollback, or a rollback after commit, does nothing.
            if(tranzakcio.Connection != null)
                tranzakcio.Rollback();
        }

        /// <summary>
        /// Start and Stop must use the same queue name to address the same listener.
        /// </summary>
        static String dependencyQueueName = "ValtozasSor";
        public static String dependencyServiceName = "ValtozasErtesites";

        /// <summary>
        /// Uses the connection string set by the last Kapcsolodas call. SqlDependency.Start returns
        /// false when a compatible listener already exists, so a repeated call reports failure.
        /// </summary>
        public static Boolean SqlDependencyStart(ref String hiba)
        {
            if (!SqlDependency.Start(connectionString, dependencyQueueName))
            {
                hiba = "Sikertelen automatikus frissítés feliratkozás";
                return false;
            }
            return true;
        }



    }
}
