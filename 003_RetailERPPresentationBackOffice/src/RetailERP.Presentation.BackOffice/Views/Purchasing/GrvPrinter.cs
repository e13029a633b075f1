/*
 * Builds a multi-page A4 goods received voucher with WPF drawing and sends it to a printer.
 * PrintDirect asks the user to confirm and choose a printer, loads company details from the
 * database, then hands everything to BuildFixedDocument. BuildFixedDocument turns the lines into a
 * flat list of PrintItem entries with running totals and lays them out one page at a time. Each
 * page gets the full header on page 1 or a short continuation header after that, then the table
 * header, then as many items as fit. The drawing helpers share a vertical cursor passed by ref,
 * and Height must add the same amount that DrawItem adds so the fit check stays correct.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

/// <summary>
/// GRV print using FixedDocument + DrawingVisual.
/// </summary>
public static class GrvPrinter
{
    // A4 at 96 dpi
    private const double PageW   = 793.7;
    private const double PageH   = 1122.5;
    private const double ML      = 48.0;
    private const double MT      = 36.0;
    private const double MB      = 36.0;
    /// <summary>
    /// Printable width between the equal left and right margins: 793.7 - 2 × 48 = 697.7.
    /// </summary>
    private const double CW      = PageW - ML * 2;   // 697.7

    // Column widths and x origins (total 697.7)
    private static readonly double[] CX  = [48.0, 138.0, 435.7, 505.7, 615.7];
    private static readonly double[] CWd = [90.0, 297.7,  70.0, 110.0, 130.0];

    // Colours
    private static readonly Color Navy      = Color.FromRgb(0x1E, 0x3A, 0x5F);
    private static readonly Color LightBlue = Color.FromRgb(0xDC, 0xE6, 0xF2);
    private static readonly Color SubtotalBg = Color.FromRgb(0xF5, 0xF6, 0xF8);
    private static readonly Color Stripe     = Color.FromArgb(0x16, 0xC8, 0xC8, 0xDC);

    private const double ColHdrH   = 18.0;
    private const double RowH      = 16.0;
    private const double SubtotalH = 18.0;
    private const double TotalH    = 22.0;
    private const double SpacerH   = 10.0;
    private const double FooterH   = 22.0;
    private const double PageFtr   = 16.0;

    // ─── Data ────────────────────────────────────────────────────────────

    public sealed record GrvPrintHeader(
        string GrvNumber,
        string Date,
        string SupplierName,
        string Reference);

    public sealed record GrvPrintLine(
        string Sku,
        string ProductName,
        decimal Quantity,
        decimal CostExVat,
        decimal CostInclVat,
        decimal VatAmount);

    private sealed record CompanyHeader(
        string TradingName, string? AddressLine1, string? AddressLine2,
        string? City, string? Province, string? PostalCode, string? Telephone,
        string? VatNumber = null);

    // ─── Public API ──────────────────────────────────────────────────────

    public static void PrintDirect(GrvPrintHeader header, IReadOnlyList<GrvPrintLine> lines)
    {
        // The confirmation comes first and the print dialog second; cancelling either one returns
        // before the database is read or a document is built.
        var result = MessageBox.Show(
            "Send GRV " + header.GrvNumber + " to printer?",
            "Print GRV",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        var pd = new PrintDialog();
        if (pd.ShowDialog() != true) return;

        // Company details are loaded only after the user has picked a printer.
        var company = LoadCompanySettings();
        var doc     = BuildFixedDocument(company, header, lines);
        pd.PrintDocument(doc.DocumentPaginator, "GRV " + header.GrvNumber);
    }

    // ─── Document builder ────────────────────────────────────────────────

    private static FixedDocument BuildFixedDocument(
        CompanyHeader company,
        GrvPrintHeader header,
        IReadOnlyList<GrvPrintLine> lines)
    {
        // The typefaces are created once per document and passed to every helper.
        var tfNormal = new Typeface("Segoe UI");
        var tfBold   = new Typeface(
            new FontFamily("Segoe UI"),
            FontStyles.Normal,
            FontWeights.Bold,
            FontStretches.Normal);

        // Build flat item list
        var items = new List<PrintItem>();
        decimal runExVat = 0, runVat = 0, grandTotal = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            var l         = lines[i];
            // A line's total is the incl-VAT unit cost times quantity, e.g. 2.5 × 11.50 = 28.75;
            // the ex-VAT and VAT sums are also per unit times quantity.
            var lineTotal = l.CostInclVat * l.Quantity;
            runExVat  += l.CostExVat  * l.Quantity;
            runVat    += l.VatAmount  * l.Quantity;
            // The grand total adds up the incl-VAT line totals; it is not computed as runExVat
            // plus runVat.
            grandTotal += lineTotal;
            items.Add(new PrintItem(ItemKind.DataRow,
                l.Sku, l.ProductName,
                l.Quantity.ToString("0.##", CultureInfo.InvariantCulture),
                $"R {l.CostInclVat:N2}",
                $"R {lineTotal:N2}",
                (i % 2) == 1));
        }

        // After the data rows, the summary block follows in a fixed order: spacer, ex-VAT
        // subtotal, VAT, total, spacer, then the footer. With no lines, this block still yields
        // one page showing zero totals.
        items.Add(new PrintItem(ItemKind.Spacer));
        items.Add(new PrintItem(ItemKind.SubtotalRow,
            "Subtotal (excl VAT):", $"R {runExVat:N2}"));
        items.Add(new PrintItem(ItemKind.SubtotalRow,
            "VAT:", $"R {runVat:N2}"));
        items.Add(new PrintItem(ItemKind.TotalRow,
            "TOTAL (incl VAT):", $"R {grandTotal:N2}"));
        items.Add(new PrintItem(ItemKind.Spacer));
        items.Add(new PrintItem(ItemKind.Footer,
            $"{company.TradingName}  |  Printed by Silica Accounts Lite  |  {DateTime.Now:dd MMM yyyy  HH:mm}"));

        // Paginate
        var doc     = new FixedDocument();
        int pageNum = 0;
        int idx     = 0;

        // Each pass of the outer loop produces one page. It resumes at idx, where the previous
        // page stopped.
        while (idx < items.Count)
        {
            pageNum++;
            var drawing = new DrawingVisual();

            using (var dc = drawing.RenderOpen())
            {
                double y = MT;
                // Bottom of the usable area: 1122.5 - 36 - 16 = 1070.5. Space is left below it for
                // the page number.
                double yLimit = PageH - MB - PageFtr;

                if (pageNum == 1)
                    DrawPage1Header(dc, company, header, tfNormal, tfBold, ref y);
                else
                    DrawContinuationHeader(dc, header.GrvNumber, pageNum, tfBold, ref y);

                DrawTableHeader(dc, tfBold, ref y);

                while (idx < items.Count)
                {
                    var item = items[idx];
                    // An item that would cross yLimit starts the next page. The footer skips this
                    // check, so it always lands on the same page as the item before it, even if it
                    // runs past the limit.
                    if (item.Kind != ItemKind.Footer && y + Height(item) > yLimit)
                        break;
                    DrawItem(dc, item, tfNormal, tfBold, ref y);
                    idx++;
                }

                // Drawn at 1122.5 - 36 + 4 = 1090.5, which is below yLimit, so it never overlaps
                // table content.
                DrawText(dc, $"Page {pageNum}", tfNormal, 8,
                    Brushes.Gray, PageW / 2, PageH - MB + 4, centered: true);
            }

            // Every page is wrapped as visual host → FixedPage → PageContent before being added to
            // the document. PageContent takes its page through IAddChild.
            var host = new Printing.VisualHost(drawing) { Width = PageW, Height = PageH };
            var fp   = new FixedPage { Width = PageW, Height = PageH };
            fp.Children.Add(host);
            PageContent pc = new();
            ((IAddChild)pc).AddChild(fp);
            doc.Pages.Add(pc);
        }

        return doc;
    }

    // ─── Drawing helpers ─────────────────────────────────────────────────

    private static void DrawPage1Header(
        DrawingContext dc,
        CompanyHeader company,
        GrvPrintHeader header,
        Typeface tfNormal,
        Typeface tfBold,
        ref double y)
    {
        // The left block is 697.7 × 0.55 ≈ 383.7 wide. The right block is right-aligned against
        // the margin at 745.7.
        double leftW  = CW * 0.55;
        double rightX = ML + CW;
        // The starting y is saved so the title and printed date on the right line up with the
        // company name, whatever y the address lines move to.
        double topY   = y;

        // Left: company name + address
        DrawText(dc, company.TradingName, tfBold, 14,
            new SolidColorBrush(Navy), ML, y, maxWidth: leftW);
        y += 20;

        foreach (var line in GetCompanyLines(company))
        {
            DrawText(dc, line, tfNormal, 9,
                Brushes.DimGray, ML, y, maxWidth: leftW);
            y += 13;
        }

        // Right: GRV title + date (anchored at rightX)
        DrawText(dc, "GOODS RECEIVED VOUCHER", tfBold, 13,
            new SolidColorBrush(Navy), rightX, topY, rightAligned: true);
        DrawText(dc, $"Printed: {DateTime.Now:dd MMM yyyy  HH:mm}", tfNormal, 9,
            Brushes.DimGray, rightX, topY + 22, rightAligned: true);

        // The rule is drawn below whichever left-hand content ended last. The right-hand title and
        // date do not move y.
        y += 8;
        dc.DrawLine(new Pen(new SolidColorBrush(Navy), 1.5),
            new Point(ML, y), new Point(ML + CW, y));
        y += SpacerH;

        // Header details
        double rightColY = y;
        DrawText(dc, "GRV Number:   " + header.GrvNumber, tfBold, 11,
            new SolidColorBrush(Navy), ML, y, maxWidth: CW * 0.5);
        y += 18;
        DrawText(dc, "Date:             " + header.Date, tfNormal, 9,
            Brushes.Black, ML, y, maxWidth: CW * 0.5);
        y += 13;
        // The reference line is optional; leaving it out only shortens the left column.
        if (!string.IsNullOrWhiteSpace(header.Reference))
        {
            DrawText(dc, "Reference:     " + header.Reference, tfNormal, 9,
                Brushes.Black, ML, y, maxWidth: CW * 0.5);
            y += 13;
        }

        // Supplier — right column
        DrawText(dc, "SUPPLIER", tfBold, 10,
            new SolidColorBrush(Navy), rightX, rightColY, rightAligned: true);
        DrawText(dc, header.SupplierName, tfNormal, 9,
            Brushes.Black, rightX, rightColY + 16, rightAligned: true);

        y += 12;
    }

    private static IEnumerable<string> GetCompanyLines(CompanyHeader c)
    {
        // The null-forgiving operator is safe to use here because IsNullOrWhiteSpace has already
        // rejected null.
        if (!string.IsNullOrWhiteSpace(c.AddressLine1)) yield return c.AddressLine1!;
        if (!string.IsNullOrWhiteSpace(c.AddressLine2)) yield return c.AddressLine2!;
        // City, province and postal code share one line, e.g. "A", null, " 123 " becomes "A, 123".
        // If all three are blank, the line is skipped.
        var cityLine = JoinNonEmpty(", ", c.City, c.Province, c.PostalCode);
        if (!string.IsNullOrWhiteSpace(cityLine))       yield return cityLine;
        if (!string.IsNullOrWhiteSpace(c.Telephone))    yield return "Tel: " + c.Telephone;
        if (!string.IsNullOrWhiteSpace(c.VatNumber))    yield return "VAT No: " + c.VatNumber;
    }

    /// <summary>
    /// The continuation header always advances y by 16 + 8 = 24. Page 1's header height depends on
    /// how many address and reference lines there are.
    /// </summary>
    private static void DrawContinuationHeader(
        DrawingContext dc,
        string grvNumber,
        int pageNum,
        Typeface tfBold,
        ref double y)
    {
        DrawText(dc,
            $"GOODS RECEIVED VOUCHER  {grvNumber}   (continued)   Page {pageNum}",
            tfBold, 10, new SolidColorBrush(Navy), ML, y, maxWidth: CW);
        y += 16;
        dc.DrawLine(new Pen(Brushes.DarkGray, 0.6),
            new Point(ML, y), new Point(ML + CW, y));
        y += 8;
    }

    /// <summary>
    /// A navy band of height ColHdrH. Header text is inset 4 units from the column edges, matching
    /// the data rows below.
    /// </summary>
    private static void DrawTableHeader(DrawingContext dc, Typeface tfBold, ref double y)
    {
        dc.DrawRectangle(new SolidColorBrush(Navy), null,
            new Rect(ML, y, CW, ColHdrH));

        // Left-aligned headers (SKU, DESCRIPTION)
        DrawText(dc, "SKU",         tfBold, 9, Brushes.White, CX[0] + 4, y + 4);
        DrawText(dc, "DESCRIPTION", tfBold, 9, Brushes.White, CX[1] + 4, y + 4);

        // Right-aligned headers — right edge = CX[n] + CWd[n], matching data rows
        DrawText(dc, "QTY",
            tfBold, 9, Brushes.White, CX[2] + CWd[2] - 4, y + 4, rightAligned: true);
        DrawText(dc, "UNIT COST INCL",
            tfBold, 9, Brushes.White, CX[3] + CWd[3] - 4, y + 4, rightAligned: true);
        DrawText(dc, "LINE TOTAL",
            tfBold, 9, Brushes.White, CX[4] + CWd[4] - 4, y + 4, rightAligned: true);

        y += ColHdrH;
    }

    private static void DrawItem(
        DrawingContext dc,
        PrintItem item,
        Typeface tfNormal,
        Typeface tfBold,
        ref double y)
    {
        switch (item.Kind)
        {
            case ItemKind.Spacer:
                y += SpacerH;
                break;

            case ItemKind.DataRow:
                if (item.Striped)
                    dc.DrawRectangle(new SolidColorBrush(Stripe), null,
                        new Rect(ML, y, CW, RowH));
                // Only SKU and description get a maxWidth (column width minus 8), so they trim
                // with an ellipsis. The right-aligned numeric columns are not bounded.
                DrawText(dc, item.C0, tfBold,   9, Brushes.Black, CX[0] + 4,          y + 2, maxWidth: CWd[0] - 8);
                DrawText(dc, item.C1, tfNormal, 9, Brushes.Black, CX[1] + 4,          y + 2, maxWidth: CWd[1] - 8);
                DrawText(dc, item.C2, tfNormal, 9, Brushes.Black, CX[2] + CWd[2] - 4, y + 2, rightAligned: true);
                DrawText(dc, item.C3, tfNormal, 9, Brushes.Black, CX[3] + CWd[3] - 4, y + 2, rightAligned: true);
                DrawText(dc, item.C4, tfNormal, 9, Brushes.Black, CX[4] + CWd[4] - 4, y + 2, rightAligned: true);
                y += RowH;
                break;

            case ItemKind.SubtotalRow:
                dc.DrawRectangle(new SolidColorBrush(SubtotalBg), null,
                    new Rect(ML, y, CW, SubtotalH));
                // The label's right edge sits at the unit cost column edge (505.7 + 110 - 4 =
                // 611.7). The value's right edge sits at the line total column edge (741.7).
                DrawText(dc, item.C0, tfNormal, 9, Brushes.Black,
                    CX[3] + CWd[3] - 4, y + 3, rightAligned: true);
                DrawText(dc, item.C1, tfNormal, 9, Brushes.Black,
                    CX[4] + CWd[4] - 4, y + 3, rightAligned: true);
                y += SubtotalH;
                break;

            case ItemKind.TotalRow:
                dc.DrawRectangle(new SolidColorBrush(LightBlue), null,
                    new Rect(ML, y, CW, TotalH));
                DrawText(dc, item.C0, tfBold, 10, Brushes.Black,
                    CX[3] + CWd[3] - 4, y + 4, rightAligned: true);
                DrawText(dc, item.C1, tfBold, 10, Brushes.Black,
                    CX[4] + CWd[4] - 4, y + 4, rightAligned: true);
                y += TotalH;
                break;

            case ItemKind.Footer:
                // The footer advances 4 + 4 + FooterH = 30. Height reports FooterH + 8 to match.
                y += 4;
                dc.DrawLine(new Pen(Brushes.LightGray, 0.5),
                    new Point(ML, y), new Point(ML + CW, y));
                y += 4;
                DrawText(dc, item.C0, tfNormal, 9, Brushes.Gray,
                    PageW / 2, y, centered: true);
                y += FooterH;
                break;
        }
    }

    /// <summary>
    /// Must return exactly what DrawItem adds to y for each kind, or pagination will overfill or
    /// underfill pages.
    /// </summary>
    private static double Height(PrintItem item) => item.Kind switch
    {
        ItemKind.DataRow     => RowH,
        ItemKind.SubtotalRow => SubtotalH,
        ItemKind.TotalRow    => TotalH,
        ItemKind.Spacer      => SpacerH,
        ItemKind.Footer      => FooterH + 8,
        _                    => 0,
    };

    // ─── Company settings ────────────────────────────────────────────────

    private static CompanyHeader LoadCompanySettings()
    {
        try
        {
            var cs = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
            using var db = new RetailErpDbContext(
                new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options);

            // Reads without tracking and takes the row with the earliest CreatedUtc. If no row
            // exists, a header with a fixed trading name and no address is used.
            var row = db.CompanySettings.AsNoTracking().OrderBy(x => x.CreatedUtc).FirstOrDefault();
            return row is null
                ? new CompanyHeader("Silica Accounts Lite", null, null, null, null, null, null)
                : new CompanyHeader(row.TradingName, row.AddressLine1, row.AddressLine2,
                                    row.City, row.Province, row.PostalCode, row.Telephone,
                                    row.VatNumber);
        }
        catch
        {
            return new CompanyHeader("Silica Accounts Lite", null, null, null, null, null, null);
        }
    }

    // ─── FormattedText helper ────────────────────────────────────────────

    private static void DrawText(
        DrawingContext dc,
        string text,
        Typeface typeface,
        double emSize,
        Brush brush,
        double x,
        double y,
        bool rightAligned = false,
        bool centered = false,
        double maxWidth = 0)
    {
        // Null or empty text draws nothing, so blank PrintItem columns (default "") and missing
        // values cost no layout work.
        if (string.IsNullOrEmpty(text)) return;

        var ft = new FormattedText(
            text, CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, typeface, emSize, brush, 1.0);

        // Trim left-aligned text at maxWidth to prevent overflow into next column
        if (maxWidth > 0 && !rightAligned && !centered)
        {
            ft.MaxTextWidth = maxWidth;
            ft.MaxLineCount = 1;
            ft.Trimming     = TextTrimming.CharacterEllipsis;
        }

        // The anchor x is treated as the right edge or the centre when asked, e.g. a 50-wide
        // string right-aligned at 741.7 starts at 691.7.
        double dx = rightAligned ? x - ft.Width
                  : centered    ? x - ft.Width / 2
                  : x;
        dc.DrawText(ft, new Point(dx, y));
    }

    // ─── Utility ─────────────────────────────────────────────────────────

    private static string JoinNonEmpty(string sep, params string?[] parts)
    {
        // Whitespace-only and null parts are dropped and the rest trimmed. If every part is blank,
        // the result is an empty string.
        var list = new List<string>();
        foreach (var p in parts)
            if (!string.IsNullOrWhiteSpace(p)) list.Add(p.Trim());
        return string.Join(sep, list);
    }

    // ─── Inner types ─────────────────────────────────────────────────────

    private enum ItemKind { DataRow, SubtotalRow, TotalRow, Spacer, Footer }

    /// <summary>
    /// C0–C4 hold the five table columns for data rows. Subtotal and total rows use C0 for the
    /// label and C1 for the amount; the footer uses only C0.
    /// </summary>
    private sealed record PrintItem(
        ItemKind Kind,
        string C0 = "", string C1 = "", string C2 = "",
        string C3 = "", string C4 = "",
        bool Striped = false);
}
