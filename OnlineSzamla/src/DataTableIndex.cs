using System;
using System.Collections.Generic;
using System.Data;

namespace Quameno
{
    /// <summary>
    /// Egy DataTable sorainak indexe a megadott oszlopok értékei szerint: egy kulcshoz (az
    /// oszlopok értékeinek sorához) tartozó sorok keresés nélkül, a táblabeli sorrendjükben
    /// kaphatók meg. Az index a létrehozáskor a táblában levő sorokat tartalmazza; a később
    /// hozzáadott vagy módosított sorokat nem követi.
    /// </summary>
    public class DataTableIndex
    {
        private DataColumn[] oszlopok;
        private Dictionary<object[], List<DataRow>> sorok = new Dictionary<object[], List<DataRow>>(new KulcsComparer());

        /// <param name="table">Az indexelt tábla</param>
        /// <param name="columns">A kulcs oszlopai, pl. { "SzamlaID" }</param>
        public DataTableIndex(DataTable table, string[] columns)
        {
            oszlopok = new DataColumn[columns.Length];
            for (int i = 0; i < columns.Length; i++)
                oszlopok[i] = table.Columns[columns[i]];

            foreach (DataRow row in table.Rows)
            {
                object[] kulcs = new object[oszlopok.Length];
                for (int i = 0; i < oszlopok.Length; i++)
                    kulcs[i] = row[oszlopok[i]];

                List<DataRow> lista;
                if (!sorok.TryGetValue(kulcs, out lista))
                {
                    lista = new List<DataRow>();
                    sorok.Add(kulcs, lista);
                }
                lista.Add(row);
            }
        }

        /// <summary>
        /// A kulcshoz tartozó sorok a táblabeli sorrendben; üres tömb, ha nincs ilyen. Az értékeket
        /// az oszlopok sorrendjében kell megadni; az oszlop típusára alakítva hasonlítjuk (pl. egy
        /// int oszlop long értékkel is kereshető), a null és a DBNull az üres értéket keresi.
        /// </summary>
        public DataRow[] Sorok(params object[] ertekek)
        {
            object[] kulcs = new object[oszlopok.Length];
            for (int i = 0; i < oszlopok.Length; i++)
                kulcs[i] = ertekek[i] == null || ertekek[i] == DBNull.Value ? DBNull.Value : Convert.ChangeType(ertekek[i], oszlopok[i].DataType);

            List<DataRow> lista;
            if (sorok.TryGetValue(kulcs, out lista))
                return lista.ToArray();
            return new DataRow[0];
        }

        /// <summary>
        /// Két kulcs egyenlő, ha minden elemük egyenlő (Equals).
        /// </summary>
        private class KulcsComparer : IEqualityComparer<object[]>
        {
            public bool Equals(object[] x, object[] y)
            {
                for (int i = 0; i < x.Length; i++)
                    if (!x[i].Equals(y[i]))
                        return false;
                return true;
            }

            public int GetHashCode(object[] kulcs)
            {
                int hash = 17;
                foreach (object ertek in kulcs)
                    hash = hash * 31 + ertek.GetHashCode();
                return hash;
            }
        }
    }
}
