/*
 * Provides static helpers for text files: writing a string to a file, exporting a DataTable as
 * delimited text, reading delimited text back into a DataTable, and appending timestamped entries
 * to a log. The Beolvas overloads fill in defaults (Encoding.Default, no blank-line skipping, no
 * column types) and all end in the StreamReader overload, which builds the table. The path-based
 * overloads return null when the file does not exist. ParameterString is static state shared by
 * all callers, and Log adds it to every entry while it is non-null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data;
using System.Data.OleDb;
using System.Windows.Forms;
using System.Reflection;

namespace Quameno
{
    class MyFile
    {
        /// <summary>
        /// Static, so one value is seen by every caller; Log writes it after each message until it
        /// is set back to null.
        /// </summary>
        private static string parameterString;

        public static string ParameterString
        {
            get { return MyFile.parameterString; }
            set { MyFile.parameterString = value; }
        }

        public static void WriteFile(string path, string szoveg)
        {
            // Delegates with tordeles false, so the whole text goes out through a single
            // WriteLine.
            WriteFile(path, szoveg, false);
        }
        public static void WriteFile(string path, string szoveg, bool tordeles)
        {
            // CreateText overwrites an existing file. The writer is disposed even if writing throws.
            using System.IO.TextWriter tw = System.IO.File.CreateText(path);
            // With tordeles, the text is split on CRLF or LF and each piece is written with
            // WriteLine, so line endings become the writer's newline; for example, "a\nb" becomes
            // "a", newline, "b", newline.
            if (tordeles)
            {
                string[] sorok = szoveg.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                foreach (string sor in sorok)
                    tw.WriteLine(sor);
            }
            else
                tw.WriteLine(szoveg);
            tw.Close();
        }

        /// <summary>
        /// Overwrites path using Encoding.Default and writes one line per row, with an optional
        /// header line. Any exception is caught and reported as false instead of being thrown.
        /// </summary>
        public static bool AdattablaKiir(string path, DataTable dt, bool fejlec, char elvalasztoJel, bool adatbazisToString)
        {
            try
            {
                using StreamWriter file = new StreamWriter(path , false, Encoding.Default);

                if (fejlec)
                {
                    string cim = "";
                    foreach (DataColumn col in dt.Columns)
                        cim += col.ColumnName + elvalasztoJel;
                    // Drops the trailing separator. With no columns, cim is empty, Substring(0,
                    // -1) throws, and the method returns false.
                    cim = cim.Substring(0, cim.Length - 1);
                    file.WriteLine(cim);
                }

                string sorok = "";
                foreach (DataRow oSor in dt.Rows)
                {
                    sorok = "";
                    foreach (DataColumn oCol in dt.Columns)
                    {
                        Object o = oSor[oCol];
                        // In database mode, DBNull is written as the text NULL, and values whose
                        // text is True or False are written as 1 or 0; any other value is written
                        // through ToString.
                        if (adatbazisToString)
                        {
                            if (o == DBNull.Value)
                                o = "NULL";
                            else if (o.ToString() == "True")
                                o = 1;
                            else if (o.ToString() == "False")
                                o = 0;
                        }
                        // Carriage returns and line feeds inside a value become spaces, so each
                        // row stays on one line of the file.
                        sorok += o.ToString().Replace('\n', ' ').Replace('\r', ' ') + elvalasztoJel;
                    }
                    sorok = sorok.Substring(0, sorok.Length - 1);
                    file.WriteLine(sorok);
                }

                file.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static DataTable Beolvas(string path, bool fejlec, char elvalasztoJel)
        {
            return Beolvas(path, fejlec, elvalasztoJel, Encoding.Default);
        }
        public static DataTable Beolvas(string path, bool fejlec, char elvalasztoJel, Dictionary<string, Type> oszlopTipusok)
        {
            return Beolvas(path, fejlec, elvalasztoJel, Encoding.Default, oszlopTipusok);

        }
        public static DataTable Beolvas(StreamReader streamReader, bool fejlec, char elvalasztoJel)
        {
            return Beolvas(streamReader, fejlec, elvalasztoJel, false, null);
        }
        public static DataTable Beolvas(StreamReader streamReader, bool fejlec, char elvalasztoJel, Dictionary<string, Type> oszlopTipusok)
        {
            return Beolvas(streamReader, fejlec, elvalasztoJel, false, oszlopTipusok);
        }
        public static DataTable Beolvas(string path, bool fejlec, char elvalasztoJel, Encoding encoding)
        {
            return Beolvas(path, fejlec, elvalasztoJel, encoding, false);
        }
        public static DataTable Beolvas(string path, bool fejlec, char elvalasztoJel, Encoding encoding, Dictionary<string, Type> oszlopTipusok)
        {
            return Beolvas(path, fejlec, elvalasztoJel, encoding, false, oszlopTipusok);
        }
        public static DataTable Beolvas(string path, bool fejlec, char elvalasztoJel, bool uresSorTorol)
        {
            return Beolvas(path, fejlec, elvalasztoJel, Encoding.Default, uresSorTorol);
        }
        public static DataTable Beolvas(string path, bool fejlec, char elvalasztoJel, bool uresSorTorol, Dictionary<string, Type> oszlopTipusok)
        {
            return Beolvas(path, fejlec, elvalasztoJel, Encoding.Default, uresSorTorol, oszlopTipusok);
        }

        /// <summary>
        /// A missing file gives null rather than an exception. The using block disposes the reader
        /// after the table has been built.
        /// </summary>
        public static DataTable Beolvas(string path, bool fejlec, char elvalasztoJel, Encoding encoding, bool uresSorTorol)
        {
            if (System.IO.File.Exists(path) == false)
                return null;
            using (System.IO.StreamReader streamReader = new System.IO.StreamReader(path, encoding))
                return Beolvas(streamReader, fejlec, elvalasztoJel, uresSorTorol, null);
        }

        public static DataTable Beolvas(string path, bool fejlec, char elvalasztoJel, Encoding encoding, bool uresSorTorol, Dictionary<string, Type> oszlopTipusok)
        {
            if (System.IO.File.Exists(path) == false)
                return null;
            using (System.IO.StreamReader streamReader = new System.IO.StreamReader(path, encoding))
                return Beolvas(streamReader, fejlec, elvalasztoJel, uresSorTorol, oszlopTipusok);
        }

        /// <summary>
        /// Splits every line on elvalasztoJel with no quote handling. The first kept line is either
        /// the header or the first data row; every later line becomes a row. A line with more
        /// fields than there are columns makes Rows.Add throw, and a line with fewer fields leaves
        /// the remaining cells at their defaults.
        /// </summary>
        public static DataTable Beolvas(StreamReader streamReader, bool fejlec, char elvalasztoJel, bool uresSorTorol, Dictionary<string, Type> oszlopTipusok)
        {
            DataTable adattabla = new DataTable();

            bool elso = true;
            string sor = "";
            while ((sor = streamReader.ReadLine()) != null)
            {
                // NUL characters are removed before the blank test, so a line made only of NULs
                // and whitespace is also skipped.
                if (uresSorTorol && sor.Replace("\0", "").Trim() == "")
                    continue;

                string[] mezok = sor.Split(elvalasztoJel);

                if (elso)
                {
                    if (fejlec)
                    {
                        foreach (string mezo in mezok)
                        {
                            Type tipus = typeof(System.String);
                            // Column types are looked up by the trimmed header text, and any
                            // column not found in the dictionary is a string column.
                            if (oszlopTipusok != null && oszlopTipusok.ContainsKey(mezo.Trim()))
                                tipus = oszlopTipusok[mezo.Trim()];

                            adattabla.Columns.Add(mezo.Trim(), tipus);
                        }
                    }
                    else
                    {
                        // Without a header, the first line's field count sets the columns; for
                        // example, "x;y" gives Oszlop1 and Oszlop2, and that line is also added as
                        // the first row, with blank fields kept as they are.
                        for (int i = 1; i <= mezok.Length; i++)
                            adattabla.Columns.Add("Oszlop" + i);
                        adattabla.Rows.Add(mezok);
                    }
                }
                else
                {
                    for (int i = 0; i < mezok.Length; i++)
                    {
                        // A null cell becomes DBNull, so a typed column never has to convert an
                        // empty or whitespace-only string.
                        if (String.IsNullOrWhiteSpace(mezok[i]))
                            mezok[i] = null;
                    }
                    adattabla.Rows.Add(mezok);
                }

                elso = false;
            }
            // Closes the caller's reader as well, so its stream cannot be read after this call.
            streamReader.Close();

            return adattabla;
        }

        /// <summary>
        /// Appends to a file named after the entry assembly in the startup folder, with a _data
        /// suffix for LogTipus.Adat. Each entry holds a timestamp, the message, ParameterString if
        /// it is set, and a dash rule. Any failure is swallowed.
        /// </summary>
        public static void Log(string logMessage, LogTipus logtipus)
        {
            try
            {
                string filename = Assembly.GetEntryAssembly().GetName().Name;
                if (logtipus == LogTipus.Adat)
                    filename += "_data";

                using (StreamWriter w = File.AppendText(Application.StartupPath + "\\" + filename + ".log"))
                {
                    w.WriteLine(DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss"));
                    w.WriteLine(logMessage);
                    if (parameterString != null)
                        w.WriteLine(parameterString);
                    // The rule is one shorter than the longest line of the message; for
                    // "abc\ndefgh" it has 4 dashes. If the longest line is empty, the negative
                    // count throws, the exception is swallowed, and the entry gets no rule.
                    w.WriteLine(new string('-', logMessage.Split('\n').Max(x => x.Length) - 1));
                }
            }
            catch
            {
            }
        }

    }
}
