/*
 * Starts the program: turns on visual styles, sets controls to GDI text rendering, then runs the
 * main window built from the startup arguments until it closes.
 */
using System;
using System.Windows.Forms;

namespace Quameno
{
    static class Program
    {
        /// <summary>
        /// Quameno.exe -server:&lt;host&gt; -database:&lt;db&gt; -user:&lt;UserID&gt;
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FoForm(args));
        }
    }
}
