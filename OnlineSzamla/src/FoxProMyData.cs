using System;
using System.Data;
using System.Data.OleDb;

namespace Quameno
{
    /// <summary>
    /// Adatelérés a Visual FoxPro (DBF) adatkönyvtárhoz a VFP OLE DB szolgáltatón keresztül
    /// (a -vfp: indítási mód). Egy közös kapcsolat szolgál minden hívót, ezért a hívások nem
    /// fedhetik át egymást.
    /// </summary>
    public static class FoxProMyData
    {
        private static OleDbConnection conn = new OleDbConnection();
        public static string LastException;

        /// <summary>
        /// Kapcsolódás a FoxPro adatkönyvtárhoz
        /// </summary>
        /// <param name="path">A DBF fájlokat tartalmazó könyvtár</param>
        /// <returns>True ha a kapcsolódás sikeres</returns>
        public static bool KapcsolodasVFP(string path, ref string hiba)
        {
            try
            {
                try
                {
                    conn.Close();
                }
                catch
                {
                }

                // A Data Source a könyvtár: a DBF táblák a fájlnevükkel érhetők el (pl. CEG).
                conn.ConnectionString = "Provider=VFPOLEDB.1;Data Source=" + path;
                conn.Open();
                return true;
            }
            catch (Exception e)
            {
                hiba = "Nem sikerült kapcsolódni a FoxPro adatkönyvtárhoz!\n\nError:\n" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Az adott SQL parancs visszatérésével DataTable típusú változóval; null hiba esetén
        /// (az oka a LastException-ben)
        /// </summary>
        /// <param name="sql">A FoxPro SQL parancs</param>
        public static DataTable Lekerdezes(string sql)
        {
            LastException = null;

            try
            {
                DataTable dt = new DataTable();
                using (OleDbDataAdapter adapter = new OleDbDataAdapter(sql, conn))
                {
                    adapter.Fill(dt);
                }
                return dt;
            }
            catch (Exception e)
            {
                LastException = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Az adott parancs elvégzése, visszatérés az érintett sorok számával; -1 hiba esetén
        /// </summary>
        /// <param name="sql">A FoxPro SQL parancs</param>
        public static int Karbantartas(string sql)
        {
            LastException = null;

            try
            {
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    return cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                LastException = e.Message;
                return -1;
            }
        }

        /// <summary>
        /// Az adott lekérdezés első sorának első értéke egészként; null, ha nincs sor, az érték
        /// üres vagy hiba történt
        /// </summary>
        /// <param name="sql">A FoxPro SQL parancs</param>
        public static int? LekerdezesErtekInt(string sql)
        {
            LastException = null;

            try
            {
                using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                {
                    // A FoxPro numerikus mezői decimalként jönnek, ezért Convert.ToInt32.
                    object o = cmd.ExecuteScalar();
                    if (o != null && o.ToString().Trim() != "")
                        return Convert.ToInt32(o);
                    else
                        return null;
                }
            }
            catch (Exception e)
            {
                LastException = e.Message;
                return null;
            }
        }
    }
}
