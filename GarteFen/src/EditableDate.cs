/*
 * Provides a date text field with a calendar button. The typed text is parsed by TryParse, which
 * accepts several day-month-year forms. Value throws on invalid text, and its setter writes "dd.
 * MM. yyyy"; TryParse strips those spaces before parsing. The button or the Down key opens a modal
 * CalendarPopup placed next to the field, and a chosen date is written back through Value. The
 * popup draws a Monday-first grid that is rebuilt on every month change.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace GarteFen
{
    public class EditableDate : FieldFrame
    {
        private readonly TextBox editor;
        private readonly NiceButton calendar;

        public event EventHandler ValueChanged;
        public TextBox Editor { get { return editor; } }

        public EditableDate() : base(new TextBox { BorderStyle = BorderStyle.None })
        {
            // The base constructor took the TextBox as its first child, so it is fetched back from
            // Controls[0].
            editor = (TextBox)Controls[0];
            editor.AccessibleName = "Datum, den měsíc a rok";
            calendar = new NiceButton { Text = "▦", Quiet = true, Width = 32, Height = 28, AccessibleName = "Otevřít kalendář", TabStop = true };
            Controls.Add(calendar);
            calendar.Click += delegate { OpenCalendar(); };
            // Typing resets the red error border at once. ValueChanged fires on every change, even
            // for unparseable text.
            editor.TextChanged += delegate { BorderColor = Theme.Line; Invalidate(); if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); };
            // Deferring SelectAll with BeginInvoke lets the focus change finish first, so a mouse
            // click that focused the box doesn't replace the selection with a caret.
            editor.Enter += delegate { BeginInvoke(new Action(() => editor.SelectAll())); };
            // Invalid text is flagged only by a red border when focus leaves; nothing throws here.
            editor.Leave += delegate { DateTime parsed; BorderColor = TryParse(editor.Text, out parsed) ? Theme.Line : Color.FromArgb(220, 83, 99); Invalidate(); };
            // SuppressKeyPress keeps the Down key from also reaching the text box.
            editor.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Down) { e.SuppressKeyPress = true; OpenCalendar(); } };
            Click += delegate { editor.Focus(); };
            // Handlers are already attached, but no outside subscriber can exist yet during
            // construction.
            Value = DateTime.Today;
        }

        public static bool TryParse(string text, out DateTime value)
        {
            // Spaces and non-breaking spaces are removed first, so Value's own "03. 11. 2026"
            // becomes "03.11.2026" and matches "dd.MM.yyyy". The form "03112026" matches
            // "ddMMyyyy". Null is treated as empty and fails. A year before 1900 is rejected even
            // when the parse succeeds.
            string clean = (text ?? "").Replace(" ", "").Replace("\u00A0", "");
            return DateTime.TryParseExact(clean, new[] { "d.M.yyyy", "dd.M.yyyy", "d.MM.yyyy", "dd.MM.yyyy", "yyyy-MM-dd", "ddMMyyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out value) && value.Year >= 1900;
        }

        public DateTime Value
        {
            get {
                DateTime d;
                // Callers reading Value must handle this exception, whose message is meant for the
                // user. The time part is dropped.
                if (!TryParse(editor.Text, out d)) throw new Exception("Zadej platné datum ve tvaru den.měsíc.rok, například 3.11.2026.");
                return d.Date;
            }
            set { editor.Text = value.ToString("dd. MM. yyyy", CultureInfo.InvariantCulture); }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Layout can run while the constructor is still adding controls, before both fields
            // are assigned.
            if (editor == null || calendar == null) return;
            int textHeight = editor.PreferredHeight;
            editor.Dock = DockStyle.None;
            // The text box is vertically centred, never above y = 2, and 60 px is left for the
            // button. For example, a height of 40 and a text height of 23 give y = 8.
            editor.SetBounds(12, Math.Max(2, (ClientSize.Height - textHeight) / 2), Math.Max(1, ClientSize.Width - 60), textHeight);
            // A 32×28 button placed at Width − 43 ends 11 px before the right edge.
            calendar.SetBounds(Math.Max(0, ClientSize.Width - 43), Math.Max(0, (ClientSize.Height - 28) / 2), 32, 28);
        }

        public void OpenCalendar()
        {
            if (!Enabled) return;
            // Unparseable text opens the calendar on today's date.
            DateTime current; if (!TryParse(editor.Text, out current)) current = DateTime.Today;
            using (CalendarPopup popup = new CalendarPopup(current)) {
                Rectangle work = Screen.FromControl(this).WorkingArea;
                Point p = PointToScreen(new Point(0, Height + 5));
                p.X = Math.Max(work.Left, Math.Min(p.X, work.Right - popup.Width));
                // The popup opens 5 px below the field, clamped horizontally to the working area.
                // It flips above the field when it would run past the bottom.
                if (p.Y + popup.Height > work.Bottom) p.Y = PointToScreen(Point.Empty).Y - popup.Height - 5;
                popup.Location = p;
                // Only OK writes back; closing or deactivating the popup leaves the text
                // unchanged.
                if (popup.ShowDialog(FindForm()) == DialogResult.OK) { Value = popup.SelectedDate; editor.Focus(); editor.SelectAll(); }
            }
        }
    }

    public class CalendarPopup : Form
    {
        public DateTime SelectedDate { get; private set; }
        /// <summary>
        /// Always the first day of the month being shown; Render draws from it.
        /// </summary>
        private DateTime month;
        private readonly Label heading;
        private readonly TableLayoutPanel days;

        public CalendarPopup(DateTime selected)
        {
            SelectedDate = selected.Date;
            month = new DateTime(selected.Year, selected.Month, 1);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(322, 365);
            Padding = new Padding(1);
            Font = new Font("Segoe UI", 10F);

            RoundPanel card = new RoundPanel { Dock = DockStyle.Fill, Padding = new Padding(16), Radius = 14 };
            Controls.Add(card);
            TableLayoutPanel outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            card.Controls.Add(outer);

            Panel nav = new Panel { Dock = DockStyle.Fill };
            heading = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
            NiceButton prev = new NiceButton { Text = "‹", Width = 34, Dock = DockStyle.Left, Quiet = true };
            NiceButton next = new NiceButton { Text = "›", Width = 34, Dock = DockStyle.Right, Quiet = true };
            prev.Click += delegate { MoveMonth(-1); }; next.Click += delegate { MoveMonth(1); };
            nav.Controls.Add(heading); nav.Controls.Add(prev); nav.Controls.Add(next);
            outer.Controls.Add(nav, 0, 0);

            days = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 7, RowCount = 7, Margin = new Padding(0, 8, 0, 8) };
            for (int i = 0; i < 7; i++) { days.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 7f)); days.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / 7f)); }
            outer.Controls.Add(days, 0, 1);

            Panel tools = new Panel { Dock = DockStyle.Fill };
            NiceButton today = new NiceButton { Text = "Dnes", Width = 90, Dock = DockStyle.Left };
            NiceButton close = new NiceButton { Text = "Zavřít", Width = 90, Dock = DockStyle.Right };
            today.Click += delegate { Choose(DateTime.Today); }; close.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            tools.Controls.Add(today); tools.Controls.Add(close);
            CancelButton = close;
            outer.Controls.Add(tools, 0, 2);
            Shown += delegate { Theme.Apply(this); };
            // Clicking away closes the popup as cancelled. The DialogResult check keeps an OK
            // already set by Choose from being overwritten when its Close deactivates the form.
            Deactivate += delegate { if (Visible && DialogResult == DialogResult.None) { DialogResult = DialogResult.Cancel; Close(); } };
            Render();
        }

        private void MoveMonth(int offset)
        {
            // Navigation stops at January 1900, TryParse's lowest year, and at December 9999,
            // beyond which AddMonths would throw.
            if ((month.Year == 1900 && month.Month == 1 && offset < 0) || (month.Year == 9999 && month.Month == 12 && offset > 0)) return;
            month = month.AddMonths(offset); Render();
        }

        private void Choose(DateTime value)
        {
            SelectedDate = value.Date; DialogResult = DialogResult.OK; Close();
        }

        private void Render()
        {
            // The controls are copied to an array first because disposing each one removes it from
            // the collection being walked.
            foreach (Control c in days.Controls.Cast<Control>().ToArray()) c.Dispose();
            // Month names are Czech regardless of the system culture.
            heading.Text = month.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("cs-CZ"));
            string[] names = { "Po", "Út", "St", "Čt", "Pá", "So", "Ne" };
            for (int c = 0; c < 7; c++) days.Controls.Add(new Label { Text = names[c], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Muted, Font = new Font("Segoe UI", 9F) }, c, 0);
            // This shifts DayOfWeek to a Monday-first index: Sunday 0 becomes 6 and Monday 1
            // becomes 0. A month starting on Wednesday (3) puts day 1 in column 2.
            DateTime first = month; int offset = ((int)first.DayOfWeek + 6) % 7;
            for (int day = 1; day <= DateTime.DaysInMonth(month.Year, month.Month); day++) {
                DateTime date = new DateTime(month.Year, month.Month, day);
                // Only the selected day gets the highlight, so it shows only in that day's month.
                NiceButton button = new NiceButton { Text = day.ToString(), Dock = DockStyle.Fill, Quiet = true, Primary = date == SelectedDate, Margin = new Padding(2), AccessibleName = date.ToString("d.M.yyyy") };
                // Date is declared inside the loop, so each handler captures its own day.
                button.Click += delegate { Choose(date); };
                // Row 0 holds the day names. The largest cell is 6 + 31 − 1 = 36, which lands in
                // row 6, so seven rows always suffice.
                int cell = offset + day - 1; days.Controls.Add(button, cell % 7, 1 + cell / 7);
            }
            // The theme is reapplied so the newly created buttons pick it up.
            Theme.Apply(this);
        }
    }
}
