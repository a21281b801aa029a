using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Quameno
{
    /// <summary>
    /// A program típusos DataSet-je (kézzel írva, a tervező által generált formában, a használt
    /// tagokra szűkítve): a saját cég adatai (CEG, egy sor) és a mezőlista (MLT), amelyből a
    /// változásnapló (HISTORY/HISTORYS) mezőazonosítói olvashatók.
    /// </summary>
    [Serializable]
    [DesignerCategory("code")]
    [ToolboxItem(true)]
    public partial class QuamenoDataSet : DataSet
    {
        private CEGDataTable tableCEG;

        private MLTDataTable tableMLT;

        public QuamenoDataSet()
        {
            BeginInit();
            InitClass();
            EndInit();
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public CEGDataTable CEG
        {
            get { return tableCEG; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public MLTDataTable MLT
        {
            get { return tableMLT; }
        }

        public override DataSet Clone()
        {
            QuamenoDataSet cln = (QuamenoDataSet)base.Clone();
            cln.InitVars();
            return cln;
        }

        internal void InitVars()
        {
            tableCEG = (CEGDataTable)Tables["CEG"];
            if (tableCEG != null)
                tableCEG.InitVars();
            tableMLT = (MLTDataTable)Tables["MLT"];
            if (tableMLT != null)
                tableMLT.InitVars();
        }

        private void InitClass()
        {
            DataSetName = "QuamenoDataSet";
            Prefix = "";
            Namespace = "http://tempuri.org/QuamenoDataSet.xsd";
            EnforceConstraints = true;
            tableCEG = new CEGDataTable();
            Tables.Add(tableCEG);
            tableMLT = new MLTDataTable();
            Tables.Add(tableMLT);
        }

        /// <summary>
        /// A cég adatai, a CEG tábla oszlopai a tábla sorrendjében (a KoztertpNv a KOZTERTP
        /// táblából). A kötelező (NOT NULL) oszlopok: CegID, KoztertpID, Penzforgal, Kisadozo,
        /// TokenOk, Eszamla; a többi lehet üres, ezek típusos olvasása üres értéknél
        /// StrongTypingException-t dob (előtte IsXNull()).
        /// </summary>
        [Serializable]
        public partial class CEGDataTable : DataTable, IEnumerable
        {
            private DataColumn columnCegkod;
            private DataColumn columnIrsz;
            private DataColumn columnVaros;
            private DataColumn columnKozterNev;
            private DataColumn columnHazszam;
            private DataColumn columnEpulet;
            private DataColumn columnLepcsohaz;
            private DataColumn columnSzint;
            private DataColumn columnAdoszam;
            private DataColumn columnAjto;
            private DataColumn columnKozAdoszam;
            private DataColumn columncegnev;
            private DataColumn columnUtca;
            private DataColumn columnKoztertpNv;
            private DataColumn columnKoztertpID;
            private DataColumn columnJovedeki;
            private DataColumn columnPenzforgal;
            private DataColumn columnKisadozo;
            private DataColumn columnOnSzlaTnev;
            private DataColumn columnOnSzlaPass;
            private DataColumn columnOnSzlaKey;
            private DataColumn columnOnSzlaCky;
            private DataColumn columnOtSzlaTnev;
            private DataColumn columnOtSzlaPass;
            private DataColumn columnOtSzlaKey;
            private DataColumn columnOtSzlaCky;

            public CEGDataTable()
            {
                TableName = "CEG";
                BeginInit();
                InitClass();
                EndInit();
            }

            public DataColumn CegkodColumn
            {
                get { return columnCegkod; }
            }

            public DataColumn IrszColumn
            {
                get { return columnIrsz; }
            }

            public DataColumn VarosColumn
            {
                get { return columnVaros; }
            }

            public DataColumn KozterNevColumn
            {
                get { return columnKozterNev; }
            }

            public DataColumn HazszamColumn
            {
                get { return columnHazszam; }
            }

            public DataColumn EpuletColumn
            {
                get { return columnEpulet; }
            }

            public DataColumn LepcsohazColumn
            {
                get { return columnLepcsohaz; }
            }

            public DataColumn SzintColumn
            {
                get { return columnSzint; }
            }

            public DataColumn AdoszamColumn
            {
                get { return columnAdoszam; }
            }

            public DataColumn AjtoColumn
            {
                get { return columnAjto; }
            }

            public DataColumn KozAdoszamColumn
            {
                get { return columnKozAdoszam; }
            }

            public DataColumn cegnevColumn
            {
                get { return columncegnev; }
            }

            public DataColumn UtcaColumn
            {
                get { return columnUtca; }
            }

            public DataColumn KoztertpNvColumn
            {
                get { return columnKoztertpNv; }
            }

            public DataColumn KoztertpIDColumn
            {
                get { return columnKoztertpID; }
            }

            public DataColumn JovedekiColumn
            {
                get { return columnJovedeki; }
            }

            public DataColumn PenzforgalColumn
            {
                get { return columnPenzforgal; }
            }

            public DataColumn KisadozoColumn
            {
                get { return columnKisadozo; }
            }

            public DataColumn OnSzlaTnevColumn
            {
                get { return columnOnSzlaTnev; }
            }

            public DataColumn OnSzlaPassColumn
            {
                get { return columnOnSzlaPass; }
            }

            public DataColumn OnSzlaKeyColumn
            {
                get { return columnOnSzlaKey; }
            }

            public DataColumn OnSzlaCkyColumn
            {
                get { return columnOnSzlaCky; }
            }

            public DataColumn OtSzlaTnevColumn
            {
                get { return columnOtSzlaTnev; }
            }

            public DataColumn OtSzlaPassColumn
            {
                get { return columnOtSzlaPass; }
            }

            public DataColumn OtSzlaKeyColumn
            {
                get { return columnOtSzlaKey; }
            }

            public DataColumn OtSzlaCkyColumn
            {
                get { return columnOtSzlaCky; }
            }

            [Browsable(false)]
            public int Count
            {
                get { return Rows.Count; }
            }

            public CEGRow this[int index]
            {
                get { return (CEGRow)Rows[index]; }
            }

            /// <summary>
            /// Új sor a 72 oszlop értékével, a tábla oszlopsorrendjében; a null érték üresen
            /// (DBNull, ill. a kötelező oszlopoknál az alapérték) marad.
            /// </summary>
            public CEGRow AddCEGRow(
                string Cegkod,
                string Rovidnev,
                string Cegjegyzek,
                int CegID,
                DateTime Aktdatum,
                int Zartev,
                string Irsz,
                string Varos,
                string Kerulet,
                string KozterNev,
                string Hazszam,
                string Epulet,
                string Lepcsohaz,
                string Szint,
                string Adoszam,
                string Ajto,
                string KozAdoszam,
                string Telefon,
                string Fax,
                string Email,
                string Honlap,
                string cegnev,
                string Cegnev2,
                string Utca,
                string KoztertpNv,
                string Bankszamla,
                string Bank,
                int KoztertpID,
                int VarosID,
                string Statjel,
                string Kamarai,
                string Ugyvezeto,
                string Kapcsnev,
                string Postairsz,
                string Postavaros,
                string Postacim,
                string Jovedeki,
                int OrszagID,
                string CsAzon,
                string Tevekenyseg,
                string Teaor,
                string Megye,
                string Logo,
                string Dokpath,
                string Szlalablec,
                bool Penzforgal,
                bool Kisadozo,
                string Kepviselo,
                bool TokenOk,
                string NavEmail,
                string OnSzlaTnev,
                string OnSzlaPass,
                string OnSzlaKey,
                string OnSzlaCky,
                string OtSzlaTnev,
                string OtSzlaPass,
                string OtSzlaKey,
                string OtSzlaCky,
                string Hrsz,
                string Penznem,
                string Nyelv,
                string Iban,
                string Swift,
                bool Eszamla,
                string Megjegyzes,
                string Verzio,
                string Gln,
                string Telephely,
                string Cegforma,
                string Afakor,
                string Konyvelo,
                string Mobil)
            {
                CEGRow rowCEGRow = (CEGRow)NewRow();
                object[] columnValuesArray = new object[] {
                    Cegkod,
                    Rovidnev,
                    Cegjegyzek,
                    CegID,
                    Aktdatum,
                    Zartev,
                    Irsz,
                    Varos,
                    Kerulet,
                    KozterNev,
                    Hazszam,
                    Epulet,
                    Lepcsohaz,
                    Szint,
                    Adoszam,
                    Ajto,
                    KozAdoszam,
                    Telefon,
                    Fax,
                    Email,
                    Honlap,
                    cegnev,
                    Cegnev2,
                    Utca,
                    KoztertpNv,
                    Bankszamla,
                    Bank,
                    KoztertpID,
                    VarosID,
                    Statjel,
                    Kamarai,
                    Ugyvezeto,
                    Kapcsnev,
                    Postairsz,
                    Postavaros,
                    Postacim,
                    Jovedeki,
                    OrszagID,
                    CsAzon,
                    Tevekenyseg,
                    Teaor,
                    Megye,
                    Logo,
                    Dokpath,
                    Szlalablec,
                    Penzforgal,
                    Kisadozo,
                    Kepviselo,
                    TokenOk,
                    NavEmail,
                    OnSzlaTnev,
                    OnSzlaPass,
                    OnSzlaKey,
                    OnSzlaCky,
                    OtSzlaTnev,
                    OtSzlaPass,
                    OtSzlaKey,
                    OtSzlaCky,
                    Hrsz,
                    Penznem,
                    Nyelv,
                    Iban,
                    Swift,
                    Eszamla,
                    Megjegyzes,
                    Verzio,
                    Gln,
                    Telephely,
                    Cegforma,
                    Afakor,
                    Konyvelo,
                    Mobil};
                rowCEGRow.ItemArray = columnValuesArray;
                Rows.Add(rowCEGRow);
                return rowCEGRow;
            }

            public virtual IEnumerator GetEnumerator()
            {
                return Rows.GetEnumerator();
            }

            public override DataTable Clone()
            {
                CEGDataTable cln = (CEGDataTable)base.Clone();
                cln.InitVars();
                return cln;
            }

            protected override DataTable CreateInstance()
            {
                return new CEGDataTable();
            }

            internal void InitVars()
            {
                columnCegkod = Columns["Cegkod"];
                columnIrsz = Columns["Irsz"];
                columnVaros = Columns["Varos"];
                columnKozterNev = Columns["KozterNev"];
                columnHazszam = Columns["Hazszam"];
                columnEpulet = Columns["Epulet"];
                columnLepcsohaz = Columns["Lepcsohaz"];
                columnSzint = Columns["Szint"];
                columnAdoszam = Columns["Adoszam"];
                columnAjto = Columns["Ajto"];
                columnKozAdoszam = Columns["KozAdoszam"];
                columncegnev = Columns["cegnev"];
                columnUtca = Columns["Utca"];
                columnKoztertpNv = Columns["KoztertpNv"];
                columnKoztertpID = Columns["KoztertpID"];
                columnJovedeki = Columns["Jovedeki"];
                columnPenzforgal = Columns["Penzforgal"];
                columnKisadozo = Columns["Kisadozo"];
                columnOnSzlaTnev = Columns["OnSzlaTnev"];
                columnOnSzlaPass = Columns["OnSzlaPass"];
                columnOnSzlaKey = Columns["OnSzlaKey"];
                columnOnSzlaCky = Columns["OnSzlaCky"];
                columnOtSzlaTnev = Columns["OtSzlaTnev"];
                columnOtSzlaPass = Columns["OtSzlaPass"];
                columnOtSzlaKey = Columns["OtSzlaKey"];
                columnOtSzlaCky = Columns["OtSzlaCky"];
            }

            private void InitClass()
            {
                columnCegkod = new DataColumn("Cegkod", typeof(string), null, MappingType.Element);
                Columns.Add(columnCegkod);
                Columns.Add(new DataColumn("Rovidnev", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Cegjegyzek", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("CegID", typeof(int), null, MappingType.Element));
                Columns.Add(new DataColumn("Aktdatum", typeof(DateTime), null, MappingType.Element));
                Columns.Add(new DataColumn("Zartev", typeof(int), null, MappingType.Element));
                columnIrsz = new DataColumn("Irsz", typeof(string), null, MappingType.Element);
                Columns.Add(columnIrsz);
                columnVaros = new DataColumn("Varos", typeof(string), null, MappingType.Element);
                Columns.Add(columnVaros);
                Columns.Add(new DataColumn("Kerulet", typeof(string), null, MappingType.Element));
                columnKozterNev = new DataColumn("KozterNev", typeof(string), null, MappingType.Element);
                Columns.Add(columnKozterNev);
                columnHazszam = new DataColumn("Hazszam", typeof(string), null, MappingType.Element);
                Columns.Add(columnHazszam);
                columnEpulet = new DataColumn("Epulet", typeof(string), null, MappingType.Element);
                Columns.Add(columnEpulet);
                columnLepcsohaz = new DataColumn("Lepcsohaz", typeof(string), null, MappingType.Element);
                Columns.Add(columnLepcsohaz);
                columnSzint = new DataColumn("Szint", typeof(string), null, MappingType.Element);
                Columns.Add(columnSzint);
                columnAdoszam = new DataColumn("Adoszam", typeof(string), null, MappingType.Element);
                Columns.Add(columnAdoszam);
                columnAjto = new DataColumn("Ajto", typeof(string), null, MappingType.Element);
                Columns.Add(columnAjto);
                columnKozAdoszam = new DataColumn("KozAdoszam", typeof(string), null, MappingType.Element);
                Columns.Add(columnKozAdoszam);
                Columns.Add(new DataColumn("Telefon", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Fax", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Email", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Honlap", typeof(string), null, MappingType.Element));
                columncegnev = new DataColumn("cegnev", typeof(string), null, MappingType.Element);
                Columns.Add(columncegnev);
                Columns.Add(new DataColumn("Cegnev2", typeof(string), null, MappingType.Element));
                columnUtca = new DataColumn("Utca", typeof(string), null, MappingType.Element);
                Columns.Add(columnUtca);
                columnKoztertpNv = new DataColumn("KoztertpNv", typeof(string), null, MappingType.Element);
                Columns.Add(columnKoztertpNv);
                Columns.Add(new DataColumn("Bankszamla", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Bank", typeof(string), null, MappingType.Element));
                columnKoztertpID = new DataColumn("KoztertpID", typeof(int), null, MappingType.Element);
                Columns.Add(columnKoztertpID);
                Columns.Add(new DataColumn("VarosID", typeof(int), null, MappingType.Element));
                Columns.Add(new DataColumn("Statjel", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Kamarai", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Ugyvezeto", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Kapcsnev", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Postairsz", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Postavaros", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Postacim", typeof(string), null, MappingType.Element));
                columnJovedeki = new DataColumn("Jovedeki", typeof(string), null, MappingType.Element);
                Columns.Add(columnJovedeki);
                Columns.Add(new DataColumn("OrszagID", typeof(int), null, MappingType.Element));
                Columns.Add(new DataColumn("CsAzon", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Tevekenyseg", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Teaor", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Megye", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Logo", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Dokpath", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Szlalablec", typeof(string), null, MappingType.Element));
                columnPenzforgal = new DataColumn("Penzforgal", typeof(bool), null, MappingType.Element);
                Columns.Add(columnPenzforgal);
                columnKisadozo = new DataColumn("Kisadozo", typeof(bool), null, MappingType.Element);
                Columns.Add(columnKisadozo);
                Columns.Add(new DataColumn("Kepviselo", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("TokenOk", typeof(bool), null, MappingType.Element));
                Columns.Add(new DataColumn("NavEmail", typeof(string), null, MappingType.Element));
                columnOnSzlaTnev = new DataColumn("OnSzlaTnev", typeof(string), null, MappingType.Element);
                Columns.Add(columnOnSzlaTnev);
                columnOnSzlaPass = new DataColumn("OnSzlaPass", typeof(string), null, MappingType.Element);
                Columns.Add(columnOnSzlaPass);
                columnOnSzlaKey = new DataColumn("OnSzlaKey", typeof(string), null, MappingType.Element);
                Columns.Add(columnOnSzlaKey);
                columnOnSzlaCky = new DataColumn("OnSzlaCky", typeof(string), null, MappingType.Element);
                Columns.Add(columnOnSzlaCky);
                columnOtSzlaTnev = new DataColumn("OtSzlaTnev", typeof(string), null, MappingType.Element);
                Columns.Add(columnOtSzlaTnev);
                columnOtSzlaPass = new DataColumn("OtSzlaPass", typeof(string), null, MappingType.Element);
                Columns.Add(columnOtSzlaPass);
                columnOtSzlaKey = new DataColumn("OtSzlaKey", typeof(string), null, MappingType.Element);
                Columns.Add(columnOtSzlaKey);
                columnOtSzlaCky = new DataColumn("OtSzlaCky", typeof(string), null, MappingType.Element);
                Columns.Add(columnOtSzlaCky);
                Columns.Add(new DataColumn("Hrsz", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Penznem", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Nyelv", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Iban", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Swift", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Eszamla", typeof(bool), null, MappingType.Element));
                Columns.Add(new DataColumn("Megjegyzes", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Verzio", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Gln", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Telephely", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Cegforma", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Afakor", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Konyvelo", typeof(string), null, MappingType.Element));
                Columns.Add(new DataColumn("Mobil", typeof(string), null, MappingType.Element));
                Columns["CegID"].AllowDBNull = false;
                Columns["CegID"].Unique = true;
                columnKoztertpID.AllowDBNull = false;
                columnKoztertpID.DefaultValue = 0;
                columnPenzforgal.AllowDBNull = false;
                columnPenzforgal.DefaultValue = false;
                columnKisadozo.AllowDBNull = false;
                columnKisadozo.DefaultValue = false;
                Columns["TokenOk"].AllowDBNull = false;
                Columns["TokenOk"].DefaultValue = false;
                Columns["Eszamla"].AllowDBNull = false;
                Columns["Eszamla"].DefaultValue = false;
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new CEGRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(CEGRow);
            }
        }

        /// <summary>
        /// A mezőlista: minden naplózott tábla minden mezőjének egy sora. Sltid a mező azonosítója
        /// (HISTORYS.MltID), Tablaid a tábla azonosítója (HISTORY.Tablaid), Tablanev és Mezonev a
        /// tábla és a mező neve.
        /// </summary>
        [Serializable]
        public partial class MLTDataTable : DataTable, IEnumerable
        {
            private DataColumn columnSltid;

            private DataColumn columnTablaid;

            private DataColumn columnTablanev;

            private DataColumn columnMezonev;

            public MLTDataTable()
            {
                TableName = "MLT";
                BeginInit();
                InitClass();
                EndInit();
            }

            public DataColumn SltidColumn
            {
                get { return columnSltid; }
            }

            public DataColumn TablaidColumn
            {
                get { return columnTablaid; }
            }

            public DataColumn TablanevColumn
            {
                get { return columnTablanev; }
            }

            public DataColumn MezonevColumn
            {
                get { return columnMezonev; }
            }

            [Browsable(false)]
            public int Count
            {
                get { return Rows.Count; }
            }

            public MLTRow this[int index]
            {
                get { return (MLTRow)Rows[index]; }
            }

            public virtual IEnumerator GetEnumerator()
            {
                return Rows.GetEnumerator();
            }

            public override DataTable Clone()
            {
                MLTDataTable cln = (MLTDataTable)base.Clone();
                cln.InitVars();
                return cln;
            }

            protected override DataTable CreateInstance()
            {
                return new MLTDataTable();
            }

            internal void InitVars()
            {
                columnSltid = Columns["Sltid"];
                columnTablaid = Columns["Tablaid"];
                columnTablanev = Columns["Tablanev"];
                columnMezonev = Columns["Mezonev"];
            }

            private void InitClass()
            {
                columnSltid = new DataColumn("Sltid", typeof(int), null, MappingType.Element);
                Columns.Add(columnSltid);
                columnTablaid = new DataColumn("Tablaid", typeof(int), null, MappingType.Element);
                Columns.Add(columnTablaid);
                columnTablanev = new DataColumn("Tablanev", typeof(string), null, MappingType.Element);
                Columns.Add(columnTablanev);
                columnMezonev = new DataColumn("Mezonev", typeof(string), null, MappingType.Element);
                Columns.Add(columnMezonev);
                columnSltid.AllowDBNull = false;
                columnTablaid.AllowDBNull = false;
                columnTablanev.AllowDBNull = false;
                columnMezonev.AllowDBNull = false;
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MLTRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(MLTRow);
            }
        }

        public partial class CEGRow : DataRow
        {
            private CEGDataTable tableCEG;

            internal CEGRow(DataRowBuilder rb) : base(rb)
            {
                tableCEG = (CEGDataTable)Table;
            }

            public string Cegkod
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.CegkodColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'Cegkod\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.CegkodColumn] = value; }
            }

            public string Irsz
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.IrszColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'Irsz\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.IrszColumn] = value; }
            }

            public string Varos
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.VarosColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'Varos\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.VarosColumn] = value; }
            }

            public string KozterNev
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.KozterNevColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'KozterNev\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.KozterNevColumn] = value; }
            }

            public string Hazszam
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.HazszamColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'Hazszam\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.HazszamColumn] = value; }
            }

            public string Epulet
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.EpuletColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'Epulet\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.EpuletColumn] = value; }
            }

            public string Lepcsohaz
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.LepcsohazColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'Lepcsohaz\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.LepcsohazColumn] = value; }
            }

            public string Szint
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.SzintColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'Szint\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.SzintColumn] = value; }
            }

            public string Adoszam
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.AdoszamColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'Adoszam\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.AdoszamColumn] = value; }
            }

            public string Ajto
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.AjtoColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'Ajto\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.AjtoColumn] = value; }
            }

            public string KozAdoszam
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.KozAdoszamColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'KozAdoszam\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.KozAdoszamColumn] = value; }
            }

            public string cegnev
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.cegnevColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'cegnev\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.cegnevColumn] = value; }
            }

            public string Utca
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.UtcaColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'Utca\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.UtcaColumn] = value; }
            }

            public string KoztertpNv
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.KoztertpNvColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'KoztertpNv\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.KoztertpNvColumn] = value; }
            }

            public int KoztertpID
            {
                get { return (int)this[tableCEG.KoztertpIDColumn]; }
                set { this[tableCEG.KoztertpIDColumn] = value; }
            }

            public string Jovedeki
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.JovedekiColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'Jovedeki\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.JovedekiColumn] = value; }
            }

            public bool Penzforgal
            {
                get { return (bool)this[tableCEG.PenzforgalColumn]; }
                set { this[tableCEG.PenzforgalColumn] = value; }
            }

            public bool Kisadozo
            {
                get { return (bool)this[tableCEG.KisadozoColumn]; }
                set { this[tableCEG.KisadozoColumn] = value; }
            }

            public string OnSzlaTnev
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.OnSzlaTnevColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'OnSzlaTnev\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.OnSzlaTnevColumn] = value; }
            }

            public string OnSzlaPass
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.OnSzlaPassColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'OnSzlaPass\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.OnSzlaPassColumn] = value; }
            }

            public string OnSzlaKey
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.OnSzlaKeyColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'OnSzlaKey\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.OnSzlaKeyColumn] = value; }
            }

            public string OnSzlaCky
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.OnSzlaCkyColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'OnSzlaCky\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.OnSzlaCkyColumn] = value; }
            }

            public string OtSzlaTnev
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.OtSzlaTnevColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'OtSzlaTnev\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.OtSzlaTnevColumn] = value; }
            }

            public string OtSzlaPass
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.OtSzlaPassColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'OtSzlaPass\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.OtSzlaPassColumn] = value; }
            }

            public string OtSzlaKey
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.OtSzlaKeyColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'OtSzlaKey\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.OtSzlaKeyColumn] = value; }
            }

            public string OtSzlaCky
            {
                get
                {
                    try
                    {
                        return (string)this[tableCEG.OtSzlaCkyColumn];
                    }
                    catch (InvalidCastException e)
                    {
                        throw new StrongTypingException("The value for column \'OtSzlaCky\' in table \'CEG\' is DBNull.", e);
                    }
                }
                set { this[tableCEG.OtSzlaCkyColumn] = value; }
            }

            public bool IsCegkodNull()
            {
                return IsNull(tableCEG.CegkodColumn);
            }

            public bool IsEpuletNull()
            {
                return IsNull(tableCEG.EpuletColumn);
            }

            public bool IsLepcsohazNull()
            {
                return IsNull(tableCEG.LepcsohazColumn);
            }

            public bool IsSzintNull()
            {
                return IsNull(tableCEG.SzintColumn);
            }

            public bool IsAjtoNull()
            {
                return IsNull(tableCEG.AjtoColumn);
            }

            public bool IsKozAdoszamNull()
            {
                return IsNull(tableCEG.KozAdoszamColumn);
            }

            public void SetKozAdoszamNull()
            {
                this[tableCEG.KozAdoszamColumn] = Convert.DBNull;
            }

            public void SetOtSzlaTnevNull()
            {
                this[tableCEG.OtSzlaTnevColumn] = Convert.DBNull;
            }

            public void SetOtSzlaPassNull()
            {
                this[tableCEG.OtSzlaPassColumn] = Convert.DBNull;
            }

            public void SetOtSzlaKeyNull()
            {
                this[tableCEG.OtSzlaKeyColumn] = Convert.DBNull;
            }

            public void SetOtSzlaCkyNull()
            {
                this[tableCEG.OtSzlaCkyColumn] = Convert.DBNull;
            }
        }

        public partial class MLTRow : DataRow
        {
            private MLTDataTable tableMLT;

            internal MLTRow(DataRowBuilder rb) : base(rb)
            {
                tableMLT = (MLTDataTable)Table;
            }

            public int Sltid
            {
                get { return (int)this[tableMLT.SltidColumn]; }
                set { this[tableMLT.SltidColumn] = value; }
            }

            public int Tablaid
            {
                get { return (int)this[tableMLT.TablaidColumn]; }
                set { this[tableMLT.TablaidColumn] = value; }
            }

            public string Tablanev
            {
                get { return (string)this[tableMLT.TablanevColumn]; }
                set { this[tableMLT.TablanevColumn] = value; }
            }

            public string Mezonev
            {
                get { return (string)this[tableMLT.MezonevColumn]; }
                set { this[tableMLT.MezonevColumn] = value; }
            }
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
    [ToolboxItem(true)]
    public partial class CEGTableAdapter : Component
    {
        private SqlDataAdapter _adapter;

        private SqlConnection _connection;

        private SqlCommand[] _commandCollection;

        private bool _clearBeforeFill;

        public CEGTableAdapter()
        {
            ClearBeforeFill = true;
        }

        protected internal SqlDataAdapter Adapter
        {
            get
            {
                if (_adapter == null)
                    InitAdapter();
                return _adapter;
            }
        }

        internal SqlConnection Connection
        {
            get
            {
                if (_connection == null)
                    InitConnection();
                return _connection;
            }
        }

        protected SqlCommand[] CommandCollection
        {
            get
            {
                if (_commandCollection == null)
                    InitCommandCollection();
                return _commandCollection;
            }
        }

        public bool ClearBeforeFill
        {
            get { return _clearBeforeFill; }
            set { _clearBeforeFill = value; }
        }

        private void InitAdapter()
        {
            _adapter = new SqlDataAdapter();
            DataTableMapping tableMapping = new DataTableMapping();
            tableMapping.SourceTable = "Table";
            tableMapping.DataSetTable = "CEG";
            _adapter.TableMappings.Add(tableMapping);
        }

        private void InitConnection()
        {
            _connection = new SqlConnection();
            _connection.ConnectionString = Properties.Settings.Default.QuamenoConnectionString;
        }

        private void InitCommandCollection()
        {
            _commandCollection = new SqlCommand[1];
            _commandCollection[0] = new SqlCommand();
            _commandCollection[0].Connection = Connection;
            // A közterület típus neve a KOZTERTP táblából jön, a többi oszlop a CEG tábláé.
            _commandCollection[0].CommandText = @"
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
                     LEFT JOIN KOZTERTP ON KOZTERTP.KoztertpID = CEG.KoztertpID";
            _commandCollection[0].CommandType = CommandType.Text;
        }

        /// <summary>
        /// A tábla feltöltése (előtte kiürítése, ha ClearBeforeFill); a betöltött sorok száma.
        /// </summary>
        public virtual int Fill(QuamenoDataSet.CEGDataTable dataTable)
        {
            Adapter.SelectCommand = CommandCollection[0];
            if (ClearBeforeFill == true)
                dataTable.Clear();
            int returnValue = Adapter.Fill(dataTable);
            return returnValue;
        }
    }

    /// <summary>
    /// Az MLT (mezőlista) tábla betöltője, a CEGTableAdapter kapcsolati szövegével.
    /// </summary>
    [DesignerCategory("code")]
    [ToolboxItem(true)]
    public partial class MLTTableAdapter : Component
    {
        private SqlDataAdapter _adapter;

        private SqlConnection _connection;

        private SqlCommand[] _commandCollection;

        private bool _clearBeforeFill;

        public MLTTableAdapter()
        {
            ClearBeforeFill = true;
        }

        protected internal SqlDataAdapter Adapter
        {
            get
            {
                if (_adapter == null)
                    InitAdapter();
                return _adapter;
            }
        }

        internal SqlConnection Connection
        {
            get
            {
                if (_connection == null)
                    InitConnection();
                return _connection;
            }
        }

        protected SqlCommand[] CommandCollection
        {
            get
            {
                if (_commandCollection == null)
                    InitCommandCollection();
                return _commandCollection;
            }
        }

        public bool ClearBeforeFill
        {
            get { return _clearBeforeFill; }
            set { _clearBeforeFill = value; }
        }

        private void InitAdapter()
        {
            _adapter = new SqlDataAdapter();
            DataTableMapping tableMapping = new DataTableMapping();
            tableMapping.SourceTable = "Table";
            tableMapping.DataSetTable = "MLT";
            _adapter.TableMappings.Add(tableMapping);
        }

        private void InitConnection()
        {
            _connection = new SqlConnection();
            _connection.ConnectionString = Properties.Settings.Default.QuamenoConnectionString;
        }

        private void InitCommandCollection()
        {
            _commandCollection = new SqlCommand[1];
            _commandCollection[0] = new SqlCommand();
            _commandCollection[0].Connection = Connection;
            _commandCollection[0].CommandText = "SELECT Sltid, Tablaid, Tablanev, Mezonev FROM MLT";
            _commandCollection[0].CommandType = CommandType.Text;
        }

        /// <summary>
        /// A tábla feltöltése (előtte kiürítése, ha ClearBeforeFill); a betöltött sorok száma.
        /// </summary>
        public virtual int Fill(QuamenoDataSet.MLTDataTable dataTable)
        {
            Adapter.SelectCommand = CommandCollection[0];
            if (ClearBeforeFill == true)
                dataTable.Clear();
            int returnValue = Adapter.Fill(dataTable);
            return returnValue;
        }
    }
}
