/*
 * Drives the main window through its private methods, reached by reflection with Call and Get from
 * Ui. Each modal EditDialog is answered from a timer, because the dialog's own loop blocks the
 * calling test until the dialog closes. Every test runs against a fresh store from Seeded and a
 * MainWindow built on it. It checks results in the store's data, its history and Logic.Totals
 * rather than on screen. Amounts and shares typed as whole numbers are stored multiplied by 100,
 * and the asserted numbers are in those stored units.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GarteFen;
using Xunit;
using static Ui;

// Jobs 4, 5, 6 and 12: the overview, items, project settings and help, driven through the main
// window's own dialogs. A timer fills the open EditDialog while its modal loop runs.
public class OverviewItemsTests
{
    // Text boxes of the dialog in order, without the one inside a date field.
    static TextBox[] Boxes(Form d) => All(d).OfType<TextBox>().Where(t => !(t.Parent is EditableDate)).ToArray();
    /// <summary>
    /// Saving goes through the button's click, so the dialog's own validation and closing run as
    /// they would for a user.
    /// </summary>
    static void Save(Form d) => All(d).OfType<NiceButton>().First(b => b.Text == "Uložit").PerformClick();
    // Opens a dialog and fills it from a timer while its modal loop runs; a failure cancels the
    // dialog and is rethrown once it has closed.
    static void Dialog(Action<EditDialog> fill, Action open)
    {
        // The timer ticks on the UI thread while open() sits in the modal loop. It stops and
        // disposes itself on the first visible dialog, so fill runs once even if more dialogs
        // appear later.
        Exception failure = null; var t = new Timer { Interval = 50 };
        // Setting DialogResult to Cancel ends the modal loop, so open() returns and the captured
        // exception can surface. Without it, a failed assertion would leave the dialog waiting.
        t.Tick += (s, e) => { var d = Application.OpenForms.OfType<EditDialog>().FirstOrDefault(x => x.Visible); if (d == null) return; t.Stop(); t.Dispose(); try { fill(d); } catch (Exception ex) { failure = ex; d.DialogResult = DialogResult.Cancel; } };
        t.Start(); open();
        // The failure is rethrown only after open() has returned, so it is reported from the test
        // method rather than from inside a timer event.
        if (failure != null) throw failure;
    }
    static void Run(Action<Store, MainWindow> body)
    {
        // The window is disposed before the store, in the reverse order of the using blocks.
        using (var store = Seeded())
        using (var window = new MainWindow(store)) body(store, window);
    }
    /// <summary>
    /// P follows Db.selected, so after a deletion or a change of selection it returns a different
    /// project, and First throws when none matches.
    /// </summary>
    static Project P(Store s) => s.Db.projects.First(p => p.id == s.Db.selected);

    [Fact]
    public void EntryDialogAddsEditsAndDeletesAsTotalsComputes()
    {
        Run((store, w) => {
            // before is the seed's debt, the baseline every later total is compared with.
            long before = Logic.Totals(P(store))["debt"];
            // The overview drawn anew after each change disposes the one it replaces.
            var shown = All(w).OfType<NiceButton>().First(b => b.Text == "+ Přidat položku");
            // Boris paid 1 000 Kč with a 25 % share: Adam's 75 % lowers Boris's debt by 750 Kč.
            // Of two files picked at once the second is over 5 MB: the first stays attached and listed.
            string small = Path.GetTempFileName(), big = Path.GetTempFileName();
            // 5242881 bytes is 5 × 1024 × 1024 plus one, the smallest size over the limit.
            // SetLength grows the file without writing any content.
            using (var f = File.OpenWrite(big)) f.SetLength(5242881);
            // Typing 1000 stores an amount of 100000 and a share of 25 stores 2500, the units the
            // later asserts use.
            Dialog(d => { var b = Boxes(d); b[1].Text = "1000"; b[2].Text = "Nákup"; b[3].Text = "25";
                // Answer from Ui replies to what the attach click opens: the picker gets both
                // paths quoted in one string, and then OK is pressed.
                using (Answer(150, Pick("\"" + small + "\" \"" + big + "\""), Press("OK"))) All(d).OfType<NiceButton>().First(x => x.Text == "+ Přiložit soubor").PerformClick();
                // EditEntry with a null id opens the dialog for a new entry. Before saving, the
                // attachment list must hold only the small file.
                Assert.Single(All(d).OfType<ListBox>().Single().Items); Save(d); }, () => Call(w, "EditEntry", null, null, 0L));
            var entry = P(store).items.Single();
            Assert.Single(entry.attachments);
            Assert.True(shown.IsDisposed);
            Assert.Equal(2500, entry.share);
            // 100000 × (10000 − 2500) / 10000 = 75000, the amount by which the debt falls below
            // the baseline.
            Assert.Equal(before - 75000, Logic.Totals(P(store))["debt"]);
            // Editing the amount to 2000 recomputes from the stored share: 200000 × 75 % = 150000
            // below the baseline.
            Dialog(d => { Boxes(d)[1].Text = "2000"; Save(d); }, () => Call(w, "EditEntry", entry.id, null, 0L));
            Assert.Equal(before - 150000, Logic.Totals(P(store))["debt"]);
            // The edit is recorded as the last history entry, holding the formatted amounts before
            // and after the change.
            var edit = store.Db.history.Last();
            Assert.Equal("Upravená položka", edit.action);
            Assert.Contains(Logic.CashExact("CZK", 100000), edit.before); Assert.Contains(Logic.CashExact("CZK", 200000), edit.after);
            // "Smazat položku" closes the dialog with the delete action.
            Dialog(d => { d.Action = "delete"; d.DialogResult = DialogResult.OK; }, () => Call(w, "EditEntry", entry.id, null, 0L));
            // Removing the only item brings the debt back exactly to the baseline.
            Assert.Empty(P(store).items);
            Assert.Equal(before, Logic.Totals(P(store))["debt"]);
        });
    }

    [Fact]
    public void LedgerFiltersAndSortChangeTheRows()
    {
        Run((store, w) => {
            // add pushes each entry through the window's Change with false, as a plain edit. Every
            // share is 5000, which is half.
            Action<string, string, long, string> add = (date, kind, amount, name) => Call(w, "Change", (Action<Database>)(d => d.projects[0].items.Add(new Entry { date = date, kind = kind, amount = amount, description = name, share = 5000 })), false);
            var today = DateTime.Today; string old = today.AddYears(-2).ToString("yyyy-MM-dd");
            // One entry is dated two years back and two are dated today, so a month filter later
            // drops only the old one.
            add(old, "paid", 500000, "Splátka"); add(today.ToString("yyyy-MM-dd"), "a", 100000, "Nákup"); add(today.ToString("yyyy-MM-dd"), "b", 900000, "Oprava");
            var grid = Get<DataGridView>(w, "grid");
            Func<string[]> rows = () => grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells["description"].Value)).ToArray();
            // combo picks a ComboBox by the text of its first item.
            Func<string, ComboBox> combo = first => All(w).OfType<ComboBox>().First(c => c.Items.Count > 0 && Convert.ToString(c.Items[0]) == first);
            // The default order puts the newest first. Of the two rows dated today, the one added
            // later comes first.
            Assert.Equal(new[] { "Oprava", "Nákup", "Splátka" }, rows());
            // Sort index 3 orders by amount, largest first: 900000, 500000, 100000.
            combo("Nejnovější nahoře").SelectedIndex = 3;
            Assert.Equal(new[] { "Oprava", "Splátka", "Nákup" }, rows());
            // Participant index 1 keeps only the row of kind "a".
            combo("Všichni účastníci").SelectedIndex = 1;
            Assert.Equal(new[] { "Nákup" }, rows());
            combo("Všichni účastníci").SelectedIndex = 0;
            // "Vlastní období…" asks through PeriodPicker; "Konkrétní měsíc" keeps the month of Od.
            Dialog(d => { All(d).OfType<ComboBox>().First().SelectedIndex = 2; Save(d); }, () => Assert.True((bool)Call(w, "SetPeriod", 4)));
            // From becomes the first day of today's month.
            Assert.Equal(new DateTime(today.Year, today.Month, 1), Get<DateTime?>(w, "dateFrom"));
            // To is one day before the first of the next month, which is the last day of the
            // current month.
            Assert.Equal(new DateTime(today.Year, today.Month, 1).AddMonths(1).AddDays(-1), Get<DateTime?>(w, "dateTo"));
            // FillRows is called to redraw with the new period. The two-year-old row drops out,
            // and the amount order chosen earlier still holds.
            Call(w, "FillRows");
            Assert.Equal(new[] { "Oprava", "Nákup" }, rows());
        });
    }

    [Fact]
    public void LockedProjectRefusesEditsAndUndoRestoresTheState()
    {
        Run((store, w) => {
            Action<Database> edit = d => d.projects[0].name = "Jiný název";
            // Locking passes true as Change's second argument, while the rename below passes false
            // and is the change that gets refused.
            Call(w, "Change", (Action<Database>)(d => d.projects[0].locked = true), true);
            // The refusal arrives as TargetInvocationException because Call invokes by reflection,
            // so its message is on the inner exception.
            var refused = Assert.Throws<TargetInvocationException>(() => Call(w, "Change", edit, false));
            Assert.Contains("zamknutý", refused.InnerException.Message);
            Call(w, "Change", (Action<Database>)(d => d.projects[0].locked = false), true);
            string name = P(store).name;
            Call(w, "Change", edit, false);
            // Undo reverts the rename and writes its own history entry.
            Call(w, "Undo");
            Assert.Equal(name, P(store).name);
            Assert.Equal("Vrácení změny", store.Db.history.Last().action);
        });
    }

    [Fact]
    public void SettingsChangeNameDateOpeningAndDeletingLeavesABackup()
    {
        Run((store, w) => {
            // A second project is added first, so deleting the edited one leaves another project
            // behind.
            Call(w, "Change", (Action<Database>)(d => d.projects.Add(Logic.NewNamedProject("Druhý", "household", "Eva", "Tom", 0))), false);
            // Name, date, then loan opening; the opening changes only with both boxes ticked.
            Dialog(d => { var b = Boxes(d); b[0].Text = "Dům"; b[1].Text = "1. 2. 2026"; b[5].Text = "800000"; foreach (var c in All(d).OfType<CheckBox>()) c.Checked = true; Save(d); }, () => Call(w, "Settings"));
            // The date is typed day-first with dots and spaces and is stored year-month-day with
            // dashes.
            Assert.Equal("Dům", P(store).name); Assert.Equal("2026-02-01", P(store).startDate); Assert.Equal(80000000, P(store).open.loan);
            // With both boxes unticked, Validator throws a message containing Potvrďte. The dialog
            // is then cancelled, so the loan keeps its earlier value.
            Dialog(d => { Boxes(d)[5].Text = "900000"; foreach (var c in All(d).OfType<CheckBox>()) c.Checked = false; Assert.Contains("Potvrďte", Assert.ThrowsAny<Exception>(() => d.Validator()).Message); d.DialogResult = DialogResult.Cancel; }, () => Call(w, "Settings"));
            Assert.Equal(80000000, P(store).open.loan);
            // Deletion leaves a backup in BackupDir whose name starts with Pred-smazanim-projektu.
            Call(w, "DeleteSelectedProject");
            Assert.DoesNotContain(store.Db.projects, p => p.name == "Dům");
            Assert.Contains(Directory.GetFiles(store.BackupDir), f => Path.GetFileName(f).StartsWith("Pred-smazanim-projektu"));
        });
    }

    [Fact]
    public void DeletingTheLastProjectShowsTheWelcomePageAndStaysOpen()
    {
        Run((store, w) => {
            // The window is shown and messages are pumped, so controls are created and painted as
            // for a user.
            w.Show(); Application.DoEvents();
            // The settings dialog closes over the overview, so its labels get painted after the deletion.
            Dialog(d => { d.Action = "delete"; d.DialogResult = DialogResult.OK; }, () => Call(w, "Settings"));
            // About 300 ms of pumped messages lets the painting that follows the deletion run
            // before the asserts.
            for (int i = 0; i < 30; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
            Assert.Empty(store.Db.projects);
            Assert.True(w.Visible);
            // With no projects left, the window stays visible and shows the welcome text with the
            // profile name.
            Assert.Contains(All(w), c => c.Visible && c.Text == "Vítej, " + store.Db.profileName);
        });
    }

    [Fact]
    public void CardRemoveAndCategoryRenameGoThroughChange()
    {
        Run((store, w) => {
            var card = P(store).panels[1];
            // EditPanel with the delete action removes the card, which is checked by its id.
            Dialog(d => { d.Action = "delete"; d.DialogResult = DialogResult.OK; }, () => Call(w, "EditPanel", card.id));
            Assert.DoesNotContain(P(store).panels, p => p.id == card.id);
            // The category and an item using it are added in one Change.
            Call(w, "Change", (Action<Database>)(d => { d.projects[0].categories.Add("Jídlo"); d.projects[0].items.Add(new Entry { kind = "a", amount = 100, description = "x", category = "Jídlo" }); }), false);
            Dialog(d => { Boxes(d)[0].Text = "Potraviny"; Save(d); }, () => Call(w, "RenameCategory", "Jídlo"));
            // Renaming replaces the name in the category list and in every item that used it.
            Assert.Equal(new[] { "Potraviny" }, P(store).categories);
            Assert.Equal("Potraviny", P(store).items[0].category);
        });
    }

    [Fact]
    public void HelpOpensWithOnlyAClosingButton()
    {
        Run((store, w) => {
            bool shown = false;
            // The check runs inside the timer while the dialog is open. d.Close ends the modal
            // loop, so shown is read only after ShowHelp returns.
            Dialog(d => { shown = All(d).OfType<NiceButton>().Any(b => b.Text == "Zavřít") && !All(d).OfType<NiceButton>().Any(b => b.Text == "Uložit" && b.Visible); d.Close(); }, () => Call(w, "ShowHelp"));
            Assert.True(shown);
        });
    }
}
