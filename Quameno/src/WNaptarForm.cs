/*
 * Shows a seven-day calendar one week at a time, always starting on a Monday, with a date label
 * above each day column and a week-number box. Load puts the view on the current week's Monday.
 * The arrow buttons and the week box then move dayView.StartDate, and each move calls
 * NaptarFrissit to rewrite the labels and the week number from that date. A track bar sets the
 * height of each half-hour row.
 */
using System;
using System.Data;
using System.Windows.Forms;
using Calendar;
using System.Globalization;

namespace Quameno
{
    public partial class WNaptarForm : Form
    {
        DataTable naptarDT = new DataTable();

        /// <summary>
        /// Used only for the week numbers that NaptarFrissit computes.
        /// </summary>
        GregorianCalendar geCal = new GregorianCalendar(GregorianCalendarTypes.Localized);




        public WNaptarForm()
        {
            InitializeComponent();
        }

        private void WNaptarForm_Load(object sender, EventArgs e)
        {
            CultureInfo culture = new CultureInfo("hu-HU", false);
            culture.DateTimeFormat.Calendar = geCal;
            // (DayOfWeek + 6) % 7 counts the days since Monday. For a Wednesday, (3 + 6) % 7 = 2,
            // so the view starts two days back. For a Sunday, (0 + 6) % 7 = 6.
            dayView.StartDate = DateTime.Today.AddDays(-((Convert.ToInt32(DateTime.Today.DayOfWeek) + 6) % 7));

            NaptarFrissit();



        }

        private void elozoHetButton_Click(object sender, EventArgs e)
        {
            // DaysToShow is 7, so the view moves by exactly one week and stays on Mondays.
            dayView.StartDate = dayView.StartDate.AddDays(dayView.DaysToShow * -1);
            NaptarFrissit();

        }

        private void kovetkezoHetButton_Click(object sender, EventArgs e)
        {
            dayView.StartDate = dayView.StartDate.AddDays(dayView.DaysToShow);
            NaptarFrissit();

        }

        /// <summary>
        /// A naptár labelök frissítése
        /// </summary>
        private void NaptarFrissit()
        {
            nap1Label.Text = dayView.StartDate.ToShortDateString();
            nap2Label.Text = dayView.StartDate.AddDays(1).ToShortDateString();
            nap3Label.Text = dayView.StartDate.AddDays(2).ToShortDateString();
            nap4Label.Text = dayView.StartDate.AddDays(3).ToShortDateString();
            nap5Label.Text = dayView.StartDate.AddDays(4).ToShortDateString();
            nap6Label.Text = dayView.StartDate.AddDays(5).ToShortDateString();
            nap7Label.Text = dayView.StartDate.AddDays(6).ToShortDateString();

            // The FirstDay rule with Monday counts the week holding January 1 as week 1, matching
            // the lookup in hetNumericUpDown_Leave.
            // The week's Sunday gives that number even when its Monday is still in December.
            hetNumericUpDown.Value = geCal.GetWeekOfYear(dayView.StartDate.AddDays(6), CalendarWeekRule.FirstDay, DayOfWeek.Monday);

        }

        private void magassagTrackBar_ValueChanged(object sender, EventArgs e)
        {
            dayView.HalfHourHeight = 30 + magassagTrackBar.Value;
        }

        private void magassagTrackBar_Scroll(object sender, EventArgs e)
        {

        }

        private void hetNumericUpDown_Leave(object sender, EventArgs e)
        {
            // The typed week is in the year of the shown week's Sunday, the year its number belongs to.
            DateTime d = dayView.StartDate.AddDays(6);
            d = new DateTime(d.Year, 1, 1);

            // The view steps forward from January 1 by whole weeks, then falls back to that week's
            // Monday. If January 1 is a Thursday and the box holds 3, it lands on Thursday January
            // 15, then moves back to Monday January 12.
            DateTime d2 = d.AddDays(7 * (Convert.ToInt32(hetNumericUpDown.Value) - 1));
            d2 = d2.AddDays(-((Convert.ToInt32(d2.DayOfWeek) + 6) % 7));
            if (dayView.StartDate != d2)
            {
                dayView.StartDate = d2;
                NaptarFrissit();
            }

        }

        private void magassagTrackBar_Scroll_1(object sender, EventArgs e)
        {
            // The track bar runs from -15 to 30, so a half-hour row is 15 to 60 pixels high.
            dayView.HalfHourHeight = 30 + magassagTrackBar.Value;
        }

        private void hetNumericUpDown_ValueChanged(object sender, EventArgs e)
        {

        }
    }
}
