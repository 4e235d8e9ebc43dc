/*
 * Builds a modal editing form from a single-column table in which each Add call appends a caption
 * row and an input row. Callers create fields with the typed helpers, may chain checks through
 * RegisterStep, and then show the dialog. Save, or an OK result with the body constructor, closes
 * the form only when the Validator is null or returns true. The field helpers find a field's table
 * and row from the input itself, so they work in the flat grid and inside the cards that
 * ProjectDesign builds from the captured caption and input pairs. Errors show as a red label in
 * the button bar and as red field frames, which ClearError resets.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;

namespace GarteFen
{
    public class EditDialog : Form
    {
        /// <summary>
        /// A single-column grid of caption and input rows, wrapped in a scroll area so that long
        /// forms can scroll.
        /// </summary>
        readonly FieldGrid fields;
        /// <summary>
        /// The flow runs right to left, so the first control added sits at the right edge and each
        /// later one sits to the left of the earlier ones.
        /// </summary>
        readonly FlowLayoutPanel actions;
        /// <summary>
        /// Set by CompactLayout; SetFieldVisible reads it so that a caption shown again gets 22
        /// pixels instead of 27.
        /// </summary>
        bool compact;
        /// <summary>
        /// Created the first time Error is called, then reused and hidden by ClearError.
        /// </summary>
        Label error;
        // The height each hidden field had in its table, restored when it is shown again.
        readonly System.Collections.Generic.Dictionary<Control, float> shownHeights = new System.Collections.Generic.Dictionary<Control, float>();

        /// <summary>
        /// Stays "save" unless DeleteButton sets "delete", so callers can tell a delete from a save
        /// even though both close with OK.
        /// </summary>
        public string Action = "save";
        /// <summary>
        /// A null Validator accepts every close.
        /// </summary>
        public Func<bool> Validator;

        public EditDialog(string title, int width = 540)
        {
            Text = title;
            Width = width;
            Height = 640;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 10);
            BackColor = Color.FromArgb(248, 250, 253);
            Padding = new Padding(22);
            AutoScaleMode = AutoScaleMode.Dpi;
            fields = new FieldGrid
            {
                Dock = DockStyle.Top,
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 0, 12, 0)
            };
            Controls.Add(new ThemedScrollArea(fields) { Dock = DockStyle.Fill });
            actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 55,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 10, 0, 0)
            };
            Controls.Add(actions);
            // Any exception thrown by the Validator is caught by the Btn wrapper and shown in a
            // message box, and the dialog stays open.
            var ok = Btn("Uložit", true, () =>
            {
                if (Validator == null || Validator()) { DialogResult = DialogResult.OK; Close(); }
            });
            var cancel = Btn("Zrušit", false, () => { DialogResult = DialogResult.Cancel; Close(); });
            actions.Controls.Add(ok);
            actions.Controls.Add(cancel);
            // These let Enter and Escape trigger the Save and Cancel buttons.
            AcceptButton = ok;
            CancelButton = cancel;
            // The theme is applied on Shown, so controls added after construction are styled as
            // well.
            Shown += (s, e) => Theme.Apply(this);
        }

        public EditDialog(string title) : this(title, 540) { }

        /// <summary>
        /// A dialog around a body and a button row built by the caller. Its buttons close the form
        /// through their DialogResult, so the Validator runs when an OK result is closing.
        /// </summary>
        public EditDialog(string title, int width, Control body, Control buttons) : this(title, width)
        {
            // The default Save and Cancel buttons are removed, and the caller's control becomes
            // the content of the bar.
            actions.Controls.Clear();
            actions.Controls.Add(buttons);
            // With an empty caption the caption row is 0 high, and the body row gets body.Height +
            // 7, with a minimum of 45.
            Add("", body, body.Height);
            // Only the direct children of the buttons control are checked, and their DialogResult
            // decides which one becomes the accept button and which the cancel button.
            foreach (var button in buttons.Controls.OfType<IButtonControl>())
            {
                if (button.DialogResult == DialogResult.OK) AcceptButton = button;
                else if (button.DialogResult == DialogResult.Cancel) CancelButton = button;
            }
            // Validation runs while the form is closing rather than on a click. A false or
            // throwing Validator cancels the close and sets DialogResult back to None, so the form
            // stays open without reporting OK.
            FormClosing += (s, e) =>
            {
                if (DialogResult != DialogResult.OK || Validator == null) return;
                bool valid;
                try { valid = Validator(); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Zkontrolujte zadání", MessageBoxButtons.OK, MessageBoxIcon.Information); valid = false; }
                if (!valid) { e.Cancel = true; DialogResult = DialogResult.None; }
            };
        }

        /// <summary>The caption of the accept button.</summary>
        public string AcceptText
        {
            // AcceptButton must be a Control for this cast to succeed.
            get { return ((Control)AcceptButton).Text; }
            set { ((Control)AcceptButton).Text = value; }
        }

        /// <summary>The field table; callers may add their own controls or a pair of them.</summary>
        public FieldGrid Fields { get { return fields; } }

        /// <summary>Adds a check that runs after the checks already registered.</summary>
        public void RegisterStep(Func<bool> step)
        {
            // The earlier chain is captured, and && short-circuits it. After registering A and
            // then B, the Validator runs A() && B(), so B is skipped when A fails.
            var previous = Validator;
            Validator = () => (previous == null || previous()) && step();
        }

        /// <summary>Adds a control to the button bar, to the left of the buttons already there.</summary>
        public void AddLeftFooter(Control control) { actions.Controls.Add(control); }

        /// <summary>Adds a caller-built control under a caption and returns it.</summary>
        public T Field<T>(string caption, T control) where T : Control
        {
            // A multiline TextBox gets 108 and any other control 37. The cast goes through Control
            // because a generic T cannot be cast to TextBox directly.
            Add(caption, control, control is TextBox && ((TextBox)(Control)control).Multiline ? 108 : 37);
            return control;
        }

        /// <summary>Shows a validation message in the button bar; the dialog stays open.</summary>
        public void Error(string message)
        {
            if (error == null)
            {
                error = new Label { AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(220, 83, 99), Margin = new Padding(0, 0, 8, 0) };
                actions.Controls.Add(error);
            }
            // Sums the width and horizontal margins of every visible bar control other than the
            // label. The label takes the rest, at least 60 wide. For example, in a 496-pixel bar
            // with two 110-pixel buttons that each have margins of 3 and 3, 496 − 232 − 8 = 256.
            int used = actions.Controls.Cast<Control>().Where(c => c != error && c.Visible).Sum(c => c.Width + c.Margin.Horizontal);
            error.Size = new Size(Math.Max(60, actions.ClientSize.Width - actions.Padding.Horizontal - used - error.Margin.Horizontal), Math.Max(24, actions.ClientSize.Height - actions.Padding.Vertical));
            // A null message shows as empty text.
            error.Text = message ?? "";
            error.Visible = true;
        }

        public void Fail(string message) { Error(message); }

        public void ClearError()
        {
            if (error != null) { error.Text = ""; error.Visible = false; }
            // Descendants walks recursively, so frames inside ProjectDesign cards are reset too.
            foreach (var frame in Descendants(fields).OfType<FieldFrame>()) frame.BorderColor = Theme.Line;
        }

        /// <summary>Marks the field's frame red, focuses it and shows the message.</summary>
        public void SetError(Control input, string message)
        {
            // Add wraps TextBox and RoundedCombo inputs in a FieldFrame, so the frame is either
            // the input itself or its parent.
            var frame = input as FieldFrame ?? input.Parent as FieldFrame;
            if (frame != null) frame.BorderColor = Color.FromArgb(220, 83, 99);
            // For an EditableDate, focus goes to its inner Editor.
            var editable = input as EditableDate;
            (editable != null ? editable.Editor : input).Focus();
            Error(message);
        }

        /// <summary>The entered date, or null after marking the field when it is empty or invalid.</summary>
        public DateTime? DateValue(EditableDate input, string missing)
        {
            DateTime value;
            // Empty or whitespace text reports the caller's message, text that does not parse
            // reports a fixed format message, and the time part of a valid value is dropped.
            if (string.IsNullOrWhiteSpace(input.Editor.Text)) { SetError(input, missing); return null; }
            if (!EditableDate.TryParse(input.Editor.Text, out value)) { SetError(input, "Zadej platné datum ve tvaru den.měsíc.rok, například 3.11.2026."); return null; }
            return value.Date;
        }

        /// <summary>The text of an input as it is stored, without surrounding spaces.</summary>
        public string Value(string text) { return (text ?? "").Trim(); }


        /// <summary>
        /// Walks depth first, yielding each control before its children.
        /// </summary>
        static System.Collections.Generic.IEnumerable<Control> Descendants(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (var inner in Descendants(child)) yield return inner;
            }
        }

        NiceButton Btn(string text, bool primary, Action click)
        {
            var button = new NiceButton { Text = text, Width = 110, Primary = primary };
            // Exceptions from the action become an information box instead of escaping the click
            // handler.
            button.Click += (s, e) =>
            {
                try { click(); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Zkontrolujte zadání", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            };
            return button;
        }

        public void DeleteButton(string text)
        {
            // Asks for confirmation and sets Action before closing with OK. With the body
            // constructor, the FormClosing check still runs the Validator, because the result is
            // OK.
            var button = Btn(text, false, () =>
            {
                if (MessageBox.Show(this, "Opravdu odstranit?", "Potvrzení", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    Action = "delete";
                    DialogResult = DialogResult.OK;
                    Close();
                }
            });
            button.Width = 140;
            // Added after the existing buttons, so it sits to their left.
            actions.Controls.Add(button);
        }

        /// <summary>
        /// Appends two rows. The caption row is 0 high for an empty title and 27 otherwise. The
        /// input row is max(45, height + 7): 37 gives 45 and 108 gives 115. The top margin of 5
        /// plus the bottom margin of 2 account for the 7.
        /// </summary>
        void Add(string title, Control c, int height)
        {
            int row;
            row = fields.RowCount++;
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, string.IsNullOrEmpty(title) ? 0 : 27));
            fields.Controls.Add(new Label
            {
                Text = title,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.BottomLeft,
                ForeColor = Color.FromArgb(85, 100, 124)
            }, 0, row);
            row = fields.RowCount++;
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, Math.Max(45, height + 7)));
            Control host = c;
            // TextBox and RoundedCombo inputs get a FieldFrame, whose border SetError turns red.
            if (c is TextBox || c is RoundedCombo) host = new FieldFrame(c);
            host.Dock = DockStyle.Fill;
            host.Margin = new Padding(0, 5, 0, 2);
            fields.Controls.Add(host, 0, row);
        }

        public void SetFieldVisible(Control input, bool visible)
        {
            // The field is located through its host and table, so this works in the flat grid and
            // in ProjectDesign cells alike.
            var table = FieldTable(input);
            Control host = input.Parent is FieldFrame ? input.Parent : input;
            int row = table.GetRow(host);
            // A row below 1 has no caption row above it, and this also covers -1 when the host is
            // not in the table.
            if (row < 1) return;

            table.SuspendLayout();
            host.Visible = visible;
            var label = table.GetControlFromPosition(0, row - 1);
            if (label != null) label.Visible = visible;
            // The caption row is reopened only when its label has text, so empty captions stay at
            // 0.
            table.RowStyles[row - 1].Height = visible && label != null && !string.IsNullOrEmpty(label.Text) ? (compact ? 22 : 27) : 0;
            // A field shown again gets back the height it had when it was hidden; one hidden from
            // the start gets 45, and 5 more in a card, where the input's top margin is larger.
            if (!visible && table.RowStyles[row].Height > 0) shownHeights[host] = table.RowStyles[row].Height;
            // The height changes only when the visibility differs from the row's current state, so
            // repeating the same call keeps the stored height.
            if (visible != table.RowStyles[row].Height > 0) table.RowStyles[row].Height = visible ? (shownHeights.TryGetValue(host, out float height) ? height : table == fields ? 45 : 50) : 0;
            table.ResumeLayout(true);
        }

        public void EmphasizeField(Control input)
        {
            var table = FieldTable(input);
            Control host = input.Parent is FieldFrame ? input.Parent : input;
            var label = table.GetControlFromPosition(0, table.GetRow(host) - 1) as Label;
            // Bolds the caption at the dialog's current font family and size.
            if (label != null) label.Font = new Font(Font.FontFamily, Font.Size, FontStyle.Bold);
        }

        public void SetFieldLabel(Control input, string text)
        {
            var table = FieldTable(input);
            Control host = input.Parent is FieldFrame ? input.Parent : input;
            var label = table.GetControlFromPosition(0, table.GetRow(host) - 1) as Label;
            if (label != null) label.Text = text;
        }

        public void CompactLayout()
        {
            compact = true;
            // Only even rows of the flat grid are visited, and rows at 0 (empty captions or hidden
            // fields) stay 0. Fields added later keep the height that Add gives them.
            for (int i = 0; i < fields.RowStyles.Count; i += 2)
                if (fields.RowStyles[i].Height > 0) fields.RowStyles[i].Height = 22;
        }

        public void SetFieldHeight(Control input, int height)
        {
            var table = FieldTable(input);
            Control host = input.Parent is FieldFrame ? input.Parent : input;
            int row = table.GetRow(host);
            // A 1-pixel tolerance avoids needless relayouts. The +7 matches the margins Add uses,
            // but the 45 minimum is not applied here.
            if (row >= 0 && Math.Abs(table.RowStyles[row].Height - height - 7) > 1)
                table.RowStyles[row].Height = height + 7;
        }

        public void FitContentToScreen()
        {
            fields.PerformLayout();
            // Content height is the sum of every row style's Height plus the grid's vertical
            // padding.
            int contentHeight = (int)Math.Ceiling(fields.RowStyles.Cast<RowStyle>().Sum(r => r.Height)) + fields.Padding.Vertical;
            var screen = Screen.FromControl(this).WorkingArea;
            // The chrome is the form's padding, the button bar, and the difference between Height
            // and ClientSize.Height, which covers the title bar and borders.
            int chrome = Padding.Vertical + actions.Height + (Height - ClientSize.Height);
            int wantedHeight = Math.Max(360, contentHeight + chrome);
            // For example, 500 of content plus 150 of chrome wants 650. On a 1040-high working
            // area the cap is 1008, so the height is 650. The floor is 360.
            int height = Math.Min(screen.Height - 32, wantedHeight);
            if (Height != height) Height = height;
            if (Visible)
            {
                // Keeps the visible form 16 pixels inside the top and bottom of the working area,
                // moving it up before clamping it to the top.
                int top = Math.Max(screen.Top + 16, Math.Min(Top, screen.Bottom - Height - 16));
                if (Top != top) Top = top;
            }
        }

        public void SetExtraHeight(Control input, int height)
        {
            var table = FieldTable(input);
            // Unlike SetFieldHeight, this uses the input's own row, not the row of a surrounding
            // frame.
            int row = table.GetRow(input);
            if (row >= 0 && Math.Abs(table.RowStyles[row].Height - (height + 7)) > 1) table.RowStyles[row].Height = height + 7;
        }

        public void AddExtra(string label, Control control, int height) { Add(label, control, height); }

        public TextBox TextField(string label, string value, bool multi = false, bool password = false)
        {
            var box = new TextBox
            {
                Text = value ?? "",
                Multiline = multi,
                UseSystemPasswordChar = password,
                BorderStyle = BorderStyle.None
            };
            // Single-line, non-password fields whose caption contains "Kč" get AmountFormatting
            // attached.
            if (!multi && !password && label.Contains("Kč")) AmountFormatting.Attach(box);
            Add(label, box, multi ? 108 : 37);
            return box;
        }

        public ComboBox Choice(string label, string[] labels, int selected, bool allowEmpty = false)
        {
            var combo = new RoundedCombo();
            combo.Items.AddRange(labels);
            // Negative indexes are clamped to 0, or to -1 when allowEmpty is set. For example, -1
            // without allowEmpty selects the first item.
            combo.SelectedIndex = Math.Max(allowEmpty ? -1 : 0, selected);
            Add(label, combo, 37);
            return combo;
        }

        public EditableDate DateField(string label, string value)
        {
            DateTime date;
            // Only an exact yyyy-MM-dd string in the invariant culture is accepted; null or any
            // other text falls back to today.
            if (!DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out date)) date = DateTime.Today;
            var picker = new EditableDate { Value = date };
            Add(label, picker, 37);
            return picker;
        }

        public CheckBox Check(string title, bool value)
        {
            var box = new CheckBox { Text = title, Checked = value, AutoSize = false };
            // The checkbox carries its own text, so its caption row is empty and 0 high.
            Add("", box, 37);
            return box;
        }

        public Label Info(string text)
        {
            var info = new Label
            {
                Text = text,
                ForeColor = Color.FromArgb(100, 112, 134)
            };
            // A height of 70 gives a 77-pixel row.
            Add("", info, 70);
            return info;
        }

        TableLayoutPanel FieldTable(Control input)
        {
            Control host = input.Parent is FieldFrame ? input.Parent : input;
            // In the flat layout this is the field grid, and after ProjectDesign it is the card
            // cell holding the input. A host outside any table falls back to the grid.
            return host.Parent as TableLayoutPanel ?? fields;
        }

        public void ProjectDesign(string heading, string description)
        {
            Width = 740;
            Height = Math.Min(860, Screen.FromControl(this).WorkingArea.Height - 48);
            Padding = new Padding(24);
            actions.Height = 64;
            // Each tuple holds the caption, the input, the caption row height and the input row
            // height, read in pairs starting at row 0. Hidden fields carry their 0 heights over.
            var captured = new System.Collections.Generic.List<Tuple<Label, Control, float, float>>();
            for (int index = 0; index < fields.RowCount; index += 2)
            {
                var caption = fields.GetControlFromPosition(0, index) as Label;
                Control input = fields.GetControlFromPosition(0, index + 1);
                if (input != null) captured.Add(Tuple.Create(caption, input, fields.RowStyles[index].Height, fields.RowStyles[index + 1].Height));
            }
            fields.SuspendLayout();
            fields.Controls.Clear();
            fields.RowStyles.Clear();
            // Hosts move into new tables and the rows are renumbered, so the stored heights no
            // longer apply.
            shownHeights.Clear();
            fields.RowCount = 0;
            fields.Padding = new Padding(0, 0, 12, 0);
            var heroPanel = new Panel { Height = 92, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12) };
            var title = new Label { Text = heading, Font = new Font(Font.FontFamily, 23, FontStyle.Bold), ForeColor = Theme.Ink, Dock = DockStyle.Top, Height = 45 };
            var detail = new Label { Text = description, Font = new Font(Font.FontFamily, 10), ForeColor = Theme.Muted, Dock = DockStyle.Fill, Padding = new Padding(0, 7, 0, 0) };
            heroPanel.Controls.Add(detail); heroPanel.Controls.Add(title);
            RootItem(heroPanel, 92);
            var groups = new System.Collections.Generic.Dictionary<string, TableLayoutPanel>();
            var groupIndex = new System.Collections.Generic.Dictionary<string, int>();
            foreach (var item in captured)
            {
                var caption = item.Item1; Control input = item.Item2;
                string captionText = caption == null ? "" : caption.Text;
                string group = ProjectGroup(captionText, input);
                // A RoundPanel with an empty caption goes straight into the root at a fixed 88,
                // and its caption is dropped.
                if (group == "Kategorie") { input.Margin = new Padding(0, 0, 0, 14); RootItem(input, 88); continue; }
                TableLayoutPanel block;
                // The first field of a group creates its card, a RoundPanel holding a two-column
                // table with a header spanning both columns. Cards appear in the order their
                // groups are first met.
                if (!groups.TryGetValue(group, out block))
                {
                    var panel = new RoundPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, Padding = new Padding(20, 14, 20, 18), Margin = new Padding(0, 0, 0, 14), Radius = 16 };
                    block = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, ColumnCount = 2, Margin = Padding.Empty, Padding = Padding.Empty };
                    block.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); block.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                    var header = new Label { Text = group, Font = new Font(Font.FontFamily, 12, FontStyle.Bold), ForeColor = Theme.Ink, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 0, 0, 8) };
                    block.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); block.Controls.Add(header, 0, block.RowCount++); block.SetColumnSpan(header, 2);
                    panel.Controls.Add(block); RootItem(panel, null); groups.Add(group, block); groupIndex[group] = 0;
                }
                bool wide = captionText.Contains("Název projektu") || string.IsNullOrEmpty(captionText) || input is CheckBox;
                // Wide items start at an even slot and take two. For example, a normal A takes
                // slot 0 (row 1, column 0); a wide B then moves from slot 1 to 2 (row 2, spanning
                // both columns); C takes slot 4 (row 3, column 0).
                int logical = groupIndex[group]; if (wide && logical % 2 != 0) logical++;
                int row = 1 + logical / 2, col = logical % 2;
                while (block.RowStyles.Count <= row) block.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                block.RowCount = Math.Max(block.RowCount, row + 1);
                // The right column gets an 8-pixel left margin, and the left column gets an
                // 8-pixel right margin unless the item is wide.
                var cell = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, ColumnCount = 1, RowCount = 2, Margin = new Padding(col == 0 ? 0 : 8, 0, wide || col == 1 ? 0 : 8, 0) };
                cell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                cell.RowStyles.Add(new RowStyle(SizeType.Absolute, item.Item3));
                // The new input margins total 12 against 7 in Add, so a visible row grows by 5,
                // while a hidden row stays 0.
                cell.RowStyles.Add(new RowStyle(SizeType.Absolute, item.Item4 + (item.Item4 > 0 ? 5 : 0)));
                caption.Margin = Padding.Empty; input.Margin = new Padding(0, 5, 0, 7);
                cell.Controls.Add(caption, 0, 0); cell.Controls.Add(input, 0, 1);
                block.Controls.Add(cell, col, row); if (wide) block.SetColumnSpan(cell, 2); groupIndex[group] = logical + (wide ? 2 : 1);
            }
            fields.ResumeLayout(true);
            // This handler runs after the one added in the constructor, so the theme is applied
            // again to the rebuilt content.
            Shown += (s, e) => Theme.Apply(this);
        }
        void RootItem(Control control, int? height)
        {
            // Adds a single root row, either fixed in height or AutoSize when no height is given.
            int row = fields.RowCount++;
            fields.RowStyles.Add(height.HasValue ? new RowStyle(SizeType.Absolute, height.Value) : new RowStyle(SizeType.AutoSize));
            fields.Controls.Add(control, 0, row);
        }

        /// <summary>
        /// The first match wins. For example, a caption "Podíl účastníka" contains "účastník", so
        /// it goes to Účastníci before the later "Podíl" check is reached.
        /// </summary>
        static string ProjectGroup(string caption, Control control)
        {
            if (control is RoundPanel && caption == "") return "Kategorie";
            if (control is Label && ((Label)control).Text.Contains("Podíl")) return "Počáteční stav a výpočty";
            if (caption.Contains("účastník") || caption.Contains("půjčil") || caption.Contains("Příjemce")) return "Účastníci";
            if (caption.Contains("Kč") || caption.Contains("Podíl") || control is CheckBox || caption.Contains("Rozdělení")) return "Počáteční stav a výpočty";
            return "Základní údaje";
        }
    }

    /// <summary>The dialog's field table; AddRow puts two controls side by side in one row.</summary>
    public class FieldGrid : TableLayoutPanel
    {
        public void AddRow(Control left, Control right)
        {
            // Adds a single 45-pixel row with two half-width cells and no caption row above it,
            // unlike the pair of rows that Add makes.
            var line = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Dock = DockStyle.Fill, Height = 45, Margin = Padding.Empty };
            line.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); line.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            left.Dock = right.Dock = DockStyle.Fill;
            line.Controls.Add(left, 0, 0); line.Controls.Add(right, 1, 0);
            int row = RowCount++;
            RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            Controls.Add(line, 0, row);
        }
    }
}
