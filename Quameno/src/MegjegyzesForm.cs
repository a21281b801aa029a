/*
 * A modal dialog for editing a note: on OK it keeps the trimmed text in the public megjegyzes
 * field and, when given a nonzero row id, also inserts that text with the current user into
 * WFSORInf.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Quameno;
using Quameno.MyEnums;

namespace Quameno
{
    public class MegjegyzesForm : MyForm
    {
        public string megjegyzes;
        public bool alairta;
        private int wfsorID;
        private MyTextBox megjegyzesTextBox;
        private MyButton rendbenButton;
        private MyButton kilepButton;
        public bool javit = false;
        private IContainer components = null;

        public MegjegyzesForm(int wfsorid, string megjegyzes, bool alairta)
        {
            this.InitializeComponent();
            this.megjegyzes = megjegyzes;
            this.megjegyzesTextBox.Text = megjegyzes;
            this.alairta = alairta;
            this.wfsorID = wfsorid;
        }

        private void MegjegyzesForm_FormClosing(object sender, FormClosingEventArgs e)
        {
        }

        private void rendbenButton_Click(object sender, EventArgs e)
        {
            // The button's DialogResult of OK is assigned to the form before Click fires, so this
            // is true for both a mouse click and the Enter key via AcceptButton.
            if (DialogResult == DialogResult.OK)
            {
                // A blank box still passes when a note existed before, so clearing an old note
                // stores an empty string.
                if (!string.IsNullOrEmpty(megjegyzesTextBox.Text.Trim()) || !string.IsNullOrEmpty(this.megjegyzes.Trim()))
                {
                    this.megjegyzes = megjegyzesTextBox.Text.Trim();
                    // With an id of 0 nothing is written, and the caller reads only the megjegyzes
                    // field.
                    if (wfsorID != 0)
                    {                       
                        // On failure only a message appears; the dialog still closes with OK and
                        // megjegyzes is already updated.
                        if (!MyData.KarbantartasBool("Insert into WFSORInf (WFSORID,Megjegyzes,Creuser) values ( ?, ?, ?)", 
                            new object[] { wfsorID, megjegyzes, Vezerlo.UserID}))
                            MyMessageBox.Show("Nem sikerült a rögzítés!", "Hiba");                               
                    }
                }
            }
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
            this.megjegyzesTextBox = new MyTextBox(this.components);
            this.rendbenButton = new MyButton(this.components);
            this.kilepButton = new MyButton(this.components);
            this.SuspendLayout();
            // 
            // megjegyzesTextBox
            // 
            this.megjegyzesTextBox.AlapErtek = null;
            this.megjegyzesTextBox.AutoSelectAll = false;
            this.megjegyzesTextBox.BoxType = BoxType.Normal;
            this.megjegyzesTextBox.Elozo = "";
            this.megjegyzesTextBox.Font = new Font("Arial", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(238)));
            this.megjegyzesTextBox.Index = 0;
            this.megjegyzesTextBox.KezelFunk = null;
            this.megjegyzesTextBox.LetiltottSzerkesztes = false;
            this.megjegyzesTextBox.Location = new Point(10, 10);
            this.megjegyzesTextBox.Margin = new Padding(1);
            this.megjegyzesTextBox.MltID = null;
            this.megjegyzesTextBox.Multiline = true;
            this.megjegyzesTextBox.Name = "megjegyzesTextBox";
            this.megjegyzesTextBox.Size = new Size(611, 159);
            this.megjegyzesTextBox.TabIndex = 0;
            this.megjegyzesTextBox.ToolTip = "";
            // 
            // rendbenButton
            // 
            this.rendbenButton.BoxType = BoxType.Normal;
            this.rendbenButton.DialogResult = DialogResult.OK;
            this.rendbenButton.DokumentumID = null;
            this.rendbenButton.Font = new Font("Arial", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(238)));
            this.rendbenButton.ForeColor = Color.Green;
            this.rendbenButton.Location = new Point(10, 201);
            this.rendbenButton.Margin = new Padding(1);
            this.rendbenButton.Name = "rendbenButton";
            this.rendbenButton.Size = new Size(100, 26);
            this.rendbenButton.TabIndex = 1;
            this.rendbenButton.Text = "Rendben";
            this.rendbenButton.Tipus = ButtonTipus.Rendben;
            this.rendbenButton.ToolTip = "Rendben";
            this.rendbenButton.UseVisualStyleBackColor = true;
            this.rendbenButton.Click += new EventHandler(this.rendbenButton_Click);
            // 
            // kilepButton
            // 
            this.kilepButton.BoxType = BoxType.Normal;
            this.kilepButton.DialogResult = DialogResult.Cancel;
            this.kilepButton.DokumentumID = null;
            this.kilepButton.Font = new Font("Arial", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(238)));
            this.kilepButton.ForeColor = Color.Red;
            this.kilepButton.Location = new Point(521, 201);
            this.kilepButton.Margin = new Padding(1);
            this.kilepButton.Name = "kilepButton";
            this.kilepButton.Size = new Size(100, 26);
            this.kilepButton.TabIndex = 2;
            this.kilepButton.Text = "Kilép";
            this.kilepButton.Tipus = ButtonTipus.Kilep;
            this.kilepButton.ToolTip = "Mégsem";
            this.kilepButton.UseVisualStyleBackColor = true;
            // 
            // MegjegyzesForm
            // 
            this.AcceptButton = this.rendbenButton;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.kilepButton;
            this.ClientSize = new Size(631, 237);
            this.Controls.Add(this.kilepButton);
            this.Controls.Add(this.rendbenButton);
            this.Controls.Add(this.megjegyzesTextBox);
            this.Name = "MegjegyzesForm";
            this.Text = "Megjegyzés";
            this.FormClosing += new FormClosingEventHandler(this.MegjegyzesForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
