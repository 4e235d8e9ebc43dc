/*
 * Implements this part of the main window: the dialog for adding or editing a project item, the
 * project settings dialog, undo, the change history window, the backup menu and page, and the
 * schedule for automatic backups. The edit dialogs check input by saving a cloned Database with
 * store.TrySave inside a validator, and after OK they apply the same edit to the live database
 * through Change. InitializeAutomation starts a one-minute timer whose AutoTick compares due times
 * in store.Db.auto, stored as round-trip UTC strings, with the clock. Failed automatic runs go to
 * RecordAutoFailure, which stores the error and moves the next attempts later. The busy flag is
 * shared by AutoTick and SendScheduled so a timer tick never starts while a send is still running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarteFen {
    public partial class MainWindow : Form {
        /// <summary>
        /// A null entryId opens a new item; a customName fills in a custom payment and locks the
        /// kind. The method returns early if a new custom item is asked for while the project
        /// offers no "custom" kind, or if the project is locked.
        /// </summary>
        private void EditEntryLegacy(string entryId, string customName = null, long defaultAmount = 0) {
            if (entryId == null && customName != null && !Logic.AvailableEntryKinds(P).Contains("custom"))
                return;
            if (P.locked) { MessageBox.Show(this, "Projekt je zamknutý. Nejprve jej odemkněte."); return; }
            // A new item takes the project share. Its amount is defaultAmount only when customName
            // is given. Its kind is "custom" for a customName or payments mode, "a" in personal
            // mode, and "b" otherwise. In payments mode its default label is the first custom
            // panel's text, or the project name when there is no such panel. For an existing item,
            // First throws if the id is not present.
            Entry original = entryId == null ? new Entry {
                share = P.share, amount = customName == null ? 0 : defaultAmount,
                kind = customName != null || P.mode == "payments" ? "custom" : P.mode == "personal" ? "a" : "b",
                paymentName = customName ?? (P.mode == "payments" ? (P.panels.FirstOrDefault(x => x.kind == "custom") == null ? P.name : P.panels.First(x => x.kind == "custom").text) : ""),
                description = customName ?? ""
            } : P.items.First(x => x.id == entryId);
            string[] kinds = Logic.AvailableEntryKinds(P);
            // A new custom item may only be "custom", whatever else the project offers.
            if (entryId == null && customName != null) kinds = new[] { "custom" };
            if (entryId == null && kinds.Length == 0) throw new Exception("Nejdřív zapni některou funkci projektu.");
            // An existing item whose kind is no longer offered keeps it as a choice. Example:
            // offered {"a","b"} and item kind "custom" give {"a","b","custom"}.
            if (entryId != null && !kinds.Contains(original.kind)) kinds = kinds.Concat(new[] { original.kind }).ToArray();
            // This is a separate list, so adding or removing files in the dialog leaves
            // original.attachments unchanged when the dialog is cancelled.
            List<AttachmentData> attached = new List<AttachmentData>(original.attachments);
            using (var f = new EditDialog(entryId == null ? "Přidat položku" : "Upravit položku", 600)) {
                // The height is capped at 850 pixels or at the screen's working height minus 60,
                // whichever is smaller.
                f.Height = Math.Min(850, Screen.PrimaryScreen.WorkingArea.Height - 60);
                FieldFrame date = f.DateField("Datum", original.date);
                // A kind that is not in the list selects index 0. Example: kinds {"b","custom"}
                // with original kind "a" select "b".
                ComboBox kind = f.Choice("Druh položky", kinds.Select(KindName).ToArray(), Math.Max(0, Array.IndexOf(kinds, original.kind)));
                if (entryId == null && customName != null) kind.Enabled = false;
                TextBox paymentName = f.TextField("Označení vlastní platby", original.paymentName);
                // An amount of 0 shows an empty field rather than "0".
                TextBox money = f.TextField("Částka v " + Logic.CurrencyUnit(P.currency), original.amount == 0 ? "" : Logic.DecimalText(original.amount));
                Label preview = f.Info("Vyplňte částku. Před uložením zde uvidíte dopad.");
                f.SetFieldHeight(preview, 44); preview.ForeColor = Blue;
                TextBox text = f.TextField("Název / platba", original.description);
                f.EmphasizeField(text);
                // An item without its own share shows the project share.
                TextBox share = f.TextField("Podíl na společném výdaji · " + P.debtor + " (%)", Logic.DecimalText(original.share ?? P.share));
                CheckBox personal = f.Check("Osobní výdaj plátce – nezapočítat do vyrovnání", original.personal);
                CategorySelector category = new CategorySelector(this, P.categories, original.category);
                f.AddExtra("Kategorie (nepovinné)", category, 42);
                TextBox note = f.TextField("Poznámka", original.note, true);
                Action resizeDetails = null;
                ListBox files = new ListBox { BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 9) };
                // Rebuilds the list from attached in the same order, so a list index is also an
                // index into attached. The size is the decoded byte count divided by 1024 with
                // integer division, e.g. 3000 bytes show as 2 kB.
                Action showFiles = () => {
                    files.BeginUpdate();
                    files.Items.Clear();
                    foreach (var a in attached) files.Items.Add(a.name + " · " + Convert.FromBase64String(a.content).Length / 1024 + " kB");
                    files.EndUpdate();
                };
                showFiles();
                FieldFrame filesFrame = new FieldFrame(files);
                f.AddExtra("Účtenky, faktury a další přílohy (max. 5 MB / soubor)", filesFrame, 85);
                FlowLayoutPanel buttons = new FlowLayoutPanel { WrapContents = true };
                NiceButton add = B("+ Přiložit soubor", 140, delegate {
                    using (OpenFileDialog d = new OpenFileDialog()) {
                        if (d.ShowDialog(this) != DialogResult.OK) return;
                        // The limit is 50 × 1024 × 1024 = 52,428,800 bytes. If every chosen file
                        // is over it, the method throws before any file is read.
                        if (d.FileNames.All(n => new FileInfo(n).Length > 50L * 1024 * 1024)) throw new Exception("Každá příloha může mít nejvýše 50 MB.");
                        // Files are taken in the order chosen. Each one under the limit is read,
                        // stored as Base64 and hashed with SHA-256 as lowercase hex without
                        // dashes. The first file over the limit refreshes the list and throws.
                        // Example: A (1 MB), B (60 MB), C (2 MB) attaches A, reports B, and never
                        // reads C.
                        foreach (var file in d.FileNames) {
                            string oversized = null;
                            if (new FileInfo(file).Length > 50L * 1024 * 1024) oversized = Path.GetFileName(file) + " má " + new FileInfo(file).Length / 1024 + " kB a překračuje limit 50 MB.";
                            else { byte[] bytes = File.ReadAllBytes(file); using (SHA256 sha = SHA256.Create()) attached.Add(new AttachmentData { name = Path.GetFileName(file), content = Convert.ToBase64String(bytes), sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() }); }
                            if (oversized != null) { showFiles(); throw new Exception(oversized); }
                        }
                        showFiles();
                    }
                }, false); buttons.Controls.Add(add);
                NiceButton saveFile = B("Uložit přílohu", 130, delegate {
                    if (files.SelectedIndex < 0) return;
                    // Nothing happens without a selection. The selected attachment is decoded from
                    // Base64 and written to the chosen path.
                    using (SaveFileDialog d = new SaveFileDialog()) { d.FileName = attached[files.SelectedIndex].name; if (d.ShowDialog(this) == DialogResult.OK) File.WriteAllBytes(d.FileName, Convert.FromBase64String(attached[files.SelectedIndex].content)); }
                }, false); buttons.Controls.Add(saveFile);
                // Removing by SelectedIndex works because showFiles keeps the list and attached in
                // the same order.
                NiceButton removeFile = B("Odebrat", 90, delegate { if (files.SelectedIndex < 0) return; attached.RemoveAt(files.SelectedIndex); showFiles(); }, false); buttons.Controls.Add(removeFile);
                f.AddExtra("", buttons, 62);
                // Each button is capped at 140 pixels (90 for Odebrat) and at a third of the free
                // width, with a floor of 40. If their sum plus 20 is still wider than the free
                // space, all three are scaled down by the same factor. Example: 300 free gives
                // caps of 100, so widths 100, 100 and 90; the total of 310 exceeds 300, the factor
                // is about 0.968, and the widths become 96, 96 and 87.
                Action fitButtons = () => {
                    int available = buttons.ClientSize.Width - buttons.Padding.Horizontal - 20;
                    NiceButton[] controls = { add, saveFile, removeFile };
                    int maxWidth = Math.Max(40, available / 3);
                    foreach (var c in controls) c.Width = Math.Min(c == removeFile ? 90 : 140, maxWidth);
                    int total = controls.Sum(c => c.Width) + 20;
                    if (total <= available) return;
                    double factor = (double)available / total;
                    foreach (var c in controls) c.Width = Math.Max(40, (int)(c.Width * factor));
                };
                buttons.SizeChanged += delegate { if (!f.IsDisposed) fitButtons(); };
                fitButtons();
                // Guards resizeDetails against re-entry, since SetFieldHeight can resize the note
                // and fire note.SizeChanged while a resize is already running.
                bool sizing = false;
                resizeDetails = () => {
                    if (sizing) return;
                    sizing = true;
                    int contentWidth = note.ClientSize.Width - note.Padding.Horizontal - 16;
                    int width = Math.Max(320, contentWidth - 20);
                    int filesTextWidth = Math.Max(320, filesFrame.ClientSize.Width - 34);
                    TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;
                    // Three extra line breaks are measured with the note, so the box keeps room
                    // for a few more lines. The result is never below 84 pixels.
                    int noteHeight = Math.Max(84, TextRenderer.MeasureText(note.Text + Environment.NewLine + Environment.NewLine + Environment.NewLine, note.Font, new Size(width, Int32.MaxValue), flags).Height + note.Margin.Vertical + note.Padding.Vertical + FieldFrame.FrameAllowance);
                    // Each file line is measured at the frame's text width with a floor of 25
                    // pixels. The sum plus 12 and the frame allowance is clamped to 60..170
                    // pixels. Example: with no attachments the sum is 0, so the height comes out
                    // as at least 60.
                    int filesHeight = Math.Max(60, Math.Min(170, Enumerable.Range(0, attached.Count).Sum(index => Math.Max(25, TextRenderer.MeasureText(files.Items[index].ToString(), files.Font, new Size(filesTextWidth, Int32.MaxValue), flags).Height)) + 12 + FieldFrame.FrameAllowance));
                    f.SetFieldHeight(note, noteHeight); f.SetFieldHeight(filesFrame, filesHeight);
                    sizing = false;
                };
                note.TextChanged += delegate { if (!f.IsDisposed) resizeDetails(); };
                note.SizeChanged += delegate { if (!f.IsDisposed) resizeDetails(); };
                // Fitting runs again once the dialog is shown and real widths exist. The form is
                // then made one pixel shorter, still capped at 850.
                f.Shown += delegate { if (!f.IsDisposed) { fitButtons(); resizeDetails(); f.Height = Math.Min(850, f.Height - 1); } };
                f.CompactLayout();
                Action update = delegate {
                    // The preview accepts only whole non-negative numbers, so any other text shows
                    // a value of 0; the saved amount is parsed separately by Logic.Money.
                    uint amount = 0; bool validAmount = money.Text.Trim() != "" && UInt32.TryParse(money.Text.Trim(), out amount); uint value = validAmount ? amount : 0U; string k = kinds[kind.SelectedIndex]; bool custom = k == "custom";
                    string m = Logic.Cash(P.currency, value * 100L);
                    // pct is 0 whenever the text is not a whole number, and it is then shown as
                    // such in the preview below.
                    int pct; bool validPct = Int32.TryParse(share.Text.Trim(), out pct) && pct >= 0 && pct <= 100;
                    int spread = 100 - P.share / 100;
                    // classicBudget is a classic-mode item of kind "a". classicSettlement is a
                    // classic-mode "b" item in a project that is not budget-only. countsInGroup is
                    // a simple-mode "a" item, or an "a" item marked personal in a project with the
                    // budget mechanic.
                    bool classicBudget = P.mode == "classic" && k == "a", classicSettlement = P.mode == "classic" && k == "b" && !Logic.BudgetOnly(P);
                    bool classicShare = classicBudget || classicSettlement, simpleGroup = P.mode == "simple" && k == "a";
                    bool countsInGroup = simpleGroup || (k == "a" && personal.Checked && (Logic.Mechanics(P) & Logic.BudgetMechanic) != 0);
                    bool countsInBudget = classicBudget || (countsInGroup && personal.Checked);
                    int countSpread = personal.Checked && classicBudget ? 100 - P.share / 100 : spread;
                    // The share field can only be edited for items whose cost is split.
                    share.Enabled = classicShare || countsInGroup;
                    // Items that are counted in neither the group nor the budget only say they go
                    // into the settlement. Otherwise the split is shown. Example: pct 30 shows
                    // debtor 30 % and creditor 70 %.
                    if (!countsInGroup && !countsInBudget) preview.Text = "Započte se do vyrovnání.";
                    else preview.Text = "Rozdělení nákladu: " + P.debtor + " " + pct + " % · " + P.creditor + " " + (100 - pct) + " %";
                };
                // update is also called once here, so the preview and the share field's state are
                // right before any edit.
                money.TextChanged += delegate { update(); }; share.TextChanged += delegate { update(); }; kind.SelectedIndexChanged += delegate { update(); }; personal.CheckedChanged += delegate { update(); }; update();
                string draft = null;
                // Only existing items get a delete button. Its action is checked after OK.
                if (entryId != null) f.DeleteButton("Smazat položku");
                // The validator saves a trial copy of the database. A failed save keeps the dialog
                // open with its note as the draft; each new attempt clears it first, so the later
                // Change uses the text of the attempt that succeeded.
                f.Validator = delegate {
                    string label = paymentName.Text.Trim();
                    // An empty label is filled in for every kind except "refund". For "custom" it
                    // is the first custom panel's text or the project name. For "a" or "b" it is
                    // the title of the first panel of that kind, or else the creditor for "a" and
                    // the debtor for "b". Example: kind "b" with no "b" panel uses P.debtor.
                    if (label == "" && kinds[kind.SelectedIndex] != "refund") label = kinds[kind.SelectedIndex] == "custom" ? (P.panels.FirstOrDefault(x => x.kind == "custom") == null ? P.name : P.panels.First(x => x.kind == "custom").text) : (!P.panels.Any(x => x.kind == (kinds[kind.SelectedIndex] == "a" ? "a" : "b")) ? (kinds[kind.SelectedIndex] == "a" ? P.creditor : P.debtor) : P.panels.First(x => x.kind == (kinds[kind.SelectedIndex] == "a" ? "a" : "b")).title);
                    // A refund is stored as kind "custom" with an empty payment name. The share is
                    // parsed by Logic.Money and cast to int.
                    Entry e = new Entry { id = original.id, date = original.date, description = text.Text.Trim(), amount = Logic.Money(money.Text), kind = kinds[kind.SelectedIndex]==("refund") ? "custom" : kinds[kind.SelectedIndex], paymentName = kinds[kind.SelectedIndex] == "refund" ? "" : label, share = (int)Logic.Money(share.Text), personal = personal.Checked, attachments = attached, note = note.Text.Trim(), category = category.Text };
                    f.ClearError();
                    Database temp = Logic.Clone(store.Db);
                    Project p = temp.projects.First(x => x.id == P.id);
                    int position = p.items.FindIndex(x => x.id == original.id);
                    // The item with the same id is replaced; if none matches, the new item is
                    // appended.
                    if (position < 0) p.items.Add(e); else p.items[position] = e;
                    string saveError = null; draft = null;
                    bool ok = store.TrySave(temp, out saveError);
                    if (!ok) {
                        f.Error(saveError);
                        draft = e.note;
                    }
                    // Returning false keeps the dialog open with the error shown.
                    return ok;
                };
                // Cancel returns here, so neither the trial save nor Change leaves a trace.
                if (!(f.ShowDialog(this) == DialogResult.OK)) return;
                Change(delegate(Database db) {
                    Project p = db.projects.First(x => x.id == P.id);
                    // Delete removes every item with this id and ends the change.
                    if (f.Action == "delete") { p.items.RemoveAll(x => x.id == original.id); return; }
                    // The edit is built again from the dialog fields and placed by id, as in the
                    // validator, but this time on the database that Change passes in.
                    Entry e = new Entry { id = original.id, date = original.date, description = text.Text.Trim(), amount = Logic.Money(money.Text), kind = kinds[kind.SelectedIndex]==("refund") ? "custom" : kinds[kind.SelectedIndex], paymentName = kinds[kind.SelectedIndex] == "refund" ? "" : paymentName.Text.Trim(), share = (int)Logic.Money(share.Text), personal = personal.Checked, attachments = attached, note = draft ?? note.Text.Trim(), category = category.Text }; int i = p.items.FindIndex(x => x.id == original.id); if (i < 0) p.items.Add(e); else p.items[i] = e;
                });
            }
        }
        private void SettingsLegacyV20() {
            // Payments-only projects and personal mode use their own settings dialogs. A locked
            // project opens no dialog.
            if (Logic.PaymentsOnly(P)) { PaymentSettings(); return; }
            if (P.mode == "personal") { PersonalSettings(); return; }
            if (P.locked) return;
            using (var f = new EditDialog("Nastavení projektu", 540)) {
                TextBox name = f.TextField("Název projektu", P.name, false);
                TextBox date = ProjectDateField(f, P.mode, P.startDate);
                TextBox title = f.TextField("Nadpis přehledu", P.title), creditor = f.TextField("První účastník / věřitel", P.creditor), debtor = f.TextField("Druhý účastník / dlužník", P.debtor);
                List<TextBox> opening = new List<TextBox>();
                // The four opening fields are created in the order loan, paid, a, b. The code
                // later reads them as opening[0] to opening[3], so this order must stay.
                foreach (string side in new[] { "loan", "paid", "a", "b" }) opening.Add(f.TextField(side == "loan" ? "Počáteční půjčka (" + Logic.CurrencyUnit(P.currency) + ")" : side == "paid" ? "Již uhrazené splátky (" + Logic.CurrencyUnit(P.currency) + ")" : "Dřívější společné výdaje · " + (side == "a" ? P.creditor : P.debtor) + " (" + Logic.CurrencyUnit(P.currency) + ")", Logic.DecimalText(side == "loan" ? P.open.loan : side == "paid" ? P.open.paid : side == "a" ? P.open.a : P.open.b)));
                TextBox budgetOpening = f.TextField("Počáteční zůstatek rozpočtu (" + Logic.CurrencyUnit(P.currency) + ")", Logic.DecimalText(P.budgetOpening));
                // The budget opening balance is shown only when the project has the budget
                // mechanic.
                f.SetFieldVisible(budgetOpening, (Logic.Mechanics(P) & Logic.BudgetMechanic) != 0);
                TextBox share = f.TextField("Podíl na nových společných výdajích · " + P.debtor + " (%)", Logic.DecimalText(P.share));
                TextBox initialShare = f.TextField("Podíl na dřívějších společných výdajích · " + P.debtor + " (%)", Logic.DecimalText(P.openingShare ?? P.share));
                // When mechanics are set, a shared split means the project includes "a". Without
                // them, it means the project is not a simple loan and its simpleLoan flag is not
                // true.
                bool shared = P.mechanics != null ? Logic.Includes(P, "a") : (!Logic.IsSimpleLoan(P) && !(P.simpleLoan ?? false));
                f.SetFieldVisible(share, shared);
                if (shared) f.Info("Podíl platí jen pro společné výdaje. U jednotlivého výdaje ho můžeš změnit.");
                CheckBox confirm = f.Check("Potvrzuji změnu počátečních částek nebo jejich vyrovnání", false);
                CheckBox history = f.Check("Upravit dřívější částky", false);
                // The history checkbox controls the opening fields, the earlier share (only for
                // shared projects) and the confirmation checkbox with its parent.
                Action showHistory = delegate { bool on = history.Checked; confirm.Visible = confirm.Parent.Visible = on; foreach (var box in opening) box.Enabled = on; initialShare.Enabled = shared && on; };
                history.CheckedChanged += delegate { showHistory(); };
                showHistory();
                ProjectCategoryButton(f);
                f.DeleteButton("Smazat projekt");
                // Any exception while reading the fields, such as a bad date or number, becomes an
                // error message and keeps the dialog open.
                f.Validator = delegate {
                    try {
                        Database temp = Logic.Clone(store.Db); Project p = temp.projects.First(x => x.id == P.id);
                        p.name=name.Text.Trim(); p.startDate=ReadProjectDate(date);
                        p.debtor=debtor.Text.Trim(); p.creditor=creditor.Text.Trim(); p.share=(int)Logic.Money(share.Text);
                        p.title=title.Text.Trim(); p.open = new Opening { loan=Logic.Money(opening[0].Text), paid=Logic.Money(opening[1].Text), a=Logic.Money(opening[2].Text), b=Logic.Money(opening[3].Text) };
                        // The budget opening balance is kept only if the edited project still has
                        // the budget mechanic; otherwise it is 0.
                        p.budgetOpening = (Logic.Mechanics(p) & Logic.BudgetMechanic) == 0 ? 0 : Logic.Money(budgetOpening.Text);
                        // Unless history editing is on for a shared project, the earlier share
                        // follows the new share. Example: unchecked with share 40 stores
                        // openingShare 40.
                        p.openingShare = (history.Checked && shared) ? (int)Logic.Money(initialShare.Text) : p.share;
                        string saveError = null;
                        if (!store.TrySave(temp, out saveError)) f.Error(saveError);
                        // Success means TrySave left no error text.
                        return string.IsNullOrEmpty(saveError);
                    } catch (Exception ex) { f.Error(ex.Message); return false; }
                };
                f.ProjectDesign("Upravit projekt", P.name + " · údaje, počáteční stav a kategorie na jednom místě.");
                if (!(f.ShowDialog(this) == DialogResult.OK)) return;
                // The delete button hands over to DeleteSelectedProject instead of saving the
                // edit.
                if (f.Action == "delete") { DeleteSelectedProject(); return; }
                // Applies the same assignments as the validator to the live database.
                Change(delegate(Database db) {
                    Project p = db.projects.First(x => x.id == P.id); p.name=name.Text.Trim(); p.startDate=ReadProjectDate(date); p.debtor=debtor.Text.Trim(); p.creditor=creditor.Text.Trim(); p.share=(int)Logic.Money(share.Text);
                    p.title=title.Text.Trim(); p.open = new Opening { loan=Logic.Money(opening[0].Text), paid=Logic.Money(opening[1].Text), a=Logic.Money(opening[2].Text), b=Logic.Money(opening[3].Text) };
                    p.budgetOpening = (Logic.Mechanics(p) & Logic.BudgetMechanic) == 0 ? 0 : Logic.Money(budgetOpening.Text);
                    p.openingShare = (history.Checked && shared) ? (int)Logic.Money(initialShare.Text) : p.share;
                });
            }
        }
        private void Undo() {
            // Undo does nothing when there is no snapshot or when any project is locked.
            if (undo.Count == 0 || store.Db.projects.Any(p => p.locked)) return;
            // The snapshot is restored, but jobs, billing and every project whose jobs list is not
            // null are taken from the current database. Those parts are never rolled back.
            Database next = Logic.Clone(undo.Peek()); next.jobs = store.Db.jobs; next.billing = store.Db.billing; next.projects.RemoveAll(p => p.jobs != null); next.projects.AddRange(store.Db.projects.Where(p => p.jobs != null));
            // If the selected project no longer exists, the first project is selected, or "" when
            // there are none.
            if (!next.projects.Any(p => p.id == next.selected)) next.selected = next.projects.Count == 0 ? "" : next.projects[0].id;
            // The version never goes down through undo.
            next.version = Math.Max(next.version, store.Db.version);
            // Pinning, pin order and the configured flag stay as they are now for every project
            // that still exists.
            foreach (Project project in next.projects) {
                Project current = store.Db.projects.FirstOrDefault(p => p.id == project.id);
                if (current != null) { project.pinned = current.pinned; project.pinOrder = current.pinOrder; project.configured = current.configured; }
            }
            // The audit log is kept from the current database, so undo adds a record instead of
            // erasing history.
            next.history = new List<AuditRecord>(store.Db.history);
            Audit.Capture(store.Db, next, "Vrácení změny");
            // The snapshot is popped only after Save returns, so a save that throws leaves it on
            // the stack.
            store.Save(next); undo.Pop(); RefreshAll();
        }
        private void HistoryWindow() {
            using (Form f = new Form { Text = "Historie změn · " + P.name, Width = 1000, Height = 720, StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 10), BackColor = Canvas, Padding = new Padding(20) }) {
                DataGridView table = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None };
                table.Columns.Add("when", "Kdy"); table.Columns.Add("what", "Co se změnilo"); table.Columns.Add("project", "Projekt");
                TableLayoutPanel bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 265, ColumnCount = 2 };
                bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                TextBox before = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, BackColor = Color.White }, after = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
                RoundPanel beforeBox = new RoundPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 8, 8, 0), Padding = new Padding(14) }, afterBox = new RoundPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0), Padding = new Padding(14) };
                Label beforeTitle = L("Původní hodnota", 11, Ink, true), afterTitle = L("Nová hodnota", 11, Ink, true);
                beforeTitle.Dock = afterTitle.Dock = DockStyle.Top;
                beforeTitle.Height = afterTitle.Height = 30;
                // The Fill frame is added before the Top title. WinForms docks the control added
                // last first, so the title takes the top edge and the frame fills what is left.
                beforeBox.Controls.Add(new FieldFrame(before) { Dock = DockStyle.Fill });
                beforeBox.Controls.Add(beforeTitle);
                afterBox.Controls.Add(new FieldFrame(after) { Dock = DockStyle.Fill });
                afterBox.Controls.Add(afterTitle);
                bottom.Controls.Add(beforeBox, 0, 0); bottom.Controls.Add(afterBox, 1, 0);
                // Shows records of this project and records with an empty project id, in reverse
                // of their stored order. A parsable utc value is shown in local time as d.M.yyyy
                // HH:mm:ss; any other value is shown as stored. Each row's Tag holds its record
                // for AuditView.
                foreach (AuditRecord h in store.Db.history.Where(h => h.projectId == P.id || h.projectId == "").Reverse()) { string time=DateTime.TryParse(h.utc,out DateTime d)?d.ToLocalTime().ToString("d.M.yyyy HH:mm:ss"):h.utc;int row=table.Rows.Add(time,h.action,h.projectName);table.Rows[row].Tag=h; }
                table.SelectionChanged += new AuditView { table = table, before = before, after = after }.OnSelectionChanged;
                // The table is added before the bottom panel, so the bottom panel docks first and
                // the table fills the rest.
                f.Controls.Add(table); f.Controls.Add(bottom);
                f.ShowDialog(this);
            }
        }
        private void BackupsLegacyV20() {
            // Each command runs through Safe.
            using (var menu = Theme.Menu()) {
                menu.Items.Add("Vytvořit zálohu na disku", null, delegate { Safe(CreateBackup); });
                menu.Items.Add("Odeslat zálohu na hlavní e-mail", null, delegate { Safe(() => SendBackup()); });
                menu.Items.Add("Obnovit ze zálohy", null, delegate { Safe(RestoreBackup); });
                menu.Items.Add("Nastavit hlavní e-mail a SMTP", null, delegate { Safe(MailConfig); });
                menu.Items.Add("Automatické zálohy a odesílání", null, delegate { Safe(ConfigureAutomation); });
                menu.Items.Add("Poslední zálohy a chyby", null, delegate { MessageBox.Show(this, "Místní záloha: " + store.Db.mail.lastBackup + "\r\nPředáno e-mailovému serveru: " + store.Db.mail.lastSent + "\r\nDalší plánované odeslání: " + store.Db.auto.nextEmailUtc + "\r\nPoslední chyba: " + store.Db.auto.lastError, "Stav záloh"); });
                // The DoEvents loop keeps the method inside the using block until the menu closes,
                // so the menu is not disposed while it is still open.
                menu.Show(Cursor.Position); System.Windows.Forms.Application.DoEvents(); while (menu.Visible) System.Windows.Forms.Application.DoEvents();
            }
        }
        /// <summary>
        /// The page "Zálohy a obnova": the commands of BackupsLegacyV20 as rows, and the change
        /// history of the selected project when there is one.
        /// </summary>
        private void RenderBackup() {
            TableLayoutPanel layout = PageBase("Zálohy a obnova", "Záloha na disku, odeslání na e-mail, obnova a automatické zálohy.", "← Přehled", null);
            TableLayoutPanel rows = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(0, 0, 16, 0) };
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.Controls.Add(new ThemedScrollArea(rows) { Dock = DockStyle.Fill }, 0, 1);
            // Each call puts the control in the next row and raises RowCount by one.
            Action<Control> add = delegate(Control row) { rows.Controls.Add(row, 0, rows.RowCount++); };
            MailSettings m = store.Db.mail; AutoBackupSettings a = store.Db.auto;
            // Only this row and the mail settings row call RefreshAll after their command, so
            // their status text updates.
            add(ProfileRow("Vytvořit zálohu na disku", "Místní záloha: " + (m.lastBackup == "" ? "zatím nevytvořena" : m.lastBackup), "Vytvořit zálohu", () => { CreateBackup(); RefreshAll(); }, true));
            add(ProfileRow("Odeslat zálohu na hlavní e-mail", "Předáno e-mailovému serveru: " + (m.lastSent == "" ? "zatím neodesláno" : m.lastSent), "Odeslat zálohu", () => SendBackup()));
            add(ProfileRow("Obnovit ze zálohy", "Záloha z disku nebo stažená z e-mailu, také z jiného profilu.", "Obnovit ze zálohy", () => RestoreBackup()));
            add(ProfileRow("Nastavit hlavní e-mail a SMTP", m.host == "" ? "Připojení pro odesílání zatím není nastavené." : "Odesílání přes " + m.host + " · " + m.from, "Nastavit připojení", () => { MailConfig(); RefreshAll(); }));
            add(ProfileRow("Automatické zálohy a odesílání", (a.onClose ? "Při zavření" : "Bez zálohy při zavření") + (a.periodic ? " · pravidelně" : "") + (a.email ? " · na e-mail" : "") + (a.encrypt ? " · šifrované" : ""), "Upravit plán", () => ConfigureAutomation()));
            add(ProfileRow("Poslední zálohy a chyby", "Poslední chyba: " + (a.lastError == "" ? "žádná" : a.lastError), "Zobrazit stav", () => MessageBox.Show(this, "Místní záloha: " + store.Db.mail.lastBackup + "\r\nPředáno e-mailovému serveru: " + store.Db.mail.lastSent + "\r\nDalší plánované odeslání: " + store.Db.auto.nextEmailUtc + "\r\nPoslední chyba: " + store.Db.auto.lastError, "Stav záloh")));
            // The history row appears only when a project is open, because HistoryWindow reads P.
            if (HasProject) add(ProfileRow("Historie změn", P.name + " · co se změnilo, kdy a původní i nová hodnota.", "Zobrazit historii", () => HistoryWindow()));
            main.ResumeLayout(true);
        }
        /// <summary>
        /// The automatic-backup password is kept in this file under the store root.
        /// </summary>
        private string AutoSecretPath { get { return Path.Combine(store.Root,"heslo-automatickych-zaloh.dat"); } }
        /// <summary>
        /// The file is decrypted with DPAPI for the current Windows user. A missing file or any
        /// failure returns "".
        /// </summary>
        private string ReadAutoSecret() { try { return File.Exists(AutoSecretPath) ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(AutoSecretPath),null,DataProtectionScope.CurrentUser)) : ""; } catch { return ""; } }
        /// <summary>
        /// The value is read with RoundtripKind, so the "o" strings written here keep their UTC
        /// kind. Text that cannot be parsed is never due.
        /// </summary>
        private static bool Due(string value) { DateTime t;return DateTime.TryParse(value,null,System.Globalization.DateTimeStyles.RoundtripKind,out t)&&t.ToUniversalTime()<=DateTime.UtcNow; }
        /// <summary>
        /// With encryption off, backups get an empty password. With encryption on, a stored
        /// password shorter than 5 characters throws.
        /// </summary>
        private string AutoPassword() { if (!store.Db.auto.encrypt) return ""; string p=ReadAutoSecret(); if (p.Length<5) throw new Exception("Chybí heslo automatických záloh pro tento účet Windows."); return p; }
        private void InitializeAutomation() {
            // Ticks once a minute, so automatic runs happen at most about a minute after they are
            // due.
            autoTimer = new Timer { Interval = 60000 };
            autoTimer.Tick += delegate { AutoTick(); };
            autoTimer.Start(); FormClosed += delegate { autoTimer.Dispose(); };
            // Does nothing if another handler already cancelled closing or backup on close is off.
            // If the backup fails, closing is cancelled unless the user answers Yes.
            FormClosing += delegate(object s, FormClosingEventArgs e) {
                if (e.Cancel || !store.Db.auto.onClose) return;
                try { AutomaticLocal("Automaticka-pri-zavreni"); }
                catch (Exception ex) { e.Cancel = MessageBox.Show(this, "Automatická záloha se nezdařila: " + ex.Message + "\r\n\r\nZavřít aplikaci i bez této zálohy?", "Automatická záloha", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes; }
            };
        }
        private void ConfigureAutomation() {
            using (var f = new EditDialog("Automatické zálohy", 540)) {
                f.Height = 780;
                AutoBackupSettings a = store.Db.auto;
                CheckBox onClose = f.Check("Zálohovat při každém zavření aplikace", a.onClose), periodic = f.Check("Zálohovat také pravidelně během používání", a.periodic);
                int[] minutes = { 15, 30, 60, 240 };
                // A stored interval that is not in the list shows as 15 minutes, e.g. a stored 45
                // selects index 0.
                ComboBox cadence = f.Choice("Interval místní zálohy", new[] { "Každých 15 minut", "Každých 30 minut", "Každou hodinu", "Každé 4 hodiny" }, Math.Max(0,Array.IndexOf(minutes,a.minutes)), false);
                CheckBox email = f.Check("Automaticky odesílat na hlavní e-mail", a.email);
                int[] hours = { 24, 168 };
                ComboBox emailCadence = f.Choice("Interval odesílání", new[] { "Jednou za 24 hodin", "Jednou za 7 dní" }, Math.Max(0,Array.IndexOf(hours,a.emailHours)), false);
                CheckBox encrypt = f.Check("Šifrovat automatické zálohy heslem", a.encrypt);
                TextBox password = f.TextField("Nové heslo (prázdné = ponechat uložené)", "", false, true), again = f.TextField("Zopakujte nové heslo", "", false, true);
                f.Info("Plán běží jen při otevřené aplikaci. První automatický e-mail odejde až po zvoleném intervalu. SMTP účet a hlavní adresu nastavte zvlášť. Heslo zálohy je uložené šifrovaně pro tento účet Windows; na jiném PC je zadejte znovu.");
                f.Validator = new AutoBackupEditor { owner = this, email = email, encrypt = encrypt, password = password, again = again }.Validate;
                if (!(f.ShowDialog(this) == DialogResult.OK)) return;
                // The password is written only when one was entered. An empty field keeps the file
                // that is already stored.
                if (password.Text!="") File.WriteAllBytes(AutoSecretPath,ProtectedData.Protect(Encoding.UTF8.GetBytes(password.Text),null,DataProtectionScope.CurrentUser));
                // A new settings object replaces the old one, so the last error is cleared. Both
                // next times restart at now plus the chosen interval, e.g. one hour from now for
                // "Každou hodinu". That is why the first e-mail waits a full interval.
                Database next = Logic.Clone(store.Db); next.auto = new AutoBackupSettings { onClose=onClose.Checked, periodic=periodic.Checked, minutes=minutes[cadence.SelectedIndex], email=email.Checked, emailHours=hours[emailCadence.SelectedIndex], encrypt=encrypt.Checked, nextLocalUtc=DateTime.UtcNow.AddMinutes(minutes[cadence.SelectedIndex]).ToString("o"), nextEmailUtc=DateTime.UtcNow.AddHours(hours[emailCadence.SelectedIndex]).ToString("o") };
                // The audit record lists only the four switches, never the password.
                next.history.Add(new AuditRecord { action="Nastavení automatických záloh", after="Při zavření: " + onClose.Checked + "; pravidelně: " + periodic.Checked + "; e-mail: " + email.Checked + "; šifrování: " + encrypt.Checked });
                store.Save(next); RefreshAll();
            }
        }
        /// <summary>
        /// The backup is made first. Only after it succeeds is the saved state updated: local time
        /// of the backup, a cleared error, and the next local run one interval from now. A backup
        /// that throws leaves the schedule unchanged for the caller to handle.
        /// </summary>
        private void AutomaticLocal(string prefix) { store.Backup(AutoPassword(), prefix); Database db=Logic.Clone(store.Db); db.mail.lastBackup=DateTime.Now.ToString("g"); db.auto.lastError=""; db.auto.nextLocalUtc=DateTime.UtcNow.AddMinutes(db.auto.minutes).ToString("o"); store.Save(db); }
        private void AutoTick() {
            // Skips the tick while a send is running.
            if (busy) return;
            try {
                AutoBackupSettings a = store.Db.auto;
                // A missing next time is only scheduled, one interval from now, and no backup runs
                // on that tick.
                if (a.periodic && String.IsNullOrEmpty(a.nextLocalUtc)) { Database db=Logic.Clone(store.Db); db.auto.nextLocalUtc=DateTime.UtcNow.AddMinutes(a.minutes).ToString("o"); store.Save(db); }
                else if (a.periodic && Due(a.nextLocalUtc)) AutomaticLocal("Automaticka");
                // Reads the settings again so the e-mail step sees what the local step just saved.
                a = store.Db.auto;
                // As with local backups, a missing e-mail time is only scheduled, and the next due
                // time sends.
                if (a.email && String.IsNullOrEmpty(a.nextEmailUtc)) { Database db=Logic.Clone(store.Db); db.auto.nextEmailUtc=DateTime.UtcNow.AddHours(a.emailHours).ToString("o"); store.Save(db); }
                else if (a.email && Due(a.nextEmailUtc)) SendScheduledEmailBackup();
            } catch (Exception e) { RecordAutoFailure(e.Message); }
        }
        /// <summary>
        /// The error is stored with its local time. The next e-mail is retried in one hour and the
        /// next local backup after its usual interval. A failure to save this state is ignored, and
        /// the status bar still shows the message.
        /// </summary>
        private void RecordAutoFailure(string message) { try { Database db=Logic.Clone(store.Db); db.auto.lastError=DateTime.Now.ToString("g") + ": " + message; db.auto.nextEmailUtc=DateTime.UtcNow.AddHours(1).ToString("o"); db.auto.nextLocalUtc=DateTime.UtcNow.AddMinutes(db.auto.minutes).ToString("o"); store.Save(db); } catch {} if (status != null) status.Text = "Automatická záloha se nezdařila: " + message; }
        private static void Deliver(string file, MailSettings m, string password, string subject = null, string body = null) {
            // This sets TLS 1.2 for the whole process's ServicePointManager, not just this
            // message.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // The mail goes from the configured sender to the main address, with the backup file
            // attached. A null subject or body gets the default text.
            using (MailMessage msg = new MailMessage(m.from, m.master)) {
                msg.Subject = subject ?? "Automatická záloha · Rozpočítáno · " + DateTime.Now.ToString("yyyy-MM-dd"); msg.Body = body ?? "V příloze je automatická záloha aplikace Rozpočítáno. Přílohu stáhněte a v aplikaci vyberte Obnovit ze zálohy. Heslo případné šifrované přílohy není součástí zprávy."; msg.Attachments.Add(new Attachment(file));
                // Uses port 587 with SSL enabled, the given user and password, and a 45-second
                // timeout.
                using (SmtpClient client = new SmtpClient(m.host, 587)) { client.EnableSsl = true; client.UseDefaultCredentials = false; client.Credentials = new System.Net.NetworkCredential(m.user, password); client.Timeout = 45000; client.Send(msg); }
            }
        }
        /// <summary>
        /// async void: errors are caught inside and passed to RecordAutoFailure. busy blocks
        /// AutoTick and further calls until the finally block resets it.
        /// </summary>
        private async void SendScheduled() {
            if (busy) return;busy=true;Cursor previous=Cursor.Current;
            try {
                // With no next time set, it only schedules one interval from now and sends
                // nothing.
                if (String.IsNullOrEmpty(store.Db.auto.nextEmailUtc)) { Database first=Logic.Clone(store.Db); first.auto.nextEmailUtc=DateTime.UtcNow.AddHours(first.auto.emailHours).ToString("o"); store.Save(first); return; }
                // current is a clone taken before any await, so the mail settings and interval
                // stay fixed even if the database changes meanwhile.
                Database current=Logic.Clone(store.Db);MailSettings m=current.mail;string password=ReadCredential();Cursor.Current=System.Windows.Forms.Cursors.WaitCursor;
                // The e-mailed backup is encrypted like AutomaticLocal's, with AutoPassword() read
                // here on the UI thread.
                string prefix="Automaticka-email",secret=AutoPassword();string file=await Task.Factory.StartNew(delegate{return store.Backup(secret,prefix);});
                // The backup and the SMTP send run on thread-pool tasks. After each await the code
                // continues on the UI thread.
                await Task.Factory.StartNew(delegate { Deliver(file,m,password); });
                // Only after a send succeeds are lastSent and the next time updated, and the error
                // cleared. The interval comes from the settings captured before the send.
                Database next=Logic.Clone(store.Db);next.mail.lastSent=DateTime.Now.ToString("g");next.auto.lastError="";next.auto.nextEmailUtc=DateTime.UtcNow.AddHours(current.auto.emailHours).ToString("o");store.Save(next);
            } catch(Exception e){RecordAutoFailure(e.Message);} finally{busy=false;Cursor.Current=System.Windows.Forms.Cursors.Default;}
        }
    }
}
