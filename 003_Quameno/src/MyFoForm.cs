using System;
using System.Data;
using System.IO;
using System.Windows.Forms;

namespace Quameno
{
    /// <summary>
    /// Base of the main window. The constructor reads -server:, -database: and -user: from the
    /// startup arguments, connects to the database with a trusted connection and looks the user up
    /// in USERS. On failure it tells why and the window closes as soon as it loads, which ends the
    /// program.
    /// </summary>
    public class MyFoForm : Form
    {
        private bool hibas;

        public MyFoForm(string[] args)
        {
            string server = Parameter(args, "server");
            string adatbazis = Parameter(args, "database");
            string user = Parameter(args, "user");
            string hiba = "";
            int userID;

            if (server == "" || adatbazis == "" || user == "")
                hiba = "Hiányzó paraméter!\n\nHasználat: Quameno.exe -server:<szerver> -database:<adatbázis> -user:<felhasználó azonosító>";
            else if (!Int32.TryParse(user, out userID))
                hiba = "Hibás felhasználó azonosító: " + user;
            else if (MyData.Kapcsolodas(server, adatbazis, ref hiba))
            {
                DataRow userDR = MyData.LekerdezesDR("select UserID, UserNev from USERS where UserID = ?", userID);
                if (userDR == null)
                    hiba = MyData.LastException != null
                        ? "Nem sikerült a felhasználó lekérdezése!\n\nError:\n" + MyData.LastException
                        : "Ismeretlen felhasználó: " + userID;
                else
                {
                    Vezerlo.UserID = Convert.ToInt32(userDR["UserID"]);
                    Vezerlo.UserNev = userDR["UserNev"].ToString();
                    // Documents and user photos go in a folder beside the exe; callers append file
                    // names, so it ends with a separator.
                    Vezerlo.DokumentumPath = Path.Combine(Application.StartupPath, "Dokumentumok") + Path.DirectorySeparatorChar;
                    Directory.CreateDirectory(Vezerlo.DokumentumPath);
                    Vezerlo.FoForm = this;
                    Text = "Quameno - " + Vezerlo.UserNev + " - " + server + " / " + adatbazis;
                }
            }

            if (hiba != "")
            {
                hibas = true;
                MyMessageBox.Show(hiba, "Quameno");
            }
        }

        /// <summary>
        /// Value of the option -name:value (name case-insensitive), without enclosing quotes; "" when
        /// missing.
        /// </summary>
        private static string Parameter(string[] args, string name)
        {
            foreach (string arg in args)
                if (arg.StartsWith("-" + name + ":", StringComparison.OrdinalIgnoreCase))
                    return arg.Substring(name.Length + 2).Trim().Trim('"').Trim();
            return "";
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (hibas)
                Close();
        }
    }
}
