/*
 * Builds the app's help dialog and the page where project features are switched on and off, and
 * holds a few window handlers, predicates and small sync data types. Feature sets are int bit
 * masks combined with & and |, and ChangeMechanics is the single path by which the features page
 * writes them: it tries the new mask on a copy of the current project, asks for confirmation, and
 * only then writes it through Change. PageScreenshot and WorkspaceSmoke drive the same pages by
 * code, save a PNG of the window and then close it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GarteFen {
    public partial class MainWindow : Form {
        private void ShowHelp() {
            // The dialog is disposed in the finally block even if building the content throws,
            // because ShowDialog does not dispose a form when it closes.
            var dialog = new EditDialog("Nápověda · Rozpočítáno", 820);
            try {
                // Caps the height at 850 but keeps it 40 pixels inside the screen's working area,
                // so on a 768-pixel work area it becomes 728.
                dialog.Height = Math.Min(850, Screen.FromControl(this).WorkingArea.Height - 40);
                // The edit dialog is reused as a read-only viewer, so Enter must not trigger a
                // save; its save button is hidden and its cancel button is renamed to close.
                dialog.AcceptButton = null;
                foreach (var button in Descendants(dialog).OfType<NiceButton>()) {
                    if (button.Text == "Uložit") button.Hide();
                    if (button.Text == "Zrušit") button.Text = "Zavřít";
                }
                // Each help section is a fixed-width label whose height follows its wrapped text,
                // with at least 42 pixels; the row it is added with gets 22 more pixels as
                // spacing.
                Action<string, string> section = delegate (string title, string text) {
                    var label = L("• " + text, 10f, Ink, false);
                    label.AutoSize = false;
                    label.Width = 740;
                    label.Height = Math.Max(42, label.PreferredHeight + 10);
                    dialog.AddExtra(title, label, label.Height + 22);
                };

                var intro = L("Jak si sestavit vlastní přehled", 20f, Ink, true);
                dialog.AddExtra("", intro, 40);
                section("1  Založ projekt", "Nový projekt → Rozpočet nebo Půjčka otevře krátký formulář. Vlastní projekt nejdřív nabídne průvodce výběrem funkcí. Funkce můžeš později změnit u každého projektu.");

                var combos = new TableLayoutPanel { ColumnCount = 2, RowCount = 4 };
                combos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                combos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                // Sample feature mask used only inside the help dialog and never saved to a
                // project; it starts as 1 and is shared by the switch handlers and describe.
                int selected = 1;
                var explanation = L("", 10f, Ink, false);
                explanation.Padding = new Padding(8);
                var explanationPanel = new RoundPanel { Radius = 12, Padding = new Padding(8) };
                explanation.Dock = DockStyle.Fill;
                explanationPanel.Controls.Add(explanation);
                // Rebuilds the sample explanation from the current mask and has to run after each
                // switch change.
                Action describe = delegate () {
                    int maximum = 15, used = 0;
                    // Counts how many of the 16 possible four-bit masks, 0 to 15, give
                    // Logic.MechanicsSent the same result as the selected mask; only a count of
                    // exactly one picks the first sentence.
                    for (int mask = 0; mask <= maximum; mask++) used += Logic.MechanicsSent(mask) == selected ? 1 : 0;
                    explanation.Text = "Vybraná kombinace: " + Logic.MechanicsSent(selected) + Environment.NewLine
                        + (used == 1 ? "Přesně jedna z šestnácti staví už v první kartě: celý výdaj je předem rozdělený mezi oba a dluh se po uložení mění na vyrovnání. " : "Přesně jedna ze šestnácti kombinací staví podle své konfigurace karty, dluh a historii. ")
                        + (Logic.SeparateMeaning(selected) ? "Zapnuté „Sledovat zvlášť“ rozdělí výdaj do vzájemných nároků a udržuje je oddělené od dluhu; samo o sobě nepřepinává stavební karty." : "Vypnuté „Sledovat zvlášť“ ukazuje jednu skupinu dluhu a zůstatek. Samotný příznak nemění stavební karty.");
                };
                // Pairs each feature's bit flag with its card label; the order sets where each
                // card sits in the two-column grid.
                var features = new[] { Tuple.Create(Logic.BudgetMechanic, "📊 Rozpočet"), Tuple.Create(Logic.LoanMechanic, "💰 Půjčka"), Tuple.Create(Logic.ExpenseMechanic, "🤝 Společné výdaje"), Tuple.Create(Logic.PaymentMechanic, "🧾 Samostatné platby") };
                for (int i = 0; i < features.Length; i++) {
                    var flag = features[i].Item1;
                    var holder = new RoundPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 8), Padding = new Padding(12), Radius = 12 };
                    var name = L(features[i].Item2, 11f, Ink, true);
                    name.Dock = DockStyle.Top;
                    name.Height = 27;
                    // The switch starts in the state of its bit in the sample mask, so only the
                    // card whose flag shares a bit with the initial value 1 starts switched on.
                    var toggle = new FeatureSwitch { IsOn = (selected & flag) != 0, Dock = DockStyle.Bottom, Height = 34, Cursor = Cursors.Hand };
                    toggle.AccessibleName = "Ukázka: " + features[i].Item2;
                    // XOR flips only this card's bit in the shared mask, so with a mask of 1 and a
                    // flag of 2 the result is 3, and a second click brings it back to 1. The
                    // switch is then redrawn from the mask and not simply inverted, so it always
                    // matches the mask.
                    toggle.Click += delegate (object s, EventArgs args) { selected ^= flag; ((FeatureSwitch)s).IsOn = (selected & flag) != 0; describe(); };
                    holder.Controls.Add(name);
                    holder.Controls.Add(toggle);
                    // Places card i at column i % 2 and row i / 2, so the four cards form a 2×2
                    // grid and the fourth card lands in column 1, row 1.
                    combos.Controls.Add(holder, i % 2, i / 2);
                }
                // Two fixed rows of 96 pixels add up to the 192 pixels the grid is given in the
                // dialog.
                combos.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
                combos.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
                dialog.AddExtra("Vyzkoušej kombinace · ukázka v nápovědě", combos, 192);
                dialog.AddExtra("", explanationPanel, 220);
                // Called once here so the explanation is filled before any switch is clicked.
                describe();
                section("2  Zapnutí a vypnutí funkcí", "Přehled → Funkce projektu. Vypnutá funkce přestane nabízet nové položky a započítávat své údaje. Uložené položky zůstávají v historii. Opětovným zapnutím se zase započítají. Před potvrzením změny uvidíš zůstatek před a po.");
                section("3  Platební karty a rychlé zadání", "Funkce projektu → Samostatné platby → Přidat kartu. Každá karta má svůj název, součet a + Platba. Přes … → Upravit panel můžeš nastavit předvyplněnou částku. Prázdná částka znamená ruční zadání.");
                section("Rozdělení společného výdaje", "Podíl patří účastníkovi uvedenému u pole. Talvelia 20 % a Boris 80 % z 1 000 Kč znamená: platil Boris → Talvelia dluží o 200 Kč víc; platil Talvelia → Radimův dluh klesne o 800 Kč. Do dluhu se to promítá při zapnuté volbě Započítat do dluhu.");
                section("Úpravy, kategorie a přílohy", "Položku označíš kliknutím, dalším kliknutím ji odznačíš. Pro úpravu použij Upravit vybranou nebo Enter. Datum můžeš napsat ručně. Kategorii vybereš ze seznamu nebo založíš přes + Kategorie. Poznámka a přiložené dokumenty patří ke konkrétní položce.");
                section("Zálohy, obnova a PDF", "Záloha obsahuje všechny projekty aktuálního profilu. Obnova je nahradí obsahem zálohy. PDF je výpis celého projektu, rozmezí dat nebo měsíce. E-mailové odesílání vyžaduje nastavení poštovního účtu v profilu.");
                section("Připnutí a více projektů", "Projekt vybereš vlevo. Připnout vytvoří rychlý odkaz; připnuté projekty přetáhneš do požadovaného pořadí. Název a počáteční údaje změníš přes Upravit projekt. PIN nastavíš v profilu vlevo dole. Projekt zamkneš v jeho přehledu tlačítkem Zamknout projekt.");

                dialog.ShowDialog(this);
            } finally { if (dialog != null) dialog.Dispose(); }
        }

        private void RenderAdmin() { RenderProfile(); }
        private void EditProfile() { EditLocalProfile(); }

        /// <summary>
        /// Only sets the page key and redraws; RefreshAll decides what the key shows.
        /// </summary>
        private void Panels() { workspace = "panels"; RefreshAll(); }


        private void RenderMechanics() {
            // The root is filled with one fixed-size card per feature in a flow panel, built by
            // the toggle lambda.
            var root = PageBase("Funkce projektu", "Vyber, co chceš v tomto projektu evidovat a počítat.", "← Přehled", null);
            var gallery = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) };
            root.Controls.Add(gallery, 0, 1);
            // The mask is read once when the page renders. Every handler below builds its new mask
            // from this value, so the page has to be rendered again after each change.
            int active = Logic.Mechanics(P);
            Action<int, string, string> toggle = delegate (int flag, string name, string explanation) {
                bool on = (active & flag) != 0;
                var card = new RoundPanel { Width = 248, Height = 248, Margin = new Padding(0, 0, 12, 12), Padding = Padding.Empty, Radius = 14 };
                gallery.Controls.Add(card);
                var title = L(name, 13f, Ink, true);
                title.SetBounds(14, 12, 220, 28);
                card.Controls.Add(title);
                var toggler = new FeatureSwitch { IsOn = on, Cursor = Cursors.Hand, TabStop = true };
                toggler.AccessibleName = name + ", " + (on ? "zapnuto" : "vypnuto");
                // Clears this card's bit and sets it again only if it was off, which inverts a
                // single feature: with a mask of 5 and a flag of 4 that is on, the result is 1.
                // The current separate-expenses choice is passed on unchanged.
                toggler.Click += delegate (object s, EventArgs e) { ChangeMechanics((active & ~flag) | (on ? 0 : flag), P.separateExpenses); };
                toggler.SetBounds(14, 43, 120, 32);
                card.Controls.Add(toggler);
                var text = L(explanation, 9f, Muted, false);
                text.SetBounds(14, 81, 220, 32);
                card.Controls.Add(text);
                // The two choices between counting into debt and tracking separately are shown
                // only on the shared-expenses card, and only when Logic.SeparateMeaning accepts
                // the current mask. The marked button is the one matching the project's stored
                // setting.
                if (flag == Logic.ExpenseMechanic && Logic.SeparateMeaning(active)) {
                    foreach (bool separate in new[] { false, true }) {
                        bool selected = P.separateExpenses == separate;
                        // Keeps the feature mask as it is and changes only the separate flag, so
                        // it goes through the same confirmation as a feature switch.
                        var configuration = B((selected ? "●  " : "○  ") + (separate ? "Sledovat zvlášť" : "Započítat do dluhu"), 220, delegate () { ChangeMechanics(active, separate); }, false, false);
                        configuration.Active = selected; configuration.SetBounds(14, separate ? 164 : 122, 220, 36); card.Controls.Add(configuration);
                    }
                }
                if (flag == Logic.PaymentMechanic) {
                    // Only panels whose kind is "custom" are listed and counted as payment cards.
                    var cards = P.panels.Where(panel => panel.kind == "custom").ToArray();
                    var cardsLabel = L("Karty plateb (" + cards.Length + ")", 9f, Muted, false);
                    cardsLabel.SetBounds(14, 106, 220, 20); card.Controls.Add(cardsLabel);
                    // Each row is 24 pixels tall, so the inner list grows with the number of cards
                    // and the scroll area handles any overflow.
                    var list = new Panel { Width = 220, Height = cards.Length * 24 };
                    for (int index = 0; index < cards.Length; index++) {
                        var panel = cards[index];
                        var row = new Panel { Height = 24, Top = index * 24 };
                        row.Width = list.ClientSize.Width;
                        row.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                        var label = L(panel.title, 9f, Ink, false);
                        label.AutoEllipsis = true;
                        label.Dock = DockStyle.Fill;
                        label.TextAlign = ContentAlignment.MiddleLeft;
                        // After the OK confirmation, the panel is removed by id from the project
                        // whose id matches the stored selection, not from the project captured
                        // when the page rendered.
                        var remove = B("×", 28, delegate () { if (MessageBox.Show(this, "Odebrat kartu „" + panel.title + "“ a její položky?", "Správa panelů", MessageBoxButtons.OKCancel) == DialogResult.OK) Change(d => d.projects.First(x => x.id == d.selected).panels.RemoveAll(x => x.id == panel.id)); }, false, false);
                        remove.AccessibleName = "Odebrat kartu " + panel.title; remove.Dock = DockStyle.Right;
                        row.Controls.Add(label);
                        row.Controls.Add(remove);
                        list.Controls.Add(row);
                    }
                    var scroll = new ThemedScrollArea(list);
                    // The scroll area is 72 pixels tall while the feature is on, which leaves room
                    // for the add button at y 205, and 96 pixels when the button is not shown.
                    scroll.SetBounds(14, 127, 220, toggler.IsOn ? 72 : 96);
                    card.Controls.Add(scroll);
                    if (toggler.IsOn) {
                        var add = B("+ Přidat kartu", 220, AddPaymentCard, false, false);
                        add.SetBounds(14, 205, 220, 31);
                        card.Controls.Add(add);
                    }
                }
            };
            toggle(Logic.BudgetMechanic, "📊  Rozpočet", "Příjmy, výdaje a vlastní zůstatek.");
            toggle(Logic.LoanMechanic, "💰  Půjčka", "Půjčená částka, splátky a zbývající dluh.");
            toggle(Logic.ExpenseMechanic, "🤝  Společné výdaje", "Rozdělení výdajů a vzájemné vyrovnání.");
            toggle(Logic.PaymentMechanic, "🧾  Samostatné platby", "Vlastní součty pro opakované platby.");
            // Resumes layout on the main container with an immediate layout pass, so the cards
            // added above get arranged.
            main.ResumeLayout(true);
        }


        private void ChangeMechanics(int active, bool separate) {
            // Makes a full copy by serializing the current project and reading it back, so the
            // preview change below cannot touch the live project.
            var p = Logic.Json().Deserialize<Project>(Logic.Encode(P));
            Logic.SetMechanics(p, active, separate);
            // Compares the debt total before and after on the live project and on the copy, so the
            // dialog can show both balances.
            long before = Logic.Totals(P)["debt"], after = Logic.Totals(p)["debt"];
            if (MessageBox.Show(this, "Zůstatek: " + Logic.Cash(P.currency, before) + " → " + Logic.Cash(P.currency, after) + "\r\nUložené položky zůstanou v historii.", "Změnit funkce projektu", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
            // The change is repeated on the stored data only after OK, and for the selected
            // project found by id; Cancel leaves everything as it was.
            Change(d => Logic.SetMechanics(d.projects.First(x => x.id == d.selected), active, separate), false);
        }

        private void RenderPanels() { RenderMechanics(); }
        /// <summary>
        /// Renders the named page, lets the pending paint messages run through DoEvents, saves the
        /// whole window as a PNG and then closes the window.
        /// </summary>
        public void PageScreenshot(string name, string path) {
            workspace = name;
            RefreshAll();
            Application.DoEvents();
            using (var bitmap = new Bitmap(Width, Height)) {
                DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            Close();
        }
        /// <summary>
        /// A scripted walk through the pages. Every check throws on failure, so the report file is
        /// written only if every step passes, and closing happens only then.
        /// </summary>
        public void WorkspaceSmoke(string report, string screenshot) {
            var results = new List<string>();
            // The debt total is recorded first so the end of the walk can prove that navigation
            // did not change the financial data.
            long before = Logic.Totals(P)["debt"];
            navButtons["backup"].PerformClick();
            if (workspace != "backup" || !Descendants(main).OfType<Label>().Any(x => x.Text == "Zálohy a obnova")) throw new Exception("Stránka záloh se neotevřela.");
            results.Add("PASS: Zálohy se otevřou jako plná stránka, ne kontextová nabídka.");
            profileBadge.PerformClick();
            if (workspace != "admin" || !Descendants(main).OfType<Label>().Any(x => x.Text == "Nastavení aplikace")) throw new Exception("Profil správce neotevřel nastavení.");
            results.Add("PASS: Profil R otevře centrální nastavení.");
            // One-shot timer that fills every empty text box of the open edit dialog with the
            // sample name and clicks its save button. It stops itself first so it runs only once;
            // if no dialog with the expected title is open when it fires, it does nothing and the
            // name check below throws.
            var fill = new System.Windows.Forms.Timer { Interval = 250 };
            fill.Tick += delegate { fill.Stop(); var dialog = Application.OpenForms.OfType<EditDialog>().FirstOrDefault(f => f.Text == "Google účet"); if (dialog == null) return; Action<Control> set = null; set = control => { var text = control as TextBox; if (text != null && string.IsNullOrEmpty(text.Text)) text.Text = "Talvelia správce"; foreach (Control child in control.Controls) set(child); }; set(dialog); foreach (NiceButton button in Descendants(dialog).OfType<NiceButton>().ToArray()) if (button.Text == "Uložit") button.PerformClick(); };
            // Started before the clicks, because the tick can only run while the message loop is
            // pumped, such as inside a dialog opened by a later click.
            fill.Start();
            Descendants(main).OfType<NiceButton>().First(x => x.Text == "Spravovat účet").PerformClick();
            if (workspace != "profile") throw new Exception("Stránka Google účtu se neotevřela.");
            Descendants(main).OfType<NiceButton>().First(x => x.Text == "Upravit jméno v aplikaci").PerformClick();
            // Checks both the stored profile name and the badge, so a save that did not refresh
            // the interface fails too.
            if (store.Db.profileName != "Talvelia správce" || profileBadge.ProfileName != "Talvelia správce") throw new Exception("Změna profilu se neuložila.");
            results.Add("PASS: Změna jména správce se uloží a aktualizuje profil.");
            // Sets the key directly and not through a button, to get back to the settings page
            // before the panels check.
            workspace = "admin"; RefreshAll();
            Descendants(main).OfType<NiceButton>().First(x => x.Text == "Spravovat panely").PerformClick();
            if (workspace != "panels") throw new Exception("Správa panelů není stránka.");
            results.Add("PASS: Správa panelů je samostatná stránka.");
            navButtons["overview"].PerformClick();
            if (!Descendants(main).OfType<NiceButton>().Any(x => x.Text == "+ Přidat položku")) throw new Exception("Návrat na přehled selhal.");
            if (Logic.Totals(P)["debt"] != before) throw new Exception("Navigace změnila finanční data.");
            results.Add("PASS: Návrat zachová přehled i finanční data.");
            // DoEvents lets the backup page paint before the window is captured into the
            // screenshot.
            navButtons["backup"].PerformClick(); Application.DoEvents();
            using (var bitmap = new Bitmap(Width, Height)) {
                DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
                bitmap.Save(screenshot, System.Drawing.Imaging.ImageFormat.Png);
            }
            File.WriteAllLines(report, results);
            Close();
        }
        private void MainWindow_FormClosed(object s, FormClosedEventArgs e) => ReleaseVault();
        /// <summary>
        /// Closing is refused while a backup upload is still running, because the busy flag is set.
        /// </summary>
        private void MainWindow_FormClosing(object s, FormClosingEventArgs e) { if (busy) { e.Cancel = true; MessageBox.Show(this, "Počkejte prosím na dokončení odesílání zálohy."); } }
        private void ApplyThemeHandler(object s, EventArgs e) => Theme.Apply(this);
        private void ArrangeAndThemeHandler(object s, EventArgs e) { ArrangeSidebar(); Theme.Apply(this); }

        private static bool IsOpenProject(Project project) => !project.vault;
        private static string ProjectBullet(Project project) => "• " + project.name;
        private static bool IsLockedProject(Project project) => project.locked;
        private static bool IsControlEnabled(Control control) => control.Enabled;
        private static bool IsVaultProject(Project project) => project.vault;
        private static bool IsInVault(Project project) => project.vault;
        private static bool AlwaysTrue() => true;

        /// <summary>
        /// Derived from IOException, so any code that catches IOException also catches this
        /// pending-confirmation case.
        /// </summary>
        internal sealed class SyncEmailPendingException : IOException {
            public SyncEmailPendingException() : base("Nejdřív potvrď e-mail odkazem z doručené zprávy.") { }
        }

        internal sealed class SyncLogin {
            public string name { get; set; }
            public string email { get; set; }
            public string credential { get; set; }
            public string password { get; set; }
        }

        internal sealed class SyncPreferences {
            /// <summary>
            /// Being nullable, this flag can also hold null, which a plain true or false cannot.
            /// </summary>
            public bool? enabled { get; set; }
            public bool automatic { get; set; }
            public bool everyFiveMinutes { get; set; }
        }
    }
}
