/*
 * Prints a user-activity report as a paginated WPF fixed document. PrintDirect builds a one-line
 * filter summary, asks the user to confirm, and shows the print dialog. BuildFixedDocument then
 * turns the rows into a flat list of items: data rows, then a spacer, then a footer. It lays these
 * out page by page into DrawingVisuals, each hosted on a FixedPage. A running y coordinate is
 * passed by ref through every draw helper. Height must return exactly what Draw advances, or
 * pagination will misjudge whether an item fits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace RetailERP.Presentation.BackOffice.Views.Reporting;

public static class UserActivityPrinter
{
    public sealed record ActivityPrintRow(
        string Date, string Type, string Reference,
        string Description, string User, string AmountQty);

    // ── Page geometry (A4 portrait, pt = 1/96 in) ──────────────
    private const double PageW   =  793.7;
    private const double PageH   = 1122.5;
    private const double ML = 48, MT = 36, MB = 36;
    private const double CW = 697.7;

    private const double ColHdrH = 18;
    private const double RowH    = 14;
    private const double SpacerH = 10;
    private const double FooterH = 22;
    private const double PageFtr = 16;

    /// <summary>
    /// Left edges of the six columns. Each one equals the previous edge plus its width in CWd, so
    /// 633 + 112.7 = 745.7 = ML + CW, which leaves a 48 margin on the right of the 793.7-wide page.
    /// </summary>
    private static readonly double[] CX  = [48, 143, 253, 343, 543, 633];
    private static readonly double[] CWd = [95, 110, 90, 200, 90, 112.7];

    private static readonly Color Navy   = Color.FromRgb(30, 58, 95);
    private static readonly Color Stripe = Color.FromArgb(22, 200, 200, 220);

    public static void PrintDirect(
        IReadOnlyList<ActivityPrintRow> rows,
        string userFilter,
        string typeFilter,
        DateTime? fromDate,
        DateTime? toDate)
    {
        // Both dates are needed for a range. If only one date is given, the text falls back to
        // "All Periods".
        var rangeStr = fromDate.HasValue && toDate.HasValue
            ? $"{fromDate.Value:dd MMM yyyy} – {toDate.Value:dd MMM yyyy}"
            : "All Periods";

        // With no filters set, this gives "All Users  |  All Types  |  All Periods". The same text
        // is used in the confirmation box and under the printed title.
        string filters = string.Join("  |  ",
            string.IsNullOrEmpty(userFilter) ? "All Users" : userFilter,
            string.IsNullOrEmpty(typeFilter) ? "All Types" : typeFilter,
            rangeStr);

        var result = MessageBox.Show(
            "Send User Activity Report to printer?\n" + filters,
            "Print User Activity",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        var pd = new PrintDialog();
        if (pd.ShowDialog() != true) return;

        var doc = BuildFixedDocument(rows, filters);
        pd.PrintDocument(doc.DocumentPaginator, "User Activity Report");
    }

    // ── Build FixedDocument ──────────────────────────────────────
    private static FixedDocument BuildFixedDocument(IReadOnlyList<ActivityPrintRow> rows, string filters)
    {
        var tf      = new Typeface("Segoe UI");
        var tfBold  = new Typeface(new System.Windows.Media.FontFamily("Segoe UI"),
                          FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        var items = new List<PrintItem>();
        // The stripe flag depends on the row's index in the whole list, so the shading keeps
        // alternating across page breaks. Rows at indices 1, 3, 5 and so on are shaded.
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            items.Add(new PrintItem(ItemKind.DataRow, r.Date, r.Type, r.Reference,
                r.Description, r.User, r.AmountQty, i % 2 == 1));
        }
        items.Add(new PrintItem(ItemKind.Spacer));
        items.Add(new PrintItem(ItemKind.Footer,
            $"Printed: {DateTime.Now:dd MMM yyyy  HH:mm}    Records: {rows.Count}"));

        var doc   = new FixedDocument();
        int page  = 0;
        int idx   = 0;

        // Each pass of this loop fills one page. idx carries over between passes, so the next page
        // starts at the first item that did not fit.
        while (idx < items.Count)
        {
            page++;
            bool isFirst = page == 1;

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                double y = MT;
                // Here 1122.5 − 36 − 16 = 1070.5. The band below this line is kept free for the
                // page number.
                double bodyBottom = PageH - MB - PageFtr;

                if (isFirst)
                    DrawTitle(dc, filters, tfBold, ref y);
                else
                    DrawContinuationHeader(dc, page, tfBold, ref y);

                DrawColHeader(dc, tfBold, ref y);

                while (idx < items.Count)
                {
                    var item = items[idx];
                    double dh = Height(item);
                    // The footer skips the fit check, so it is always drawn on the current page,
                    // even if it runs past bodyBottom. Rows start at y = 108 on page one and fit
                    // 68 rows (108 + 69·14 = 1074 > 1070.5). Later pages start at 78 and fit 70
                    // rows.
                    if (item.Kind != ItemKind.Footer && y + dh > bodyBottom)
                        break;
                    Draw(dc, item, tf, tfBold, ref y);
                    idx++;
                }

                // The page number sits at 1090.5, inside the margin band below bodyBottom.
                DrawText(dc, $"Page {page}", tf, 8,
                    System.Windows.Media.Brushes.Gray, PageW / 2, PageH - MB + 4, centered: true);
            }

            var host = new Printing.VisualHost(visual) { Width = PageW, Height = PageH };
            var fp   = new FixedPage { Width = PageW, Height = PageH };
            fp.Children.Add(host);
            var pc = new PageContent();
            ((IAddChild)pc).AddChild(fp);
            doc.Pages.Add(pc);
        }
        return doc;
    }

    /// <summary>
    /// Advances y by 54 in total (26 + 18 + 10). With MT and the column header added, first-page
    /// rows start at 108.
    /// </summary>
    private static void DrawTitle(DrawingContext dc, string filters, Typeface tfBold, ref double y)
    {
        DrawText(dc, "USER ACTIVITY REPORT", tfBold, 18, new SolidColorBrush(Navy),
            PageW / 2, y, centered: true);
        y += 26;
        DrawText(dc, filters, tfBold, 10, System.Windows.Media.Brushes.DimGray,
            PageW / 2, y, centered: true, maxWidth: CW);
        y += 18;

        dc.DrawLine(new System.Windows.Media.Pen(new SolidColorBrush(Navy), 1.5),
            new Point(ML, y), new Point(ML + CW, y));
        y += 10;
    }

    /// <summary>
    /// Advances y by 24 in total (16 + 8). This leaves later pages 30 more units for rows than the
    /// first page.
    /// </summary>
    private static void DrawContinuationHeader(DrawingContext dc, int pageNum, Typeface tfBold, ref double y)
    {
        DrawText(dc, $"USER ACTIVITY REPORT  (continued)   Page {pageNum}", tfBold, 10,
            new SolidColorBrush(Navy), ML, y, maxWidth: CW);
        y += PageFtr;
        dc.DrawLine(new System.Windows.Media.Pen(System.Windows.Media.Brushes.DarkGray, 0.6),
            new Point(ML, y), new Point(ML + CW, y));
        y += 8;
    }

    /// <summary>
    /// Header labels start 4 units inside each column. Unlike data cells, they are not trimmed.
    /// </summary>
    private static void DrawColHeader(DrawingContext dc, Typeface tfBold, ref double y)
    {
        dc.DrawRectangle(new SolidColorBrush(Navy), null,
            new Rect(ML, y, CW, ColHdrH));

        string[] headers = ["Date/Time", "Type", "Reference", "Description", "User", "Qty / Amount"];
        for (int i = 0; i < 6; i++)
            DrawText(dc, headers[i], tfBold, 8, System.Windows.Media.Brushes.White, CX[i] + 4, y + 4);
        y += ColHdrH;
    }

    private static void Draw(DrawingContext dc, PrintItem item,
        Typeface tfNormal, Typeface tfBold, ref double y)
    {
        switch (item.Kind)
        {
            case ItemKind.Spacer:
                y += SpacerH;
                break;

            // Each cell is inset 3 units from its column edge and trimmed to the column width
            // minus 6. The last column is right-aligned to 633 + 112.7 − 3 = 742.7, and it gets no
            // trimming.
            case ItemKind.DataRow:
                if (item.Striped)
                    dc.DrawRectangle(new SolidColorBrush(Stripe), null,
                        new Rect(ML, y, CW, RowH));

                DrawText(dc, item.C0, tfNormal, 8, System.Windows.Media.Brushes.Black,
                    CX[0] + 3, y + 2, maxWidth: CWd[0] - 6);
                DrawText(dc, item.C1, tfNormal, 8, System.Windows.Media.Brushes.Black,
                    CX[1] + 3, y + 2, maxWidth: CWd[1] - 6);
                DrawText(dc, item.C2, tfNormal, 8, System.Windows.Media.Brushes.Black,
                    CX[2] + 3, y + 2, maxWidth: CWd[2] - 6);
                DrawText(dc, item.C3, tfNormal, 8, System.Windows.Media.Brushes.Black,
                    CX[3] + 3, y + 2, maxWidth: CWd[3] - 6);
                DrawText(dc, item.C4, tfNormal, 8, System.Windows.Media.Brushes.Black,
                    CX[4] + 3, y + 2, maxWidth: CWd[4] - 6);
                DrawText(dc, item.C5, tfNormal, 8, System.Windows.Media.Brushes.Black,
                    CX[5] + CWd[5] - 3, y + 2, rightAligned: true);
                y += RowH;
                break;

            // Advances y by 4 + 4 + 22 = 30, which matches the FooterH + 8 that Height reports.
            case ItemKind.Footer:
                y += 4;
                dc.DrawLine(new System.Windows.Media.Pen(System.Windows.Media.Brushes.LightGray, 0.5),
                    new Point(ML, y), new Point(ML + CW, y));
                y += 4;
                DrawText(dc, item.C0, tfNormal, 9, System.Windows.Media.Brushes.Gray,
                    PageW / 2, y, centered: true);
                y += FooterH;
                break;
        }
    }

    /// <summary>
    /// Must match the y advance in Draw for each kind, or the fit check in BuildFixedDocument lets
    /// items overflow or breaks pages too early.
    /// </summary>
    private static double Height(PrintItem item) => item.Kind switch
    {
        ItemKind.DataRow => RowH,
        ItemKind.Spacer  => SpacerH,
        ItemKind.Footer  => FooterH + 8,
        _                => 0
    };

    private static void DrawText(DrawingContext dc, string text, Typeface typeface,
        double emSize, System.Windows.Media.Brush brush, double x, double y,
        bool rightAligned = false, bool centered = false, double maxWidth = 0)
    {
        // Empty cells draw nothing. This also covers the unused columns of spacer and footer
        // items, whose texts default to "".
        if (string.IsNullOrEmpty(text)) return;
        var ft = new FormattedText(text, CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, typeface, emSize, brush, 1.0);
        // Trimming to one ellipsized line applies only to left-aligned text. Centered and
        // right-aligned calls draw at full width even when maxWidth is passed.
        if (maxWidth > 0 && !rightAligned && !centered)
        {
            ft.MaxTextWidth = maxWidth;
            ft.MaxLineCount = 1;
            ft.Trimming = TextTrimming.CharacterEllipsis;
        }
        // For right alignment, x is the right edge; for centering, x is the midpoint. For example,
        // a 40-wide text centered at 396.85 starts at 376.85.
        double drawX = rightAligned ? x - ft.Width : centered ? x - ft.Width / 2 : x;
        dc.DrawText(ft, new Point(drawX, y));
    }

    private enum ItemKind { DataRow, Spacer, Footer }
    /// <summary>
    /// One record type serves every kind of item. A data row uses all six text slots, the footer
    /// uses only C0, and the spacer uses none.
    /// </summary>
    private sealed record PrintItem(
        ItemKind Kind,
        string C0 = "", string C1 = "", string C2 = "",
        string C3 = "", string C4 = "", string C5 = "",
        bool Striped = false);
}
