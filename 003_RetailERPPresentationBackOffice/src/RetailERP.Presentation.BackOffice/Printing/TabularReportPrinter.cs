/*
 * Lays out and prints A4 column reports in WPF. A caller builds a list of PrintItem values with
 * Row, Section, Total and Spacer and passes them to Print, or uses the ready-made PrintMasterList
 * and PrintAgeAnalysis shapes. Print asks for confirmation, shows the print dialog and hands the
 * result of BuildFixedDocument to the printer. BuildFixedDocument appends a spacer and a
 * printed-at footer, then fills pages item by item until the next item would cross the bottom
 * limit. Height and Draw must advance y by the same amounts, or pages break in the wrong place.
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

namespace RetailERP.Presentation.BackOffice.Printing;

/// <summary>
/// A4 column report in the layout of ChartOfAccountsPrinter (title, navy column header,
/// striped rows, totals, footer, page numbers), shared by the list and ledger printers.
/// </summary>
internal static class TabularReportPrinter
{
    // ── A4 layout constants (96 dpi) ─────────────────────────────────────
    private const double PageW = 793.7;
    /// <summary>
    /// A4 at 96 units per inch: 210 mm / 25.4 × 96 ≈ 793.7 and 297 mm / 25.4 × 96 ≈ 1122.5.
    /// </summary>
    private const double PageH = 1122.5;
    private const double ML = 48;    // left margin
    private const double MT = 36;    // top margin
    private const double MB = 36;    // bottom margin
    private const double CW = PageW - ML * 2; // 697.7

    /// <summary>
    /// Row heights in page units. Height uses them to decide page breaks and Draw uses them to move
    /// y, so changing one means checking both.
    /// </summary>
    private const double ColHdrH = 18;
    private const double RowH = 16;
    private const double SectionH = 18;
    private const double TotalH = 20;
    private const double SpacerH = 10;
    private const double FooterH = 22;
    private const double PageFtr = 16;

    // colours
    private static readonly Color Navy = Color.FromRgb(30, 58, 95);
    private static readonly Color SectionBg = Color.FromRgb(60, 90, 130);
    /// <summary>
    /// An alpha of 22 out of 255 makes the stripe a faint tint behind the row text.
    /// </summary>
    private static readonly Color Stripe = Color.FromArgb(22, 200, 200, 220);
    private static readonly Color LightBlue = Color.FromRgb(220, 230, 242);

    // ── Public records ───────────────────────────────────────────────────
    /// <summary>Widths of a report's columns add up to the content width (697.7).</summary>
    public sealed record Column(string Header, double Width, bool RightAligned = false);

    public enum ItemKind { DataRow, SectionRow, TotalRow, Spacer, Footer }
    /// <summary>
    /// Cells holds one string per column by position. Striped and Inactive only affect data rows.
    /// </summary>
    public sealed record PrintItem(
        ItemKind Kind, string[] Cells,
        bool Striped = false, bool Inactive = false);

    /// <summary>
    /// Odd indexes are striped: index 0 prints plain, index 1 on a tint, index 2 plain, and so on.
    /// </summary>
    public static PrintItem Row(int index, params string[] cells) =>
        new(ItemKind.DataRow, cells, index % 2 == 1);

    /// <summary>
    /// A section row uses only its first cell, drawn across the full content width.
    /// </summary>
    public static PrintItem Section(string label) => new(ItemKind.SectionRow, new[] { label });

    public static PrintItem Total(params string[] cells) => new(ItemKind.TotalRow, cells);

    public static PrintItem Spacer() => new(ItemKind.Spacer, Array.Empty<string>());

    /// <summary>
    /// Picks the subtitle wording by which of the two dates is present; dates are written as day,
    /// short month name and year in the current culture.
    /// </summary>
    public static string PeriodText(DateTime? from, DateTime? to) => (from, to) switch
    {
        (null, null) => "All dates",
        (not null, null) => $"From {from:dd MMM yyyy}",
        (null, not null) => $"Up to {to:dd MMM yyyy}",
        _ => $"{from:dd MMM yyyy} to {to:dd MMM yyyy}"
    };

    // ── Entry point ──────────────────────────────────────────────────────
    public static void Print(string title, string subtitle, string confirmText,
        IReadOnlyList<Column> columns, IReadOnlyList<PrintItem> items)
    {
        // The user can back out at the confirmation box, and again at the print dialog, before any
        // page is built.
        var confirm = MessageBox.Show(confirmText, "Print " + title,
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        var dlg = new PrintDialog();
        // ShowDialog returns a nullable bool, so a cancelled or closed dialog returns here.
        if (dlg.ShowDialog() != true) return;

        // The page heading uses the title in capitals, while the print job name keeps it as given.
        var doc = BuildFixedDocument(title.ToUpperInvariant(), subtitle, columns, items);
        dlg.PrintDocument(doc.DocumentPaginator, title);
    }

    // ── Shared report shapes ─────────────────────────────────────────────
    private static readonly Column[] MasterListColumns =
    [
        new("Code", 90),
        new("Name", 230),
        new("Email", 190),
        new("Phone", 117.7),
        new("Active", 70),
    ];

    /// <summary>Masters list (customers, suppliers): inactive rows print grey.</summary>
    public static void PrintMasterList(string title, string noun,
        IReadOnlyList<(string Code, string DisplayName, string Email, string Phone, bool IsActive)> rows)
    {
        var items = new List<PrintItem>();
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // The with expression keeps Row's striping and also sets Inactive, so inactive masters
            // print in grey.
            items.Add(Row(i, r.Code, r.DisplayName, r.Email, r.Phone, r.IsActive ? "Yes" : "No")
                with { Inactive = !r.IsActive });
        }

        // This single-cell total starts in the left-aligned Code column and runs on across all
        // five columns, because every later cell is missing.
        items.Add(Total($"TOTAL: {rows.Count} {noun}(s)  —  {rows.Count(r => r.IsActive)} active"));

        Print(title,
            $"As at {DateTime.Today:dd MMMM yyyy}",
            $"Send {title} to printer?  ({rows.Count} {noun}(s))",
            MasterListColumns, items);
    }

    /// <summary>Age analysis: one row per account, largest total first, then the column totals.</summary>
    public static void PrintAgeAnalysis<T>(string title, string noun, IReadOnlyList<Column> columns,
        IReadOnlyList<T> rows, DateTime? asOfDate, Func<T, string> name, Func<T, decimal> total,
        params Func<T, decimal>[] amounts)
    {
        // Rows are ordered by largest total first, and the stripe index follows that order. The
        // column totals below are sums, so they are the same whatever the order.
        var sorted = rows.OrderByDescending(total).ToList();
        var items = new List<PrintItem>();
        for (int i = 0; i < sorted.Count; i++)
        {
            var r = sorted[i];
            // Each row is the name followed by one N2 amount per selector, so columns must hold
            // one more entry than amounts.
            items.Add(Row(i, [name(r), .. amounts.Select(a => a(r).ToString("N2"))]));
        }

        items.Add(Total([$"TOTAL: {rows.Count} {noun}(s)", .. amounts.Select(a => rows.Sum(a).ToString("N2"))]));

        // With no as-of date, the subtitle falls back to today.
        Print(title,
            $"As at {asOfDate ?? DateTime.Today:dd MMMM yyyy}",
            $"Send {title} to printer?  ({rows.Count} {noun}(s))",
            columns, items);
    }

    // ── Fixed document ───────────────────────────────────────────────────
    private static FixedDocument BuildFixedDocument(string title, string subtitle,
        IReadOnlyList<Column> columns, IReadOnlyList<PrintItem> rows)
    {
        var tf = new Typeface("Segoe UI");
        var tfBold = new Typeface(new FontFamily("Segoe UI"),
            FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        // Left edge of each column: the left margin, then each previous column's width added on.
        // For the master list this gives 48, 138, 368, 558 and 675.7, and the last column ends at
        // 745.7, which is PageW − ML.
        var cx = new double[columns.Count];
        for (int c = 0; c < columns.Count; c++)
            cx[c] = c == 0 ? ML : cx[c - 1] + columns[c - 1].Width;

        // The items are copied into a new list, so the caller's list is not changed. The spacer
        // and footer always come last.
        var items = new List<PrintItem>(rows)
        {
            Spacer(),
            new(ItemKind.Footer, new[] { $"Printed: {DateTime.Now:dd MMM yyyy  HH:mm}" })
        };

        // ── Paginate ──────────────────────────────────────────────────────
        var fixedDoc = new FixedDocument();
        int pageNum = 0;
        // The item index carries across pages, so each page resumes where the previous one
        // stopped.
        int i2 = 0;

        // Each pass of this loop renders one page.
        while (i2 < items.Count)
        {
            pageNum++;
            bool isFirst = pageNum == 1;
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen())
            {
                double y = MT;
                // Content must end above the page-number band: 1122.5 − 36 − 16 = 1070.5.
                double yLimit = PageH - MB - PageFtr;

                // The first page gets the title block; later pages get a one-line continuation
                // header. The column header then repeats on every page.
                if (isFirst)
                    DrawTitle(dc, title, subtitle, tfBold, ref y);
                else
                    DrawContinuationHeader(dc, title, pageNum, tfBold, ref y);

                DrawColHeader(dc, columns, cx, tfBold, ref y);

                while (i2 < items.Count)
                {
                    var item = items[i2];
                    double h = Height(item);
                    // The footer is never pushed to a new page. Any other item that would end
                    // below yLimit starts the next page instead.
                    if (item.Kind != ItemKind.Footer && y + h > yLimit) break;
                    Draw(dc, item, columns, cx, tf, tfBold, ref y);
                    i2++;
                }

                // Centred at 1122.5 − 36 + 4 = 1090.5, inside the bottom margin and below yLimit.
                DrawText(dc, $"Page {pageNum}", tf, 8, Brushes.Gray,
                    PageW / 2, PageH - MB + 4, centered: true);
            }

            // The finished drawing is hosted at full page size on a FixedPage, wrapped in
            // PageContent and appended as the next page.
            var host = new VisualHost(v) { Width = PageW, Height = PageH };
            var fe = new FixedPage { Width = PageW, Height = PageH };
            fe.Children.Add(host);
            var pc = new PageContent();
            ((IAddChild)pc).AddChild(fe);
            fixedDoc.Pages.Add(pc);
        }

        return fixedDoc;
    }

    // ── Draw helpers ─────────────────────────────────────────────────────
    private static void DrawTitle(DrawingContext dc, string title, string subtitle,
        Typeface tfBold, ref double y)
    {
        // The title is drawn at size ColHdrH (18). With the subtitle, rule and spacing, the first
        // column header starts at 36 + 26 + 18 + 10 = 90.
        DrawText(dc, title, tfBold, ColHdrH,
            new SolidColorBrush(Navy), PageW / 2, y, centered: true);
        y += ColHdrH + 8;

        DrawText(dc, subtitle, tfBold, 11,
            Brushes.DimGray, PageW / 2, y, centered: true);
        y += ColHdrH;

        dc.DrawLine(new Pen(new SolidColorBrush(Navy), 1.5),
            new Point(ML, y), new Point(PageW - ML, y));
        y += SpacerH;
    }

    private static void DrawContinuationHeader(DrawingContext dc, string title, int pageNum,
        Typeface tfBold, ref double y)
    {
        // SpacerH (10) serves as the font size here. This header takes 24 units, so later pages
        // start their column header at 60.
        DrawText(dc, $"{title}  (continued)   Page {pageNum}", tfBold,
            SpacerH, new SolidColorBrush(Navy), ML, y, maxWidth: CW);
        y += 16;
        dc.DrawLine(new Pen(Brushes.DarkGray, 0.6),
            new Point(ML, y), new Point(PageW - ML, y));
        y += 8;
    }

    private static void DrawColHeader(DrawingContext dc, IReadOnlyList<Column> columns,
        double[] cx, Typeface tfBold, ref double y)
    {
        dc.DrawRectangle(new SolidColorBrush(Navy), null,
            new Rect(ML, y, CW, ColHdrH));
        for (int c = 0; c < columns.Count; c++)
            DrawCell(dc, columns, cx, c, columns[c].Header, tfBold, Brushes.White, y + 4, 1);
        y += ColHdrH;
    }

    private static void Draw(DrawingContext dc, PrintItem item, IReadOnlyList<Column> columns,
        double[] cx, Typeface tfNormal, Typeface tfBold, ref double y)
    {
        // Each case advances y by exactly what Height returns for the same kind.
        switch (item.Kind)
        {
            case ItemKind.Spacer:
                y += SpacerH;
                break;

            case ItemKind.DataRow:
                if (item.Striped)
                    dc.DrawRectangle(new SolidColorBrush(Stripe), null,
                        new Rect(ML, y, CW, RowH));
                var brush = item.Inactive ? Brushes.Gray : Brushes.Black;
                DrawCells(dc, item, columns, cx, tfNormal, brush, y + 3);
                y += RowH;
                break;

            case ItemKind.SectionRow:
                dc.DrawRectangle(new SolidColorBrush(SectionBg), null,
                    new Rect(ML, y, CW, SectionH));
                // The label starts 4 units in from the first column and may run across the whole
                // band, trimmed with an ellipsis.
                DrawText(dc, item.Cells[0], tfBold, 9, Brushes.White,
                    cx[0] + 4, y + 4, maxWidth: CW - 8);
                y += SectionH;
                break;

            case ItemKind.TotalRow:
                dc.DrawRectangle(new SolidColorBrush(LightBlue), null,
                    new Rect(ML, y, CW, TotalH));
                DrawCells(dc, item, columns, cx, tfBold, Brushes.Black, y + 4);
                y += TotalH;
                break;

            case ItemKind.Footer:
                // The 4 + 4 gap around the rule is why Height gives the footer FooterH + 8.
                y += 4;
                dc.DrawLine(new Pen(Brushes.LightGray, 0.5),
                    new Point(ML, y), new Point(PageW - ML, y));
                y += 4;
                DrawText(dc, item.Cells[0], tfNormal, 9, Brushes.Gray,
                    ML + CW / 2, y, centered: true);
                y += FooterH;
                break;
        }
    }

    private static void DrawCells(DrawingContext dc, PrintItem item, IReadOnlyList<Column> columns,
        double[] cx, Typeface typeface, Brush brush, double y)
    {
        // Extra cells beyond the column count are ignored, and missing trailing cells simply print
        // nothing.
        for (int c = 0; c < columns.Count && c < item.Cells.Length; c++)
        {
            if (string.IsNullOrEmpty(item.Cells[c])) continue;

            // A left-aligned cell may run on over the empty cells after it.
            int span = 1;
            // A left-aligned cell takes in each following column whose cell is empty or missing.
            // For the ledger total "TOTAL: n line(s)", "", "", "", the first cell spans Date,
            // Account, Description and Reference, 70 + 60 + 207.7 + 100 = 437.7 wide, and stops at
            // Debit.
            while (c + span < columns.Count && !columns[c].RightAligned
                   && (c + span >= item.Cells.Length || string.IsNullOrEmpty(item.Cells[c + span])))
                span++;

            DrawCell(dc, columns, cx, c, item.Cells[c], typeface, brush, y, span);
        }
    }

    private static void DrawCell(DrawingContext dc, IReadOnlyList<Column> columns, double[] cx,
        int c, string text, Typeface typeface, Brush brush, double y, int span)
    {
        if (columns[c].RightAligned)
        {
            // Right-aligned text ends 4 units inside the column's right edge. It gets no width
            // limit, so it is not trimmed.
            DrawText(dc, text, typeface, 9, brush, cx[c] + columns[c].Width - 4, y, rightAligned: true);
            return;
        }

        // Total width of the spanned columns, less 4 units of padding on each side for the trim
        // width.
        var width = columns.Skip(c).Take(span).Sum(col => col.Width);
        DrawText(dc, text, typeface, 9, brush, cx[c] + 4, y, maxWidth: width - 8);
    }

    /// <summary>
    /// Must match the y advance in Draw for each kind. An unknown kind counts as zero height.
    /// </summary>
    private static double Height(PrintItem item) => item.Kind switch
    {
        ItemKind.DataRow => RowH,
        ItemKind.SectionRow => SectionH,
        ItemKind.TotalRow => TotalH,
        ItemKind.Spacer => SpacerH,
        ItemKind.Footer => FooterH + 8,
        _ => 0
    };

    private static void DrawText(DrawingContext dc, string text,
        Typeface typeface, double emSize, Brush brush,
        double x, double y, bool rightAligned = false,
        bool centered = false, double maxWidth = 0)
    {
        if (string.IsNullOrEmpty(text)) return;
        var ft = new FormattedText(text, CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, typeface, emSize, brush, 1.0);

        // Trimming to one line with an ellipsis applies only to left-aligned text that has a width
        // limit.
        if (maxWidth > 0 && !rightAligned && !centered)
        {
            ft.MaxTextWidth = maxWidth;
            ft.MaxLineCount = 1;
            ft.Trimming = TextTrimming.CharacterEllipsis;
        }

        // x is the right edge for right-aligned text, the centre for centred text, and otherwise
        // the left edge.
        double drawX = rightAligned ? x - ft.Width
                     : centered ? x - ft.Width / 2
                     : x;
        dc.DrawText(ft, new Point(drawX, y));
    }
}
