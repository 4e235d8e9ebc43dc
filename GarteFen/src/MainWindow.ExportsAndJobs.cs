/*
 * Exports a project overview to PDF, previews, prints and saves job reports page by page, runs a
 * scripted self-check of the main window, and creates, renames and configures jobs modules and
 * their customers. Most methods build an EditDialog whose Validator delegate must return true
 * before OK is accepted, then read the validated controls. Every store change follows one pattern:
 * Logic.Clone(store.Db), change the copy, store.Save, RefreshAll. Because of this, the live
 * database is untouched if anything throws first. ProjectJobs decides whether job edits target the
 * selected project's jobs or the database-wide store.Db.jobs, and ActiveJobs, SaveJobs,
 * EditJobCustomer and JobHourlyRate all follow that choice. Job reports go from ExportJobs,
 * directly or through PreviewPickedJobs, into PreviewJobs, which renders, prints or saves an
 * IPagedReport.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace GarteFen {
    public partial class MainWindow : Form {
        /// <summary>
        /// Asks for a period, validates it, turns it into an optional start and end date, and
        /// writes the PDF with MonthlyPdf.Write. A locked project first goes through ToggleLock.
        /// </summary>
        private void ExportReport() {
            if (P.locked) {
                ToggleLock();
                // The lock is checked again after ToggleLock, and the export goes on only if the
                // project is now unlocked.
                if (P.locked) return;
            }
            using (var dialog = new EditDialog("Export do PDF", 540)) {
                dialog.Height = 590;
                var mode = dialog.Choice("Co chceš uložit", new[] {
                    "Celý projekt · všechny položky",
                    "Vlastní rozmezí od–do",
                    "Konkrétní měsíc"
                }, 0);
                var from = dialog.DateField("Od / libovolný den požadovaného měsíce", DateTime.Today.ToString("yyyy-MM-dd"));
                var to = dialog.DateField("Do (včetně)", DateTime.Today.ToString("yyyy-MM-dd"));
                // The enable action copies each date field's Enabled state onto its caption row
                // found by FieldCaption, so the captions grey out together with their inputs. It
                // runs once below to set up the first state, and again on every mode change.
                var period = new PeriodPicker { mode = mode, from = from, to = to };
                Action enable = () => {
                    period.Enable();
                    FieldCaption(from).Enabled = from.Enabled;
                    FieldCaption(to).Enabled = to.Enabled;
                };
                mode.SelectedIndexChanged += delegate { enable(); };
                enable();
                dialog.Info("Výpis obsahuje všechny jednotlivě uložené položky zvoleného období, počáteční a konečný stav. Souhrny z původního Excelu zůstávají počátečním stavem bez jednotlivých historických řádků.");
                // Whole-project mode needs no dates. In the other modes the start date is required
                // and may be at most tomorrow. A custom range also needs an end date that is not
                // past tomorrow and not before the start. Month mode falls through to the last-day
                // check below.
                dialog.Validator = delegate {
                    if (mode.SelectedIndex == 0) return true;
                    var a = dialog.DateValue(from, "Chybí počáteční datum.");
                    if (a == null) return false;
                    DateTime b;
                    // The limit is DateTime.Today.AddDays(1), so a start of tomorrow passes and
                    // the day after tomorrow is rejected.
                    if (a.Value.Date > DateTime.Today.AddDays(1)) {
                        dialog.SetError(from, "Počáteční datum nesmí být příliš daleko v budoucnosti.");
                        return false;
                    }
                    if (mode.SelectedIndex == 1) {
                        var end = dialog.DateValue(to, "Chybí konec vlastního rozmezí.");
                        if (end == null) return false;
                        if (end.Value.Date > DateTime.Today.AddDays(1)) {
                            dialog.SetError(to, "Konec vlastního rozmezí nesmí být příliš daleko v budoucnosti.");
                            return false;
                        }
                        if (end.Value.Date < a.Value.Date) {
                            dialog.SetError(to, "Konec je před začátkem.");
                            return false;
                        }
                        return true;
                    }
                    // In month mode, b is the last day of the month containing a. For example,
                    // 2024-02-15 gives 2024-02-29. The month is rejected if its last day is before
                    // 1900 or its first day is after tomorrow, so the current month is allowed but
                    // a future month is not.
                    b = new DateTime(a.Value.Year, a.Value.Month, 1).AddMonths(1).AddDays(-1);
                    return b.Year >= 1900 && b.AddDays(1 - b.Day) <= DateTime.Today.AddDays(1);
                };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // For whole-project mode, s and e both stay null, and MonthlyPdf.Write gets no
                // range. Month mode works the range out again from the chosen day. For example,
                // 2024-02-15 gives s = 2024-02-01 and e = 2024-02-29.
                DateTime? s = null, e = null;
                if (mode.SelectedIndex == 1) {
                    s = from.Value.Date;
                    e = to.Value.Date;
                } else if (mode.SelectedIndex == 2) {
                    s = new DateTime(from.Value.Year, from.Value.Month, 1);
                    e = s.Value.AddMonths(1).AddDays(-1);
                }
                // The suffix is "komplet" with no range, or both dates in yyyyMMdd form. For
                // example, 20240201-20240229.
                string suffix = s == null ? "komplet" : s.Value.ToString("yyyyMMdd") + "-" + e.Value.ToString("yyyyMMdd");
                var save = new SaveFileDialog {
                    Filter = "PDF (*.pdf)|*.pdf",
                    FileName = new string(P.name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.') + "-prehled-" + suffix + ".pdf"
                };
                using (save) {
                    if (save.ShowDialog(this) != DialogResult.OK) return;
                    MonthlyPdf.Write(save.FileName, P, s, e);
                    MessageBox.Show(this, "Přehled byl uložen:\r\n" + save.FileName, "PDF vytvořeno");
                }
            }
        }
        /// <summary>
        /// Runs a scripted check on the live window. It seeds a locked demo project with one entry
        /// only when Logic.Placeholder(db) holds. It then drives the search, category, payer and
        /// date filters, an entry edit, undo and a local backup, and checks the results against the
        /// grid and the store. Any failed check throws, so the report is written and the window
        /// closed only when every check passes.
        /// </summary>
        public void FeatureSmoke(string report, string screenshot) {
            var results = new List<string>();
            const string category = "Zkušební kategorie";
            Change(db => {
                if (!Logic.Placeholder(db)) return;
                var p = Logic.NewNamedProject("Ověřovací projekt", "personal", "Základní vydání", "", 0, "");
                // The demo project is locked, so the lock path is exercised too.
                p.locked = true;
                db.projects.Add(p);
                db.selected = p.id;
                if (!Selected(db).categories.Contains(category)) Selected(db).categories.Add(category);
                Selected(db).items.Add(new Entry {
                    id = Guid.NewGuid().ToString("N"), date = DateTime.Today.ToString("yyyyMMdd"),
                    description = "Materiál pro demonstraci", kind = "a", category = category,
                    amount = 25000, share = 2500
                });
            }, false);
            // No FillRows call follows this line, so the row-count check relies on the text change
            // itself refreshing the grid.
            search.Text = "materiál";
            if (grid.Rows.Count != 1) throw new Exception("Vyhledávání nevrátilo jednu položku.");
            results.Add("PASS: Textové hledání filtruje položky.");
            search.Text = "";
            categoryFilter = category;
            FillRows();
            if (grid.Rows.Count != 1) throw new Exception("Filtr kategorie selhal.");
            results.Add("PASS: Filtr kategorie a jeho součty.");
            categoryFilter = "";
            // With payerFilter 2 the seeded entry must give no rows. With a dateFrom of tomorrow,
            // today's entry must be filtered out. Both filters are reset before the next check.
            payerFilter = 2;
            FillRows();
            if (grid.Rows.Count != 0) throw new Exception("Filtr plátce selhal.");
            payerFilter = 0;
            dateFrom = DateTime.Today.AddDays(1);
            FillRows();
            if (grid.Rows.Count != 0) throw new Exception("Filtr data selhal.");
            dateFrom = null;
            FillRows();
            results.Add("PASS: Filtr účastníka a období.");
            // The debt total and history count are captured first, so the check after EditEntry
            // can demand that debt rose by exactly 25000 and that a history record was added.
            long old = Logic.Totals(P)["debt"];
            int historyBefore = store.Db.history.Count;
            var timer = new Timer { Interval = 250 };
            timer.Tick += delegate(object sender, EventArgs e) {
                timer.Stop();
            };
            timer.Start();
            EditEntry(null, null, 0);
            if (Logic.Totals(P)["debt"] != old + 25000 ||
                P.items.Last().share != 2500) throw new Exception("Uložení vlastního podílu selhalo.");
            if (store.Db.history.Count <= historyBefore) throw new Exception("Nevznikla historie položky.");
            results.Add("PASS: Formulář uloží vlastní podíl a historii změny.");
            int historyAfterEdit = store.Db.history.Count;
            // Undo must bring debt back to the baseline while the history count still grows. An
            // undo that removed history records would fail here.
            Undo();
            if (Logic.Totals(P)["debt"] != old || store.Db.history.Count <= historyAfterEdit) throw new Exception("Vrácení změny ztratilo historii.");
            results.Add("PASS: Vrácení změny zachová a doplní historii.");
            // A missing backup directory counts as zero files. After AutomaticLocal, the directory
            // must hold more files and mail.lastBackup must be set.
            int before = Directory.Exists(store.BackupDir) ? Directory.GetFiles(store.BackupDir).Length : 0;
            AutomaticLocal("Test-automaticke-zalohy");
            if (Directory.GetFiles(store.BackupDir).Length <= before || string.IsNullOrEmpty(store.Db.mail.lastBackup)) throw new Exception("Automatická záloha nevznikla.");
            results.Add("PASS: Automatická místní záloha skutečně vznikne a zapíše čas.");
            if (store.Db.auto.email) throw new Exception("E-mailové odesílání nesmí být předem zapnuté.");
            results.Add("PASS: E-mailové odesílání čeká na nastavení a výslovné zapnutí.");
            RefreshAll();
            // DoEvents lets pending messages run after RefreshAll before the window is drawn into
            // a bitmap of its own size and saved as PNG.
            Application.DoEvents();
            using (var png = new Bitmap(this.Width, this.Height)) {
                this.DrawToBitmap(png, new Rectangle(0, 0, this.Width, this.Height));
                png.Save(screenshot, ImageFormat.Png);
            }
            File.WriteAllLines(report, results, Encoding.UTF8);
            Close();
        }
        /// <summary>
        /// Works only for an unlocked project that has a jobs workspace. Customers are sorted by
        /// name, ignoring case, and the first report choice is the summary, so report index =
        /// customer index + 1.
        /// </summary>
        private void ExportJobs() {
            if (!HasProject || P.locked || P.jobs == null) return;
            var jobs = P.jobs;
            var customers = jobs.customers.OrderBy(x => x.name, StringComparer.CurrentCultureIgnoreCase).ToArray();
            // FindIndex returns -1 when jobCustomerId matches no customer, so +1 gives 0 and the
            // summary is preselected. A match at index 2 preselects choice 3.
            int selectedCustomer = Array.FindIndex(customers, x => x.id == jobCustomerId) + 1;
            using (var dialog = new EditDialog("Výpis zakázek", 590)) {
                dialog.Height = 705;
                var report = dialog.Choice("Co chceš vytisknout nebo uložit",
                    new[] { "Souhrn zákazníků" }.Concat(customers.Select(x => x.name)).ToArray(),
                    selectedCustomer);
                var period = dialog.Choice("Období", new[] { "Celá historie", "Od–do", "Konkrétní den" }, 0);
                var from = dialog.DateField("Od", new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd"));
                var to = dialog.DateField("Do (včetně)", "");
                var outstanding = dialog.Check("Jen zákazníci, kteří mají částku k úhradě", false);
                // Period and dates apply only to a single-customer report. "From" serves both the
                // range and the single day, while "to" serves only the range.
                Action layout = delegate() {
                    var single = report.SelectedIndex > 0;
                    period.Enabled = FieldCaption(period).Enabled = single;
                    from.Enabled = FieldCaption(from).Enabled = single && period.SelectedIndex != 0;
                    to.Enabled = FieldCaption(to).Enabled = single && period.SelectedIndex == 1;
                    ((Control)dialog.AcceptButton).Text = single ? "Vybrat položky" : "Náhled";
                };
                report.SelectedIndexChanged += delegate { layout(); };
                period.SelectedIndexChanged += delegate { layout(); };
                layout();
                ((Control)dialog.AcceptButton).Text = "Náhled";
                // The summary and whole-history reports skip date checks. Day mode checks only the
                // start date, and range mode also checks the end date against tomorrow and the
                // start.
                dialog.Validator = delegate {
                    if (report.SelectedIndex == 0 || period.SelectedIndex == 0) return true;
                    var a = dialog.DateValue(from, "Chybí počáteční datum.");
                    if (a == null) return false;
                    if (a.Value.Date > DateTime.Today.AddDays(1)) {
                        dialog.SetError(from, "Počáteční datum nesmí být příliš daleko v budoucnosti.");
                        return false;
                    }
                    if (period.SelectedIndex == 1) {
                        var b = dialog.DateValue(to, "Chybí konec období.");
                        if (b == null) return false;
                        if (b.Value.Date > DateTime.Today.AddDays(1)) {
                            dialog.SetError(to, "Konec období nesmí být příliš daleko v budoucnosti.");
                            return false;
                        }
                        if (b.Value.Date < a.Value.Date) {
                            dialog.SetError(to, "Konec je před začátkem.");
                            return false;
                        }
                    }
                    return true;
                };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var customer = report.SelectedIndex == 0 ? null : customers[report.SelectedIndex - 1];
                if (customer != null && period.SelectedIndex == 2) {
                    // The date is formatted with the invariant culture as yyyy-MM-dd so it
                    // compares exactly with the JobLine.date strings. Day mode ignores the
                    // outstanding checkbox.
                    string date = from.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    PreviewPickedJobs(customer, customer.lines.Where(x => x.date == date), "Den · " + from.Value.ToString("d. M. yyyy"));
                    return;
                }
                // The date range reaches JobsReport only for a single customer in range mode. The
                // summary and whole-history reports get nulls, while outstanding.Checked is always
                // passed.
                bool jobPeriod = customer != null && period.SelectedIndex == 1;
                var preview = new JobsReport(P.name, jobs, customer,
                    jobPeriod ? (DateTime?)from.Value.Date : null, jobPeriod ? (DateTime?)to.Value.Date : null, outstanding.Checked);
                PreviewJobs(preview, customer == null ? P.name + " - souhrn zakázek" : customer.name + " - přehled prací a úhrad");
            }
        }
        /// <summary>
        /// The guard is repeated because this can be called on its own. The items are materialized
        /// once, and an empty selection shows a message instead of a preview. JobsReport gets the
        /// explicit line list and caption, no range, and outstanding off.
        /// </summary>
        private void PreviewPickedJobs(JobCustomer customer, IEnumerable<JobLine> items, string caption) {
            if (!HasProject || P.locked || P.jobs == null) return;
            var selected = items.ToList();
            if (selected.Count == 0) { MessageBox.Show(this, "Ve výběru nejsou žádné položky.", "Výpis zakázek"); return; }
            var preview = new JobsReport(P.name, P.jobs, customer, null, null, false, selected, caption);
            PreviewJobs(preview, customer.name + " - výpis položek");
        }
        /// <summary>
        /// Shows a modal A4 preview of at most 1000×960, shrunk to the screen's working area minus
        /// 48. Pages are rendered one at a time on demand, and only the current image is kept. The
        /// previous image is disposed before it is replaced, and the last one in finally after the
        /// dialog closes.
        /// </summary>
        private void PreviewJobs(IPagedReport report, string title) {
            var workArea = Screen.FromControl(this).WorkingArea;
            using (var preview = new Form {
                Text = "Náhled A4 · " + title,
                Width = Math.Min(1000, workArea.Width - 48),
                Height = Math.Min(960, workArea.Height - 48),
                StartPosition = FormStartPosition.CenterParent, Padding = new Padding(16),
                BackColor = Canvas, Icon = this.Icon
            }) {
                var picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Canvas };
                var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(0, 7, 0, 0), WrapContents = false, BackColor = Canvas };
                var number = L(string.Empty, 10, Muted); number.Width = 112; number.Height = 42;
                int currentPage = 0;
                // showPage is declared as null first so the button delegates can capture it. It is
                // assigned before the form is shown, so no click can reach the null.
                Action showPage = null;
                var previous = B("← Předchozí", 122, delegate() { currentPage--; showPage(); }, false);
                var next = B("Další →", 112, delegate() { currentPage++; showPage(); }, false);
                showPage = delegate() {
                    // Clamps the page to 0..PageCount-1, and the inner Math.Max keeps the upper
                    // bound at 0 when there are no pages. For example, with PageCount 3 a
                    // currentPage of 5 becomes 2.
                    currentPage = Math.Max(0, Math.Min(currentPage, Math.Max(0, report.PageCount - 1)));
                    if (picture.Image != null) picture.Image.Dispose();
                    picture.Image = report.Render(currentPage);
                    number.Text = "Strana " + (currentPage + 1) + " / " + report.PageCount;
                    // The navigation buttons are hidden at either end rather than disabled, so
                    // clicks never step outside the clamped range.
                    previous.Visible = currentPage > 0;
                    next.Visible = currentPage < report.PageCount - 1;
                };
                var save = B("Uložit PDF", 135, delegate() {
                    using (var dialog = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf",
                        FileName = new string((title + ".pdf").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) }) {
                        if (dialog.ShowDialog(preview) != DialogResult.OK) return;
                        report.SavePdf(dialog.FileName);
                        MessageBox.Show(preview, "Výpis byl uložen:\r\n" + dialog.FileName, "PDF vytvořeno");
                    }
                }, true);
                var print = B("Tisknout", 115, delegate() { PrintJobs(preview, report, title); }, false);
                bottom.Controls.AddRange(new Control[] { previous, next, number, save, print });
                preview.Controls.Add(picture); preview.Controls.Add(bottom); showPage(); Theme.Apply(preview);
                // The attribute call needs preview.Handle, so it is made when the native window
                // handle is created.
                preview.HandleCreated += delegate(object ignored, EventArgs ignoredArguments) {
                    int corner = 2;
                    Theme.DwmSetWindowAttribute(preview.Handle, 33, ref corner, sizeof(int));
                };
                try { preview.ShowDialog(this); } finally { if (picture.Image != null) picture.Image.Dispose(); }
            }
        }
        /// <summary>
        /// Prints the report through a print dialog. After OK, it picks A4 if the printer offers
        /// it, forces portrait, and renders one page per PrintPage event using a page counter
        /// captured by the handler.
        /// </summary>
        private static void PrintJobs(Form owner, IPagedReport report, string title) {
            using (var document = new PrintDocument { DocumentName = title })
            using (var dialog = new PrintDialog { Document = document, UseEXDialog = true }) {
                if (dialog.ShowDialog(owner) != DialogResult.OK) return;
                // FirstOrDefault gives null when the printer lists no A4 size. In that case the
                // printer's default paper size stays.
                var a4 = document.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(x => x.Kind == PaperKind.A4);
                if (a4 != null) document.DefaultPageSettings.PaperSize = a4;
                document.DefaultPageSettings.Landscape = false;
                int page = 0;
                document.PrintPage += delegate(object ignored, PrintPageEventArgs e) {
                    // Each page is rendered to fit the full page bounds, and printing continues
                    // while page < Pages. The page image is disposed once drawn.
                    using (var image = report.Render(page)) e.Graphics.DrawImage(image, e.PageBounds);
                    page++; e.HasMorePages = page < report.PageCount;
                };
                document.Print();
            }
        }
        /// <summary>
        /// True outside the "jobs" workspace when a project with jobs is selected. Edits then go to
        /// that project's jobs; otherwise they go to the database-wide module.
        /// </summary>
        private bool ProjectJobs { get { return workspace != "jobs" && HasProject && P.jobs != null; } }
        private JobsWorkspace ActiveJobs { get { return ProjectJobs ? P.jobs : store.Db.jobs; } }
        /// <summary>
        /// Changes the clone's workspace chosen by the same ProjectJobs test as ActiveJobs, and
        /// optionally the billing settings. It then raises the database version to at least 6,
        /// saves and refreshes. If a delegate throws, nothing is saved.
        /// </summary>
        private void SaveJobs(Action<JobsWorkspace> change, Action<BillingSettings> changeBilling = null) {
            var db = Logic.Clone(store.Db);
            change(ProjectJobs ? Selected(db).jobs : db.jobs);
            if (changeBilling != null) changeBilling(db.billing);
            db.version = Math.Max(db.version, 6); store.Save(db); RefreshAll();
        }
        /// <summary>
        /// The name defaults to the module title only when the database-wide module already holds
        /// customers or presets. Only then is the move checkbox offered, ticked by default. After
        /// OK the new project is selected, the customer selection is cleared and the overview
        /// workspace is shown.
        /// </summary>
        private void CreateJobsProject() {
            var current = store.Db.jobs;
            using (var dialog = new EditDialog("Nový projekt Zakázky", 620)) {
                var name = dialog.TextField("Název projektu", current.customers.Count > 0 || current.presets.Count > 0 ? current.title : "Zakázky");
                name.MaxLength = 64;
                CheckBox move = current.customers.Count > 0 || current.presets.Count > 0
                    ? dialog.Check("Přesunout dřívější zákazníky, položky a předvolby", true) : null;
                dialog.Validator = delegate {
                    if (!string.IsNullOrWhiteSpace(name.Text)) return true;
                    dialog.SetError(name, "Zadej název projektu."); return false;
                };
                dialog.ProjectDesign("Nový projekt Zakázky", "Zákazníci, odvedená práce, materiál a úhrady.");
                // The height is capped at the working area minus 48 so the dialog fits smaller
                // screens.
                dialog.Height = Math.Min(470, Screen.FromControl(this).WorkingArea.Height - 48);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var db = Logic.Clone(store.Db);
                string title = name.Text.Trim();
                var project = Logic.NewNamedProject(title, "personal", db.profileName, "", 0, "");
                project.jobs = new JobsWorkspace { enabled = true, title = title };
                if (move != null && move.Checked) {
                    // The lists are handed over from the clone, and the module is replaced with an
                    // empty JobsWorkspace. After saving, the moved customers and presets exist
                    // only in the new project.
                    project.jobs.customers = db.jobs.customers; project.jobs.presets = db.jobs.presets;
                    db.jobs = new JobsWorkspace();
                }
                // When Logic.Placeholder(db) holds, the project list is emptied so the new project
                // replaces it.
                if (Logic.Placeholder(db)) db.projects.Clear();
                db.projects.Add(project); db.selected = project.id; store.Save(db); jobCustomerId = null; workspace = "overview"; RefreshAll();
            }
        }
        private void EditJobsProject() {
            using (var dialog = new EditDialog("Upravit název", 620)) {
                var name = dialog.TextField("Název projektu", P.name);
                name.MaxLength = 64;
                dialog.DeleteButton("Smazat projekt");
                dialog.Validator = delegate {
                    if (!string.IsNullOrWhiteSpace(name.Text)) return true;
                    dialog.SetError(name, "Zadej název projektu."); return false;
                };
                dialog.ProjectDesign("Název zakázek", "Název se zobrazí v přehledu i v seznamu projektů.");
                dialog.Height = Math.Min(405, Screen.FromControl(this).WorkingArea.Height - 48);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Deleting goes to DeleteSelectedProject without saving the edited name. Otherwise
                // the project name and its jobs title get the same trimmed text.
                if (dialog.Action == "delete") { DeleteSelectedProject(); return; }
                var db = Logic.Clone(store.Db); var p = Selected(db);
                p.name = p.jobs.title = name.Text.Trim();
                store.Save(db); RefreshAll();
            }
        }
        private void ConfigureJobs() {
            using (var dialog = new EditDialog("Modul Zakázky", 560)) {
                dialog.Height = 400;
                var enabled = dialog.Check("Zobrazit modul v levém menu", store.Db.jobs.enabled);
                var title = dialog.TextField("Název přehledu", store.Db.jobs.title);
                title.MaxLength = 64;
                dialog.Info("Po vypnutí se modul skryje. Zákazníci, položky a úhrady zůstanou uložené.");
                dialog.Validator = delegate {
                    if (!string.IsNullOrWhiteSpace(title.Text)) return true;
                    dialog.SetError(title, "Zadej název přehledu."); return false;
                };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Turning the module off while it is being shown switches the workspace to the
                // profile page, so no hidden view stays open.
                if (!enabled.Checked && workspace == "jobs") workspace = "profile";
                // Saved to the database-wide module directly: from the profile page SaveJobs would
                // target the selected project's jobs.
                var db = Logic.Clone(store.Db); db.jobs.enabled = enabled.Checked; db.jobs.title = title.Text.Trim();
                db.version = Math.Max(db.version, 6); store.Save(db); RefreshAll();
            }
        }
        /// <summary>
        /// One dialog serves new customers (optionally prefilled from an address-book contact) and
        /// existing ones. Billing address, due days, pinning and address-book options appear only
        /// when ProjectJobs holds; otherwise only the name and rates are shown. The Validator
        /// parses the input into captured locals that the SaveJobs delegates read after OK.
        /// </summary>
        private void EditJobCustomer(JobCustomer customer, BillingContact contact = null) {
            using (var dialog = new EditDialog(customer == null ? "Nový zákazník" : "Upravit zákazníka", 550)) {
                dialog.Height = 415;
                var name = dialog.TextField("Jméno nebo firma", customer != null ? customer.name : contact != null ? contact.party.name : "");
                name.MaxLength = 100;
                bool hasBilling = ProjectJobs;
                CheckBox ownRate = hasBilling ? dialog.Check("Použít vlastní hodinovou sazbu", customer != null && customer.rate > 0) : null;
                // A new customer starts with the billing default rate in a project, or 0
                // otherwise. An existing one gets JobHourlyRate, which falls back to the default
                // for a project customer without its own rate.
                long rate = customer == null ? (hasBilling ? store.Db.billing.defaultHourlyRate : 0L) : JobHourlyRate(customer);
                var hourly = dialog.TextField(hasBilling ? "Hodinová sazba bez DPH (Kč)" : "Výchozí hodinová sazba bez DPH (Kč)",
                    rate == 0 ? "" : Logic.DecimalText(rate));
                if (ownRate != null) {
                    // custom keeps the user's own rate text while the box is unticked. Unticking
                    // saves the current text and shows the default, read-only; ticking restores
                    // it. For example, with "500" typed, unticking shows the default and ticking
                    // brings "500" back.
                    string custom = hourly.Text;
                    Action updateRate = delegate() {
                        hourly.Enabled = ownRate.Checked;
                        if (!ownRate.Checked) hourly.Text = Logic.DecimalText(store.Db.billing.defaultHourlyRate);
                        else hourly.Text = custom;
                    };
                    ownRate.CheckedChanged += delegate { if (!ownRate.Checked) custom = hourly.Text; updateRate(); };
                    updateRate();
                }
                var rateEur = dialog.TextField("Vlastní hodinová sazba bez DPH (€, volitelné)", customer != null && customer.rateEur != 0 ? Logic.DecimalText(customer.rateEur) : "");
                var p = customer != null ? customer.billing : (contact != null ? contact.party : new BillingParty());
                // When an existing customer's billing name is non-empty and differs from the
                // customer name, null is passed to BillingFields in place of the name field.
                bool distinctBilling = customer != null && p.name != "" && p.name != customer.name;
                var readBilling = hasBilling ? BillingFields(dialog, p, "", distinctBilling ? null : name, null, null, false) : null;
                var due = hasBilling ? dialog.TextField("Splatnost ve dnech", (customer != null ? customer.dueDays : (contact != null ? contact.dueDays : 14)).ToString()) : null;
                // A contact whose id equals the customer id counts as linked. The checkbox then
                // offers to update it, ticked by default, and for a new customer saving to the
                // address book is ticked by default. No checkbox appears when the dialog was
                // opened from a contact.
                bool refreshContact = customer != null && store.Db.billing.contacts.Any(x => x.id == customer.id);
                var saveContact = hasBilling && contact == null ? dialog.Check(refreshContact ? "Aktualizovat také kontakt v adresáři" : "Uložit zákazníka také do adresáře", customer == null || refreshContact) : null;
                var pinned = hasBilling ? dialog.Check("Připnout do rychlého přístupu", customer != null && customer.pinned) : null;
                BillingParty billing = null; int days = 14; long hourlyRate = 0, hourlyRateEur = 0;
                if (hasBilling) {
                    dialog.ProjectDesign(customer == null ? "Nový zákazník" : "Upravit zákazníka", "Pro evidenci stačí jméno. Pro vystavení faktury doplň fakturační adresu.");
                } else dialog.Info("Sazba se předvyplní u nové práce na čas. Prázdné pole znamená, že ji zadáš při zápisu práce.");
                // Removal is offered only for an existing customer that has no job lines.
                if (customer != null && customer.lines.Count == 0) dialog.DeleteButton("Odebrat zákazníka");
                dialog.Validator = delegate {
                    if (string.IsNullOrWhiteSpace(name.Text)) { dialog.SetError(name, "Zadej jméno zákazníka."); return false; }
                    // Without billing, an empty rate means 0, and negative or unparsable koruna or
                    // euro rates are rejected.
                    if (!hasBilling) {
                        if (string.IsNullOrWhiteSpace(hourly.Text)) hourlyRate = 0;
                        else if (!Logic.TryMoney(hourly.Text, out hourlyRate) || hourlyRate < 0) {
                            dialog.SetError(hourly, "Hodinová sazba nemůže být záporná."); return false;
                        }
                        if (string.IsNullOrWhiteSpace(rateEur.Text)) hourlyRateEur = 0;
                        else if (!TryEuro(rateEur.Text, out hourlyRateEur) || hourlyRateEur < 0) {
                            dialog.SetError(rateEur, "Vlastní euro sazba nemůže být záporná."); return false;
                        }
                        rate = hourlyRate;
                        return true;
                    }
                    // Due days must be plain digits, since NumberStyles.None rejects signs,
                    // decimals and separators, and must be at least 1. A null from readBilling
                    // means the billing fields failed validation.
                    if (string.IsNullOrWhiteSpace(due.Text)) { dialog.SetError(due, "Zadej splatnost faktury."); return false; }
                    if (!int.TryParse(due.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out days) || days < 1) { dialog.SetError(due, "Splatnost musí být celé číslo alespoň 1."); return false; }
                    if ((billing = readBilling()) == null) return false;
                    // An empty rate field gives 0 when the own rate is ticked, and the billing
                    // default otherwise. A typed own rate must be above 0.
                    if (string.IsNullOrWhiteSpace(hourly.Text)) hourlyRate = ownRate != null && ownRate.Checked ? 0 : store.Db.billing.defaultHourlyRate;
                    else if (!Logic.TryMoney(hourly.Text, out hourlyRate)) { dialog.SetError(hourly, "Zadej platnou hodinovou sazbu v Kč."); return false; }
                    else if (ownRate != null && ownRate.Checked && hourlyRate <= 0) { dialog.SetError(hourly, "Vlastní sazba musí být větší než 0 Kč."); return false; }
                    if (string.IsNullOrWhiteSpace(rateEur.Text)) hourlyRateEur = 0;
                    else if (!TryEuro(rateEur.Text, out hourlyRateEur) || hourlyRateEur < 0) { dialog.SetError(rateEur, "Vlastní euro sazba nemůže být záporná."); return false; }
                    return true;
                };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // An existing customer keeps its id. A new one made from a contact takes the
                // contact's id unless an active customer already has it; otherwise it gets a fresh
                // JobCustomer id. A shared id is what links the customer to its address-book
                // contact.
                string id = customer == null ? ((contact != null && !ActiveJobs.customers.Any(x => x.id == contact.id)) ? contact.id : new JobCustomer().id) : customer.id;
                jobCustomerId = dialog.Action == "delete" ? null : id;
                SaveJobs(delegate(JobsWorkspace work) {
                    var target = work.customers.FirstOrDefault(x => x.id == id) ?? new JobCustomer { id = id };
                    // In a project with the own rate unticked, both rates are stored as 0, so
                    // JobHourlyRate later falls back to the current billing default.
                    target.name = name.Text.Trim(); target.rate = hasBilling && ownRate != null && !ownRate.Checked ? 0 : hourlyRate;
                    target.rateEur = hasBilling && ownRate != null && !ownRate.Checked ? 0 : hourlyRateEur;
                    // On delete the customer is removed and nothing else changes. A target created
                    // fresh here is not in the list, so the removal does nothing.
                    if (dialog.Action == "delete") { work.customers.Remove(target); return; }
                    if (hasBilling) {
                        target.billing = billing; target.dueDays = days;
                        target.pinned = pinned.Checked;
                        // Other customers with matching billing details or the same name (ignoring
                        // case) are dropped, so the edited one becomes the only entry for that
                        // party; one with recorded lines or invoices stays, so no work is lost.
                        work.customers.RemoveAll(x => x.id != target.id && x.lines.Count == 0 && x.invoices.Count == 0 && Logic.BillingMatch(x.billing, target.billing));
                    }
                    // In both modes, another customer with the same name, ignoring case, is
                    // dropped only if it has no lines and no invoices.
                    work.customers.RemoveAll(x => x.id != target.id && x.lines.Count == 0 && x.invoices.Count == 0 && x.name.Equals(target.name, StringComparison.CurrentCultureIgnoreCase));
                    // Only a new customer is appended, since an existing target is already in the
                    // list. The list is then kept sorted by name, ignoring case.
                    if (customer == null) work.customers.Add(target);
                    work.customers = work.customers.OrderBy(x => x.name, StringComparer.CurrentCultureIgnoreCase).ToList();
                }, delegate(BillingSettings settings) {
                    // Contacts with matching billing details but another id are removed even when
                    // saving to the address book is unticked. The contact with this id is then
                    // updated or added when the checkbox is ticked or absent, and the list is
                    // sorted by party name.
                    if (!hasBilling || dialog.Action == "delete") return;
                    settings.contacts.RemoveAll(x => x.id != id && Logic.BillingMatch(x.party, billing));
                    var oldContact = settings.contacts.FirstOrDefault(x => x.id == id);
                    if (saveContact == null || saveContact.Checked)
                        if (oldContact != null) { oldContact.party = billing; oldContact.dueDays = days; }
                        else settings.contacts.Add(new BillingContact { id = id, party = billing, dueDays = days });
                    settings.contacts = settings.contacts.OrderBy(x => x.party.name, StringComparer.CurrentCultureIgnoreCase).ToList();
                });
            }
        }
        /// <summary>
        /// The caption row above a dialog field, or a detached label when there is none.
        /// </summary>
        private static Control FieldCaption(Control input) {
            // An input wrapped in a FieldFrame is looked up through its frame. The caption is the
            // column-0 control one row above in the TableLayoutPanel. With no table, or in row 0,
            // a new Label is returned, so callers can set Enabled without null checks.
            Control host = input.Parent is FieldFrame ? input.Parent : input;
            var table = host.Parent as TableLayoutPanel;
            int row = table == null ? -1 : table.GetRow(host);
            return (row < 1 ? null : table.GetControlFromPosition(0, row - 1)) ?? new Label();
        }
        private static bool TryEuro(string text, out long value) { return Logic.TryMoney(text, "EUR", out value); }
        private long JobHourlyRate(JobCustomer customer) {
            // The customer's own rate is used when it is positive or when the module is not a
            // project's jobs. Otherwise the billing default applies. For example, rate 0 in a
            // project gives the default, while rate 0 in the database-wide module stays 0.
            return customer.rate > 0 || !ProjectJobs ? customer.rate : store.Db.billing.defaultHourlyRate;
        }
    }
}
