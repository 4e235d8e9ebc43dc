/*
 * Builds the main window's older modal dialogs: adding a custom payment card, emailing a backup of
 * all projects, and editing billing settings. Each one builds controls, gives an EditDialog a
 * Validator that rejects input by throwing an exception with a user-facing message, and writes
 * only after the dialog returns OK. Stored data is changed by saving an edited clone of store.Db
 * or by going through Change. PartyEditor builds the supplier fields inside the billing dialog and
 * returns a reader that the dialog's Validator calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GarteFen
{
    public partial class MainWindow : Form
    {
        /// <summary>
        /// Asks for a name and adds a "custom" panel whose title and text are both the trimmed
        /// name.
        /// </summary>
        void CustomPayment()
        {
            var name = new TextBox { Width = 220 };
            var row = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Padding = new Padding(0, Theme.Gap, 0, 0),
                Margin = new Padding(0)
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var caption = new Label
            {
                Text = "Název nové platby:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0)
            };
            row.Controls.Add(caption, 0, 0);
            row.Controls.Add(name, 1, 0);
            var ok = new NiceButton("Vytvořit") { Size = new Size(100, 26), DialogResult = DialogResult.OK };
            var cancel = new NiceButton("Zavřít") { Size = new Size(112, 26), DialogResult = DialogResult.Cancel };
            // The button row has a fixed size. Its width of 100 + Theme.Gap + 112 leaves room for
            // both absolute columns.
            var buttons = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = false,
                Width = 100 + Theme.Gap + 112,
                Height = 26,
                Margin = new Padding(0)
            };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            buttons.Controls.Add(ok, 0, 0);
            buttons.Controls.Add(cancel, 1, 0);
            var dlg = new EditDialog("Vlastní platba", 470, row, buttons) { ClientSize = new Size(470, 128) };
            dlg.Validator = delegate
            {
                if (string.IsNullOrWhiteSpace(name.Text)) throw new Exception("Vyplň název platby.");
                // Duplicates are checked only among panels of kind "custom" in P, comparing
                // trimmed text and ignoring case, so "Nájem" and " nájem " count as the same card.
                if (P.panels.Any(panel => panel.kind == "custom" && string.Equals(panel.text, name.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
                    throw new Exception("Karta pro tuto platbu už existuje.");
                return true;
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The name is read again after the dialog closes, because the Validator does not pass
            // the value out.
            var label = name.Text.Trim();
            Change(d => Selected(d).panels.Add(new PanelData { kind = "custom", title = label, text = label }));
        }
        /// <summary>
        /// Walks the control tree depth-first and yields each child before its own descendants. A
        /// root with children A (which holds A1) and B yields A, A1, B. The walk is lazy and
        /// recursive, so nothing is visited until the result is enumerated.
        /// </summary>
        static IEnumerable<Control> DescendantsLegacy(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (var nested in DescendantsLegacy(child))
                    yield return nested;
            }
        }
        async void MailBackup()
        {
            try
            {
                var m = store.Db.mail;
                // If the recipient or host is missing, the mail settings dialog opens and the
                // settings are read again. The backup is abandoned if they are still incomplete.
                if (string.IsNullOrWhiteSpace(m.master) || string.IsNullOrWhiteSpace(m.host)) { MailConfig(); m = store.Db.mail; if (string.IsNullOrWhiteSpace(m.master) || string.IsNullOrWhiteSpace(m.host)) return; }
                // The session password takes priority over the stored credential. If both are
                // empty, the password is asked for once and not kept.
                var pass = string.IsNullOrEmpty(sessionPassword) ? ReadCredential() : sessionPassword;
                if (string.IsNullOrEmpty(pass))
                {
                    using (var dlg = new EditDialog("Přihlášení k odesílání", 540))
                    {
                        dlg.Height = 300;
                        var ask = dlg.TextField("Heslo pro aplikaci / SMTP", "", false, true);
                        if (dlg.ShowDialog(this) != DialogResult.OK) return;
                        pass = ask.Text;
                    }
                    if (string.IsNullOrEmpty(pass)) return;
                }
                var backupPassword = AskBackupPassword();
                // Null from AskBackupPassword means the user cancelled. An empty string means the
                // attachment goes out unencrypted, as the confirmation text says.
                if (backupPassword == null) return;
                // These constructors throw for a malformed address, so bad settings reach the
                // outer catch before any backup file is created.
                new System.Net.Mail.MailAddress(m.master);
                new System.Net.Mail.MailAddress(m.from);
                if (MessageBox.Show(this, "Odeslat zálohu všech projektů na adresu:\r\n\r\n" + m.master + "\r\n\r\n" + (backupPassword == "" ? "Příloha nebude šifrovaná." : "Příloha bude šifrovaná heslem."), "Potvrzení odeslání", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The local backup is created and lastBackup is saved before sending, so both
                // remain even if sending fails.
                var path = store.Backup(backupPassword, "Email");
                var write = Logic.Clone(store.Db);
                write.mail.lastBackup = DateTime.Now.ToString("g");
                store.Save(write);
                // The window is disabled for the duration of the send, and the finally block
                // always restores it.
                busy = true;
                Enabled = false;
                // The password is copied to a local variable so the background delegate captures a
                // fixed value.
                var passForSend = pass;
                // Forces TLS 1.2 for the connection made below, which uses port 587 with EnableSsl
                // and a 45-second timeout.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                try
                {
                    // The blocking SMTP send runs on a worker thread so the UI stays responsive.
                    // Any send exception is rethrown at the await and lands in the inner catch.
                    await System.Threading.Tasks.Task.Run(delegate {
                        using (var mail = new System.Net.Mail.MailMessage(m.from, m.master))
                        {
                            mail.Subject = "Záloha aplikace Rozpočítáno · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                            mail.Body = "V příloze je záloha aplikace Rozpočítáno. Pro obnovu stáhněte přílohu a v aplikaci zvolte Zálohy a e-mail → Obnovit ze zálohy. Případné heslo zálohy není součástí této zprávy.";
                            mail.Attachments.Add(new System.Net.Mail.Attachment(path));
                            using (var client = new System.Net.Mail.SmtpClient(m.host, 587))
                            { client.EnableSsl = true; client.UseDefaultCredentials = false; client.Credentials = new System.Net.NetworkCredential(m.user, passForSend); client.Timeout = 45000; client.Send(mail); }
                        }
                    });
                    // A fresh clone is taken here rather than reusing the earlier one, so lastSent
                    // is written over the current store state.
                    write = Logic.Clone(store.Db); write.mail.lastSent = DateTime.Now.ToString("g"); store.Save(write);
                    MessageBox.Show(this, "Poštovní server přijal zprávu k odeslání. Zkontrolujte doručení v hlavním e-mailu.\r\n\r\nMístní záloha: " + path, "Záloha odeslána");
                }
                catch (Exception ex)
                {
                    // A failed send still reports the path of the local backup, which has already
                    // been written.
                    MessageBox.Show(this, "Odeslání nebylo potvrzeno. Místní záloha zůstala uložená:\r\n" + path + "\r\n\r\n" + ex.Message, "Odeslání selhalo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally { busy = false; Enabled = true; RefreshAll(); }
            }
            catch (Exception ex)
            {
                // This catches failures from settings, addresses, backup creation and saving that
                // happen before or around the send.
                MessageBox.Show(this, ex.Message, "Zálohování", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// Edits supplier details, the QR account, VAT and the default hourly rate. With forInvoice
        /// set, the supplier must also pass stricter checks before the dialog accepts.
        /// </summary>
        void BillingSettingsDialog(bool forInvoice)
        {
            var settings = store.Db.billing;
            var dialog = new EditDialog("Fakturační údaje", 560);
            var read = PartyEditor(dialog, settings.supplier);
            var account = dialog.Field("Číslo účtu pro QR", new TextBox { Text = settings.iban, Width = 280 });
            var payer = new CheckBox { Text = "Plátce DPH", Checked = settings.vatPayer, AutoSize = true };
            var rate = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100, Enabled = settings.vatPayer };
            rate.Items.AddRange(new object[] { "21 %", "12 %" });
            // Maps the stored rate to a list position: 21 gives index 0, while 12 or 0 give index
            // 1 (12 %). The Validator maps index 0 back to 21 and any other index to 12.
            rate.SelectedIndex = settings.defaultVat >= 15 ? 0 : 1;
            payer.CheckedChanged += delegate { rate.Enabled = payer.Checked; };
            dialog.Field("DPH", payer);
            dialog.Field("Sazba nového verze", rate);
            var hourly = dialog.Field("Vlastní sazba", new TextBox { Text = settings.defaultHourlyRate > 0 ? Logic.DecimalText(settings.defaultHourlyRate) : "", Width = 120 });
            TextBox hourlyEur = null;
            BillingSettings updated = null;
            dialog.Validator = delegate
            {
                // Contacts and both invoice-number lists are carried over from the current
                // settings so saving this dialog keeps them. A blank hourly field stores 0;
                // otherwise the text is parsed by Logic.Money.
                updated = new BillingSettings { supplier = read(), contacts = settings.contacts, deletedInvoiceNumbers = settings.deletedInvoiceNumbers, releasedInvoiceNumbers = settings.releasedInvoiceNumbers, iban = BillingAccount.Normalize(account.Text), vatPayer = payer.Checked, defaultVat = rate.SelectedIndex == 0 ? 21 : 12,
                    defaultHourlyRateEur = hourlyEur == null ? settings.defaultHourlyRateEur : string.IsNullOrWhiteSpace(hourlyEur.Text) ? 0 : Logic.Money(hourlyEur.Text),
                    defaultHourlyRate = hourly == null ? settings.defaultHourlyRate : string.IsNullOrWhiteSpace(hourly.Text) ? 0 : Logic.Money(hourly.Text) };
                updated.Validate();
                // Invoicing needs supplier.Validate(true), and a VAT payer must also have a DIČ.
                if (forInvoice)
                {
                    updated.supplier.Validate(true);
                    if (updated.vatPayer && updated.supplier.dic == "") throw new Exception("Doplň DIČ dodavatele.");
                }
                return true;
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The new settings are saved through a clone of the database, not by changing store.Db
            // in place.
            var write = Logic.Clone(store.Db);
            write.billing = updated;
            store.Save(write);
        }
        /// <summary>
        /// Adds the party fields to the dialog and returns a function that reads them. The fields
        /// are read when the function is called, so calling it from a Validator picks up the user's
        /// final edits.
        /// </summary>
        Func<BillingParty> PartyEditor(EditDialog dialog, BillingParty value)
        {
            // Contacts are sorted by name, ignoring case, so picker index i (from 1 up) maps to
            // contacts[i - 1]. Index 0 is the placeholder entry.
            var contacts = store.Db.billing.contacts.OrderBy(c => c.party.name, StringComparer.CurrentCultureIgnoreCase).ToArray();
            var contactPicker = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
            contactPicker.Items.Add("Zvolit uložený kontakt…"); foreach (var c in contacts) contactPicker.Items.Add(c.party.name + " · IČ " + c.party.ico + ", splatnost " + c.dueDays + " dnů"); contactPicker.SelectedIndex = 0;
            var name = new TextBox { Text = value.name, Width = 300 };
            var address = new TextBox { Text = value.address, Width = 300 };
            var ico = new TextBox { Text = value.ico, Width = 160 };
            var dic = new TextBox { Text = value.dic, Width = 160 };
            var email = new TextBox { Text = value.email, Width = 300 };
            // Picking a contact overwrites all five fields. Going back to the placeholder resets
            // them to the values of a new BillingParty.
            contactPicker.SelectedIndexChanged += delegate { var c = contactPicker.SelectedIndex > 0 ? contacts[contactPicker.SelectedIndex - 1].party : new BillingParty(); name.Text = c.name; address.Text = c.address; ico.Text = c.ico; dic.Text = c.dic; email.Text = c.email; };
            dialog.Field("Uložený kontakt", contactPicker);
            dialog.Field("Jméno / firma", name);
            dialog.Field("Fakturační adresa", address);
            dialog.Field("IČ", ico);
            dialog.Field("DIČ", dic);
            dialog.Field("E-mail", email);
            // The contact picker stays hidden when there are no saved contacts.
            dialog.SetFieldVisible(contactPicker, contacts.Length > 0);
            // Every field is trimmed when it is read.
            return delegate { return new BillingParty { name = name.Text.Trim(), address = address.Text.Trim(), ico = ico.Text.Trim(), dic = dic.Text.Trim(), email = email.Text.Trim() }; };
        }
    }
}
