/*
 * Prints a cash flow statement `Result` as a colour A4 document. `PrintDirect` asks for
 * confirmation and a printer, then `BuildFixedDocument` turns the result into a flat list of
 * `PrintItem` rows. It fills pages one `DrawingVisual` at a time, moving a single cursor through
 * that list. A running y offset, passed by `ref` through `DrawTitle`, `DrawContinuationHeader` and
 * `Draw`, tracks the vertical position on the current page. `Height` must report the same advance
 * that `Draw` applies to each row kind, or pages can overflow their bottom margin.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using static RetailERP.Application.UseCases.Accounting.GetCashFlowStatement;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>
/// Renders the Cash Flow Statement to a printer using a colour DrawingVisual
/// per page, so fills, stripes, net row, and type-faces are all in colour.
/// </summary>
public static class CashFlowPrinter
{
    // ── Page geometry (96 DPI, A4) ────────────────────────────────────
    private const double PageW = 793.7;
    /// <summary>
    /// 793.7 by 1122.5 device-independent pixels at 96 per inch is the 210 by 297 mm A4 sheet.
    /// </summary>
    private const double PageH = 1122.5;
    private const double ML    = 48.0;            // left margin
    private const double MT    = 36.0;            // top margin
    private const double MB    = 36.0;            // bottom margin
    private const double CW    = PageW - ML * 2;  // content width = 697.7

    // ── Row heights ───────────────────────────────────────────────────
    private const double SecHdrH  = 20.0;
    /// <summary>
    /// Each of these heights is returned by `Height` for pagination and added to y by `Draw`, so
    /// changing one here changes both together.
    /// </summary>
    private const double RowH     = 14.0;
    private const double TotalH   = 18.0;
    private const double NetH     = 22.0;
    private const double NoDataH  = 14.0;
    private const double SpacerH  = 10.0;
    private const double FooterH  = 22.0;
    /// <summary>
    /// Besides being the advance after the continuation header text, this height is kept free above
    /// the bottom margin on every page when deciding breaks.
    /// </summary>
    private const double PageFtr  = 16.0;       // page-2+ header strip height

    // Column X positions (navy header, data, total, net rows all use same layout)
    //   Col1: 48 → 610  (562 px) — description, left-aligned
    //   Col2: 610 → 745.7 (135.7 px) — amount, right-aligned
    private static readonly double[] CX = [48.0,  610.0];
    /// <summary>
    /// 48 + 562 = 610 and 610 + 135.7 = 745.7, which equals `PageW` - `ML`, so the two columns
    /// exactly fill the content width.
    /// </summary>
    private static readonly double[] CWd = [562.0, 135.7];

    // ── Palette ───────────────────────────────────────────────────────
    private static readonly Color Navy      = Color.FromRgb(30,  58,  95);
    private static readonly Color LightBlue = Color.FromRgb(220, 230, 242);
    /// <summary>
    /// An alpha of 22 out of 255 makes the stripe a faint translucent tint over white paper.
    /// </summary>
    private static readonly Color Stripe    = Color.FromArgb(22, 200, 200, 220);
    private static readonly Color GoodGreen = Color.FromRgb(0,   120,  0);

    // ── Print item ────────────────────────────────────────────────────
    private enum ItemKind
    {
        /// <summary>
        /// Every row type has its own height in `Height` and its own rendering branch in `Draw`.
        /// </summary>
        SectionHeader, DataRow, TotalRow, NetRow, NoDataRow, Spacer, Footer
    }

    /// <summary>
    /// Only `Kind` is required, so a `Spacer` carries empty strings and draws no text.
    /// </summary>
    private sealed record PrintItem(
        ItemKind Kind,
        string   Col1      = "",
        string   Col2      = "",
        bool     Striped   = false,
        bool     IsPositive = true);

    // ─────────────────────────────────────────────────────────────────
    // PUBLIC ENTRY POINT
    // ─────────────────────────────────────────────────────────────────

    public static void PrintDirect(Result result)
    {
        // Both the Yes/No prompt and the print dialog must be accepted before any document is
        // built; declining either returns without printing.
        var confirm = MessageBox.Show(
            $"Send Cash Flow Statement ({result.FinancialYear}) to printer?",
            "Print Cash Flow Statement",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        var dlg = new PrintDialog();
        if (dlg.ShowDialog() != true) return;

        // The document is built after the dialog closes, so its layout uses the fixed A4 constants
        // rather than the chosen printer's page size.
        FixedDocument fixedDoc = BuildFixedDocument(result);
        dlg.PrintDocument(fixedDoc.DocumentPaginator,
            $"Cash Flow Statement — {result.FinancialYear}");
    }

    // ─────────────────────────────────────────────────────────────────
    // DOCUMENT BUILDER
    // ─────────────────────────────────────────────────────────────────

    private static FixedDocument BuildFixedDocument(Result result)
    {
        // The normal typeface is used for data and note rows and the bold one for headings, totals
        // and the net row.
        var tfNormal = new Typeface("Segoe UI");
        var tfBold   = new Typeface(
            new FontFamily("Segoe UI"), FontStyles.Normal,
            FontWeights.Bold, FontStretches.Normal);

        // Build flat print list
        var items = new List<PrintItem>();

        // Operating Activities
        items.Add(new(ItemKind.SectionHeader, "OPERATING ACTIVITIES"));
        // The profit line is always the first data row and is never striped, so the adjustment
        // rows below start striping at index 0.
        items.Add(new(ItemKind.DataRow, "Net Profit / (Loss)", result.NetProfitOrLoss.ToString("N2")));
        // (i + 1) % 2 == 1 holds for i = 0, 2, 4, so the first, third and fifth adjustments are
        // shaded, alternating with the unshaded profit row above.
        for (int i = 0; i < result.OperatingAdjustments.Count; i++)
        {
            var item = result.OperatingAdjustments[i];
            items.Add(new(ItemKind.DataRow,
                item.Description, item.Amount.ToString("N2"),
                Striped: (i + 1) % 2 == 1));
        }
        items.Add(new(ItemKind.TotalRow, "Net Cash from Operations", result.NetCashFromOperations.ToString("N2")));
        items.Add(new(ItemKind.Spacer));

        // Investing Activities
        items.Add(new(ItemKind.SectionHeader, "INVESTING ACTIVITIES"));
        // With no entries a grey note row stands in for the data, but the section total is still
        // printed.
        if (result.InvestingActivities.Count == 0)
            items.Add(new(ItemKind.NoDataRow, "No investing activities."));
        else
            for (int i = 0; i < result.InvestingActivities.Count; i++)
            {
                var item = result.InvestingActivities[i];
                // In this section i % 2 == 1 shades the second, fourth and so on, leaving the
                // first row plain.
                items.Add(new(ItemKind.DataRow, item.Description, item.Amount.ToString("N2"),
                    Striped: i % 2 == 1));
            }
        items.Add(new(ItemKind.TotalRow, "Net Cash from Investing", result.NetCashFromInvesting.ToString("N2")));
        items.Add(new(ItemKind.Spacer));

        // Financing Activities
        items.Add(new(ItemKind.SectionHeader, "FINANCING ACTIVITIES"));
        if (result.FinancingActivities.Count == 0)
            items.Add(new(ItemKind.NoDataRow, "No financing activities."));
        else
            for (int i = 0; i < result.FinancingActivities.Count; i++)
            {
                var item = result.FinancingActivities[i];
                items.Add(new(ItemKind.DataRow, item.Description, item.Amount.ToString("N2"),
                    Striped: i % 2 == 1));
            }
        items.Add(new(ItemKind.TotalRow, "Net Cash from Financing", result.NetCashFromFinancing.ToString("N2")));
        items.Add(new(ItemKind.Spacer));

        // Net change (emphasised)
        bool positive = result.NetChangeInCash >= 0;
        // Zero counts as positive, so a net change of 0.00 is drawn in green, not dark red.
        items.Add(new(ItemKind.NetRow, "NET CHANGE IN CASH", result.NetChangeInCash.ToString("N2"), IsPositive: positive));
        items.Add(new(ItemKind.Spacer));

        // Footer
        items.Add(new(ItemKind.Footer,
            $"Printed: {DateTime.Now:dd MMM yyyy  HH:mm}"));

        // ── Paginate ──────────────────────────────────────────────────
        var fixedDoc = new FixedDocument();
        // `currentPage` drives both the title-or-continuation choice and the page number text.
        int currentPage = 0;
        // `i2` indexes the item list across all pages; the inner loop stops without advancing it,
        // so the row that did not fit starts the next page.
        int i2 = 0;

        while (i2 < items.Count)
        {
            currentPage++;
            bool firstPage = currentPage == 1;

            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                // Every page starts its cursor at the top margin; the header drawn next moves it
                // down.
                double curY = MT;

                if (firstPage)
                    DrawTitle(dc, result.FinancialYear.ToString(), tfBold, ref curY);
                else
                    DrawContinuationHeader(dc, result.FinancialYear.ToString(), currentPage, tfBold, ref curY);

                // 1122.5 - 36 - 16 = 1070.5, the lowest y a row may reach before a new page is
                // started.
                double limit = PageH - MB - PageFtr;
                while (i2 < items.Count)
                {
                    PrintItem item = items[i2];
                    double h = Height(item);
                    // The footer is exempt from the fit check, so it is always drawn on the
                    // current page even if its 30 px pass the limit; since it is the last item, no
                    // page is started for it alone.
                    if (item.Kind != ItemKind.Footer && curY + h > limit) break;
                    Draw(dc, item, tfNormal, tfBold, ref curY);
                    i2++;
                }

                // Page number
                DrawText(dc, $"Page {currentPage}", tfNormal, 8, Brushes.Gray,
                    PageW / 2, PageH - 32, centered: true);
            }

            // `Printing.VisualHost` wraps the drawn visual so it can sit as a child of a full-page
            // `FixedPage`.
            var host = new Printing.VisualHost(dv) { Width = PageW, Height = PageH };
            var fp   = new FixedPage { Width = PageW, Height = PageH };
            fp.Children.Add(host);
            // Pages join a `FixedDocument` through a `PageContent` wrapper whose `AddChild` takes
            // the `FixedPage`.
            var pc = new PageContent();
            ((IAddChild)pc).AddChild(fp);
            fixedDoc.Pages.Add(pc);
        }

        return fixedDoc;
    }

    // ─────────────────────────────────────────────────────────────────
    // PAGE 1 TITLE
    // ─────────────────────────────────────────────────────────────────

    private static void DrawTitle(
        DrawingContext dc, string year, Typeface tfBold, ref double y)
    {
        // `TotalH` (18) serves as the title font size here. The cursor then moves 26, 18 and 10,
        // so the first row starts at 36 + 54 = 90.
        DrawText(dc, "CASH FLOW STATEMENT", tfBold, TotalH,
            new SolidColorBrush(Navy), PageW / 2, y, centered: true);
        y += TotalH + 8;
        DrawText(dc, "Financial Year: " + year + " — Indirect Method",
            tfBold, 11, Brushes.DimGray, PageW / 2, y, centered: true);
        y += TotalH;
        dc.DrawLine(new Pen(new SolidColorBrush(Navy), 1.5),
            new Point(ML, y), new Point(PageW - ML, y));
        y += SpacerH;
    }

    private static void DrawContinuationHeader(
        DrawingContext dc, string year, int pageNum,
        Typeface tfBold, ref double y)
    {
        // `SpacerH` (10) is used as the font size. The cursor moves 16 and then 8, so continuation
        // pages start their rows at y = 60.
        DrawText(dc, $"CASH FLOW STATEMENT — {year}  (continued)   Page {pageNum}",
            tfBold, SpacerH, new SolidColorBrush(Navy), ML, y, maxWidth: CW);
        y += PageFtr;
        dc.DrawLine(new Pen(Brushes.DarkGray, 0.6),
            new Point(ML, y), new Point(PageW - ML, y));
        y += 8;
    }

    // ─────────────────────────────────────────────────────────────────
    // ITEM RENDERERS
    // ─────────────────────────────────────────────────────────────────

    private static void Draw(
        DrawingContext dc, PrintItem item,
        Typeface tfNormal, Typeface tfBold, ref double y)
    {
        // Each branch must add exactly the height `Height` returns for that kind, because
        // pagination checks the fit before drawing.
        switch (item.Kind)
        {
            case ItemKind.Spacer:
                y += SpacerH;
                break;

            case ItemKind.SectionHeader:
                dc.DrawRectangle(new SolidColorBrush(Navy), null,
                    new Rect(ML, y, CW, SecHdrH));
                // Section titles get an inset of 4 px from the left and top of the 20 px navy bar,
                // and their width is limited to 689.7 px.
                DrawText(dc, item.Col1, tfBold, SpacerH,
                    Brushes.White, CX[0] + 4, y + 4,
                    maxWidth: CW - 8);
                y += SecHdrH;
                break;

            case ItemKind.DataRow:
                if (item.Striped)
                    dc.DrawRectangle(new SolidColorBrush(Stripe), null,
                        new Rect(ML, y, CW, RowH));
                // Description text is trimmed to 556 px. The amount is right-aligned to x = 742.7,
                // 3 px inside the right edge of the content area.
                DrawText(dc, item.Col1, tfNormal, 9, Brushes.Black,
                    CX[0] + 3, y + 2, maxWidth: CWd[0] - 6);
                DrawText(dc, item.Col2, tfNormal, 9, Brushes.Black,
                    CX[1] + CWd[1] - 3, y + 2, rightAligned: true);
                y += RowH;
                break;

            case ItemKind.TotalRow:
                dc.DrawRectangle(new SolidColorBrush(LightBlue), null,
                    new Rect(ML, y, CW, TotalH));
                // The label is limited to 562 - 135.7 - 8 = 418.3 px. The amount is right-aligned
                // to 610 + 135.7 - 4 = 741.7.
                DrawText(dc, item.Col1, tfBold, SpacerH, Brushes.Black,
                    CX[0] + 4, y + 4, maxWidth: CWd[0] - CWd[1] - 8);
                DrawText(dc, item.Col2, tfBold, SpacerH, Brushes.Black,
                    CX[1] + CWd[1] - 4, y + 4, rightAligned: true);
                y += TotalH;
                break;

            case ItemKind.NetRow:
                // The label and amount share one brush, so both turn dark red when the net change
                // is negative.
                Brush netBrush = item.IsPositive
                    ? new SolidColorBrush(GoodGreen)
                    : Brushes.DarkRed;

                dc.DrawRectangle(
                    new SolidColorBrush(Color.FromRgb(240, 240, 245)), null,
                    new Rect(ML, y, CW, NetH));

                // Rules at the top and bottom edges frame the 22 px grey band that sets the net
                // row apart from the rows around it.
                dc.DrawLine(new Pen(Brushes.DarkGray, 0.5),
                    new Point(ML, y), new Point(PageW - ML, y));
                DrawText(dc, item.Col1, tfBold, 11, netBrush,
                    CX[0] + 4, y + 5, maxWidth: CWd[0] - CWd[1] - 8);
                DrawText(dc, item.Col2, tfBold, 11, netBrush,
                    CX[1] + CWd[1] - 4, y + 5, rightAligned: true);
                dc.DrawLine(new Pen(Brushes.DarkGray, 0.5),
                    new Point(ML, y + NetH), new Point(PageW - ML, y + NetH));
                y += NetH;
                break;

            case ItemKind.NoDataRow:
                DrawText(dc, item.Col1, tfNormal, 9, Brushes.Gray,
                    CX[0] + 3, y + 2, maxWidth: CWd[0] - 6);
                y += NoDataH;
                break;

            case ItemKind.Footer:
                // Advances of 4 + 4 + 22 total 30, matching `FooterH` + 8 in `Height`.
                y += 4;
                dc.DrawLine(new Pen(Brushes.LightGray, 0.5),
                    new Point(ML, y), new Point(PageW - ML, y));
                y += 4;
                DrawText(dc, item.Col1, tfNormal, 9, Brushes.Gray,
                    PageW / 2, y, centered: true);
                y += FooterH;
                break;
        }
    }

    /// <summary>
    /// Pagination uses these values to test fit before drawing. The footer entry includes the 8 px
    /// of rule spacing added in `Draw`.
    /// </summary>
    private static double Height(PrintItem item) => item.Kind switch
    {
        ItemKind.SectionHeader => SecHdrH,
        ItemKind.DataRow       => RowH,
        ItemKind.TotalRow      => TotalH,
        ItemKind.NetRow        => NetH,
        ItemKind.NoDataRow     => NoDataH,
        ItemKind.Spacer        => SpacerH,
        ItemKind.Footer        => FooterH + 8,
        _                      => 0
    };

    // ─────────────────────────────────────────────────────────────────
    // TEXT HELPER
    // ─────────────────────────────────────────────────────────────────

    private static void DrawText(
        DrawingContext dc, string text, Typeface typeface, double emSize,
        Brush brush, double x, double y,
        bool rightAligned = false, bool centered = false, double maxWidth = 0)
    {
        // Null or empty text draws nothing, so callers can pass empty columns without checks.
        if (string.IsNullOrEmpty(text)) return;

        // The invariant culture fixes text shaping only; amounts arrive already formatted as
        // strings by the caller.
        var ft = new FormattedText(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface,
            emSize,
            brush,
            1.0);

        // Trimming to a single ellipsised line applies only to left-aligned text with a positive
        // width. Right-aligned and centred text is never clipped.
        if (maxWidth > 0 && !rightAligned && !centered)
        {
            ft.MaxTextWidth   = maxWidth;
            ft.MaxLineCount   = 1;
            ft.Trimming       = TextTrimming.CharacterEllipsis;
        }

        // Right-aligned text ends at x and centred text is centred on it, both using the measured
        // width; left-aligned text starts at x.
        double drawX = rightAligned ? x - ft.Width
            : centered ? x - ft.Width / 2
            : x;

        dc.DrawText(ft, new Point(drawX, y));
    }
}
