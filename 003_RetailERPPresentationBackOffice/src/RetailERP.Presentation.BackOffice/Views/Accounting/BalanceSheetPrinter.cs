/*
 * Prints a balance sheet result on A4 pages through WPF fixed documents. PrintDirect asks the user
 * to confirm and opens the print dialog, then BuildFixedDocument turns the result into a flat list
 * of PrintItem entries: section headers, striped account rows, totals, a balance-check row and a
 * timestamp footer. It then walks that list and fills pages from top to bottom, rendering each
 * page into a DrawingVisual inside a FixedPage. For every item kind, Height must equal how far
 * Draw advances y, or page breaks will not match what is drawn.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Collections.Generic;
using static RetailERP.Application.UseCases.Accounting.GetBalanceSheet;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>
/// Standalone FixedPage-based printer for the Balance Sheet.
/// Produces A4 output, continuing onto further pages as needed.
/// </summary>
public static class BalanceSheetPrinter
{
    // A4 at 96 DPI
    private const double PageW = 793.7;
    private const double PageH = 1122.5;

    /// <summary>
    /// Left margin; it also sets the x of the first column and the left end of every full-width
    /// rule and band.
    /// </summary>
    private const double ML = 48.0;
    private const double MT = 36.0;
    private const double MB = 36.0;
    /// <summary>
    /// 793.7 - 2 × 48 = 697.7, so full-width bands end at the right margin, PageW - ML = 745.7.
    /// </summary>
    private const double CW = 697.7; // PageW - ML*2

    private const double TitleH = 66.0;
    private const double SubHdrH = 30.0;
    private const double SecHdrH = 20.0;
    private const double RowH = 14.0;
    private const double TotalH = 18.0;
    private const double SpacerH = 10.0;
    private const double CheckH = 22.0;
    /// <summary>
    /// Gap left below the footer text, so a footer advances 4 + 4 + 22 = 30, which equals SubHdrH
    /// as returned by Height.
    /// </summary>
    private const double FooterH = 22.0;
    /// <summary>
    /// Space reserved above the bottom margin. Content must end above PageH - MB - PageFtr =
    /// 1070.5; the same value also sets the height of the continuation header.
    /// </summary>
    private const double PageFtr = 16.0;

    /// <summary>
    /// Column left edges: account code at 48, name at 120, amount at 610. With widths of 72, 490
    /// and 135.7, the amount column ends at 745.7, the right margin.
    /// </summary>
    private static readonly double[] CX = [ML, ML + 72, ML + 72 + 490];
    private static readonly double[] CWd = [72, 490, CW - 72 - 490];

    private static readonly Color Navy = Color.FromRgb(30, 58, 95);
    private static readonly Color LightBlue = Color.FromRgb(220, 230, 242);
    /// <summary>
    /// Alpha 22 keeps the stripe faint, so text drawn over it stays readable.
    /// </summary>
    private static readonly Color Stripe = Color.FromArgb(22, 200, 200, 220);
    private static readonly Color GoodGreen = Color.FromRgb(0, 120, 0);

    public static void PrintDirect(Result result)
    {
        // Nothing is built or printed unless the user answers Yes here and then confirms the print
        // dialog.
        var dr = MessageBox.Show(
            $"Send Balance Sheet ({result.FinancialYear}) to printer?",
            "Print Balance Sheet",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (dr != MessageBoxResult.Yes) return;

        var pd = new PrintDialog();
        if (pd.ShowDialog() != true) return;

        // The whole document is built in memory before any page is sent to the printer.
        var fixedDoc = BuildFixedDocument(result);
        pd.PrintDocument(fixedDoc.DocumentPaginator,
            $"Balance Sheet — {result.FinancialYear}");
    }

    // ── Document builder ─────────────────────────────────────────────────────

    private static FixedDocument BuildFixedDocument(Result result)
    {
        var tfNormal = new Typeface("Segoe UI");
        var tfBold = new Typeface(new FontFamily("Segoe UI"),
            FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        // Build all print items
        var items = new List<PrintItem>();

        // ASSETS section
        AddSection(items, "ASSETS", result.AssetRows);
        items.Add(new PrintItem(ItemKind.TotalRow, "Total Assets",
            result.TotalAssets.ToString("N2")));
        items.Add(new PrintItem(ItemKind.Spacer));

        // LIABILITIES section
        AddSection(items, "LIABILITIES", result.LiabilityRows);
        items.Add(new PrintItem(ItemKind.TotalRow, "Total Liabilities",
            result.TotalLiabilities.ToString("N2")));
        items.Add(new PrintItem(ItemKind.Spacer));

        // EQUITY section
        AddSection(items, "EQUITY", result.EquityRows);
        items.Add(new PrintItem(ItemKind.TotalRow, "Total Equity",
            result.TotalEquity.ToString("N2")));
        items.Add(new PrintItem(ItemKind.Spacer));

        // BALANCE CHECK
        var totalPassive = result.TotalLiabilities + result.TotalEquity;
        // A row counts as balanced only when BalanceCheck is exactly zero. Any other value,
        // however small, turns the check row dark red.
        var balanced = result.BalanceCheck == 0;
        items.Add(new PrintItem(ItemKind.CheckRow,
            $"TOTAL LIABILITIES + EQUITY",
            totalPassive.ToString("N2"),
            Balanced: balanced));
        items.Add(new PrintItem(ItemKind.Spacer));

        // Footer
        items.Add(new PrintItem(ItemKind.Footer,
            $"Printed: {DateTime.Now:dd MMM yyyy  HH:mm}"));

        // Paginate into FixedPages
        var doc = new FixedDocument();
        // The item index i sits outside the page loop, so each new page resumes at the first item
        // the previous page could not fit.
        int pageNum = 0;
        int i = 0;

        while (i < items.Count)
        {
            pageNum++;
            // Only the first page gets the full title, which takes 54 units. Later pages get a
            // one-line continuation header that takes 24.
            bool isFirstPage = pageNum == 1;
            var drawingVisual = new DrawingVisual();

            using (DrawingContext dc = drawingVisual.RenderOpen())
            {
                double y = MT;

                // Title on first page
                if (isFirstPage)
                    DrawTitle(dc, result.FinancialYear.ToString(), tfBold, ref y);
                else
                    DrawContinuationHeader(dc, result.FinancialYear.ToString(), pageNum, tfBold, ref y);

                // Example: a data row at y = 1060 would end at 1074, which is past 1070.5, so it
                // moves to the next page.
                double footerY = PageH - MB - PageFtr;

                while (i < items.Count)
                {
                    var item = items[i];
                    double h = Height(item);

                    // The footer skips this test, so it is always drawn on the page where it is
                    // reached, even past the limit.
                    if (item.Kind != ItemKind.Footer && y + h > footerY)
                        break; // page break

                    Draw(dc, item, tfNormal, tfBold, ref y);
                    i++;
                }

                // Page number on every page
                DrawText(dc, $"Page {pageNum}", tfNormal, 8,
                    Brushes.Gray, PageW / 2, PageH - 32, centered: true);
            }

            // The rendered visual is hosted in an element sized to the full page so it can be
            // placed in the FixedPage.
            var host = new Printing.VisualHost(drawingVisual)
            {
                Width = PageW,
                Height = PageH
            };

            var fixedPage = new FixedPage
            {
                Width = PageW,
                Height = PageH
            };
            fixedPage.Children.Add(host);

            var pageContent = new PageContent();
            ((IAddChild)pageContent).AddChild(fixedPage);
            doc.Pages.Add(pageContent);
        }

        return doc;
    }

    // ── Section helper ────────────────────────────────────────────────────────

    private static void AddSection(
        List<PrintItem> items,
        string title,
        IReadOnlyList<Row> rows)
    {
        // Section header
        items.Add(new PrintItem(ItemKind.SectionHeader, title));

        // Data rows with zebra striping
        for (int i = 0; i < rows.Count; i++)
        {
            // Odd indexes are shaded, so the 2nd, 4th and later rows are striped. The amount is
            // formatted with two decimals and group separators using the current culture. If a
            // section has no rows, only its header is emitted.
            items.Add(new PrintItem(ItemKind.DataRow,
                rows[i].AccountCode,
                rows[i].AccountName,
                rows[i].NetAmount.ToString("N2"),
                Striped: i % 2 == 1));
        }
    }

    // ── Drawing ──────────────────────────────────────────────────────────────

    private static void DrawTitle(
        DrawingContext dc,
        string year,
        Typeface tfBold,
        ref double y)
    {
        // TotalH (18) is reused here as the font size. The title block advances 26 + 18 + 10 = 54
        // in total.
        DrawText(dc, "BALANCE SHEET",
            tfBold, TotalH, new SolidColorBrush(Navy),
            x: PageW / 2, y: y,
            centered: true);
        // Gap between the title and the year line.
        y += 26;

        DrawText(dc, "Financial Year: " + year,
            tfBold, 11, Brushes.DimGray,
            x: PageW / 2, y: y,
            centered: true);
        y += TotalH;

        dc.DrawLine(new Pen(new SolidColorBrush(Navy), 1.5),
            new Point(ML, y),
            new Point(PageW - ML, y));
        y += SpacerH;
    }

    /// <summary>
    /// Both the year and the page number appear here, so a reader can identify a loose later page.
    /// </summary>
    private static void DrawContinuationHeader(
        DrawingContext dc,
        string year,
        int pageNum,
        Typeface tfBold,
        ref double y)
    {
        // SpacerH (10) is reused as the font size. The text is trimmed to the content width.
        DrawText(dc, $"BALANCE SHEET — {year}  (continued)   Page {pageNum}",
            tfBold, SpacerH, new SolidColorBrush(Navy),
            x: ML, y: y, maxWidth: CW);
        y += PageFtr;

        dc.DrawLine(new Pen(Brushes.DarkGray, 0.6),
            new Point(ML, y), new Point(PageW - ML, y));
        y += 8;
    }

    private static void Draw(
        DrawingContext dc,
        PrintItem item,
        Typeface tfNormal,
        Typeface tfBold,
        ref double y)
    {
        // Each case draws at the current y and then advances y by exactly the amount Height
        // reports for that kind.
        switch (item.Kind)
        {
            case ItemKind.Spacer:
                y += SpacerH;
                break;

            case ItemKind.SectionHeader:
                dc.DrawRectangle(new SolidColorBrush(Navy),
                    null,
                    new Rect(ML, y, CW, SecHdrH));
                DrawText(dc, item.Col1, tfBold, SpacerH,
                    Brushes.White,
                    x: CX[0] + 4,
                    y: y + 4,
                    maxWidth: CW - 8);
                y += SecHdrH;
                break;

            case ItemKind.DataRow:
                if (item.Striped)
                    dc.DrawRectangle(new SolidColorBrush(Stripe),
                        null,
                        new Rect(ML, y, CW, RowH));
                // The code and name are clipped to their column widths minus 6. The amount is
                // right-aligned 3 units inside the column's right edge, so its width is never
                // limited.
                DrawText(dc, item.Col1, tfNormal, 9, Brushes.Black,
                    x: CX[0] + 3,
                    y: y + 2,
                    maxWidth: CWd[0] - 6);
                DrawText(dc, item.Col2, tfNormal, 9, Brushes.Black,
                    x: CX[1] + 3,
                    y: y + 2,
                    maxWidth: CWd[1] - 6);
                DrawText(dc, item.Col3, tfNormal, 9, Brushes.Black,
                    x: CX[2] + CWd[2] - 3,
                    y: y + 2,
                    rightAligned: true);
                y += RowH;
                break;

            case ItemKind.TotalRow:
                dc.DrawRectangle(new SolidColorBrush(LightBlue),
                    null,
                    new Rect(ML, y, CW, TotalH));
                // The label may use every column except the amount column: 697.7 - 135.7 - 8 =
                // 554.
                DrawText(dc, item.Col1, tfBold, SpacerH, Brushes.Black,
                    x: CX[0] + 4,
                    y: y + 4,
                    maxWidth: CW - CWd[2] - 8);
                DrawText(dc, item.Col2, tfBold, SpacerH, Brushes.Black,
                    x: CX[2] + CWd[2] - 4,
                    y: y + 4,
                    rightAligned: true);
                y += TotalH;
                break;

            case ItemKind.CheckRow:
                // Green marks a balanced sheet and dark red an unbalanced one. The label and the
                // amount share this color.
                var checkBrush = item.Balanced
                    ? new SolidColorBrush(GoodGreen)
                    : (Brush)Brushes.DarkRed;
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(240, 240, 245)),
                    null,
                    new Rect(ML, y, CW, CheckH));
                // Rules at the top and bottom edges frame the check row.
                dc.DrawLine(new Pen(Brushes.DarkGray, 0.5),
                    new Point(ML, y), new Point(PageW - ML, y));
                DrawText(dc, item.Col1, tfBold, 11, checkBrush,
                    x: CX[0] + 4,
                    y: y + 5,
                    maxWidth: CW - CWd[2] - 8);
                DrawText(dc, item.Col2, tfBold, 11, checkBrush,
                    x: CX[2] + CWd[2] - 4,
                    y: y + 5,
                    rightAligned: true);
                dc.DrawLine(new Pen(Brushes.DarkGray, 0.5),
                    new Point(ML, y + CheckH), new Point(PageW - ML, y + CheckH));
                y += CheckH;
                break;

            case ItemKind.Footer:
                // The footer adds 4, draws a rule, adds 4 more, then draws the text and advances
                // 22.
                y += 4;
                dc.DrawLine(new Pen(Brushes.LightGray, 0.5),
                    new Point(ML, y), new Point(PageW - ML, y));
                y += 4;
                DrawText(dc, item.Col1, tfNormal, 9, Brushes.Gray,
                    x: PageW / 2, y: y, centered: true);
                y += FooterH;
                break;
        }
    }

    /// <summary>
    /// Unknown kinds return 0. Footer reports SubHdrH because its three steps in Draw add up to 30.
    /// </summary>
    private static double Height(PrintItem item) => item.Kind switch
    {
        ItemKind.Spacer => SpacerH,
        ItemKind.SectionHeader => SecHdrH,
        ItemKind.DataRow => RowH,
        ItemKind.TotalRow => TotalH,
        ItemKind.CheckRow => CheckH,
        ItemKind.Footer => SubHdrH,
        _ => 0
    };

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
        // Null or empty text draws nothing, so an omitted column is simply blank.
        if (string.IsNullOrEmpty(text)) return;

        // The invariant culture only affects text shaping here. Numbers arrive already formatted
        // as strings.
        var ft = new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface,
            emSize,
            brush,
            1.0);

        // Clipping to one line with an ellipsis applies only to left-aligned text with a positive
        // maxWidth. Right-aligned and centered text is never trimmed.
        if (maxWidth > 0 && !rightAligned && !centered)
        {
            ft.MaxTextWidth = maxWidth;
            ft.MaxLineCount = 1;
            ft.Trimming = TextTrimming.CharacterEllipsis;
        }

        // Anchoring uses the measured width. Right-aligned text of width w starts at x - w so it
        // ends at x, and centered text starts at x - w/2.
        double drawX = rightAligned ? x - (double)ft.Width :
                       centered    ? x - (double)ft.Width / 2.0 : x;

        dc.DrawText(ft, new Point(drawX, y));
    }

    // ── Print item types ─────────────────────────────────────────────────────

    private enum ItemKind
    {
        /// <summary>
        /// Each value maps to one case in Draw and one case in Height.
        /// </summary>
        SectionHeader,
        DataRow,
        TotalRow,
        Spacer,
        CheckRow,
        Footer
    }

    /// <summary>
    /// What the columns hold depends on the kind. Data rows use code, name and amount in Col1 to
    /// Col3. Total and check rows use a label in Col1 and an amount in Col2. Headers and footers
    /// use only Col1. Striped is read only for data rows, and Balanced only for the check row.
    /// </summary>
    private sealed record PrintItem(
        ItemKind Kind,
        string Col1 = "",
        string Col2 = "",
        string Col3 = "",
        bool Striped = false,
        bool Balanced = false);
}
