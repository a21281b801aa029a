/*
 * These tests check the TipusEllenorzo validators, which take a value, a label and a ref message.
 * They return a bool and write the label plus a reason into the message. The Eset helper routes
 * each call through a delegate with a ref parameter, so one line asserts both the result and the
 * exact text. UresVagyNull works the other way round: it returns true when there is a problem. The
 * LehetUres variants take the value by ref and set it to null when it is empty.
 * DataTableTipusEllenoriz applies column specs row by row.
 */
using System;
using System.Data;
using Quameno.MyTools;
using Xunit;
using T = Quameno.MyTools.TipusEllenorzo;

namespace Quameno.Tesztek
{
    /// <summary>
    /// 13. TipusEllenorzo: az ellenőrzők eredménye és üzenete (hibaElo mindenhol "X")
    /// </summary>
    public class TipusEllenorzoTests
    {
        /// <summary>
        /// A dedicated delegate is needed because the lambdas take a ref parameter, which Func
        /// cannot express.
        /// </summary>
        delegate bool Ellenorzo(ref string hiba);

        /// <summary>
        /// Jó érték: true, a hiba érintetlen (null); rossz érték: false és az üzenet.
        /// </summary>
        static void Eset(string vartHiba, Ellenorzo e)
        {
            string hiba = null;
            // An expected message of null means the call must succeed and leave hiba untouched.
            Assert.Equal(vartHiba == null, e(ref hiba));
            Assert.Equal(vartHiba, hiba);
        }

        [Fact]
        public void UresEsHossz()
        {
            string hiba = null;
            // For UresVagyNull, true signals a problem: DBNull counts as empty.
            Assert.True(T.UresVagyNull(DBNull.Value, null, "X", ref hiba));
            Assert.Equal("X üres", hiba);
            hiba = null;
            // " 1" has length 2, which exceeds the maximum of 1, so the leading space counts and
            // is not trimmed before the length check.
            Assert.True(T.UresVagyNull(" 1", 1, "X", ref hiba));
            Assert.Equal("X túl hosszú", hiba);
            hiba = null;
            Assert.False(T.UresVagyNull("1", 1, "X", ref hiba));
            object ertek = "  ";
            // A value of only spaces counts as empty and is allowed. The value is set to null and
            // no message is written.
            Assert.False(T.UresVagyNullLehetUres(ref ertek, null, "X", ref hiba));
            Assert.Null(ertek);
            Assert.Null(hiba);
        }

        [Fact]
        public void EgeszTipusok()
        {
            Eset(null, (ref string h) => T.ByteTipus("255", "X", ref h));
            // 255 is the top of the byte range. 256 overflows, and -1 is reported as negative
            // rather than as out of range.
            Eset("X túl nagy szám", (ref string h) => T.ByteTipus("256", "X", ref h));
            Eset("X negatív", (ref string h) => T.ByteTipus("-1", "X", ref h));
            Eset("X nem egész szám", (ref string h) => T.ByteTipus("1.5", "X", ref h));
            Eset("X üres", (ref string h) => T.ByteTipus(null, "X", ref h));
            // This overload adds an inclusive minimum and maximum, here 10 and 20.
            Eset("X kisebb mint 10", (ref string h) => T.ByteTipus("9", 10, 20, "X", ref h));
            Eset("X nagyobb mint 20", (ref string h) => T.ByteTipus("21", 10, 20, "X", ref h));
            // The bool argument allows negatives. "-32769" is one below the Int16 minimum, and its
            // message is still "túl nagy szám".
            Eset(null, (ref string h) => T.Int16Tipus("32767", false, "X", ref h));
            Eset("X túl nagy szám", (ref string h) => T.Int16Tipus("-32769", true, "X", ref h));
            Eset("X negatív", (ref string h) => T.Int16Tipus("-5", false, "X", ref h));
            // The extra 3 is the maximum length, so four digits fail.
            Eset("X túl hosszú", (ref string h) => T.Int16Tipus("1234", false, 3, "X", ref h));
            Eset(null, (ref string h) => T.Int32Tipus("-2147483648", true, "X", ref h));
            // 2147483648 is one above the Int32 maximum.
            Eset("X túl nagy szám", (ref string h) => T.Int32Tipus("2147483648", false, "X", ref h));
            // Csak számjegy és elöl egy mínusz: a "+", a szóköz, a magányos "-" nem szám.
            Eset("X nem szám", (ref string h) => T.Int32Tipus("+5", false, "X", ref h));
            Eset("X nem szám", (ref string h) => T.Int32Tipus("1 000", false, "X", ref h));
            Eset("X nem szám", (ref string h) => T.Int32Tipus("-", true, "X", ref h));
            Eset("X nem szám", (ref string h) => T.Int32Tipus("12a", false, "X", ref h));
        }

        /// <summary>
        /// A határok az előjeles, tizedes értékre vonatkoznak.
        /// </summary>
        [Fact]
        public void HatarokElojellelEsTizedessel()
        {
            Eset(null, (ref string h) => T.Int16Tipus("-10", true, (short)-10, (short)10, "X", ref h));
            Eset("X kisebb mint -10", (ref string h) => T.Int16Tipus("-11", true, (short)-10, (short)10, "X", ref h));
            // Negatives are allowed here, but the minimum of 0 still rejects -5.
            Eset("X kisebb mint 0", (ref string h) => T.Int32Tipus("-5", true, 0, 10, "X", ref h));
            Eset(null, (ref string h) => T.Int32Tipus("10", true, 0, 10, "X", ref h));
            // A comma is accepted as the decimal separator, and 9.99 lies inside 0–10.
            Eset(null, (ref string h) => T.NumericTipus("9,99", false, null, null, 0m, 10m, "X", ref h));
            Eset("X nagyobb mint 10", (ref string h) => T.NumericTipus("10.01", false, null, null, 0m, 10m, "X", ref h));
            Eset("X kisebb mint -1", (ref string h) => T.MoneyTipus("-1.5", true, true, -1m, 1m, "X", ref h));
        }

        [Fact]
        public void LehetUresValtozatok()
        {
            object ures = "";
            Eset(null, (ref string h) => T.ByteTipusLehetUres(ref ures, "X", ref h));
            // An empty string passes and the value is replaced with null.
            Assert.Null(ures);
            object ertek = "x";
            Eset("X nem szám", (ref string h) => T.Int16TipusLehetUres(ref ertek, false, "X", ref h));
            ertek = "100";
            Eset("X nagyobb mint 99", (ref string h) => T.Int32TipusLehetUres(ref ertek, false, 1, 99, "X", ref h));
            ertek = " ";
            // A single space counts as empty and passes.
            Eset(null, (ref string h) => T.NumericTipusLehetUres(ref ertek, false, 2, 2, "X", ref h));
            ertek = "1.234";
            // Three decimals exceed the allowed two.
            Eset("X túl sok tizedes", (ref string h) => T.NumericTipusLehetUres(ref ertek, false, 2, 2, "X", ref h));
            ertek = DBNull.Value;
            Eset(null, (ref string h) => T.DatumTipusLehetUres(ref ertek, "X", ref h));
            ertek = "2023-02-29";
            // 2023 has no 29 February, so the date is invalid.
            Eset("X nem dátum", (ref string h) => T.DatumTipusLehetUres(ref ertek, "X", ref h));
        }

        [Fact]
        public void TizedesJegyekEsPenz()
        {
            // "123.450": 3 egész és 3 tizedes jegy (a záró nulla is számít).
            Eset(null, (ref string h) => T.NumericTipus("123.450", false, 3, 3, "X", ref h));
            Eset("X túl sok tizedes", (ref string h) => T.NumericTipus("123.450", false, 3, 2, "X", ref h));
            // "1234,5" has four integer digits, one more than the allowed three.
            Eset("X túl sok egész", (ref string h) => T.NumericTipus("1234,5", true, 3, 2, "X", ref h));
            // Zero allowed decimals means only whole numbers pass.
            Eset("X nem egész szám", (ref string h) => T.NumericTipus("1.5", false, 5, 0, "X", ref h));
            Eset("X negatív", (ref string h) => T.NumericTipus("-1.5", false, 5, 2, "X", ref h));
            // More than one decimal separator makes the value not a number, with either "." or
            // ",".
            Eset("X nem szám", (ref string h) => T.NumericTipus("1.2.3", false, null, null, "X", ref h));
            Eset("X nem szám", (ref string h) => T.NumericTipus("1,2,3", false, null, null, "X", ref h));
            // -922337203685477.5808 is the lowest SQL money value and passes. The same number
            // positive is one unit above the maximum and fails as "nem pénz".
            Eset(null, (ref string h) => T.MoneyTipus("-922337203685477.5808", true, true, "X", ref h));
            Eset(null, (ref string h) => T.MoneyTipus("12,5", false, true, "X", ref h));
            Eset("X nem pénz", (ref string h) => T.MoneyTipus("922337203685477.5808", false, true, "X", ref h));
            // Thirty-two digits are beyond the range of decimal, so this reports "túl nagy szám".
            Eset("X túl nagy szám", (ref string h) => T.MoneyTipus("99999999999999999999999999999999", false, false, "X", ref h));
            // With the third argument false only whole amounts are accepted.
            Eset("X nem egész szám", (ref string h) => T.MoneyTipus("12.5", false, false, "X", ref h));
        }

        [Fact]
        public void LogikaiEsDatum()
        {
            // BoolTipus: csak "0" és "1"; BoolTipus2: amit a bool.TryParse elfogad.
            Eset(null, (ref string h) => T.BoolTipus("0", "X", ref h));
            // Length is checked first, so "true" fails as too long before its value is looked at.
            Eset("X túl hosszú", (ref string h) => T.BoolTipus("true", "X", ref h));
            Eset("X nem igaz/hamis", (ref string h) => T.BoolTipus("2", "X", ref h));
            Eset(null, (ref string h) => T.BoolTipus2("False", "X", ref h));
            // bool.TryParse does not accept "1".
            Eset("X nem igaz/hamis", (ref string h) => T.BoolTipus2("1", "X", ref h));
            Eset(null, (ref string h) => T.DatumTipus("2024-02-29 13:45", "X", ref h));
            Eset("X nem dátum", (ref string h) => T.DatumTipus("2024-13-01", "X", ref h));
            Eset("X üres", (ref string h) => T.DatumTipus(" ", "X", ref h));
        }

        [Fact]
        public void DataTableOszlopok()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Nev");
            dt.Columns.Add("Db");
            dt.Columns.Add("Ar");
            dt.Columns.Add("Datum");
            // All cells are strings and are checked against the column specs.
            dt.Rows.Add("bármi", "3", "1 234,5", "2024-01-31");
            dt.Rows.Add("", "4", "12,50", "2024-02-29");
            TipusEllenorzo.DataColumnTipus nev = new TipusEllenorzo.DataColumnTipus("Nev", typeof(string));
            TipusEllenorzo.DataColumnTipus db = new TipusEllenorzo.DataColumnTipus("Db", typeof(int));
            TipusEllenorzo.DataColumnTipus datum = new TipusEllenorzo.DataColumnTipus("Datum", typeof(DateTime));
            // "1 234,5" passes the Ar spec of four integer and two decimal digits, so a space
            // between digit groups is accepted there.
            Eset(null, (ref string h) => T.DataTableTipusEllenoriz(dt, ref h, nev, db, datum, new TipusEllenorzo.DataColumnTipus("Ar", 4, 2, false)));
            // Az első hibánál megáll; a sorok 1-től számozva.
            Eset("A(z) \"Ar\" oszlop 1 sor túl sok egész", (ref string h) => T.DataTableTipusEllenoriz(dt, ref h, nev, new TipusEllenorzo.DataColumnTipus("Ar", 3, 2, false), db));
            // A spec naming a missing column fails with this message.
            Eset("Nem található a(z) \"Ev\" oszlop", (ref string h) => T.DataTableTipusEllenoriz(dt, ref h, nev, new TipusEllenorzo.DataColumnTipus("Ev", typeof(int))));
            dt.Rows[1]["Db"] = "-4";
            // Row 2 now holds "-4", which the int column spec rejects as negative.
            Eset("A(z) \"Db\" oszlop 2 sor negatív", (ref string h) => T.DataTableTipusEllenoriz(dt, ref h, nev, db));
            dt.Rows[1]["Datum"] = "2023-02-29";
            // Row 2's date is changed to a day that does not exist.
            Eset("A(z) \"Datum\" oszlop 2 sor nem dátum", (ref string h) => T.DataTableTipusEllenoriz(dt, ref h, datum));
        }
    }
}
