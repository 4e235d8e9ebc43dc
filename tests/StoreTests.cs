/*
 * Checks that a password-packed backup from one profile restores into another with its totals
 * kept, the new owner set and every project unlocked. It also checks that a Pred-obnovou backup is
 * written, and that plain encoded data unpacks as a backup with an empty password.
 */
using System.IO;
using System.Linq;
using GarteFen;
using Xunit;
using static Ui;

public class StoreTests
{
    [Fact]
    public void BackupFileRestoresIntoAnotherProfileUnlocked()
    {
        string path; Database saved;
        using (var store = new Store(Folder(), "owner-a", "A"))
        {
            var d = Logic.Clone(store.Db); d.projects[0].items.Add(new Entry { kind = "paid", amount = 4200, description = "Záloha" });
            d.projects[0].locked = true; store.Save(d); saved = store.Db;
            // The path is kept so the file can be read after the store is disposed.
            path = store.Backup("heslo-zalohy-1", "Zaloha");
        }
        var unpacked = BackupCodec.Unpack(File.ReadAllText(path), "heslo-zalohy-1");
        Assert.Equal(Logic.Totals(saved.projects[0])["debt"], Logic.Totals(unpacked.projects[0])["debt"]);
        using (var other = new Store(Folder(), "owner-b", "B"))
        {
            other.Restore(unpacked, true);
            Assert.Equal("owner-b", other.Db.ownerSubject);
            Assert.False(other.Db.projects.Any(p => p.locked));
            // Exactly one Pred-obnovou backup exists in the target profile.
            Assert.Single(Directory.GetFiles(other.BackupDir, "Pred-obnovou-*"));
        }
    }

    [Fact]
    public void PlainDataJsonIsAcceptedAsBackup()
    {
        var db = Logic.Seed(); Logic.Validate(db);
        Assert.Equal(Logic.Totals(db.projects[0])["debt"], Logic.Totals(BackupCodec.Unpack(Logic.Encode(db), "").projects[0])["debt"]);
    }
}
