/*
 * Holds the jobs module data: presets, and customers with their work lines and issued invoices,
 * plus the pinned-customer ordering and one validation pass over the whole tree. JobLine computes
 * each line's net, pre-rounding and gross amounts, and JobTotals sums them while counting payment
 * lines only as money received. JobClock parses hours:minutes durations and same-day ranges, which
 * line validation uses to check stored minutes. Validate checks every customer's invoices against
 * its own lines and payments against invoice numbers, currencies and totals, throwing on the first
 * problem.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GarteFen {
    public sealed class JobsWorkspace {
        public string title = "Zakázky";
        public bool enabled;
        public List<JobPreset> presets = new List<JobPreset>();
        public List<JobCustomer> customers = new List<JobCustomer>();
        public JobCustomer[] PinnedCustomers() {
            // Customers with an explicit pinOrder come first in ascending order; a pinOrder of 0
            // sorts last as int.MaxValue, and ties are broken by name, ignoring case, in the
            // current culture.
            return customers.Where(c => c.pinned).OrderBy(c => c.pinOrder == 0 ? int.MaxValue : c.pinOrder).ThenBy(c => c.name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }
        /// <summary>
        /// Moves the source customer to the target's position and renumbers every pinned customer
        /// 1..n, so for [A, B, C] moving C onto A gives [C, A, B] with orders 1, 2, 3; unknown ids
        /// or equal ids return false and change nothing.
        /// </summary>
        public bool MovePinnedCustomer(string sourceId, string targetId) {
            List<JobCustomer> pinned = PinnedCustomers().ToList();
            int source = pinned.FindIndex(c => c.id == sourceId), target = pinned.FindIndex(c => c.id == targetId);
            if (source < 0 || target < 0 || source == target) return false;
            JobCustomer customer = pinned[source]; pinned.RemoveAt(source); pinned.Insert(target, customer);
            for (int i = 0; i < pinned.Count; i++) pinned[i].pinOrder = i + 1;
            return true;
        }
        public void Validate() {
            if (string.IsNullOrWhiteSpace(title) || title.Length > 64 || customers == null || customers.Count > 100000) throw new Exception("Neplatné nastavení modulu Zakázky.");
            if (presets == null || presets.Count > 500) throw new Exception("Neplatný seznam předvoleb.");
            // Preset names must be unique ignoring case; HashSet.Add returns false on a repeat,
            // which rejects the preset.
            HashSet<string> presetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JobPreset preset in presets) {
                if (preset == null || (preset.currency != "CZK" && preset.currency != "EUR") || string.IsNullOrWhiteSpace(preset.name) || preset.name.Length > 180 || !presetNames.Add(preset.name) || (preset.kind != "hourly" && preset.kind != "fixed" && preset.kind != "material") || preset.price <= 0 || preset.price > Logic.Limit || preset.vat < 0 || preset.vat > 100) throw new Exception("Neplatná předvolba zakázky.");
            }
            // Customer ids must be unique across the whole workspace; pins counts only customers
            // that are not invoiceOnly, and count totals lines across all customers against the
            // 100000 cap.
            HashSet<string> ids = new HashSet<string>(); int pins = 0, count = 0;
            foreach (JobCustomer customer in customers) {
                if (customer == null || string.IsNullOrEmpty(customer.id) || !ids.Add(customer.id) || string.IsNullOrWhiteSpace(customer.name) || customer.name.Length > 100 || customer.rate < 0 || customer.rateEur < 0 || customer.rateEur > 100000000000L ||
                        customer.rate > Logic.Limit || customer.pinOrder < 0 || customer.lines == null) throw new Exception("Neplatné údaje zákazníka.");
                count += customer.lines.Count; if (count > 100000) throw new Exception("Evidence zakázek obsahuje příliš mnoho položek.");
                if (customer.billing == null || customer.invoices == null || customer.dueDays < 0 || customer.dueDays > 365) throw new Exception("Neplatné fakturační údaje zákazníka.");
                // An invoiceOnly customer must hold exactly one invoice and must not be pinned;
                // every other customer increments pins, which may not exceed 1000.
                if (customer.invoiceOnly ? customer.invoices.Count != 1 || customer.pinned : ++pins > 1000) throw new Exception("Neplatná evidence odběratelů zakázky.");
                customer.billing.Validate(false);
                // Invoice numbers and billed line ids are checked per customer, so a line id may
                // be billed on only one of that customer's invoices.
                HashSet<string> invoiceNumbers = new HashSet<string>();
                HashSet<string> billedLines = new HashSet<string>();
                foreach (JobInvoice invoice in customer.invoices) {
                    if (invoice == null || !invoiceNumbers.Add(invoice.number)) throw new Exception("Duplicitní nebo poškozená faktura.");
                    invoice.Validate(true);
                    foreach (JobLine billed in invoice.lines) {
                        // Invoices hold their own copies of lines; each copy must match a customer
                        // line by id and have the same Logic.Encode output.
                        JobLine source = customer.lines.FirstOrDefault(l => l != null && l.id == billed.id);
                        if (source == null || !billedLines.Add(billed.id) || Logic.Encode(source) != Logic.Encode(billed)) throw new Exception("Položka faktury nesouhlasí s evidencí zakázky.");
                    }
                    // The sum of payment lines that point to this invoice number may not exceed
                    // the invoice total.
                    if (customer.lines.Where(l => l != null && l.invoiceNumber == invoice.number && l.kind == "payment").Sum(l => l.price) > invoice.Total()) throw new Exception("Úhrady faktury přesahují částku dokladu.");
                }
                HashSet<string> lineIds = new HashSet<string>();
                foreach (JobLine line in customer.lines) {
                    if (line == null || string.IsNullOrEmpty(line.id) || !lineIds.Add(line.id)) throw new Exception("Neplatná položka zakázky.");
                    line.Validate();
                    // Because && binds tighter than ||, a null invoiceNumber always fails, and a
                    // non-empty one is allowed only on a payment line pointing at an invoice of
                    // this customer in the same currency.
                    if (line.invoiceNumber == null || line.invoiceNumber != "" && !(line.kind == "payment" && customer.invoices.Any(i => i.number == line.invoiceNumber && i.currency == line.currency))) throw new Exception("Úhradě chybí platná faktura.");
                }
            }
        }
    }
    public sealed class JobPreset {
        public string name = "", currency = "CZK", kind = "";
        public long price;
        public decimal vat;
        public bool roundToCrown;
    }
    public sealed class JobCustomer {
        public string id = Guid.NewGuid().ToString("N"), name = "";
        public BillingParty billing = new BillingParty();
        public int dueDays = 14;
        public List<JobInvoice> invoices = new List<JobInvoice>();
        public long rate, rateEur;
        public List<JobLine> lines = new List<JobLine>();
        public bool pinned, invoiceOnly;
        public int pinOrder;
    }
    public sealed class JobLine {
        public string id = Guid.NewGuid().ToString("N"), date = "", kind = "hourly", description = "", from = "", to = "", invoiceNumber = "", currency = "CZK";
        public int minutes;
        public decimal quantity = 1, vat;
        public bool roundToCrown;
        public long price;
        public long Net() {
            // Hourly lines take price per hour times minutes / 60, so 50000 for 90 minutes gives
            // 75000; material lines take price times quantity, and every other kind uses the price
            // as it is.
            if (kind == "hourly") return Logic.Round((decimal)price * minutes / 60);
            if (kind == "material") return Logic.Round((decimal)price * quantity);
            return price;
        }
        /// <summary>
        /// Adds VAT as a percentage of net, so a net of 75000 at 21 % gives 90750.
        /// </summary>
        public long BeforeRounding() { return Logic.Round(Net() * (1 + vat / 100m)); }
        /// <summary>
        /// Crown rounding goes through Logic.Round on amount / 100 and back to a multiple of 100,
        /// and it never applies to payment lines; Rounding below is the difference it made.
        /// </summary>
        public long Gross() { long amount = BeforeRounding(); return roundToCrown && kind != "payment" ? Logic.Round(amount / 100m) * 100 : amount; }
        public long Rounding() { return Gross() - BeforeRounding(); }
        /// <summary>
        /// Drops empty lines (no description and no price) and validates the rest; throws on the
        /// first invalid one.
        /// </summary>
        public static void Clean(List<JobLine> lines) { lines.RemoveAll(l => l == null || string.IsNullOrWhiteSpace(l.description) && l.price == 0); foreach (JobLine line in lines) line.Validate(); }
        /// <summary>
        /// Every kind needs a positive price, hourly lines need non-zero minutes, and payment lines
        /// need zero VAT and no crown rounding; when from or to is set, the range must equal
        /// minutes, and the computed net and gross must fall within the allowed limits.
        /// </summary>
        public void Validate() {
            bool valid = (currency == "CZK" || currency == "EUR") && new[] { "hourly", "fixed", "material", "payment" }.Contains(kind) && !string.IsNullOrWhiteSpace(description) && description.Length <= 180 && DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) &&
                price > 0 && price <= Logic.Limit && quantity > 0 && quantity <= 1000000 && minutes >= 0 && minutes <= 600000 && vat >= 0 && vat <= 100 && (kind != "hourly" || minutes != 0) && ((kind != "payment" || (vat == 0 && !roundToCrown)));
            if (!valid) throw new Exception("Zkontroluj datum, popis, částku, čas a případnou sazbu DPH.");
            if ((!string.IsNullOrEmpty(from) || !string.IsNullOrEmpty(to)) && JobClock.Range(from, to) != minutes) throw new Exception("Čas od–do nesouhlasí s délkou práce.");
            if (Net() <= 0 || Gross() <= 0 || Gross() > Logic.Limit) throw new Exception("Výsledná částka je mimo povolený rozsah.");
        }
    }
    public static class JobClock {
        public static int Duration(string value) {
            string[] p = value.Trim().Split(':');
            // NumberStyles.None rejects signs and spaces inside each part; "1:35" returns 95, and
            // minutes must be below 60 with a total of at most 600000.
            if (p.Length != 2 || !int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out int h) || !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out int m) || h > 10000 || m >= 60 || h * 60 + m > 600000) throw new Exception("Zadej délku jako hodiny:minuty, například 1:35.");
            return h * 60 + m;
        }
        public static int Range(string from, string to) {
            // A null time is treated as empty text, which Duration rejects; both times must be
            // before 24:00 and the end strictly later, so "8:15" to "9:45" gives 90.
            int start = Duration(from ?? ""), end = Duration(to ?? "");
            if (start >= 24 * 60 || end >= 24 * 60 || end <= start) throw new Exception("Zadej platný čas od–do v jednom dni. Pro práci přes půlnoc zadej přímo délku.");
            return end - start;
        }
        /// <summary>
        /// Formats 95 minutes as "1 h 35 min", padding the minutes to two digits.
        /// </summary>
        public static string Display(long minutes) { return minutes / 60 + " h " + (minutes % 60).ToString("00") + " min"; }
    }

    public sealed class JobTotals {
        public long net, gross, paid, minutes, work, material, tax, rounding;
        public long Balance { get { return gross - paid; } }
        /// <summary>
        /// The price of a line as one short text, for example "500,00 Kč/h · DPH 21 %".
        /// </summary>
        public static string LineSummary(JobLine line) { return Logic.CashExact(line.currency, line.price) + (line.kind == "hourly" ? "/h" : line.kind == "material" ? " za jednotku" : "") + (line.vat > 0 ? " · DPH " + line.vat.ToString("0.##") + " %" : ""); }
        /// <summary>
        /// Returns distinct currencies in ordinal order, or just CZK when there are no lines.
        /// </summary>
        public static string[] Currencies(IEnumerable<JobLine> lines) { return lines.Select(line => line.currency).Distinct().OrderBy(unit => unit, StringComparer.Ordinal).DefaultIfEmpty("CZK").ToArray(); }
        /// <summary>
        /// Payment lines only add their price to paid, so Balance is gross minus paid; every other
        /// line adds net, gross, minutes, tax (pre-rounding amount minus net) and rounding, with
        /// material gross counted as material and everything else counted as work.
        /// </summary>
        public JobTotals(IEnumerable<JobLine> lines) {
            foreach (JobLine l in lines) {
                if (l.kind == "payment") { paid += l.price; continue; }
                long g = l.Gross();
                net += l.Net(); gross += g; minutes += l.minutes; tax += l.BeforeRounding() - l.Net(); rounding += l.Rounding();
                if (l.kind == "material") material += g; else work += g;
            }
        }
    }
}
