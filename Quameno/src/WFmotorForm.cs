/*
 * Lists the workflow schemes by name and starts a process from the selected one. Starting first
 * inserts a WFFEJ header row with the scheme's ID and name. With the header's new ID it then
 * inserts a first WFSOR step, created by and assigned to the logged-in user, with no parent step,
 * time limit or send time. If the step insert fails, the header is deleted again, and a single
 * message reports either success or the error.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Quameno.MyEnums;

namespace Quameno
{
    /// <summary>
    /// Workflow > Motor: the workflow engine's window. Lists the workflow schemes (WFSEMAS); Indítás
    /// starts a new process from the selected one: a WFFEJ row and its first WFSOR step, owned by the
    /// logged-in user.
    /// </summary>
    public class WFmotorForm : MyForm
    {
        private IContainer components = null;
        private DataTable semakDT;
        private ListBox semakListBox;
        private MyButton inditasButton;

        public WFmotorForm()
        {
            InitializeComponent();

            semakDT = MyData.Lekerdezes("select WFsemasID, Nev from WFSEMAS order by Nev");
            if (semakDT == null)
            {
                MyMessageBox.Show("Nem sikerült a sémák lekérdezése!\n\nError:\n" + MyData.LastException, "Hiba");
                // The fallback table gets the two bound columns so that DisplayMember and
                // ValueMember still match on an empty list.
                semakDT = new DataTable();
                semakDT.Columns.Add("WFsemasID", typeof(int));
                semakDT.Columns.Add("Nev", typeof(string));
            }
            semakListBox.DisplayMember = "Nev";
            semakListBox.ValueMember = "WFsemasID";
            semakListBox.DataSource = semakDT;
        }

        /// <summary>
        /// The step row is written only when the process row was; if the step fails, the process row
        /// is deleted again.
        /// </summary>
        private void inditasButton_Click(object sender, EventArgs e)
        {
            // SelectedItem is null when the list is empty or nothing is selected.
            if (!(semakListBox.SelectedItem is DataRowView))
            {
                MyMessageBox.Show("Válasszon egy sémát!", "Motor");
                return;
            }
            DataRow sema = ((DataRowView)semakListBox.SelectedItem).Row;
            int wfsemasID = Convert.ToInt32(sema["WFsemasID"]);
            string nev = sema["Nev"].ToString();

            int? wffejID = MyData.Insert("insert into WFFEJ (WFsemasID, Nev, CreUser, CreTime) values (?, ?, ?, getdate())",
                new object[] { wfsemasID, nev, Vezerlo.UserID });
            int? wfsorID = null;
            if (wffejID != null)
            {
                wfsorID = MyData.Insert("insert into WFSOR (WFfejID, CreUser, UserID, FoWfsorID, WFsemasID, TimeLimit, SendTime, CreTime) values (?, ?, ?, NULL, ?, NULL, NULL, getdate())",
                    new object[] { wffejID, Vezerlo.UserID, Vezerlo.UserID, wfsemasID });
                if (wfsorID == null)
                {
                    // LastException is saved before the cleanup delete and restored after it, so
                    // the message below reports the step insert's error rather than anything the
                    // delete leaves behind.
                    string hiba = MyData.LastException;
                    MyData.Karbantartas("delete from WFFEJ where WFfejID = ?", wffejID);
                    MyData.LastException = hiba;
                }
            }

            // wfsorID stays null when either insert fails, so this one check covers both. For
            // example, if header 42 is written but its step fails, the error is shown after the
            // delete of header 42 has been attempted.
            if (wfsorID == null)
                MyMessageBox.Show("Nem sikerült a folyamat indítása!\n\nError:\n" + MyData.LastException, "Hiba");
            else
                MyMessageBox.Show("Folyamat elindítva: " + nev + " (" + wffejID + ")\nAz első lépés a Folyamataim között van.", "Motor");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.semakListBox = new ListBox();
            this.inditasButton = new MyButton(this.components);
            this.SuspendLayout();
            // 
            // semakListBox
            // 
            this.semakListBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.semakListBox.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(238)));
            this.semakListBox.IntegralHeight = false;
            this.semakListBox.Location = new Point(10, 10);
            this.semakListBox.Name = "semakListBox";
            this.semakListBox.Size = new Size(414, 284);
            this.semakListBox.TabIndex = 0;
            // 
            // inditasButton
            // 
            this.inditasButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.inditasButton.BoxType = BoxType.Normal;
            this.inditasButton.Font = new Font("Arial", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(238)));
            this.inditasButton.ForeColor = Color.Green;
            this.inditasButton.Location = new Point(10, 304);
            this.inditasButton.Name = "inditasButton";
            this.inditasButton.Size = new Size(130, 26);
            this.inditasButton.TabIndex = 1;
            this.inditasButton.Text = "Indítás";
            this.inditasButton.Tipus = ButtonTipus.Normal;
            this.inditasButton.ToolTip = "Új folyamat indítása a kiválasztott sémából";
            this.inditasButton.UseVisualStyleBackColor = true;
            this.inditasButton.Click += new EventHandler(this.inditasButton_Click);
            // 
            // WFmotorForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(434, 340);
            this.Controls.Add(this.inditasButton);
            this.Controls.Add(this.semakListBox);
            this.Name = "WFmotorForm";
            this.Text = "Workflow motor";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
