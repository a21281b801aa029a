using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Quameno
{
    /// <summary>
    /// Egy tábla mezőinek változásnaplója, amelyből egy rekord egy mezőjének egy adott
    /// időpontban érvényes értéke olvasható ki (pl. a vevő címe a számla készítésekor).
    /// <para>
    /// A napló: minden módosításról egy HISTORY sor (Tablaid: a tábla, Rekordid: a rekord
    /// azonosítója, CreTime: a módosítás ideje, Esemeny: 'J' a módosítás, Sikertelen: igaz, ha a
    /// módosítás nem történt meg), és módosított mezőnként egy HISTORYS sor (HistID: a HISTORY
    /// sor, MltID: a mező azonosítója, RegiTartal: a mező módosítás ELŐTTI értéke szövegként, NULL
    /// ha üres volt). A tábla és a mezők azonosítóit a program által betöltött mezőlista
    /// (Vezerlo.QuamenoDS.MLT: Tablanev, Mezonev -> Tablaid, Sltid) adja.
    /// </para>
    /// <para>
    /// A szabály: a RekordID rekord mezőjének Ido-beli értéke az Ido UTÁN (szigorúan később)
    /// történt első sikeres módosítás RegiTartal-ja. Ha Ido után nem módosult (vagy a mező nem
    /// naplózott: nincs az MLT-ben, ill. nem kértük), az érték a mostani, vagyis amit a hívó
    /// current-ként átad: a mező mostani értéke az adatbázisból (a lekérdezett sorból vagy a
    /// CEG sorból; null, ha üres). A hívók Ido-t a számla készítési idejére (SZAMLAK.CreTime),
    /// RekordID-t a rekord kulcsára (a CEG táblánál 1) állítják minden Ertek hívás előtt.
    /// </para>
    /// A táblanév és a mezőnevek kis- és nagybetűtől függetlenül egyeznek.
    /// </summary>
    public class HistoryDataTable : DataTable
    {
        /// <summary>
        /// Mezőnév -> MLT.Sltid (HISTORYS.MltID), a kért és naplózott mezőkre
        /// </summary>
        private Dictionary<string, int> mezok = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private DataTableIndex index;

        /// <summary>
        /// A rekord azonosítója (HISTORY.Rekordid), amelynek értékeit az Ertek/ErtekTrim adja
        /// </summary>
        public int RekordID { get; set; }

        /// <summary>
        /// Az időpont, amikor érvényes értéket az Ertek/ErtekTrim adja
        /// </summary>
        public DateTime Ido { get; set; }

        /// <summary>
        /// A tábla megadott mezőinek naplója. Sorai (Rekordid, Sltid, Idopont, RegiTartal) a
        /// módosítások időrendjében.
        /// </summary>
        /// <param name="table">A tábla neve, pl. "VEVO"</param>
        /// <param name="fields">A mezők nevei; null: a tábla minden naplózott mezője</param>
        /// <param name="hiba">A hiba oka, ha a napló nem olvasható be</param>
        public HistoryDataTable(string table, string[] fields, ref string hiba) : base(table)
        {
            Columns.Add("Rekordid", typeof(int));
            Columns.Add("Sltid", typeof(int));
            Columns.Add("Idopont", typeof(DateTime));
            Columns.Add("RegiTartal", typeof(string));

            int tablaid = 0;
            foreach (QuamenoDataSet.MLTRow mltRow in Vezerlo.QuamenoDS.MLT)
            {
                if (!String.Equals(mltRow.Tablanev.Trim(), table, StringComparison.OrdinalIgnoreCase))
                    continue;
                string mezonev = mltRow.Mezonev.Trim();
                if (fields != null && !fields.Contains(mezonev, StringComparer.OrdinalIgnoreCase))
                    continue;
                tablaid = mltRow.Tablaid;
                mezok[mezonev] = mltRow.Sltid;
            }

            // Nem naplózott táblánál nincs mit beolvasni: minden érték a mostani.
            if (mezok.Count > 0)
            {
                List<object> param = new List<object>();
                param.Add(tablaid);
                param.AddRange(mezok.Values.Cast<object>());

                DataTable naploDT = MyData.Lekerdezes(@"
                    SELECT HISTORY.Rekordid, HISTORYS.MltID, HISTORY.CreTime, HISTORYS.RegiTartal
                    FROM HISTORY
                         INNER JOIN HISTORYS ON HISTORYS.HistID = HISTORY.HistID
                    WHERE ISNULL(HISTORY.Sikertelen, 0) = 0 AND HISTORY.Esemeny = 'J' AND HISTORY.Tablaid = ? AND
                          HISTORYS.MltID IN (" + String.Join(",", mezok.Values.Select(x => "?").ToArray()) + @")
                    ORDER BY HISTORY.CreTime, HISTORY.HistID", param.ToArray());
                if (naploDT == null)
                {
                    hiba = "Sikertelen előzmény lekérdezés: " + table + (MyData.LastException != null ? "\n" + MyData.LastException : "");
                    return;
                }

                foreach (DataRow row in naploDT.Rows)
                    Rows.Add(row["Rekordid"], row["MltID"], row["CreTime"], row["RegiTartal"]);
            }

            index = new DataTableIndex(this, new string[] { "Rekordid", "Sltid" });
        }

        /// <summary>
        /// A tábla minden naplózott mezőjének naplója
        /// </summary>
        public HistoryDataTable(string table, ref string hiba) : this(table, null, ref hiba)
        {
        }

        /// <summary>
        /// A RekordID rekord mezőjének Ido-beli értéke (lásd az osztály leírását). A naplóból
        /// vett érték a current típusára alakítva jön (üres current esetén szövegként); a naplóban
        /// üresként tárolt érték DBNull.Value.
        /// </summary>
        /// <param name="field">A mező neve</param>
        /// <param name="current">A mező mostani értéke (null vagy DBNull, ha üres)</param>
        public object Ertek(string field, object current)
        {
            return Keres(RekordID, field, current);
        }

        /// <summary>
        /// Mint az Ertek, szövegként, a szélső szóközök nélkül; null, ha az érték üres.
        /// </summary>
        public string ErtekTrim(string field, object current)
        {
            return Szoveg(Keres(RekordID, field, current));
        }

        /// <summary>
        /// Mint az ErtekTrim, a rekordID rekordra (a RekordID nem változik).
        /// </summary>
        public string ErtekTrim(int rekordID, string field, object current)
        {
            return Szoveg(Keres(rekordID, field, current));
        }

        private object Keres(int rekordID, string field, object current)
        {
            int sltid;
            if (!mezok.TryGetValue(field, out sltid))
                return current;

            // A sorok időrendben jönnek, így az első Ido utáni módosítás a keresett.
            foreach (DataRow row in index.Sorok(rekordID, sltid))
                if (row["Idopont"] != DBNull.Value && (DateTime)row["Idopont"] > Ido)
                    return Konvertal(row["RegiTartal"], current);

            return current;
        }

        /// <summary>
        /// A naplóban szövegként tárolt érték a mostani érték típusára alakítva. A tárolt forma:
        /// szám tizedesponttal (12.50), logikai érték 1/0 (vagy True/False), dátum
        /// 'yyyy.MM.dd HH:mm:ss' (vagy ISO) alakban.
        /// </summary>
        private static object Konvertal(object regiTartal, object current)
        {
            if (regiTartal == DBNull.Value)
                return DBNull.Value;

            string szoveg = (string)regiTartal;
            if (current == null || current == DBNull.Value || current is string)
                return szoveg;

            Type tipus = current.GetType();
            if (tipus == typeof(bool))
                return szoveg.Trim() == "1" || (szoveg.Trim() != "0" && bool.Parse(szoveg.Trim()));
            if (tipus == typeof(DateTime))
                return DateTime.Parse(szoveg.Trim(), CultureInfo.InvariantCulture);
            if (tipus == typeof(char))
                return szoveg.Length > 0 ? szoveg[0] : ' ';
            return Convert.ChangeType(szoveg.Trim(), tipus, CultureInfo.InvariantCulture);
        }

        private static string Szoveg(object ertek)
        {
            if (ertek == null || ertek == DBNull.Value)
                return null;
            return ertek.ToString().Trim();
        }
    }
}
