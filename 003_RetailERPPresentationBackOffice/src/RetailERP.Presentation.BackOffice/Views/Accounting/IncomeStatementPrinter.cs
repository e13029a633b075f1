/*
 * Prints an income statement result as an A4 fixed document once the user confirms in a message
 * box and then in the print dialog. PrintDirect asks first, then BuildFixedDocument turns revenue
 * rows, expense rows, totals, the net line and a timestamp footer into a flat list of PrintItem
 * records. It lays them out top to bottom across pages, and each page is drawn into its own
 * DrawingVisual. The first page gets a title block and later pages get a continuation header.
 * Pagination checks Height before calling Draw, so the two must agree on how far each kind moves
 * y.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using static RetailERP.Application.UseCases.Accounting.GetIncomeStatement;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>
/// Presents the Income Statement printer dialog.
/// </summary>
public static class IncomeStatementPrinter
{
    /// <summary>
    /// Left edges of the code, name and amount columns. CX[0] equals ML, and CX[2] + CWd[2] = 745.7
    /// equals ML + CW, so the three columns span exactly the content width.
    /// </summary>
    private static readonly double[] CX = { 48, 120, 610 };
    private static readonly double[] CWd = { 72, 490, 135.7 };
    private static readonly Color Navy      = Color.FromRgb(30,  58,  95);
    private static readonly Color LightBlue = Color.FromRgb(220, 230, 242);
    private static readonly Color Stripe    = Color.FromArgb(22, 200, 200, 220);
    private static readonly Color GoodGreen = Color.FromRgb(0, 120, 0);

    /// <summary>
    /// A4 in 96-per-inch units. CW is PageW minus both side margins: 793.7 - 2 × 48 = 697.7.
    /// </summary>
    private const double PageW  = 793.7;
    private const double PageH  = 1122.5;
    private const double ML     = 48;
    private const double MT     = 36;
    private const double MB     = 36;
    private const double CW     = 697.7;

    /// <summary>
    /// Each height must equal how far Draw advances y for that kind, or the page-break test will
    /// misjudge the space left.
    /// </summary>
    private const double SecHdrH = 20;
    private const double RowH    = 14;
    private const double TotalH  = 18;
    private const double NetH    = 22;
    private const double SpacerH = 10;
    private const double FooterH = 22;
    private const double PageFtr = 16;

    private enum ItemKind { SectionHeader, DataRow, TotalRow, NetRow, Spacer, Footer }

    /// <summary>
    /// Columns mean different things by kind: data rows use all three, total and net rows put the
    /// label in Col1 and the amount in Col2, and headers and the footer use only Col1. Striped
    /// applies only to data rows, and IsProfit only to the net row.
    /// </summary>
    private sealed record PrintItem(
        ItemKind Kind,
        string   Col1    = "",
        string   Col2    = "",
        string   Col3    = "",
        bool     Striped  = false,
        bool     IsProfit = true);

    // ════════════════════════════════════════════════════════════════════════
    //  Public entry point
    // ════════════════════════════════════════════════════════════════════════

    public static void PrintDirect(Result result)
    {
        var confirm = MessageBox.Show(
            $"Send Income Statement ({result.FinancialYear}) to printer?",
            "Print Income Statement",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Anything but Yes ends here and nothing is built or printed.
        if (confirm != MessageBoxResult.Yes) return;

        var dlg = new PrintDialog();
        // ShowDialog returns a nullable bool, so both false and null count as cancel.
        if (dlg.ShowDialog() != true) return;

        var doc = BuildFixedDocument(result);
        dlg.PrintDocument(doc.DocumentPaginator,
            $"Income Statement — {result.FinancialYear}");
    }

    // ════════════════════════════════════════════════════════════════════════
    //  Build FixedDocument  (A4, 96 DPI)
    // ════════════════════════════════════════════════════════════════════════

    private static FixedDocument BuildFixedDocument(Result result)
    {
        var tfNormal = new Typeface("Segoe UI");
        var tfBold   = new Typeface(new FontFamily("Segoe UI"),
                                    FontStyles.Normal, FontWeights.Bold,
                                    FontStretches.Normal);

        var items = new List<PrintItem>();

        items.Add(new(ItemKind.SectionHeader, "REVENUE"));
        // Striping restarts in each section: indexes 1, 3, 5 get the band, and the first row never
        // does.
        for (int i = 0; i < result.RevenueRows.Count; i++)
        {
            var r = result.RevenueRows[i];
            items.Add(new(ItemKind.DataRow,
                r.AccountCode, r.AccountName,
                r.NetAmount.ToString("N2"), Striped: i % 2 == 1));
        }
        items.Add(new(ItemKind.TotalRow,
            "Total Revenue", result.TotalRevenue.ToString("N2")));
        items.Add(new(ItemKind.Spacer));

        items.Add(new(ItemKind.SectionHeader, "EXPENSES"));
        for (int i = 0; i < result.ExpenseRows.Count; i++)
        {
            var r = result.ExpenseRows[i];
            items.Add(new(ItemKind.DataRow,
                r.AccountCode, r.AccountName,
                r.NetAmount.ToString("N2"), Striped: i % 2 == 1));
        }
        items.Add(new(ItemKind.TotalRow,
            "Total Expenses", result.TotalExpenses.ToString("N2")));
        items.Add(new(ItemKind.Spacer));

        // A zero result counts as a profit and is shown in green.
        bool   profit = result.NetProfitOrLoss >= 0;
        string netLbl = profit ? "NET PROFIT" : "NET LOSS";
        items.Add(new(ItemKind.NetRow,
            netLbl, result.NetProfitOrLoss.ToString("N2"), IsProfit: profit));
        items.Add(new(ItemKind.Spacer));
        items.Add(new(ItemKind.Footer,
            $"Printed: {DateTime.Now:dd MMM yyyy  HH:mm}"));

        var fixedDoc = new FixedDocument();
        // The cursor indexes items and carries over between pages. Each outer iteration emits one
        // page that starts at the first item not yet drawn.
        int pageNum  = 0;
        int cursor   = 0;

        while (cursor < items.Count)
        {
            pageNum++;
            bool isFirst = pageNum == 1;

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Rows start below the header block. That is y = 90 on the first page (36 + 26 +
                // 18 + 10) and y = 60 on later pages (36 + 16 + 8).
                double y = MT;

                if (isFirst)
                    DrawTitle(dc, result.FinancialYear.ToString(), tfBold, ref y);
                else
                    DrawContinuationHeader(dc, result.FinancialYear.ToString(), pageNum, tfBold, ref y);

                while (cursor < items.Count)
                {
                    var item = items[cursor];
                    double h = Height(item);

                    // The usable bottom is 1122.5 - 36 - 16 = 1070.5. An item that would cross it
                    // stays at the cursor and opens the next page. The footer is exempt, so it is
                    // drawn on whatever page reaches it even if it runs past the limit. A new page
                    // starts at y = 60 and the tallest item is 30, so every page draws at least
                    // one item.
                    if (item.Kind != ItemKind.Footer && y + h > (PageH - MB - PageFtr))
                        break;

                    Draw(dc, item, tfNormal, tfBold, ref y);
                    cursor++;
                }

                // The page number sits at y = 1090.5, below the row limit, so rows never overlap
                // it.
                DrawText(dc, $"Page {pageNum}", tfNormal, 8,
                         Brushes.Gray, PageW / 2, PageH - MB + 4, centered: true);
            }

            // The visual fills a full-page host, so coordinates drawn above map directly onto the
            // FixedPage.
            var host = new Printing.VisualHost(visual) { Width = PageW, Height = PageH };
            var fp   = new FixedPage { Width = PageW, Height = PageH };
            fp.Children.Add(host);
            var pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
            fixedDoc.Pages.Add(pc);
        }

        return fixedDoc;
    }

    // ════════════════════════════════════════════════════════════════════════
    //  Header drawing
    // ════════════════════════════════════════════════════════════════════════

    private static void DrawTitle(DrawingContext dc, string year,
                                   Typeface tfBold, ref double y)
    {
        // The title block advances y by 26 + 18 + 10 = 54 in total.
        DrawText(dc, "INCOME STATEMENT", tfBold, 18, new SolidColorBrush(Navy),
                 PageW / 2, y, centered: true);
        y += 26;

        DrawText(dc, $"Financial Year: {year}", tfBold, 11,
                 Brushes.DimGray, PageW / 2, y, centered: true);
        y += TotalH;

        dc.DrawLine(new Pen(new SolidColorBrush(Navy), 1.5),
                    new Point(ML, y), new Point(ML + CW, y));
        y += SpacerH;
    }

    private static void DrawContinuationHeader(
        DrawingContext dc, string year, int pageNum,
        Typeface tfBold, ref double y)
    {
        // SpacerH doubles as a 10-point font size here and in several cases of Draw.
        DrawText(dc,
            $"INCOME STATEMENT — {year}  (continued)   Page {pageNum}",
            tfBold, SpacerH,
            new SolidColorBrush(Navy), ML, y, maxWidth: CW);

        y += PageFtr;
        dc.DrawLine(new Pen(Brushes.DarkGray, 0.6),
                    new Point(ML, y), new Point(ML + CW, y));
        y += 8;
    }

    // ════════════════════════════════════════════════════════════════════════
    //  Row drawing
    // ════════════════════════════════════════════════════════════════════════

    private static void Draw(DrawingContext dc, PrintItem item,
                              Typeface tfNormal, Typeface tfBold, ref double y)
    {
        // Each case advances y by exactly what Height returns for the same kind.
        switch (item.Kind)
        {
            case ItemKind.Spacer:
                y += SpacerH;
                break;

            case ItemKind.SectionHeader:
                dc.DrawRectangle(new SolidColorBrush(Navy), null,
                                 new Rect(ML, y, CW, SecHdrH));
                DrawText(dc, item.Col1, tfBold, SpacerH,
                         Brushes.White, ML + 4, y + 4, maxWidth: CW - 8);
                y += SecHdrH;
                break;

            case ItemKind.DataRow:
                if (item.Striped)
                    dc.DrawRectangle(new SolidColorBrush(Stripe), null,
                                     new Rect(ML, y, CW, RowH));
                DrawText(dc, item.Col1, tfNormal, 9, Brushes.Black,
                         CX[0] + 3, y + 2, maxWidth: CWd[0] - 6);
                DrawText(dc, item.Col2, tfNormal, 9, Brushes.Black,
                         CX[1] + 3, y + 2, maxWidth: CWd[1] - 6);
                // Amounts are right-aligned to 610 + 135.7 - 3 = 742.7, three units inside the
                // content's right edge.
                DrawText(dc, item.Col3, tfNormal, 9, Brushes.Black,
                         CX[2] + CWd[2] - 3, y + 2, rightAligned: true);
                y += RowH;
                break;

            case ItemKind.TotalRow:
                dc.DrawRectangle(new SolidColorBrush(LightBlue), null,
                                 new Rect(ML, y, CW, TotalH));
                // The label is limited to 697.7 - 135.7 - 8 = 554 wide, so it is trimmed before it
                // reaches the amount column.
                DrawText(dc, item.Col1, tfBold, SpacerH,
                         Brushes.Black, CX[0] + 4, y + 4,
                         maxWidth: CW - CWd[2] - 8);
                DrawText(dc, item.Col2, tfBold, SpacerH,
                         Brushes.Black, CX[2] + CWd[2] - 4, y + 4,
                         rightAligned: true);
                y += TotalH;
                break;

            case ItemKind.NetRow:
                // Green marks a profit (including zero) and dark red marks a loss. The same brush
                // colours both the label and the amount.
                var netFill = item.IsProfit
                    ? new SolidColorBrush(GoodGreen)
                    : Brushes.DarkRed;
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(240, 240, 245)), null,
                                 new Rect(ML, y, CW, NetH));
                dc.DrawLine(new Pen(Brushes.DarkGray, 0.5),
                            new Point(ML, y), new Point(ML + CW, y));
                DrawText(dc, item.Col1, tfBold, 11, netFill,
                         CX[0] + 4, y + 5, maxWidth: CW - CWd[2] - 8);
                DrawText(dc, item.Col2, tfBold, 11, netFill,
                         CX[2] + CWd[2] - 4, y + 5, rightAligned: true);
                dc.DrawLine(new Pen(Brushes.DarkGray, 0.5),
                            new Point(ML, y + NetH), new Point(ML + CW, y + NetH));
                y += NetH;
                break;

            // The footer moves y by 4 + 4 + 22 = 30, which matches the FooterH + 8 that Height
            // reports.
            case ItemKind.Footer:
                y += 4;
                dc.DrawLine(new Pen(Brushes.LightGray, 0.5),
                            new Point(ML, y), new Point(ML + CW, y));
                y += 4;
                DrawText(dc, item.Col1, tfNormal, 9,
                         Brushes.Gray, PageW / 2, y, centered: true);
                y += FooterH;
                break;
        }
    }

    private static double Height(PrintItem item) => item.Kind switch
    {
        ItemKind.SectionHeader => SecHdrH,
        ItemKind.DataRow       => RowH,
        ItemKind.TotalRow      => TotalH,
        ItemKind.NetRow        => NetH,
        ItemKind.Spacer        => SpacerH,
        ItemKind.Footer        => FooterH + 8,
        _                      => 0
    };

    // ════════════════════════════════════════════════════════════════════════
    //  Text helper
    // ════════════════════════════════════════════════════════════════════════

    private static void DrawText(DrawingContext dc,
                                   string text, Typeface typeface,
                                   double emSize, Brush brush,
                                   double x, double y,
                                   bool   rightAligned = false,
                                   bool   centered     = false,
                                   double maxWidth     = 0)
    {
        // Null or empty text draws nothing, so an account with an empty name just leaves a blank
        // cell.
        if (string.IsNullOrEmpty(text)) return;

        // The culture here only affects text shaping. Amounts were already formatted with N2 under
        // the current culture before reaching this point.
        var ft = new FormattedText(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface, emSize, brush, 1.0);

        // Trimming applies only to left-aligned text. Right-aligned and centred strings ignore
        // maxWidth and are never cut to one line.
        if (maxWidth > 0 && !rightAligned && !centered)
        {
            ft.MaxTextWidth  = maxWidth;
            ft.MaxLineCount  = 1;
            ft.Trimming      = TextTrimming.CharacterEllipsis;
        }

        // Right alignment treats x as the right edge, and centring treats it as the midpoint. For
        // example, text 100 wide centred at PageW / 2 = 396.85 starts at 346.85.
        double drawX = rightAligned
            ? x - ft.Width
            : centered
                ? x - ft.Width / 2
                : x;

        dc.DrawText(ft, new Point(drawX, y));
    }
}
