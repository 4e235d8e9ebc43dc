/*
 * Runs the invoice workflow on the main window: building a one-off invoice from typed lines,
 * issuing an invoice from picked customer lines through a draft dialog, completing a missing
 * billing address, listing unbilled lines, adding an invoice register panel, and viewing, paying
 * or deleting issued invoices. CreateStandaloneInvoice collects a buyer and lines and hands them
 * to CreateInvoice. CreateInvoice checks currency, kind, billed state, supplier, address and VAT
 * before it shows the draft. Changes are written through SaveJobs with two callbacks: one edits
 * the jobs workspace copy and the other the billing settings. Billed state is not stored as a
 * flag: a line is billed when any invoice of its customer holds a line with the same id, and
 * payments are "payment" lines tied to an invoice by invoiceNumber.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GarteFen {
 public partial class MainWindow : Form {
  /// <summary>
  /// The supplier must be complete before anything else is asked. If it is not, the supplier editor
  /// opens, and the method gives up when the supplier is still incomplete afterwards.
  /// </summary>
  void CreateStandaloneInvoice() {
   var settings = store.Db.billing;
   if (!InvoiceSupplierReady(settings)) {
    EditBillingSupplier(true);
    // The store is read again so that the second check sees the current settings rather than the
    // reference taken before the editor ran.
    settings = store.Db.billing;
    if (!InvoiceSupplierReady(settings)) return;
   }
   // Contacts are sorted by name, ignoring case, under the current culture. Picker entry i+1 is
   // contacts[i], because entry 0 is manual entry.
   var contacts = settings.contacts.OrderBy(c => c.party.name, StringComparer.CurrentCultureIgnoreCase).ToArray();
   // invoiceOnly marks a one-off buyer: OpenUnbilledJobs skips such customers, and deleting the
   // invoice removes the customer.
   var customer = new JobCustomer { invoiceOnly = true };
   string invoiceCurrency = "CZK";
   bool saveContact = false;
   using (var d = new EditDialog("Jednorázová faktura", 760)) {
    // With an empty directory there is no picker. Each label is the name, followed by " · " and
    // the ičo when the ičo is not empty.
    var picker = contacts.Length == 0 ? null : d.Choice("Odběratel", new[] { "Zadat odběratele ručně" }.Concat(contacts.Select(c => c.party.name + (c.party.ico == "" ? "" : " · " + c.party.ico))).ToArray(), 0, false);
    var read = BillingFields(d, new BillingParty(), "", null, picker, contacts, true);
    var currency = d.Choice("Měna faktury", new[] { "CZK", "EUR" }, -1, true);
    var remember = d.Check("Uložit nového odběratele do adresáře", false);
    // A name is required only for a manually entered buyer, because a picked contact supplies its
    // own party.
    var manualBuyer = new Func<bool>(() => picker == null || picker.SelectedIndex == 0);
    var grid = new DataGridView {
     AllowUserToAddRows = true,
     AllowUserToDeleteRows = true,
     RowHeadersVisible = false,
     BorderStyle = BorderStyle.None,
     AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
     ColumnHeadersHeight = 32,
     ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
     RowTemplate = { Height = 34 },
     EditMode = DataGridViewEditMode.EditOnEnter
    };
    var headers = new[] { "Popis", "Množství", "Cena za jednotku", "DPH (%)" };
    var widths = new[] { 48f, 14, 24, 14 };
    for (int i = 0; i < headers.Length; i++) grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = headers[i], FillWeight = widths[i], SortMode = DataGridViewColumnSortMode.NotSortable });
    // Choosing a currency moves focus on to the items grid.
    currency.SelectedIndexChanged += (a, b) => d.ActiveControl = grid;
    // The VAT column is shown only to VAT payers; non-payers get 0 on every line whatever the grid
    // holds.
    grid.Columns[3].Visible = settings.vatPayer;
    Theme.Apply(grid);
    d.AddExtra("Položky faktury", grid, 166);
    ((Control)d.AcceptButton).Text = "Pokračovat";
    d.Validator = delegate {
     // read() can return null. The name is checked only when manualBuyer() is true.
     if (read() == null || manualBuyer() && string.IsNullOrWhiteSpace(read().name)) { d.Fail("Zadej odběratele."); return false; }
     // With no currency chosen, the invoice is in CZK. JobLine.Clean runs in the same try, so
     // anything it throws is shown as the dialog error.
     try {
      invoiceCurrency = currency.SelectedItem == null ? "CZK" : currency.SelectedItem.ToString();
      // Each filled grid row becomes a material line: quantity (1 when blank) times the unit price,
      // VAT from the column for payers (the default rate when blank) and 0 for non-payers.
      Func<object, string> text = value => Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture).Trim();
      // Commas become dots and the text is parsed with only a decimal point allowed, so "1,5"
      // gives 1.5. A sign or thousands separator throws, and the catch below shows that as the
      // dialog error.
      Func<string, decimal> number = value => decimal.Parse(value.Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture);
      // The new-row placeholder and rows whose cells are all blank are skipped. For a VAT payer
      // with defaultVat 21, the row "Servis", "", "1500", "" becomes quantity 1, price
      // Logic.Money("1500") and vat 21.
      customer.lines = grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && r.Cells.Cast<DataGridViewCell>().Any(c => text(c.Value) != "")).Select(r => new JobLine {
       date = Iso(DateTime.Today), kind = "material", description = text(r.Cells[0].Value), currency = invoiceCurrency,
       quantity = text(r.Cells[1].Value) == "" ? 1 : number(text(r.Cells[1].Value)), price = Logic.Money(text(r.Cells[2].Value)),
       vat = !settings.vatPayer ? 0 : text(r.Cells[3].Value) == "" ? settings.defaultVat : number(text(r.Cells[3].Value).TrimEnd('%', ' '))
      }).ToList();
      JobLine.Clean(customer.lines);
     }
     catch (Exception ex) { d.Fail(ex.Message); return false; }
     // Checked after Clean, so rows that Clean removes do not count as items.
     if (!customer.lines.Any()) { d.Fail("Přidej alespoň jednu položku."); return false; }
     // The buyer is read once more on accept and becomes both the billing party and the customer
     // name.
     customer.billing = read();
     customer.name = customer.billing.name;
     // The checkbox value is taken only when the dialog is accepted.
     saveContact = remember.Checked;
     return true;
    };
    // Choosing a contact copies its party into the fields (BillingFields wires the picker).
    d.FitContentToScreen();
    if (d.ShowDialog(this) != DialogResult.OK) return;
   }
   // Runs after the dialog is disposed. The exceptions that CreateInvoice throws for mixed
   // currency, wrong VAT and similar cases reach this method's caller.
   CreateInvoice(customer, customer.lines, saveContact);
  }
  /// <summary>
  /// Returns without doing anything when ProjectJobs is false, P.locked is set or no line is
  /// picked. Every other refusal before the dialog is an exception whose message is meant for the
  /// user.
  /// </summary>
  void CreateInvoice(JobCustomer customer, List<JobLine> picked, bool saveContact = false) {
   if (!ProjectJobs || P.locked || picked.Count == 0) return;
   // The first line sets the invoice currency, so a CZK line picked together with an EUR line is
   // refused.
   string currency = picked[0].currency;
   if (picked.Any(l => l.currency != currency)) throw new Exception("Vyber položky v jedné měně. Pro CZK a EUR vystav samostatné faktury.");
   if (picked.Any(l => l.kind == "payment")) throw new Exception("Pro fakturu označ pouze práci a materiál. Přijatou úhradu můžeš přiřadit zvlášť.");
   // A line copied into any invoice of the customer is billed and blocks re-invoicing.
   if (picked.Any(l => IsBilled(customer, l.id))) throw new Exception("Některé položky už patří do vystavené faktury.");
   var settings = store.Db.billing;
   if (!InvoiceSupplierReady(settings)) {
    EditBillingSupplier(true);
    settings = store.Db.billing;
    if (!InvoiceSupplierReady(settings)) return;
   }
   // A missing buyer name or address opens CompleteInvoiceAddress. The customer is then fetched
   // again from ActiveJobs so that the draft uses the saved billing data; Single expects exactly
   // one customer with that id.
   if (string.IsNullOrWhiteSpace(customer.billing.name) || string.IsNullOrWhiteSpace(customer.billing.address)) {
    if (!CompleteInvoiceAddress(customer)) return;
    customer = ActiveJobs.customers.Single(c => c.id == customer.id);
   }
   // VAT payers need 21 or 12 percent, as JobInvoice.Validate demands. Non-payers need exactly 0. The
   // first line that breaks this is named in the error.
   var badVat = picked.FirstOrDefault(l => settings.vatPayer ? l.vat != 21m && l.vat != 12m : l.vat != 0);
   if (badVat != null) throw new Exception("Zkontroluj DPH u položky „" + badVat.description + "“. " + (settings.vatPayer ? "Uprav položku a vyber sazbu 21 % nebo 12 %." : "Dodavatel je nastavený jako neplátce DPH. Uprav položku na 0 % nebo oprav nastavení dodavatele."));
   var today = DateTime.Today;
   using (var d = new EditDialog("Koncept faktury", 660)) {
    d.AddExtra("", new Label { Text = "Koncept faktury", Font = new Font("Segoe UI", 22, FontStyle.Bold), ForeColor = Ink }, 42);
    d.SetFieldHeight(d.Info("Dodavatel · " + settings.supplier.name), 27);
    d.SetFieldHeight(d.Info("Odběratel · " + customer.billing.name), 27);
    // Shows the number of picked lines and the sum of their gross amounts in the invoice currency.
    d.SetFieldHeight(d.Info(picked.Count + " položek · " + Logic.CashExact(currency, picked.Sum(l => l.Gross()))), 27);
    var issue = d.DateField("Datum vystavení", Iso(today));
    // The due date defaults to today plus the customer's dueDays.
    var due = d.DateField("Splatnost", Iso(today.AddDays(customer.dueDays)));
    var supply = d.DateField("Datum uskutečnění plnění", Iso(today));
    // Only VAT payers see the supply date; for non-payers, read() uses the issue date as the
    // supply date.
    d.SetFieldVisible(supply, settings.vatPayer);
    // The next free sequence for today's year, padded to four digits, so 7 becomes "0007". The
    // user may overwrite it.
    var sequence = d.TextField("Pořadové číslo v roce", JobInvoice.Next(store.Db, today).ToString("D4"), false, false);
    var order = d.TextField("Číslo objednávky (volitelné)", "", false, false);
    // Caps the lengths of the order number and the specific symbol.
    order.MaxLength = 48;
    var symbol = d.TextField("Specifický symbol (volitelný)", "", false, false);
    symbol.MaxLength = 10;
    var paymentMethod = d.Choice("Způsob platby", new[] { "Bankovní převod", "Hotovost" }, 0, false);
    int year = today.Year;
    // When the issue date moves to another year, the sequence is recalculated for that year. year
    // is updated afterwards, so only year changes trigger this.
    issue.ValueChanged += (a, b) => { if (issue.Value.Year != year) sequence.Text = JobInvoice.Next(store.Db, issue.Value).ToString("D4"); year = issue.Value.Year; };
    Func<JobInvoice> read = () => new JobInvoice {
     issued = Iso(issue.Value),
     due = Iso(due.Value),
     supply = settings.vatPayer ? Iso(supply.Value) : Iso(issue.Value),
     // Numbers are the issue year and the four-digit sequence, for example 20260007.
     number = issue.Value.Year.ToString("0000") + sequence.Text.Trim(),
     orderNumber = order.Text.Trim(),
     specificSymbol = symbol.Text.Trim(),
     paymentMethod = paymentMethod.SelectedIndex == 1 ? "cash" : "bank",
     currency = currency,
     vatPayer = settings.vatPayer, supplier = settings.supplier, buyer = customer.billing, iban = settings.iban,
     // The invoice keeps copies of its lines, equal to the customer's records.
     lines = picked.ToList()
    };
    // The preview builds a draft and saves nothing.
    var preview = B("Náhled konceptu", 180, () => PreviewJobs(new InvoicePdf(read()), "Náhled faktury"));
    d.AddExtra("", preview, 38);
    ((Control)d.AcceptButton).Text = "Vystavit fakturu";
    ((Control)d.AcceptButton).Width = 148;
    // Set only when the validator succeeds, and used only after the dialog returns OK.
    JobInvoice issued = null;
    d.Validator = delegate {
     try {
      var draft = read();
      // Validate(true) throws on an invalid draft, and its message becomes the dialog error.
      draft.Validate(true);
      // The result is not used; anything this call throws for the chosen issue date blocks
      // issuing.
      JobInvoice.Next(store.Db, issue.Value);
      issued = draft;
      return true;
     } catch (Exception ex) { d.Fail(ex.Message); return false; }
    };
    d.FitContentToScreen();
    if (d.ShowDialog(this) != DialogResult.OK) return;
    // The first callback edits the workspace copy and the second edits the billing settings.
    SaveJobs(w => {
     // The customer is found in the copy being saved; a one-off buyer is added to it.
     var target = w.customers.FirstOrDefault(c => c.id == customer.id);
     if (target == null) w.customers.Add(target = customer);
     target.invoices.Add(issued);
     // Stores the chosen term as the customer's default; an issue date of the 1st with a due date
     // of the 15th stores 14.
     target.dueDays = (int)(due.Value.Date - issue.Value.Date).TotalDays;
    }, s => {
     // A released number that is issued now is no longer free.
     s.releasedInvoiceNumbers.Remove(issued.number);
     // A new directory contact is added only if the user ticked the remember box in the one-off
     // dialog. It copies the invoice data just issued.
     if (saveContact) s.contacts.Add(new BillingContact { party = customer.billing, dueDays = (int)(due.Value.Date - issue.Value.Date).TotalDays });
    });
    // The stored invoice opens in a preview straight after saving.
    PreviewJobs(new InvoicePdf(issued), "Faktura " + issued.number);
   }
  }
  /// <summary>
  /// Returns true only when the address was entered and saved. Cancelling returns false, and
  /// nothing changes.
  /// </summary>
  bool CompleteInvoiceAddress(JobCustomer customer) {
   using (var d = new EditDialog("Doplnit fakturační adresu", 560)) {
    var party = customer.billing;
    // A blank billing name falls back to the customer's own name, and that fallback is saved
    // below.
    var name = string.IsNullOrWhiteSpace(party.name) ? customer.name : party.name;
    d.SetFieldHeight(d.Info("Odběratel · " + name), 32);
    var address = d.TextField("Fakturační adresa (povinná)", party.address, true, false);
    address.MaxLength = 180;
    // The first directory contact with the same id, the same non-empty ičo, or the same non-empty
    // company name derived from the party name counts as the match.
    var contact = store.Db.billing.contacts.FirstOrDefault(c => Store.Same(c.id, customer.id) || c.party.ico != "" && Store.Same(c.party.ico, party.ico) || Logic.CompanyName(c.party.name) != "" && Store.Same(Logic.CompanyName(c.party.name), Logic.CompanyName(party.name)));
    // The option is offered only when a matching contact exists, and it starts ticked.
    var updateContact = contact == null ? null : d.Check("Aktualizovat adresu také v adresáři", true);
    ((Control)d.AcceptButton).Text = "Pokračovat k faktuře";
    ((Control)d.AcceptButton).Width = 170;
    ((Control)d.CancelButton).Text = "Zrušit fakturaci";
    ((Control)d.CancelButton).Width = 140;
    d.SetFieldHeight(d.Info("Zapsané položky zůstanou uložené i po zrušení fakturace."), 32);
    string updated = null;
    d.Validator = delegate {
     try {
      if (string.IsNullOrWhiteSpace(address.Text)) throw new Exception("Vyplň fakturační adresu.");
      updated = address.Text;
      return true;
     } catch (Exception ex) { d.Fail(ex.Message); return false; }
    };
    d.FitContentToScreen();
    d.ActiveControl = address;
    // Cancelling leaves the workspace and the directory unchanged.
    if (d.ShowDialog(this) != DialogResult.OK) return false;
    SaveJobs(w => {
     // In the copy being saved, only the address takes a new value. Name, ičo, dič and email are
     // written back from the party read before the dialog, together with the name fallback.
     var c = w.customers.Single(x => Store.Same(x.id, customer.id));
     c.billing.name = name; c.billing.address = updated; c.billing.ico = party.ico; c.billing.dic = party.dic;
     c.name = name;
     c.billing.email = party.email;
    }, s => {
     // Skipped when there was no match or the box was unticked. The contact is looked up again by
     // id in the settings copy, and nothing happens if it is gone.
     if (updateContact == null || !updateContact.Checked) return;
     var entry = s.contacts.FirstOrDefault(x => Store.Same(x.id, contact.id));
     if (entry != null) entry.party.address = updated;
    });
    return true;
   }
  }
  /// <summary>
  /// A supplier is ready when its name and address are not blank and, for VAT payers only, its dic
  /// is not blank as well.
  /// </summary>
  static bool InvoiceSupplierReady(BillingSettings settings) {
   return !string.IsNullOrWhiteSpace(settings.supplier.name) && !string.IsNullOrWhiteSpace(settings.supplier.address) && (!settings.vatPayer || !string.IsNullOrWhiteSpace(settings.supplier.dic));
  }
  /// <summary>
  /// Uses the invariant culture so that stored dates do not depend on the user's regional settings.
  /// </summary>
  static string Iso(DateTime date) { return date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
  /// <summary>A stored yyyy-MM-dd date as "d. M. yyyy".</summary>
  static string JobDate(string date) { return JobInvoice.ParseDate(date).ToString("d. M. yyyy"); }
  /// <summary>
  /// Compares ids with Store.Same across every line of every invoice of this customer.
  /// </summary>
  static bool IsBilled(JobCustomer customer, string id) { return customer.invoices.Any(i => i.lines.Any(l => Store.Same(l.id, id))); }
  /// <summary>
  /// Sums the price of the customer's payment lines linked to the invoice number; quantity is not
  /// used. The sum is in hundredths, which is why callers divide by 100.
  /// </summary>
  static long InvoicePaid(JobCustomer customer, JobInvoice invoice) { return customer.lines.Where(x => x.invoiceNumber == invoice.number && x.kind == "payment").Sum(x => x.price); }
  /// <summary>
  /// Lists the unbilled work and material lines of every customer except one-off buyers, newest
  /// date first and then by customer name. The chosen line's customer is opened and the line is
  /// selected there.
  /// </summary>
  void OpenUnbilledJobs() {
   var entries = ActiveJobs.customers.Where(c => !c.invoiceOnly).SelectMany(customer => {
    // A line counts as billed if any invoice lists its id. Payments are not work, so they are left
    // out.
    var billed = new HashSet<string>(customer.invoices.SelectMany(invoice => invoice.lines).Select(line => line.id));
    // The ordinal comparison used for sorting orders yyyy-MM-dd strings by date.
    return customer.lines.Where(line => line.kind != "payment" && !billed.Contains(line.id)).Select(line => Tuple.Create(customer, line));
   }).OrderByDescending(entry => entry.Item2.date, StringComparer.Ordinal).ThenBy(entry => entry.Item1.name, StringComparer.CurrentCultureIgnoreCase).ToArray();
   Tuple<JobCustomer, JobLine> selected = null;
   using (var d = new EditDialog("Nefakturované položky", 860)) {
    var intro = d.Info(entries.Length == 0 ? "V tomto projektu teď nejsou žádné nefakturované položky." : "Práce a materiál bez vystavené faktury, včetně interních záznamů.");
    d.SetFieldHeight(intro, 32);
    var search = d.TextField("Hledat podle zákazníka nebo popisu", "", false, false);
    var grid = new ThemedGrid { ReadOnly = true, AllowUserToAddRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BorderStyle = BorderStyle.None, CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, ColumnHeadersHeight = 38, ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None, RowTemplate = { Height = 42 } };
    foreach (var pair in new[] { new[] { "Datum", "16" }, new[] { "Zákazník", "26" }, new[] { "Popis", "40" }, new[] { "Částka", "18" } }) grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = pair[0], FillWeight = float.Parse(pair[1]), SortMode = DataGridViewColumnSortMode.NotSortable });
    grid.Columns[3].DefaultCellStyle.Alignment = grid.Columns[3].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
    grid.DefaultCellStyle.Padding = grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
    var accept = (Control)d.AcceptButton;
    accept.Text = "Otevřít položku";
    accept.Width = 154;
    // Rebuilds the rows from entries on every search change. Each row's Tag holds its customer and
    // line, and the first row is selected.
    Action populate = delegate {
     grid.Rows.Clear();
     // Filtered by a case-insensitive substring of "name description".
     foreach (var entry in entries.Where(e => search == null || search.Text.Trim() == "" || (e.Item1.name + " " + e.Item2.description).IndexOf(search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0)) grid.Rows[grid.Rows.Add(JobDate(entry.Item2.date), entry.Item1.name, entry.Item2.description, Logic.CashExact(entry.Item2.currency, entry.Item2.Gross()))].Tag = entry;
     if (grid.Rows.Count > 0) grid.Rows[0].Selected = true;
    };
    populate();
    search.TextChanged += (a, b) => populate();
    var gridPanel = new Panel { Padding = new Padding(0, 8, 0, 0) };
    gridPanel.Controls.Add(new GridScrollHost(grid) { Dock = DockStyle.Fill });
    // The grid is sized for 2 to 10 rows. With no entries that gives 8 + 38 + 2 × 42 = 130 pixels.
    d.AddExtra("", gridPanel, gridPanel.Padding.Vertical + grid.ColumnHeadersHeight + Math.Min(10, Math.Max(2, entries.Length)) * grid.RowTemplate.Height);
    d.Validator = delegate {
     // Only a current row carrying a customer-and-line tag can be accepted.
     if (!(grid.CurrentRow != null && grid.CurrentRow.Tag is Tuple<JobCustomer, JobLine>)) { d.Fail("Vyber položku."); return false; }
     selected = (Tuple<JobCustomer, JobLine>)grid.CurrentRow.Tag;
     return true;
    };
    // A double click goes through the accept button, so the validator still runs.
    grid.CellDoubleClick += delegate { d.AcceptButton.PerformClick(); };
    d.FitContentToScreen();
    if (d.ShowDialog(this) != DialogResult.OK) return;
   }
   OpenJobCustomer(selected.Item1);
   // Expects exactly one ThemedGrid in the customer view after OpenJobCustomer. The row is matched
   // by reference, so its Tag must be the same JobLine object that was picked here.
   var table = Descendants(main).OfType<ThemedGrid>().Single();
   var row = table.Rows.Cast<DataGridViewRow>().Single(r => ReferenceEquals(r.Tag, selected.Item2));
   table.CurrentCell = row.Cells[2];
   row.Selected = true;
  }
  /// <summary>
  /// Appends one absolutely sized row to list, holding a panel with every invoice of the workspace,
  /// highest number first. Numbers are the year plus four digits, so ordinal order follows year and
  /// then sequence.
  /// </summary>
  void AddInvoiceRegister(TableLayoutPanel list, JobsWorkspace jobs) {
   var invoices = jobs.customers.SelectMany(c => c.invoices.Select(invoice => Tuple.Create(c, invoice))).OrderByDescending(x => x.Item2.number, StringComparer.Ordinal).ToArray();
   var panel = new RoundPanel { Dock = DockStyle.Fill, Radius = 16, Padding = new Padding(20, 14, 20, 18), Margin = new Padding(0, 18, 0, 0) };
   var title = L("Vystavené faktury · " + invoices.Length, 14, Ink, true);
   var head = new Panel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(0, 0, 0, 12) };
   title.Dock = DockStyle.Fill;
   var missing = B("Nefakturované položky", 212, OpenUnbilledJobs);
   missing.IconGlyph = "\uE8A5";
   var missingHost = new Panel { Dock = DockStyle.Right, Width = 212 };
   missing.SetBounds(0, 4, 212, 38);
   missingHost.Controls.Add(missing);
   head.Controls.Add(title);
   head.Controls.Add(missingHost);
   // The height used when there are no invoices and only the hint text is shown.
   int height = 142;
   if (invoices.Length == 0) {
    var empty = L("Jednorázovou fakturu přidáš přes + Nová položka. Fakturu z evidence vystavíš u zákazníka.", 10, Muted, false);
    empty.Dock = DockStyle.Fill;
    panel.Controls.Add(empty);
   } else {
    var grid = new ThemedGrid { ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, AllowUserToResizeColumns = false, RowHeadersVisible = false, MultiSelect = false, BorderStyle = BorderStyle.None, CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, ColumnHeadersHeight = 40, ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None, RowTemplate = { Height = 43 } };
    foreach (var pair in new[] { new[] { "Vystaveno", "15" }, new[] { "Číslo faktury", "15" }, new[] { "Zákazník", "23" }, new[] { "Stav", "22" }, new[] { "Částka", "15" }, new[] { "Doklad", "10" } })
     grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = pair[0], FillWeight = float.Parse(pair[1]), SortMode = DataGridViewColumnSortMode.NotSortable });
    grid.Columns[4].DefaultCellStyle.Alignment = grid.Columns[4].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
    grid.DefaultCellStyle.Padding = grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
    // The status receives the outstanding amount in hundredths: the total minus the payments
    // recorded against this invoice.
    foreach (var entry in invoices) { var customer = entry.Item1; var invoice = entry.Item2; grid.Rows.Add(JobInvoice.ParseDate(invoice.issued).ToString("d. M. yyyy"), invoice.number, invoice.buyer.name, InvoiceStatus(invoice, invoice.Total() - InvoicePaid(customer, invoice)), Logic.CashExact(invoice.currency, invoice.Total()), "Otevřít"); }
    // Grid row i maps to invoices[i], which holds because rows are added in that order and no
    // column can be sorted.
    Action<int> open = row => OpenInvoices(invoices[row].Item1, invoices[row].Item2.number);
    grid.CellClick += (a, b) => {
     if (grid.Rows.Count == 0) return;
     // Clicks on the "Otevřít" column leave the current cell in place. A header click sets the
     // hover from the first selected row.
     if (b.RowIndex >= 0 && b.ColumnIndex >= 0 && b.ColumnIndex != 5) grid.CurrentCell = grid.Rows[b.RowIndex].Cells[b.ColumnIndex >= 0 ? b.ColumnIndex : 1];
     ThemedGrid.ApplyHover(grid, b.RowIndex >= 0 ? b.RowIndex : grid.Rows.GetFirstRow(DataGridViewElementStates.Selected));
    };
    grid.CellDoubleClick += (a, b) => { if (b.RowIndex >= 0) open(b.RowIndex); };
    // Enter opens the current row's invoice, and Handled stops the grid's default move to the next
    // row.
    grid.KeyDown += (a, b) => { if (b.KeyCode == Keys.Enter && grid.CurrentCell != null) { open(grid.CurrentCell.RowIndex); b.Handled = true; } };
    grid.CellMouseEnter += (a, b) => ThemedGrid.ApplyHover(grid, b.RowIndex);
    grid.ClearSelection();
    Theme.Apply(grid);
    panel.Controls.Add(new GridScrollHost(grid) { Dock = DockStyle.Fill });
    // For 3 invoices the height is 18 + 32 + 58 + 40 + 3 × 43 + 4 = 281; from 7 invoices on, the
    // grid scrolls.
    height = panel.Margin.Vertical + panel.Padding.Vertical + head.Height + grid.ColumnHeadersHeight + Math.Min(invoices.Length, 7) * grid.RowTemplate.Height + 4;
   }
   panel.Controls.Add(head);
   int index;
   // The new row's index is the old RowCount, so the panel always goes at the end of list.
   list.RowCount = (index = list.RowCount) + 1;
   list.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
   list.Controls.Add(panel, 0, index);
  }
  /// <summary>
  /// Asks how much of an invoice has been received in total. Item1 is that amount, Item2 what was
  /// still open, Item3 dates the payment on the due date. Null when cancelled.
  /// </summary>
  Tuple<decimal, decimal, bool> AskReceived(string currency, decimal open, decimal paid) {
   using (var d = new EditDialog("Zapsat úhradu faktury", 520)) {
    d.SetFieldHeight(d.Info("Zbývá uhradit " + Logic.CashExact(currency, Logic.Round(open * 100m)) + " · dosud uhrazeno " + Logic.CashExact(currency, Logic.Round(paid * 100m))), 32);
    var amount = d.TextField("Uhrazeno celkem (" + Logic.CurrencyUnit(currency) + ")", Logic.DecimalText(Logic.Round((open + paid) * 100m)));
    var onDue = d.Check("Datovat úhradu ke dni splatnosti", false);
    long value = 0;
    d.Validator = delegate { value = Logic.Money(amount.Text); return true; };
    d.FitContentToScreen();
    if (d.ShowDialog(this) != DialogResult.OK) return null;
    return Tuple.Create(value / 100m, open, onDue.Checked);
   }
  }
  void OpenInvoices(JobCustomer only, string number = null) {
   // Shows one customer's invoices, or all of them when only is null, in the same order as the
   // register. number preselects an entry, and an unknown number falls back to the first entry.
   var list = ActiveJobs.customers.Where(c => only == null || c.id == only.id).SelectMany(c => c.invoices.Select(i => Tuple.Create(c, i))).OrderByDescending(x => x.Item2.number, StringComparer.Ordinal).ToArray();
   using (var d = new EditDialog("Vystavené faktury", 710)) {
    d.AddExtra("", new Label { Text = "Vystavené faktury", Font = new Font("Segoe UI", 22, FontStyle.Bold), ForeColor = Ink }, 46);
    if (list.Length == 0) {
     d.Info("V projektu zatím nejsou vystavené faktury. Fakturu vytvoříš z označených položek zákazníka.");
    } else {
     int at = Math.Max(0, Array.FindIndex(list, x => x.Item2.number == number));
     var choice = d.Choice("Doklad", list.Select(x => x.Item2.number + " · " + x.Item2.buyer.name + " · " + Logic.CashExact(x.Item2.currency, x.Item2.Total())).ToArray(), at, false);
     var summary = d.Info("");
     // The customer as saved last, because a recorded payment replaces the copies listed above.
     Func<JobCustomer, JobCustomer> fresh = c => ActiveJobs.customers.FirstOrDefault(x => x.id == c.id) ?? c;
     // Declared before the payment button so its handler can call it. It is assigned before the
     // dialog can be shown.
     Action update = null;
     var payment = B("Zapsat úhradu faktury", 230, delegate {
      var selected = list[choice.SelectedIndex];
      // Paid and open are converted to currency units for AskReceived.
      decimal already = InvoicePaid(fresh(selected.Item1), selected.Item2) / 100m;
      var recorded = AskReceived(selected.Item2.currency, selected.Item2.Total() / 100m - already, already);
      if (recorded == null) return;
      SaveJobs(w => {
       var customer = w.customers.Single(c => Store.Same(c.id, selected.Item1.id));
       var invoice = customer.invoices.Single(i => i.number == selected.Item2.number);
       // Every earlier payment line of this invoice is removed and replaced by a single line for
       // the total received. For example, entering 0 clears all payments and adds nothing.
       customer.lines.RemoveAll(l => l.invoiceNumber == invoice.number && l.kind == "payment");
       var method = invoice.paymentMethod == "cash" ? "Hotovost" : "Bankovní převod";
       if (recorded.Item1 > 0) customer.lines.Add(new JobLine { date = Iso(recorded.Item3 ? JobInvoice.ParseDate(invoice.due) : DateTime.Today), description = "Úhrada faktury " + invoice.number + " · " + method, quantity = 1, price = Logic.Round(recorded.Item1 * 100m), kind = "payment", invoiceNumber = invoice.number, currency = invoice.currency });
      }, s => { });
      // Refreshes the summary; fresh() now returns the customer as just saved.
      update();
     });
     update = delegate {
      // Covers a choice with no selected entry.
      if (choice.SelectedIndex < 0) { summary.Text = "Faktura se nenašla v tomto projektu"; return; }
      var item = list[choice.SelectedIndex];
      long paid = InvoicePaid(fresh(item.Item1), item.Item2);
      summary.Text = Logic.CashExact(item.Item2.currency, item.Item2.Total()) + " · včetně DPH · uhrazeno " + Logic.CashExact(item.Item2.currency, paid);
      payment.Text = "Zapsat úhradu faktury";
      payment.Width = 230;
     };
     choice.SelectedIndexChanged += delegate { update(); };
     update();
     d.AddExtra("", B("Otevřít výpis faktury", 230, delegate {
      var item = list[choice.SelectedIndex];
      PreviewJobs(new InvoicePdf(item.Item2), "Faktura " + item.Item2.number);
     }, true), 38);
     d.AddExtra("", payment, 38);
     d.AddExtra("", B("Smazat fakturu", 230, delegate {
      var item = list[choice.SelectedIndex];
      SaveJobs(w => {
       var customer = w.customers.Single(c => Store.Same(c.id, item.Item1.id));
       // Removes the invoice by its number. The second callback records that number in
       // deletedInvoiceNumbers in the settings.
       customer.invoices.RemoveAll(x => x.number == item.Item2.number);
       // The invoice's lines become unbilled again with it; payments linked to it lose the link.
       foreach (var line in customer.lines.Where(l => l.invoiceNumber == item.Item2.number)) line.invoiceNumber = "";
       // A one-off buyer exists only for its single invoice.
       if (customer.invoiceOnly) w.customers.Remove(customer);
      }, s => s.deletedInvoiceNumbers.Add(item.Item2.number));
      // The dialog closes because its list still contains the deleted invoice.
      d.Close();
     }), 38);
    }
    ((Control)d.AcceptButton).Text = "Hotovo";
    ((Control)d.CancelButton).Visible = false;
    d.FitContentToScreen();
    d.ShowDialog(this);
   }
  }
 }
}
