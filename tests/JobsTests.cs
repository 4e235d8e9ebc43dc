/*
 * Exercises the jobs module by calling MainWindow's private dialog methods through reflection and
 * answering the dialogs they open with queued handlers. Open seeds a selected jobs project, a
 * supplier with an account number and one customer with a CZK hourly line and a EUR material line,
 * then shows the window. Db, Jobs and Alfa read the store again on each call, so checks see saved
 * state instead of stale references. Clicks are posted with BeginInvoke, so a button that opens a
 * modal dialog returns at once. Amounts are in hundredths, so 600 Kč is 60000.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GarteFen;
using Xunit;
using static Ui;

// Job 9 (Zakázky), driven through the main window's dialogs.
[Collection("Profiles")]
public class JobsTests
{
    /// <summary>
    /// Lets reflection reach private and static members of MainWindow.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Unwraps the reflection wrapper so Assert.Throws&lt;Exception&gt; sees the exact exception
    /// type the method threw.
    /// </summary>
    static object Call(MainWindow w, string name, params object[] args) { try { return typeof(MainWindow).GetMethod(name, Any).Invoke(w, args); } catch (TargetInvocationException e) { throw e.InnerException; } }
    /// <summary>
    /// Invoice numbers are the year followed by a four-digit counter, as the checks on 0001 and
    /// 0002 show.
    /// </summary>
    static string Year => DateTime.Today.Year.ToString();

    // Selected jobs project, supplier, customer Alfa: 2:30 h × 600 Kč and 3 × 12,50 €.
    static MainWindow Open(Action<Database> change = null)
    {
        LocalAccounts.Current = null;
        var store = Seeded("", d => {
            var p = Logic.NewNamedProject("Zakázky", "personal", d.profileName, "", 0, "");
            p.jobs = new JobsWorkspace { enabled = true, title = "Zakázky" };
            p.jobs.customers.Add(new JobCustomer { name = "Alfa s.r.o.", billing = new BillingParty { name = "Alfa s.r.o.", address = "Dlouhá 5, Brno" }, lines = {
                new JobLine { date = DateTime.Today.ToString("yyyy-MM-dd"), kind = "hourly", description = "Montáž", minutes = 150, price = 60000 },
                new JobLine { date = DateTime.Today.ToString("yyyy-MM-dd"), kind = "material", description = "Kabely", quantity = 3, price = 1250, currency = "EUR" } } });
            d.projects.Add(p); d.selected = p.id; d.version = Math.Max(d.version, 6);
            d.billing.supplier = new BillingParty { name = "Boris Novák", address = "Hlavní 1, Praha" };
            // The account number is normalised before it is stored; the payment payload later
            // shows it in IBAN form.
            d.billing.iban = BillingAccount.Normalize("19-2000145399/0800");
            change?.Invoke(d);
        });
        // The window is shown before it is returned because the tests read and click its controls.
        var w = new MainWindow(store); w.Show(); return w;
    }
    /// <summary>
    /// Reads the private store field on every call; a Save replaces store.Db, so a reference held
    /// from before would go stale.
    /// </summary>
    static Database Db(MainWindow w) => Get<Store>(w, "store").Db;
    static JobsWorkspace Jobs(MainWindow w) => Db(w).projects.Single(p => p.jobs != null).jobs;
    static JobCustomer Alfa(MainWindow w) => Jobs(w).customers.Single(c => c.name == "Alfa s.r.o.");

    // Answers the windows the program opens, in order (Ui.Answer), looking every 120 ms.
    static Ui.Answers Answer(params Func<Form, bool>[] steps) => Ui.Answer(120, steps);
    // Posted clicks: a click that opens a modal window does not hold up the next step.
    static void Click(Form f, IButtonControl b) => f.BeginInvoke((Action)b.PerformClick);
    /// <summary>
    /// Matches the exact title, lets the caller fill fields, then posts a click on the accept
    /// button.
    /// </summary>
    static Func<Form, bool> Accept(string title, Action<Form> fill = null) => f => { if (f.Text != title) return false; fill?.Invoke(f); Click(f, f.AcceptButton); return true; };
    /// <summary>
    /// Matches a title prefix and a button caption with &amp; mnemonic markers removed; returning
    /// false while either is missing lets the handler try again on a later poll.
    /// </summary>
    static Func<Form, bool> Press(string title, string button) => f => { var b = All(f).OfType<Button>().FirstOrDefault(x => x.Text.Replace("&", "") == button); if (!f.Text.StartsWith(title) || b == null) return false; Click(f, b); return true; };
    /// <summary>
    /// Reports the preview title to the caller, then closes the preview.
    /// </summary>
    static Func<Form, bool> ClosePreview(Action<string> title = null) => f => { if (!f.Text.StartsWith("Náhled A4")) return false; title?.Invoke(f.Text); f.Close(); return true; };
    /// <summary>
    /// Only visible boxes outside date pickers, so the indexes count just the dialog's own fields.
    /// </summary>
    static TextBox[] Boxes(Form f) => All(f).OfType<TextBox>().Where(t => !(t.Parent is EditableDate) && t.Visible).ToArray();

    [Fact]
    public void JobLineAndPresetAreSavedThroughTheirDialogs()
    {
        using (var w = Open())
        {
            // The combo choices give the fixed kind, and the third box is the price; 2500 must be
            // stored as 250000.
            using (Answer(Accept("Přidat položku zakázky", f => {
                var combos = All(f).OfType<ComboBox>().ToArray(); combos[0].SelectedIndex = 0; combos[1].SelectedIndex = 1;
                var b = Boxes(f); b[0].Text = "Konfigurace"; b[2].Text = "2500"; })))
                Call(w, "EditJobLine", Alfa(w), null, false, null);
            var line = Alfa(w).lines.Single(l => l.description == "Konfigurace");
            // The typed 2500 came back as 250000, so the dialog stores hundredths.
            Assert.Equal("fixed", line.kind); Assert.Equal(250000, line.price);
            using (Answer(Accept("Nová předvolba", f => { var b = Boxes(f); b[0].Text = "Revize"; b[1].Text = "900"; All(f).OfType<ComboBox>().ToArray()[1].SelectedIndex = 0; })))
                Call(w, "EditJobPreset", new object[] { null });
            var preset = Jobs(w).presets.Single();
            // Index 0 of the second combo gave the material kind, and 900 became 90000.
            Assert.Equal("Revize", preset.name); Assert.Equal("material", preset.kind); Assert.Equal(90000, preset.price);
            // Editing the preset changes the stored copy, not only the one on screen.
            using (Answer(Accept("Upravit předvolbu", f => Boxes(f)[1].Text = "950")))
                Call(w, "EditJobPreset", preset);
            // The presets are read from the store again to prove the edit reached the stored data.
            Assert.Equal(95000, Jobs(w).presets.Single().price);
        }
    }

    [Fact]
    public void IssuedInvoiceCarriesTheQrPaymentIsRecordedAndDeletedNumbersAreNotReused()
    {
        using (var w = Open())
        {
            string shown = null;
            // Accepting the draft opens the A4 preview, whose title is captured before it is
            // closed.
            using (Answer(Accept("Koncept faktury"), ClosePreview(t => shown = t)))
                Call(w, "CreateInvoice", Alfa(w), Alfa(w).lines.Where(l => l.currency == "CZK").ToList(), false);
            var invoice = Alfa(w).invoices.Single();
            // The first invoice of the year gets counter 0001.
            Assert.Equal(Year + "0001", invoice.number); Assert.Equal("Náhled A4 · Faktura " + invoice.number, shown);
            // The payment payload holds the account, the amount 1500.00 derived from 150000
            // hundredths, the currency and the invoice number as variable symbol.
            Assert.Equal("SPD*1.0*ACC:CZ6508000000192000145399*AM:1500.00*CC:CZK*X-VS:" + invoice.number, invoice.PaymentPayload());
            // A billed line is refused on a second invoice.
            Assert.Throws<Exception>(() => Call(w, "CreateInvoice", Alfa(w), Alfa(w).lines.Where(l => l.currency == "CZK").ToList(), false));
            // In the invoice list, the payment button is pressed and its dialog accepted, then the
            // list is closed with Hotovo.
            using (Answer(Press("Vystavené faktury", "Zapsat úhradu faktury"), Accept("Zapsat úhradu faktury"), Press("Vystavené faktury", "Hotovo")))
                Call(w, "OpenInvoices", null, invoice.number);
            // InvoicePaid returns the recorded payment, which equals the full total.
            Assert.Equal(150000, (long)Call(w, "InvoicePaid", Alfa(w), Alfa(w).invoices.Single()));
            // The customer card's "Faktury (1)" lists the invoice also after a save without a redraw
            // (as the periodic backup's) replaced the customers in store.Db.
            Call(w, "OpenJobCustomer", Alfa(w)); Get<Store>(w, "store").Save(Db(w)); string listed = null;
            // Joins the texts of every control in the invoice list window, then closes it.
            using (Answer(f => { if (f.Text != "Vystavené faktury") return false; listed = string.Join("|", All(f).Select(c => c.Text)); f.Close(); return true; }))
                All(w).OfType<NiceButton>().Single(b => b.Text == "Faktury (1)").PerformClick();
            // The list shows the invoice number next to the customer name.
            Assert.Contains(invoice.number + " · Alfa s.r.o.", listed);
            // A second invoice (EUR) is deleted: its number goes to the deleted list and the next one skips it.
            using (Answer(Accept("Koncept faktury"), ClosePreview()))
                Call(w, "CreateInvoice", Alfa(w), Alfa(w).lines.Where(l => l.currency == "EUR").ToList(), false);
            // Deletes the invoice opened by number 0002.
            using (Answer(Press("Vystavené faktury", "Smazat fakturu")))
                Call(w, "OpenInvoices", null, Year + "0002");
            Assert.Equal(new[] { Year + "0002" }, Db(w).billing.deletedInvoiceNumbers);
            // Next returns 3: the counter goes above the deleted number, not back to it.
            Assert.Equal(3, JobInvoice.Next(Db(w), DateTime.Today));
            // The deleted invoice's lines no longer point at its number.
            Assert.DoesNotContain(Alfa(w).lines, l => l.invoiceNumber == Year + "0002");
        }
    }

    [Fact]
    public void UnbilledListOpensTheLineAndOneOffInvoiceKeepsItsBuyer()
    {
        using (var w = Open())
        {
            string montage = null;
            using (Answer(Accept("Nefakturované položky", f => {
                var grid = All(f).OfType<ThemedGrid>().Single(); var rows = grid.Rows.Cast<DataGridViewRow>();
                // Column 2 holds the description and column 3 the amount shown for it.
                montage = (string)rows.Single(r => (string)r.Cells[2].Value == "Montáž").Cells[3].Value;
                // Making the material row current and accepting opens that line in the main
                // window.
                grid.CurrentCell = rows.Single(r => (string)r.Cells[2].Value == "Kabely").Cells[0]; })))
                Call(w, "OpenUnbilledJobs");
            // The amount of 2:30 h × 600 Kč, not the rate.
            Assert.Equal(Logic.CashExact("CZK", 150000), montage);
            // The main window's private jobCustomerId now points at the line's customer.
            Assert.Equal(Alfa(w).id, typeof(MainWindow).GetField("jobCustomerId", Any).GetValue(w));
            // The main grid's current row carries the opened JobLine in its Tag.
            Assert.Equal("Kabely", ((JobLine)All(w).OfType<ThemedGrid>().Single().CurrentRow.Tag).description);
            using (Answer(Accept("Jednorázová faktura", f => {
                // Buyer name and address for the one-off invoice.
                var b = Boxes(f); b[0].Text = "Gama"; b[1].Text = "Nová 3, Plzeň";
                All(f).OfType<ComboBox>().Last().SelectedIndex = 0; All(f).OfType<CheckBox>().Last().Checked = true;
                // One row of quantity 2 at 450 gives a total of 900 Kč, stored as 90000.
                All(f).OfType<DataGridView>().Single().Rows.Add("Oprava PC", "2", "450"); }), Accept("Koncept faktury"), ClosePreview()))
                Call(w, "CreateStandaloneInvoice");
            // The one-off buyer is kept as a customer marked invoiceOnly.
            var gama = Jobs(w).customers.Single(c => c.invoiceOnly);
            Assert.Equal(90000, gama.invoices.Single().Total());
            Assert.Equal("Nová 3, Plzeň", gama.invoices.Single().buyer.address);
            // The buyer is also added to the billing contacts.
            Assert.Contains(Db(w).billing.contacts, c => c.party.name == "Gama");
        }
    }

    [Fact]
    public void RenamingACustomerLikeAnotherKeepsTheOtherCustomersWork()
    {
        // Beta has paid 2 000 Kč ahead, Alfa owes 1 500 Kč.
        using (var w = Open(d => d.projects.Single(p => p.jobs != null).jobs.customers.Add(new JobCustomer { name = "Beta", lines = {
            new JobLine { date = DateTime.Today.ToString("yyyy-MM-dd"), kind = "payment", description = "Záloha", price = 200000 } } })))
        {
            // The overview counts each customer's balance at zero at least: Beta's overpayment does not hide Alfa's debt.
            var tiles = All(w).OfType<RoundPanel>().Select(p => p.Controls.OfType<Label>().Select(l => l.Text).ToList());
            // The outstanding 1 500 Kč is shown in full; the 2 000 Kč paid ahead is not netted
            // against it.
            Assert.Contains(tiles, t => t.Contains("Zbývá uhradit") && t.Contains(Logic.CashExact("CZK", 150000)));
            // The second customer is renamed to a case variant of the first customer's name.
            using (Answer(Accept("Upravit zákazníka", f => Boxes(f)[0].Text = "alfa s.r.o.")))
                Call(w, "EditJobCustomer", Jobs(w).customers.Single(c => c.name == "Beta"), null);
            // The first customer keeps its own two lines; nothing was merged into or moved from
            // it.
            Assert.Equal(2, Alfa(w).lines.Count);
            // The new name is kept exactly as typed.
            Assert.Contains(Jobs(w).customers, c => c.name == "alfa s.r.o.");
        }
    }

    [Fact]
    public void JobsReportIsPreviewedAndSavedAsPdfFromTheSidebar()
    {
        using (var w = Open())
        {
            // A unique temp file name, so parallel or earlier runs cannot collide.
            var pdf = Path.Combine(Path.GetTempPath(), "vypis-" + Guid.NewGuid().ToString("N") + ".pdf");
            // The third handler fills the save dialog's editable name combo and presses its Save
            // button, whose caption follows the system language.
            using (Answer(Accept("Výpis zakázek"), Press("Náhled A4", "Uložit PDF"),
                f => { var name = All(f).OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown); var go = All(f).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == "Save"); if (name == null || go == null) return false; name.Text = pdf; Click(f, go); return true; },
                Press("PDF vytvořeno", "OK"), ClosePreview()))
                Call(w, "LeftNav", "pdf");
            Assert.True(File.Exists(pdf));
            var text = File.ReadAllText(pdf, System.Text.Encoding.ASCII);
            // The pattern counts page objects but not the /Pages tree node; the seeded CZK and EUR
            // lines give two pages.
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(text, "/Type\\s*/Page[^s]").Count); // one page per currency
        }
    }

    [Fact]
    public void ModuleSettingsAndAJobsProjectTakeOverTheOlderCustomers()
    {
        // The profile-level jobs module is on and already holds an older customer.
        using (var w = Open(d => { d.jobs.enabled = true; d.jobs.customers.Add(new JobCustomer { name = "Starý" }); }))
        {
            Call(w, "LeftNav", "jobs");
            using (Answer(Accept("Modul Zakázky", f => Boxes(f)[0].Text = "Moje zakázky")))
                All(w).OfType<NiceButton>().First(b => b.Text == "Nastavit přehled").PerformClick();
            Assert.Equal("Moje zakázky", Db(w).jobs.title);
            // Creating a jobs project moves the profile-level customers into it, leaving the
            // profile list empty.
            using (Answer(Accept("Nový projekt Zakázky"))) Call(w, "CreateJobsProject");
            var moved = Db(w).projects.Single(p => p.id == Db(w).selected).jobs;
            Assert.Equal("Starý", moved.customers.Single().name); Assert.Empty(Db(w).jobs.customers);
        }
    }

    [Fact]
    public void KindCodesAreTheOnesLinesAccept()
    {
        // JobKinds is read by reflection; Validate throwing for any kind fails the test.
        foreach (var kind in (string[])typeof(MainWindow).GetField("JobKinds", Any).GetValue(null))
            new JobLine { date = "2026-01-05", kind = kind, description = "x", minutes = 60, price = 100 }.Validate();
    }

    [Fact]
    public void NumbersPaymentsAndPayloadFollowTheRules()
    {
        // Seed data with number 0004 deleted and 0002 released.
        var d = Logic.Seed();
        d.billing.deletedInvoiceNumbers.Add("20260004"); d.billing.releasedInvoiceNumbers.Add("20260002");
        Assert.Equal(2, JobInvoice.Next(d, new DateTime(2026, 3, 1)));   // a released number is reused first
        d.billing.releasedInvoiceNumbers.Clear();
        Assert.Equal(5, JobInvoice.Next(d, new DateTime(2026, 3, 1)));   // never below a deleted one
        var line = new JobLine { date = "2026-03-01", kind = "fixed", description = "Práce", price = 10000 };
        // A minimal valid invoice with one fixed line of 100 Kč.
        var invoice = new JobInvoice { number = "20260005", issued = "2026-03-01", due = "2026-03-15", supply = "2026-03-01", iban = "CZ6508000000192000145399", supplier = new BillingParty { name = "A", address = "B" }, buyer = new BillingParty { name = "C", address = "D" }, lines = { line } };
        invoice.Validate(true);
        // A cash invoice has no payment payload.
        invoice.paymentMethod = "cash"; Assert.Equal("", invoice.PaymentPayload());
        invoice.number = "20250005"; Assert.Throws<Exception>(() => invoice.Validate(true));   // number from another year
        invoice.number = "20260005";
        // A linked payment of 10001 exceeds the 10000 invoice total by one hundredth.
        var customer = new JobCustomer { name = "C", billing = invoice.buyer, lines = { line, new JobLine { date = "2026-03-02", kind = "payment", description = "Úhrada", price = 10001, invoiceNumber = "20260005" } }, invoices = { invoice } };
        var jobs = new JobsWorkspace { customers = { customer } };
        Assert.Throws<Exception>(() => jobs.Validate());   // overpaid
        // A payment equal to the total passes validation.
        customer.lines[1].price = 10000; jobs.Validate();
        customer.invoiceOnly = true; customer.invoices.Clear(); Assert.Throws<Exception>(() => jobs.Validate());   // a one-off buyer needs its invoice
    }
}
