/*
 * Loads company and related data into a shared static dataset and resets a database flag when the
 * application exits. The constructor must run first: it fills QuamenoDS and registers the exit
 * handler. If dbf is true, one CEG row is built from a FoxPro query. Otherwise table adapters fill
 * MLT and CEG. On exit, NavnakFut is cleared for the current TombID before MyData.Lezaras is
 * called.
 */
using System;
using System.Windows.Forms;
using System.Data.OleDb;
using System.Data;
using System.Data.Common;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Drawing.Printing;
using Ionic.Zip;

namespace Quameno
{
    public class Vezerlo
    {
        /// <summary>
        /// Process-wide state shared through the class. Of these, only QuamenoDS is assigned in
        /// this file.
        /// </summary>
        public static int UserID;
        public static string UserNev;
        public static string DokumentumPath;
        public static Form FoForm;
        public static QuamenoDataSet QuamenoDS;
        public static int StationID;
        /// <summary>
        /// When non-null at exit, the SZLATOMB row with this TombID gets NavnakFut set to false.
        /// </summary>
        public static int? TombID;

        /// <summary>
        /// Each construction replaces QuamenoDS and subscribes one more exit handler.
        /// </summary>
        public Vezerlo(bool dbf)
        {
            QuamenoDataSetFeltolt(dbf);
            System.Windows.Forms.Application.ApplicationExit += new EventHandler(Application_ApplicationExit);
        }

        private void Application_ApplicationExit(object sender, EventArgs e)
        {
            if (TombID != null)
            {
                try
                {
                    // Any failure is swallowed so that MyData.Lezaras below still runs.
                    MyData.KarbantartasBool("UPDATE SZLATOMB SET NavnakFut = ? WHERE TombID = ?", false, TombID);
                }
                catch { }
            }
            MyData.Lezaras();
        }

        private static void QuamenoDataSetFeltolt(bool dbf)
        {
            QuamenoDS = new QuamenoDataSet();

            if (dbf)
            {
                // STRTRAN replaces null characters in the four Onszla columns with a fixed text
                // before they reach the DataTable.
                DataTable cgAdat = FoxProMyData.Lekerdezes(
                    @"
                    SELECT Cégnév, Adószáma, 
                           STRTRAN(Onszlatnev, chr(0), '0x00000000') AS 'Onszlatnev', 
                           STRTRAN(Onszlapass, chr(0), '0x00000000') AS 'Onszlapass', 
                           STRTRAN(Onszlakey, chr(0), '0x00000000') AS 'Onszlakey', 
                           STRTRAN(Onszlacky, chr(0), '0x00000000') AS 'Onszlacky'
                    FROM CEG");
                // Only the first row is used, and an empty CEG result throws here.
                DataRow cgRow = cgAdat.Rows[0];
                // Only the tax number, company name and four Onszla values come from the query.
                // Every other column gets a fixed default.
                QuamenoDS.CEG.AddCEGRow(null, null, null, 1, DateTime.Today, 0, null, null, null, null, null, null, null, null, cgRow["Adószáma"].ToString().Trim(), null, null, null, null, null, null, cgRow["Cégnév"].ToString().Trim(), null, null, null, null, null, 0, 0, null, null, null, null, null, null, null, null, 0, null, null, null, null, null, null, null, false, false, null, false, null, cgRow["Onszlatnev"].ToString(), cgRow["Onszlapass"].ToString(), cgRow["Onszlakey"].ToString(), cgRow["Onszlacky"].ToString(), null, null, null, null, null, null, null, null, null, false, null, null, null, null, null, null, null, null);
            }
            else
            {
                Quameno.QuamenoDataSetTableAdapters.MLTTableAdapter mltTA = new Quameno.QuamenoDataSetTableAdapters.MLTTableAdapter();
                mltTA.Fill(QuamenoDS.MLT);
                // The key on Sltid lets MLT rows be looked up by that value. The dbf branch never
                // loads MLT.
                QuamenoDS.MLT.PrimaryKey = new DataColumn[] { QuamenoDS.MLT.SltidColumn };

                Quameno.QuamenoDataSetTableAdapters.CEGTableAdapter cegTA = new Quameno.QuamenoDataSetTableAdapters.CEGTableAdapter();
                cegTA.Fill(QuamenoDS.CEG);
            }
        }
    }
}
