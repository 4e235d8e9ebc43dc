using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarteFen;
using Xunit;

// Cloud account and sync (jobs 1 and 11) against the sync stand-in, which .ci/run starts with
// stubs/sync_server.sh (https://budget-sync.example through a hosts entry and the stand-in CA).
public class SyncTests
{
    const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    const string Password = "heslo-synchronizace-1";
    static string Folder() => Path.Combine(Path.GetTempPath(), "rozpocitano-" + Guid.NewGuid().ToString("N"));
    static string Address() => "t" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@example.cz";
    static object Call(object target, string name, params object[] args) { try { return typeof(MainWindow).GetMethod(name, Any).Invoke(target, args); } catch (TargetInvocationException e) { throw e.InnerException; } }
    static void PumpUntil(Func<bool> done) { var end = DateTime.UtcNow.AddSeconds(90); while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(20); } Assert.True(done()); }
    // Waits with the message loop running (the window's awaits continue on it) and unwraps faults.
    static object Await(object task) { var t = (Task)task; PumpUntil(() => t.IsCompleted); t.GetAwaiter().GetResult(); return t.GetType().GetProperty("Result")?.GetValue(t); }
    static object Account(string action, string address, string password) => Await(Call(null, "AccountAsync", action, address, password, "Tester"));
    static SyncMergeResult Run(Task<SyncMergeResult> exchange) => (SyncMergeResult)Await(exchange);
    static string Credential(object login) => (string)login.GetType().GetProperty("credential").GetValue(login);

    // The stand-in writes the confirmation e-mail into its data folder; opening its link confirms.
    static void Confirm(string address)
    {
        string data = Environment.GetEnvironmentVariable("ROZPOCITANO_SYNC_DATA") ?? "/var/lib/rozpocitano-stubs/sync";
        string mail = Directory.GetFiles(Path.Combine(data, "mail"), "*-" + address + ".txt").Single();
        string link = Regex.Match(File.ReadAllText(mail), "https://\\S+confirm=[a-f0-9]+").Value;
        using (var web = new WebClient()) Assert.Contains("potvrzený", web.DownloadString(link));
    }

    static object NewLogin() { string address = Address(); Assert.Null(Account("register", address, Password)); Confirm(address); return Account("login", address, Password); }

    [Fact]
    public void RegistrationWaitsForTheConfirmedEmailThenSignsIn()
    {
        string address = Address();
        Assert.Null(Account("register", address, Password));
        // Unconfirmed: the waiting dialog keeps polling on this exception only.
        Assert.Equal("SyncEmailPendingException", Assert.ThrowsAny<IOException>(() => Account("login", address, Password)).GetType().Name);
        Assert.Contains("už existuje", Assert.ThrowsAny<IOException>(() => Account("register", address, Password)).Message);
        Confirm(address);
        Assert.Equal("E-mail nebo heslo nesouhlasí.", Assert.ThrowsAny<IOException>(() => Account("login", address, Password + "x")).Message);
        // The address is trimmed and lower-cased before the key is derived, so this is the same account.
        object login = Account("login", "  " + address.ToUpperInvariant() + " ", Password);
        Assert.Matches("^[a-f0-9]{32}\\.[a-f0-9]{64}$", Credential(login));
        Assert.Equal(address, login.GetType().GetProperty("email").GetValue(login));
        Assert.Equal(Credential(login).Substring(0, 32), Credential(Account("login", address, Password)).Substring(0, 32));
    }

    sealed class Computer : IDisposable
    {
        public readonly Store Store; public readonly MainWindow Window;
        public Computer(object login)
        {
            string root = Folder();
            Store = new Store(root, "", "Eva");
            Call(null, "SaveSyncLogin", root, login);
            File.WriteAllText(Path.Combine(root, "sync-options.json"), "{\"enabled\":true,\"automatic\":true,\"everyFiveMinutes\":false}");
            Window = new MainWindow(Store);
            Call(Window, "EnableStartupSync");
        }
        public bool Sync() => (bool)Await(Call(Window, "RunSync", true, false));
        public void Dispose() { Window.Dispose(); Store.Dispose(); }
    }

    [Fact]
    public void TwoFoldersOnOneAccountPassEditsEachWay()
    {
        object login = NewLogin();
        // The window's awaits continue on this thread's message loop, as in the program (xunit's own
        // context would run them on its worker threads).
        var context = SynchronizationContext.Current;
        // Mono's Control constructor puts a WindowsFormsSynchronizationContext back unless this is off.
        bool autoInstall = WindowsFormsSynchronizationContext.AutoInstall;
        WindowsFormsSynchronizationContext.AutoInstall = false;
        var loop = new ThisThreadLoop();
        SynchronizationContext.SetSynchronizationContext(loop);
        try
        {
        using (var a = new Computer(login))
        using (var b = new Computer(login))
        {
            // A's first sync finds an empty account; its untouched placeholder is left out.
            Assert.True(a.Sync());
            var seed = Logic.Seed(); Logic.Validate(seed); a.Store.Save(seed);
            // The empty account got an upload, so the baseline A keeps has a revision to meet.
            Assert.True(a.Sync());
            // B syncs when its window is shown, and takes the account's projects instead of its placeholder.
            b.Window.Show();
            PumpUntil(() => b.Store.Db.projects.Select(p => p.id).SequenceEqual(seed.projects.Select(p => p.id)));
            var d = Logic.Clone(b.Store.Db); d.projects[0].items.Add(new Entry { kind = "paid", amount = 4200, description = "Z počítače B" }); b.Store.Save(d);
            Assert.True(b.Sync());
            Assert.True(a.Sync());
            Assert.Contains(a.Store.Db.projects[0].items, e => e.description == "Z počítače B");
        }
        }
        finally { SynchronizationContext.SetSynchronizationContext(context); loop.Dispose(); WindowsFormsSynchronizationContext.AutoInstall = autoInstall; }
    }

    // Posts to the message loop of the thread that made it, the one PumpUntil runs. Mono's
    // WindowsFormsSynchronizationContext does not: it posts through one control shared by the whole
    // process, made on the thread that made the process's first control, which in a full run can be
    // another test class's xunit worker thread; that loop is never pumped, so the awaits never continue.
    sealed class ThisThreadLoop : SynchronizationContext, IDisposable
    {
        readonly Control target = new Control();
        public ThisThreadLoop() { target.CreateControl(); Assert.NotEqual(IntPtr.Zero, target.Handle); }
        public override void Post(SendOrPostCallback d, object state) => target.BeginInvoke(d, new[] { state });
        public override void Send(SendOrPostCallback d, object state) { if (target.InvokeRequired) target.Invoke(d, new[] { state }); else d(state); }
        public override SynchronizationContext CreateCopy() => this;
        public void Dispose() => target.Dispose();
    }

    [Fact]
    public void AnEditOfTheSameItemOnBothSidesIsAConflictAndNothingIsUploaded()
    {
        string credential = Credential(NewLogin());
        var start = Logic.Seed(); start.projects[0].items.Add(new Entry { kind = "paid", amount = 1000, description = "Nákup" }); Logic.Validate(start);
        using (var client = new SyncClient(new Uri("https://budget-sync.example/sync/index.php"), credential, Password))
        {
            Database baseline = Run(client.Exchange(null, start)).Data;
            var mine = Logic.Clone(baseline); mine.projects[0].items[0].amount = 2000;
            var theirs = Logic.Clone(baseline); theirs.projects[0].items[0].amount = 3000;
            Assert.Empty(Run(client.Exchange(baseline, theirs)).Conflicts);
            SyncMergeResult clash = Run(client.Exchange(baseline, mine));
            Assert.Null(clash.Data);
            Assert.Equal(new[] { "/projects/" + start.projects[0].id + "/items/" + start.projects[0].items[0].id + "/amount" }, clash.Conflicts);
            // The server still holds the other side's edit.
            Assert.Equal(3000, Run(client.Exchange(theirs, theirs)).Data.projects[0].items[0].amount);
        }
    }

    [Fact]
    public void VersionAndCategoriesThatValidateRecomputesMergeWithoutConflict()
    {
        var baseline = Logic.Seed(); baseline.projects[0].categories = new List<string> { "Staré" }; Logic.Validate(baseline);
        var local = Logic.Clone(baseline); local.version = 12; local.projects[0].categories = new List<string> { "Auto" };
        var remote = Logic.Clone(baseline); remote.version = 10; remote.projects[0].categories = new List<string> { "Staré", "Jídlo" };
        SyncMergeResult merged = SyncMerge.Compare(baseline, local, remote);
        Assert.Empty(merged.Conflicts);
        Assert.Equal(12, merged.Data.version);
        // "Staré" was removed locally and only kept remotely, so it stays removed.
        Assert.Equal(new[] { "Auto", "Jídlo" }, merged.Data.projects[0].categories);
        // Any other field changed on both sides is still a conflict.
        local.projects[0].name = "Dům A"; remote.projects[0].name = "Dům B";
        Assert.Equal(new[] { "/projects/" + baseline.projects[0].id + "/name" }, SyncMerge.Compare(baseline, local, remote).Conflicts);
    }

    [Fact]
    public void ImportedBackupReplacesThePlaceholderEvenFromAnOlderVersion()
    {
        using (var store = new Store(Folder(), "", "Eva"))
        {
            var local = Logic.Clone(store.Db); local.billing.defaultHourlyRate = 500; Logic.Validate(local);
            Assert.True(Logic.Placeholder(local));
            var backup = Logic.Seed(); backup.version = 7; Logic.Validate(backup);
            var result = (SyncMergeResult)Call(null, "MergeImportedBackup", local, backup);
            Assert.Empty(result.Conflicts);
            Assert.Equal(backup.projects.Select(p => p.name), result.Data.projects.Select(p => p.name));
            Assert.Equal(15, result.Data.version);
        }
    }
}
