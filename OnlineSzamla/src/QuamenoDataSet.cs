/*
 * Two hand-built typed tables, CEG and MLT, are read from SQL Server here, along with their typed
 * row classes. The QuamenoDataSet constructor creates both tables and adds them to Tables. Each
 * table's NewRowFromBuilder override makes NewRow and SqlDataAdapter.Fill produce CEGRow or
 * MLTRow, and the typed indexers and casts depend on that. Both CEGTableAdapter.Fill and
 * MLTTableAdapter.Fill go through MLTTableAdapter.Tolt, which empties the table and then fills it
 * from the settings connection string. CEGRow getters throw on DBNull, so callers check the
 * matching IsXNull method first.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Quameno
{
    /// <summary>
    /// A program típusos DataSet-je (kézzel írva, a használt tagokra szűkítve): a saját cég adatai
    /// (CEG, egy sor) és a mezőlista (MLT), amelyből a változásnapló (HISTORY/HISTORYS)
    /// mezőazonosítói olvashatók.
    /// </summary>
    [DesignerCategory("code")]
    public partial class QuamenoDataSet : DataSet
    {
        public CEGDataTable CEG { get; } = new CEGDataTable();

        public MLTDataTable MLT { get; } = new MLTDataTable();

        public QuamenoDataSet()
        {
            DataSetName = "QuamenoDataSet";
            // A DataTable can belong to only one DataSet, so each QuamenoDataSet gets its own CEG
            // and MLT instances from the property initializers.
            Tables.Add(CEG);
            Tables.Add(MLT);
        }

        /// <summary>
        /// A cég adatai, a CEG tábla oszlopai a tábla sorrendjében (a KoztertpNv a KOZTERTP
        /// táblából). A kötelező (NOT NULL) oszlopok: CegID, KoztertpID, Penzforgal, Kisadozo,
        /// TokenOk, Eszamla; a többi lehet üres, ezek típusos olvasása üres értéknél
        /// StrongTypingException-t dob (előtte IsXNull()).
        /// </summary>
        public partial class CEGDataTable : DataTable, IEnumerable
        {
            // Oszlopnév:típus (s: string, i: int, d: DateTime, b: bool), az AddCEGRow sorrendjében
            const string oszlopok = "Cegkod:s Rovidnev:s Cegjegyzek:s CegID:i Aktdatum:d Zartev:i Irsz:s Varos:s Kerulet:s KozterNev:s " +
                "Hazszam:s Epulet:s Lepcsohaz:s Szint:s Adoszam:s Ajto:s KozAdoszam:s Telefon:s Fax:s Email:s Honlap:s cegnev:s Cegnev2:s " +
                "Utca:s KoztertpNv:s Bankszamla:s Bank:s KoztertpID:i VarosID:i Statjel:s Kamarai:s Ugyvezeto:s Kapcsnev:s Postairsz:s " +
                "Postavaros:s Postacim:s Jovedeki:s OrszagID:i CsAzon:s Tevekenyseg:s Teaor:s Megye:s Logo:s Dokpath:s Szlalablec:s " +
                "Penzforgal:b Kisadozo:b Kepviselo:s TokenOk:b NavEmail:s OnSzlaTnev:s OnSzlaPass:s OnSzlaKey:s OnSzlaCky:s OtSzlaTnev:s " +
                "OtSzlaPass:s OtSzlaKey:s OtSzlaCky:s Hrsz:s Penznem:s Nyelv:s Iban:s Swift:s Eszamla:b Megjegyzes:s Verzio:s Gln:s " +
                "Telephely:s Cegforma:s Afakor:s Konyvelo:s Mobil:s";

            public CEGDataTable()
            {
                TableName = "CEG";
                // Each "Name:t" token is split on the colon, so "CegID:i" gives ["CegID", "i"] and
                // an int column. The code checks "s", "i" and "d" in turn, and any other letter
                // gives a bool column. Column order follows the string, which is the order
                // AddCEGRow relies on.
                foreach (string[] oszlop in oszlopok.Split(' ').Select(x => x.Split(':')))
                {
                    DataColumn column = Columns.Add(oszlop[0], oszlop[1] == "s" ? typeof(string) : oszlop[1] == "i" ? typeof(int) : oszlop[1] == "d" ? typeof(DateTime) : typeof(bool));
                    // Bool columns are NOT NULL with a default of false. A new row that is given
                    // no value gets false, so the bool getters on it do not throw.
                    if (oszlop[1] == "b")
                    {
                        column.AllowDBNull = false;
                        column.DefaultValue = false;
                    }
                }
                // Because CegID is unique, a second row with an existing CegID, whether added or
                // filled, throws a ConstraintException.
                Columns["CegID"].AllowDBNull = false;
                Columns["CegID"].Unique = true;
                // The default of 0 lets a row added without a KoztertpID value still pass the NOT
                // NULL rule.
                Columns["KoztertpID"].AllowDBNull = false;
                Columns["KoztertpID"].DefaultValue = 0;
            }

            public CEGRow this[int index]
            {
                // The cast holds because NewRowFromBuilder creates every row of this table as a
                // CEGRow.
                get { return (CEGRow)Rows[index]; }
            }

            /// <summary>
            /// Új sor az oszlopok sorrendjében megadott értékekkel (null: üres)
            /// </summary>
            public CEGRow AddCEGRow(params object[] ertekek)
            {
                CEGRow row = (CEGRow)NewRow();
                // ItemArray is positional, so values must follow the order of the oszlopok string.
                // Each null becomes DBNull, for example AddCEGRow("K1", null) leaves Rovidnev
                // empty. If a NOT NULL column such as CegID receives null, Rows.Add rejects the
                // row.
                row.ItemArray = ertekek.Select(x => x ?? DBNull.Value).ToArray();
                Rows.Add(row);
                return row;
            }

            public IEnumerator GetEnumerator()
            {
                // This lets foreach over the table yield its rows directly, and callers cast each
                // item to CEGRow.
                return Rows.GetEnumerator();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                // SqlDataAdapter.Fill and NewRow both create rows through this method, so every
                // row is a CEGRow.
                return new CEGRow(builder);
            }

            protected override Type GetRowType()
            {
                // This reports the row type to DataTable internals so that it matches
                // NewRowFromBuilder.
                return typeof(CEGRow);
            }
        }

        /// <summary>
        /// A mezőlista: minden naplózott tábla minden mezőjének egy sora. Sltid a mező azonosítója
        /// (HISTORYS.MltID), Tablaid a tábla azonosítója (HISTORY.Tablaid), Tablanev és Mezonev a
        /// tábla és a mező neve.
        /// </summary>
        public partial class MLTDataTable : DataTable, IEnumerable
        {
            public MLTDataTable()
            {
                TableName = "MLT";
                // The Sltid column is kept as a property so callers can refer to it without
                // looking it up by name.
                SltidColumn = Columns.Add("Sltid", typeof(int));
                Columns.Add("Tablaid", typeof(int));
                Columns.Add("Tablanev", typeof(string));
                Columns.Add("Mezonev", typeof(string));
                // Every MLT column is NOT NULL, which is why the MLTRow getters cast without a
                // null check.
                foreach (DataColumn column in Columns) column.AllowDBNull = false;
            }

            public DataColumn SltidColumn { get; }

            public IEnumerator GetEnumerator()
            {
                return Rows.GetEnumerator();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                // Rows built here are MLTRow, so the casts on Rows and on enumerated items
                // succeed.
                return new MLTRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MLTRow);
            }
        }

        public partial class CEGRow : DataRow
        {
            internal CEGRow(DataRowBuilder rb) : base(rb)
            {
            }

            /// <summary>
            /// Egy oszlop típusos értéke; üres értéknél StrongTypingException, mint a tervezőnél
            /// </summary>
            private T Ertek<T>(string oszlop)
            {
                // The check comes first because casting DBNull to string or int would fail with a
                // less telling InvalidCastException.
                if (IsNull(oszlop))
                    throw new StrongTypingException("The value for column '" + oszlop + "' in table 'CEG' is DBNull.", null);
                // For value types this is an unboxing cast, so T must match the column's type
                // exactly, for example int for CegID.
                return (T)this[oszlop];
            }

            public string Cegkod { get { return Ertek<string>("Cegkod"); } }
            public string Irsz { get { return Ertek<string>("Irsz"); } }
            public string Varos { get { return Ertek<string>("Varos"); } }
            public string KozterNev { get { return Ertek<string>("KozterNev"); } }
            public string Hazszam { get { return Ertek<string>("Hazszam"); } }
            public string Epulet { get { return Ertek<string>("Epulet"); } }
            public string Lepcsohaz { get { return Ertek<string>("Lepcsohaz"); } }
            public string Szint { get { return Ertek<string>("Szint"); } }
            public string Ajto { get { return Ertek<string>("Ajto"); } }
            public string KozAdoszam { get { return Ertek<string>("KozAdoszam"); } }
            public string cegnev { get { return Ertek<string>("cegnev"); } }
            public string Utca { get { return Ertek<string>("Utca"); } }
            public string KoztertpNv { get { return Ertek<string>("KoztertpNv"); } }
            public int KoztertpID { get { return Ertek<int>("KoztertpID"); } }
            public string Jovedeki { get { return Ertek<string>("Jovedeki"); } }
            public bool Penzforgal { get { return Ertek<bool>("Penzforgal"); } }
            public bool Kisadozo { get { return Ertek<bool>("Kisadozo"); } }
            public string OtSzlaTnev { get { return Ertek<string>("OtSzlaTnev"); } }
            public string OtSzlaPass { get { return Ertek<string>("OtSzlaPass"); } }
            public string OtSzlaKey { get { return Ertek<string>("OtSzlaKey"); } }
            public string OtSzlaCky { get { return Ertek<string>("OtSzlaCky"); } }

            public string Adoszam
            {
                get { return Ertek<string>("Adoszam"); }
                // The setters write straight to the column. The OnSzla values are the fields this
                // class can change, together with Adoszam.
                set { this["Adoszam"] = value; }
            }

            public string OnSzlaTnev
            {
                get { return Ertek<string>("OnSzlaTnev"); }
                set { this["OnSzlaTnev"] = value; }
            }

            public string OnSzlaPass
            {
                get { return Ertek<string>("OnSzlaPass"); }
                set { this["OnSzlaPass"] = value; }
            }

            public string OnSzlaKey
            {
                get { return Ertek<string>("OnSzlaKey"); }
                set { this["OnSzlaKey"] = value; }
            }

            public string OnSzlaCky
            {
                get { return Ertek<string>("OnSzlaCky"); }
                set { this["OnSzlaCky"] = value; }
            }

            /// <summary>
            /// These checks are the way to avoid the exception the getters throw on nullable
            /// columns.
            /// </summary>
            public bool IsCegkodNull() { return IsNull("Cegkod"); }
            public bool IsEpuletNull() { return IsNull("Epulet"); }
            public bool IsLepcsohazNull() { return IsNull("Lepcsohaz"); }
            public bool IsSzintNull() { return IsNull("Szint"); }
            public bool IsAjtoNull() { return IsNull("Ajto"); }
            public bool IsKozAdoszamNull() { return IsNull("KozAdoszam"); }
            /// <summary>
            /// These store DBNull directly, because the typed properties have no way to clear a
            /// value.
            /// </summary>
            public void SetKozAdoszamNull() { this["KozAdoszam"] = DBNull.Value; }
            public void SetOtSzlaTnevNull() { this["OtSzlaTnev"] = DBNull.Value; }
            public void SetOtSzlaPassNull() { this["OtSzlaPass"] = DBNull.Value; }
            public void SetOtSzlaKeyNull() { this["OtSzlaKey"] = DBNull.Value; }
            public void SetOtSzlaCkyNull() { this["OtSzlaCky"] = DBNull.Value; }
        }

        public partial class MLTRow : DataRow
        {
            internal MLTRow(DataRowBuilder rb) : base(rb)
            {
            }

            /// <summary>
            /// The direct casts rely on the NOT NULL rule set in the MLTDataTable constructor.
            /// </summary>
            public int Sltid { get { return (int)this["Sltid"]; } }
            public int Tablaid { get { return (int)this["Tablaid"]; } }
            public string Tablanev { get { return (string)this["Tablanev"]; } }
            public string Mezonev { get { return (string)this["Mezonev"]; } }
        }
    }
}

namespace Quameno.QuamenoDataSetTableAdapters
{
    /// <summary>
    /// A CEG tábla betöltője: a cég sora(i) a Properties.Settings.Default.QuamenoConnectionString
    /// kapcsolaton (a MyData.Kapcsolodas által elmentett SqlClient formájú kapcsolati szöveg).
    /// </summary>
    [DesignerCategory("code")]
    public partial class CEGTableAdapter : Component
    {
        /// <summary>
        /// A tábla feltöltése (előtte kiürítése); a betöltött sorok száma. A közterület típus
        /// neve a KOZTERTP táblából jön, a többi oszlop a CEG tábláé.
        /// </summary>
        public virtual int Fill(QuamenoDataSet.CEGDataTable dataTable)
        {
            // The LEFT JOIN keeps a CEG row whose KoztertpID has no KOZTERTP match, and its
            // KoztertpNv is then DBNull. Reading KoztertpNv on such a row throws
            // StrongTypingException. The adapter maps result columns to table columns by name, so
            // the SELECT order does not have to match oszlopok.
            return MLTTableAdapter.Tolt(dataTable, @"
                SELECT
                       CEG.Cegkod, CEG.Rovidnev, CEG.Cegjegyzek, CEG.CegID, CEG.Aktdatum, CEG.Zartev,
                       CEG.Irsz, CEG.Varos, CEG.Kerulet, CEG.KozterNev, CEG.Hazszam, CEG.Epulet,
                       CEG.Lepcsohaz, CEG.Szint, CEG.Adoszam, CEG.Ajto, CEG.KozAdoszam, CEG.Telefon, CEG.Fax,
                       CEG.Email, CEG.Honlap, CEG.cegnev, CEG.Cegnev2, CEG.Utca, KOZTERTP.KoztertpNv,
                       CEG.Bankszamla, CEG.Bank, CEG.KoztertpID, CEG.VarosID, CEG.Statjel, CEG.Kamarai,
                       CEG.Ugyvezeto, CEG.Kapcsnev, CEG.Postairsz, CEG.Postavaros, CEG.Postacim,
                       CEG.Jovedeki, CEG.OrszagID, CEG.CsAzon, CEG.Tevekenyseg, CEG.Teaor, CEG.Megye,
                       CEG.Logo, CEG.Dokpath, CEG.Szlalablec, CEG.Penzforgal, CEG.Kisadozo, CEG.Kepviselo,
                       CEG.TokenOk, CEG.NavEmail, CEG.OnSzlaTnev, CEG.OnSzlaPass, CEG.OnSzlaKey,
                       CEG.OnSzlaCky, CEG.OtSzlaTnev, CEG.OtSzlaPass, CEG.OtSzlaKey, CEG.OtSzlaCky, CEG.Hrsz,
                       CEG.Penznem, CEG.Nyelv, CEG.Iban, CEG.Swift, CEG.Eszamla, CEG.Megjegyzes, CEG.Verzio,
                       CEG.Gln, CEG.Telephely, CEG.Cegforma, CEG.Afakor, CEG.Konyvelo, CEG.Mobil
                FROM CEG
                     LEFT JOIN KOZTERTP ON KOZTERTP.KoztertpID = CEG.KoztertpID");
        }
    }

    /// <summary>
    /// Az MLT (mezőlista) tábla betöltője, a CEGTableAdapter kapcsolati szövegével.
    /// </summary>
    [DesignerCategory("code")]
    public partial class MLTTableAdapter : Component
    {
        public virtual int Fill(QuamenoDataSet.MLTDataTable dataTable)
        {
            // All four MLT columns are NOT NULL in the table, so a NULL in any of them rejects the
            // fill.
            return Tolt(dataTable, "SELECT Sltid, Tablaid, Tablanev, Mezonev FROM MLT");
        }

        /// <summary>
        /// A tábla kiürítése és feltöltése a lekérdezésből a beállításokban tárolt kapcsolaton
        /// </summary>
        internal static int Tolt(DataTable dataTable, string sql)
        {
            // SqlDataAdapter.Fill opens the connection if it is closed and closes it again when
            // done.
            using (SqlDataAdapter adapter = new SqlDataAdapter(sql, new SqlConnection(Properties.Settings.Default.QuamenoConnectionString)))
            {
                // Clearing first makes a repeated Fill replace the rows rather than append them.
                // Appending would break the unique CegID rule on the second load.
                dataTable.Clear();
                // The return value is the number of rows loaded, so 1 means a single company row
                // was found.
                return adapter.Fill(dataTable);
            }
        }
    }
}
