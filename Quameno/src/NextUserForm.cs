/*
 * Dialog that forwards a workflow step to another user. The constructor keeps the IDs of the
 * workflow header, the current wfsor row and the schema. Clicking the search picture opens
 * TorzsKeresesForm over user2, and WriteNextUser loads the chosen user's name and photo.
 * rendbenButton_Click then inserts a new wfsor row for that user, linked to the current row,
 * stamps SendTime on the current row and closes the form.
 */
namespace Quameno {
    using System;
    using System.Data;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.IO;
    using System.Windows.Forms;

  public class NextUserForm : System.Windows.Forms.Form {
    //Tables
    private  DataTable userDT;
    private int wffejID;
    /// <summary>
    /// The current row: it becomes FoWfsorID of the inserted row and is the row whose SendTime is
    /// set.
    /// </summary>
    private int wfsorID;
    private int wfsemasID;
    private Quameno.MyButton megsemButton;
    private Quameno.MyButton rendbenButton;
    private Quameno.MyLabel labelNextUser;
    private Quameno.MyTextBox textBoxNextUserName;
    private Quameno.MyLabel labelRiasztasiIdo;
    private Quameno.MyDateTimePicker dateTimePickerAlertTime;
    private Quameno.MyLabel labelHatarido;
    private Quameno.MyDateTimePicker datePickerTimeLimit;
    private System.Windows.Forms.PictureBox pictureFindUser;
    private System.Windows.Forms.PictureBox nextUserPicturebox;
    /// <summary>
    /// Stays empty until a user is picked; rendbenButton_Click refuses to forward while it is
    /// blank.
    /// </summary>
    private string nextuserName = "";
    /// <summary>
    /// The chosen user's ID as text, passed as UserID of the new wfsor row.
    /// </summary>
    private string nextuser = "";
    private System.ComponentModel.IContainer components = null;
    #region Windows Form Designer generated code
    public NextUserForm(int wffejidx,int wfsoridx,int wfsemasIDx)
    {
        InitializeComponent();
        wffejID=wffejidx;
        wfsorID=wfsoridx;
        wfsemasID=wfsemasIDx;
    }
    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
        if (components != null) components.Dispose();
      base.Dispose(disposing);
    }

  //--------------------------
    
    private void NextUserForm_Load(object sender, EventArgs e) {
            
    }
    
    private void pictureFindUser_Click(object sender, EventArgs e) {
        TorzsKeresesForm torzsKereses=new TorzsKeresesForm("Felhasználók",
                "user2",
                "select * from user2 ",
                "userID2",
                new string[]{ });

        // Only an OK result is used; the selected row's userID2 cell is converted to int before
        // the lookup.
        if (torzsKereses.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
            WriteNextUser(Convert.ToInt32(torzsKereses.SelectedRow.Cells["userID2"].Value));
        }
        torzsKereses.Dispose();
    }

    private void WriteNextUser(int UserIDx) { 
            // The SQL turns each NUL character of the stored image into a hex text marker, and the
            // Replace below turns that marker back into NUL before writing the file.
            userDT=MyData.Lekerdezes(@"
                select REPLACE(CAST(isnull(SZEMELY.kep,'') AS varchar(MAX)) COLLATE SQL_Hungarian_CP1250_CI_AS, CHAR(0), CONVERT(VARCHAR(10), master.dbo.fn_varbintohexstr(0))) as foto,* from USERS
                 LEFT join SZEMELY ON SZEMELY.SZEMELYID=USERS.SZEMELYID  where USERS.USERID="+UserIDx);
            // Rows[0] assumes the ID matched; with no matching row this line throws.
            nextuser=userDT.Rows[0]["userID"].ToString();
            textBoxNextUserName.Text=userDT.Rows[0]["usernev"].ToString();
            nextuserName=userDT.Rows[0]["usernev"].ToString();
            // For user ID 12 the photo path is DokumentumPath followed by 12_user.jpg.
            String kepFile=Vezerlo.DokumentumPath+nextuser+"_user.jpg";
            // A blank foto leaves any file already on disk in place, so a photo written earlier is
            // still shown; without a file the default icon is used.
            if (userDT.Rows[0]["foto"].ToString().Trim() != "")
                MyUtility.StrToFile(kepFile, userDT.Rows[0]["foto"].ToString().Replace("0x00000000", "\0"));
            if (File.Exists(kepFile)) {
                // Read through memory, so the image does not keep the file open for the next rewrite.
                nextUserPicturebox.Image = Image.FromStream(new MemoryStream(File.ReadAllBytes(kepFile)));
                kerekFoto(nextUserPicturebox);
            }
            else {
                nextUserPicturebox.Image = Quameno.Properties.Resources.client_48x48;
                kerekFoto(nextUserPicturebox);
            }


    
    }

    private void rendbenButton_Click(object sender, EventArgs e) {
            if (nextuserName.Trim() == ""){
                MessageBox.Show("Kinek tobábbítsam?");
            }
            else {
                // Parameters in order: header ID, current user as creator, chosen user, current
                // row as parent, schema ID, and the deadline picker value.
                MyData.Insert("Insert into  wfsor (wffejID,CreUser,UserID,FoWfsorID,WFsemasID,TimeLimit) values (?,?,?,?,?,?)",
                    new object[] { wffejID, Vezerlo.UserID, nextuser, wfsorID, wfsemasID, datePickerTimeLimit.MyValue });
                // The current row is stamped only after the new row is inserted.
                MyData.Karbantartas("Update wfsor set SendTime=getdate() where wfsorID="+ wfsorID);
                MessageBox.Show("Továbbítva:"+nextuserName);
                this.Close();
            }
    }
        
    /// <summary>
    /// Clips the picture box to a rounded rectangle: four 90 degree arcs of a 75-pixel circle sit
    /// in the corners and the path joins them. For the 110x99 box this gives corner radius 37.5
    /// with straight edges 35 pixels wide and 24 pixels tall.
    /// </summary>
    private void kerekFoto(PictureBox pb) {
            Rectangle bounds = new Rectangle(0, 0, pb.Width, pb.Height);
            GraphicsPath graphicsPath = new GraphicsPath();
            int diameter = 75;
            graphicsPath.AddArc(bounds.X, bounds.Y, diameter, diameter, 180, 90);
            graphicsPath.AddArc(bounds.X + bounds.Width - diameter, bounds.Y, diameter, diameter, 270, 90);
            graphicsPath.AddArc(bounds.X + bounds.Width - diameter, bounds.Y + bounds.Height - diameter, diameter, diameter, 0, 90);
            graphicsPath.AddArc(bounds.X, bounds.Y + bounds.Height - diameter, diameter, diameter, 90, 90);
            pb.Region = new Region(graphicsPath);
    }
    
    /// <summary>
    /// megsemButton carries DialogResult.Cancel, so it closes the form when shown with ShowDialog
    /// without any handler.
    /// </summary>
    private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.megsemButton = new Quameno.MyButton(this.components);
            this.rendbenButton = new Quameno.MyButton(this.components);
            this.labelNextUser = new Quameno.MyLabel(this.components);
            this.textBoxNextUserName = new Quameno.MyTextBox(this.components);
            this.labelRiasztasiIdo = new Quameno.MyLabel(this.components);
            this.dateTimePickerAlertTime = new Quameno.MyDateTimePicker(this.components);
            this.labelHatarido = new Quameno.MyLabel(this.components);
            this.datePickerTimeLimit = new Quameno.MyDateTimePicker(this.components);
            this.pictureFindUser = new System.Windows.Forms.PictureBox();
            this.nextUserPicturebox = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureFindUser)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.nextUserPicturebox)).BeginInit();
            this.SuspendLayout();
            // 
            // megsemButton
            // 
            this.megsemButton.BoxType = Quameno.MyEnums.BoxType.Nincs;
            this.megsemButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.megsemButton.DokumentumID = null;
            this.megsemButton.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.megsemButton.ForeColor = System.Drawing.Color.Red;
            this.megsemButton.Location = new System.Drawing.Point(263, 283);
            this.megsemButton.Margin = new System.Windows.Forms.Padding(1);
            this.megsemButton.Name = "megsemButton";
            this.megsemButton.Size = new System.Drawing.Size(113, 26);
            this.megsemButton.TabIndex = 3;
            this.megsemButton.Text = "Mégsem";
            this.megsemButton.Tipus = Quameno.MyEnums.ButtonTipus.bSutniGomb;
            this.megsemButton.ToolTip = "Mégsem";
            this.megsemButton.UseVisualStyleBackColor = true;
            // 
            // rendbenButton
            // 
            this.rendbenButton.BoxType = Quameno.MyEnums.BoxType.Nincs;
            this.rendbenButton.DokumentumID = null;
            this.rendbenButton.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.rendbenButton.ForeColor = System.Drawing.Color.Green;
            this.rendbenButton.Location = new System.Drawing.Point(134, 283);
            this.rendbenButton.Margin = new System.Windows.Forms.Padding(1);
            this.rendbenButton.Name = "rendbenButton";
            this.rendbenButton.Size = new System.Drawing.Size(100, 26);
            this.rendbenButton.TabIndex = 2;
            this.rendbenButton.Text = "Rendben\r\n";
            this.rendbenButton.Tipus = Quameno.MyEnums.ButtonTipus.bMentesGomb;
            this.rendbenButton.ToolTip = "Rendben\r\n";
            this.rendbenButton.UseVisualStyleBackColor = true;
            this.rendbenButton.Click += new System.EventHandler(this.rendbenButton_Click);
            // 
            // labelNextUser
            // 
            this.labelNextUser.AutoSize = true;
            this.labelNextUser.BackColor = System.Drawing.Color.Transparent;
            this.labelNextUser.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.labelNextUser.Hivatkozas = false;
            this.labelNextUser.Location = new System.Drawing.Point(40, 62);
            this.labelNextUser.Margin = new System.Windows.Forms.Padding(1);
            this.labelNextUser.MyText = "Felelős felhasználó";
            this.labelNextUser.Name = "labelNextUser";
            this.labelNextUser.Size = new System.Drawing.Size(119, 16);
            this.labelNextUser.TabIndex = 12;
            this.labelNextUser.Text = "Felelős felhasználó";
            this.labelNextUser.ToolTip = "";
            // 
            // textBoxNextUserName
            // 
            this.textBoxNextUserName.AlapErtek = null;
            this.textBoxNextUserName.AutoSelectAll = false;
            this.textBoxNextUserName.BoxType = Quameno.MyEnums.BoxType.Nincs;
            this.textBoxNextUserName.Elozo = "";
            this.textBoxNextUserName.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.textBoxNextUserName.Index = 0;
            this.textBoxNextUserName.KezelFunk = null;
            this.textBoxNextUserName.LetiltottSzerkesztes = false;
            this.textBoxNextUserName.Location = new System.Drawing.Point(180, 62);
            this.textBoxNextUserName.Margin = new System.Windows.Forms.Padding(1);
            this.textBoxNextUserName.MltID = null;
            this.textBoxNextUserName.Name = "textBoxNextUserName";
            this.textBoxNextUserName.ReadOnly = true;
            this.textBoxNextUserName.Size = new System.Drawing.Size(210, 26);
            this.textBoxNextUserName.TabIndex = 13;
            this.textBoxNextUserName.ToolTip = "";
            // 
            // labelRiasztasiIdo
            // 
            this.labelRiasztasiIdo.AutoSize = true;
            this.labelRiasztasiIdo.BackColor = System.Drawing.Color.Transparent;
            this.labelRiasztasiIdo.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.labelRiasztasiIdo.Hivatkozas = false;
            this.labelRiasztasiIdo.Location = new System.Drawing.Point(40, 119);
            this.labelRiasztasiIdo.Margin = new System.Windows.Forms.Padding(1);
            this.labelRiasztasiIdo.MyText = "Riasztási idő";
            this.labelRiasztasiIdo.Name = "labelRiasztasiIdo";
            this.labelRiasztasiIdo.Size = new System.Drawing.Size(83, 16);
            this.labelRiasztasiIdo.TabIndex = 16;
            this.labelRiasztasiIdo.Text = "Riasztási idő";
            this.labelRiasztasiIdo.ToolTip = "";
            // 
            // dateTimePickerAlertTime
            // 
            this.dateTimePickerAlertTime.AlapErtek = null;
            this.dateTimePickerAlertTime.BoxType = Quameno.MyEnums.BoxType.Nincs;
            this.dateTimePickerAlertTime.DatumMod = Quameno.MyEnums.DatumMod.DatumIdo;
            this.dateTimePickerAlertTime.Index = 0;
            this.dateTimePickerAlertTime.KezelFunk = null;
            this.dateTimePickerAlertTime.LehetUres = true;
            this.dateTimePickerAlertTime.Location = new System.Drawing.Point(180, 119);
            this.dateTimePickerAlertTime.Margin = new System.Windows.Forms.Padding(1);
            this.dateTimePickerAlertTime.MaxDate = new System.DateTime(9998, 12, 31, 0, 0, 0, 0);
            this.dateTimePickerAlertTime.MinDate = new System.DateTime(1900, 1, 1, 0, 0, 0, 0);
            this.dateTimePickerAlertTime.MltID = null;
            this.dateTimePickerAlertTime.MyValue = new System.DateTime(2019, 2, 15, 9, 27, 36, 517);
            this.dateTimePickerAlertTime.Name = "dateTimePickerAlertTime";
            this.dateTimePickerAlertTime.Size = new System.Drawing.Size(161, 26);
            this.dateTimePickerAlertTime.TabIndex = 17;
            this.dateTimePickerAlertTime.TabStop = false;
            // 
            // labelHatarido
            // 
            this.labelHatarido.AutoSize = true;
            this.labelHatarido.BackColor = System.Drawing.Color.Transparent;
            this.labelHatarido.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.labelHatarido.Hivatkozas = false;
            this.labelHatarido.Location = new System.Drawing.Point(40, 92);
            this.labelHatarido.Margin = new System.Windows.Forms.Padding(1);
            this.labelHatarido.MyText = "Határidő";
            this.labelHatarido.Name = "labelHatarido";
            this.labelHatarido.Size = new System.Drawing.Size(56, 16);
            this.labelHatarido.TabIndex = 14;
            this.labelHatarido.Text = "Határidő";
            this.labelHatarido.ToolTip = "";
            // 
            // datePickerTimeLimit
            // 
            this.datePickerTimeLimit.AlapErtek = null;
            this.datePickerTimeLimit.BoxType = Quameno.MyEnums.BoxType.Nincs;
            this.datePickerTimeLimit.DatumMod = Quameno.MyEnums.DatumMod.DatumIdo;
            this.datePickerTimeLimit.Index = 0;
            this.datePickerTimeLimit.KezelFunk = null;
            this.datePickerTimeLimit.LehetUres = true;
            this.datePickerTimeLimit.Location = new System.Drawing.Point(180, 92);
            this.datePickerTimeLimit.Margin = new System.Windows.Forms.Padding(1);
            this.datePickerTimeLimit.MaxDate = new System.DateTime(9998, 12, 31, 0, 0, 0, 0);
            this.datePickerTimeLimit.MinDate = new System.DateTime(1900, 1, 1, 0, 0, 0, 0);
            this.datePickerTimeLimit.MltID = null;
            this.datePickerTimeLimit.MyValue = new System.DateTime(2019, 2, 15, 9, 27, 36, 517);
            this.datePickerTimeLimit.Name = "datePickerTimeLimit";
            this.datePickerTimeLimit.Size = new System.Drawing.Size(161, 26);
            this.datePickerTimeLimit.TabIndex = 15;
            this.datePickerTimeLimit.TabStop = false;
            // 
            // pictureFindUser
            // 
            this.pictureFindUser.Image = global::Quameno.Properties.Resources.find_user;
            this.pictureFindUser.Location = new System.Drawing.Point(394, 26);
            this.pictureFindUser.Name = "pictureFindUser";
            this.pictureFindUser.Size = new System.Drawing.Size(61, 62);
            this.pictureFindUser.TabIndex = 18;
            this.pictureFindUser.TabStop = false;
            this.pictureFindUser.Click += new System.EventHandler(this.pictureFindUser_Click);
            // 
            // nextUserPicturebox
            // 
            this.nextUserPicturebox.Image = global::Quameno.Properties.Resources.client_48x48;
            this.nextUserPicturebox.Location = new System.Drawing.Point(345, 94);
            this.nextUserPicturebox.Name = "nextUserPicturebox";
            this.nextUserPicturebox.Size = new System.Drawing.Size(110, 99);
            this.nextUserPicturebox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.nextUserPicturebox.TabIndex = 19;
            this.nextUserPicturebox.TabStop = false;
            // 
            // NextUserForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 344);
            this.Controls.Add(this.nextUserPicturebox);
            this.Controls.Add(this.pictureFindUser);
            this.Controls.Add(this.labelNextUser);
            this.Controls.Add(this.textBoxNextUserName);
            this.Controls.Add(this.labelRiasztasiIdo);
            this.Controls.Add(this.dateTimePickerAlertTime);
            this.Controls.Add(this.labelHatarido);
            this.Controls.Add(this.datePickerTimeLimit);
            this.Controls.Add(this.megsemButton);
            this.Controls.Add(this.rendbenButton);
            this.Name = "NextUserForm";
            this.Text = "Felelős beállítása";
            this.Load += new System.EventHandler(this.NextUserForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureFindUser)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.nextUserPicturebox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

    }
    #endregion
    }
}    
