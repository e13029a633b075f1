/*
 * Prints a product list straight to a printer as A4 portrait pages drawn with WPF. PrintDirect
 * asks for confirmation and a print dialog, then BuildFixedDocument turns the rows into a flat
 * list of render items (data rows, then a total, a spacer and a footer) and splits them into
 * pages. Each page is a DrawingVisual, wrapped in Printing.VisualHost inside a FixedPage. Layout
 * rests on the shared constants for page size, margins, row heights and column positions. Height
 * must match how far Draw moves y for each item kind, or pagination and drawing disagree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace RetailERP.Presentation.BackOffice.Views.MasterData;

/// <summary>Direct-to-printer output for the Masters → Products list.</summary>
public static class ProductListPrinter
{
    /// <summary>
    /// Category may be null; it reaches DrawText unchanged, which skips null or empty text, so the
    /// cell prints blank.
    /// </summary>
    public sealed record ProductPrintRow(
        string  Sku,
        string  Name,
        string? Category,
        decimal SellInclVat,
        bool    IsActive);

    // A4 portrait at 96 dpi: 794 × 1123 px
    private const double PageW = 793.7;
    private const double PageH = 1122.5;

    // Margins
    private const double ML = 48, MT = 36, MB = 36;

    // Content width
    private const double CW = PageW - 2 * ML;   // 697.7 px

    // Row heights (px @ 96dpi ≈ pt × 1.3333)
    private const double ColHdrH = 18;   // column header row
    private const double RowH    = 16;   // data row
    private const double TotalH  = 20;   // totals row
    private const double SpacerH = 10;   // small blank space before total
    private const double FooterH = 22;   // gap before footer

    // Page footer area
    private const double PageFtr = 16;

    // Column X origins (absolute px, relative to page left edge)
    //   Col0=SKU 90px  Col1=Name 270px  Col2=Category 120px
    //   Col3=Price 110px  Col4=Active 107.7px
    private static readonly double[] CX = [ML, ML+90, ML+360, ML+480, ML+590];
    // Column widths
    private static readonly double[] CWd = [90, 270, 120, 110, 107.7];

    // ── Public entry point ────────────────────────────────────────────────
    public static void PrintDirect(IReadOnlyList<ProductPrintRow> rows, string filterLabel)
    {
        // The prompt shows the row count before anything is built; answering No returns without
        // opening the print dialog.
        var confirm = MessageBox.Show(
            $"Send Product List to printer?\n{filterLabel}  —  {rows.Count} product(s)",
            "Print Product List",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        var pd = new PrintDialog();
        // ShowDialog returns bool?, so both false and null cancel the print.
        if (pd.ShowDialog() != true) return;

        // The document is built only after the dialog is accepted, so the footer's "Printed" time
        // is taken at that moment.
        var doc = BuildFixedDocument(rows, filterLabel);
        pd.PrintDocument(doc.DocumentPaginator, "Product List — " + filterLabel);
    }

    // ── Build FixedDocument ───────────────────────────────────────────────
    private static FixedDocument BuildFixedDocument(
        IReadOnlyList<ProductPrintRow> rows,
        string filterLabel)
    {
        var tfNormal = new Typeface("Segoe UI");
        var tfBold   = new Typeface(
            new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        // ── 1. Build a flat list of render items ──────────────────────────
        var items = new List<PrintItem>();
        int activeCount = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            if (r.IsActive) activeCount++;
            // Striping uses the index in the whole list (second, fourth, … rows), so the pattern
            // carries on across page breaks instead of restarting on each page.
            items.Add(new PrintItem(ItemKind.DataRow,
                r.Sku,
                r.Name,
                r.Category!,
                $"R {r.SellInclVat:N2}",
                r.IsActive ? "Yes" : "No",
                Striped: i % 2 == 1,
                Inactive: !r.IsActive));
        }
        // The total, spacer and footer go through pagination like rows. With zero rows, page 1
        // still gets the title, column header, "TOTAL: 0 product(s) — 0 active" and the footer.
        items.Add(new PrintItem(ItemKind.TotalRow,
            $"TOTAL: {rows.Count} product(s)  —  {activeCount} active"));
        items.Add(new PrintItem(ItemKind.Spacer));
        items.Add(new PrintItem(ItemKind.Footer,
            $"Printed: {DateTime.Now:dd MMM yyyy  HH:mm}    Filter: {filterLabel}"));

        // ── 2. Paginate ───────────────────────────────────────────────────
        var doc      = new FixedDocument();
        int pageNum  = 0;
        int itemIdx  = 0;

        // Each pass builds one page. There is always at least one page, because items holds at
        // least the three closing entries.
        while (itemIdx < items.Count)
        {
            pageNum++;
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                double y    = MT;
                // maxY is 1122.5 − 36 − 16 = 1070.5, which keeps a strip above the bottom margin
                // free for the page number.
                double maxY = PageH - MB - PageFtr;

                // ① Page header
                if (pageNum == 1)
                    DrawTitle(dc, filterLabel, tfBold, ref y);
                else
                    DrawContinuationHeader(dc, filterLabel, pageNum, tfBold, ref y);

                // ② Column header row
                DrawColHeader(dc, tfBold, ref y);

                // ③ Data rows that fit; the footer is always drawn
                while (itemIdx < items.Count)
                {
                    var item = items[itemIdx];
                    // Every item except the footer must fit below maxY or it moves to the next
                    // page; the footer is drawn on the current page even past maxY. On page 1, y
                    // reaches 108 after the headers, so 60 rows of 16 fit (ending at 1068) and the
                    // 61st row breaks. On later pages y starts at 78, so 62 rows fit.
                    if (item.Kind != ItemKind.Footer && y + Height(item) > maxY) break;
                    Draw(dc, item, tfNormal, tfBold, ref y);
                    itemIdx++;
                }

                // ④ Page number
                DrawText(dc, $"Page {pageNum}", tfNormal, 8, Brushes.Gray,
                    PageW / 2, PageH - MB + 4, centered: true);
            }

            var host = new Printing.VisualHost(visual) { Width = PageW, Height = PageH };
            var page = new FixedPage { Width = PageW, Height = PageH };
            page.Children.Add(host);
            // PageContent takes its FixedPage through IAddChild.AddChild.
            var pc = new PageContent();
            ((IAddChild)pc).AddChild(page);
            doc.Pages.Add(pc);
        }

        return doc;
    }

    // ── Drawing helpers ───────────────────────────────────────────────────
    private static readonly Color Navy      = Color.FromRgb(30,  58,  95);
    private static readonly Color LightBlue = Color.FromRgb(220, 230, 242);
    /// <summary>
    /// The alpha of 22 out of 255 gives a faint tint behind alternate rows.
    /// </summary>
    private static readonly Color Stripe    = Color.FromArgb(22, 200, 200, 220);

    private static void DrawTitle(DrawingContext dc, string filterLabel, Typeface tfBold, ref double y)
    {
        DrawText(dc, "PRODUCT LIST", tfBold, 18, new SolidColorBrush(Navy),
            PageW / 2, y, centered: true);
        // The title block moves y by 26, then 18 (ColHdrH reused), then 10 (SpacerH): 54 px in
        // total below the top margin.
        y += 26;
        DrawText(dc, filterLabel, tfBold, 11, Brushes.DimGray,
            PageW / 2, y, centered: true, maxWidth: CW);
        y += ColHdrH;
        dc.DrawLine(new Pen(new SolidColorBrush(Navy), 1.5),
            new Point(ML, y), new Point(ML + CW, y));
        y += SpacerH;
    }

    private static void DrawContinuationHeader(DrawingContext dc,
        string filterLabel, int pageNum, Typeface tfBold, ref double y)
    {
        // The page number appears here in the header as well as at the bottom of the page.
        DrawText(dc, $"PRODUCT LIST — {filterLabel}  (continued)   Page {pageNum}",
            tfBold, 10, new SolidColorBrush(Navy), ML, y, maxWidth: CW);
        y += 16;
        dc.DrawLine(new Pen(Brushes.DarkGray, 0.6), new Point(ML, y), new Point(ML + CW, y));
        y += 8;
    }

    private static void DrawColHeader(DrawingContext dc, Typeface tfBold, ref double y)
    {
        dc.DrawRectangle(new SolidColorBrush(Navy), null, new Rect(ML, y, CW, ColHdrH));
        string[] hdrs = ["SKU", "Product Name", "Category", "Price Incl", "Active"];
        // The price header is right-aligned 4 px inside its column's right edge, matching the
        // price cells; the other headers are inset 4 px from the left.
        for (int c = 0; c < 5; c++)
            DrawText(dc, hdrs[c], tfBold, 9, Brushes.White,
                c == 3 ? CX[c] + CWd[c] - 4 : CX[c] + 4, y + 4, rightAligned: c == 3);
        y += ColHdrH;
    }

    private static void Draw(DrawingContext dc, PrintItem item,
        Typeface tfNormal, Typeface tfBold, ref double y)
    {
        switch (item.Kind)
        {
            case ItemKind.DataRow:
            {
                if (item.Striped)
                    dc.DrawRectangle(new SolidColorBrush(Stripe), null,
                        new Rect(ML, y, CW, RowH));

                var brush = item.Inactive ? Brushes.Gray : Brushes.Black;
                // SKU, name and category are clipped to their column width minus 8 px with an
                // ellipsis; price and active are not clipped.
                DrawText(dc, item.C0, tfBold,   9, brush, CX[0] + 4, y + 2,
                    maxWidth: CWd[0] - 8);
                DrawText(dc, item.C1, tfNormal, 9, brush, CX[1] + 4, y + 2,
                    maxWidth: CWd[1] - 8);
                DrawText(dc, item.C2, tfNormal, 9, brush, CX[2] + 4, y + 2,
                    maxWidth: CWd[2] - 8);
                DrawText(dc, item.C3, tfNormal, 9, brush, CX[3] + CWd[3] - 4, y + 2,
                    rightAligned: true);
                DrawText(dc, item.C4, tfNormal, 9, brush, CX[4] + 4, y + 2);
                y += RowH;
                break;
            }
            case ItemKind.TotalRow:
            {
                dc.DrawRectangle(new SolidColorBrush(LightBlue), null,
                    new Rect(ML, y, CW, TotalH));
                DrawText(dc, item.C0, tfBold, 10, Brushes.Black,
                    CX[0] + 4, y + 4, maxWidth: CW - 8);
                y += TotalH;
                break;
            }
            case ItemKind.Spacer:
                y += SpacerH;
                break;
            case ItemKind.Footer:
            {
                // The footer moves y by 4 + 4 + 22 = 30 px, which equals Height's 8 + FooterH.
                y += 4;
                dc.DrawLine(new Pen(Brushes.LightGray, 0.5), new Point(ML, y), new Point(ML + CW, y));
                y += 4;
                DrawText(dc, item.C0, tfNormal, 9, Brushes.Gray, PageW / 2, y, centered: true);
                y += FooterH;
                break;
            }
        }
    }

    /// <summary>
    /// Must mirror the y increments in Draw. An unknown kind counts as 0 px, so it would never
    /// force a page break.
    /// </summary>
    private static double Height(PrintItem item) => item.Kind switch
    {
        ItemKind.DataRow => RowH,
        ItemKind.TotalRow => TotalH,
        ItemKind.Spacer => SpacerH,
        ItemKind.Footer => 8 + FooterH,
        _ => 0
    };

    /// <summary>Single-line text. rightAligned/centered set the anchor point; maxWidth truncates with "…".</summary>
    private static void DrawText(DrawingContext dc, string text, Typeface typeface,
        double emSize, Brush brush, double x, double y,
        bool rightAligned = false, bool centered = false, double maxWidth = 0)
    {
        // Null or empty cells draw nothing and leave the layout unchanged, because callers advance
        // y themselves.
        if (string.IsNullOrEmpty(text)) return;

        var ft = new FormattedText(text, CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, typeface, emSize, brush, 1.0);

        // maxWidth only takes effect for left-anchored text. Centered or right-aligned text, such
        // as the title-page filter label, is drawn at full width.
        if (maxWidth > 0 && !rightAligned && !centered)
        {
            ft.MaxTextWidth  = maxWidth;
            ft.MaxLineCount  = 1;
            ft.Trimming      = TextTrimming.CharacterEllipsis;
        }

        // The anchor is shifted by the measured width. For example, the price cell anchors at
        // 48+480+110−4 = 634, so a 40 px wide price starts at 594.
        double dx = rightAligned ? x - ft.Width
                  : centered    ? x - ft.Width / 2
                  : x;
        dc.DrawText(ft, new Point(dx, y));
    }

    // ── Internal record types ─────────────────────────────────────────────
    private enum ItemKind { DataRow, TotalRow, Spacer, Footer }

    /// <summary>
    /// A generic render item with five text cells. DataRow fills C0–C4, TotalRow and Footer use
    /// only C0, and Spacer uses no text.
    /// </summary>
    private sealed record PrintItem(
        ItemKind Kind,
        string   C0      = "",
        string   C1      = "",
        string   C2      = "",
        string   C3      = "",
        string   C4      = "",
        bool     Striped  = false,
        bool     Inactive = false);
}
