/*
 * Prints a stock valuation report. PrintDirect asks the user to confirm and to pick a printer,
 * then BuildFixedDocument turns the rows into a FixedDocument of A4 pages. BuildItemList first
 * flattens the rows into typed print items: category headers, data rows, subtotals, the grand
 * total, spacers and a footer. The page loop then draws those items in order with DrawItem until
 * the next one would cross the page bottom. Height must return the same amount that DrawItem
 * advances y for each kind, or pages will overlap or leave gaps. LoadCompanySettings reads the
 * header details from the database and falls back to a name-only header on any failure.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace RetailERP.Presentation.BackOffice.Views.Inventory;


/// <summary>
/// Static and stateless; every call builds its own items, visuals and brushes, so nothing carries
/// over between prints.
/// </summary>
public static class StockValuationPrinter
{
    /// <summary>
    /// One input line of the report. TotalValue is printed and summed as given; it is not
    /// recomputed from StockOnHand and UnitCost. A non-blank Category on any row switches the whole
    /// report to the grouped layout.
    /// </summary>
    public sealed record PrintRow(
        string   Sku,
        string   ProductName,
        decimal  StockOnHand,
        decimal  UnitCost,
        decimal  TotalValue,
        string   Category      = "",
        decimal? ReorderLevel  = null);

    /// <summary>
    /// Company details for the first-page header; GetCompanyLines skips any part that is null or
    /// blank.
    /// </summary>
    private sealed record CompanyHeader(
        string  TradingName,
        string? AddressLine1,
        string? AddressLine2,
        string? City,
        string? Province,
        string? PostalCode,
        string? Telephone,
        string? VatNumber = null);

    /// <summary>
    /// Selects how DrawItem paints a PrintItem and how much height Height reserves for it.
    /// </summary>
    private enum ItemKind { DataRow, CategoryHeader, SubTotalRow, TotalRow, Spacer, Footer }

    /// <summary>
    /// A pre-formatted printable line whose C0 to C5 texts follow the column order of CX (SKU,
    /// description, quantity, cost, reorder, total). Subtotal and total rows fill only C0 and C5,
    /// and category headers and the footer fill only C0.
    /// </summary>
    private sealed record PrintItem(
        ItemKind Kind,
        string   C0       = "",
        string   C1       = "",
        string   C2       = "",
        string   C3       = "",
        string   C4       = "",
        string   C5       = "",
        bool     Striped  = false,
        bool     LowStock = false);

    // A4 portrait at 96 DPI  (793.7 x 1122.5 px)
    private const double PageW   = 793.7;
    private const double PageH   = 1122.5;
    private const double ML      = 48.0;   // left  margin
    private const double MT      = 36.0;   // top   margin
    private const double MB      = 36.0;   // bottom margin
    /// <summary>
    /// The right edge ML + CW = 745.7 is where right-aligned header text and the last column end.
    /// </summary>
    private const double CW      = 697.7;  // content width = PageW - ML*2

    // Row heights
    private const double ColHdrH = 20.0;
    private const double CatHdrH = 18.0;
    private const double RowH    = 16.0;
    private const double SubTotH = 18.0;
    private const double TotalH  = 22.0;
    private const double SpacerH = 6.0;
    private const double FooterH = 22.0;
    /// <summary>
    /// Space kept above the bottom margin for the page number; the fill loop stops at PageH - MB -
    /// PageFtr = 1070.5.
    /// </summary>
    private const double PageFtr = 16.0;

    // Column x-offsets & widths: SKU | Description | Qty | Cost | Reorder | Total
    private static readonly double[] CX  = { 48, 133, 403, 488, 573, 648 };
    /// <summary>
    /// CX[i] is the left edge of column i and CWd[i] is its width. CX[0] equals ML, and CX[5] +
    /// CWd[5] = 745.7 reaches the right margin. Right-aligned columns are drawn at CX + CWd - 4, so
    /// the quantity column ends at 403 + 85 - 4 = 484.
    /// </summary>
    private static readonly double[] CWd = {  85, 270,  85,  85,  75, 97.7 };

    private static readonly Color Navy     = Color.FromRgb( 30,  58,  95);
    private static readonly Color CatBg    = Color.FromRgb( 60,  90, 130);
    private static readonly Color SubBg    = Color.FromRgb(200, 215, 235);
    private static readonly Color TotalBg  = Color.FromRgb(220, 230, 242);
    /// <summary>
    /// The alpha of 22 out of 255 keeps striped rows light behind black text.
    /// </summary>
    private static readonly Color Stripe   = Color.FromArgb(22, 200, 200, 220);
    private static readonly Color Green    = Color.FromRgb(  0, 100,   0);

    public static void PrintDirect(
        IReadOnlyList<PrintRow> rows,
        DateTime? asOfDate = null)
    {
        // An empty list shows a message and prints nothing, so BuildFixedDocument is never reached
        // with zero rows.
        if (rows.Count == 0)
        {
            MessageBox.Show("No stock items to print.", "Stock Valuation",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirm = MessageBox.Show(
            $"Send Stock Valuation Report ({rows.Count} item(s)) to printer?",
            "Print Stock Valuation",
            MessageBoxButton.YesNo, MessageBoxImage.Question);

        // Any answer other than Yes, including closing the box, cancels before the print dialog
        // opens.
        if (confirm != MessageBoxResult.Yes) return;

        var dlg = new PrintDialog();
        // ShowDialog returns a nullable bool, and only an explicit true continues.
        if (dlg.ShowDialog() != true) return;

        // Company settings are loaded only after the user commits, so a cancelled print never
        // touches the database here.
        var company  = LoadCompanySettings();
        var document = BuildFixedDocument(company, rows, asOfDate);
        dlg.PrintDocument(document.DocumentPaginator, "Stock Valuation Report");
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // DOCUMENT BUILD — paginate items across fixed pages
    // ═══════════════════════════════════════════════════════════════════════════
    private static FixedDocument BuildFixedDocument(
        CompanyHeader company,
        IReadOnlyList<PrintRow> rows,
        DateTime? asOfDate)
    {
        var normalTypeface = new Typeface("Segoe UI");
        var boldTypeface   = new Typeface(new FontFamily("Segoe UI"),
            FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        // All item text is formatted up front, so the page loop only measures and draws.
        var printItems = BuildItemList(rows);
        var fixedDoc   = new FixedDocument();

        int pageNum    = 0;
        int itemIdx    = 0;

        // Each outer iteration makes one page. itemIdx persists across pages, so each item is
        // drawn exactly once.
        while (itemIdx < printItems.Count)
        {
            pageNum++;
            var visual  = new DrawingVisual();

            using (var dc = visual.RenderOpen())
            {
                double y       = MT;
                // Items may be drawn down to this line; the page number uses the space below it.
                double bottom  = PageH - MB - PageFtr;

                // ── Page 1 header block ──────────────────────────────────────
                if (pageNum == 1)
                {
                    // Page 1 gets the full company and report header, while later pages get a
                    // one-line continuation header, so page 1 holds fewer rows.
                    DrawPage1Header(dc, company, asOfDate, normalTypeface, boldTypeface, ref y);
                }
                else
                {
                    DrawContinuationHeader(dc, pageNum, boldTypeface, ref y);
                }

                // ── Column header row (repeated every page) ──────────────────
                DrawTableHeader(dc, boldTypeface, ref y);

                // ── Fill items until page is full ────────────────────────────
                while (itemIdx < printItems.Count)
                {
                    var item = printItems[itemIdx];
                    double h = Height(item);
                    // Items are never split: one that does not fit starts the next page. Every
                    // item is shorter than the free space on a fresh page, so each page makes
                    // progress. The footer is exempt from the check and is drawn wherever it is
                    // reached, even past bottom, so reaching it never starts a new page.
                    if (y + h > bottom && item.Kind != ItemKind.Footer) break;

                    DrawItem(dc, item, normalTypeface, boldTypeface, ref y);
                    itemIdx++;
                }

                // ── Page number ──────────────────────────────────────────────
                DrawText(dc, $"Page {pageNum}", normalTypeface, 8,
                    Brushes.Gray, PageW / 2, PageH - MB + 4, centered: true);
            }

            // The finished visual is wrapped in Printing.VisualHost, sized to the full page, and
            // becomes the FixedPage's only child.
            var host = new Printing.VisualHost(visual)
            {
                Width = PageW, Height = PageH,
            };
            var fixedPage = new FixedPage { Width = PageW, Height = PageH };
            fixedPage.Children.Add(host);

            // PageContent receives its FixedPage through IAddChild.
            var pageContent = new PageContent();
            ((IAddChild)pageContent).AddChild(fixedPage);
            fixedDoc.Pages.Add(pageContent);
        }

        return fixedDoc;
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // BUILD ITEM LIST — converts PrintRows into a flat list of typed items
    // ═══════════════════════════════════════════════════════════════════════════
    private static List<PrintItem> BuildItemList(IReadOnlyList<PrintRow> rows)
    {
        var items    = new List<PrintItem>();
        // Grouping is all or nothing. If any row has a category, rows without one are gathered
        // under "(Uncategorised)"; if none do, a flat list sorted by SKU is produced instead.
        bool grouped = rows.Any(r => !string.IsNullOrWhiteSpace(r.Category));
        decimal grandTotal = 0;

        if (grouped)
        {
            // Categories are trimmed before grouping, so " Tools" and "Tools" merge into one
            // group. Groups are ordered by name using the default string comparison.
            var groups = rows
                .GroupBy(r => string.IsNullOrWhiteSpace(r.Category)
                    ? "(Uncategorised)"
                    : r.Category.Trim())
                .OrderBy(g => g.Key);

            foreach (var group in groups)
            {
                items.Add(new PrintItem(ItemKind.CategoryHeader, group.Key));

                decimal groupTotal = 0;
                // The stripe counter restarts in each group, so the first row after every category
                // header is unstriped.
                int     rowIdx     = 0;

                foreach (var r in group.OrderBy(x => x.Sku).ToList())
                {
                    groupTotal  += r.TotalValue;
                    grandTotal  += r.TotalValue;
                    // Low stock means strictly below the reorder level. Stock 4 with a level of 5
                    // is low, stock 5 is not, and a null level is never low.
                    bool lowStock = r.ReorderLevel.HasValue && r.StockOnHand < r.ReorderLevel.Value;

                    // Numbers are formatted here with the current culture's N2 and N0 patterns and
                    // an "R " prefix; the drawing code only measures these strings.
                    items.Add(new PrintItem(ItemKind.DataRow,
                        r.Sku,
                        r.ProductName,
                        r.StockOnHand.ToString("N2"),
                        $"R {r.UnitCost:N2}",
                        r.ReorderLevel.HasValue ? r.ReorderLevel.Value.ToString("N0") : "-",
                        $"R {r.TotalValue:N2}",
                        Striped:  rowIdx % 2 == 1,
                        LowStock: lowStock));
                    rowIdx++;
                }

                // The subtotal label goes in C0 and the amount in C5; DrawText skips the empty
                // middle columns.
                items.Add(new PrintItem(ItemKind.SubTotalRow,
                    $"  {group.Key}  subtotal",
                    "", "", "", "",
                    $"R {groupTotal:N2}"));
                items.Add(new PrintItem(ItemKind.Spacer));
            }
        }
        else
        {
            // The flat layout uses the same row format as the grouped one, with stripes on every
            // odd index of the SKU-sorted list.
            var sorted = rows.OrderBy(r => r.Sku).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                var r = sorted[i];
                grandTotal += r.TotalValue;
                bool lowStock = r.ReorderLevel.HasValue && r.StockOnHand < r.ReorderLevel.Value;

                items.Add(new PrintItem(ItemKind.DataRow,
                    r.Sku,
                    r.ProductName,
                    r.StockOnHand.ToString("N2"),
                    $"R {r.UnitCost:N2}",
                    r.ReorderLevel.HasValue ? r.ReorderLevel.Value.ToString("N0") : "-",
                    $"R {r.TotalValue:N2}",
                    Striped:  i % 2 == 1,
                    LowStock: lowStock));
            }
        }

        // Grand total
        items.Add(new PrintItem(ItemKind.Spacer));
        // The count is of input rows, not printed items, and the amount is the sum of TotalValue
        // over every row.
        items.Add(new PrintItem(ItemKind.TotalRow,
            $"GRAND TOTAL  ({rows.Count} item(s))",
            "", "", "", "",
            $"R {grandTotal:N2}"));
        items.Add(new PrintItem(ItemKind.Spacer));

        // Footer
        items.Add(new PrintItem(ItemKind.Footer,
            $"{LoadCompanySettings().TradingName}  |  Printed by Silica Accounts Lite  |  {DateTime.Now:dd MMM yyyy  HH:mm}"));

        // The list always ends with spacer, total, spacer and footer, so the footer is the last
        // item drawn.
        return items;
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // DRAWING HELPERS
    // ═══════════════════════════════════════════════════════════════════════════

    private static void DrawPage1Header(
        DrawingContext dc, CompanyHeader company,
        DateTime? asOfDate,
        Typeface tfNormal, Typeface tfBold,
        ref double y)
    {
        // The company block takes the left 55% of the content width (697.7 × 0.55 ≈ 383.7 px),
        // with long names trimmed. The report title and dates are right-aligned to the right
        // margin, starting from the same topY.
        double halfW  = CW * 0.55;
        double topY   = y;

        // Left column — company
        DrawText(dc, company.TradingName, tfBold, 14,
            new SolidColorBrush(Navy), ML, y, maxWidth: halfW);
        y += RowH + 4;

        foreach (var line in GetCompanyLines(company))
        {
            DrawText(dc, line, tfNormal, 9, Brushes.DimGray, ML, y, maxWidth: halfW);
            y += 13;
        }

        // Right column — report info
        DrawText(dc, "STOCK VALUATION REPORT", tfBold, 14,
            new SolidColorBrush(Navy), PageW - ML, topY, rightAligned: true);
        // The right column sits at fixed offsets from topY (title, +22, +35) and never moves y.
        // The final y therefore depends only on how many company lines were printed.
        DrawText(dc, "As of: " + (asOfDate.HasValue ? asOfDate.Value.ToString("dd MMM yyyy") : DateTime.Today.ToString("dd MMM yyyy")),
            tfNormal, 9, Brushes.Black, PageW - ML, topY + RowH + 6, rightAligned: true);
        DrawText(dc, $"Printed: {DateTime.Now:dd MMM yyyy  HH:mm}",
            tfNormal, 9, Brushes.DimGray, PageW - ML, topY + 35, rightAligned: true);

        // The rule's position follows the left column: MT + 20 + 13 per company line + 8.
        y += 8;
        dc.DrawLine(new Pen(new SolidColorBrush(Navy), 1.5),
            new Point(ML, y), new Point(PageW - ML, y));
        y += 10;
    }

    /// <summary>
    /// Yields only non-blank lines, so missing fields leave no gaps. City, province and postal code
    /// share one comma-joined line.
    /// </summary>
    private static IEnumerable<string> GetCompanyLines(CompanyHeader c)
    {
        if (!string.IsNullOrWhiteSpace(c.AddressLine1)) yield return c.AddressLine1;
        if (!string.IsNullOrWhiteSpace(c.AddressLine2)) yield return c.AddressLine2;
        var cityLine = JoinNonEmpty(", ", c.City, c.Province, c.PostalCode);
        if (!string.IsNullOrWhiteSpace(cityLine)) yield return cityLine;
        if (!string.IsNullOrWhiteSpace(c.Telephone)) yield return "Tel: " + c.Telephone;
        if (!string.IsNullOrWhiteSpace(c.VatNumber)) yield return "VAT No: " + c.VatNumber;
    }

    private static void DrawContinuationHeader(
        DrawingContext dc, int pageNum,
        Typeface tfBold,
        ref double y)
    {
        // The page number appears here as well as at the foot of the page.
        DrawText(dc, $"STOCK VALUATION REPORT  (continued)  Page {pageNum}",
            tfBold, 10, new SolidColorBrush(Navy), ML, y, maxWidth: CW);
        y += 16;
        dc.DrawLine(new Pen(Brushes.DarkGray, 0.6),
            new Point(ML, y), new Point(PageW - ML, y));
        y += 8;
    }

    /// <summary>
    /// The header labels use the same x positions as the data columns drawn by DrawItem, so a
    /// change to CX or CWd moves both.
    /// </summary>
    private static void DrawTableHeader(DrawingContext dc, Typeface tfBold, ref double y)
    {
        var navyBrush = new SolidColorBrush(Navy);

        dc.DrawRectangle(navyBrush, null,
            new Rect(ML, y, CW, ColHdrH));

        DrawText(dc, "SKU",         tfBold, 8, Brushes.White, CX[0] + 4,         y + 5);
        DrawText(dc, "DESCRIPTION", tfBold, 8, Brushes.White, CX[1] + 4,         y + 5);
        DrawText(dc, "QTY ON HAND", tfBold, 8, Brushes.White, CX[2] + CWd[2] - 4, y + 5, rightAligned: true);
        DrawText(dc, "UNIT COST",   tfBold, 8, Brushes.White, CX[3] + CWd[3] - 4, y + 5, rightAligned: true);
        DrawText(dc, "REORDER",     tfBold, 8, Brushes.White, CX[4] + CWd[4] - 4, y + 5, rightAligned: true);
        DrawText(dc, "TOTAL VALUE", tfBold, 8, Brushes.White, CX[5] + CWd[5] - 4, y + 5, rightAligned: true);

        // This header is redrawn on every page, between the page header and the first item.
        y += ColHdrH;
    }

    private static void DrawItem(
        DrawingContext dc, PrintItem item,
        Typeface tfNormal, Typeface tfBold,
        ref double y)
    {
        // Each branch must advance y by exactly Height(item); the footer's 4 + 4 + 22 equals
        // FooterH + 8.
        switch (item.Kind)
        {
            case ItemKind.Spacer:
                y += SpacerH;
                break;

            case ItemKind.CategoryHeader:
                dc.DrawRectangle(new SolidColorBrush(CatBg), null,
                    new Rect(ML, y, CW, CatHdrH));
                // The category label spans almost the full width and is trimmed with an ellipsis
                // when it is too long.
                DrawText(dc, item.C0.ToUpper(), tfBold, 8, Brushes.White, CX[0] + 6, y + 4, maxWidth: CW - 10);
                y += CatHdrH;
                break;

            case ItemKind.DataRow:
                if (item.Striped)
                    dc.DrawRectangle(new SolidColorBrush(Stripe), null,
                        new Rect(ML, y, CW, RowH));

                DrawText(dc, item.C0, tfNormal, 8, Brushes.Black, CX[0] + 4,                                  y + 2, maxWidth: CWd[0] - 6);
                DrawText(dc, item.C1, tfNormal, 8, Brushes.Black, CX[1] + 4,                                  y + 2, maxWidth: CWd[1] - 8);
                // The quantity turns red when BuildItemList flagged the row as LowStock.
                DrawText(dc, item.C2, tfNormal, 8, item.LowStock ? new SolidColorBrush(Color.FromRgb(180,0,0)) : Brushes.Black, CX[2] + CWd[2] - 4, y + 2, rightAligned: true);
                DrawText(dc, item.C3, tfNormal, 8, Brushes.Black, CX[3] + CWd[3] - 4,                         y + 2, rightAligned: true);
                DrawText(dc, item.C4, tfNormal, 8, Brushes.Gray,  CX[4] + CWd[4] - 4,                         y + 2, rightAligned: true);
                DrawText(dc, item.C5, tfBold,   8, new SolidColorBrush(Green), CX[5] + CWd[5] - 4,            y + 2, rightAligned: true);
                y += RowH;
                break;

            case ItemKind.SubTotalRow:
                dc.DrawRectangle(new SolidColorBrush(SubBg), null,
                    new Rect(ML, y, CW, SubTotH));
                // The label may span the first five columns (85 + 270 + 85 + 85 + 75 = 600, minus
                // 10) because subtotal rows leave them empty.
                DrawText(dc, item.C0, tfBold, 8, Brushes.Black, CX[0] + 6, y + 3,
                    maxWidth: CWd[0] + CWd[1] + CWd[2] + CWd[3] + CWd[4] - 10);
                DrawText(dc, item.C5, tfBold, 8, new SolidColorBrush(Green),
                    CX[5] + CWd[5] - 4, y + 3, rightAligned: true);
                y += SubTotH;
                break;

            case ItemKind.TotalRow:
                dc.DrawRectangle(new SolidColorBrush(TotalBg), null,
                    new Rect(ML, y, CW, TotalH));
                DrawText(dc, item.C0, tfBold, 9, Brushes.Black, CX[0] + 6, y + 5);
                DrawText(dc, item.C5, tfBold, 10, new SolidColorBrush(Green),
                    CX[5] + CWd[5] - 4, y + 5, rightAligned: true);
                y += TotalH;
                break;

            case ItemKind.Footer:
                y += 4;
                dc.DrawLine(new Pen(Brushes.LightGray, 0.5),
                    new Point(ML, y), new Point(PageW - ML, y));
                y += 4;
                DrawText(dc, item.C0, tfNormal, 9, Brushes.Gray,
                    PageW / 2, y, centered: true);
                y += 22;
                break;
        }
    }

    /// <summary>
    /// Gives the vertical space each item needs; the page loop uses it to decide whether the item
    /// fits. Unknown kinds take no space.
    /// </summary>
    private static double Height(PrintItem item) => item.Kind switch
    {
        ItemKind.DataRow      => RowH,
        ItemKind.CategoryHeader => CatHdrH,
        ItemKind.SubTotalRow  => SubTotH,
        ItemKind.TotalRow     => TotalH,
        ItemKind.Spacer       => SpacerH,
        ItemKind.Footer       => FooterH + 8,
        _                     => 0,
    };

    private static void DrawText(
        DrawingContext dc, string text, Typeface typeface,
        double emSize, Brush brush,
        double x, double y,
        bool rightAligned = false,
        bool centered     = false,
        double maxWidth   = 0)
    {
        // Null or empty text draws nothing, which lets callers pass blank columns freely.
        if (string.IsNullOrEmpty(text)) return;

        // The strings arrive already formatted, so the culture passed here changes no digits.
        var ft = new FormattedText(
            text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            typeface, emSize, brush, 1.0);

        // Trimming applies only to left-aligned text. Right-aligned and centred text is measured
        // at full width, so maxWidth is ignored for it.
        if (maxWidth > 0 && !rightAligned && !centered)
        {
            ft.MaxTextWidth  = maxWidth;
            ft.MaxLineCount  = 1;
            ft.Trimming      = TextTrimming.CharacterEllipsis;
        }

        // Right-aligned text ends at x and centred text is centred on x, both using the measured
        // width.
        double drawX = rightAligned ? x - ft.Width
                     : centered     ? x - ft.Width / 2
                     : x;

        dc.DrawText(ft, new Point(drawX, y));
    }

    /// <summary>
    /// Skips null or whitespace parts and trims the rest, so ("A", " ", "B ") with ", " gives "A,
    /// B". If every part is blank, the result is an empty string.
    /// </summary>
    private static string JoinNonEmpty(string sep, params string?[] parts)
    {
        var pieces = new List<string>();
        foreach (var p in parts)
            if (!string.IsNullOrWhiteSpace(p)) pieces.Add(p.Trim());
        return string.Join(sep, pieces);
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // DATA LOADING
    // ═══════════════════════════════════════════════════════════════════════════
    private static CompanyHeader LoadCompanySettings()
    {
        // Reads the settings row with the earliest CreatedUtc, without tracking. This runs twice
        // per print, once from PrintDirect and once for the footer in BuildItemList. Any
        // exception, or having no row at all, yields a header that carries only a fixed trading
        // name, so printing still proceeds.
        try
        {
            var connectionString = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
            using var db  = new RetailErpDbContext(
                new DbContextOptionsBuilder<RetailErpDbContext>()
                    .UseBooks(connectionString).Options);
            var s = db.CompanySettings.AsNoTracking()
                      .OrderBy(x => x.CreatedUtc).FirstOrDefault();
            if (s == null) return new CompanyHeader("Silica Accounts Lite", null, null, null, null, null, null);
            return new CompanyHeader(s.TradingName, s.AddressLine1, s.AddressLine2, s.City, s.Province, s.PostalCode, s.Telephone, s.VatNumber);
        }
        catch { return new CompanyHeader("Silica Accounts Lite", null, null, null, null, null, null); }
    }
}
