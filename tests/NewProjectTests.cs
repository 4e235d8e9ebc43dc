/*
 * Drives the new-project wizard, the welcome page, the pinned-project sidebar and project
 * switching in MainWindow. Answer polls every 100 ms for the last visible EditDialog and passes it
 * to the next queued step only when the titles match. Steps therefore run in order, and each
 * dialog is handled once. Field finds an input through the caption label in the cell above it.
 * Each test starts from a fresh folder holding only the placeholder project. It checks both the
 * persisted Database and the visible texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GarteFen;
using Xunit;
using static Ui;

// New project wizard, welcome page, pinned projects and project switching, through
// MainWindow's own wizard (9.cs joined to the 15.cs states) and sidebar code.
[Collection("Profiles")]
public class NewProjectTests
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Only visible controls count, so texts on hidden pages do not match.
    /// </summary>
    static List<string> Texts(Control root) => All(root).Where(c => c.Visible).Select(c => c.Text).ToList();
    // A new data folder starts with the "Můj přehled" placeholder, as for a new profile.
    static Store NewStore(string folder = null) => new Store(folder ?? Folder("rozpocitano-new-"), "", "Radim");
    /// <summary>
    /// Raises the protected OnClick directly, reaching tiles and switches that offer no
    /// PerformClick.
    /// </summary>
    static void Press(Control c) => typeof(Control).GetMethod("OnClick", Any).Invoke(c, new object[] { EventArgs.Empty });
    /// <summary>
    /// The Cancel result is set before closing so the wizard treats the step as cancelled.
    /// </summary>
    static void Cancel(Form d) { d.DialogResult = DialogResult.Cancel; d.Close(); }

    // Answers the wizard's dialogs in order; a step only takes the dialog with its title.
    static Timer Answer(params Tuple<string, Action<EditDialog>>[] steps)
    {
        // last remembers the dialog already answered, so a dialog still closing is not handled
        // twice.
        var queue = new Queue<Tuple<string, Action<EditDialog>>>(steps); EditDialog last = null;
        // A Windows Forms timer ticks on the UI thread, so it keeps firing inside the modal loop
        // of each dialog.
        var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) => { var d = Application.OpenForms.OfType<EditDialog>().LastOrDefault(f => f.Visible); if (d == null || d == last || queue.Count == 0 || d.Text != queue.Peek().Item1) return; last = d; queue.Dequeue().Item2(d); };
        // The caller disposes the returned timer with using, which stops it.
        timer.Start(); return timer;
    }
    static Tuple<string, Action<EditDialog>> Step(string title, Action<EditDialog> act) => Tuple.Create(title, act);
    // The input under a caption (the caption sits in the cell above its input).
    static T Field<T>(Control d, string caption) where T : Control
    {
        var label = All(d).OfType<Label>().First(l => l.Text.StartsWith(caption));
        var table = (TableLayoutPanel)label.Parent; var at = table.GetPositionFromControl(label);
        // Returns the first control of type T in the cell directly below the caption.
        return All(table.GetControlFromPosition(at.Column, at.Row + 1)).OfType<T>().First();
    }
    /// <summary>
    /// Presses the preset tile carrying that label, then confirms the dialog.
    /// </summary>
    static Tuple<string, Action<EditDialog>> Tile(string title) => Step("Nový projekt", d => { Press(All(d).OfType<ProjectPresetTile>().First(t => All(t).Any(c => c is Label && c.Text == title))); Ok(d); });
    // "Vlastní projekt · 1 ze 2": switches the named functions on; link -1 leaves the choice alone.
    static Tuple<string, Action<EditDialog>> Functions(int link, params string[] names) => Step("Vlastní projekt · 1 ze 2", d => {
        // Each named switch is toggled once through Press, found by its AccessibleName.
        foreach (var n in names) Press(All(d).OfType<FeatureSwitch>().First(s => s.AccessibleName.Contains(n)));
        // The link combo is the one offering "Započítat do dluhu".
        if (link >= 0) All(d).OfType<ComboBox>().First(c => c.Items.Contains("Započítat do dluhu")).SelectedIndex = link;
        Ok(d); });
    // The details step: name, currency (0 CZK, 1 EUR) and caption/value pairs.
    static Tuple<string, Action<EditDialog>> Details(string title, string name, int currency, params string[] pairs) => Step(title, d => {
        Field<TextBox>(d, "Název projektu").Text = name; Field<ComboBox>(d, "Měna projektu").SelectedIndex = currency;
        // pairs alternate caption and value.
        for (int i = 0; i < pairs.Length; i += 2) Field<TextBox>(d, pairs[i]).Text = pairs[i + 1];
        Ok(d); });
    static Project Shown(Store s) => s.Db.projects.Single(p => p.id == s.Db.selected);

    [Fact]
    public void WelcomeTilesCreateBudgetLoanAndJobsProjectsAndHandOverTheVault()
    {
        using (var store = NewStore())
        using (var w = new MainWindow(store))
        {
            w.Show();
            Assert.Contains("Vítej, Radim", Texts(w));
            // The amount is typed with a space and a decimal comma and must be stored as 1250050
            // hundredths, with the date saved in yyyy-MM-dd form.
            using (Answer(Tile("Rozpočet"), Details("Údaje projektu", "Rodinný rozpočet", 0, "Počáteční zůstatek rozpočtu", "12 500,50", "Datum", "1. 3. 2026")))
                All(w).OfType<NiceButton>().First(b => b.Text == "+ Vytvořit projekt").PerformClick();
            // The starter project is replaced, and the new one opens on its overview.
            var budget = store.Db.projects.Single();
            // Single() shows the starter placeholder was replaced rather than kept.
            Assert.Equal(new object[] { "Rodinný rozpočet", "personal", "CZK", 1250050L, "2026-03-01" }, new object[] { budget.name, budget.mode, budget.currency, budget.open.loan, budget.startDate });
            Assert.Contains("Zůstatek rozpočtu", Texts(w)); Assert.DoesNotContain("Vítej, Radim", Texts(w));

            // 8 000 EUR becomes 800000, and the profile's user name is set as creditor.
            using (Answer(Tile("Půjčka"), Details("Údaje projektu", "Půjčka na auto", 1, "Počáteční půjčka", "8 000", "Kdo si půjčil", "Tomáš"))) Call(w, "NewProject");
            var loan = Shown(store);
            Assert.Equal(new object[] { "loan", "EUR", 800000L, "Radim", "Tomáš", true }, new object[] { loan.mode, loan.currency, loan.open.loan, loan.creditor, loan.debtor, Logic.IsSimpleLoan(loan) });
            // A simple loan gets only the paid panel.
            Assert.Equal(new[] { "paid" }, loan.panels.Select(p => p.kind));
            Assert.Contains("Půjčka na auto", Texts(w)); Assert.Contains(Logic.Cash("EUR", 800000), Texts(w));

            using (Answer(Tile("Zakázky"), Step("Nový projekt Zakázky", d => { Field<TextBox>(d, "Název projektu").Text = "Truhlárna"; Ok(d); }))) Call(w, "NewProject");
            Assert.True(Shown(store).jobs.enabled); Assert.Equal("Truhlárna", Shown(store).jobs.title);

            bool vaultAsked = false;
            // The vault step is cancelled, and no project is added for it.
            using (Answer(Tile("Trezor hesel"), Step("Nový trezor hesel", d => { vaultAsked = true; Cancel(d); }))) Call(w, "NewProject");
            Assert.True(vaultAsked); Assert.Equal(3, store.Db.projects.Count);
        }
    }

    [Fact]
    public void CustomProjectKeepsTheChosenFunctionsLinkAndPaymentCardInCzkAndEur()
    {
        using (var store = NewStore())
        using (var w = new MainWindow(store))
        {
            w.Show();
            using (Answer(Tile("Vlastní projekt"), Functions(1, "Půjčka", "Společné", "Samostatné"),
                Details("Vlastní projekt · 2 ze 2", "Chata", 0, "Počáteční půjčka", "20 000", "Název samostatné platby", "Záloha na energie", "Kdo si půjčil", "Zdeněk"))) Call(w, "NewProject");
            var all = Shown(store);
            // Link index 1 gives separateExpenses false.
            Assert.Equal(new object[] { "custom", "CZK", 7, false, 2000000L }, new object[] { all.mode, all.currency, all.mechanics, all.separateExpenses, all.open.loan });
            // The name of the separate payment becomes the text of the custom panel.
            Assert.Equal("Záloha na energie", all.panels.Single(p => p.kind == "custom").text);
            Assert.Contains("Záloha na energie", Texts(w));

            using (Answer(Tile("Vlastní projekt"), Functions(-1, "Rozpočet", "Společné"),
                Details("Vlastní projekt · 2 ze 2", "Spolubydlení", 1, "Počáteční zůstatek rozpočtu", "1 250,75", "Druhý účastník", "Lukas"))) Call(w, "NewProject");
            var shared = Shown(store);
            // Without a loan function the opening loan stays 0.
            Assert.Equal(new object[] { "EUR", 10, 125075L, "Lukas", 0L }, new object[] { shared.currency, shared.mechanics, shared.budgetOpening, shared.debtor, shared.open.loan });
            Assert.DoesNotContain(shared.panels, p => p.kind == "custom");

            // Loan with shared expenses left on "Sledovat zvlášť": the expenses stay out of the debt.
            using (Answer(Tile("Vlastní projekt"), Functions(0, "Půjčka", "Společné"),
                Details("Vlastní projekt · 2 ze 2", "Hypotéka", 1, "Kdo si půjčil", "Jana"))) Call(w, "NewProject");
            // Link index 0 keeps the shared expenses separate and out of the debt.
            Assert.True(Shown(store).separateExpenses); Assert.False(Logic.LinkExpenses(Shown(store)));
            Assert.Equal(3, store.Db.projects.Count);
        }
    }

    [Fact]
    public void WizardRefusesNoFunctionAndNoCurrencyAndKeepsTheWelcomePage()
    {
        using (var store = NewStore())
        using (var w = new MainWindow(store))
        {
            w.Show();
            bool emptyRefused = false; string currency = null;
            using (Answer(Tile("Vlastní projekt"),
                Step("Vlastní projekt · 1 ze 2", d => { emptyRefused = !d.Validator(); Press(All(d).OfType<FeatureSwitch>().First(s => s.AccessibleName.Contains("Rozpočet"))); Ok(d); }),
                Step("Vlastní projekt · 2 ze 2", d => { Field<TextBox>(d, "Název projektu").Text = "Bez měny"; try { d.Validator(); } catch (Exception e) { currency = e.Message; } Cancel(d); })))
                Call(w, "NewProject");
            Assert.True(emptyRefused); Assert.Equal("Vyber měnu projektu.", currency);
            // Cancelling keeps the placeholder project and the welcome page.
            Assert.True(Logic.Placeholder(store.Db)); Assert.Contains("Vítej, Radim", Texts(w));
        }
    }

    // Three projects, pinned in the order A, B, C through "☆ Připnout".
    static string ThreePinned(Store store, MainWindow w)
    {
        // Replaces all projects with A, B and C, selects the first one and saves.
        var next = Logic.Clone(store.Db); next.projects.Clear();
        foreach (var name in new[] { "A", "B", "C" }) next.projects.Add(Logic.NewNamedProject(name, "personal", "Radim", "", 0));
        next.selected = next.projects[0].id; store.Save(next);
        // RefreshAll makes the sidebar reflect the saved data before switching.
        Call(w, "RefreshAll");
        // Each project is switched to and then pinned, so pins are added in the order A, B, C.
        foreach (var p in store.Db.projects) { Call(w, "SwitchProject", p.id); Call(w, "TogglePinned"); }
        // The store folder is used as the drag payload prefix and to reopen the profile.
        return store.Root;
    }
    static List<PinnedButton> Pins(MainWindow w) => Get<PinnedList>(w, "pinnedProjects").Controls.OfType<PinnedButton>().ToList();

    [Fact]
    public void PinnedProjectsReorderByDropAndKeepTheOrderAfterRestart()
    {
        string folder;
        using (var store = NewStore())
        using (var w = new MainWindow(store))
        {
            w.Show(); folder = ThreePinned(store, w);
            Assert.Equal(new[] { "★ A", "★ B", "★ C" }, Pins(w).Select(b => b.Text));
            var list = Get<PinnedList>(w, "pinnedProjects");
            // C is dropped on the upper half of A, as the drag handler receives it (screen points).
            Action<string, PinnedButton> drop = (payload, target) => {
                // The drop point lies 2 px below the target's top, in its upper half, and is
                // converted to screen coordinates as a real drag event carries them.
                var at = list.PointToScreen(new System.Drawing.Point(10, target.Top + 2));
                // The payload is "folder|project id", and the event is raised on the first pin
                // button.
                typeof(Control).GetMethod("OnDragDrop", Any).Invoke(Pins(w)[0], new object[] { new DragEventArgs(new DataObject("GarteFen.PinnedProject", payload), 0, at.X, at.Y, DragDropEffects.Move, DragDropEffects.Move) });
                // Pumps messages so the reorder posted to the UI thread runs before the check.
                for (int i = 0; i < 20; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(10); } };
            string c = store.Db.projects[2].id;
            // A payload from another folder is ignored, so the order stays unchanged.
            drop("/elsewhere|" + c, Pins(w)[0]);
            Assert.Equal(new[] { "A", "B", "C" }, Logic.PinnedProjects(store.Db).Select(p => p.name));
            // A payload from this folder moves C above A.
            drop(store.Root + "|" + c, Pins(w)[0]);
            Assert.Equal(new[] { "★ C", "★ A", "★ B" }, Pins(w).Select(b => b.Text));
        }
        // A new store on the same folder shows that the order was persisted.
        using (var again = NewStore(folder))
        using (var w = new MainWindow(again))
        {
            w.Show();
            Assert.Equal(new[] { "C", "A", "B" }, Logic.PinnedProjects(again.Db).Select(p => p.name));
            Assert.Equal(new[] { "★ C", "★ A", "★ B" }, Pins(w).Select(b => b.Text));
        }
    }

    [Fact]
    public void ComboAndPinnedButtonSwitchTheShownProjectAndUnpinDropsTheButton()
    {
        using (var store = NewStore())
        using (var w = new MainWindow(store))
        {
            w.Show(); ThreePinned(store, w);
            // Choosing index 1 in the project combo switches the shown project to B.
            Get<ComboBox>(w, "projectList").SelectedIndex = 1;
            Assert.Equal("B", Shown(store).name); Assert.Contains("B", Texts(w)); Assert.True(Pins(w).Single(b => b.Active).Text == "★ B");
            // Clicking C's pin button switches to C and moves the combo to index 2.
            Pins(w).First(b => b.Text == "★ C").PerformClick();
            Assert.Equal("C", Shown(store).name); Assert.Equal(2, Get<ComboBox>(w, "projectList").SelectedIndex);
            // Toggling on the shown pinned project unpins it, removing its button and bringing
            // back the pin caption.
            Call(w, "TogglePinned");
            Assert.Equal(new[] { "★ A", "★ B" }, Pins(w).Select(b => b.Text));
            Assert.Contains("☆ Připnout", Texts(w));
        }
    }
}
