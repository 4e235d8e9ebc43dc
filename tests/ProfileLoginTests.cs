/*
 * Exercises LocalAccounts directly for PIN checks, blocking, remembered sessions and recovery
 * codes, and through LocalLogin and MainWindow's profile page for the dialogs that set them.
 * NewProfile points the static LocalAccounts.Root at a fresh folder and reloads Theme from it.
 * Each test therefore starts from its own files, while the collection keeps tests that share the
 * static state from running together. Dialog steps run through this class's own Answer, which
 * hides the one imported from Ui. Refused reads a dialog's validation message without closing the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarteFen;
using Xunit;
using static Ui;

// Login window, local profiles, PIN recovery by e-mail and the profile page.
// LocalAccounts and Theme are static, so these tests share one collection. The recovery test needs
// the SMTP stand-in (stubs/smtp.sh) on 127.0.0.1:587, which .ci/run starts.
[Collection("Profiles")]
public class ProfileLoginTests
{
    static LocalProfile NewProfile(string pin)
    {
        // Root is static and is reset for each test; Folder from Ui supplies the new path.
        LocalAccounts.Root = Folder();
        Directory.CreateDirectory(LocalAccounts.Root); Theme.Load(LocalAccounts.Root);
        // The random eight-character part keeps each profile's address unique, which lets the
        // recovery test find its own mail among the files in MailFolder.
        var p = new LocalProfile { name = "Jana", email = "jana-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.cz" };
        // An empty PIN gives a profile without one, for the tests that need that.
        LocalAccounts.SetPin(p, pin); return p;
    }
    // Answers the program's dialogs in the order they open; each step fills one dialog.
    static void Answer(params Action<EditDialog>[] steps)
    {
        // last remembers the dialog already answered, so a dialog still open on the next tick is
        // not answered twice.
        var queue = new Queue<Action<EditDialog>>(steps); EditDialog last = null;
        var timer = new Timer { Interval = 150 };
        // The newest visible dialog is taken, and the timer stops as the final step is dequeued.
        // Steps must therefore match the dialogs that open, one step each, in order.
        timer.Tick += (s, e) => { var d = Application.OpenForms.OfType<EditDialog>().LastOrDefault(f => f.Visible); if (d == null || d == last) return; last = d; if (queue.Count == 1) timer.Stop(); queue.Dequeue()(d); };
        timer.Start();
    }
    static List<TextBox> Boxes(Form d) => All(d).OfType<TextBox>().ToList();
    /// <summary>
    /// Validator throwing means the input is refused and null means it passed. The dialog stays
    /// open either way.
    /// </summary>
    static string Refused(EditDialog d) { try { d.Validator(); return null; } catch (Exception e) { return e.Message; } }
    static void Click(Control root, string text) => All(root).OfType<NiceButton>().First(b => b.Text == text).PerformClick();

    [Fact]
    public void PinOpensProfileAndFiveFailuresBlockForAMinute()
    {
        var p = NewProfile("2580");
        Assert.True(LocalAccounts.Verify(p, "2580"));
        // Five wrong PINs, the first containing a letter, each return false without yet blocking.
        for (int i = 0; i < 5; i++) Assert.False(LocalAccounts.Verify(p, i == 0 ? "25a0" : "1111"));
        // The sixth attempt throws even with the right PIN, so the block is checked before the PIN
        // is compared.
        Assert.Contains("počkej minutu", Assert.Throws<Exception>(() => LocalAccounts.Verify(p, "2580")).Message);
        // The block is stored with the profile, so restarting the program does not lift it.
        Assert.True(LocalAccounts.Future(LocalAccounts.Load().profiles.Single().blockedUntil));
    }

    [Fact]
    public void RememberedSessionEndsWithPinChangeOrSignOut()
    {
        // An empty PIN still allows a remembered session.
        var p = NewProfile("");
        LocalAccounts.Remember(p);
        Assert.Equal(p.id, LocalAccounts.Resume().id);
        // Setting a new PIN ends the remembered session, and Forget ends it in the same way.
        LocalAccounts.SetPin(p, "1357");
        Assert.Null(LocalAccounts.Resume());
        LocalAccounts.Remember(p); LocalAccounts.Forget();
        Assert.Null(LocalAccounts.Resume());
    }

    [Fact]
    public void EncryptedBackupBecomesProfileWithConfirmedNameMailAndPin()
    {
        NewProfile("");
        // The seed's first project is locked before packing, to show that the lock does not carry
        // into a new profile.
        var seed = Logic.Seed(); Logic.Validate(seed); seed.projects[0].locked = true;
        // Pack and Unpack with the same password give the data that CreateProfile receives.
        var restored = BackupCodec.Unpack(BackupCodec.Pack(seed, "heslo-zalohy-9"), "heslo-zalohy-9");
        string mismatch = null;
        using (var login = new LocalLogin())
        {
            // The steps fill the name and address, tick the first checkbox, then enter the PIN and
            // its repeat. The repeat differs at first, so Refused captures the mismatch message
            // before the matching repeat is saved.
            Answer(d => { var t = Boxes(d); t[0].Text = "Petr"; t[1].Text = "petr@example.cz"; All(d).OfType<CheckBox>().First().Checked = true; t[2].Text = "4826"; t[3].Text = "4862";
                mismatch = Refused(d); t[3].Text = "4826"; Ok(d); });
            // CreateProfile is private and opens its dialog modally, answered by the timer started
            // just above.
            typeof(LocalLogin).GetMethod("CreateProfile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(login, new object[] { restored });
            Assert.Equal(DialogResult.OK, login.DialogResult);
        }
        Assert.Equal("PINy se neshodují.", mismatch);
        var p = LocalAccounts.Load().profiles.Single(x => x.name == "Petr");
        Assert.Equal("petr@example.cz", p.email); Assert.True(LocalAccounts.Verify(p, "4826"));
        // A newly created profile becomes the remembered session.
        Assert.Equal(p.id, LocalAccounts.Resume().id);
        // A store opened at the folder built from Root and Subject holds the restored data,
        // carrying the new profile's name, mail and owner.
        using (var store = new Store(AccountPaths.Prepare(LocalAccounts.Root, LocalAccounts.Subject(p)), LocalAccounts.Subject(p), p.name))
        {
            Assert.Equal("Petr", store.Db.profileName); Assert.Equal("petr@example.cz", store.Db.mail.master);
            Assert.Equal(LocalAccounts.Subject(p), store.Db.ownerSubject); Assert.False(store.Db.projects[0].locked);
        }
    }

    [Fact]
    public async Task RecoveryCodeArrivesByMailAndSetsNewPin()
    {
        var p = NewProfile("1111");
        var folder = AccountPaths.Prepare(LocalAccounts.Root, LocalAccounts.Subject(p));
        // As "Nastavit připojení" saves them: settings in obnova-email.json, password under DPAPI.
        LocalAccounts.SaveMail(folder, new MailSettings { host = "localhost", user = "jana", from = "jana@example.cz" });
        // Protect from Ui writes the password file.
        Protect(Path.Combine(folder, "prihlaseni-windows.dat"), "smtp-heslo");
        // The first send succeeds, and the mail lands as a text file in MailFolder.
        await LocalAccounts.SendCode(p);
        // A second request made right after the first is refused.
        await Assert.ThrowsAsync<Exception>(() => LocalAccounts.SendCode(p));
        // The recipient line picks this profile's mail.
        var mail = Directory.GetFiles(MailFolder, "*.txt").Select(File.ReadAllText).Single(t => t.Contains("To: " + p.email));
        // The regex takes the six digits that follow "nového PINu: ".
        var code = Regex.Match(mail, @"nového PINu: (\d{6})").Groups[1].Value;
        // The wrong code always differs from the real one: it is 000000 unless the real code is
        // 000000, in which case it is 000001. A wrong code returns false and leaves the real one
        // usable.
        Assert.False(LocalAccounts.Redeem(p, code == "000000" ? "000001" : "000000", "2222"));
        Assert.True(LocalAccounts.Redeem(p, code, "2222"));
        Assert.True(LocalAccounts.Verify(p, "2222"));
        // The code works only once; redeeming it again throws.
        Assert.Throws<Exception>(() => LocalAccounts.Redeem(p, code, "3333"));
    }

    [Fact]
    public async Task RecoveryRefusedWithoutMailSetupOrServer()
    {
        var p = NewProfile("1111");
        // Without saved mail settings, the send fails before any connection is attempted.
        Assert.Contains("není připravená", (await Assert.ThrowsAsync<Exception>(() => LocalAccounts.SendCode(p))).Message);
        var folder = AccountPaths.Prepare(LocalAccounts.Root, LocalAccounts.Subject(p));
        // Nothing listens on 127.0.0.2:587, so the send fails and the saved code is voided.
        LocalAccounts.SaveMail(folder, new MailSettings { host = "127.0.0.2", user = "jana", from = "jana@example.cz" });
        Protect(Path.Combine(folder, "prihlaseni-windows.dat"), "x");
        // With settings saved but no server answering, the failure message contains nepotvrdil.
        Assert.Contains("nepotvrdil", (await Assert.ThrowsAsync<Exception>(() => LocalAccounts.SendCode(p))).Message);
        // With the code voided there is nothing to redeem, so even a well-formed code throws.
        Assert.Throws<Exception>(() => LocalAccounts.Redeem(p, "123456", "2222"));
    }

    static void OnProfilePage(LocalProfile p, Action<MainWindow, Store> act)
    {
        // Current is set only while the page is open; finally clears it so later tests in the
        // collection start without it.
        LocalAccounts.Current = p;
        try
        {
            using (var store = new Store(AccountPaths.Prepare(LocalAccounts.Root, LocalAccounts.Subject(p)), LocalAccounts.Subject(p), p.name))
            {
                // The validated seed is saved so the window has projects to show.
                var seed = Logic.Seed(); Logic.Validate(seed); store.Save(seed);
                using (var window = new MainWindow(store))
                {
                    window.Show(); Application.DoEvents();
                    // OpenProfile is invoked by reflection to show the page whose buttons the test
                    // clicks.
                    Call(window, "OpenProfile");
                    act(window, store);
                }
            }
        }
        finally { LocalAccounts.Current = null; }
    }

    [Fact]
    public void ProfilePageTurnsPinOffAndUnlocksProjects()
    {
        var p = NewProfile("1357"); string wrong = null, letters = null;
        OnProfilePage(p, (w, store) =>
        {
            // A project is locked through a saved clone, so the test can check that turning the
            // PIN off unlocks every project.
            var d = Logic.Clone(store.Db); d.projects[0].locked = true; store.Save(d);
            // The first dialog asks for the current PIN: a wrong one is refused, then the right
            // one confirms.
            Answer(c => { Boxes(c)[0].Text = "0000"; wrong = Refused(c); Boxes(c)[0].Text = "1357"; Ok(c); },
                   c => { var t = Boxes(c); t[0].Text = t[1].Text = "12ab"; letters = Refused(c); All(c).OfType<CheckBox>().First().Checked = false; Ok(c); });
            // The click opens the two dialogs in order while the timer answers them.
            Click(w, "Nastavit PIN");
            Assert.False(store.Db.projects.Any(x => x.locked));
        });
        Assert.Equal("PIN není správný.", wrong);
        Assert.Equal("PIN musí mít přesně čtyři číslice.", letters);
        // The reloaded profile stores no PIN.
        Assert.False(LocalAccounts.Load().profiles.Single().HasPin);
    }

    [Fact]
    public void ProfilePageSavesNameMailAndMailConnection()
    {
        var p = NewProfile(""); string bad = null;
        OnProfilePage(p, (w, store) =>
        {
            // A half-typed address is refused before the valid one is saved.
            Answer(c => { var t = Boxes(c); t[0].Text = "Jana Nová"; t[1].Text = "jana@"; bad = Refused(c); t[1].Text = "jana.nova@example.cz"; Ok(c); });
            Click(w, "Upravit jméno a e-mail");
            Assert.Equal("Jana Nová", store.Db.profileName); Assert.Equal("jana.nova@example.cz", store.Db.mail.master);
            // In the connection dialog, box 1 takes the host and box 3 the password, and the first
            // checkbox is ticked.
            Answer(c => { var t = Boxes(c); t[1].Text = "localhost"; t[3].Text = "smtp-heslo"; All(c).OfType<CheckBox>().First().Checked = true; Ok(c); });
            Click(w, "Nastavit připojení");
        });
        Assert.Contains("platnou e-mailovou adresu", bad);
        var saved = LocalAccounts.Load().profiles.Single();
        Assert.Equal("jana.nova@example.cz", saved.email);
        // RecoveryReady on the reloaded profile shows that both the settings and the password were
        // stored.
        Assert.True(LocalAccounts.RecoveryReady(saved));
    }

    [Fact]
    public void ProfilePagePlanThemeAndSignOut()
    {
        // dark keeps the theme from before the test, so it can be put back at the end.
        var p = NewProfile(""); string mismatch = null; bool dark = Theme.Dark, returned = false;
        // The profile is remembered first, so signing out can be seen to forget it.
        LocalAccounts.Remember(p);
        OnProfilePage(p, (w, store) =>
        {
            // Mismatched passwords are refused. Matching ones with the last checkbox ticked then
            // turn on encryption.
            Answer(c => { var t = Boxes(c); t[0].Text = "heslo-1"; t[1].Text = "heslo-2"; mismatch = Refused(c); t[1].Text = "heslo-1"; All(c).OfType<CheckBox>().Last().Checked = true; Ok(c); });
            Click(w, "Upravit plán");
            Assert.True(store.Db.auto.encrypt);
            // The theme button is found by its current label.
            Click(w, Theme.ToggleLabel);
            Assert.Equal(!dark, Theme.Dark);
            Click(w, "Odhlásit se / změnit profil");
            returned = w.ReturnToLogin;
        });
        Assert.Equal("Hesla se neshodují.", mismatch);
        // ToString().ToLower() turns the bool into the JSON literal true or false, the form
        // written to vzhled.json.
        Assert.Contains("\"dark\":" + (!dark).ToString().ToLower(), File.ReadAllText(Path.Combine(LocalAccounts.Root, "vzhled.json")));
        // Signing out flags the return to login and forgets the remembered session.
        Assert.True(returned); Assert.Null(LocalAccounts.Resume());
        // Theme is static, so the starting value is restored for later tests.
        Theme.Set(dark);
    }
}
