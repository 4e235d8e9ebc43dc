/*
 * Draws one job invoice as fixed-size page bitmaps and saves them as a PDF by passing itself, as
 * an IPagedReport, to JobsReport.SavePages. Render draws the requested page: heading, supplier and
 * buyer columns, dates, currency, optional order row, then that page's slice of at most nine
 * invoice lines. Only the last page adds the VAT breakdown, rounding, amount due, payment method
 * and, when there is a payment payload, the variable symbol and QR code. All text goes through
 * Draw, which sets the colour from the bold flag.
 */
using System.Drawing;
using System.Linq;

namespace GarteFen {
    internal sealed class InvoicePdf : IPagedReport {
        const int Rows = 9;
        public InvoicePdf(JobInvoice invoice) { this.invoice = invoice; }
        /// <summary>
        /// Ceiling division: 10 lines give (10 + 8) / 9 = 2 pages and 9 lines give 1, while an
        /// invoice with no lines gives 0.
        /// </summary>
        public int PageCount { get { return (invoice.lines.Count + Rows - 1) / Rows; } }
        public void SavePdf(string path) { JobsReport.SavePages(this, path); }
        public Bitmap Render(int page) {
            Bitmap image = new Bitmap(1240, 1754);
            // The caller owns the returned bitmap; if any drawing step throws, the catch disposes
            // the bitmap before rethrowing so it is not leaked.
            try { using (Graphics g = Graphics.FromImage(image)) {
                g.Clear(Color.White); g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // Everything drawn until ResetTransform is shifted 48 px up; the footer is drawn
                // after the reset so it stays at its absolute position near the bottom.
                g.TranslateTransform(0, -48);
                // An empty number marks a draft, so the heading shows the draft title without a
                // number.
                bool concept = invoice.number == "";
                Draw(g, concept ? "Koncept faktury" : (invoice.vatPayer ? "Faktura – daňový doklad" : "Faktura") + " " + invoice.number, 38, true, 86, 119, 1068, 60);
                Party(g, "Dodavatel", invoice.supplier, 86); Party(g, "Odběratel", invoice.buyer, 636);
                string dates = "Vystaveno " + Date(invoice.issued) + "     ·     Splatnost " + Date(invoice.due);
                if (invoice.vatPayer) dates += "     ·     DUZP " + Date(invoice.supply);
                Draw(g, dates, 21, true, 86, 415, 1068, 42);
                Draw(g, (invoice.vatPayer ? "Měna " : "Dodavatel není plátcem DPH · Měna ") + invoice.currency, 18, false, 86, 454, 1068, 36);
                int y = 506;
                // Order number and specific symbol share one row at y 485, each left blank when
                // empty; when either exists the table header moves down by 25 px, from 506 to 531.
                if (invoice.orderNumber != "" || invoice.specificSymbol != "") {
                    Draw(g, invoice.orderNumber == "" ? "" : "Číslo objednávky  " + invoice.orderNumber, 18, false, 86, 485, 775, 35);
                    Draw(g, invoice.specificSymbol == "" ? "" : "Specifický symbol  " + invoice.specificSymbol, 18, false, 862, 485, 292, 35, true);
                    y += 25;
                }
                using (SolidBrush head = new SolidBrush(Color.FromArgb(239, 244, 251))) g.FillRectangle(head, 86, y, 1068, 42);
                Draw(g, "Položka / datum", 18, true, 98, y, 442, 42); Draw(g, "Rozsah a jednotková cena", 18, true, 560, y, 346, 42); Draw(g, "Celkem", 18, true, 925, y, 215, 42, true);
                y += 42;
                foreach (JobLine line in invoice.lines.Skip(page * Rows).Take(Rows)) {
                    // Hourly lines show the duration times the hourly rate, material lines show
                    // quantity times unit price, and any other kind shows the fixed-price label.
                    string detail = line.kind == "hourly" ? JobClock.Display(line.minutes) + " × " + Logic.CashExact(invoice.currency, line.price) + "/h" : line.kind == "material" ? line.quantity.ToString("0.###") + " × " + Logic.CashExact(invoice.currency, line.price) : "Pevná cena";
                    if (invoice.vatPayer) detail += "\n" + Logic.CashExact(invoice.currency, line.Net()) + " bez DPH · " + line.vat.ToString("0.##") + " %";
                    Draw(g, Date(line.date) + " · " + line.description, 17, false, 98, y, 440, 79);
                    Draw(g, detail, 17, false, 560, y, 346, 79);
                    Draw(g, Logic.CashExact(invoice.currency, line.Gross()), 19, true, 925, y, 215, 79, true);
                    // Each row advances 83 px, which is the 79 px text box plus the space above
                    // the separator line.
                    y += 83;
                    using (Pen rule = new Pen(Color.FromArgb(220, 229, 241))) g.DrawLine(rule, 86, y, 1154, y);
                }
                if (page == PageCount - 1) {
                    // Totals are computed over all invoice lines, not just this page's slice.
                    JobTotals total = new JobTotals(invoice.lines);
                    int summary = y + 20;
                    // One breakdown row is drawn per distinct VAT rate, in ascending order, with
                    // the base and tax taken from a JobTotals over that rate's lines only.
                    if (invoice.vatPayer) foreach (var rate in invoice.lines.GroupBy(x => x.vat).OrderBy(x => x.Key)) {
                        JobTotals part = new JobTotals(rate);
                        Draw(g, "DPH " + rate.Key + " % · základ " + Logic.CashExact(invoice.currency, part.net) + " · daň " + Logic.CashExact(invoice.currency, part.tax), 18, false, 86, summary, 1068, 28, true);
                        summary += 29;
                    }
                    // The rounding row appears only when crown rounding actually changed the
                    // total.
                    if (total.rounding != 0) { Draw(g, "Zaokrouhlení " + Logic.CashExact(invoice.currency, total.rounding), 17, false, 86, summary, 1068, 28, true); summary += 29; }
                    Draw(g, "Celkem k úhradě  " + Logic.CashExact(invoice.currency, invoice.Total()), 32, true, 86, summary + 7, 1068, 55, true);
                    int pay = summary + 72;
                    string method = invoice.paymentMethod == "cash" ? "Hotovost" : "Bankovní převod";
                    if (invoice.paymentMethod == "bank" && invoice.iban != "") method += " · IBAN " + invoice.iban;
                    Draw(g, method, 18, false, 86, pay + 11, 790, 35);
                    string payload = invoice.PaymentPayload();
                    // An empty payload means no QR code and no variable symbol line are drawn.
                    if (payload != "") {
                        Draw(g, "Variabilní symbol " + invoice.number, 20, true, 86, pay + 46, 790, 38);
                        PaymentQr.Draw(g, payload, 959, pay, 4);
                    }
                }
                g.ResetTransform();
                Draw(g, "Vytvořeno v aplikaci Rozpočítáno", 16, false, 86, 1686, 790, 33);
                Draw(g, (page + 1) + " / " + PageCount, 16, false, 926, 1686, 228, 33, true);
            } return image; } catch { image.Dispose(); throw; }
        }
        static string Date(string date) { return JobInvoice.ParseDate(date).ToString("d. M. yyyy"); }
        /// <summary>
        /// Draws one party column at x, so supplier and buyer use the same layout at 86 and 636;
        /// IČO and DIČ share a line, and each part is left out when empty.
        /// </summary>
        static void Party(Graphics g, string label, BillingParty party, int x) {
            Draw(g, label, 19, true, x, 200, 510, 32);
            Draw(g, party.name, 26, true, x, 232, 510, 44);
            Draw(g, party.address, 20, false, x, 275, 510, 80);
            Draw(g, (party.ico == "" ? "" : "IČO " + party.ico) + (party.dic == "" ? "" : "   DIČ " + party.dic), 18, false, x, 355, 510, 30);
            Draw(g, party.email, 17, false, x, 383, 510, 25);
        }
        /// <summary>
        /// Bold text is drawn in the dark Ink colour and regular text in Muted; right aligns the
        /// text within its box.
        /// </summary>
        static void Draw(Graphics g, string text, int size, bool bold, int x, int y, int width, int height, bool right = false) { JobsReport.Text(g, text, size, bold, x, y, width, height, bold ? Ink : Muted, right); }
        static readonly Color Ink = Color.FromArgb(23, 40, 69), Muted = Color.FromArgb(76, 94, 121);
        readonly JobInvoice invoice;
    }
}
