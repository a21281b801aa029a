/*
 * Starts a Windows Forms invoicing tool from the command line. It first hooks handlers for
 * UI-thread exceptions, unhandled exceptions and assembly resolution, then fills local strings
 * from the arguments through MyUtility.ParameterEllenoriz. Next it connects either to a FoxPro
 * data folder or to a database server, and on the database path it may start a self-update. It
 * finally opens OnlineSzamlaForm with the parsed values converted to their types. A failed
 * parameter check or a failed connection ends Main before the form opens.
 */
using Quameno.MyTools;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Quameno
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // These handlers are attached before Application.Run, so any exception on the UI
            // thread is logged with its full text and the application exits.
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            String hibaUzenet = "";
            MyFile.ParameterString = String.Join(" ", args);

            #region paraméterek
            String operation = null;
            String server = null;
            String adatbazis = null;
            String szamlaId = null;
            String userId = null;
            String stationId = null;
            String adoszam = null;
            String tombId = null;
            String datumTol = null;
            String datumIg = null;
            String transactionId = null;
            String reservedParameter = null;
            String vfpPath = null;
            String teszt = null;
            String szamlaszam = null;
            String invoiceDirection = null;

            MyUtility.MuveletTipus muvelet = MyUtility.MuveletTipus.ManageInvoice;

            // ParameterEllenoriz fills the ref locals and the operation type. When it returns
            // false, Main quits without logging hibaUzenet here.
            if (!MyUtility.ParameterEllenoriz(args, ref operation, ref teszt, ref server, ref adatbazis, ref szamlaId, ref userId, ref stationId,
                ref adoszam, ref tombId, ref datumTol, ref datumIg, ref transactionId, ref reservedParameter, ref vfpPath, ref szamlaszam, ref invoiceDirection, ref muvelet, ref hibaUzenet)) return;

            // Convert.ToInt32 throws on non-numeric text. Nothing in Main catches that here, so it
            // reaches CurrentDomain_UnhandledException.
            if (userId != null) Vezerlo.UserID = Convert.ToInt32(userId);
            if (stationId != null) Vezerlo.StationID = Convert.ToInt32(stationId);
            // TombID is set on Vezerlo only for ManageInvoice, yet tombId is still passed to the
            // form for every operation.
            if (tombId != null && muvelet == MyUtility.MuveletTipus.ManageInvoice) Vezerlo.TombID = Convert.ToInt32(tombId);

            string fromDownload = null;
            if (!MyUtility.ParameterEllenoriz("fromDownload", "FromDownload", false, ref fromDownload)) return;
            bool downloadStart = false;
            if (fromDownload != null)
            {
                if (!Quameno.MyTools.TipusEllenorzo.BoolTipus(fromDownload, "A FromDownload", ref hibaUzenet))
                {
                    Log(hibaUzenet);
                    return;
                }
                // Only "1" after trimming starts download mode. Download mode skips both update
                // checks below.
                downloadStart = fromDownload.Trim() == "1";
            }
            #endregion

            #region SQL Kapcsolat
            // An exception thrown while connecting or updating is only logged, and execution still
            // goes on to open the form.
            try
            {
                if (vfpPath != null)
                {
                    if (!FoxProMyData.KapcsolodasVFP(vfpPath, ref hibaUzenet))
                    {
                        Log(hibaUzenet);
                        return;
                    }
                    // A FoxPro data folder always forces the test flag off and never runs the
                    // update check.
                    teszt = "0";
                }
                else
                {
                    if (!MyData.Kapcsolodas(server, adatbazis, null, ref hibaUzenet))
                    {
                        Log(hibaUzenet);
                        return;
                    }
                    #region Frissítés
                    if (!downloadStart)
                    {
                        String updateProgramNev = "tortator";
                        // The updater itself is refreshed first, after a three-second pause, and a
                        // failed refresh is logged without stopping.
                        if (MyUtility.UjVerzio(updateProgramNev))
                        {
                            System.Threading.Thread.Sleep(3000);
                            if (!MyUtility.ProgramFrissit(updateProgramNev, ref hibaUzenet))
                                Log(hibaUzenet);
                        }
                        // When this program has a newer version and the updater executable exists,
                        // the updater is started with the same arguments and Main returns without
                        // showing the form. If the executable is missing, the current version
                        // runs.
                        if (MyUtility.UjVerzio(Assembly.GetEntryAssembly().GetName().Name))
                        {
                            try
                            {
                                if (File.Exists(Application.StartupPath + @"\" + updateProgramNev + ".exe"))
                                {
                                    // Each argument is rebuilt for a Windows command line.
                                    // Backslashes before a quote or at the end are doubled, quotes
                                    // become \", and the result is wrapped in quotes. For example,
                                    // C:\dir\ becomes "C:\dir\\" and a"b becomes "a\"b".
                                    System.Diagnostics.Process.Start(Application.StartupPath + @"\" + updateProgramNev + ".exe", String.Join(" ", args.Select(x => "\"" + Regex.Replace(x, @"(\\*)(?=""|$)", "$1$1").Replace("\"", "\\\"") + "\"")));
                                    return;
                                }
                            }
                            catch (Exception exc)
                            {
                                Log(exc.Message);
                            }
                        }
                    }
                    #endregion
                }
            }
            catch (Exception exc)
            {
                Log(exc.Message);
            }
            #endregion

            // The test flag is true only for the exact text "1" after trimming. On the FoxPro
            // path it is always "0". On the database path it relies on the parser having set a
            // value, otherwise Trim throws. An invoice direction of "1" means outgoing, and
            // any other value or a missing one means incoming.
            Application.Run(new OnlineSzamlaForm(muvelet, teszt.Trim() == "1", server, adatbazis,
                (szamlaId == null ? (int?)null : Convert.ToInt32(szamlaId)), adoszam, tombId == null ? (int?)null : Convert.ToInt32(tombId),
                datumTol == null ? (DateTime?)null : Convert.ToDateTime(datumTol), datumIg == null ? (DateTime?)null : Convert.ToDateTime(datumIg),
                transactionId, vfpPath, szamlaszam, invoiceDirection != null && invoiceDirection.Trim() == "1" ? InvoiceDirectionType.OUTBOUND : InvoiceDirectionType.INBOUND));
        }

        #region Subroutines

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            foreach (AssemblyName assemblyName in Assembly.GetExecutingAssembly().
                    GetReferencedAssemblies())
            {
                if (assemblyName.Name == args.Name.Split(',')[0])
                    return MyUtility.AssemblyLoad(assemblyName.Name + ".dll");
            }
            return null;
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            String hiba = e.Exception.ToString();
            MyFile.Log(hiba, LogTipus.Program);
            Application.Exit();
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only the exception message is logged here, unlike the thread handler, which logs the
            // whole exception text including the stack trace.
            String hiba = ((Exception)e.ExceptionObject).Message + Environment.NewLine;
            MyFile.Log(hiba, LogTipus.Program);
            Application.Exit();
        }

        /// <summary>
        /// Always returns false; every call in this file ignores the result.
        /// </summary>
        private static Boolean Log(String hiba)
        {
            MyFile.Log(hiba, LogTipus.Program);
            return false;
        }

        #endregion
    }
}
