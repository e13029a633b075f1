/*
 * Prints an A4 chart of accounts through WPF. After the user confirms in a message box and picks a
 * printer, the account rows become a flat list of print items: data rows, then a total, a spacer
 * and a footer. That list is paginated into a FixedDocument. Each page is drawn into a
 * DrawingVisual with a title or continuation header, the column header, as many items as fit, and
 * a page number. A running y coordinate is passed by ref through the draw helpers, and each helper
 * advances it by the height it drew.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RetailERP.Presentation.BackOffice.Views.Accounting
{
    public static class ChartOfAccountsPrinter
    {
        // ── A4 layout constants (96 dpi) ─────────────────────────────────────
        private const double PageW = 793.7;
        private const double PageH = 1122.5;
        private const double ML = 48;    // left margin
        private const double MT = 36;    // top margin
        private const double MB = 36;    // bottom margin
        /// <summary>
        /// Evaluates to 793.7 - 96 = 697.7; the column widths in CWd (80 + 517.7 + 100) add up to
        /// exactly this width.
        /// </summary>
        private const double CW = PageW - ML * 2; // 697.7

        private const double ColHdrH = 18;
        private const double RowH = 16;
        private const double TotalH = 20;
        private const double SpacerH = 10;
        private const double FooterH = 22;
        private const double PageFtr = 16;

        // 3 columns sized to content
        private static readonly double[] CX = { ML, ML + 80, ML + 80 + 517.7 };
        private static readonly double[] CWd = { 80, 517.7, 100 };

        // colours
        private static readonly Color Navy = Color.FromRgb(30, 58, 95);
        /// <summary>
        /// An alpha of 22 out of 255 gives only a faint tint behind alternate rows.
        /// </summary>
        private static readonly Color Stripe = Color.FromArgb(22, 200, 200, 220);
        private static readonly Color LightBlue = Color.FromRgb(220, 230, 242);

        // ── Public records ───────────────────────────────────────────────────
        public sealed record CoaRow(string Code, string Name, bool IsActive);

        /// <summary>
        /// C0 to C2 hold the text for the three columns; TotalRow and Footer items use only C0.
        /// </summary>
        private enum ItemKind { DataRow, TotalRow, Spacer, Footer }
        private sealed record PrintItem(
            ItemKind Kind,
            string C0 = "", string C1 = "", string C2 = "",
            bool Striped = false, bool Inactive = false);

        // ── Entry point ──────────────────────────────────────────────────────
        public static void PrintDirect(IReadOnlyList<CoaRow> rows)
        {
            var confirm = MessageBox.Show(
                $"Send Chart of Accounts to printer?  ({rows.Count} account(s))",
                "Print Chart of Accounts",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any answer other than Yes, including closing the box, stops before the print dialog
            // opens.
            if (confirm != MessageBoxResult.Yes) return;

            var dlg = new PrintDialog();
            // ShowDialog returns a nullable bool, so only an explicit true continues.
            if (dlg.ShowDialog() != true) return;

            // Page size comes from the A4 constants and is not taken from the chosen printer or
            // paper.
            var doc = BuildFixedDocument(rows);
            dlg.PrintDocument(doc.DocumentPaginator, "Chart of Accounts");
        }

        // ── Fixed document ───────────────────────────────────────────────────
        private static FixedDocument BuildFixedDocument(IReadOnlyList<CoaRow> rows)
        {
            var tf = new Typeface("Segoe UI");
            var tfBold = new Typeface(new FontFamily("Segoe UI"),
                FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

            // ── Build flat item list ──────────────────────────────────────────
            var items = new List<PrintItem>();
            int activeCount = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                if (r.IsActive) activeCount++;
                // Rows at odd indices (the 2nd, 4th and so on) get the stripe, and inactive rows
                // are flagged so they print in gray.
                items.Add(new PrintItem(
                    ItemKind.DataRow,
                    r.Code, r.Name, r.IsActive ? "Yes" : "No",
                    i % 2 == 1, !r.IsActive));
            }

            // For example, 12 rows with 9 active give "TOTAL: 12 account(s)  —  9 active". With an
            // empty list the total, spacer and footer are still added, so at least one page
            // prints.
            items.Add(new PrintItem(ItemKind.TotalRow,
                $"TOTAL: {rows.Count} account(s)  —  {activeCount} active"));
            items.Add(new PrintItem(ItemKind.Spacer));
            items.Add(new PrintItem(ItemKind.Footer,
                $"Printed: {System.DateTime.Now:dd MMM yyyy  HH:mm}"));

            // ── Paginate ──────────────────────────────────────────────────────
            var fixedDoc = new FixedDocument();
            int pageNum = 0;
            int i2 = 0;

            // Each pass builds one page, and i2 carries the next unprinted item across passes.
            while (i2 < items.Count)
            {
                pageNum++;
                bool isFirst = pageNum == 1;
                var v = new DrawingVisual();
                using (var dc = v.RenderOpen())
                {
                    double y = MT;
                    // Evaluates to 1122.5 - 36 - 16 = 1070.5, which keeps items clear of the
                    // page-number band.
                    double yLimit = PageH - MB - PageFtr;

                    if (isFirst)
                        DrawTitle(dc, tfBold, ref y);
                    else
                        DrawContinuationHeader(dc, pageNum, tfBold, ref y);

                    DrawColHeader(dc, tfBold, ref y);

                    while (i2 < items.Count)
                    {
                        var item = items[i2];
                        double h = Height(item);
                        // The footer is exempt from the limit, so it stays on the current page
                        // instead of starting a page of its own. As a worked case, content on page
                        // 1 starts at y = 108, so 60 data rows fit (ending at 1068); continuation
                        // pages start at y = 78 and hold 62 rows.
                        if (item.Kind != ItemKind.Footer && y + h > yLimit) break;
                        Draw(dc, item, tf, tfBold, ref y);
                        i2++;
                    }

                    // Drawn at y = 1090.5, below yLimit, so it never overlaps items.
                    DrawText(dc, $"Page {pageNum}", tf, 8, Brushes.Gray,
                        PageW / 2, PageH - MB + 4, centered: true);
                }

                var host = new Printing.VisualHost(v) { Width = PageW, Height = PageH };
                var fe = new FixedPage { Width = PageW, Height = PageH };
                fe.Children.Add(host);
                var pc = new PageContent();
                ((System.Windows.Markup.IAddChild)pc).AddChild(fe);
                fixedDoc.Pages.Add(pc);
            }

            return fixedDoc;
        }

        // ── Draw helpers ─────────────────────────────────────────────────────
        private static void DrawTitle(DrawingContext dc, Typeface tfBold, ref double y)
        {
            DrawText(dc, "CHART OF ACCOUNTS", tfBold, ColHdrH,
                new SolidColorBrush(Navy), PageW / 2, y, centered: true);
            // ColHdrH (18) serves as the title's font size here; the title and the date line
            // together move y down 44 before the rule.
            y += ColHdrH + 8;

            DrawText(dc, $"As at {System.DateTime.Today:dd MMMM yyyy}", tfBold, 11,
                Brushes.DimGray, PageW / 2, y, centered: true);
            y += ColHdrH;

            dc.DrawLine(new Pen(new SolidColorBrush(Navy), 1.5),
                new Point(ML, y), new Point(PageW - ML, y));
            y += SpacerH;
        }

        private static void DrawContinuationHeader(DrawingContext dc, int pageNum,
            Typeface tfBold, ref double y)
        {
            // SpacerH (10) serves as the font size, and the header starts at the left margin
            // instead of being centred.
            DrawText(dc, $"CHART OF ACCOUNTS  (continued)   Page {pageNum}", tfBold,
                SpacerH, new SolidColorBrush(Navy), ML, y, maxWidth: CW);
            y += 16;
            dc.DrawLine(new Pen(Brushes.DarkGray, 0.6),
                new Point(ML, y), new Point(PageW - ML, y));
            y += 8;
        }

        private static void DrawColHeader(DrawingContext dc, Typeface tfBold, ref double y)
        {
            dc.DrawRectangle(new SolidColorBrush(Navy), null,
                new Rect(ML, y, CW, ColHdrH));
            // Header labels are inset 4 units from each column start and 4 units from the band
            // top.
            DrawText(dc, "Code", tfBold, 9, Brushes.White, CX[0] + 4, y + 4);
            DrawText(dc, "Account Name", tfBold, 9, Brushes.White, CX[1] + 4, y + 4);
            DrawText(dc, "Active", tfBold, 9, Brushes.White, CX[2] + 4, y + 4);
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

                case ItemKind.DataRow:
                    if (item.Striped)
                        dc.DrawRectangle(new SolidColorBrush(Stripe), null,
                            new Rect(ML, y, CW, RowH));
                    var brush = item.Inactive ? Brushes.Gray : Brushes.Black;
                    // Active codes print bold; inactive rows use regular weight in gray.
                    var tf2 = item.Inactive ? tfNormal : tfBold;
                    // Code and name are trimmed with an ellipsis to the column width minus 8,
                    // which leaves 4 units of padding on each side. The Active column is not
                    // trimmed.
                    DrawText(dc, item.C0, tf2, 9, brush, CX[0] + 4, y + 3, maxWidth: CWd[0] - 8);
                    DrawText(dc, item.C1, tfNormal, 9, brush, CX[1] + 4, y + 3, maxWidth: CWd[1] - 8);
                    DrawText(dc, item.C2, tfNormal, 9, brush, CX[2] + 4, y + 3);
                    y += RowH;
                    break;

                case ItemKind.TotalRow:
                    dc.DrawRectangle(new SolidColorBrush(LightBlue), null,
                        new Rect(ML, y, CW, TotalH));
                    DrawText(dc, item.C0, tfBold, SpacerH, Brushes.Black,
                        CX[0] + 4, y + 4, maxWidth: (PageW - ML * 2) - 8);
                    y += TotalH;
                    break;

                case ItemKind.Footer:
                    // The rule sits 4 units below the last item and the text 4 units below the
                    // rule, so this case advances y by 30 in total.
                    y += 4;
                    dc.DrawLine(new Pen(Brushes.LightGray, 0.5),
                        new Point(ML, y), new Point(PageW - ML, y));
                    y += 4;
                    DrawText(dc, item.C0, tfNormal, 9, Brushes.Gray,
                        ML + CW / 2, y, centered: true);
                    y += FooterH;
                    break;
            }
        }

        /// <summary>
        /// Each value must equal what Draw adds to y for that kind: 16, 20, 10, and 4 + 4 + 22 = 30
        /// for the footer. If they differ, the fit test in the paging loop misjudges where the page
        /// ends.
        /// </summary>
        private static double Height(PrintItem item) => item.Kind switch
        {
            ItemKind.DataRow => RowH,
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
            // Columns left at their empty default draw nothing.
            if (string.IsNullOrEmpty(text)) return;
            var ft = new FormattedText(text, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, typeface, emSize, brush, 1.0);

            // Trimming applies only to left-aligned text; centred or right-aligned text ignores
            // maxWidth.
            if (maxWidth > 0 && !rightAligned && !centered)
            {
                ft.MaxTextWidth = maxWidth;
                ft.MaxLineCount = 1;
                ft.Trimming = TextTrimming.CharacterEllipsis;
            }

            // x is the right edge for right-aligned text, the centre for centred text and the left
            // edge otherwise. For example, centred at 396.85 with a width of 100, the text starts
            // at 346.85.
            double drawX = rightAligned ? x - ft.Width
                         : centered ? x - ft.Width / 2
                         : x;
            dc.DrawText(ft, new Point(drawX, y));
        }
    }
}
