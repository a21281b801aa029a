/*
 * Shows the rows of a query in a read-only, single-selection grid and lets the user pick one. The
 * constructor runs the query and sorts it by the key column; if the query fails, it shows a
 * message and binds an empty table instead. After binding, DataBindingComplete hides the columns
 * that are not listed. Rendben, which is also the accept button, or a double-click on a data row
 * closes the dialog with OK. Mégsem or Escape closes it with Cancel, and the caller reads
 * SelectedRow after ShowDialog.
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
    /// Picks one row of a master table. Lists the rows of the query in a grid; Rendben or a
    /// double-click on a row closes with OK, and SelectedRow is the chosen grid row.
    /// </summary>
    public class TorzsKeresesForm : MyForm
    {
        private IContainer components = null;
        private DataTable torzsDT;
        private string[] oszlopok;
        private DataGridView torzsDataGridView;
        private MyButton rendbenButton;
        private MyButton megsemButton;

        /// <param name="cim">Title of the window.</param>
        /// <param name="tabla">The master table the query reads (the list needs only the query).</param>
        /// <param name="sql">Query of the rows listed.</param>
        /// <param name="kulcsOszlop">Key column of the rows; the list is ordered by it.</param>
        /// <param name="oszlopok">Columns shown; empty: every column.</param>
        public TorzsKeresesForm(string cim, string tabla, string sql, string kulcsOszlop, string[] oszlopok)
        {
            InitializeComponent();
            this.Text = cim;
            this.oszlopok = oszlopok;

            torzsDT = MyData.Lekerdezes(sql);
            // If the query fails, an empty table is bound after the message, so the dialog still
            // opens, just with no rows.
            if (torzsDT == null)
            {
                MyMessageBox.Show("Nem sikerült a lekérdezés!\n\nError:\n" + MyData.LastException, "Hiba");
                torzsDT = new DataTable();
            }
            // The sort is set only when the column exists, because a Sort naming an unknown column
            // throws, as it would on the empty fallback table.
            if (torzsDT.Columns.Contains(kulcsOszlop))
                torzsDT.DefaultView.Sort = kulcsOszlop;
            torzsDataGridView.DataSource = torzsDT.DefaultView;
        }

        /// <summary>
        /// The chosen row; null when none.
        /// </summary>
        public DataGridViewRow SelectedRow
        {
            get { return torzsDataGridView.CurrentRow; }
        }

        private void torzsDataGridView_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            if (oszlopok.Length > 0)
                foreach (DataGridViewColumn oszlop in torzsDataGridView.Columns)
                    oszlop.Visible = Array.IndexOf(oszlopok, oszlop.Name) >= 0;
        }

        private void rendbenButton_Click(object sender, EventArgs e)
        {
            // With no rows CurrentRow is null, so the dialog stays open and asks for a selection.
            if (SelectedRow == null)
                MyMessageBox.Show("Válasszon egy sort!", "Keresés");
            else
                DialogResult = DialogResult.OK;
        }

        private void torzsDataGridView_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // A double-click on the column header gives RowIndex -1, so it does not close the
            // dialog.
            if (e.RowIndex >= 0)
                DialogResult = DialogResult.OK;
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
            this.torzsDataGridView = new DataGridView();
            this.rendbenButton = new MyButton(this.components);
            this.megsemButton = new MyButton(this.components);
            ((ISupportInitialize)(this.torzsDataGridView)).BeginInit();
            this.SuspendLayout();
            // 
            // torzsDataGridView
            // 
            this.torzsDataGridView.AllowUserToAddRows = false;
            this.torzsDataGridView.AllowUserToDeleteRows = false;
            this.torzsDataGridView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.torzsDataGridView.Location = new Point(10, 10);
            this.torzsDataGridView.MultiSelect = false;
            this.torzsDataGridView.Name = "torzsDataGridView";
            this.torzsDataGridView.ReadOnly = true;
            this.torzsDataGridView.RowHeadersVisible = false;
            this.torzsDataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.torzsDataGridView.Size = new Size(564, 364);
            this.torzsDataGridView.TabIndex = 0;
            this.torzsDataGridView.CellDoubleClick += new DataGridViewCellEventHandler(this.torzsDataGridView_CellDoubleClick);
            this.torzsDataGridView.DataBindingComplete += new DataGridViewBindingCompleteEventHandler(this.torzsDataGridView_DataBindingComplete);
            // 
            // rendbenButton
            // 
            this.rendbenButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.rendbenButton.BoxType = BoxType.Normal;
            this.rendbenButton.Font = new Font("Arial", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(238)));
            this.rendbenButton.ForeColor = Color.Green;
            this.rendbenButton.Location = new Point(10, 384);
            this.rendbenButton.Name = "rendbenButton";
            this.rendbenButton.Size = new Size(100, 26);
            this.rendbenButton.TabIndex = 1;
            this.rendbenButton.Text = "Rendben";
            this.rendbenButton.Tipus = ButtonTipus.Rendben;
            this.rendbenButton.ToolTip = "Rendben";
            this.rendbenButton.UseVisualStyleBackColor = true;
            this.rendbenButton.Click += new EventHandler(this.rendbenButton_Click);
            // 
            // megsemButton
            // 
            this.megsemButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.megsemButton.BoxType = BoxType.Normal;
            this.megsemButton.DialogResult = DialogResult.Cancel;
            this.megsemButton.Font = new Font("Arial", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(238)));
            this.megsemButton.ForeColor = Color.Red;
            this.megsemButton.Location = new Point(474, 384);
            this.megsemButton.Name = "megsemButton";
            this.megsemButton.Size = new Size(100, 26);
            this.megsemButton.TabIndex = 2;
            this.megsemButton.Text = "Mégsem";
            this.megsemButton.Tipus = ButtonTipus.Kilep;
            this.megsemButton.ToolTip = "Mégsem";
            this.megsemButton.UseVisualStyleBackColor = true;
            // 
            // TorzsKeresesForm
            // 
            this.AcceptButton = this.rendbenButton;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.megsemButton;
            this.ClientSize = new Size(584, 420);
            this.Controls.Add(this.megsemButton);
            this.Controls.Add(this.rendbenButton);
            this.Controls.Add(this.torzsDataGridView);
            this.StartPosition = FormStartPosition.CenterParent;
            ((ISupportInitialize)(this.torzsDataGridView)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
