using System;
using System.ComponentModel;
using System.Windows.Forms;
using Quameno.MyEnums;

namespace Quameno
{
    /// <summary>
    /// Shows the ToolTip text of the project's controls on hover. A control gets its own ToolTip
    /// component on the first non-empty text; it goes into the form's container, so it is disposed
    /// with the form. It shows also over a window that isn't the active one.
    /// </summary>
    internal static class MyToolTip
    {
        public static System.Windows.Forms.ToolTip Beallit(Control control, IContainer container, System.Windows.Forms.ToolTip toolTip, string text)
        {
            if (toolTip == null)
            {
                if (String.IsNullOrEmpty(text))
                    return null;
                toolTip = container != null ? new System.Windows.Forms.ToolTip(container) : new System.Windows.Forms.ToolTip();
                toolTip.ShowAlways = true;
            }
            toolTip.SetToolTip(control, text);
            return toolTip;
        }
    }

    public class MyButton : Button
    {
        private IContainer container;
        private System.Windows.Forms.ToolTip toolTip;
        private string toolTipText = "";

        public MyButton(IContainer container)
        {
            container.Add(this);
            this.container = container;
        }

        public BoxType BoxType { get; set; }

        public ButtonTipus Tipus { get; set; }

        /// <summary>
        /// The document the button belongs to; null when none.
        /// </summary>
        public int? DokumentumID { get; set; }

        /// <summary>
        /// Text shown when the mouse rests on the button.
        /// </summary>
        public string ToolTip
        {
            get { return toolTipText; }
            set
            {
                toolTipText = value ?? "";
                toolTip = MyToolTip.Beallit(this, container, toolTip, toolTipText);
            }
        }
    }

    public class MyLabel : Label
    {
        private IContainer container;
        private System.Windows.Forms.ToolTip toolTip;
        private string toolTipText = "";

        public MyLabel(IContainer container)
        {
            container.Add(this);
            this.container = container;
        }

        /// <summary>
        /// True when the label is a link to something else.
        /// </summary>
        public bool Hivatkozas { get; set; }

        /// <summary>
        /// The label's own text; setting it sets Text.
        /// </summary>
        public string MyText
        {
            get { return Text; }
            set { Text = value; }
        }

        public string ToolTip
        {
            get { return toolTipText; }
            set
            {
                toolTipText = value ?? "";
                toolTip = MyToolTip.Beallit(this, container, toolTip, toolTipText);
            }
        }
    }

    public class MyTextBox : TextBox
    {
        private IContainer container;
        private System.Windows.Forms.ToolTip toolTip;
        private string toolTipText = "";

        public MyTextBox(IContainer container)
        {
            container.Add(this);
            this.container = container;
        }

        /// <summary>
        /// Default value of the field; null when none.
        /// </summary>
        public object AlapErtek { get; set; }

        public bool AutoSelectAll { get; set; }

        public BoxType BoxType { get; set; }

        /// <summary>
        /// The previous value of the field.
        /// </summary>
        public string Elozo { get; set; }

        public int Index { get; set; }

        /// <summary>
        /// Name of the handler function of the field; null when none.
        /// </summary>
        public string KezelFunk { get; set; }

        public bool LetiltottSzerkesztes { get; set; }

        /// <summary>
        /// MLT field id of the database field shown; null when none.
        /// </summary>
        public int? MltID { get; set; }

        public string ToolTip
        {
            get { return toolTipText; }
            set
            {
                toolTipText = value ?? "";
                toolTip = MyToolTip.Beallit(this, container, toolTip, toolTipText);
            }
        }
    }

    public class MyNumericUpDown : NumericUpDown
    {
        public MyNumericUpDown(IContainer container)
        {
            container.Add(this);
        }

        public object AlapErtek { get; set; }

        public bool AutoSelectAll { get; set; }

        public BoxType BoxType { get; set; }

        public string KezelFunk { get; set; }

        public int? MltID { get; set; }
    }

    /// <summary>
    /// Date picker whose MyValue is null when the field may stay empty (LehetUres) and its check box
    /// is cleared.
    /// </summary>
    public class MyDateTimePicker : DateTimePicker
    {
        private DatumMod datumMod;
        private bool lehetUres;

        public MyDateTimePicker(IContainer container)
        {
            container.Add(this);
            DatumMod = DatumMod.Datum;
        }

        public object AlapErtek { get; set; }

        public BoxType BoxType { get; set; }

        public int Index { get; set; }

        public string KezelFunk { get; set; }

        public int? MltID { get; set; }

        /// <summary>
        /// Datum: the date only (yyyy.MM.dd); DatumIdo: date and time (yyyy.MM.dd HH:mm).
        /// </summary>
        public DatumMod DatumMod
        {
            get { return datumMod; }
            set
            {
                datumMod = value;
                Format = DateTimePickerFormat.Custom;
                CustomFormat = value == DatumMod.DatumIdo ? "yyyy.MM.dd HH:mm" : "yyyy.MM.dd";
            }
        }

        /// <summary>
        /// The field may stay empty: a check box before the date tells whether it is filled in.
        /// </summary>
        public bool LehetUres
        {
            get { return lehetUres; }
            set
            {
                lehetUres = value;
                ShowCheckBox = value;
            }
        }

        /// <summary>
        /// The value, or null when LehetUres and the check box is cleared. In Datum mode the time of
        /// day is dropped.
        /// </summary>
        public DateTime? MyValue
        {
            get
            {
                if (lehetUres && !Checked)
                    return null;
                return datumMod == DatumMod.Datum ? Value.Date : Value;
            }
            set
            {
                if (value == null)
                {
                    if (lehetUres)
                        Checked = false;
                }
                else
                {
                    Value = value.Value;
                    if (lehetUres)
                        Checked = true;
                }
            }
        }
    }
}
