/*
 * Static checks for loosely typed values, such as form input or DataTable cells, against byte,
 * Int16, Int32, decimal, money, bool and DateTime rules. Each check reports failure by returning
 * false and writing a message into the ref hiba string, prefixed with the caller's hibaElo text.
 * Public methods first run UresVagyNull for emptiness and length. Numeric types then go through
 * the private TipusEllenoriz chain, where SzamEllenorzes checks sign, decimal point, digits and
 * bounds before a TryParse confirms the value fits the target type. The LehetUres variants accept
 * empty input by writing null back through their ref argument and returning true.
 * DataTableTipusEllenoriz runs the same checks over the rows of columns described by
 * DataColumnTipus values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;

namespace Quameno.MyTools
{
    /// <summary>
    /// Tipus ellenőrző függvények
    /// </summary>
    public static class TipusEllenorzo
    {
        /// <summary>
        /// Null vagy üres-e
        /// </summary>
        /// <param name="maxHossz">nincs ha null</param>
        public static bool UresVagyNull(object ertek, int? maxHossz, string hibaElo, ref string hiba)
        {
            // The by-value parameter is what gets passed by ref here, so the caller's variable is
            // never changed. With lehetUres false, the nulling branch does not run anyway.
            return UresVagyNull(ref ertek, maxHossz, hibaElo, ref hiba, false);
        }

        /// <summary>
        /// Lehet Null vagy üres-e
        /// </summary>
        /// <param name="maxHossz">nincs ha null</param>
        public static bool UresVagyNullLehetUres(ref object ertek, int? maxHossz, string hibaElo, ref string hiba)
        {
            return UresVagyNull(ref ertek, maxHossz, hibaElo, ref hiba, true);
        }

        /// <param name="maxHossz">nincs ha null</param>
        public static bool UresVagyNull(ref object ertek, int? maxHossz, string hibaElo, ref string hiba, bool lehetUres)
        {
            // The return value is inverted compared with the other checks: true means an error was
            // found. Null, DBNull and whitespace-only text all count as empty, so "  " trims to ""
            // and is treated as empty.
            if (ertek == null || ertek == DBNull.Value || ertek.ToString().Trim() == "")
            {
                if (lehetUres == false)
                {
                    hiba = hibaElo + " üres";
                    return true;
                }
                else
                {
                    // An empty value is accepted and normalised to null, so callers can test for
                    // null right after this returns false.
                    ertek = null;
                }
            }
            else
            {
                // Length is measured on the untrimmed text, so " 12" counts as 3 characters, and a
                // leading minus sign also counts. A null maxHossz skips the check because the
                // lifted comparison is false.
                if (maxHossz != null && ertek.ToString().Length > maxHossz)
                {
                    hiba = hibaElo + " túl hosszú";
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Byte típus-e
        /// </summary>
        public static bool ByteTipus(object szam, string hibaElo, ref string hiba)
        {
            return ByteTipus(szam, null, null, hibaElo, ref hiba);
        }

        /// <param name="minErtek">nincs ha null</param>
        /// <param name="maxErtek">nincs ha null</param>
        public static bool ByteTipus(object szam, byte? minErtek, byte? maxErtek, string hibaElo, ref string hiba)
        {
            // UresVagyNull returns true on failure, with hiba already set, so this maps that to a
            // false result.
            if (UresVagyNull(szam, null, hibaElo, ref hiba)) return false;
            // Byte values never allow a sign. The byte? bounds widen implicitly to the decimal?
            // parameters of TipusEllenoriz.
            return TipusEllenoriz(typeof(byte), szam, false, minErtek, maxErtek, hibaElo, ref hiba);
        }

        /// <summary>
        /// Lehet Byte típus-e
        /// </summary>
        public static bool ByteTipusLehetUres(ref object szam, string hibaElo, ref string hiba)
        {
            return ByteTipusLehetUres(ref szam, null, null, hibaElo, ref hiba);
        }

        /// <summary>
        /// Lehet Byte típus-e
        /// </summary>
        /// <param name="minErtek">nincs ha null</param>
        /// <param name="maxErtek">nincs ha null</param>
        public static bool ByteTipusLehetUres(ref object szam, byte? minErtek, byte? maxErtek, string hibaElo, ref string hiba)
        {
            if (UresVagyNullLehetUres(ref szam, null, hibaElo, ref hiba)) return false;
            // Null here can only mean UresVagyNullLehetUres accepted an empty value, so there is
            // nothing left to parse.
            if (szam == null) return true;
            return TipusEllenoriz(typeof(byte), szam, false, minErtek, maxErtek, hibaElo, ref hiba);
        }
        
        /// <summary>
        /// Int16 típus-e
        /// </summary>
        public static bool Int16Tipus(object szam, bool lehetNegativ, string hibaElo, ref string hiba)
        {
            return Int16Tipus(szam, lehetNegativ, null, hibaElo, ref hiba);
        }

        /// <param name="maxHossz">nincs ha null</param>
        public static bool Int16Tipus(object szam, bool lehetNegativ, int? maxHossz, string hibaElo, ref string hiba)
        {
            return Int16Tipus(szam, lehetNegativ, maxHossz, null, null, hibaElo, ref hiba);
        }

        /// <summary>
        /// Int16 típus-e
        /// </summary>
        /// <param name="minErtek">nincs ha null</param>
        /// <param name="maxErtek">nincs ha null</param>
        public static bool Int16Tipus(object szam, bool lehetNegativ, short? minErtek, short? maxErtek, string hibaElo, ref string hiba)
        {
            return Int16Tipus(szam, lehetNegativ, null, minErtek, maxErtek, hibaElo, ref hiba);
        }

        /// <summary>
        /// Int16 típus-e
        /// </summary>
        /// <param name="maxHossz">nincs ha null</param>
        /// <param name="minErtek">nincs ha null</param>
        /// <param name="maxErtek">nincs ha null</param>
        public static bool Int16Tipus(object szam, bool lehetNegativ, int? maxHossz, short? minErtek, short? maxErtek, string hibaElo, ref string hiba)
        {
            // maxHossz applies to the raw text before parsing, so "-123" with maxHossz 3 fails as
            // too long.
            if (UresVagyNull(szam, maxHossz, hibaElo, ref hiba)) return false;
            return TipusEllenoriz(typeof(Int16), szam, lehetNegativ, minErtek, maxErtek, hibaElo, ref hiba);
        }

        /// <summary>
        /// Lehet Int16 típus-e
        /// </summary>
        public static bool Int16TipusLehetUres(ref object szam, bool lehetNegativ, string hibaElo, ref string hiba)
        {
            return Int16TipusLehetUres(ref szam, lehetNegativ, null, null, hibaElo, ref hiba);
        }

        /// <summary>
        /// Lehet Int16 típus-e
        /// </summary>
        /// <param name="minErtek">nincs ha null</param>
        /// <param name="maxErtek">nincs ha null</param>
        public static bool Int16TipusLehetUres(ref object szam, bool lehetNegativ, int? minErtek, int? maxErtek, string hibaElo, ref string hiba)
        {
            // Unlike Int16Tipus, the bounds here are int?. A bound outside the short range is
            // accepted, but Int16.TryParse still rejects values that do not fit in Int16.
            if (UresVagyNullLehetUres(ref szam, null, hibaElo, ref hiba)) return false;
            if (szam == null) return true;
            return TipusEllenoriz(typeof(Int16), szam, lehetNegativ, minErtek, maxErtek, hibaElo, ref hiba);
        }

        /// <summary>
        /// Int32 típus-e
        /// </summary>
        public static bool Int32Tipus(object szam, bool lehetNegativ, string hibaElo, ref string hiba)
        {
            return Int32Tipus(szam, lehetNegativ, null, hibaElo, ref hiba);
        }

        /// <param name="maxHossz">nincs ha null</param>
        public static bool Int32Tipus(object szam, bool lehetNegativ, int? maxHossz, string hibaElo, ref string hiba)
        {
            return Int32Tipus(szam, lehetNegativ, maxHossz, null, null, hibaElo, ref hiba);
        }

        /// <summary>
        /// Int32 típus-e
        /// </summary>
        /// <param name="minErtek">nincs ha null</param>
        /// <param name="maxErtek">nincs ha null</param>
        public static bool Int32Tipus(object szam, bool lehetNegativ, int? minErtek, int? maxErtek, string hibaElo, ref string hiba)
        {
            return Int32Tipus(szam, lehetNegativ, null, minErtek, maxErtek, hibaElo, ref hiba);
        }

        /// <summary>
        /// Int32 típus-e
        /// </summary>
        /// <param name="maxHossz">nincs ha null</param>
        /// <param name="minErtek">nincs ha null</param>
        /// <param name="maxErtek">nincs ha null</param>
        public static bool Int32Tipus(object szam, bool lehetNegativ, int? maxHossz, int? minErtek, int? maxErtek, string hibaElo, ref string hiba)
        {
            if (UresVagyNull(szam, maxHossz, hibaElo, ref hiba)) return false;
            // Steps run in order: emptiness and length, then format and bounds in SzamEllenorzes,
            // then int.TryParse for overflow.
            return TipusEllenoriz(typeof(int), szam, lehetNegativ, minErtek, maxErtek, hibaElo, ref hiba);
        }

        /// <summary>
        /// Lehet Int32 típus-e
        /// </summary>
        public static bool Int32TipusLehetUres(ref object szam, bool lehetNegativ, string hibaElo, ref string hiba)
        {
            return Int32TipusLehetUres(ref szam, lehetNegativ, null, null, hibaElo, ref hiba);
        }

        /// <summary>
        /// Lehet Int32 típus-e
        /// </summary>
        /// <param name="minErtek">nincs ha null</param>
        /// <param name="maxErtek">nincs ha null</param>
        public static bool Int32TipusLehetUres(ref object szam, bool lehetNegativ, int? minErtek, int? maxErtek, string hibaElo, ref string hiba)
        {
            if (UresVagyNullLehetUres(ref szam, null, hibaElo, ref hiba)) return false;
            if (szam == null) return true;
            return TipusEllenoriz(typeof(int), szam, lehetNegativ, minErtek, maxErtek, hibaElo, ref hiba);
        }
        
        /// <summary>
        /// Numeric típus-e
        /// </summary>
        /// <param name="maxEgesz">nincs ha null</param>
        /// <param name="maxTizedes">nincs ha null</param>
        public static bool NumericTipus(object szam, bool lehetNegativ, int? maxEgesz, int? maxTizedes, string hibaElo, ref string hiba)
        {
            return NumericTipus(szam, lehetNegativ, maxEgesz, maxTizedes, null, null, hibaElo, ref hiba);
        }

        /// <summary>
        /// Numeric típus-e
        /// </summary>
        /// <param name="maxEgesz">nincs ha null</param>
        /// <param name="maxTizedes">nincs ha null</param>
        /// <param name="minErtek">nincs ha null</param>
        /// <param name="maxErtek">nincs ha null</param>
        public static bool NumericTipus(object szam, bool lehetNegativ, int? maxEgesz, int? maxTizedes, decimal? minErtek, decimal? maxErtek, string hibaElo, ref string hiba)
        {
            // There is no text length limit here. Digit counts are checked instead through
            // maxEgesz and maxTizedes in the decimal branch of TipusEllenoriz.
            if (UresVagyNull(szam, null, hibaElo, ref hiba)) return false;
            return TipusEllenoriz(typeof(decimal), szam, lehetNegativ, maxEgesz, maxTizedes, minErtek, maxErtek, hibaElo, ref hiba);
        }

        /// <summary>
        /// Lehet Numeric típus-e
        /// </summary>
        /// <param name="maxEgesz">nincs ha null</param>
        /// <param name="maxTizedes">nincs ha null</param>
        public static bool NumericTipusLehetUres(ref object szam, bool lehetNegativ, int? maxEgesz, int? maxTizedes, string hibaElo, ref string hiba)
        {
            return NumericTipusLehetUres(ref szam, lehetNegativ, maxEgesz, maxTizedes, null, null, hibaElo, ref hiba);
        }

        /// <summary>
        /// Lehet Numeric típus-e
        /// </summary>
        /// <param name="maxEgesz">nincs ha null</param>
        /// <param name="maxTizedes">nincs ha null</param>
        /// <param name="minErtek">nincs ha null</param>
        /// <param name="maxErtek">nincs ha null</param>
        public static bool NumericTipusLehetUres(ref object szam, bool lehetNegativ, int? maxEgesz, int? maxTizedes, decimal? minErtek, decimal? maxErtek, string hibaElo, ref string hiba)
        {
            if (UresVagyNullLehetUres(ref szam, null, hibaElo, ref hiba)) return false;
            // Null after the emptiness check means the value was empty and allowed.
            if (szam == null) return true;
            return TipusEllenoriz(typeof(decimal), szam, lehetNegativ, maxEgesz, maxTizedes, minErtek, maxErtek, hibaElo, ref hiba);
        }

        /// <summary>
        /// Bool típus-e
        /// </summary>
        public static bool BoolTipus(object ertek, string hibaElo, ref string hiba)
        {
            // Only "0" or "1" is accepted, after trimming. maxHossz 1 runs against the untrimmed
            // text first, so "10" or a boolean whose ToString gives "True" fails as too long
            // before the 0/1 test.
            if (UresVagyNull(ertek, 1, hibaElo, ref hiba)) return false;
            if (ertek.ToString().Trim() != "0" && ertek.ToString().Trim() != "1")
            {
                hiba = hibaElo + " nem igaz/hamis";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Bool típus-e
        /// </summary>
        public static bool BoolTipus2(object ertek, string hibaElo, ref string hiba)
        {
            if (UresVagyNull(ertek, null, hibaElo, ref hiba)) return false;
            // Unlike BoolTipus, this relies on bool.TryParse, which accepts "True" or "false" text
            // in any letter case but not "0" or "1".
            return TipusEllenoriz(typeof(bool), ertek, hibaElo, ref hiba);
        }

        /// <summary>
        /// Money típus-e
        /// </summary>
        public static bool MoneyTipus(object szam, bool lehetNegativ, bool lehetTizedes, string hibaElo, ref string hiba)
        {
            return MoneyTipus(szam, lehetNegativ, lehetTizedes, null, null, hibaElo, ref hiba);
        }

        /// <summary>
        /// Money típus-e
        /// </summary>
        /// <param name="minErtek">nincs ha null</param>
        /// <param name="maxErtek">nincs ha null</param>
        public static bool MoneyTipus(object szam, bool lehetNegativ, bool lehetTizedes, decimal? minErtek, decimal? maxErtek, string hibaElo, ref string hiba)
        {
            if (UresVagyNull(szam, null, hibaElo, ref hiba)) return false;

            // SzamEllenorzes checks sign, decimal point, digits and bounds first. Parsing and the
            // money range check come afterwards.
            if (!SzamEllenorzes(szam.ToString(), lehetNegativ, lehetTizedes, minErtek, maxErtek, hibaElo, ref hiba)) return false;

            decimal Ertek;
            Ertek = 0;
            // Commas are turned into dots and parsed under the invariant culture, so "1,5" and
            // "1.5" both give 1.5. This fails only when the digits exceed the decimal range, hence
            // the "too big" message.
            if (!decimal.TryParse(szam.ToString().Replace(",", "."), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out Ertek))
            {
                hiba = hibaElo + " túl nagy szám";
                return false;
            }

            try
            {
                // The instance is discarded; its construction throws when the value lies outside
                // the SQL money range of about ±922 trillion, which the catch reports.
                SqlMoney money = new SqlMoney(Ertek);
            }
            catch
            {
                hiba = hibaElo + " nem pénz";
                return false;
            }

            return true;
        }

        /// <summary>
        /// DateTime típus-e
        /// </summary>
        public static bool DatumTipus(object datum, string hibaElo, ref string hiba)
        {
            if (UresVagyNull(datum, null, hibaElo, ref hiba)) return false;
            // DateTime.TryParse uses the current culture, so the accepted date formats depend on
            // the thread's culture settings.
            return TipusEllenoriz(typeof(DateTime), datum, hibaElo, ref hiba);
        }

        /// <summary>
        /// Lehet DateTime típus-e
        /// </summary>
        public static bool DatumTipusLehetUres(ref object datum, string hibaElo, ref string hiba)
        {
            if (UresVagyNullLehetUres(ref datum, null, hibaElo, ref hiba)) return false;
            if (datum == null) return true;
            return TipusEllenoriz(typeof(DateTime), datum, hibaElo, ref hiba);
        }

        private static bool TipusEllenoriz(Type tipus, object ertek, string hibaElo, ref string hiba)
        {
            // This overload disallows negatives and passes no bounds. DataTableTipusEllenoriz uses
            // it for non-decimal columns, so negative Int16 or int cells are rejected there.
            return TipusEllenoriz(tipus, ertek, false, null, null, hibaElo, ref hiba);
        }

        /// <param name="minErtek">nincs ha null</param>
        /// <param name="maxErtek">nincs ha null</param>
        private static bool TipusEllenoriz(Type tipus, object ertek, bool lehetNegativ, decimal? minErtek, decimal? maxErtek, string hibaElo, ref string hiba)
        {
            // Supplies null digit limits, so the decimal branch skips its integer-digit and
            // fraction-digit checks when reached through this overload.
            return TipusEllenoriz(tipus, ertek, lehetNegativ, null, null, minErtek, maxErtek, hibaElo, ref hiba);
        }

        /// <param name="maxEgesz">nincs ha null</param>
        /// <param name="maxTizedes">nincs ha null</param>
        /// <param name="minErtek">nincs ha null</param>
        /// <param name="maxErtek">nincs ha null</param>
        private static bool TipusEllenoriz(Type tipus, object ertek, bool lehetNegativ, int? maxEgesz, int? maxTizedes, decimal? minErtek, decimal? maxErtek, string hibaElo, ref string hiba)
        {
            // Dispatch is by exact Type equality. Any type not listed below fails with the "nem
            // lekezelt típus" message.
            if (tipus == typeof(byte))
            {
                // SzamEllenorzes only checks format and bounds, so "300" passes it. byte.TryParse
                // then fails and reports "túl nagy szám".
                if (!SzamEllenorzes(ertek.ToString(), false, false, minErtek, maxErtek, hibaElo, ref hiba)) return false;

                byte Ertek = 0;
                if (!byte.TryParse(ertek.ToString(), out Ertek))
                {
                    hiba = hibaElo + " túl nagy szám";
                    return false;
                }
            }
            else if (tipus == typeof(Int16))
            {
                if (!SzamEllenorzes(ertek.ToString(), lehetNegativ, false, minErtek, maxErtek, hibaElo, ref hiba)) return false;

                Int16 Ertek = 0;
                // SzamEllenorzes has already limited the text to an optional minus sign and
                // digits, so a TryParse failure here means the value is out of Int16 range.
                if (!Int16.TryParse(ertek.ToString(), out Ertek))
                {
                    hiba = hibaElo + " túl nagy szám";
                    return false;
                }
            }
            else if (tipus == typeof(int))
            {
                if (!SzamEllenorzes(ertek.ToString(), lehetNegativ, false, minErtek, maxErtek, hibaElo, ref hiba)) return false;

                int Ertek = 0;
                if (!int.TryParse(ertek.ToString(), out Ertek))
                {
                    hiba = hibaElo + " túl nagy szám";
                    return false;
                }
            }
            else if (tipus == typeof(decimal))
            {
                // A decimal point is allowed unless maxTizedes is exactly 0. A null maxTizedes
                // means unlimited.
                if (!SzamEllenorzes(ertek.ToString(), lehetNegativ, (maxTizedes == null || maxTizedes > 0), minErtek, maxErtek, hibaElo, ref hiba)) return false;

                decimal Ertek;
                Ertek = 0;
                if (!decimal.TryParse(ertek.ToString().Replace(",", "."), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out Ertek))
                {
                    hiba = hibaElo + " túl nagy szám";
                    return false;
                }

                // Scale keeps the decimal's own digit count after the point, including trailing
                // zeros. For example, "12.340" gives scale 3 and precision 5, so it counts 2
                // integer digits and 3 fraction digits.
                SqlDecimal numeric = new SqlDecimal(Ertek);
                int NumericTizedesek = numeric.Scale;
                // Comparing with a null maxTizedes is false, so a missing limit never fails.
                if (NumericTizedesek > maxTizedes)
                {
                    hiba = hibaElo + " túl sok tizedes";
                    return false;
                }
                int NumericEgeszek = numeric.Precision - numeric.Scale;
                // A null maxEgesz likewise skips this check through the lifted comparison.
                if (NumericEgeszek > maxEgesz)
                {
                    hiba = hibaElo + " túl sok egész";
                    return false;
                }
            }
            else if (tipus == typeof(DateTime))
            {
                DateTime Ertek;
                Ertek = new DateTime();
                // The parsed value is discarded. Only whether the text parses under the current
                // culture matters.
                if (!DateTime.TryParse(ertek.ToString(), out Ertek))
                {
                    hiba = hibaElo + " nem dátum";
                    return false;
                }
            }
            else if (tipus == typeof(bool))
            {
                bool Ertek = false;
                // The parsed value is discarded. Only whether bool.TryParse accepts the text
                // matters.
                if (!bool.TryParse(ertek.ToString(), out Ertek))
                {
                    hiba = hibaElo + " nem igaz/hamis";
                    return false;
                }
            }
            else
            {
                hiba = hibaElo + " nem lekezelt típus";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Szám ellenőrzés
        /// </summary>
        /// <param name="minErtek">nincs ha null</param>
        /// <param name="maxErtek">nincs ha null</param>
        private static bool SzamEllenorzes(string szam, bool lehetNegativ, bool lehetTizedes, decimal? minErtek, decimal? maxErtek, string hibaElo, ref string hiba)
        {
            // The untouched text is kept for the bounds conversion, because szam loses its sign
            // and decimal point below.
            string eredeti = szam;
            // Length > 1 keeps a lone "-" from being treated as a sign, so it reaches the digit
            // loop and fails as "nem szám".
            if (szam.Length > 1 && szam[0] == '-')
            {
                if (!lehetNegativ)
                {
                    hiba = hibaElo + " negatív";
                    return false;
                }
                // The sign is dropped here, so the digit checks see only the unsigned digits.
                szam = szam.Substring(1);
            }

            // Comma and dot both count as the decimal separator. Replace keeps the length, so
            // position p is also valid in the original string.
            int p = szam.Replace(",", ".").IndexOf('.');
            if (p != -1)
            {
                if (!lehetTizedes)
                {
                    hiba = hibaElo + " nem egész szám";
                    return false;
                }
                szam = szam.Remove(p, 1);
                // Only the first separator is removed. "1.2.3" becomes "12.3" and fails here.
                // "1,2,3" becomes "12,3" and fails in the digit loop instead.
                if (szam.Contains('.'))
                {
                    hiba = hibaElo + " nem szám";
                    return false;
                }
            }

            // At this point only digits should remain. Any space, plus sign or letter fails.
            foreach (char c in szam)
            {
                if (!char.IsDigit(c))
                {
                    hiba = hibaElo + " nem szám";
                    return false;
                }
            }

            // Bounds are checked only when at least one is given. The original text keeps its
            // sign, so "-1,5" converts to -1.5 and fails a minErtek of 0 with "kisebb mint 0".
            if (minErtek != null || maxErtek != null)
            {
                decimal mennyiseg = Convert.ToDecimal(eredeti.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
                if (minErtek != null && mennyiseg < minErtek)
                {
                    hiba = hibaElo + " kisebb mint " + minErtek;
                    return false;
                }
                if (maxErtek != null && mennyiseg > maxErtek)
                {
                    hiba = hibaElo + " nagyobb mint " + maxErtek;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Adatoszlopok típus ellenőrzése
        /// </summary>
        public static bool DataTableTipusEllenoriz(DataTable dt, ref string hiba, params DataColumnTipus[] dataColumnTipusok)
        {
            // Columns are processed in argument order, and the first failure stops the whole check
            // with its message in hiba.
            foreach (DataColumnTipus dataColumnTipus in dataColumnTipusok)
            {
                if (!dt.Columns.Contains(dataColumnTipus.oszlopNev))
                {
                    hiba = "Nem található a(z) \"" + dataColumnTipus.oszlopNev + "\" oszlop";
                    return false;
                }
                // String columns only need to exist; their values are not checked.
                if (dataColumnTipus.tipus == typeof(string)) continue;
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    object ertek = dt.Rows[i][dataColumnTipus.oszlopNev];
                    // The row number in the message is 1-based, so the first row is reported as
                    // row 1.
                    string hibaElo = "A(z) \"" + dataColumnTipus.oszlopNev + "\" oszlop " + (i + 1) + " sor";
                    if (dataColumnTipus.tipus == typeof(decimal))
                    {
                        // Spaces are removed first, so grouped text such as "1 234,5" becomes
                        // "1234.5" before NumericTipus. Cells of other types go straight to
                        // TipusEllenoriz without the emptiness check.
                        if (!NumericTipus(ertek.ToString().Replace(" ", "").Replace(',', '.'), dataColumnTipus.lehetNegativ, dataColumnTipus.maxEgesz, dataColumnTipus.maxTizedes, hibaElo, ref hiba)) return false;
                    }
                    else if (!TipusEllenoriz(dataColumnTipus.tipus, ertek, hibaElo, ref hiba)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Describes one column to check. maxEgesz, maxTizedes and lehetNegativ are used only when
        /// tipus is decimal.
        /// </summary>
        public struct DataColumnTipus
        {
            public string oszlopNev;
            public Type tipus;
            public int? maxEgesz;
            public int? maxTizedes;
            public bool lehetNegativ;

            /// <summary>
            /// For non-decimal columns. Digit limits stay null and negatives are disallowed.
            /// </summary>
            public DataColumnTipus(string oszlopNev, Type tipus)
            {
                this.oszlopNev = oszlopNev;
                this.tipus = tipus;
                maxEgesz = null;
                maxTizedes = null;
                lehetNegativ = false;
            }
            
            /// <summary>
            /// Always sets the type to decimal; a null digit limit leaves that digit count
            /// unchecked.
            /// </summary>
            public DataColumnTipus(string oszlopNev, int? maxEgesz, int? maxTizedes, bool lehetNegativ)
            {
                this.oszlopNev = oszlopNev;
                this.tipus = typeof(decimal);
                this.maxEgesz = maxEgesz;
                this.maxTizedes = maxTizedes;
                this.lehetNegativ = lehetNegativ;
            }
        }
    }
}
