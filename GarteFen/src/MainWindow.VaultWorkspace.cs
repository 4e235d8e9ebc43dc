/*
 * Implements the password-vault workspace of the main window: painting its watermark, the small
 * confirm handlers for importing a backup, unlocking and recovering a vault, and the editor that
 * lists, filters, edits, saves and removes entries. The workspace methods mostly call one another
 * through delegate fields, and a shared selecting flag keeps programmatic list and category
 * changes from being handled as user choices. Leaving an edited entry goes through the dirty check
 * and a discard prompt. Copied passwords are cleared from the clipboard after a deadline, the
 * vault is locked on idle, Windows lock or suspend, and Release unhooks every handler before
 * disposing the dialog and the session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
namespace GarteFen
{
    public partial class MainWindow : Form
    {
        sealed partial class VaultWatermark
        {
            /// <summary>
            /// Draws the vault emblem, designed in a 232-unit square, centred and scaled to the
            /// client area with a 16px margin on each side. For a 300x200 client, side is min(232,
            /// 200-32) = 168, so the drawing is shifted by (66, 16) and scaled by 168/232; below 64
            /// units nothing is drawn.
            /// </summary>
            public void PaintWatermark(object s, PaintEventArgs e)
            {
                Rectangle r = watermark.ClientRectangle;
                int side = Math.Min(232, Math.Min(r.Width, r.Height) - 32);
                if (side < 64) return;
                Graphics g = e.Graphics;
                // The transform and smoothing changes are undone in the finally block, so later
                // painting on the same Graphics is unaffected.
                GraphicsState state = g.Save();
                try
                {
                    g.TranslateTransform((r.Width - side) / 2f, (r.Height - side) / 2f);
                    g.ScaleTransform(side / 232f, side / 232f);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // Soft strokes use alpha 38 and bold strokes alpha 78 of the same colour,
                    // keeping the emblem faint behind the content.
                    Color c = ProjectIconColor(owner.P, Theme.Dark);
                    using (Pen soft = new Pen(Color.FromArgb(38, c), 1.4f)) using (Pen bold = new Pen(Color.FromArgb(78, c), 3f))
                    using (GraphicsPath shield = RoundPanel.Shape(new Rectangle(46, 46, 140, 140), 32))
                    {
                        g.DrawEllipse(soft, 12, 12, 208, 208);
                        g.DrawEllipse(soft, 28, 28, 176, 176);
                        g.DrawPath(bold, shield);
                        g.DrawEllipse(bold, 83, 83, 66, 66);
                        g.DrawLine(bold, 116, 96, 116, 136);
                        g.DrawLine(bold, 96, 116, 136, 116);
                        g.DrawEllipse(bold, 110, 110, 12, 12);
                        g.DrawLine(bold, 169, 76, 169, 103);
                        g.DrawLine(bold, 169, 130, 169, 157);
                    }
                }
                finally { g.Restore(state); }
            }
        }
        /// <summary>
        /// Carries the backup file path and the window that performs the import.
        /// </summary>
        sealed class BackupImport { public string source; public MainWindow owner; }
        sealed class BackupImportForm
        {
            public BackupImport import; public TextBox name; public TextBox password;
            public bool Confirm()
            {
                // The name must contain non-blank text, while the password only has to be
                // non-empty; the name is trimmed and the password passed exactly as typed.
                if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrEmpty(password.Text)) throw new InvalidDataException("Vyplň název a hlavní heslo.");
                import.owner.ImportVaultBackup(import.source, name.Text.Trim(), password.Text);
                // The password box is emptied only after the import call returns.
                password.Clear();
                return true;
            }
        }
        /// <summary>
        /// After a successful Confirm, session holds the opened vault for the caller.
        /// </summary>
        sealed class VaultOpen { public VaultSession session; public string path; }
        sealed class VaultPasswordForm
        {
            public VaultOpen open; public TextBox password;
            public bool Confirm()
            {
                // The password is cleared only after Open returns, so on a thrown failure the
                // typed text stays for a retry.
                open.session = VaultSession.Open(open.path, password.Text);
                password.Clear();
                return true;
            }
        }
        /// <summary>
        /// nextKey is the replacement recovery key that the recovery form writes into the vault.
        /// </summary>
        sealed class VaultRecovery { public string path; public string nextKey; }
        sealed class VaultRecoveryForm
        {
            public VaultRecovery recovery; public TextBox key; public TextBox password; public TextBox repeat; public CheckBox saved;
            public bool Confirm()
            {
                // Checks are ordered: the new password pair first, then the confirmation that the
                // new key was saved, and only then is the vault touched.
                ValidateNewVaultPassword(password, repeat);
                if (!saved.Checked) throw new InvalidDataException("Nejdřív si ulož nový obnovovací klíč.");
                // The session opened with the old recovery key sets the new password and the next
                // key while keeping the stored recovery email, and it is disposed once that call
                // completes.
                using (VaultSession session = VaultSession.Recover(recovery.path, key.Text)) { session.ChangePassword(password.Text, recovery.nextKey, session.RecoveryEmail); }
                key.Clear(); password.Clear(); repeat.Clear();
                return true;
            }
        }
        sealed class VaultContext { public MainWindow owner; public VaultSession session; }
        sealed partial class VaultWorkspace
        {
            /// <summary>
            /// Shared workspace state. active is the entry being edited (null while composing a new
            /// one), editing says whether the editor is shown, selecting suppresses reactions to
            /// programmatic selection changes, and clipboardSequence is 0 when there is nothing of
            /// ours on the clipboard. Methods reach each other through the delegate fields instead
            /// of direct calls.
            /// </summary>
            public VaultContext context; public Panel dialog; public EditDialog vaultDialog; public Action lockVault; public NiceButton close; public Func<bool> allowPasswordChange; public NiceButton preferences; public Panel headerAction; public TextBox search; public VaultCategoryChoice categories; public Action manageCategories; public ThemedGrid list; public Action newEntry; public TableLayoutPanel editor; public Label editorTitle; public TextBox name; public TextBox user; public TextBox password; public TextBox url; public TextBox category; public TableLayoutPanel chips; public RowStyle chipsHeight; public TextBox notes; public Label saveStatus; public ThemedScrollArea scroll; public Panel empty; public Label emptyTitle; public Label emptyHint; public VaultIdle idle; public uint clipboardSequence; public DateTime clipboardUntil; public Action clearClipboard; public Action updateActions; public NiceButton visible; public NiceButton copy; public VaultEntry active; public bool editing; public bool selecting; public Func<bool> dirty; public Func<bool> discard; public FormClosingEventHandler confirmClose; public Action<VaultEntry> fill; public Func<VaultEntry> selectedEntry; public Action selectActive; public Action populate; public Action refreshCategories; public Action refreshChips; public NiceButton save; public NiceButton remove; public EventHandler mask; public Action requestLock; public SessionSwitchEventHandler switched; public PowerModeChangedEventHandler power; public Timer timer;
            /// <summary>
            /// Refreshes only while the vault is still unlocked and its dialog not disposed.
            /// </summary>
            public void RefreshIfOpen() { if (context.owner.releaseVault != null && !dialog.IsDisposed) context.owner.RefreshAll(); }
            /// <summary>
            /// Works in two phases: the settings dialog only records which security action was
            /// picked and closes itself, then, after it is disposed, a second dialog performs that
            /// action.
            /// </summary>
            public void ShowSettings()
            {
                string securityAction = "";
                EditDialog settings = new EditDialog("Nastavení trezoru", 520);
                try
                {
                    this.vaultDialog = settings;
                    try
                    {
                        // The auto-lock checkbox starts from the session's current setting and is
                        // only written back by the validator.
                        CheckBox autoLock = settings.Check("Zamykat po 3 minutách nečinnosti", context.session.LockOnIdle);
                        settings.Info("Při zamknutí Windows nebo uspání počítače se trezor zamkne vždy.");
                        // Picking an action sets securityAction and closes the dialog with Cancel,
                        // so the settings validator does not run for that close.
                        settings.AddExtra("", context.owner.B("Nastavit obnovu", 170, delegate { securityAction = "recovery"; settings.DialogResult = DialogResult.Cancel; }, false, false), 38);
                        settings.AddExtra("", context.owner.B("Změnit hlavní heslo", 170, delegate { if (!allowPasswordChange()) return; securityAction = "password"; settings.DialogResult = DialogResult.Cancel; }, false, false), 38);
                        // The session is saved only when the checkbox differs from the stored
                        // flag, passing the new value as the third argument.
                        settings.Validator = delegate { if (autoLock.Checked != context.session.LockOnIdle) context.session.Save(context.session.Entries, null, autoLock.Checked); return true; };
                        settings.FitContentToScreen();
                        settings.ShowDialog(context.owner);
                    }
                    finally { this.vaultDialog = null; }
                }
                finally { if (settings != null) settings.Dispose(); }
                // Stops if no action was picked or if the vault was locked while the settings
                // dialog was open.
                if (securityAction == "" || context.owner.releaseVault == null) return;
                bool changePassword = securityAction == "password";
                // A fresh recovery key is generated for both actions and shown through the
                // recovery fields.
                string key = VaultSession.GeneratePassword();
                EditDialog securityDialog = new EditDialog(changePassword ? "Změnit hlavní heslo" : "Nastavit obnovu", 580);
                try
                {
                    this.vaultDialog = securityDialog;
                    try
                    {
                        TextBox current = securityDialog.TextField("Současné hlavní heslo", "", false, true); current.MaxLength = 256;
                        TextBox newPassword = changePassword ? context.owner.NewVaultPassword(securityDialog) : null;
                        TextBox repeat = changePassword ? securityDialog.TextField("Zopakuj nové heslo", "", false, true) : null;
                        if (repeat != null) repeat.MaxLength = 256; TextBox email; CheckBox saved; context.owner.AddVaultRecoveryFields(securityDialog, context.session.RecoveryEmail, key, out email, out saved);
                        // Validation order: the new password pair, then the recovery email, then
                        // the current password, proven by opening the vault file with it and
                        // disposing that extra session at once. Only after that does the live
                        // session change the password or the recovery data.
                        securityDialog.Validator = delegate { if (changePassword) ValidateNewVaultPassword(newPassword, repeat); string recoveryEmail = ReadVaultRecoveryEmail(email, saved); using (VaultSession ignored = VaultSession.Open(context.owner.VaultPath(context.owner.P), current.Text)) { } if (changePassword) context.session.ChangePassword(newPassword.Text, key, recoveryEmail); else context.session.ConfigureRecovery(key, recoveryEmail); current.Clear(); return true; };
                        // After a confirmed password change the vault is locked, so it has to be
                        // reopened with the new password.
                        securityDialog.FitContentToScreen(); if (securityDialog.ShowDialog(context.owner) == DialogResult.OK && changePassword) lockVault();
                    }
                    finally { this.vaultDialog = null; }
                }
                finally { if (securityDialog != null) securityDialog.Dispose(); }
            }
            /// <summary>
            /// Buttons keep fixed horizontal offsets and are centred vertically in the header
            /// panel.
            /// </summary>
            public void LayoutHeader(object s, EventArgs e)
            {
                close.Location = new Point(137, (headerAction.Height - close.Height) / 2);
                preferences.Location = new Point(13, (headerAction.Height - preferences.Height) / 2);
            }
            public void OnManageCategories() { manageCategories(); }
            public void OnNewEntry() { newEntry(); }
            /// <summary>
            /// Each field takes two new editor rows: a 24px caption row and a row of the given
            /// height holding the framed box. Heights above 40 produce a multiline box, so the
            /// notes field can pass a larger value.
            /// </summary>
            public TextBox AddField(string label, int height)
            {
                Label caption = context.owner.L(label, 10f, Muted, false);
                caption.Dock = DockStyle.Fill;
                this.editor.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
                this.editor.Controls.Add(caption, 0, this.editor.RowCount++);
                TextBox box = new TextBox { Multiline = height > 40, AccessibleName = label, BorderStyle = BorderStyle.None };
                FieldFrame framed = new FieldFrame(box) { Dock = DockStyle.Fill, Margin = new Padding(0, 1, 0, 4) };
                this.editor.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
                this.editor.Controls.Add(framed, 0, this.editor.RowCount++);
                return box;
            }
            /// <summary>
            /// Clears only when the clipboard sequence number still equals the one recorded at copy
            /// time; if anything else was copied since, the marker is dropped and the user's
            /// clipboard is left alone. When the clipboard is busy the marker is kept, so the next
            /// timer tick tries again.
            /// </summary>
            public void ClearClipboard() { if (clipboardSequence == 0) return; if (GetClipboardSequenceNumber() != clipboardSequence) { clipboardSequence = 0; return; } try { Clipboard.Clear(); clipboardSequence = 0; } catch (ExternalException) { } }
            public void TogglePasswordVisible() { this.password.UseSystemPasswordChar = !this.password.UseSystemPasswordChar; this.updateActions(); }
            /// <summary>
            /// Records the clipboard sequence right after copying and sets a 20-second deadline
            /// that OnTimerTick checks.
            /// </summary>
            public void CopyPassword() { if (this.password.TextLength == 0) return; Clipboard.SetText(this.password.Text); this.clipboardSequence = GetClipboardSequenceNumber(); this.clipboardUntil = DateTime.UtcNow.AddSeconds(20); }
            /// <summary>
            /// The generated password is masked before it is shown.
            /// </summary>
            public void GeneratePassword() { this.password.UseSystemPasswordChar = true; this.password.Text = VaultSession.GeneratePassword(); }
            /// <summary>
            /// Never dirty outside editing mode. A new entry (active null) is compared with empty
            /// strings, so any typed text makes it dirty.
            /// </summary>
            public bool IsDirty() { return this.editing && (this.name.Text != (this.active == null ? "" : this.active.title) || this.user.Text != (this.active == null ? "" : this.active.user) || this.password.Text != (this.active == null ? "" : this.active.password) || this.url.Text != (this.active == null ? "" : this.active.url) || this.category.Text != (this.active == null ? "" : this.active.category) || this.notes.Text != (this.active == null ? "" : this.active.notes)); }
            /// <summary>
            /// The prompt appears only for unsaved changes, and No is the default button.
            /// </summary>
            public bool ConfirmDiscard() { return !this.dirty() || MessageBox.Show(context.owner, "Zahodit neuložené změny tohoto záznamu?", "Neuložené změny", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes; }
            /// <summary>
            /// Only user-initiated closings are questioned; a cancel already set by another handler
            /// is kept.
            /// </summary>
            public void OnFormClosing(object s, FormClosingEventArgs e) { if (!e.Cancel && e.CloseReason == CloseReason.UserClosing && !this.discard()) e.Cancel = true; }
            /// <summary>
            /// Passing null empties every field; the password is masked again whenever the editor
            /// is filled.
            /// </summary>
            public void Fill(VaultEntry entry) { this.password.UseSystemPasswordChar = true; this.name.Text = entry == null ? "" : entry.title; this.user.Text = entry == null ? "" : entry.user; this.password.Text = entry == null ? "" : entry.password; this.url.Text = entry == null ? "" : entry.url; this.category.Text = entry == null ? "" : entry.category; this.notes.Text = entry == null ? "" : entry.notes; }
            public VaultEntry SelectedEntry() { return this.list.SelectedRows.Count == 0 ? null : this.list.SelectedRows[0].Tag as VaultEntry; }
            /// <summary>
            /// Finds the row whose Tag is the same object as active; with active null no row
            /// matches, so the current cell and the selection are cleared. The selecting flag stops
            /// the list's selection handler from treating this as a user choice.
            /// </summary>
            public void SelectActive() { this.selecting = true; try { DataGridViewRow row = this.list.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Object.ReferenceEquals(r.Tag, this.active) && this.active != null); this.list.CurrentCell = row == null ? null : row.Cells[0]; if (row == null) this.list.ClearSelection(); else row.Selected = true; } finally { this.selecting = false; } }
            public void Populate()
            {
                // Whitespace splitting (null separators) drops empty terms, so an empty search
                // gives an empty term array. Category index 0 means no filter, index 1 filters on
                // an empty category name and index 2 or above on the chosen name.
                string[] terms = this.search.Text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries); string filter = this.categories.SelectedIndex >= 2 ? this.categories.SelectedItem : "";
                this.selecting = true;
                try
                {
                    // Rows are rebuilt under the selecting flag, because clearing and adding rows
                    // raises selection events.
                    this.list.Rows.Clear();
                    foreach (VaultEntry entry in this.context.session.Entries.Where(e => (this.categories.SelectedIndex <= 0 || String.Equals(e.category, filter, StringComparison.OrdinalIgnoreCase)) && e.Matches(terms)).OrderBy(e => e.title, StringComparer.CurrentCultureIgnoreCase))
                    {
                        // The entry itself is stored in the row Tag, which SelectedEntry and
                        // SelectActive read back.
                        int row = this.list.Rows.Add(new object[] { entry.title, entry.category }); this.list.Rows[row].Tag = entry;
                    }
                }
                finally { this.selecting = false; }
                // Restores the highlight on the active entry if it survived the filter, then puts
                // the visible row count in the header.
                this.selectActive();
                this.list.Columns[0].HeaderText = "Záznamy (" + this.list.Rows.Count + ")";
            }
            public void RefreshCategories()
            {
                // The previous index and label are captured before the item list is rebuilt.
                int index = this.categories.SelectedIndex; string label = this.categories.SelectedItem;
                this.selecting = true;
                try
                {
                    // The first two items are fixed ("all" and "no category"); category names
                    // follow from index 2, sorted case-insensitively in the current culture.
                    this.categories.Items.Clear(); this.categories.Items.AddRange(new[] { "Všechny kategorie", "Bez kategorie" }); this.categories.Items.AddRange(this.context.session.Categories.Select(c => c.name).OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase).ToArray());
                    // A fixed choice keeps its index (-1 becomes 0). A named category is searched
                    // for again by label, ignoring case; if it no longer exists, FirstOrDefault
                    // yields 0 and the filter falls back to all categories.
                    this.categories.SelectedIndex = index < 2 ? Math.Max(0, index) : Enumerable.Range(2, this.categories.Items.Count - 2).FirstOrDefault(i => String.Equals(this.categories.Items[i], label, StringComparison.OrdinalIgnoreCase));
                }
                finally { this.selecting = false; }
            }
            /// <summary>
            /// Rebuilds the pinned-category buttons in a three-column grid of 34px rows, sorted by
            /// name.
            /// </summary>
            public void RefreshChips()
            {
                foreach (Control chip in this.chips.Controls.Cast<Control>().ToArray()) chip.Dispose();
                VaultCategory[] pinned = this.context.session.Categories.Where(c => c.pinned).OrderBy(c => c.name, StringComparer.CurrentCultureIgnoreCase).ToArray();
                // The row count is the pinned count divided by 3, rounded up: 4 pinned chips give
                // (4+2)/3 = 2 rows and a 68px height; with none pinned the grid collapses to 0
                // rows and 0px.
                this.chips.RowStyles.Clear(); this.chips.RowCount = (pinned.Length + 2) / 3; this.chipsHeight.Height = this.chips.RowCount * 34;
                for (int row = 0; row < this.chips.RowCount; row++) this.chips.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
                for (int i = 0; i < pinned.Length; i++)
                {
                    // Each chip captures its own name in a local, so clicking it writes that name
                    // into the category field.
                    string value = pinned[i].name; NiceButton chip = this.context.owner.B(value, 120, delegate { this.category.Text = value; }, false, false);
                    chip.IconGlyph = "\uE718"; chip.Active = true; chip.Dock = DockStyle.Fill; chip.Margin = new Padding(0, 0, 6, 5);
                    // Chip i goes to column i % 3 of row i / 3; for example, chip 4 lands in
                    // column 1, row 1.
                    this.chips.Controls.Add(chip, i % 3, i / 3);
                }
                Theme.Apply(this.chips);
            }
            /// <summary>
            /// All the editing logic lives in a CategoryEditState object; this method wires it to
            /// the dialog's controls and shows the dialog modally.
            /// </summary>
            public void EditCategories()
            {
                CategoryDialog holder = new CategoryDialog();
                holder.settings = new EditDialog("Kategorie trezoru", 560);
                try
                {
                    this.vaultDialog = holder.settings;
                    try
                    {
                        CategoryEditState state = new CategoryEditState();
                        state.holder = holder; state.workspace = this; state.context = this.context;
                        // The saved categories are captured once, sorted by name, so choice item
                        // i+1 corresponds to saved[i].
                        state.saved = this.context.session.Categories.OrderBy(c => c.name, StringComparer.CurrentCultureIgnoreCase).ToArray();
                        state.choice = new VaultCategoryChoice { AccessibleName = "Kategorie" }; state.choice.Items.Add("+ Nová kategorie");
                        // Index 0 stands for creating a new category; pinned categories are listed
                        // with a star prefix.
                        state.choice.Items.AddRange(state.saved.Select(c => c.pinned ? "★ " + c.name : c.name)); state.choice.SelectedIndex = 0;
                        holder.settings.AddExtra("Kategorie", state.choice, 37); state.label = holder.settings.TextField("Název kategorie", "", false, false); state.label.MaxLength = 80; state.pin = holder.settings.Check("Připnout do formuláře záznamu", false);
                        state.current = state.SelectedCategory;
                        state.commit = state.Commit;
                        // Remove starts disabled because the initial choice is the new-category
                        // item.
                        state.removeCategory = this.context.owner.B("Odstranit kategorii", 180, state.ConfirmRemove, false, false); state.removeCategory.IconGlyph = "\uE74D"; state.removeCategory.Enabled = false;
                        holder.settings.AddExtra("", state.removeCategory, 38);
                        state.choice.SelectedIndexChanged += state.OnChoiceChanged;
                        holder.settings.Validator = state.Save; holder.settings.FitContentToScreen();
                        holder.settings.ShowDialog(this.context.owner);
                    }
                    finally { this.vaultDialog = null; }
                }
                finally { if (holder.settings != null) holder.settings.Dispose(); }
            }
            /// <summary>
            /// Builds a fresh entry from the form, trimming title, URL and category but keeping
            /// user, password and notes as typed. A new entry is appended; an edited one replaces
            /// the active entry at its position, found by IndexOf. After saving, the new object
            /// becomes active, so the form no longer counts as dirty, and the categories, list and
            /// buttons are refreshed.
            /// </summary>
            public void SaveEntry() { VaultEntry entry = new VaultEntry { title = this.name.Text.Trim(), user = this.user.Text, password = this.password.Text, url = this.url.Text.Trim(), category = this.category.Text.Trim(), notes = this.notes.Text }; List<VaultEntry> entries = new List<VaultEntry>(this.context.session.Entries); if (this.active == null) entries.Add(entry); else entries[entries.IndexOf(this.active)] = entry; this.context.session.Save(entries, null, null); this.active = entry; this.fill(entry); this.refreshCategories(); this.populate(); this.updateActions(); }
            /// <summary>
            /// The dialog is checked again after the modal question returns, since it may have been
            /// closed or disposed while the box was open. Removing leaves editing mode and empties
            /// the form.
            /// </summary>
            public void RemoveEntry() { VaultEntry current = this.active; if (current == null || MessageBox.Show(context.owner, "Smazat vybraný záznam?", "Trezor hesel", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes || dialog.IsDisposed || !dialog.Visible) return; List<VaultEntry> entries = new List<VaultEntry>(this.context.session.Entries); entries.Remove(current); this.context.session.Save(entries, null, null); this.active = null; this.editing = false; this.fill(null); this.refreshCategories(); this.populate(); this.updateActions(); }
            /// <summary>
            /// Recomputes every label and button state from active, editing and the dirty check; it
            /// runs after each field change.
            /// </summary>
            public void UpdateActions()
            {
                this.editorTitle.Text = this.active == null ? "Nový záznam" : "Detail záznamu";
                bool changed = this.dirty();
                this.saveStatus.Text = this.active == null || changed ? "Neuložený záznam" : "✓ Uloženo v trezoru";
                // Saving needs editing mode, real changes and a title that is not blank.
                this.save.Enabled = this.editing && changed && !string.IsNullOrWhiteSpace(this.name.Text);
                this.remove.Enabled = this.editing && this.active != null;
                this.copy.Enabled = this.visible.Enabled = this.editing && this.password.TextLength > 0;
                this.visible.Text = this.password.UseSystemPasswordChar ? "Zobrazit" : "Skrýt";
                this.emptyTitle.Text = this.context.session.Entries.Count == 0 ? "Zatím tu nejsou žádné záznamy" : "Vyber záznam";
                this.emptyHint.Text = this.context.session.Entries.Count == 0 ? "První přidáš tlačítkem Nový záznam." : "Vyber položku ze seznamu nebo přidej nový záznam.";
                // Outside editing the empty-state panel replaces the editor; its text depends on
                // whether the vault has any entries.
                this.empty.Visible = !this.editing; this.scroll.Visible = this.editing;
            }
            public void OnFieldChanged(object s, EventArgs e) { this.updateActions(); }
            /// <summary>
            /// Ignores programmatic selection changes and reselecting the active entry.
            /// </summary>
            public void OnListSelectionChanged(object s, EventArgs e)
            {
                if (this.selecting) return;
                VaultEntry selected = this.selectedEntry();
                if (selected == null || selected == this.active) return;
                // If the user keeps unsaved changes, the highlight goes back to the active entry's
                // row.
                if (!this.discard()) { this.selectActive(); return; }
                if (!dialog.Visible) return;
                this.active = selected; this.editing = true; this.fill(this.active); this.updateActions();
            }
            public void NewEntry()
            {
                // Keeps the current entry when discarding is refused, and does nothing once the
                // dialog is hidden.
                if (!this.discard() || !dialog.Visible) return;
                // Clearing active before SelectActive removes the list highlight, because no row
                // matches null.
                this.active = null; this.editing = true; this.selectActive(); this.fill(null); this.updateActions(); this.name.Focus();
            }
            public void OnSearchChanged(object s, EventArgs e) { this.populate(); }
            /// <summary>
            /// Category changes made while the list is being rebuilt under the selecting flag do
            /// not trigger another repopulate.
            /// </summary>
            public void OnCategoryChanged(object s, EventArgs e) { if (!this.selecting) this.populate(); }
            public void HidePassword(object s, EventArgs e) { this.password.UseSystemPasswordChar = true; this.updateActions(); }
            /// <summary>
            /// Locking is posted to the dialog's UI thread with BeginInvoke, because system events
            /// can arrive on another thread. The exception is caught because the handle can go away
            /// between the check and the call.
            /// </summary>
            public void RequestLock() { try { if (dialog.IsHandleCreated && !dialog.IsDisposed) dialog.BeginInvoke(lockVault); } catch (InvalidOperationException) { } }
            public void OnSessionSwitch(object s, SessionSwitchEventArgs e)
            {
                // Locks on workstation lock, logoff and either kind of session disconnect; other
                // switch reasons are ignored.
                if (e.Reason == SessionSwitchReason.SessionLock || e.Reason == SessionSwitchReason.SessionLogoff || e.Reason == SessionSwitchReason.RemoteDisconnect || e.Reason == SessionSwitchReason.ConsoleDisconnect) requestLock();
            }
            public void OnPowerModeChanged(object s, PowerModeChangedEventArgs e) { if (e.Mode == PowerModes.Suspend) requestLock(); }
            /// <summary>
            /// Each tick enforces the clipboard deadline (ClearClipboard returns at once when
            /// nothing is pending) and, when enabled, locks after 3 minutes without input.
            /// </summary>
            public void OnTimerTick(object s, EventArgs e)
            {
                if (DateTime.UtcNow >= clipboardUntil) clearClipboard();
                if (context.session.LockOnIdle && DateTime.UtcNow - idle.LastInput >= TimeSpan.FromMinutes(3)) lockVault();
            }
            /// <summary>
            /// Teardown order matters: the timer stops first so no tick runs mid-release, then the
            /// static system-event subscriptions, the message filter and the owner handlers are
            /// removed, and the clipboard is cleared before the dialog goes away.
            /// </summary>
            public void Release()
            {
                timer.Dispose();
                SystemEvents.SessionSwitch -= switched;
                SystemEvents.PowerModeChanged -= power;
                Application.RemoveMessageFilter(idle);
                context.owner.Deactivate -= mask;
                context.owner.FormClosing -= confirmClose;
                this.clearClipboard();
                // A settings or category dialog still open on top is closed.
                if (vaultDialog != null) vaultDialog.Close();
                // Setting selecting keeps the row clearing below from starting selection handling
                // while the form is emptied.
                this.selecting = true; this.active = null; this.editing = false;
                // The nested finally blocks dispose the session even if emptying the form or
                // disposing the dialog throws.
                try { this.fill(null); this.list.Rows.Clear(); }
                finally { try { dialog.Dispose(); } finally { this.context.session.Dispose(); } }
            }
            /// <summary>
            /// Holds the category settings dialog so the state object and the disposing code share
            /// the same instance.
            /// </summary>
            internal sealed class CategoryDialog { public EditDialog settings; }
        }
    }
}
