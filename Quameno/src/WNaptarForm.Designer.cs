using Quameno.MyEnums;
namespace Quameno
{
    partial class WNaptarForm
    {
        private System.ComponentModel.IContainer components = null;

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
            this.components = new System.ComponentModel.Container();
            Calendar.DrawTool drawTool1 = new Calendar.DrawTool();
            this.dayView = new Calendar.DayView();
            this.kovetkezoHetButton = new MyButton(this.components);
            this.elozoHetButton = new MyButton(this.components);
            this.nap7Label = new MyLabel(this.components);
            this.nap6Label = new MyLabel(this.components);
            this.nap5Label = new MyLabel(this.components);
            this.nap4Label = new MyLabel(this.components);
            this.nap3Label = new MyLabel(this.components);
            this.nap2Label = new MyLabel(this.components);
            this.nap1Label = new MyLabel(this.components);
            this.hetNumericUpDown = new MyNumericUpDown(this.components);
            this.minLabel = new MyLabel(this.components);
            this.maxLabel = new MyLabel(this.components);
            this.oLabel = new MyLabel(this.components);
            this.selectedLabel = new MyLabel(this.components);
            this.sormagassagLabel = new MyLabel(this.components);
            this.magassagTrackBar = new System.Windows.Forms.TrackBar();
            ((System.ComponentModel.ISupportInitialize)(this.hetNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.magassagTrackBar)).BeginInit();
            this.SuspendLayout();
            // 
            // dayView
            // 
            drawTool1.DayView = this.dayView;
            this.dayView.ActiveTool = drawTool1;
            this.dayView.DaysToShow = 7;
            this.dayView.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.dayView.Font = new System.Drawing.Font("Segoe UI", 8F);
            this.dayView.HalfHourHeight = 30;
            this.dayView.Location = new System.Drawing.Point(0, 152);
            this.dayView.Name = "dayView";
            this.dayView.SelectionEnd = new System.DateTime(((long)(0)));
            this.dayView.SelectionStart = new System.DateTime(((long)(0)));
            this.dayView.Size = new System.Drawing.Size(1188, 450);
            this.dayView.StartDate = new System.DateTime(((long)(0)));
            this.dayView.StartHour = 7;
            this.dayView.TabIndex = 23;
            this.dayView.TabStop = false;
            this.dayView.Text = "dayView";
            this.dayView.WorkingHourStart = 6;
            this.dayView.WorkingMinuteEnd = 0;
            this.dayView.WorkingMinuteStart = 0;
            // 
            // kovetkezoHetButton
            // 
            this.kovetkezoHetButton.BoxType = BoxType.Normal;
            this.kovetkezoHetButton.DokumentumID = null;
            this.kovetkezoHetButton.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.kovetkezoHetButton.ForeColor = System.Drawing.Color.Black;
            this.kovetkezoHetButton.Image = global::Quameno.Properties.Resources.navigateRight_32x32;
            this.kovetkezoHetButton.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.kovetkezoHetButton.Location = new System.Drawing.Point(1138, 10);
            this.kovetkezoHetButton.Margin = new System.Windows.Forms.Padding(1);
            this.kovetkezoHetButton.Name = "kovetkezoHetButton";
            this.kovetkezoHetButton.Size = new System.Drawing.Size(40, 40);
            this.kovetkezoHetButton.TabIndex = 25;
            this.kovetkezoHetButton.TabStop = false;
            this.kovetkezoHetButton.Tipus = ButtonTipus.Normal;
            this.kovetkezoHetButton.ToolTip = "Következő hét";
            this.kovetkezoHetButton.UseVisualStyleBackColor = true;
            this.kovetkezoHetButton.Click += new System.EventHandler(this.kovetkezoHetButton_Click);
            // 
            // elozoHetButton
            // 
            this.elozoHetButton.BoxType = BoxType.Normal;
            this.elozoHetButton.DokumentumID = null;
            this.elozoHetButton.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.elozoHetButton.ForeColor = System.Drawing.Color.Black;
            this.elozoHetButton.Image = global::Quameno.Properties.Resources.navigateLeft_32x32;
            this.elozoHetButton.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.elozoHetButton.Location = new System.Drawing.Point(10, 10);
            this.elozoHetButton.Margin = new System.Windows.Forms.Padding(1);
            this.elozoHetButton.Name = "elozoHetButton";
            this.elozoHetButton.Size = new System.Drawing.Size(40, 40);
            this.elozoHetButton.TabIndex = 24;
            this.elozoHetButton.TabStop = false;
            this.elozoHetButton.Tipus = ButtonTipus.Normal;
            this.elozoHetButton.ToolTip = "Előző hét";
            this.elozoHetButton.UseVisualStyleBackColor = true;
            this.elozoHetButton.Click += new System.EventHandler(this.elozoHetButton_Click);
            // 
            // nap7Label
            // 
            this.nap7Label.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.nap7Label.BackColor = System.Drawing.Color.Transparent;
            this.nap7Label.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.nap7Label.Hivatkozas = false;
            this.nap7Label.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.nap7Label.Location = new System.Drawing.Point(1047, 131);
            this.nap7Label.Margin = new System.Windows.Forms.Padding(1);
            this.nap7Label.MyText = "Nap 7";
            this.nap7Label.Name = "nap7Label";
            this.nap7Label.Size = new System.Drawing.Size(120, 16);
            this.nap7Label.TabIndex = 32;
            this.nap7Label.Text = "Nap 7";
            this.nap7Label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.nap7Label.ToolTip = "";
            // 
            // nap6Label
            // 
            this.nap6Label.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.nap6Label.BackColor = System.Drawing.Color.Transparent;
            this.nap6Label.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.nap6Label.Hivatkozas = false;
            this.nap6Label.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.nap6Label.Location = new System.Drawing.Point(882, 131);
            this.nap6Label.Margin = new System.Windows.Forms.Padding(1);
            this.nap6Label.MyText = "Nap 6";
            this.nap6Label.Name = "nap6Label";
            this.nap6Label.Size = new System.Drawing.Size(120, 16);
            this.nap6Label.TabIndex = 31;
            this.nap6Label.Text = "Nap 6";
            this.nap6Label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.nap6Label.ToolTip = "";
            // 
            // nap5Label
            // 
            this.nap5Label.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.nap5Label.BackColor = System.Drawing.Color.Transparent;
            this.nap5Label.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.nap5Label.Hivatkozas = false;
            this.nap5Label.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.nap5Label.Location = new System.Drawing.Point(722, 131);
            this.nap5Label.Margin = new System.Windows.Forms.Padding(1);
            this.nap5Label.MyText = "Nap 5";
            this.nap5Label.Name = "nap5Label";
            this.nap5Label.Size = new System.Drawing.Size(120, 16);
            this.nap5Label.TabIndex = 30;
            this.nap5Label.Text = "Nap 5";
            this.nap5Label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.nap5Label.ToolTip = "";
            // 
            // nap4Label
            // 
            this.nap4Label.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.nap4Label.BackColor = System.Drawing.Color.Transparent;
            this.nap4Label.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.nap4Label.Hivatkozas = false;
            this.nap4Label.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.nap4Label.Location = new System.Drawing.Point(571, 131);
            this.nap4Label.Margin = new System.Windows.Forms.Padding(1);
            this.nap4Label.MyText = "Nap 4";
            this.nap4Label.Name = "nap4Label";
            this.nap4Label.Size = new System.Drawing.Size(120, 16);
            this.nap4Label.TabIndex = 29;
            this.nap4Label.Text = "Nap 4";
            this.nap4Label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.nap4Label.ToolTip = "";
            // 
            // nap3Label
            // 
            this.nap3Label.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.nap3Label.BackColor = System.Drawing.Color.Transparent;
            this.nap3Label.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.nap3Label.Hivatkozas = false;
            this.nap3Label.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.nap3Label.Location = new System.Drawing.Point(408, 131);
            this.nap3Label.Margin = new System.Windows.Forms.Padding(1);
            this.nap3Label.MyText = "Nap 3";
            this.nap3Label.Name = "nap3Label";
            this.nap3Label.Size = new System.Drawing.Size(120, 16);
            this.nap3Label.TabIndex = 28;
            this.nap3Label.Text = "Nap 3";
            this.nap3Label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.nap3Label.ToolTip = "";
            // 
            // nap2Label
            // 
            this.nap2Label.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.nap2Label.BackColor = System.Drawing.Color.Transparent;
            this.nap2Label.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.nap2Label.Hivatkozas = false;
            this.nap2Label.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.nap2Label.Location = new System.Drawing.Point(248, 131);
            this.nap2Label.Margin = new System.Windows.Forms.Padding(1);
            this.nap2Label.MyText = "Nap 2";
            this.nap2Label.Name = "nap2Label";
            this.nap2Label.Size = new System.Drawing.Size(120, 16);
            this.nap2Label.TabIndex = 27;
            this.nap2Label.Text = "Nap 2";
            this.nap2Label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.nap2Label.ToolTip = "";
            // 
            // nap1Label
            // 
            this.nap1Label.BackColor = System.Drawing.Color.Transparent;
            this.nap1Label.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.nap1Label.Hivatkozas = false;
            this.nap1Label.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.nap1Label.Location = new System.Drawing.Point(84, 131);
            this.nap1Label.Margin = new System.Windows.Forms.Padding(1);
            this.nap1Label.MyText = "Nap 1";
            this.nap1Label.Name = "nap1Label";
            this.nap1Label.Size = new System.Drawing.Size(120, 16);
            this.nap1Label.TabIndex = 26;
            this.nap1Label.Text = "Nap 1";
            this.nap1Label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.nap1Label.ToolTip = "";
            // 
            // hetNumericUpDown
            // 
            this.hetNumericUpDown.AlapErtek = null;
            this.hetNumericUpDown.AutoSelectAll = false;
            this.hetNumericUpDown.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.hetNumericUpDown.BoxType = BoxType.Normal;
            this.hetNumericUpDown.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.hetNumericUpDown.KezelFunk = null;
            this.hetNumericUpDown.Location = new System.Drawing.Point(1138, 68);
            this.hetNumericUpDown.Margin = new System.Windows.Forms.Padding(1);
            this.hetNumericUpDown.Maximum = new decimal(new int[] {
            54,
            0,
            0,
            0});
            this.hetNumericUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.hetNumericUpDown.MltID = null;
            this.hetNumericUpDown.Name = "hetNumericUpDown";
            this.hetNumericUpDown.Size = new System.Drawing.Size(41, 26);
            this.hetNumericUpDown.TabIndex = 33;
            this.hetNumericUpDown.TabStop = false;
            this.hetNumericUpDown.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.hetNumericUpDown.ThousandsSeparator = true;
            this.hetNumericUpDown.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.hetNumericUpDown.ValueChanged += new System.EventHandler(this.hetNumericUpDown_ValueChanged);
            this.hetNumericUpDown.Leave += new System.EventHandler(this.hetNumericUpDown_Leave);
            // 
            // minLabel
            // 
            this.minLabel.AutoSize = true;
            this.minLabel.BackColor = System.Drawing.Color.Transparent;
            this.minLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.minLabel.Hivatkozas = false;
            this.minLabel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.minLabel.Location = new System.Drawing.Point(84, 100);
            this.minLabel.Margin = new System.Windows.Forms.Padding(1);
            this.minLabel.MyText = "Min.";
            this.minLabel.Name = "minLabel";
            this.minLabel.Size = new System.Drawing.Size(33, 16);
            this.minLabel.TabIndex = 37;
            this.minLabel.Text = "Min.";
            this.minLabel.ToolTip = "";
            // 
            // maxLabel
            // 
            this.maxLabel.AutoSize = true;
            this.maxLabel.BackColor = System.Drawing.Color.Transparent;
            this.maxLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.maxLabel.Hivatkozas = false;
            this.maxLabel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.maxLabel.Location = new System.Drawing.Point(359, 100);
            this.maxLabel.Margin = new System.Windows.Forms.Padding(1);
            this.maxLabel.MyText = "Max.";
            this.maxLabel.Name = "maxLabel";
            this.maxLabel.Size = new System.Drawing.Size(37, 16);
            this.maxLabel.TabIndex = 39;
            this.maxLabel.Text = "Max.";
            this.maxLabel.ToolTip = "";
            // 
            // oLabel
            // 
            this.oLabel.AutoSize = true;
            this.oLabel.BackColor = System.Drawing.Color.Transparent;
            this.oLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.oLabel.Hivatkozas = false;
            this.oLabel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.oLabel.Location = new System.Drawing.Point(183, 100);
            this.oLabel.Margin = new System.Windows.Forms.Padding(1);
            this.oLabel.MyText = "O";
            this.oLabel.Name = "oLabel";
            this.oLabel.Size = new System.Drawing.Size(18, 16);
            this.oLabel.TabIndex = 38;
            this.oLabel.Text = "O";
            this.oLabel.ToolTip = "";
            // 
            // selectedLabel
            // 
            this.selectedLabel.AutoSize = true;
            this.selectedLabel.BackColor = System.Drawing.Color.Transparent;
            this.selectedLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.selectedLabel.Hivatkozas = false;
            this.selectedLabel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.selectedLabel.Location = new System.Drawing.Point(396, 73);
            this.selectedLabel.Margin = new System.Windows.Forms.Padding(1);
            this.selectedLabel.MyText = "";
            this.selectedLabel.Name = "selectedLabel";
            this.selectedLabel.Size = new System.Drawing.Size(0, 16);
            this.selectedLabel.TabIndex = 36;
            this.selectedLabel.ToolTip = "";
            // 
            // sormagassagLabel
            // 
            this.sormagassagLabel.AutoSize = true;
            this.sormagassagLabel.BackColor = System.Drawing.Color.Transparent;
            this.sormagassagLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.sormagassagLabel.Hivatkozas = false;
            this.sormagassagLabel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.sormagassagLabel.Location = new System.Drawing.Point(3, 73);
            this.sormagassagLabel.Margin = new System.Windows.Forms.Padding(1);
            this.sormagassagLabel.MyText = "Sormagasság";
            this.sormagassagLabel.Name = "sormagassagLabel";
            this.sormagassagLabel.Size = new System.Drawing.Size(88, 16);
            this.sormagassagLabel.TabIndex = 34;
            this.sormagassagLabel.Text = "Sormagasság";
            this.sormagassagLabel.ToolTip = "";
            // 
            // magassagTrackBar
            // 
            this.magassagTrackBar.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.magassagTrackBar.Location = new System.Drawing.Point(87, 68);
            this.magassagTrackBar.Maximum = 30;
            this.magassagTrackBar.Minimum = -15;
            this.magassagTrackBar.Name = "magassagTrackBar";
            this.magassagTrackBar.Size = new System.Drawing.Size(298, 45);
            this.magassagTrackBar.TabIndex = 35;
            this.magassagTrackBar.TabStop = false;
            this.magassagTrackBar.Scroll += new System.EventHandler(this.magassagTrackBar_Scroll_1);
            // 
            // WNaptarForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1188, 602);
            this.Controls.Add(this.minLabel);
            this.Controls.Add(this.maxLabel);
            this.Controls.Add(this.oLabel);
            this.Controls.Add(this.selectedLabel);
            this.Controls.Add(this.sormagassagLabel);
            this.Controls.Add(this.magassagTrackBar);
            this.Controls.Add(this.hetNumericUpDown);
            this.Controls.Add(this.nap7Label);
            this.Controls.Add(this.nap6Label);
            this.Controls.Add(this.nap5Label);
            this.Controls.Add(this.nap4Label);
            this.Controls.Add(this.nap3Label);
            this.Controls.Add(this.nap2Label);
            this.Controls.Add(this.nap1Label);
            this.Controls.Add(this.kovetkezoHetButton);
            this.Controls.Add(this.elozoHetButton);
            this.Controls.Add(this.dayView);
            this.Name = "WNaptarForm";
            this.Text = "Form1";
            this.Load += new System.EventHandler(this.WNaptarForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.hetNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.magassagTrackBar)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private Calendar.DayView dayView;
        private MyButton elozoHetButton;
        private MyButton kovetkezoHetButton;
        private MyLabel nap7Label;
        private MyLabel nap6Label;
        private MyLabel nap5Label;
        private MyLabel nap4Label;
        private MyLabel nap3Label;
        private MyLabel nap2Label;
        private MyLabel nap1Label;
        private MyNumericUpDown hetNumericUpDown;
        private MyLabel minLabel;
        private MyLabel maxLabel;
        private MyLabel oLabel;
        private MyLabel selectedLabel;
        private MyLabel sormagassagLabel;
        private System.Windows.Forms.TrackBar magassagTrackBar;
    }
}
