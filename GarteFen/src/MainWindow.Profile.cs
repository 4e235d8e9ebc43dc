/*
 * Builds the main window's profile page and the actions behind it, and also renders a customer's
 * job lines and the job line edit dialog. Profile, PIN and import changes follow one path: an
 * optional PIN check through ConfirmPin, a dialog, then a cloned database that is changed, saved
 * through store, and redrawn with RefreshAll. The job grid keeps its own closure state: the
 * focused line, a count of ticked rows, and the row pressed with the mouse. Checkbox toggling, the
 * toolbar buttons and the custom cell painting all share that state. Small helpers scale pixel
 * values, mix colours and measure text for drawing, and two helpers read drag data and drop
 * positions for pinned projects.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace GarteFen
{
    public partial class MainWindow : Form
    {
        /// <summary>
        /// Stays true only when SignOut closed the window, so whoever opened it can tell a sign-out
        /// from an ordinary close.
        /// </summary>
        public bool ReturnToLogin { get { return returnToLogin; } private set { returnToLogin = value; } }
        bool returnToLogin;
        /// <summary>
        /// With a local profile signed in this gives its name and e-mail on two lines; without one
        /// it falls back to the database's profileName.
        /// </summary>
        private string ProfileSummary()
        {
            LocalProfile current = LocalAccounts.Current;
            return current == null ? store.Db.profileName : current.name + "\r\n" + current.email;
        }
        private void OpenProfile()
        {
            // Only the workspace key changes here; RefreshAll rebuilds the page from it.
            workspace = "profile";
            RefreshAll();
        }
        /// <summary>
        /// Works as a gate in front of sensitive actions. With no profile or no PIN it returns true
        /// at once; otherwise it returns true only after the dialog closes with OK, which needs
        /// Verify to accept the typed PIN. Cancelling returns false.
        /// </summary>
        private bool ConfirmPin(string title)
        {
            LocalProfile p = LocalAccounts.Current;
            if (p == null || !p.HasPin) return true;
            using (EditDialog dialog = new EditDialog(title, 540))
            {
                dialog.Height = 320;
                TextBox pin = dialog.TextField("Čtyřmístný PIN", "", false, true);
                pin.MaxLength = 4;
                dialog.Validator = delegate
                {
                    // A wrong PIN throws inside the validator rather than returning false, so the
                    // message is shown and the user can try again.
                    if (!LocalAccounts.Verify(p, pin.Text)) throw new Exception("PIN není správný.");
                    return true;
                };
                return dialog.ShowDialog(this) == DialogResult.OK;
            }
        }
        private void SignOut()
        {
            // Signing out is refused while busy is set, and the window stays open.
            if (busy) { MessageBox.Show(this, "Počkej na dokončení zálohování."); return; }
            // The cloud id is read while the profile is still current, before Forget runs.
            if (LocalAccounts.Current != null && !String.IsNullOrEmpty(LocalAccounts.Current.cloudId)) ForgetSyncLogin();
            LocalAccounts.Forget();
            // The flag is set before Close so it is already true while the window closes.
            ReturnToLogin = true;
            Close();
            // If Close left the form undisposed, the window is still alive, so the flag is cleared
            // again and a later normal close is not taken for a sign-out.
            if (!IsDisposed) ReturnToLogin = false;
        }
        /// <summary>
        /// Each row shows a title, a status text and one action button. The sync row appears only
        /// when the file at SyncLoginPath exists, and the jobs row only when the module is on or
        /// customers already exist.
        /// </summary>
        private void RenderProfile()
        {
            LocalProfile p = LocalAccounts.Current;
            TableLayoutPanel layout = PageBase("Tvůj profil", "Účet, připojení pro e-mail a zabezpečení projektu.", "← Přehled", null);
            TableLayoutPanel rows = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(0, 0, 16, 0) };
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.Controls.Add(new ThemedScrollArea(rows) { Dock = DockStyle.Fill }, 0, 1);
            // RowCount is read and then incremented, so rows go to indexes 0, 1, 2 and so on, in
            // the order the add calls run.
            Action<Control> add = delegate(Control row) { rows.Controls.Add(row, 0, rows.RowCount++); };
            add(ProfileRow(p == null ? store.Db.profileName : p.name, p == null ? "Místní profil" : p.email, "Upravit jméno a e-mail", () => EditProfile(), true));
            // The status text reflects RecoveryReady at render time; the action calls RefreshAll
            // after MailConfig so the text updates.
            add(ProfileRow("Odesílání záloh a obnova PINu", p != null && LocalAccounts.RecoveryReady(p) ? "Poštovní připojení je uložené na tomto počítači." : "Pro odesílání nastav poštovní připojení. E-mail používáme z profilu.", "Nastavit připojení", () => { MailConfig(); RefreshAll(); }));
            add(ProfileRow("Automatické zálohování", "Místní kopie při zavření a volitelné pravidelné odesílání.", "Upravit plán", () => ConfigureAutomation()));
            // Three states are shown: off, automatic (with or without the five-minute interval),
            // and manual only.
            if (File.Exists(SyncLoginPath)) add(ProfileRow("Synchronizace dat", !SyncEnabled ? "Vypnutá · data zůstávají na tomto PC." : syncPreferences.automatic ? (syncPreferences.everyFiveMinutes ? "Automaticky při otevření, zavření a každých 5 minut." : "Automaticky při otevření a zavření.") : "Pouze ruční synchronizace.", "Nastavit", () => Safe(EditSyncPreferences)));
            add(ProfileRow("Vzhled aplikace", Theme.Dark ? "Tmavý vzhled je zapnutý." : "Světlý vzhled je zapnutý.", Theme.ToggleLabel, () => ToggleTheme()));
            add(ProfileRow("Čtyřmístný PIN", p != null && p.HasPin ? "Zapnutý · slouží pro přihlášení a odemykání projektů." : "Vypnutý · zapnutí je volitelné.", "Nastavit PIN", () => ConfigurePin()));
            if (store.Db.jobs.enabled || store.Db.jobs.customers.Count > 0) add(ProfileRow("Modul Zakázky", store.Db.jobs.enabled ? "Zapnutý · práce, materiál a úhrady zákazníků." : "Přidej si vlastní přehled práce a úhrad zákazníků.", "Nastavit modul", () => ConfigureJobs()));
            add(ProfileRow("Převzetí původních dat", "Projekty z původního data.json nebo ze zálohy převezmeš do tohoto profilu.", "Převzít data", () => ImportPreviousProfile()));
            add(ProfileRow("Přihlášení", "Zapamatované přihlášení zůstane aktivní až do odhlášení.", "Odhlásit se / změnit profil", () => SignOut()));
            // ResumeLayout(true) lays the page out once, after every row has been added.
            main.ResumeLayout(true);
        }
        /// <summary>
        /// Changing the PIN first needs the current PIN when one exists. Turning the PIN off also
        /// unlocks every project.
        /// </summary>
        private void ConfigurePin()
        {
            LocalProfile p = LocalAccounts.Current;
            // This throws instead of returning quietly, so the caller sees why nothing opened.
            if (p == null) throw new Exception("Nejdřív otevři místní profil.");
            if (!ConfirmPin("Ověření stávajícího PINu")) return;
            using (EditDialog dialog = new EditDialog("PIN a zamykání", 540))
            {
                CheckBox use = dialog.Check("Používat čtyřmístný PIN", p.HasPin);
                TextBox pin = dialog.TextField("Nový PIN (čtyři číslice)", "", false, true);
                pin.MaxLength = 4;
                TextBox again = dialog.TextField("Nový PIN znovu", "", false, true);
                again.MaxLength = 4;
                pin.Enabled = again.Enabled = use.Checked;
                use.CheckedChanged += delegate { pin.Enabled = again.Enabled = use.Checked; };
                dialog.Info("Stejný PIN odemyká zamknuté projekty. Při vypnutí PINu se všechny projekty odemknou. Obnova přes e-mail vyžaduje nastavený poštovní účet.");
                dialog.Validator = delegate
                {
                    // The format is checked only when the box is ticked. For example, "0429"
                    // passes, while "123" or "12a4" fail with the message.
                    if (use.Checked && !System.Text.RegularExpressions.Regex.IsMatch(pin.Text, "^[0-9]{4}$")) throw new Exception("PIN musí mít přesně čtyři číslice.");
                    if (use.Checked && pin.Text != again.Text) throw new Exception("PIN se v obou polích neshoduje.");
                    return true;
                };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Whether a login was remembered is read before SetPin, and Remember is called
                // afterwards so the remembered login is stored again with the updated profile.
                bool remembered = LocalAccounts.Resume() != null;
                // An empty string is passed when the PIN is switched off.
                LocalAccounts.SetPin(p, use.Checked ? pin.Text : "");
                if (remembered) LocalAccounts.Remember(p);
                // The unlock works on a clone, and the clone is saved as a whole. Undo is cleared
                // after the save, so undo history starts from the unlocked state.
                if (!use.Checked)
                {
                    Database next = Logic.Clone(store.Db);
                    foreach (Project project in next.projects) project.locked = false;
                    store.Save(next);
                    undo.Clear();
                }
                RefreshAll();
            }
        }
        private void EditLocalProfile()
        {
            LocalProfile p = LocalAccounts.Current;
            if (p == null) return;
            // The PIN is asked before the dialog opens, so a cancelled check changes nothing.
            if (!ConfirmPin("Ověření změny profilu")) return;
            using (EditDialog dialog = new EditDialog("Jméno a e-mail", 540))
            {
                TextBox name = dialog.TextField("Tvoje jméno", p.name, false, false);
                TextBox email = dialog.TextField("E-mail pro zálohy a obnovu PINu (povinný)", p.email, false, false);
                // Validate runs inside the validator so a rejected name or address keeps the dialog open
                // with its message.
                dialog.Validator = delegate { LocalAccounts.Validate(name.Text, email.Text, "", false); return true; };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Values are trimmed only here; validation saw the untrimmed text. codeHash is
                // reset on every accepted edit, even if nothing changed.
                p.name = name.Text.Trim(); p.email = email.Text.Trim(); p.codeHash = "";
                LocalAccounts.Save(p);
                // The new name and e-mail are mirrored into the database as profileName and
                // mail.master, so the fallback summary and the mail settings match the profile.
                Database next = Logic.Clone(store.Db);
                next.profileName = p.name;
                next.mail.master = p.email;
                store.Save(next);
                RefreshAll();
            }
        }
        /// <summary>
        /// Replaces the current projects with those from an older data file or backup. The file is
        /// read fully, a password is asked only for encrypted files, and the data is re-owned by
        /// this profile before Restore. The dialog is disposed in the finally block on every exit,
        /// including early returns and exceptions.
        /// </summary>
        private void ImportPreviousProfile()
        {
            // Importing is refused while any project is locked.
            if (store.Db.projects.Any(delegate(Project x) { return x.locked; })) throw new Exception("Nejdřív odemkni projekty.");
            if (!ConfirmPin("Převzetí původních dat")) return;
            OpenFileDialog dialog = new OpenFileDialog { Title = "Původní data.json nebo záloha", Filter = "Data a zálohy|*.json;*.dumbackup" };
            try
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The limit is 64 × 1024 × 1024 = 67,108,864 bytes, and it is checked before the
                // file is read into memory.
                if (new FileInfo(dialog.FileName).Length > 64 * 1024 * 1024) throw new Exception("Soubor je příliš velký.");
                string raw = File.ReadAllText(dialog.FileName);
                string password = "";
                // The marker is found by a case-sensitive search anywhere in the text; without it,
                // Unpack gets an empty password.
                if (raw.Contains("GarteFenEncrypted"))
                {
                    using (EditDialog ask = new EditDialog("Heslo zálohy", 540))
                    {
                        TextBox input = ask.TextField("Heslo", "", false, true);
                        if (ask.ShowDialog(this) != DialogResult.OK) return;
                        password = input.Text;
                    }
                }
                Database older = BackupCodec.Unpack(raw, password);
                // The user sees every project name from the file before anything is replaced; any
                // answer other than Yes stops the import.
                if (MessageBox.Show(this, "Převzít do tohoto profilu tyto projekty?\r\n\r\n" + String.Join("\r\n", older.projects.Select(delegate(Project x) { return x.name; }).ToArray()) + "\r\n\r\nSoučasné projekty budou nahrazeny. Nejdřív vznikne záchranná záloha. Vybraný soubor se nezmění.", "Převzetí dat", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The owner, profile name and master e-mail are overwritten with this profile's
                // values, and every imported project is unlocked.
                older.ownerSubject = store.OwnerSubject;
                older.profileName = LocalAccounts.Current.name;
                older.mail.master = LocalAccounts.Current.email;
                foreach (Project project in older.projects) project.locked = false;
                // After the restore, undo, the session password and any stored credential file are
                // cleared.
                store.Restore(older, false); undo.Clear(); sessionPassword = "";
                if (File.Exists(CredentialPath)) File.Delete(CredentialPath);
                RefreshAll();
            }
            finally { dialog.Dispose(); }
        }
        /// <summary>
        /// Fills row 2 of body with a card holding a toolbar and either the lines grid or an
        /// empty-state label. The selection checkboxes and the export and invoice buttons exist
        /// only when ProjectJobs is true.
        /// </summary>
        private void RenderJobLines(TableLayoutPanel body, JobCustomer customer)
        {
            RoundPanel items = new RoundPanel { Dock = DockStyle.Fill, Radius = 16, Padding = new Padding(16), Margin = Padding.Empty };
            body.Controls.Add(items, 0, 2);
            Panel toolbar = new Panel { Dock = DockStyle.Top, Height = 52 };
            Label title = L("Položky zákazníka", 14, Ink, true);
            title.Dock = DockStyle.Left; title.Width = 240;
            JobLine picked = null;
            ThemedGrid grid = new ThemedGrid { Dock = DockStyle.Fill, ReadOnly = true, RowHeadersVisible = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, BorderStyle = BorderStyle.None, CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, ColumnHeadersHeight = 37, ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None, RowTemplate = { Height = 40 } };
            NiceButton edit = B("Upravit vybranou", 190, delegate { EditJobLine(customer, picked, picked.kind == "payment"); }, false, false);
            edit.IconGlyph = "\uE70F";
            edit.SetBounds(0, 0, 190, 36);
            edit.Enabled = false;
            Panel right = new Panel { Dock = DockStyle.Right, Width = 190 };
            right.Controls.Add(edit);
            toolbar.Controls.Add(right);
            toolbar.Controls.Add(title);
            // Collects every row tagged with a JobLine whose checkbox cell is true. A cell that
            // was never set holds null, and Convert.ToBoolean turns that into false.
            Func<List<JobLine>> selectedLines = delegate { return grid.Rows.Cast<DataGridViewRow>().Where(delegate(DataGridViewRow r) { return r.Tag is JobLine && Convert.ToBoolean(r.Cells[0].Value, CultureInfo.CurrentCulture); }).Select(delegate(DataGridViewRow r) { return (JobLine)r.Tag; }).ToList(); };
            NiceButton exportButton = B("Výpis z výběru (0)", 190, delegate { List<JobLine> lines = selectedLines(); PreviewPickedJobs(customer, lines, "Vybrané položky · " + lines.Count); }, false, false);
            exportButton.Enabled = false;
            exportButton.SetBounds(0, 0, 190, 36);
            // CreateInvoice saves on its own, so it is not wrapped in another save.
            NiceButton invoiceButton = B("Vystavit fakturu", 155, delegate { CreateInvoice(customer, selectedLines()); }, true, false);
            invoiceButton.Enabled = false;
            // Each box moved to index 0 is docked after the earlier controls. From the right edge,
            // the order is edit, invoice, export.
            if (ProjectJobs)
            {
                Panel invoiceBox = new Panel { Dock = DockStyle.Right, Width = 163 };
                invoiceButton.SetBounds(0, 0, 155, 36);
                invoiceBox.Controls.Add(invoiceButton);
                toolbar.Controls.Add(invoiceBox);
                toolbar.Controls.SetChildIndex(invoiceBox, 0);
                Panel exportBox = new Panel { Dock = DockStyle.Right, Width = 200 };
                exportBox.Controls.Add(exportButton);
                toolbar.Controls.Add(exportBox);
                toolbar.Controls.SetChildIndex(exportBox, 0);
            }
            else
            {
                // The disposed buttons are still captured by toggle, but every path to toggle
                // checks ProjectJobs first.
                exportButton.Dispose();
                invoiceButton.Dispose();
            }
            // With no lines, the grid is disposed unused. The toolbar is added after the fill
            // label, so it docks first and the label fills the space below it.
            if (customer.lines.Count == 0)
            {
                Label empty = L("Přidej první položku nebo zapiš přijatou úhradu.", 11, Muted, false);
                empty.Dock = DockStyle.Fill;
                items.Controls.Add(empty);
                items.Controls.Add(toolbar);
                grid.Dispose();
            }
            else
            {
                // The checkbox column keeps a fixed width of 90. The five text columns split the
                // rest by weights that sum to 100, so the description column gets 32 percent.
                grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Výběr", ToolTipText = "Označit všechny položky / zrušit výběr", AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 90, SortMode = DataGridViewColumnSortMode.NotSortable });
                string[] headers = { "Datum", "Popis", "Typ", "Čas / množství", "Částka" };
                float[] weights = { 14f, 32f, 22f, 16f, 16f };
                for (int i = 0; i < headers.Length; i++)
                {
                    DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn { HeaderText = headers[i], FillWeight = weights[i], SortMode = DataGridViewColumnSortMode.NotSortable };
                    if (i == 4) { column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; column.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight; }
                    grid.Columns.Add(column);
                }
                grid.DefaultCellStyle.Padding = new Padding(5, 0, 5, 0);
                // Dates in yyyy-MM-dd form sort the same way ordinally as by time. Reverse before
                // the stable sort puts later-added lines first among lines with the same date.
                foreach (JobLine line in customer.lines.Reverse<JobLine>().OrderByDescending(delegate(JobLine x) { return x.date; }, StringComparer.Ordinal))
                {
                    // Material lines show the quantity with up to three decimals in the current
                    // culture, so 2.5 becomes "2,5 ×" under Czech settings. Other lines show the
                    // time only when minutes is positive.
                    string work = line.kind == "material" ? line.quantity.ToString("0.###") + " ×" : line.minutes > 0 ? JobClock.Display(line.minutes) : "";
                    // Payments are shown negated, so a payment price of 1500 shows as -1500. Other
                    // kinds show Gross().
                    long cash = line.kind == "payment" ? -line.price : line.Gross();
                    int row = grid.Rows.Add(false, DateTime.ParseExact(line.date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("d. M. yyyy"), line.description, JobKindNames[Array.IndexOf(JobKinds, line.kind)], work, Logic.CashExact(line.currency, cash));
                    grid.Rows[row].Tag = line;
                    // The description cell gets the number of any invoice that lists this line by
                    // id. The line's own invoiceNumber is written second, so it wins when both are
                    // set.
                    JobInvoice invoice = customer.invoices.FirstOrDefault(delegate(JobInvoice x) { return x.lines.Any(delegate(JobLine l) { return l.id == line.id; }); });
                    if (invoice != null) grid.Rows[row].Cells[2].Value = line.description + " · FA " + invoice.number;
                    if (line.invoiceNumber != "") grid.Rows[row].Cells[2].Value = line.description + " · FA " + line.invoiceNumber;
                    if (line.vat > 0) grid.Rows[row].Cells[5].ToolTipText = Logic.CashExact(line.currency, line.Net()) + " bez DPH · " + line.vat.ToString("0.##") + " %";
                }
                int pickedCount = 0;
                // Flips one row's checkbox and keeps pickedCount in step with it. It tints the
                // selected row and enables both buttons only while at least one row is ticked.
                // Button widths grow with their text but never shrink below 190 and 155;
                // PerformLayout then re-docks the toolbar. For example, three ticks give the label
                // "Fakturovat (3)".
                Action<int> toggle = delegate(int row) { bool check = !Convert.ToBoolean(grid.Rows[row].Cells[0].Value, CultureInfo.CurrentCulture); grid.Rows[row].Cells[0].Value = check; pickedCount += check ? 1 : -1; grid.Rows[row].DefaultCellStyle.SelectionBackColor = check ? Tint(Theme.Accent, Theme.Dark ? .34 : .16) : grid.DefaultCellStyle.SelectionBackColor; grid.InvalidateCell(0, row); invoiceButton.Enabled = pickedCount > 0; exportButton.Enabled = pickedCount > 0; exportButton.Text = "Výpis z výběru (" + pickedCount.ToString() + ")"; exportButton.Width = Math.Max(190, TextWidth(exportButton.Text, exportButton.Font) + Scale(86)); invoiceButton.Text = pickedCount > 0 ? "Fakturovat (" + pickedCount.ToString() + ")" : "Fakturovat neúčtované"; invoiceButton.Width = Math.Max(155, TextWidth(invoiceButton.Text, invoiceButton.Font) + Scale(70)); toolbar.PerformLayout(); };
                grid.Columns[0].Visible = ProjectJobs;
                // Paints a round checkbox in place of the stock one, for data rows in column 0
                // only. Everything except the content and focus is painted first. Then a scaled
                // 24-pixel circle is centred in the cell, filled with the accent colour and given
                // a white tick when checked. Handled stops the default painting.
                grid.CellPainting += delegate(object sender, DataGridViewCellPaintingEventArgs e) { if (e.ColumnIndex != 0 || e.RowIndex < 0 || !(grid.Rows[e.RowIndex].Tag is JobLine)) return; e.Paint(e.ClipBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.ContentForeground & ~DataGridViewPaintParts.ContentBackground & ~DataGridViewPaintParts.Focus); bool checkedRow = Convert.ToBoolean(grid.Rows[e.RowIndex].Cells[0].Value, CultureInfo.CurrentCulture); Rectangle box = new Rectangle(e.CellBounds.X + (e.CellBounds.Width - Scale(24)) / 2, e.CellBounds.Y + (e.CellBounds.Height - Scale(24)) / 2, Scale(24), Scale(24)); Color fill = checkedRow ? Theme.Accent : Blend(grid.DefaultCellStyle.BackColor, grid.GridColor, .45); Color strokeColor = checkedRow ? Theme.Accent : Blend(grid.GridColor, grid.BackgroundColor, .55); Rectangle fillRect = new Rectangle(box.X + Scale(1), box.Y + Scale(1), Scale(22), Scale(22)); e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; using (SolidBrush brush = new SolidBrush(fill)) using (Pen pen = new Pen(strokeColor, Math.Max(1, Scale(1)))) { e.Graphics.FillEllipse(brush, fillRect); e.Graphics.DrawEllipse(pen, fillRect); } if (checkedRow) using (Pen tick = new Pen(Color.White, Math.Max(2, Scale(3)))) { tick.StartCap = tick.EndCap = System.Drawing.Drawing2D.LineCap.Round; e.Graphics.DrawLines(tick, new[] { new Point(box.X + Scale(4), box.Y + Scale(11)), new Point(box.X + Scale(9), box.Y + Scale(16)), new Point(box.X + Scale(19), box.Y + Scale(4)) }); } e.Handled = true; };
                int? pressedRow = null;
                // A press is remembered only on the checkbox cell of a tagged row. The matching
                // MouseUp toggles only when the release lands on that same row's checkbox cell, so
                // dragging off the cell cancels the toggle.
                grid.MouseDown += delegate(object sender, MouseEventArgs e) { DataGridView.HitTestInfo hit = grid.HitTest(e.X, e.Y); pressedRow = ProjectJobs && hit.Type == DataGridViewHitTestType.Cell && hit.ColumnIndex == 0 && hit.RowIndex >= 0 && grid.Rows[hit.RowIndex].Tag is JobLine ? (int?)hit.RowIndex : null; };
                grid.MouseUp += delegate(object sender, MouseEventArgs e) { DataGridView.HitTestInfo hit = grid.HitTest(e.X, e.Y); int? released = ProjectJobs && hit.Type == DataGridViewHitTestType.Cell && hit.ColumnIndex == 0 && hit.RowIndex >= 0 ? (int?)hit.RowIndex : null; if (e.Button == MouseButtons.Left && pressedRow.HasValue && pressedRow.Value == released) toggle(released.Value); else if (e.Button == MouseButtons.Left) grid.ClearSelection(); pressedRow = null; };
                // Space toggles the current row. SuppressKeyPress keeps the grid from handling the
                // key itself.
                grid.KeyDown += delegate(object sender, KeyEventArgs e) { if (!ProjectJobs || e.KeyCode != Keys.Space || grid.CurrentCell == null) return; toggle(grid.CurrentCell.RowIndex); e.Handled = e.SuppressKeyPress = true; };
                // Selection is cleared before the handler is attached, so the edit button starts
                // disabled and picked starts null.
                grid.ClearSelection();
                grid.SelectionChanged += delegate { if (grid.SelectedRows.Count == 0) { picked = null; edit.Enabled = false; return; } picked = grid.SelectedRows[0].Tag as JobLine; edit.Enabled = picked != null; };
                // Enter opens the current row's line for editing, through Safe. Navigation keys
                // mark the current row as selected.
                grid.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Enter && grid.CurrentRow != null) { JobLine line = grid.CurrentRow.Tag as JobLine; if (line != null) Safe(delegate { EditJobLine(customer, line, line.kind == "payment"); }); e.Handled = e.SuppressKeyPress = true; } else if ((e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.PageUp || e.KeyCode == Keys.PageDown || e.KeyCode == Keys.Home || e.KeyCode == Keys.End) && grid.CurrentRow != null) grid.Rows[grid.CurrentRow.Index].Selected = true; };
                Theme.Apply(grid);
                items.Controls.Add(new GridScrollHost(grid) { Dock = DockStyle.Fill });
                items.Controls.Add(toolbar);
            }
        }
        /// <summary>
        /// Opens one dialog for adding or editing an item or a payment. A JobLineForm holds the
        /// controls and state and handles change events and validation; showFields sets the first
        /// visible fields. After OK, SaveJobs stores the result, and an invoice can be prepared
        /// from the saved lines.
        /// </summary>
        private void EditJobLine(JobCustomer customer, JobLine original, bool payment, JobInvoice invoice = null)
        {
            // Lines listed in an issued invoice can't be edited here.
            if (original != null && IsBilled(customer, original.id)) throw new Exception("Tato položka je součástí vystavené faktury. Otevři ji v přehledu Faktury.");
            if (original != null && original.invoiceNumber != "") invoice = customer.invoices.Single(delegate(JobInvoice f) { return f.number == original.invoiceNumber; });
            // This is computed from the incoming payment argument before payment is replaced with
            // the original line's kind, so only new non-payment entries get the extra payment
            // choice.
            bool choosePayment = original == null && !payment;
            payment = original == null ? payment : original.kind == "payment";
            using (EditDialog dialog = new EditDialog(original == null ? (payment ? "Zapsat úhradu" : "Přidat položku zakázky") : "Upravit položku zakázky", 620))
            {
                JobPreset[] presets = ActiveJobs.presets.OrderBy(delegate(JobPreset x) { return x.name; }, StringComparer.CurrentCultureIgnoreCase).ToArray();
                ComboBox presetPicker = original == null && !payment && presets.Length > 0 ? dialog.Choice("Předvolba", new[] { "Bez předvolby" }.Concat(presets.Select(delegate(JobPreset x) { return x.name; })).ToArray(), 0, false) : null;
                // New entries start with no currency selected (index -1). The currency is fixed
                // when an invoice is given or an existing line is edited.
                ComboBox currency = dialog.Choice("Měna položky", new[] { "CZK", "EUR" }, invoice != null ? (invoice.currency == "EUR" ? 1 : 0) : (original != null ? (original.currency == "EUR" ? 1 : 0) : -1), true); currency.Enabled = invoice == null && original == null;
                EditableDate date = dialog.DateField("Datum", original == null ? "" : original.date);
                int choice = original == null ? 0 : Array.IndexOf(JobKinds, original.kind);
                ComboBox kind = dialog.Choice("Typ položky", choosePayment ? JobKindNames.Take(3).Concat(new[] { "Přijatá úhrada" }).ToArray() : JobKindNames.Take(3).ToArray(), payment ? 0 : choice);
                TextBox description = dialog.TextField("Popis", original == null ? (payment ? (invoice == null ? "Úhrada" : "Úhrada faktury " + invoice.number) : "") : original.description); description.MaxLength = 180;
                ComboBox timeMode = dialog.Choice("Jak zadat čas", new[] { "Délka práce", "Čas od–do" }, original != null && !String.IsNullOrEmpty(original.from) ? 1 : 0);
                // Stored minutes are shown as h:mm; for example, 135 becomes "2:15".
                TextBox duration = dialog.TextField("Délka práce (h:mm)", original == null || original.minutes <= 0 ? "" : (original.minutes / 60) + ":" + (original.minutes % 60).ToString("00"));
                TextBox from = dialog.TextField("Od (hh:mm)", original == null ? "" : original.from);
                TextBox to = dialog.TextField("Do (hh:mm)", original == null ? "" : original.to);
                TextBox quantity = dialog.TextField("Množství", original == null ? "1" : original.quantity.ToString("0.###"));
                // A new payment against an invoice is prefilled with the unpaid rest. For example,
                // a total of 10000 with 4000 already paid gives 6000.
                long amount = original == null ? (payment && invoice != null ? invoice.Total() - InvoicePaid(customer, invoice) : 0) : original.price;
                TextBox price = dialog.TextField("Částka", amount == 0 ? "" : Logic.DecimalText(amount));
                // A new non-payment item gets the default VAT rate only when ProjectJobs is on and
                // the billing profile is a VAT payer.
                TextBox vat = dialog.TextField("DPH (%, volitelné)", original != null ? (original.vat > 0 ? original.vat.ToString("0.##") : "") : !payment && ProjectJobs && store.Db.billing.vatPayer ? store.Db.billing.defaultVat.ToString() : "");
                CheckBox rounding = dialog.Check("Zaokrouhlit výslednou cenu na celé jednotky měny", original != null && original.roundToCrown);
                CheckBox savePreset = original == null && !payment ? dialog.Check("Uložit jako předvolbu pro další zápis", false) : null;
                CheckBox invoiceAfterSave = original == null && !payment && ProjectJobs ? dialog.Check("Po uložení připravit fakturu", false) : null;
                Label preview = dialog.Info(""); dialog.SetFieldHeight(preview, 38); dialog.CompactLayout(); JobLine line = null;
                JobLineForm form = new JobLineForm { host = new JobDialogHost { dialog = dialog }, state = new JobDialogState { owner = this, customer = customer, original = original, invoice = invoice, payment = payment, choosePayment = choosePayment }, presets = presets, presetPicker = presetPicker, currency = currency, date = date, kind = kind, description = description, timeMode = timeMode, duration = duration, from = from, to = to, quantity = quantity, price = price, vat = vat, rounding = rounding, savePreset = savePreset, invoiceAfterSave = invoiceAfterSave, preview = preview };
                // The form's delegate fields point at its own methods, so its event handlers call
                // each other through these fields.
                form.hourlyRate = form.HourlyRate; form.read = form.Read; form.updatePreview = form.UpdatePreview; form.showFields = form.ShowFields; form.canSavePreset = form.CanSavePreset; form.updateSaveLabel = form.UpdateSaveLabel;
                currency.SelectionChangeCommitted += form.CurrencyChanged;
                kind.SelectedIndexChanged += form.KindChanged;
                if (presetPicker != null) presetPicker.SelectedIndexChanged += form.PresetChanged;
                timeMode.SelectedIndexChanged += form.TimeModeChanged;
                if (invoiceAfterSave != null) invoiceAfterSave.CheckedChanged += form.InvoiceAfterSaveChanged;
                rounding.CheckedChanged += form.DetailsChanged;
                date.ValueChanged += form.DetailsChanged;
                foreach (TextBox input in new[] { description, duration, from, to, quantity, vat }) input.TextChanged += form.DetailsChanged;
                price.TextChanged += form.AmountChanged;
                if (original != null) dialog.DeleteButton("Odebrat položku");
                dialog.Validator = form.Check;
                form.showFields();
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                SaveJobs(form.Store, null);
                if (!payment && invoiceAfterSave != null && invoiceAfterSave.Checked)
                {
                    // The customer is looked up again by id in ActiveJobs, so the invoice is built
                    // from the data as stored by SaveJobs, not from the object passed in.
                    JobCustomer saved = ActiveJobs.customers.Single(delegate(JobCustomer c) { return c.id == customer.id; });
                    CreateInvoice(saved, saved.lines.Where(form.IsLine).ToList(), false);
                }
            }
        }
        /// <summary>Pixels at 96 DPI scaled to the window's DPI.</summary>
        private int Scale(int value) { float dpi = CurrentAutoScaleDimensions.Width; return dpi <= 0 ? value : (int)Math.Round(value * dpi / 96f); }
        /// <summary>Mixes from a toward b by amount (0 gives a, 1 gives b).</summary>
        private static Color Blend(Color a, Color b, double amount) { return Color.FromArgb((int)Math.Round(a.R + (b.R - a.R) * amount), (int)Math.Round(a.G + (b.G - a.G) * amount), (int)Math.Round(a.B + (b.B - a.B) * amount)); }
        /// <summary>A tint of the colour at the given strength over the page background.</summary>
        private static Color Tint(Color color, double amount) { return Blend(Theme.Card, color, amount); }
        /// <summary>
        /// Used by toggle to size the toolbar buttons to their labels.
        /// </summary>
        private static int TextWidth(string text, Font font) { return TextRenderer.MeasureText(text, font).Width; }
        /// <summary>
        /// Shows only an unlock button for the locked project P. The button is added before the
        /// title, so under top docking the title appears above it.
        /// </summary>
        private void RenderLocked()
        {
            TableLayoutPanel layout = PageBase("Projekt je zamknutý", P.name, "← Přehled", null);
            RoundPanel card = new RoundPanel { Dock = DockStyle.Fill, Padding = new Padding(40) };
            Label title = L("Odemkni projekt pomocí svého PINu", 22, Ink, true);
            title.Dock = DockStyle.Top;
            title.Height = 70;
            NiceButton unlock = B("Odemknout projekt", 230, () => ToggleLock(), true, false);
            unlock.Dock = DockStyle.Top;
            unlock.Height = 50;
            card.Controls.Add(unlock);
            card.Controls.Add(title);
            layout.Controls.Add(card, 0, 1);
            main.ResumeLayout(true);
        }
        /// <summary>
        /// Accepts only PinnedFormat text of the form root|id, where root must equal store.Root
        /// ignoring case and id must belong to a current project. For example, "&lt;root&gt;|p1"
        /// gives "p1" only if p1 exists; anything else gives null.
        /// </summary>
        private string DragId(IDataObject data)
        {
            if (data == null || !data.GetDataPresent(PinnedFormat)) return null;
            string value = data.GetData(PinnedFormat) as string;
            string prefix = store.Root + "|";
            if (value == null || !value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            string id = value.Substring(prefix.Length);
            return store.Db.projects.Any(delegate(Project x) { return x.id == id; }) ? id : null;
        }
        /// <summary>
        /// Returns the index of the first pinned button whose vertical midpoint lies below the
        /// point, or the button count to append at the end. With two 40-pixel buttons at tops 0 and
        /// 40, Y = 30 gives 1 and Y = 70 gives 2.
        /// </summary>
        private int Insertion(Point point)
        {
            List<PinnedButton> buttons = pinnedProjects.Controls.OfType<PinnedButton>().ToList();
            int index = buttons.FindIndex(delegate(PinnedButton b) { return point.Y < b.Top + b.Height / 2; });
            return index < 0 ? buttons.Count : index;
        }
    }
}
