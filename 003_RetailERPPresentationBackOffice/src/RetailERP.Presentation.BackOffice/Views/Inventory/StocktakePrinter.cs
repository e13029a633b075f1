/*
 * Prints a stock take count sheet: after the user confirms and picks a printer, it reads the
 * company header from the database, turns the product rows into an ordered list of data rows, a
 * spacer and a sign-off block, and lays that list over as many fixed pages as needed. Each page is
 * drawn into a DrawingVisual with a running y position passed by ref through the header, table
 * header and item drawers, each advancing it by the height it used. The first page carries the
 * company and session header, later pages a one-line continuation header; every page repeats the
 * column header and a centred page number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.Inventory;

public static class StocktakePrinter
{
    /// <summary>
    /// One product line of the sheet; SystemQty is printed beside an empty box left for the counted
    /// quantity.
    /// </summary>
    public sealed record PrintRow(string Sku, string ProductName, decimal SystemQty);

    // ── Geometry ─────────────────────────────────────────────────────────────────
    private const double PageW = 793.7, PageH = 1122.5;
    /// <summary>
    /// ML is the left x of all content and headers, MT the starting y of every page, and MB
    /// together with PageFtr sets the lowest y an item may reach.
    /// </summary>
    private const double ML = 48, MT = 36, MB = 36;
    /// <summary>
    /// Equals PageW minus ML on both sides: 793.7 − 2 × 48 = 697.7.
    /// </summary>
    private const double CW = 697.7; // content width
    /// <summary>
    /// PageFtr is also reused as a plain 16-unit vertical step in the continuation header and the
    /// sign-off block.
    /// </summary>
    private const double ColHdrH = 22, RowH = 20, SpacerH = 6, PageFtr = 16;
    /// <summary>
    /// Left x of the four columns, each the previous x plus the previous width from CWd: 48 + 100 =
    /// 148, 148 + 380 = 528, 528 + 105 = 633.
    /// </summary>
    private static readonly double[] CX = [48.0, 148.0, 528.0, 633.0];
    /// <summary>
    /// The widths sum to CW (697.7), so the last column ends at 633 + 112.7 = 745.7, which is PageW
    /// − ML.
    /// </summary>
    private static readonly double[] CWd = [100.0, 380.0, 105.0, 112.7];

    // ── Brushes ──────────────────────────────────────────────────────────────────
    private static readonly Color Navy = Color.FromRgb(30, 58, 95);
    /// <summary>
    /// Semi-transparent fill (alpha 18) laid behind every second data row.
    /// </summary>
    private static readonly Color Stripe = Color.FromArgb(18, 200, 200, 220);
    private static readonly Color BoxClr = Color.FromRgb(220, 230, 245);

    // ── Item kinds for pagination ─────────────────────────────────────────────────
    private enum ItemKind { DataRow, Spacer, SignOff }
    /// <summary>
    /// C0 to C2 hold pre-formatted cell texts for a data row; the sign-off item uses only C0 for
    /// its total line, and the spacer uses none.
    /// </summary>
    private sealed record PrintItem(ItemKind Kind,
        string C0 = "", string C1 = "", string C2 = "", bool Striped = false);

    /// <summary>
    /// Each step can end the call without printing: empty rows, a "No" to the confirmation, or a
    /// cancelled print dialog.
    /// </summary>
    public static void PrintDirect(
        IReadOnlyList<PrintRow> rows,
        string sessionNumber,
        DateTime sessionDate)
    {
        // With no rows there is nothing to lay out, so an information box is shown instead of a
        // blank sheet.
        if (rows.Count == 0)
        {
            MessageBox.Show("No products to print.", "Stock Take",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(
            $"Send Stock Take Count Sheet '{sessionNumber}' ({rows.Count} product(s)) to printer?",
            "Print Stock Take", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        var dlg = new PrintDialog();
        // ShowDialog returns bool?, so comparing to true treats both false and null as a cancel.
        if (dlg.ShowDialog() != true) return;

        // Company settings are read only after the user has committed to printing, so a cancel
        // never touches the database.
        var company = LoadCompanySettings();
        var doc = BuildFixedDocument(company, rows, sessionNumber, sessionDate);
        // The session number also becomes the print job description.
        dlg.PrintDocument(doc.DocumentPaginator, $"Stock Take — {sessionNumber}");
    }

    // ── FixedDocument builder ─────────────────────────────────────────────────────
    private static FixedDocument BuildFixedDocument(
        CompanyHeader company, IReadOnlyList<PrintRow> rows,
        string sessionNumber, DateTime sessionDate)
    {
        var tfNormal = new Typeface("Segoe UI");
        var tfBold = new Typeface(
            new FontFamily("Segoe UI"),
            FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        // ── Build ordered item list ───────────────────────────────────────────────
        var items = new List<PrintItem>();
        // Items are built before pagination so the layout loop below only has to measure and place
        // them, one index at a time.
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // Striping follows the overall row index, not the page, so alternation continues
            // unbroken across page breaks; quantities use "0.####" in the invariant culture, so
            // 12.50 prints as "12.5" and 7 as "7".
            items.Add(new PrintItem(ItemKind.DataRow,
                r.Sku,
                r.ProductName,
                r.SystemQty.ToString("0.####", CultureInfo.InvariantCulture),
                Striped: i % 2 == 1));
        }

        // The spacer and sign-off always follow the last data row, so the sign-off block lands on
        // the last page.
        items.Add(new PrintItem(ItemKind.Spacer));
        items.Add(new PrintItem(ItemKind.SignOff,
            $"Total products: {rows.Count}"));

        // ── Page rendering ────────────────────────────────────────────────────────
        var fixedDoc = new FixedDocument();
        var pageNum = 0;
        var idx = 0;

        // One page per pass; idx is shared with the inner loop, so each page resumes at the first
        // item the previous page could not fit.
        while (idx < items.Count)
        {
            pageNum++;
            var isFirstPage = pageNum == 1;
            var dv = new DrawingVisual();
            double y;

            using (var dc = dv.RenderOpen())
            {
                y = MT;
                // Lowest y an item may end at: 1122.5 − 36 − 16 = 1070.5.
                var avail = PageH - MB - PageFtr;

                if (isFirstPage)
                    DrawPage1Header(dc, company, sessionNumber, sessionDate,
                        tfNormal, tfBold, ref y);
                else
                    DrawContinuationHeader(dc, sessionNumber, pageNum, tfBold, ref y);

                // The column header repeats on every page, below either kind of page header.
                DrawTableHeader(dc, tfBold, ref y);

                while (idx < items.Count)
                {
                    var item = items[idx];
                    // On a continuation page rows start at y = 36 + 16 + 8 + 22 = 82, so 49 rows
                    // fit: the 49th ends at 1062, while a 50th would end at 1082, past 1070.5.
                    if (item.Kind == ItemKind.DataRow && y + RowH > avail) break;
                    // The sign-off is checked against three row heights; the spacer has no check
                    // and is always placed once reached.
                    if (item.Kind == ItemKind.SignOff && y + (RowH * 3) > avail) break;
                    DrawItem(dc, item, tfNormal, tfBold, ref y);
                    idx++;
                }

                // The footer is centred at x = 396.85, y = 1090.5, below the limit used for items.
                DrawText(dc, $"Page {pageNum}",
                    tfNormal, 8, Brushes.Gray,
                    PageW / 2.0, PageH - (PageFtr * 2), centered: true);
            }

            // The visual is wrapped in an element sized to the full page so it can be placed on a
            // FixedPage.
            var host = new Printing.VisualHost(dv) { Width = PageW, Height = PageH };
            var fp = new FixedPage { Width = PageW, Height = PageH };
            fp.Children.Add(host);
            // The FixedPage is attached to PageContent through IAddChild before the page is added
            // to the document.
            var pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
            fixedDoc.Pages.Add(pc);
        }

        return fixedDoc;
    }

    // ── Page 1 header ─────────────────────────────────────────────────────────────
    private static void DrawPage1Header(
        DrawingContext dc, CompanyHeader company,
        string sessionNumber, DateTime sessionDate,
        Typeface tfN, Typeface tfB, ref double y)
    {
        // Width limit for the company name and address lines, so long text is trimmed with an
        // ellipsis instead of running into the right-hand title block.
        const double rightColW = 383.735;
        // The right-hand title lines are placed from this saved top at offsets 0, 22 and 36, while
        // y only tracks the left-hand company block.
        var topY = y;

        DrawText(dc, company.TradingName, tfB, 14, new SolidColorBrush(Navy),
            ML, y, maxWidth: rightColW);
        // With no address lines, y ends at 36 + 20 + 8 + 10 = 74 before the table header; each
        // present line adds 13.
        y += RowH;

        var bLines = GetCompanyLines(company);
        foreach (var ln in bLines)
        {
            DrawText(dc, ln, tfN, 9, Brushes.DimGray, ML, y, maxWidth: rightColW);
            y += 13;
        }

        const double rightX = PageW - ML;

        DrawText(dc, "STOCK TAKE COUNT SHEET",
            tfB, 14, new SolidColorBrush(Navy), rightX, topY, rightAligned: true);
        DrawText(dc, $"Session: {sessionNumber}",
            tfB, 10, Brushes.Black, rightX, topY + ColHdrH, rightAligned: true);
        DrawText(dc, $"Generated: {sessionDate:dd MMM yyyy  HH:mm}",
            tfN, 9, Brushes.DimGray, rightX, topY + 36.0, rightAligned: true);

        y += 8;
        dc.DrawLine(new Pen(new SolidColorBrush(Navy), 1.5),
            new Point(ML, y), new Point(PageW - ML, y));
        y += 10;
    }

    /// <summary>
    /// Only non-blank fields produce a line, so blank fields leave no gaps; city, province and
    /// postal code share one line joined with ", ".
    /// </summary>
    private static IEnumerable<string> GetCompanyLines(CompanyHeader c)
    {
        if (!string.IsNullOrWhiteSpace(c.AddressLine1)) yield return c.AddressLine1;
        if (!string.IsNullOrWhiteSpace(c.AddressLine2)) yield return c.AddressLine2;
        var loc = JoinNonEmpty(", ", c.City, c.Province, c.PostalCode);
        if (!string.IsNullOrWhiteSpace(loc)) yield return loc;
        if (!string.IsNullOrWhiteSpace(c.Telephone)) yield return $"Tel: {c.Telephone}";
    }

    // ── Continuation header ───────────────────────────────────────────────────────
    private static void DrawContinuationHeader(
        DrawingContext dc, string sessionNumber, int pageNum,
        Typeface tfB, ref double y)
    {
        // The continuation header is trimmed to CW when the session number is long.
        DrawText(dc, $"STOCK TAKE — {sessionNumber}  (continued)  Page {pageNum}",
            tfB, 10, new SolidColorBrush(Navy), ML, y,
            maxWidth: CW);
        y += PageFtr;
        dc.DrawLine(new Pen(Brushes.DarkGray, 0.6),
            new Point(ML, y), new Point(PageW - ML, y));
        y += 8;
    }

    // ── Table header (count lines: SKU | Name | System Qty | Counted Qty) ───────────
    private static void DrawTableHeader(DrawingContext dc, Typeface tfB, ref double y)
    {
        // A navy band spans the full content width; labels sit 6 units down inside its 22-unit
        // height.
        dc.DrawRectangle(new SolidColorBrush(Navy), null, new Rect(ML, y, CW, ColHdrH));
        DrawText(dc, "SKU", tfB, 8, Brushes.White, CX[0] + 4, y + 6);
        DrawText(dc, "PRODUCT NAME", tfB, 8, Brushes.White, CX[1] + 4, y + 6);
        // Numeric titles are right-aligned 4 units inside the column's right edge (528 + 105 − 4 =
        // 629), where the quantities are also drawn.
        DrawText(dc, "SYSTEM QTY", tfB, 8, Brushes.White, CX[2] + CWd[2] - 4, y + 6, rightAligned: true);
        DrawText(dc, "COUNTED QTY", tfB, 8, Brushes.White, CX[3] + CWd[3] - 4, y + 6, rightAligned: true);
        y += ColHdrH;
    }

    // ── Draw a single item ────────────────────────────────────────────────────────
    private static void DrawItem(DrawingContext dc, PrintItem item,
        Typeface tfN, Typeface tfB, ref double y)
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

                // SKU and name are trimmed with an ellipsis to their column width less padding (94
                // and 372); the quantity is right-aligned and not trimmed.
                DrawText(dc, item.C0, tfN, 8, Brushes.Black,
                    CX[0] + 4, y + 4, maxWidth: CWd[0] - 6);
                DrawText(dc, item.C1, tfN, 8, Brushes.Black,
                    CX[1] + 4, y + 4, maxWidth: CWd[1] - 8);
                DrawText(dc, item.C2, tfN, 8, Brushes.DimGray,
                    CX[2] + CWd[2] - 4, y + 4, rightAligned: true);
                // Empty box in the last column where the counter writes the counted quantity; it
                // is 16 high, starting 2 down inside the 20-unit row.
                var countInputRect = new Rect(CX[3] + 4, y + 2, CWd[3] - 8, 16);
                dc.DrawRectangle(
                    new SolidColorBrush(BoxClr),
                    new Pen(Brushes.LightSteelBlue, 0.5),
                    countInputRect);
                y += RowH;
                break;

            // Advances y by 12 + 10 + 16 + 28 + 16 = 82 in total; the two columns of signature
            // lines start at x = 48 and x = 368.
            case ItemKind.SignOff:
                y += 12;
                dc.DrawLine(new Pen(Brushes.LightGray, 0.5),
                    new Point(ML, y), new Point(PageW - ML, y));
                y += 10;

                DrawText(dc, item.C0, tfN, 9, Brushes.Gray, ML, y);
                y += PageFtr;
                // Counted by / Date counted
                DrawSignOffLine(dc, tfN, ML, y, "Counted by:", 200);
                DrawSignOffLine(dc, tfN, 368, y, "Date counted:", 160);
                y += 28;
                // Verified by / Date verified
                DrawSignOffLine(dc, tfN, ML, y, "Verified by:", 200);
                DrawSignOffLine(dc, tfN, 368, y, "Date verified:", 160);
                y += PageFtr;
                break;
        }
    }

    /// <summary>
    /// For the left column at x = 48 with width 200, the rule runs from 143 to 343, 12 below the
    /// label's y.
    /// </summary>
    private static void DrawSignOffLine(
        DrawingContext dc, Typeface tf,
        double x, double y, string label, double lineWidth)
    {
        DrawText(dc, label, tf, 9, Brushes.DimGray, x, y);
        double lineStart = x + 95;
        dc.DrawLine(new Pen(Brushes.DarkGray, 0.6),
            new Point(lineStart, y + 12),
            new Point(lineStart + lineWidth, y + 12));
    }

    // ── Text utility ──────────────────────────────────────────────────────────────
    private static void DrawText(
        DrawingContext dc, string text, Typeface typeface, double emSize,
        Brush brush, double x, double y,
        bool rightAligned = false, bool centered = false,
        double maxWidth = 0)
    {
        // Null or empty text draws nothing, so callers can pass blank cells and optional lines
        // without checking them.
        if (string.IsNullOrEmpty(text)) return;

        var ft = new FormattedText(text, CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, typeface, emSize, brush, 1.0);

        // Trimming applies only to left-aligned text; right-aligned and centred text is measured
        // at full width so its offset stays correct.
        if (maxWidth > 0 && !rightAligned && !centered)
        {
            ft.MaxTextWidth = maxWidth;
            ft.MaxLineCount = 1;
            ft.Trimming = TextTrimming.CharacterEllipsis;
        }

        // x is the right edge for right-aligned text and the centre for centred text; the drawn x
        // subtracts all or half of the measured width.
        double drawX = rightAligned ? x - ft.Width
                     : centered ? x - (ft.Width / 2.0)
                     : x;
        dc.DrawText(ft, new Point(drawX, y));
    }

    /// <summary>
    /// Blank or whitespace parts are skipped and the rest trimmed, so no doubled separator appears.
    /// </summary>
    private static string JoinNonEmpty(string sep, params string[] parts)
    {
        var list = new List<string>();
        foreach (var p in parts)
            if (!string.IsNullOrWhiteSpace(p)) list.Add(p.Trim());
        return string.Join(sep, list);
    }

    // ── Settings loader ───────────────────────────────────────────────────────────
    private sealed record CompanyHeader(
        string TradingName,
        string? AddressLine1, string? AddressLine2,
        string? City, string? Province, string? PostalCode,
        string? Telephone = null);

    /// <summary>
    /// Uses the company settings row with the earliest CreatedUtc; when no row exists, or any
    /// exception is thrown while resolving the connection or querying, it returns a header with a
    /// fixed trading name and no address or phone, so printing still goes ahead.
    /// </summary>
    private static CompanyHeader LoadCompanySettings()
    {
        try
        {
            var cs = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
            var opts = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(cs)
                .Options;
            // The context is disposed when the method returns, and AsNoTracking reads the row
            // without change tracking.
            using var db = new RetailErpDbContext(opts);
            var s = db.CompanySettings.AsNoTracking().OrderBy(x => x.CreatedUtc).FirstOrDefault();
            if (s is null)
                return new CompanyHeader("Silica Accounts Lite", null, null, null, null, null);
            return new CompanyHeader(
                s.TradingName, s.AddressLine1, s.AddressLine2,
                s.City, s.Province, s.PostalCode, s.Telephone);
        }
        catch { return new CompanyHeader("Silica Accounts Lite", null, null, null, null, null); }
    }
}
