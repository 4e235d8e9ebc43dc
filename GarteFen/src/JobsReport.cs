/*
 * Builds customer statements from the jobs book as rendered page bitmaps and saves them as a PDF
 * of JPEG pages. The constructor either splits the work into one child report per currency, or
 * fills the summary labels, values and table rows for a single currency. Render then draws one
 * page from those fields. Without a customer there is one row per customer; with a customer there
 * is one row per dated line, after an opening balance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;

namespace GarteFen;

/// <summary>Customer-facing PDF statements for the jobs book.</summary>
internal sealed class JobsReport : IPagedReport
{
    /// <summary>
    /// Thirteen rows of 88 pixels from y 444 end at 1588, above the footer at 1640.
    /// </summary>
    private const int RowsPerPage = 13;
    private static readonly Color Ink = Color.FromArgb(23, 40, 69);
    private static readonly Color Muted = Color.FromArgb(76, 94, 121);
    public const int Width = 1240;
    public const int Height = 1754;
    private readonly string project;
    private readonly string title;
    private readonly string subtitle;
    private readonly string[] columns;
    private readonly List<string[]> rows = [];
    private readonly string[] labels;
    private readonly long[] values;
    private readonly long rounding;
    private readonly string currency;
    /// <summary>
    /// Set only when the report splits by currency; the other fields then stay unset, and PageCount
    /// and Render delegate to these children.
    /// </summary>
    private readonly JobsReport[] currencyReports;
    /// <summary>
    /// Ceiling division with a floor of one: 27 rows give (27 + 12) / 13 = 3 pages, and no rows
    /// still give one page showing the empty-list message.
    /// </summary>
    public int PageCount => currencyReports is null ? Math.Max(1, (rows.Count + RowsPerPage - 1) / RowsPerPage) : currencyReports.Sum(report => report.PageCount);

    public JobsReport(string projectName, JobsWorkspace jobs, JobCustomer? customer, DateTime? from, DateTime? to, bool outstandingOnly, IEnumerable<JobLine>? picked = null, string? pickedCaption = null, string? currencyFilter = null)
    {
        project = projectName;
        // Currencies are detected from the lines the report will show: every customer's lines for
        // the overview, otherwise the picked lines, else the customer's whole book.
        var detailLines = customer is null ? jobs.customers.SelectMany(c => c.lines) : picked ?? customer.lines;
        var currencies = JobTotals.Currencies(detailLines);
        if (currencyFilter is null && currencies.Length > 1)
        {
            currencyReports = currencies.Select(unit => new JobsReport(projectName, jobs, customer, from, to, outstandingOnly, picked, pickedCaption, unit)).ToArray();
            return;
        }
        // Bounds become yyyy-MM-dd strings, or null when absent, so ordinal string comparison
        // orders the dates without parsing them.
        string first = from?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)!;
        string last = to?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)!;
        currency = currencyFilter ?? currencies[0];
        if (customer is null)
        {
            title = "Přehled zakázek";
            subtitle = outstandingOnly ? "Celá historie · zákazníci s částkou k úhradě" : "Celá historie · všichni zákazníci";
            columns = ["Zákazník", "Celkem", "Uhrazeno", "Zůstatek"];
            long gross = 0, paid = 0, balance = 0;
            foreach (var item in jobs.customers.OrderBy(x => x.name, StringComparer.CurrentCultureIgnoreCase))
            {
                var totals = new JobTotals(item.lines.Where(line => line.currency == currency));
                if (outstandingOnly && totals.Balance <= 0) continue;
                rows.Add([item.name, Logic.CashExact(currency, totals.gross), Logic.CashExact(currency, totals.paid), Logic.CashExact(currency, totals.Balance)]);
                // An overpaid customer adds nothing to the balance total, so one customer's credit
                // never offsets another's debt.
                gross += totals.gross; paid += totals.paid; balance += Math.Max(0, totals.Balance);
            }
            labels = ["Celkem za zakázky", "Přijaté úhrady", "Zbývá uhradit"]; values = [gross, paid, balance];
            return;
        }
        title = "Přehled prací a úhrad";
        subtitle = customer.name + "  ·  " + (pickedCaption ?? (from is null ? "Celá historie" : from.Value.ToString("d. M. yyyy") + " – " + to!.Value.ToString("d. M. yyyy")));
        columns = ["Datum", "Položka", "Rozpis ceny", "Částka"];
        // Counts this customer's lines dated strictly before the start bound from the whole book,
        // even when lines are picked; with no start bound every line is rejected.
        long opening = new JobTotals(customer.lines.Where(line => line.currency == currency && first is not null && string.CompareOrdinal(line.date, first) < 0)).Balance;
        var selected = (picked ?? customer.lines).Where(x => x.currency == currency).Where(x => (first is null || string.CompareOrdinal(x.date, first) >= 0) && (last is null || string.CompareOrdinal(x.date, last) <= 0)).OrderBy(x => x.date, StringComparer.Ordinal).ToList();
        var selectedTotals = new JobTotals(selected); rounding = selectedTotals.rounding;
        long closing = opening + selectedTotals.Balance;
        // The closing figure is shown as a positive amount, and its label tells debt from credit:
        // opening 500 with a selection balance of -800 shows 300 as an overpayment.
        labels = ["Zůstatek na začátku", "Práce a materiál", "Přijaté úhrady", closing < 0 ? "Přeplatek" : "Zbývá uhradit"];
        values = [opening, selectedTotals.gross, selectedTotals.paid, Math.Abs(closing)];
        // For picked lines, a price breakdown of just those lines replaces the balance figures,
        // and the opening balance is not shown.
        if (picked is not null) { labels = ["Cena bez DPH", "DPH", "Přijaté úhrady", selectedTotals.tax == 0 ? "Cena za výběr" : "Cena s DPH"]; values = [selectedTotals.net, selectedTotals.tax, selectedTotals.paid, selectedTotals.gross]; }
        foreach (var line in selected)
        {
            string detail = line.kind switch { "hourly" => JobClock.Display(line.minutes) + "\n" + Logic.CashExact(currency, line.price) + " / h", "material" => line.quantity.ToString("0.###") + " × " + Logic.CashExact(currency, line.price), "payment" => "Přijatá úhrada", _ => "Pevná cena" };
            if (line.vat > 0) detail += "\nDPH " + line.vat.ToString("0.##") + " % · " + Logic.CashExact(currency, line.Net()) + " bez DPH";
            if (line.Rounding() != 0) detail += "\nZaokrouhlení " + (line.Rounding() > 0 ? "+" : "") + Logic.CashExact(currency, line.Rounding());
            // Payments show a negative price, so they read as deductions beside the charges.
            rows.Add([DateTime.ParseExact(line.date, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("d. M. yyyy"), line.description, detail, Logic.CashExact(currency, line.kind == "payment" ? -line.price : line.Gross())]);
        }
    }

    public Bitmap Render(int page)
    {
        if (currencyReports is not null)
        {
            foreach (var report in currencyReports)
            {
                // Children are walked in order: with children of 2 and 1 pages, page 2 fails the
                // first check, becomes 0 and is drawn by the second child.
                if (page < report.PageCount) return report.Render(page);
                page -= report.PageCount;
            }
            throw new ArgumentOutOfRangeException(nameof(page));
        }
        // The caller owns the returned bitmap; if drawing fails, it is disposed before the
        // exception is rethrown.
        var bitmap = new Bitmap(Width, Height); try { using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.White); g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit; g.SmoothingMode = SmoothingMode.AntiAlias;
        g.DrawImage(BrandWordmark.LightArtwork, new RectangleF(86, 60, 232f, 232f * BrandWordmark.LightArtwork.Height / BrandWordmark.LightArtwork.Width));
        Text(g, project, 19, false, 720, 60, 434, 40, Muted, true); Text(g, title, 42, true, 86, 125, 1068, 58, Ink); Text(g, subtitle, 22, false, 86, 185, 1068, 46, Muted);
        // Four labels give boxes 267 pixels wide and three give 356; the last box is filled dark
        // as the headline figure.
        int cell = 1068 / labels.Length;
        for (int i = 0; i < labels.Length; i++)
        {
            int x = 86 + i * cell; bool emphasised = i == labels.Length - 1;
            using (var path = RoundPanel.Shape(new Rectangle(x, 253, cell - 12, 108), 14)) using (var fill = new SolidBrush(emphasised ? Ink : Color.FromArgb(239, 244, 251))) g.FillPath(fill, path);
            Text(g, labels[i], 17, false, x + 14, 264, cell - 40, 30, emphasised ? Color.White : Muted);
            Text(g, Logic.CashExact(currency, values[i]), 26, true, x + 14, 301, cell - 40, 44, emphasised ? Color.White : Ink);
        }
        if (rounding != 0) Text(g, "V ceně je zahrnuto zaokrouhlení " + (rounding > 0 ? "+" : "") + Logic.CashExact(currency, rounding), 16, false, 86, 364, 1068, 29, Muted);
        // Three labels mean the all-customers overview, which has a wide name column, and four
        // mean a customer statement; both width sets sum to 1068.
        int[] widths = labels.Length == 4 ? [142, 438, 290, 198] : [474, 198, 198, 198];
        using (var header = new SolidBrush(Color.FromArgb(239, 244, 251))) g.FillRectangle(header, 86, 398, 1068, 46);
        // The last column is always right-aligned, and in the overview every column after the name
        // is as well.
        int left = 86; for (int i = 0; i < 4; i++) { Text(g, columns[i], 17, true, left + 12, 398, widths[i] - 24, 46, Muted, i == 3 || labels.Length == 3 && i > 0); left += widths[i]; }
        int y = 444;
        foreach (var row in rows.Skip(page * RowsPerPage).Take(RowsPerPage))
        {
            left = 86;
            for (int i = 0; i < 4; i++) { Text(g, row[i], i == 2 && labels.Length == 4 ? 17 : 19, i == 3, left + 12, y + 4, widths[i] - 24, 80, i == 2 && labels.Length == 4 ? Muted : Ink, i == 3 || labels.Length == 3 && i > 0); left += widths[i]; }
            y += 88; using var rule = new Pen(Color.FromArgb(219, 227, 239)); g.DrawLine(rule, 86, y, 1154, y);
        }
        if (rows.Count == 0) Text(g, "Žádné položky pro zvolený výpis.", 20, false, 98, 454, 1044, 72, Muted);
        // PageCount here is this report's own, so in a multi-currency statement each currency
        // section numbers its pages from 1.
        Text(g, $"Rozpočítáno  ·  Strana {page + 1} / {PageCount}", 17, false, 86, 1640, 1068, 36, Muted); return bitmap; } catch { bitmap.Dispose(); throw; }
    }
    /// <summary>
    /// The font size is in pixels; text is centred vertically in its box and cut with an ellipsis
    /// when it overflows.
    /// </summary>
    internal static void Text(Graphics g, string text, float size, bool bold, int x, int y, int width, int height, Color color, bool right = false) { using var font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel); using var brush = new SolidBrush(color); using var format = new StringFormat { Alignment = right ? StringAlignment.Far : StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter }; g.DrawString(text, font, brush, new RectangleF(x, y, width, height), format); }
    public void SavePdf(string path) => SavePages(this, path);

    /// <summary>
    /// Each page is rendered, encoded and disposed before the next one, so only the compressed
    /// bytes are kept.
    /// </summary>
    internal static void SavePages(IPagedReport report, string path)
    {
        var pages = new List<byte[]>();
        for (int page = 0; page < report.PageCount; page++)
        {
            using var bitmap = report.Render(page); using var memory = new MemoryStream();
            // First throws when no JPEG encoder is installed, and then nothing is written.
            var jpeg = ImageCodecInfo.GetImageEncoders().First(x => x.MimeType == "image/jpeg"); using var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 93L);
            bitmap.Save(memory, jpeg, parameters); pages.Add(memory.ToArray());
        }
        MonthlyPdf.WriteImages(path, pages);
    }
}
