/*
 * Drives backups, restore, e-mailed and scheduled backups and the month PDF export through the
 * main window, answering each dialog the program opens with queued handlers. Each test builds a
 * seeded Store with NewStore and opens a MainWindow on it. It then either clicks a sidebar page
 * button through Click or runs the private AutoTick through Call. Finally it checks the backup
 * folder, the saved mail folder and the persisted Database. The Profiles collection keeps these
 * tests from running alongside others that touch static state such as LocalAccounts.Current.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using GarteFen;
using Xunit;
using static Ui;

// Jobs 7 and 8: backups, restore, e-mail (through the SMTP stand-in, stubs/smtp.sh) and the PDF export,
// driven through the main window as the user drives it.
[Collection("Profiles")]
public class BackupMailPdfTests
{
    /// <summary>
    /// Clears LocalAccounts.Current first so no account left from an earlier test applies, then
    /// sets the owner subject before the caller's change runs, so a change could still override it.
    /// </summary>
    static Store NewStore(string owner, Action<Database> change = null)
    {
        LocalAccounts.Current = null;
        return Seeded(owner, d => { d.ownerSubject = owner; change?.Invoke(d); });
    }
    /// <summary>
    /// Takes the first 8 hex digits of a new GUID, so each test gets its own recipient and
    /// Attachment can use Single even if earlier runs left messages in the folder.
    /// </summary>
    static string Address() => "zaloha-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.cz";
    /// <summary>
    /// Sender and master address are the same value; EmailedBackupLandsInTheMailFolderAndRestores
    /// shows that a sender differing from the profile e-mail is refused.
    /// </summary>
    static void Mail(Database d, string address) { d.mail.host = "localhost"; d.mail.user = "test"; d.mail.from = address; d.mail.master = address; }

    // Answers the windows the program opens, in order (Ui.Answer), looking every 150 ms.
    static Ui.Answers Answer(params Func<Form, bool>[] steps) => Ui.Answer(150, steps);
    /// <summary>
    /// Fills the dialog's text boxes in order, such as a password and its confirmation, then
    /// accepts; returning false for any window that is not an EditDialog leaves it for a later
    /// step.
    /// </summary>
    static Func<Form, bool> Type(params string[] texts) => f => { if (!(f is EditDialog)) return false; var boxes = All(f).OfType<TextBox>().ToList(); for (int i = 0; i < texts.Length; i++) boxes[i].Text = texts[i]; f.AcceptButton.PerformClick(); return true; };
    /// <summary>
    /// Shows the window, switches the left navigation to the page through the private LeftNav, then
    /// clicks the first NiceButton whose caption matches exactly.
    /// </summary>
    static void Click(MainWindow w, string page, string button) { w.Show(); Call(w, "LeftNav", page); All(w).OfType<NiceButton>().First(b => b.Text == button).PerformClick(); }
    /// <summary>
    /// Pumps the message loop every 20 ms for up to 60 seconds so work posted back to the UI thread
    /// can finish, then fails if the condition still does not hold.
    /// </summary>
    static void PumpUntil(Func<bool> done) { var end = DateTime.UtcNow.AddSeconds(60); while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); System.Threading.Thread.Sleep(20); } Assert.True(done()); }
    // The attachment of the message the stand-in saved for this recipient.
    static string Attachment(string address)
    {
        // Picks the .txt record whose text names this recipient; Single fails if none or several
        // match.
        var txt = Directory.GetFiles(MailFolder, "*.txt").Single(t => File.ReadAllText(t).Contains("To: " + address));
        // Line endings are normalised so the MIME parsing below can search for bare \n separators.
        var eml = File.ReadAllText(Path.ChangeExtension(txt, ".eml")).Replace("\r\n", "\n");
        // The attachment body starts after the blank line that follows the first "filename"
        // header; for example, a blank line found at index 400 puts the body start at 402.
        int start = eml.IndexOf("\n\n", eml.IndexOf("filename")) + 2;
        // The base64 body ends at the next line starting with a boundary marker (\n--); its
        // wrapped lines are joined before decoding to UTF-8 text.
        return Encoding.UTF8.GetString(Convert.FromBase64String(eml.Substring(start, eml.IndexOf("\n--", start) - start).Replace("\n", "")));
    }

    [Fact]
    public void EncryptedDiskBackupRestoresOnlyWithItsPassword()
    {
        using (var store = NewStore("owner-a"))
        using (var w = new MainWindow(store))
        {
            // The debt is taken before the backup so the restore can be checked to bring back
            // exactly this value.
            long debt = Logic.Totals(store.Db.projects[0])["debt"];
            // The same password is typed twice to set the backup password, then the closing notice
            // is dismissed.
            using (Answer(Type("heslo-zalohy-1", "heslo-zalohy-1"), Press("OK"))) Click(w, "backup", "Vytvořit zálohu");
            string file = Directory.GetFiles(store.BackupDir, "Zaloha-*").Single();
            // An encrypted backup carries the GarteFenEncrypted marker in its text.
            Assert.Contains("GarteFenEncrypted", File.ReadAllText(file));
            Assert.NotEqual("", store.Db.mail.lastBackup);
            // The backup holds no items, as the Empty check after the restore shows, so this one
            // added entry makes the saved data differ from it.
            var changed = Logic.Clone(store.Db); changed.projects[0].items.Add(new Entry { kind = "paid", amount = 50000, description = "Po záloze" }); store.Save(changed);
            // A wrong password is refused before anything is replaced or backed up.
            using (Answer(Pick(file), Type("spatne-heslo"), Press("OK"))) Click(w, "backup", "Obnovit ze zálohy");
            // After the wrong password the added entry is still there.
            Assert.Single(store.Db.projects[0].items);
            Assert.Empty(Directory.GetFiles(store.BackupDir, "Pred-obnovou-*"));
            // With the right password the confirmation is answered Yes and the final notice OK.
            using (Answer(Pick(file), Type("heslo-zalohy-1"), Press("Yes"), Press("OK"))) Click(w, "backup", "Obnovit ze zálohy");
            Assert.Empty(store.Db.projects[0].items);
            Assert.Equal(debt, Logic.Totals(store.Db.projects[0])["debt"]);
            // The successful restore left exactly one Pred-obnovou copy of the data it replaced.
            Assert.Single(Directory.GetFiles(store.BackupDir, "Pred-obnovou-*"));
        }
    }

    [Fact]
    public void PlainBackupOfAnotherProfileIsTakenOverUnlocked()
    {
        string file;
        // An empty password gives a plain backup of another owner's locked project; that store is
        // disposed before the restoring one opens.
        using (var other = NewStore("owner-b", d => { d.projects[0].locked = true; d.projects[0].name = "Cizí projekt"; })) file = other.Backup("", "Zaloha");
        using (var store = NewStore("owner-a"))
        using (var w = new MainWindow(store))
        {
            // No password prompt for a plain backup: the file dialog is followed by the confirmation.
            using (Answer(Pick(file), Press("Yes"), Press("OK"))) Click(w, "backup", "Obnovit ze zálohy");
            Assert.Equal("Cizí projekt", store.Db.projects[0].name);
            // The taken-over project comes in unlocked, and the owner subject stays the restoring
            // profile's rather than the backup's.
            Assert.False(store.Db.projects[0].locked);
            Assert.Equal("owner-a", store.Db.ownerSubject);
        }
    }

    [Fact]
    public void EmailedBackupLandsInTheMailFolderAndRestores()
    {
        string address = Address();
        using (var store = NewStore("owner-a", d => Mail(d, address)))
        using (var w = new MainWindow(store))
        {
            // Protect stores the SMTP password in the profile's file, so sending has a password to
            // use.
            Protect(Path.Combine(store.Root, "prihlaseni-windows.dat"), "smtp-heslo");
            // A sender other than the profile e-mail is refused in the window's message box, before any backup.
            var other = Logic.Clone(store.Db); other.mail.from = Address(); store.Save(other);
            // The second step only takes the window titled Rozpočítáno and then applies the
            // Press("OK") handler to that same form.
            using (Answer(Type("heslo-posty-1", "heslo-posty-1"), f => f.Text == "Rozpočítáno" && Press("OK")(f))) Click(w, "backup", "Odeslat zálohu");
            // The check also passes when the backup folder was never created.
            Assert.False(Directory.Exists(store.BackupDir) && Directory.GetFiles(store.BackupDir, "Email-*").Any());
            other = Logic.Clone(store.Db); other.mail.from = address; store.Save(other);
            // With the sender matching again, the passwords are typed and two notices are
            // confirmed.
            using (Answer(Type("heslo-posty-1", "heslo-posty-1"), Press("OK"), Press("OK"))) Click(w, "backup", "Odeslat zálohu");
            Assert.NotEqual("", store.Db.mail.lastSent);
            // The mailed attachment decrypts with the typed password and carries the same debt as
            // the live data.
            var restored = BackupCodec.Unpack(Attachment(address), "heslo-posty-1");
            Assert.Equal(Logic.Totals(store.Db.projects[0])["debt"], Logic.Totals(restored.projects[0])["debt"]);
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]   // a selected Zakázky project: its page has no status line
    public void ScheduledEmailBackupIsEncryptedWithThePlanPassword(bool jobsSelected)
    {
        string address = Address();
        using (var store = NewStore("owner-a", d => {
            // The e-mail plan fell due a minute ago, so the first AutoTick sends it.
            Mail(d, address); d.auto.email = true; d.auto.encrypt = true; d.auto.nextEmailUtc = DateTime.UtcNow.AddMinutes(-1).ToString("o");
            // jobsSelected adds and selects a second project with a jobs workspace, so the sent
            // backup must hold two projects.
            if (jobsSelected) { var p = Logic.NewNamedProject("Zakázky", "personal", d.profileName, "", 0, ""); p.jobs = new JobsWorkspace { enabled = true, title = "Zakázky" }; d.projects.Add(p); d.selected = p.id; } }))
        using (var w = new MainWindow(store))
        {
            Protect(Path.Combine(store.Root, "prihlaseni-windows.dat"), "smtp-heslo");
            // The plan password the scheduled backup must be encrypted with.
            Protect(Path.Combine(store.Root, "heslo-automatickych-zaloh.dat"), "plan-heslo-1");
            // AutoTick is private and sending completes later, so the test pumps messages until
            // lastSent is filled.
            Call(w, "AutoTick");
            PumpUntil(() => store.Db.mail.lastSent != "");
            Assert.Equal("", store.Db.auto.lastError);
            // After a successful send the next one is planned more than 23 hours ahead.
            Assert.True(DateTime.Parse(store.Db.auto.nextEmailUtc).ToUniversalTime() > DateTime.UtcNow.AddHours(23));
            string attached = Attachment(address);
            Assert.Contains("GarteFenEncrypted", attached);
            Assert.Equal(jobsSelected ? 2 : 1, BackupCodec.Unpack(attached, "plan-heslo-1").projects.Count);
        }
    }

    [Fact]
    public void PeriodicAndCloseBackupsFollowThePlan()
    {
        // Store and window are not in using blocks, so the window can be closed before the store
        // is disposed.
        var store = NewStore("owner-a", d => { d.auto.periodic = true; d.auto.minutes = 15; d.auto.nextLocalUtc = DateTime.UtcNow.AddMinutes(-1).ToString("o"); });
        var w = new MainWindow(store);
        Call(w, "AutoTick");
        // The pattern with 2 after the prefix leaves out the Automaticka-pri-zavreni- files.
        Assert.Single(Directory.GetFiles(store.BackupDir, "Automaticka-2*"));
        // The next run moves a full 15-minute interval ahead of the overdue time.
        Assert.True(DateTime.Parse(store.Db.auto.nextLocalUtc).ToUniversalTime() > DateTime.UtcNow.AddMinutes(14));
        // auto.onClose is on by default.
        w.Show(); w.Close();
        Assert.Single(Directory.GetFiles(store.BackupDir, "Automaticka-pri-zavreni-*"));
        // Disposed only after the close, because the close backup still writes through the store.
        store.Dispose();
    }

    [Fact]
    public void EncryptedPlanWithoutItsPasswordRecordsTheErrorInsteadOfAPlainBackup()
    {
        // Encryption is required but no plan password file exists.
        using (var store = NewStore("owner-a", d => { d.auto.periodic = true; d.auto.encrypt = true; d.auto.nextLocalUtc = DateTime.UtcNow.AddMinutes(-1).ToString("o"); }))
        using (var w = new MainWindow(store))
        {
            Call(w, "AutoTick");
            // No automatic backup of any kind is written, plain or encrypted.
            Assert.False(Directory.Exists(store.BackupDir) && Directory.GetFiles(store.BackupDir, "Automaticka-*").Any());
            Assert.Contains("Chybí heslo automatických záloh", store.Db.auto.lastError);
            // The failing step is pushed a full interval ahead, so it does not repeat every tick.
            Assert.True(DateTime.Parse(store.Db.auto.nextLocalUtc).ToUniversalTime() > DateTime.UtcNow.AddMinutes(50));
        }
    }

    [Fact]
    public void MonthExportCoversTheWholeMonthOfTheChosenDay()
    {
        // The PDF goes to its own folder next to Folder(); suggested captures the name the save
        // dialog proposes.
        string pdf = Path.Combine(Folder() + "-pdf", "mesic.pdf"), suggested = null; Directory.CreateDirectory(Path.GetDirectoryName(pdf));
        // The first day of the previous month.
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        using (var store = NewStore("owner-a"))
        using (var w = new MainWindow(store))
        {
            bool fromOn = false, toOn = true;
            // Index 2 of the first combo enables only the start date, as the asserts check; the
            // start is then set to the 10th day of the month and the dialog accepted.
            Func<Form, bool> month = f => {
                if (!(f is EditDialog)) return false;
                All(f).OfType<ComboBox>().First().SelectedIndex = 2;
                var dates = All(f).OfType<EditableDate>().ToList(); fromOn = dates[0].Enabled; toOn = dates[1].Enabled;
                dates[0].Value = first.AddDays(9); f.AcceptButton.PerformClick(); return true; };
            using (Answer(month, Pick(pdf, s => suggested = s), Press("OK"))) Click(w, "overview", "▤  Export do PDF");
            Assert.True(fromOn && !toOn);
            // The suggested name spans from the first day of the chosen day's month to the day
            // before the next month begins, whatever day was picked.
            Assert.EndsWith("-prehled-" + first.ToString("yyyyMMdd") + "-" + first.AddMonths(1).AddDays(-1).ToString("yyyyMMdd") + ".pdf", suggested);
            // A PDF file starts with the %PDF header.
            Assert.StartsWith("%PDF", File.ReadAllText(pdf, Encoding.ASCII));
        }
    }
}
