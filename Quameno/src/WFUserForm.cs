/*
 * Lists the logged-in user's workflow steps that have no SendTime yet and lets the user act on the
 * selected one. Frissit reads the list into the grid when the window is built and again after each
 * modal dialog closes, so the grid shows whatever the dialog changed. KivalasztottLepes returns
 * the data row behind the current grid row, or warns and returns null. Forwarding passes the
 * step's process, step and scheme IDs to NextUserForm. The comment button passes the step's latest
 * comment and signed flag to MegjegyzesForm, and the calendar button opens a separate window.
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
    /// Workflow > Folyamataim: the logged-in user's open steps (WFSOR rows of the user not yet sent
    /// on). The selected step can be forwarded to the next user or commented on; the list is read
    /// again after each dialog.
    /// </summary>
    public class WFUserForm : MyForm
    {
        private IContainer components = null;
        private DataTable lepesekDT;
        private DataGridView lepesekDataGridView;
        private MyButton tovabbitasButton;
        private MyButton megjegyzesButton;
        private MyButton naptarButton;

        public WFUserForm()
        {
            InitializeComponent();
            Frissit();
        }

        /// <summary>
        /// Reads the user's open steps into the grid.
        /// </summary>
        private void Frissit()
        {
            // The left joins keep a step whose process or scheme row is missing, with a null name,
            // and the ? takes Vezerlo.UserID.
            lepesekDT = MyData.Lekerdezes(@"
                select WFSOR.WFsorID, WFSOR.WFfejID, WFSOR.WFsemasID, WFFEJ.Nev as Folyamat, WFSEMAS.Nev as Sema,
                       WFSOR.CreTime as Erkezett, WFSOR.TimeLimit as Hatarido
                  from WFSOR
                  left join WFFEJ on WFFEJ.WFfejID = WFSOR.WFfejID
                  left join WFSEMAS on WFSEMAS.WFsemasID = WFSOR.WFsemasID
                 where WFSOR.UserID = ? and WFSOR.SendTime is null
                 order by WFSOR.WFsorID", Vezerlo.UserID);
            // If the query fails, an empty table is bound, which clears the grid instead of
            // leaving stale rows.
            if (lepesekDT == null)
            {
                MyMessageBox.Show("Nem sikerült a lépések lekérdezése!\n\nError:\n" + MyData.LastException, "Hiba");
                lepesekDT = new DataTable();
            }
            lepesekDataGridView.DataSource = lepesekDT;
        }

        /// <summary>
        /// The data row of the selected step; null (with a message) when none is selected.
        /// </summary>
        private DataRow KivalasztottLepes()
        {
            // Besides a missing current row, the check rejects a row whose bound item is not a
            // DataRowView, so the cast below cannot fail.
            if (lepesekDataGridView.CurrentRow == null || !(lepesekDataGridView.CurrentRow.DataBoundItem is DataRowView))
            {
                MyMessageBox.Show("Válasszon egy lépést!", "Folyamataim");
                return null;
            }
            return ((DataRowView)lepesekDataGridView.CurrentRow.DataBoundItem).Row;
        }

        private void tovabbitasButton_Click(object sender, EventArgs e)
        {
            DataRow lepes = KivalasztottLepes();
            if (lepes == null)
                return;

            NextUserForm nextUserForm = new NextUserForm(Convert.ToInt32(lepes["WFfejID"]), Convert.ToInt32(lepes["WFsorID"]), Convert.ToInt32(lepes["WFsemasID"]));
            nextUserForm.ShowDialog();
            Frissit();
        }

        /// <summary>
        /// Opens the comment dialog with the step's last comment and its signed flag.
        /// </summary>
        private void megjegyzesButton_Click(object sender, EventArgs e)
        {
            DataRow lepes = KivalasztottLepes();
            if (lepes == null)
                return;

            int wfsorID = Convert.ToInt32(lepes["WFsorID"]);
            // Only the newest WFSORInf row of the step counts: rows are ordered by WFSORInfID
            // descending and top 1 is taken. No row or null columns give an empty comment and
            // false.
            DataRow utolsoDR = MyData.LekerdezesDR("select top 1 Megjegyzes, Alairta from WFSORInf where WFSORID = ? order by WFSORInfID desc", wfsorID);
            string megjegyzes = utolsoDR != null && utolsoDR["Megjegyzes"] != DBNull.Value ? utolsoDR["Megjegyzes"].ToString() : null;
            bool alairta = utolsoDR != null && utolsoDR["Alairta"] != DBNull.Value && Convert.ToBoolean(utolsoDR["Alairta"]);

            MegjegyzesForm megjegyzesForm = new MegjegyzesForm(wfsorID, megjegyzes ?? "", alairta);
            megjegyzesForm.ShowDialog();
            Frissit();
        }

        private void naptarButton_Click(object sender, EventArgs e)
        {
            // Show, not ShowDialog: the calendar stays open beside this window, and the list is
            // not read again afterward.
            new WNaptarForm().Show();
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
            this.lepesekDataGridView = new DataGridView();
            this.tovabbitasButton = new MyButton(this.components);
            this.megjegyzesButton = new MyButton(this.components);
            this.naptarButton = new MyButton(this.components);
            ((ISupportInitialize)(this.lepesekDataGridView)).BeginInit();
            this.SuspendLayout();
            // 
            // lepesekDataGridView
            // 
            this.lepesekDataGridView.AllowUserToAddRows = false;
            this.lepesekDataGridView.AllowUserToDeleteRows = false;
            this.lepesekDataGridView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lepesekDataGridView.Location = new Point(10, 10);
            this.lepesekDataGridView.MultiSelect = false;
            this.lepesekDataGridView.Name = "lepesekDataGridView";
            this.lepesekDataGridView.ReadOnly = true;
            this.lepesekDataGridView.RowHeadersVisible = false;
            this.lepesekDataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.lepesekDataGridView.Size = new Size(764, 364);
            this.lepesekDataGridView.TabIndex = 0;
            // 
            // tovabbitasButton
            // 
            this.tovabbitasButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.tovabbitasButton.BoxType = BoxType.Normal;
            this.tovabbitasButton.Font = new Font("Arial", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(238)));
            this.tovabbitasButton.ForeColor = Color.Green;
            this.tovabbitasButton.Location = new Point(10, 384);
            this.tovabbitasButton.Name = "tovabbitasButton";
            this.tovabbitasButton.Size = new Size(130, 26);
            this.tovabbitasButton.TabIndex = 1;
            this.tovabbitasButton.Text = "Továbbítás";
            this.tovabbitasButton.Tipus = ButtonTipus.Normal;
            this.tovabbitasButton.ToolTip = "A kiválasztott lépés továbbítása";
            this.tovabbitasButton.UseVisualStyleBackColor = true;
            this.tovabbitasButton.Click += new EventHandler(this.tovabbitasButton_Click);
            // 
            // megjegyzesButton
            // 
            this.megjegyzesButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.megjegyzesButton.BoxType = BoxType.Normal;
            this.megjegyzesButton.Font = new Font("Arial", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(238)));
            this.megjegyzesButton.ForeColor = Color.Black;
            this.megjegyzesButton.Location = new Point(150, 384);
            this.megjegyzesButton.Name = "megjegyzesButton";
            this.megjegyzesButton.Size = new Size(130, 26);
            this.megjegyzesButton.TabIndex = 2;
            this.megjegyzesButton.Text = "Megjegyzés";
            this.megjegyzesButton.Tipus = ButtonTipus.Normal;
            this.megjegyzesButton.ToolTip = "Megjegyzés a kiválasztott lépéshez";
            this.megjegyzesButton.UseVisualStyleBackColor = true;
            this.megjegyzesButton.Click += new EventHandler(this.megjegyzesButton_Click);
            // 
            // naptarButton
            // 
            this.naptarButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.naptarButton.BoxType = BoxType.Normal;
            this.naptarButton.Font = new Font("Arial", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(238)));
            this.naptarButton.ForeColor = Color.Black;
            this.naptarButton.Location = new Point(290, 384);
            this.naptarButton.Name = "naptarButton";
            this.naptarButton.Size = new Size(130, 26);
            this.naptarButton.TabIndex = 3;
            this.naptarButton.Text = "Naptár";
            this.naptarButton.Tipus = ButtonTipus.Normal;
            this.naptarButton.ToolTip = "Heti naptár";
            this.naptarButton.UseVisualStyleBackColor = true;
            this.naptarButton.Click += new EventHandler(this.naptarButton_Click);
            // 
            // WFUserForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(784, 420);
            this.Controls.Add(this.naptarButton);
            this.Controls.Add(this.megjegyzesButton);
            this.Controls.Add(this.tovabbitasButton);
            this.Controls.Add(this.lepesekDataGridView);
            this.Name = "WFUserForm";
            this.Text = "Folyamataim";
            ((ISupportInitialize)(this.lepesekDataGridView)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
