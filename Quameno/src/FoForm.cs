/*
 * Main window of the program: it hands the startup arguments to MyFoForm and adds a menu strip
 * with a Workflow menu and a Szerviz menu. The Motor and Folyamataim items under Workflow each
 * open a new WFmotorForm or WFUserForm window.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Quameno {
  
    public class FoForm: MyFoForm {
        #region Windows Form Designer generated code
        private System.Windows.Forms.MenuStrip foMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem szervizToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem mezoszinekHatterkepekToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem rendszerParameterekToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem felhasznaloiParameterekToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem frissitesekLeirasaToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem workflowToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem motorToolStripMenuItem;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ToolStripMenuItem folyamataimToolStripMenuItem;
        
        /// <summary>
        /// The base constructor runs first with args, so the menu strip is added to an already
        /// constructed base form.
        /// </summary>
        public FoForm(string[] args):base(args) {
            InitializeComponent();
        }

        private void motorToolStripMenuItem_Click(object sender, System.EventArgs e) {
            // Show is modeless, so each click opens another independent window and this form stays
            // usable.
            new Quameno.WFmotorForm().Show();
        }

        private void folyamataimToolStripMenuItem_Click(object sender, System.EventArgs e) {
            new WFUserForm().Show();
        }
        #endregion

        /// <summary>
        /// Releases the designer container only on explicit disposal, then lets the base form
        /// release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing)
                if (components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// SetChildIndex(foMenuStrip, 0) at the end puts the menu strip at the front of the control
        /// z-order.
        /// </summary>
        private void InitializeComponent() {
            this.foMenuStrip = new System.Windows.Forms.MenuStrip();
            this.workflowToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.motorToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.szervizToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mezoszinekHatterkepekToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.rendszerParameterekToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.felhasznaloiParameterekToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.frissitesekLeirasaToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.folyamataimToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.foMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // foMenuStrip
            // 
            this.foMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.workflowToolStripMenuItem,
            this.szervizToolStripMenuItem});
            this.foMenuStrip.Location = new System.Drawing.Point(0, 25);
            this.foMenuStrip.Name = "foMenuStrip";
            this.foMenuStrip.Size = new System.Drawing.Size(592, 24);
            this.foMenuStrip.TabIndex = 12;
            this.foMenuStrip.Text = "menuStrip";
            // 
            // workflowToolStripMenuItem
            // 
            this.workflowToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.folyamataimToolStripMenuItem,
            this.motorToolStripMenuItem});
            this.workflowToolStripMenuItem.Name = "workflowToolStripMenuItem";
            this.workflowToolStripMenuItem.Size = new System.Drawing.Size(70, 20);
            this.workflowToolStripMenuItem.Text = "Workflow";
            // 
            // motorToolStripMenuItem
            // 
            this.motorToolStripMenuItem.Name = "motorToolStripMenuItem";
            this.motorToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.motorToolStripMenuItem.Text = "Motor";
            this.motorToolStripMenuItem.Click += new System.EventHandler(this.motorToolStripMenuItem_Click);
            // 
            // szervizToolStripMenuItem
            // 
            this.szervizToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mezoszinekHatterkepekToolStripMenuItem,
            this.rendszerParameterekToolStripMenuItem,
            this.felhasznaloiParameterekToolStripMenuItem,
            this.frissitesekLeirasaToolStripMenuItem});
            this.szervizToolStripMenuItem.Name = "szervizToolStripMenuItem";
            this.szervizToolStripMenuItem.Size = new System.Drawing.Size(54, 20);
            this.szervizToolStripMenuItem.Text = "Szervi&z";
            // 
            // mezoszinekHatterkepekToolStripMenuItem
            // 
            this.mezoszinekHatterkepekToolStripMenuItem.Name = "mezoszinekHatterkepekToolStripMenuItem";
            this.mezoszinekHatterkepekToolStripMenuItem.Size = new System.Drawing.Size(207, 22);
            this.mezoszinekHatterkepekToolStripMenuItem.Text = "&Mezőszínek, háttérképek";
	    // 
            // rendszerParameterekToolStripMenuItem
            // 
            this.rendszerParameterekToolStripMenuItem.Name = "rendszerParameterekToolStripMenuItem";
            this.rendszerParameterekToolStripMenuItem.Size = new System.Drawing.Size(207, 22);
            this.rendszerParameterekToolStripMenuItem.Text = "&Rendszer paraméterek";
	    // 
            // felhasznaloiParameterekToolStripMenuItem
            // 
            this.felhasznaloiParameterekToolStripMenuItem.Name = "felhasznaloiParameterekToolStripMenuItem";
            this.felhasznaloiParameterekToolStripMenuItem.Size = new System.Drawing.Size(207, 22);
            this.felhasznaloiParameterekToolStripMenuItem.Text = "&Felhasználói paraméterek";
	    // 
            // frissitesekLeirasaToolStripMenuItem
            // 
            this.frissitesekLeirasaToolStripMenuItem.Name = "frissitesekLeirasaToolStripMenuItem";
            this.frissitesekLeirasaToolStripMenuItem.Size = new System.Drawing.Size(207, 22);
            this.frissitesekLeirasaToolStripMenuItem.Text = "Fr&issítések leírása";
            // 
            // folyamataimToolStripMenuItem
            // 
            this.folyamataimToolStripMenuItem.Name = "folyamataimToolStripMenuItem";
            this.folyamataimToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.folyamataimToolStripMenuItem.Text = "Folyamataim";
            this.folyamataimToolStripMenuItem.Click += new System.EventHandler(this.folyamataimToolStripMenuItem_Click);
            // 
            // FoForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(592, 366);
            this.Controls.Add(this.foMenuStrip);
            this.Name = "FoForm";
            this.Controls.SetChildIndex(this.foMenuStrip, 0);
            this.foMenuStrip.ResumeLayout(false);
            this.foMenuStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
