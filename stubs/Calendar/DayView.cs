// A stand-in for the third-party Calendar.DayView control (and its DrawTool), which is not on
// NuGet; for this machine only. It has just the members WNaptarForm sets and reads, and draws
// DaysToShow day columns of half-hour rows from StartDate and StartHour, working hours shaded.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Calendar
{
    /// <summary>
    /// The tool the day view works with (in the original: selecting a time range with the mouse).
    /// </summary>
    public class DrawTool
    {
        public DayView DayView { get; set; }
    }

    /// <summary>
    /// Week view: a column per day from StartDate, a row per half hour from StartHour, the hours on
    /// the left. Rows inside the working hours are white, the rest shaded.
    /// </summary>
    public class DayView : Control
    {
        private const int oraSzelesseg = 50;

        private DrawTool activeTool;
        private int daysToShow = 1;
        private int halfHourHeight = 18;
        private DateTime selectionStart;
        private DateTime selectionEnd;
        private DateTime startDate = DateTime.Today;
        private int startHour = 8;
        private int workingHourStart = 8;
        private int workingMinuteStart = 30;
        private int workingHourEnd = 18;
        private int workingMinuteEnd = 0;

        public DayView()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
        }

        public DrawTool ActiveTool
        {
            get { return activeTool; }
            set { activeTool = value; }
        }

        public int DaysToShow
        {
            get { return daysToShow; }
            set { daysToShow = Math.Max(1, value); Invalidate(); }
        }

        public int HalfHourHeight
        {
            get { return halfHourHeight; }
            set { halfHourHeight = Math.Max(1, value); Invalidate(); }
        }

        public DateTime SelectionStart
        {
            get { return selectionStart; }
            set { selectionStart = value; Invalidate(); }
        }

        public DateTime SelectionEnd
        {
            get { return selectionEnd; }
            set { selectionEnd = value; Invalidate(); }
        }

        /// <summary>
        /// The first day shown (the time of day is dropped).
        /// </summary>
        public DateTime StartDate
        {
            get { return startDate; }
            set { startDate = value.Date; Invalidate(); }
        }

        /// <summary>
        /// The hour of the top row.
        /// </summary>
        public int StartHour
        {
            get { return startHour; }
            set { startHour = Math.Min(23, Math.Max(0, value)); Invalidate(); }
        }

        public int WorkingHourStart
        {
            get { return workingHourStart; }
            set { workingHourStart = value; Invalidate(); }
        }

        public int WorkingMinuteStart
        {
            get { return workingMinuteStart; }
            set { workingMinuteStart = value; Invalidate(); }
        }

        public int WorkingHourEnd
        {
            get { return workingHourEnd; }
            set { workingHourEnd = value; Invalidate(); }
        }

        public int WorkingMinuteEnd
        {
            get { return workingMinuteEnd; }
            set { workingMinuteEnd = value; Invalidate(); }
        }

        /// <summary>
        /// A click takes the focus, so the control the user was typing in is left.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.Clear(BackColor);

            int napSzelesseg = Math.Max(1, (ClientSize.Width - oraSzelesseg) / daysToShow);
            int munkaKezdet = workingHourStart * 60 + workingMinuteStart;
            int munkaVeg = workingHourEnd * 60 + workingMinuteEnd;

            using (Brush szurke = new SolidBrush(Color.FromArgb(230, 237, 247)))
            using (Pen felOraToll = new Pen(Color.FromArgb(220, 220, 220)))
            using (Pen oraToll = new Pen(Color.FromArgb(165, 191, 225)))
            using (Brush szovegEcset = new SolidBrush(ForeColor))
            {
                // Rows from StartHour to midnight, as many as fit.
                for (int sor = 0; startHour * 2 + sor < 48 && sor * halfHourHeight < ClientSize.Height; sor++)
                {
                    int perc = startHour * 60 + sor * 30;
                    int y = sor * halfHourHeight;

                    if (perc < munkaKezdet || perc >= munkaVeg)
                        g.FillRectangle(szurke, oraSzelesseg, y, napSzelesseg * daysToShow, halfHourHeight);

                    g.DrawLine(perc % 60 == 0 ? oraToll : felOraToll, perc % 60 == 0 ? 0 : oraSzelesseg, y, oraSzelesseg + napSzelesseg * daysToShow, y);
                    if (perc % 60 == 0)
                        g.DrawString((perc / 60).ToString("00") + ":00", Font, szovegEcset, 4, y + 2);
                }

                for (int nap = 0; nap <= daysToShow; nap++)
                    g.DrawLine(oraToll, oraSzelesseg + nap * napSzelesseg, 0, oraSzelesseg + nap * napSzelesseg, ClientSize.Height);
            }
        }
    }
}
