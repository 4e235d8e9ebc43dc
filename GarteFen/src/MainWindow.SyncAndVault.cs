/*
 * Handles two things for the main window: the sync preferences and their running sync, and the
 * local encrypted password-vault projects. Preferences live in sync-options.json under the profile
 * root and are loaded into syncPreferences by EnableStartupSync, which also builds the sidebar
 * sync button and the schedule and animation timers. Every later use of syncButton, syncSchedule
 * and syncAnimation checks for null, because those objects exist only if that method ran past its
 * early return. Each vault is a project flagged vault whose data sits in its own .rdvault file,
 * named from the project id. Vault files are created, copied, restored, unlocked and recovered
 * through VaultSession.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace GarteFen
{
    public partial class MainWindow : Form
    {
        private async void ImportBackupIntoSyncProfileLegacy(Database backup)
        {
            // The catch keeps the exception from leaving an async void method. The progress
            // overlay is removed before the message box appears.
            try { await ImportBackupIntoSyncProfileAsync(backup); }
            catch (Exception e)
            {
                HideSyncProgress();
                MessageBox.Show(this, e.Message, "Sjednotit data");
            }
        }

        internal static SyncMergeResult MergeImportedBackup(Database local, Database backup)
        {
            // The merge works on prepared values built with Logic.Clone and Logic.Validate rather
            // than on the arguments as given.
            Database imported = Logic.Clone(backup);
            // A backup can carry its own vault. The merge keeps this profile's vault.
            imported.projects.RemoveAll(project => project.vault);
            // Imported projects always arrive unlocked, whatever lock state the backup stored.
            foreach (Project project in imported.projects) project.locked = false;
            Logic.Validate(imported);
            Database normalizedLocal = Logic.Clone(local);
            Logic.Validate(normalizedLocal);
            // A local database that Logic.Placeholder reports loses its projects, so the
            // comparison sees only the imported ones against it.
            if (Logic.Placeholder(normalizedLocal)) normalizedLocal.projects.Clear();
            // The first argument to SyncMerge.Compare is Logic.Empty(""), with the normalized
            // local data second and the import third.
            return SyncMerge.Compare(Logic.Empty(""), normalizedLocal, imported);
        }

        /// <summary>
        /// enabled is nullable. Both null and false count as off.
        /// </summary>
        private bool SyncEnabled { get { return syncPreferences.enabled == true; } }
        private static string OptionsPath(string folder) { return Path.Combine(folder, "sync-options.json"); }

        /// <summary>
        /// Returns true when the options file already records an explicit choice, or after the user
        /// confirms the dialog. It returns false only on cancel. A file whose enabled is null shows
        /// the dialog again.
        /// </summary>
        internal static bool ChooseInitialSync(IWin32Window owner, string folder)
        {
            string path = OptionsPath(folder);
            if (File.Exists(path))
            {
                SyncPreferences saved = Logic.Json().Deserialize<SyncPreferences>(File.ReadAllText(path));
                if (saved != null && saved.enabled.HasValue) return true;
            }
            using (EditDialog dialog = new EditDialog("Synchronizace dat", 540))
            {
                dialog.Info("Se zapnutou synchronizací se projekty přenášejí mezi zařízeními. S vypnutou synchronizací zůstávají na tomto PC. Volbu můžeš změnit v profilu.");
                CheckBox enabled = dialog.Check("Zapnout synchronizaci", false);
                if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
                // The first choice always turns on automatic sync and leaves everyFiveMinutes at
                // its default.
                Store.Atomic(path, Logic.Encode(new SyncPreferences { enabled = enabled.Checked, automatic = true }));
                return true;
            }
        }

        internal void EnableStartupSync()
        {
            // Without the sync login file, no button, timers or handlers are created, and the sync
            // fields stay null.
            if (!File.Exists(SyncLoginPath)) return;
            string options = OptionsPath(store.Root);
            // An unreadable file or a null result keeps the current syncPreferences. IOException
            // and ArgumentException are swallowed.
            try { if (File.Exists(options)) syncPreferences = Logic.Json().Deserialize<SyncPreferences>(File.ReadAllText(options)) ?? syncPreferences; }
            catch (IOException) { } catch (ArgumentException) { }

            syncButton = new SyncIndicator { Text = "Synchronizace", IconGlyph = "\uE895", DarkIconColor = Color.MediumSeaGreen, LightIconColor = Color.SeaGreen, AccessibleName = "Synchronizovat data" };
            syncButton.Click += (sender, args) => SynchronizeProfile();
            sidebar.Controls.Add(syncButton);
            syncButton.Visible = SyncEnabled;
            ArrangeSidebar();
            // 300000 ms is 300 s, or five minutes.
            syncSchedule = new Timer { Interval = 300000 };
            // A tick does nothing while any other form, such as a dialog, is open. It runs only
            // when this window is the sole open form.
            syncSchedule.Tick += (sender, args) => { if (Application.OpenForms.Count == 1) SynchronizeProfile(true); };
            // Each 55 ms tick turns both the sidebar indicator and the overlay, whichever exist.
            syncAnimation = new Timer { Interval = 55 };
            syncAnimation.Tick += (sender, args) => { AnimateSync(syncButton); AnimateSync(syncProgress); };
            SetSyncSchedule();
            Shown += async (sender, args) => { if (SyncEnabled && syncPreferences.automatic) await RunSync(true, false); };
            // The timers are owned by this form and are disposed when it closes.
            FormClosed += (sender, args) => { syncSchedule.Dispose(); syncAnimation.Dispose(); };
        }

        private void SetSyncSchedule()
        {
            // The timer runs only when sync is enabled, automatic and set to every five minutes.
            // If any one flag is off, it stops.
            if (syncSchedule != null) syncSchedule.Enabled = SyncEnabled && syncPreferences.automatic && syncPreferences.everyFiveMinutes;
        }

        private void EditSyncPreferences()
        {
            using (EditDialog dialog = new EditDialog("Synchronizace dat", 540))
            {
                CheckBox enabled = dialog.Check("Zapnout synchronizaci", SyncEnabled);
                CheckBox automatic = dialog.Check("Synchronizovat při otevření a zavření", syncPreferences.automatic);
                CheckBox interval = dialog.Check("Synchronizovat také každých 5 minut", syncPreferences.everyFiveMinutes);
                // Keeps the dependency visible: automatic needs enabled, and the interval needs
                // both. Disabled boxes still keep their Checked value, and that value is saved.
                Action update = () => { automatic.Enabled = enabled.Checked; interval.Enabled = enabled.Checked && automatic.Checked; };
                enabled.CheckedChanged += (sender, args) => update();
                automatic.CheckedChanged += (sender, args) => update();
                update();
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                SyncPreferences updated = new SyncPreferences { enabled = enabled.Checked, automatic = automatic.Checked, everyFiveMinutes = interval.Checked };
                // The file is written before the in-memory swap. If Store.Atomic throws,
                // syncPreferences and the UI stay as they were.
                Store.Atomic(OptionsPath(store.Root), Logic.Encode(updated));
                syncPreferences = updated;
                if (syncButton != null) syncButton.Visible = SyncEnabled;
                ArrangeSidebar();
                SetSyncSchedule();
                RefreshAll();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close is turned into sync-then-close. closeAfterSync stops the second Close
            // call from SyncAndClose from looping back here.
            if (e.CloseReason == CloseReason.UserClosing && !closeAfterSync && !ReturnToLogin && SyncEnabled && syncPreferences.automatic && File.Exists(SyncLoginPath) && !busy)
            {
                e.Cancel = true;
                SyncAndClose();
            }
            else if (syncRunning && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
            else base.OnFormClosing(e);
        }

        private async void FinishSyncAndClose()
        {
            // If the sync did not run or failed, the user may still close with the local data;
            // otherwise the window stays open and the next close attempt tries again.
            if (!await RunSync(true, true) && MessageBox.Show(this, "Synchronizace se nedokončila. Zavřít aplikaci s daty uloženými v tomto počítači?", "Synchronizace", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            await Task.Delay(450);
            // The flag is set just before Close, so OnFormClosing takes the base path instead of
            // starting another sync.
            closeAfterSync = true;
            Close();
        }

        private void StartSyncIndicator()
        {
            if (syncButton != null) { syncButton.Running = true; syncButton.Text = "Synchronizuji…"; }
            if (syncAnimation != null) syncAnimation.Start();
        }

        private void ShowSyncProgress()
        {
            // The overlay is a separate indicator, and the animation timer turns it along with the
            // button.
            syncProgress = new SyncIndicator { Text = "Synchronizuji data…", Running = true, Size = new Size(256, 60), TabStop = false };
            Controls.Add(syncProgress);
            CenterSyncProgress(this, EventArgs.Empty);
            // HideSyncProgress must remove this same handler, or a later resize would touch a
            // disposed control.
            ClientSizeChanged += CenterSyncProgress;
            syncProgress.BringToFront();
        }

        private void CenterSyncProgress(object sender, EventArgs args)
        {
            // Centers in the client area. Example: a client area of 800×600 with the 256×60
            // overlay gives location (272, 270).
            syncProgress.Location = new Point((ClientSize.Width - syncProgress.Width) / 2, (ClientSize.Height - syncProgress.Height) / 2);
        }

        private void HideSyncProgress()
        {
            if (syncProgress == null) return;
            ClientSizeChanged -= CenterSyncProgress;
            syncProgress.Dispose();
            // Clearing the field lets AnimateSync and later calls skip the overlay.
            syncProgress = null;
        }

        private void StopSyncIndicator()
        {
            // Stopping the shared timer also stops the overlay's rotation.
            if (syncAnimation != null) syncAnimation.Stop();
            if (syncButton != null) { syncButton.Running = false; syncButton.Text = "Synchronizace"; syncButton.Invalidate(); }
        }

        private static void AnimateSync(SyncIndicator indicator)
        {
            if (indicator == null) return;
            // Turns 25 degrees a tick and wraps below 360. Example: 350 + 25 = 375, and 375 % 360
            // = 15.
            indicator.Angle = (indicator.Angle + 25) % 360;
            indicator.Invalidate();
        }

        private void SynchronizeProfile() { SynchronizeProfile(false); }

        private async void SynchronizeProfile(bool automatic)
        {
            // Whether a sync was already running is read before RunSync and passed on negated.
            bool running = syncRunning;
            // The schedule is paused during a manual or scheduled run, and SetSyncSchedule then
            // restores it from the current preferences.
            if (syncSchedule != null) syncSchedule.Enabled = false;
            await RunSync(automatic, !running);
            SetSyncSchedule();
        }

        private void ToggleTheme() { Theme.Set(!Theme.Dark); RefreshAll(); }

        private void ReleaseVault()
        {
            // The field is cleared before the action runs, so each stored action runs at most
            // once, even if it re-enters this method or throws.
            Action leave = releaseVault;
            releaseVault = null;
            if (leave != null) leave();
        }

        private string VaultPath(Project project)
        {
            Guid id;
            // The id must be exactly 32 hex digits, the Guid "N" format. Anything else throws
            // InvalidDataException.
            if (!Guid.TryParseExact(project.id, "N", out id)) throw new InvalidDataException("Neplatný identifikátor trezoru.");
            // The file name is rebuilt from the parsed Guid, so it is always 32 lowercase hex
            // digits whatever casing project.id has.
            return Path.Combine(store.Root, "Trezory", id.ToString("N") + ".rdvault");
        }

        private TextBox NewVaultPassword(EditDialog dialog)
        {
            // The box is capped at 256 characters. Its length rules are checked separately by
            // ValidateNewVaultPassword.
            TextBox password = dialog.TextField("Nové hlavní heslo (nejméně 9 znaků)", "", false, true);
            password.MaxLength = 256;
            Label strength = dialog.Info("Doporučení: použij delší jedinečnou frázi z několika slov.");
            password.TextChanged += delegate { strength.Text = "Doporučení: použij delší jedinečnou frázi z několika slov."; };
            return password;
        }

        private void AddVaultRecoveryFields(EditDialog dialog, string initialEmail, string key, out TextBox email, out CheckBox saved)
        {
            string profileEmail = store.Db.mail.master ?? "";
            // Starts on the profile e-mail (index 0) only when the profile has one and
            // initialEmail is empty or equals it. Otherwise it starts on the custom entry (index
            // 1). Example: an empty profile e-mail always starts at 1.
            ComboBox options = dialog.Choice("E-mail pro obnovu", new[] { "Použít e-mail z profilu", "Zadat jiný e-mail" }, !string.IsNullOrWhiteSpace(profileEmail) && (string.IsNullOrEmpty(initialEmail) || initialEmail == profileEmail) ? 0 : 1, false);
            TextBox typed = dialog.TextField("E-mailová adresa", options.SelectedIndex == 0 ? profileEmail : initialEmail, false, false);
            typed.MaxLength = 254;
            typed.ReadOnly = options.SelectedIndex == 0;
            string customEmail = initialEmail == profileEmail ? "" : initialEmail;
            // Switching to the profile e-mail saves whatever was typed into customEmail. Switching
            // back restores it, so a typed address survives toggling.
            options.SelectedIndexChanged += delegate { if (options.SelectedIndex == 0) customEmail = typed.Text; typed.Text = options.SelectedIndex == 0 ? profileEmail : customEmail; typed.ReadOnly = options.SelectedIndex == 0; };
            // The recovery key is shown read-only, and the caller passes the same key on to
            // VaultSession.
            TextBox recovery = dialog.TextField("Obnovovací klíč", key, false, false);
            recovery.ReadOnly = true;
            dialog.Info("Ulož si klíč mimo trezor. Slouží k nastavení nového hesla. E-mail ukládáme jako kontakt, obnovu přes schránku místní verze nepoužívá.");
            email = typed;
            saved = dialog.Check("Obnovovací klíč mám bezpečně uložený", false);
        }

        private static string ReadVaultRecoveryEmail(TextBox email, CheckBox saved)
        {
            string value = email.Text.Trim();
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("Zadej e-mail pro obnovu.");
            try { if (new System.Net.Mail.MailAddress(value).Address != value) throw new FormatException(); }
            catch (FormatException) { throw new InvalidDataException("Zadej platnou e-mailovou adresu."); }
            // The e-mail checks come before the key checkbox, so an invalid address is reported
            // first.
            if (!saved.Checked) throw new InvalidDataException("Nejdřív si bezpečně ulož obnovovací klíč.");
            return value;
        }

        private static void ValidateNewVaultPassword(TextBox password, TextBox repeat)
        {
            // Rejects fewer than 9 characters, and also all-whitespace text of any length.
            // Example: nine spaces pass the length test but fail the whitespace test.
            if (password.TextLength < 9 || string.IsNullOrWhiteSpace(password.Text)) throw new InvalidDataException("Hlavní heslo musí mít nejméně 9 znaků.");
            if (password.Text != repeat.Text) throw new InvalidDataException("Hlavní hesla se neshodují.");
        }

        private void CreateVaultProject()
        {
            using (EditDialog dialog = new EditDialog("Nový trezor hesel", 600))
            {
                TextBox name = dialog.TextField("Název trezoru", "Trezor hesel", false, false); name.MaxLength = 80;
                TextBox password = NewVaultPassword(dialog);
                TextBox repeat = dialog.TextField("Zopakuj hlavní heslo", "", false, true); repeat.MaxLength = 256;
                // The recovery key is generated before the dialog opens, so the key the user sees
                // is the one given to VaultSession.Create.
                string key = VaultSession.GeneratePassword();
                TextBox email; CheckBox saved;
                AddVaultRecoveryFields(dialog, "", key, out email, out saved);
                dialog.Validator = delegate
                {
                    ValidateNewVaultPassword(password, repeat);
                    // Called here only for its checks. After OK it is called again to get the
                    // address.
                    ReadVaultRecoveryEmail(email, saved);
                    return true;
                };
                dialog.FitContentToScreen();
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Project project = Logic.NewNamedProject(name.Text, "personal", store.Db.profileName, "", 0, "");
                project.vault = true;
                project.panels.Clear();
                // The path comes from the new project's id, so the project must exist before the
                // vault file can be placed.
                string path = VaultPath(project);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The password boxes are cleared even if VaultSession.Create throws. In that case
                // the database is never saved and no project is added.
                try { VaultSession.Create(path, password.Text, key, ReadVaultRecoveryEmail(email, saved)); }
                finally { password.Clear(); repeat.Clear(); }
                Database next = Logic.Clone(store.Db);
                // A placeholder database drops its projects, so the new vault becomes the first
                // real project.
                if (Logic.Placeholder(next)) next.projects.Clear();
                next.projects.Add(project);
                next.selected = project.id;
                store.Save(next); jobCustomerId = null; workspace = "overview"; RefreshAll();
            }
        }

        private void RenderVault()
        {
            TableLayoutPanel page = PageBase(P.name, "Trezor hesel · místní šifrované úložiště", null, null);
            Control header = page.GetControlFromPosition(0, 0);
            NiceButton pin = B(P.pinned ? "★ Odepnout" : "☆ Připnout", 130, TogglePinned, false, false);
            pin.Anchor = AnchorStyles.Top | AnchorStyles.Right; header.Controls.Add(pin); pin.BringToFront();
            Label title = header.Controls.OfType<Label>().First(); AddProjectHeadingIcon(header, title, "\uE72E", ProjectIconColor(P, Theme.Dark)); title.AutoEllipsis = true;
            // Pins the button to the header's right edge and gives the title the space left, with
            // a 180 floor. Example: with a 600-wide header and a 130-wide pin, pin.Left is 470. A
            // title at Left 40 then gets max(180, 418) = 418.
            Action align = () => { pin.Location = new Point(header.Width - pin.Width, 0); if (title.Parent == header) title.Width = Math.Max(180, pin.Left - title.Left - 12); };
            header.Resize += (sender, args) => align(); align();
            RoundPanel lockPanel = new RoundPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 0), Padding = new Padding(24, 18, 24, 14), Surface = Theme.Hero };
            Label icon = L("\uE72E", 24, Color.FromArgb(132, 240, 198)); icon.Font = new Font("Segoe MDL2 Assets", 24); icon.Dock = DockStyle.Top; icon.Height = 41;
            Label heading = L("Trezor je zamčený", 20, Color.White, true); heading.Dock = DockStyle.Top; heading.Height = 40;
            Label text = L("Pro přístup k záznamům zadej hlavní heslo trezoru.", 10, Color.FromArgb(222, 234, 251)); text.Dock = DockStyle.Top; text.Height = 35;
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, WrapContents = false };
            NiceButton unlock = B("Odemknout trezor", 182, UnlockVault, true); unlock.IconGlyph = "\uE72E"; unlock.Margin = new Padding(0, 4, 0, 0); actions.Controls.Add(unlock);
            NiceButton recover = B("Obnovit přístup", 153, RecoverVaultAccess, false, false); recover.IconGlyph = "\uE192"; actions.Controls.Add(recover);
            // WinForms docks the last-added control first, so the Top-docked icon, heading and
            // text stack from top to bottom in that order. The actions row takes the bottom.
            lockPanel.Controls.Add(text); lockPanel.Controls.Add(heading); lockPanel.Controls.Add(icon); lockPanel.Controls.Add(actions);
            Panel side = new Panel { Dock = DockStyle.Fill };
            RoundPanel backup = ActionCard("Záloha trezoru", "Šifrovaný soubor obsahuje záznamy tohoto trezoru.", "Uložit šifrovanou kopii", CopyVaultBackup, false);
            backup.Margin = Padding.Empty; NiceButton saveBackup = backup.Controls.OfType<NiceButton>().Single(); saveBackup.IconGlyph = "\uE896";
            NiceButton restore = B("Obnovit trezor ze zálohy", 218, RestoreVaultBackup, false, false); restore.IconGlyph = "\uE72C"; restore.Dock = DockStyle.Bottom; restore.Height = 39;
            backup.Controls.Add(restore);
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Top, Height = 205, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 59)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 41)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(lockPanel, 0, 0); layout.Controls.Add(backup, 1, 0);
            // The watermark is added before the layout, so the Top-docked layout is placed first
            // and the watermark fills the space left.
            Panel watermark = new Panel { Dock = DockStyle.Fill }; watermark.Paint += new VaultWatermark { watermark = watermark, owner = this }.PaintWatermark;
            side.Controls.Add(watermark);
            side.Controls.Add(layout);
            page.Controls.Add(side, 0, 1);
            // Row 2 may hold some other control or nothing. The text is replaced only when it is a
            // Label.
            Label sync = page.GetControlFromPosition(0, 2) as Label;
            if (sync != null) sync.Text = "Při zapnuté synchronizaci se přenáší šifrovaný trezor. Samostatnou kopii můžeš uložit i ručně.";
            main.ResumeLayout(true);
        }

        /// <summary>
        /// A card with a heading, a short text and one button along its bottom edge.
        /// </summary>
        private RoundPanel ActionCard(string title, string text, string buttonText, Action action, bool primary)
        {
            // The button is added last, so it docks to the bottom first. The heading then sits
            // above the body.
            RoundPanel card = new RoundPanel { Dock = DockStyle.Fill, Padding = new Padding(22, 16, 22, 14) };
            Label heading = L(title, 13, Ink, true); heading.Dock = DockStyle.Top; heading.Height = 32;
            Label body = L(text, 10, Muted); body.Dock = DockStyle.Top; body.Height = 46; body.TextAlign = ContentAlignment.TopLeft;
            NiceButton button = B(buttonText, 200, action, primary, false); button.Dock = DockStyle.Bottom; button.Height = 39;
            card.Controls.Add(body); card.Controls.Add(heading); card.Controls.Add(button);
            return card;
        }

        private void CopyVaultBackup()
        {
            string path = VaultPath(P);
            // A missing vault file throws before any dialog is shown.
            if (!File.Exists(path)) throw new IOException("Soubor trezoru nebyl nalezen.");
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Šifrovaný trezor (*.rdvault)|*.rdvault", FileName = "Trezor-" + P.id + ".rdvault" })
                if (dialog.ShowDialog(this) == DialogResult.OK && !string.Equals(Path.GetFullPath(dialog.FileName), path, StringComparison.OrdinalIgnoreCase))
                    File.Copy(path, dialog.FileName, true);
        }

        private void RestoreVaultBackup()
        {
            string source;
            using (OpenFileDialog open = new OpenFileDialog { Filter = "Šifrovaný trezor (*.rdvault)|*.rdvault" })
            {
                if (open.ShowDialog(this) != DialogResult.OK) return;
                source = open.FileName;
            }
            using (EditDialog dialog = new EditDialog("Obnovit trezor ze zálohy", 540))
            {
                TextBox title = dialog.TextField("Název obnoveného trezoru", "Obnovený trezor", false, false); title.MaxLength = 80;
                TextBox password = dialog.TextField("Hlavní heslo zálohy", "", false, true); password.MaxLength = 256;
                dialog.Info("Kopie se načte jako nový trezor v tomto profilu.");
                // The import runs inside the Validator, so the file copy, the password check and
                // the database save all happen before the dialog can close with OK.
                dialog.Validator = delegate { ImportVaultBackup(source, title.Text, password.Text); return true; }; ((Control)dialog.AcceptButton).Text = "Obnovit"; dialog.FitContentToScreen();
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
            }
            jobCustomerId = null; workspace = "overview"; RefreshAll();
        }

        private void ImportVaultBackup(string source, string title, string password)
        {
            // A fresh project gives a new id and so a new target path. The restored vault never
            // replaces an existing one.
            Project restored = Logic.NewNamedProject(title, "personal", store.Db.profileName, "", 0, "");
            restored.vault = true; restored.panels.Clear();
            string target = VaultPath(restored);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // overwrite is false, so an existing file at the target path makes the copy throw
            // before anything else changes.
            File.Copy(source, target, false);
            try
            {
                // Opening with the given password checks the copy. The session is disposed at
                // once.
                using (VaultSession.Open(target, password)) { }
                Database next = Logic.Clone(store.Db);
                if (Logic.Placeholder(next)) next.projects.Clear();
                next.projects.Add(restored); next.selected = restored.id; store.Save(next);
            }
            catch { File.Delete(target); throw; }
        }

        private void UnlockVault()
        {
            string title = P.name;
            // This method owns opened until ShowVault takes it. Setting it to null afterwards
            // stops the finally block from disposing a session now in use.
            VaultSession opened = null;
            string path = VaultPath(P);
            try
            {
                using (EditDialog dialog = new EditDialog("Odemknout trezor", 510))
                {
                    TextBox password = dialog.TextField("Hlavní heslo", "", false, true); password.MaxLength = 256;
                    ((Control)dialog.AcceptButton).Text = "Odemknout";
                    dialog.Validator = delegate
                    {
                        // MaxLength counts characters, while this check counts UTF-8 bytes.
                        // Example: 200 copies of "č" are 200 characters but 400 bytes, so they are
                        // rejected.
                        if (Encoding.UTF8.GetByteCount(password.Text) > 256) throw new InvalidDataException("Hlavní heslo je příliš dlouhé.");
                        // A session opened here is disposed by the finally block if ShowVault
                        // never receives it, for example when ShowVault throws.
                        opened = VaultSession.Open(path, password.Text);
                        return true;
                    };
                    dialog.FitContentToScreen();
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                }
                ShowVault(title, opened);
                opened = null;
            }
            finally { if (opened != null) opened.Dispose(); }
        }

        private void RecoverVaultAccess()
        {
            string path = VaultPath(P);
            // The replacement key is generated up front, shown read-only, and passed to the
            // validator as nextKey. It is the same key the user is told to store.
            string nextKey = VaultSession.GeneratePassword();
            using (EditDialog dialog = new EditDialog("Obnovit přístup k trezoru", 580))
            {
                TextBox old = dialog.TextField("Dosavadní obnovovací klíč", "", false, true); old.MaxLength = 256;
                TextBox password = NewVaultPassword(dialog);
                TextBox repeat = dialog.TextField("Zopakuj nové heslo", "", false, true); repeat.MaxLength = 256;
                TextBox recovery = dialog.TextField("Nový obnovovací klíč", nextKey, false, false); recovery.ReadOnly = true;
                dialog.Info("Po obnově používej nový klíč. Ulož si ho mimo trezor.");
                CheckBox saved = dialog.Check("Nový obnovovací klíč mám bezpečně uložený", false);
                // Confirm gets the old key, both new password boxes, the saved checkbox, and the
                // vault path with the new key.
                dialog.Validator = new VaultRecoveryForm { recovery = new VaultRecovery { path = path, nextKey = nextKey }, key = old, password = password, repeat = repeat, saved = saved }.Confirm;
                dialog.FitContentToScreen();
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
            }
            // Shown only after the dialog returns OK. Cancelling leaves no message.
            MessageBox.Show(this, "Heslo bylo změněno. Trezor můžeš odemknout novým heslem.", "Trezor hesel");
        }
    }
}
