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
            string server = null, adatbazis = null, user = null;
            string hiba = "";
            int userID;

            if (!MyUtility.ParameterKeres(args, "server", true, ref server, ref hiba)
                || !MyUtility.ParameterKeres(args, "database", true, ref adatbazis, ref hiba)
                || !MyUtility.ParameterKeres(args, "user", true, ref user, ref hiba))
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

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (hibas)
                Close();
        }
    }
}
