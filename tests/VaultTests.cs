/*
 * Creates, opens and recovers vault files through VaultSession, and drives MainWindow's private
 * vault workspace and recovery form by reflection. AddVault registers a vault project and its file
 * inside a store. Unlock opens a session and hands it to ShowVault, after which the workspace
 * object is reached through the releaseVault delegate. The helpers Call, Set and New use the Any
 * flags, so private and static members and nested types are all found. Call here hides Ui.Call and
 * wraps the invoked method's exception in TargetInvocationException, which the tests unwrap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using GarteFen;
using Xunit;
using static Ui;

// The password vault (job 10), through MainWindow's own vault code where the program joins it.
public class VaultTests
{
    /// <summary>
    /// Together these flags reach public and private members, both instance and static, including
    /// nested types.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    const string Password = "HlavniHeslo123";
    static object Call(object target, string name, params object[] args) { return target.GetType().GetMethod(name, Any).Invoke(target, args); }
    static void Set(object target, string name, object value) { target.GetType().GetField(name, Any).SetValue(target, value); }
    /// <summary>
    /// Passing true lets Activator use a non-public parameterless constructor of the nested type.
    /// </summary>
    static object New(string nested) { return Activator.CreateInstance(typeof(MainWindow).GetNestedType(nested, Any), true); }
    static string Folder() { return Ui.Folder("rozpocitano-vault-"); }

    // A profile whose selected project is a vault, made as CreateVaultProject makes it.
    static string AddVault(Store store, string recoveryKey)
    {
        var project = Logic.NewNamedProject("Trezor", "personal", store.Db.profileName, "", 0, "");
        project.vault = true; project.panels.Clear();
        // The file sits in Trezory under the store root and is named by the project id with the
        // .rdvault extension.
        string path = Path.Combine(store.Root, "Trezory", project.id + ".rdvault");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The file is written with the password, recovery key and recovery address before any
        // project refers to it.
        VaultSession.Create(path, Password, recoveryKey, "boris@example.cz");
        // The clone with the project added and selected is saved, so MainWindow opens on the
        // vault.
        var next = Logic.Clone(store.Db); next.projects.Add(project); next.selected = project.id; store.Save(next);
        return path;
    }

    // Unlocks as UnlockVault does after its dialog; returns the workspace (hk).
    static object Unlock(MainWindow window, string path)
    {
        typeof(MainWindow).GetMethod("ShowVault", Any).Invoke(window, new object[] { "Trezor", VaultSession.Open(path, Password) });
        // Delegate.Target is the object whose method releaseVault is bound to, here the workspace.
        // A static method would give null.
        return Get<Action>(window, "releaseVault").Target;
    }

    [Fact]
    public void VaultFileOpensOnlyWithPasswordOrRecoveryKeyAndPassesSyncCheck()
    {
        string path = Path.Combine(Folder(), "v.rdvault"); Directory.CreateDirectory(Path.GetDirectoryName(path));
        string key = VaultSession.GeneratePassword();
        VaultSession.Create(path, Password, key, "boris@example.cz");
        // The file is Base64 text. Its decoded bytes begin with the ASCII header, and the recovery
        // address does not appear in them as plain text.
        byte[] bytes = Convert.FromBase64String(File.ReadAllText(path));
        Assert.StartsWith("ROZPOCITANO-VAULT/", Encoding.ASCII.GetString(bytes));
        Assert.DoesNotContain("boris@example.cz", Encoding.UTF8.GetString(bytes));
        // Sync.cs accepts the file as a vault it may carry.
        var data = Logic.Empty(""); data.encryptedVaults = new Dictionary<string, string> { { Guid.NewGuid().ToString("N"), File.ReadAllText(path) } };
        // ValidateSyncedVaults is static, so it is invoked with a null target. The test passes if
        // it does not throw.
        typeof(SyncClient).GetMethod("ValidateSyncedVaults", Any).Invoke(null, new object[] { data });
        Assert.Throws<InvalidDataException>(() => VaultSession.Open(path, Password + "x"));
        // A freshly generated key, not the one the file was created with, is rejected.
        Assert.Throws<InvalidDataException>(() => VaultSession.Recover(path, VaultSession.GeneratePassword()));
        // Two password sessions can be open on one file at once, and the recovery key is accepted
        // with spaces around it.
        using (var first = VaultSession.Open(path, Password))
        using (var second = VaultSession.Open(path, Password))
        using (var recovered = VaultSession.Recover(path, " " + key + " "))
        {
            // The last argument false switches locking on idle off, which LockOnIdle reads back
            // below.
            first.Save(new List<VaultEntry> { new VaultEntry { title = "Banka", password = "tajne" } }, null, false);
            Assert.Equal("boris@example.cz", recovered.RecoveryEmail);
        }
        // Reopening the file reads the entry the first session saved.
        using (var again = VaultSession.Open(path, Password)) { Assert.Equal("tajne", again.Entries.Single().password); Assert.False(again.LockOnIdle); }
    }

    [Fact]
    public void WorkspaceAddsEditsSearchesAndFiltersEntriesWithChips()
    {
        using (var store = new Store(Folder(), "", "Test"))
        {
            string path = AddVault(store, VaultSession.GeneratePassword());
            using (var window = new MainWindow(store))
            {
                window.Show();
                var h = Unlock(window, path);
                // The second entry has no category, which the filter later relies on.
                foreach (var entry in new[] { new[] { "Banka", "Finance" }, new[] { "Posta", "" } })
                {
                    Call(h, "NewEntry");
                    Get<TextBox>(h, "name").Text = entry[0]; Get<TextBox>(h, "category").Text = entry[1];
                    Call(h, "GeneratePassword");
                    Call(h, "SaveEntry");
                }
                // Editing the selected entry replaces it in place.
                Get<TextBox>(h, "user").Text = "boris"; Call(h, "SaveEntry");
                var context = Get<object>(h, "context"); var session = Get<VaultSession>(context, "session");
                Assert.Equal(new[] { "Banka", "Posta" }, session.Entries.Select(e => e.title).OrderBy(t => t));
                Assert.Equal("boris", session.Entries.Single(e => e.title == "Posta").user);
                var list = Get<DataGridView>(h, "list");
                // A lower-case query matches the capitalised title, and the grid filters as the
                // text changes.
                Get<TextBox>(h, "search").Text = "bank";
                Assert.Equal("Banka", list.Rows.Cast<DataGridViewRow>().Single().Cells[0].Value);
                Get<TextBox>(h, "search").Text = "";
                var filter = Get<ComboBox>(h, "categories");
                filter.SelectedIndex = 1; // "Bez kategorie"
                Assert.Equal("Posta", list.Rows.Cast<DataGridViewRow>().Single().Cells[0].Value);
                filter.SelectedIndex = 0;
                Assert.Equal(2, list.Rows.Count);
                // A pinned category becomes a chip that fills the entry's category.
                session.ChangeCategory(session.Categories.Single(), "Finance", true);
                // The change was made on the session directly, so RefreshChips is called to
                // redraw.
                Call(h, "RefreshChips");
                var chip = Get<TableLayoutPanel>(h, "chips").Controls.OfType<NiceButton>().Single();
                Assert.Equal("Finance", chip.Text);
                chip.PerformClick();
                Assert.Equal("Finance", Get<TextBox>(h, "category").Text);
                // Locking clears the window's releaseVault.
                Get<Action>(h, "lockVault")();
                Assert.Null(Get<Action>(window, "releaseVault"));
            }
        }
    }

    [Fact]
    public void CopiedPasswordIsClearedWhenDueAndIdleVaultLocks()
    {
        using (var store = new Store(Folder(), "", "Test"))
        {
            string path = AddVault(store, VaultSession.GeneratePassword());
            using (var window = new MainWindow(store))
            {
                window.Show();
                var h = Unlock(window, path);
                Call(h, "NewEntry"); Get<TextBox>(h, "name").Text = "Banka"; Get<TextBox>(h, "password").Text = "tajne-heslo"; Call(h, "SaveEntry");
                Call(h, "CopyPassword");
                Assert.Equal("tajne-heslo", Clipboard.GetText());
                // A tick before clipboardUntil leaves the copied password in place.
                Call(h, "OnTimerTick", null, EventArgs.Empty);
                Assert.Equal("tajne-heslo", Clipboard.GetText());
                // Moving the deadline to now makes the next tick clear the clipboard.
                Set(h, "clipboardUntil", DateTime.UtcNow);
                Call(h, "OnTimerTick", null, EventArgs.Empty);
                Assert.False(Clipboard.ContainsText());
                var session = Get<VaultSession>(Get<object>(h, "context"), "session");
                // Setting LastInput three minutes back makes the vault look idle for that long.
                Get<VaultIdle>(h, "idle").LastInput = DateTime.UtcNow.AddMinutes(-3);
                // With "Zamykat po 3 minutách nečinnosti" off, idleness does not lock.
                session.Save(session.Entries, null, false);
                Call(h, "OnTimerTick", null, EventArgs.Empty);
                Assert.NotNull(Get<Action>(window, "releaseVault"));
                // Turning the setting on makes the same tick lock the vault.
                session.Save(session.Entries, null, true);
                Call(h, "OnTimerTick", null, EventArgs.Empty);
                Assert.Null(Get<Action>(window, "releaseVault"));
                // Locking disposes the session, so it refuses further saves.
                Assert.Throws<ObjectDisposedException>(() => session.Save(new List<VaultEntry>(), null, null));
                Assert.Contains("Trezor je zamčený", All(window).Select(c => c.Text));
            }
        }
    }

    // "Obnovit přístup" (RecoverVaultAccess) confirms through VaultRecoveryForm.
    [Fact]
    public void RecoveryKeySetsANewPasswordAndKey()
    {
        string key = VaultSession.GeneratePassword(), nextKey = VaultSession.GeneratePassword();
        using (var store = new Store(Folder(), "", "Test"))
        {
            string path = AddVault(store, key);
            using (var session = VaultSession.Open(path, Password)) session.Save(new List<VaultEntry> { new VaultEntry { title = "Banka" } }, null, null);
            // The recovery and its form are built by reflection and their fields are set directly,
            // so Confirm runs without the form being shown.
            var recovery = New("VaultRecovery"); Set(recovery, "path", path); Set(recovery, "nextKey", nextKey);
            var form = New("VaultRecoveryForm");
            var saved = new CheckBox();
            Set(form, "recovery", recovery); Set(form, "key", new TextBox { Text = key }); Set(form, "saved", saved);
            Set(form, "password", new TextBox { Text = "NoveHeslo456" }); Set(form, "repeat", new TextBox { Text = "NoveHeslo456" });
            // Without the "key saved" tick nothing changes.
            Assert.IsType<InvalidDataException>(Assert.Throws<TargetInvocationException>(() => Call(form, "Confirm")).InnerException);
            // The old password still opens the file, so the refused Confirm changed nothing.
            using (VaultSession.Open(path, Password)) { }
            saved.Checked = true;
            // With the box ticked, Confirm replaces the password and the recovery key.
            Call(form, "Confirm");
            Assert.Throws<InvalidDataException>(() => VaultSession.Open(path, Password));
            Assert.Throws<InvalidDataException>(() => VaultSession.Recover(path, key));
            // The entries and the recovery address survive the change.
            using (var opened = VaultSession.Open(path, "NoveHeslo456")) { Assert.Equal("Banka", opened.Entries.Single().title); Assert.Equal("boris@example.cz", opened.RecoveryEmail); }
            // nextKey, which the recovery set, now recovers the file.
            using (VaultSession.Recover(path, nextKey)) { }
        }
    }

    // "Nastavení trezoru" → "Změnit hlavní heslo" / "Nastavit obnovu" call these on the open session.
    [Fact]
    public void ChangedPasswordAndRecoveryReplaceTheOldOnes()
    {
        string path = Path.Combine(Folder(), "v.rdvault"); Directory.CreateDirectory(Path.GetDirectoryName(path));
        string key = VaultSession.GeneratePassword(), nextKey = VaultSession.GeneratePassword(), lastKey = VaultSession.GeneratePassword();
        VaultSession.Create(path, Password, key, "a@example.cz");
        using (var session = VaultSession.Open(path, Password))
        {
            session.Save(new List<VaultEntry> { new VaultEntry { title = "Banka" } }, null, null);
            // ChangePassword also sets a new key and address, and ConfigureRecovery then replaces
            // both again.
            session.ChangePassword("NoveHeslo456", nextKey, "b@example.cz");
            session.ConfigureRecovery(lastKey, "c@example.cz");
        }
        Assert.Throws<InvalidDataException>(() => VaultSession.Open(path, Password));
        // The key set by ChangePassword stops working once ConfigureRecovery has replaced it.
        Assert.Throws<InvalidDataException>(() => VaultSession.Recover(path, nextKey));
        using (var opened = VaultSession.Open(path, "NoveHeslo456")) { Assert.Equal("Banka", opened.Entries.Single().title); Assert.Equal("c@example.cz", opened.RecoveryEmail); }
        using (VaultSession.Recover(path, lastKey)) { }
    }

    // "Obnovit trezor ze zálohy" imports a saved copy as a second vault (ImportVaultBackup).
    [Fact]
    public void SavedCopyRestoresAsASecondVaultOnlyWithItsPassword()
    {
        using (var store = new Store(Folder(), "", "Test"))
        {
            string path = AddVault(store, VaultSession.GeneratePassword());
            // The copy sits in a separate folder, so the file count in Trezory covers only what
            // the import writes.
            string copy = Path.Combine(Folder(), "Trezor.rdvault"); Directory.CreateDirectory(Path.GetDirectoryName(copy)); File.Copy(path, copy);
            using (var window = new MainWindow(store))
            {
                var import = typeof(MainWindow).GetMethod("ImportVaultBackup", Any);
                var failed = Assert.Throws<TargetInvocationException>(() => import.Invoke(window, new object[] { copy, "Obnovený", "spatne-heslo" }));
                Assert.IsType<InvalidDataException>(failed.InnerException);
                // The failed import adds no file to Trezory and no vault project.
                Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
                Assert.Single(store.Db.projects, p => p.vault);
                import.Invoke(window, new object[] { copy, "Obnovený", Password });
                var restored = store.Db.projects.Single(p => p.vault && p.name == "Obnovený");
                Assert.Equal(restored.id, store.Db.selected);
                // The imported file is named by the new project's id and opens with the copy's
                // password.
                using (VaultSession.Open(Path.Combine(Path.GetDirectoryName(path), restored.id + ".rdvault"), Password)) { }
            }
        }
    }
}
