/*
 * Lays out pre-formatted audit rows as an A4 portrait fixed document and sends it to a printer the
 * user picks. PrintDirect asks for confirmation and shows a print dialog. BuildFixedDocument then
 * flattens the rows into striped data rows, a spacer and a summary footer, and fills pages one at
 * a time, drawing each page into a DrawingVisual. The drawing helpers share a running y coordinate
 * passed by ref, and each one advances it by the height it drew. Height must report those same
 * advances, or page breaks drift.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RetailERP.Presentation.BackOffice.Views.Reporting;

/// <summary>
/// Audit Trail direct-to-printer renderer.
/// A4 Portrait, column widths total 697.7 px and fit within margins (48+697.7+48 = 793.7).
/// No landscape needed.
/// </summary>
public static class AuditTrailPrinter
{
    // Page geometry (A4 Portrait)
    private const double PageW  = 793.7;    // A4 width px @96 DPI
    private const double PageH  = 1122.5;   // A4 height px @96 DPI
    private const double ML     = 48.0;     // left margin
    private const double MT     = 36.0;     // top margin
    private const double MB     = 36.0;     // bottom margin
    /// <summary>
    /// The right margin equals ML, which is why line ends are drawn at PageW - ML.
    /// </summary>
    private const double CW     = 697.7;    // content width = PageW - ML - 48 (right margin)
    private const double ColHdrH = 18.0;   // column header height
    private const double RowH    = 14.0;    // data row height
    private const double SpacerH = 10.0;
    private const double FooterH = 22.0;
    private const double PageFtr = 16.0;    // page footer height

    // Column X-offsets and widths
    private static readonly double[] CX  = { 48, 148, 218, 308, 393, 593 };
    /// <summary>
    /// Each CX[i] + CWd[i] equals CX[i+1] (48+100=148 … 593+152.7=745.7 = PageW - ML), so the
    /// widths sum to CW and the columns tile the content area exactly.
    /// </summary>
    private static readonly double[] CWd = { 100, 70, 90, 85, 200, 152.7 };

    private static readonly Color Navy   = Color.FromRgb(30, 58, 95);
    /// <summary>
    /// An alpha of 22 out of 255 gives only a faint tint behind alternate rows.
    /// </summary>
    private static readonly Color Stripe = Color.FromArgb(22, 200, 200, 220);

    // Item kind
    private enum ItemKind { DataRow, Spacer, Footer }

    /// <summary>
    /// C0–C5 map to the six table columns. A Footer item carries its whole text in C0.
    /// </summary>
    private sealed record PrintItem(
        ItemKind Kind,
        string C0 = "",
        string C1 = "",
        string C2 = "",
        string C3 = "",
        string C4 = "",
        string C5 = "",
        bool   Striped = false);

    /// <summary>A single audit trail row, pre-formatted for tabular printing.</summary>
    public sealed record AuditPrintRow(
        string OccurredText,  // Date/Time
        string Action,
        string EntityName,
        string Reference,
        string Description,
        string ActorLoginName);

    // Public entry-point
    public static void PrintDirect(IReadOnlyList<AuditPrintRow> rows, string period)
    {
        // Anything but Yes ends the call before any dialog or document work.
        if (MessageBox.Show($"Send Audit Trail to printer?\n{period}  —  {rows.Count} record(s)",
                            "Print Audit Trail", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;

        var dlg = new PrintDialog();
        // ShowDialog returns a nullable bool, so both null and false count as a cancel.
        if (!dlg.ShowDialog().GetValueOrDefault()) return;

        // Build FixedDocument (A4 portrait)
        var fixedDoc = BuildFixedDocument(rows, period);
        dlg.PrintDocument(fixedDoc.DocumentPaginator, "Audit Trail — " + period);
    }

    // Document builder
    private static FixedDocument BuildFixedDocument(IReadOnlyList<AuditPrintRow> rows, string period)
    {
        var tfNormal = new Typeface("Segoe UI");
        var tfBold   = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                                    FontWeights.Bold, FontStretches.Normal);

        var items = new List<PrintItem>();
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // Striping uses odd indices, so the second, fourth and later rows get the tinted band.
            items.Add(new PrintItem(ItemKind.DataRow,
                r.OccurredText, r.Action, r.EntityName, r.Reference, r.Description, r.ActorLoginName,
                Striped: i % 2 == 1));
        }
        // The spacer and footer always follow the data. With zero rows the document still has one
        // page, holding the title, the column header and "Records: 0".
        items.Add(new PrintItem(ItemKind.Spacer));
        items.Add(new PrintItem(ItemKind.Footer,
            $"Printed: {DateTime.Now:dd MMM yyyy  HH:mm}    Records: {rows.Count}"));

        var doc  = new FixedDocument();
        // pg is incremented at the top of each page pass, so the first page is numbered 1.
        int pg   = 0;
        int idx  = 0;

        while (idx < items.Count)
        {
            pg++;
            bool isFirst = pg == 1;

            var dv = new DrawingVisual();
            // Disposing the context closes it and commits the drawing to dv before dv is hosted.
            using (var dc = dv.RenderOpen())
            {
                double y = MT;
                // Here usableBottom = 1122.5 - 36 - 16 = 1070.5, which keeps the page-number band
                // clear. Rows start at y=108 on page one, so 68 rows fit there. They start at y=78
                // on later pages, so 70 fit on those.
                double usableBottom = PageH - MB - PageFtr;

                // Title or continuation header
                if (isFirst) DrawTitle(dc, period, tfBold, ref y);
                else         DrawContinuationHeader(dc, period, pg, tfBold, ref y);

                // Column header
                DrawColHeader(dc, tfBold, ref y);

                // Data rows
                while (idx < items.Count)
                {
                    var item = items[idx];
                    double ih = Height(item);

                    // The Footer is exempt from this check, so it is drawn on the current page
                    // even past usableBottom. Data rows and the spacer that don't fit end the page
                    // and are retried on the next one.
                    if (item.Kind != ItemKind.Footer && y + ih > usableBottom) break;

                    Draw(dc, item, tfNormal, tfBold, ref y);
                    idx++;
                }

                // Page footer
                DrawText(dc, $"Page {pg}", tfNormal, 8, Brushes.Gray,
                         PageW / 2, PageH - MB + 4, centered: true);
            }

            // The host is sized to the full page so the visual's page coordinates line up with the
            // FixedPage.
            var host = new Printing.VisualHost(dv) { Width = PageW, Height = PageH };
            var fp   = new FixedPage  { Width = PageW, Height = PageH };
            fp.Children.Add(host);

            // PageContent takes its FixedPage through the IAddChild interface.
            var content = new PageContent();
            ((System.Windows.Markup.IAddChild)content).AddChild(fp);
            doc.Pages.Add(content);
        }

        return doc;
    }

    // Drawing helpers
    private static void DrawTitle(DrawingContext dc, string period,
                                  Typeface tfBold, ref double y)
    {
        // ColHdrH doubles as the title font size. The step of 18 + 8 leaves room for the 18-unit
        // glyphs.
        DrawText(dc, "AUDIT TRAIL",
                 tfBold, ColHdrH, new SolidColorBrush(Navy),
                 PageW / 2, y, centered: true);
        y += ColHdrH + 8;

        DrawText(dc, period,
                 tfBold, 11, Brushes.DimGray,
                 PageW / 2, y, centered: true, maxWidth: CW);
        // After the period line, y is 36+26+18 = 80 on page one. The rule and spacer then bring it
        // to 90 before the column header.
        y += ColHdrH;

        dc.DrawLine(new Pen(new SolidColorBrush(Navy), 1.5),
                    new Point(ML, y), new Point(PageW - ML, y));
        y += SpacerH;
    }

    private static void DrawContinuationHeader(DrawingContext dc,
                                               string period, int pageNum,
                                               Typeface tfBold, ref double y)
    {
        // SpacerH is used as a 10-unit font size here, and PageFtr (16) as the advance below the
        // line of text.
        DrawText(dc, $"AUDIT TRAIL — {period}  (continued)   Page {pageNum}",
                 tfBold, SpacerH, new SolidColorBrush(Navy),
                 ML, y, centered: false, maxWidth: CW);
        y += PageFtr;
        dc.DrawLine(new Pen(Brushes.DarkGray, 0.6),
                    new Point(ML, y), new Point(PageW - ML, y));
        y += 8;
    }

    private static void DrawColHeader(DrawingContext dc, Typeface tfBold, ref double y)
    {
        dc.DrawRectangle(new SolidColorBrush(Navy), null,
                         new Rect(ML, y, CW, ColHdrH));

        string[] hdrs = { "Date / Time", "Action", "Entity", "Reference", "Description", "User" };
        // Labels pass maxWidth 0, so they are drawn untrimmed from a 4-unit inset.
        for (int i = 0; i < 6; i++)
            DrawText(dc, hdrs[i], tfBold, 8, Brushes.White,
                     CX[i] + 4, y + 4, maxWidth: 0);

        y += ColHdrH;
    }

    private static void Draw(DrawingContext dc, PrintItem item,
                            Typeface tfNormal, Typeface tfBold, ref double y)
    {
        switch (item.Kind)
        {
            case ItemKind.Spacer:
                y += SpacerH;
                return;

            case ItemKind.DataRow:
                if (item.Striped)
                    dc.DrawRectangle(new SolidColorBrush(Stripe), null,
                                     new Rect(ML, y, CW, RowH));

                // The +3 offset and -6 width leave 3 units of padding on each side. For example,
                // Description text is cut with an ellipsis at 194 of its 200 units.
                DrawText(dc, item.C0, tfNormal, 8, Brushes.Black,
                         CX[0] + 3, y + 2, maxWidth: CWd[0] - 6);
                DrawText(dc, item.C1, tfNormal, 8, Brushes.Black,
                         CX[1] + 3, y + 2, maxWidth: CWd[1] - 6);
                DrawText(dc, item.C2, tfNormal, 8, Brushes.Black,
                         CX[2] + 3, y + 2, maxWidth: CWd[2] - 6);
                DrawText(dc, item.C3, tfNormal, 8, Brushes.Black,
                         CX[3] + 3, y + 2, maxWidth: CWd[3] - 6);
                DrawText(dc, item.C4, tfNormal, 8, Brushes.Black,
                         CX[4] + 3, y + 2, maxWidth: CWd[4] - 6);
                DrawText(dc, item.C5, tfNormal, 8, Brushes.Black,
                         CX[5] + 3, y + 2, maxWidth: CWd[5] - 6);

                y += RowH;
                return;

            case ItemKind.Footer:
                // The footer advances 4 + 4 + FooterH = 30 in total, which matches Height's
                // FooterH + 8.
                y += 4;
                dc.DrawLine(new Pen(Brushes.LightGray, 0.5),
                            new Point(ML, y), new Point(PageW - ML, y));
                y += 4;
                DrawText(dc, item.C0, tfNormal, 9, Brushes.Gray,
                         PageW / 2, y, centered: true);
                y += FooterH;
                return;
        }
    }

    /// <summary>
    /// This must mirror the y advances in Draw, because the page-break test relies on it.
    /// </summary>
    private static double Height(PrintItem item) => item.Kind switch
    {
        ItemKind.DataRow  => RowH,
        ItemKind.Spacer   => SpacerH,
        ItemKind.Footer   => FooterH + 8,
        _                 => 0
    };

    private static void DrawText(DrawingContext dc, string text,
                                 Typeface typeface, double emSize, Brush brush,
                                 double x, double y,
                                 bool rightAligned = false,
                                 bool centered = false,
                                 double maxWidth = 0)
    {
        // Null or empty cells draw nothing, and y is left to the caller.
        if (string.IsNullOrEmpty(text)) return;

        // Text is shaped with InvariantCulture at 1.0 pixels per DIP, the 96-DPI unit the page
        // constants use.
        var ft = new FormattedText(text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface, emSize, brush, 1.0);

        // One-line ellipsis trimming applies only to left-aligned text. Centered and right-aligned
        // calls draw at full measured width even when maxWidth is given.
        if (maxWidth > 0 && !rightAligned && !centered)
        {
            ft.MaxTextWidth = maxWidth;
            ft.MaxLineCount = 1;
            ft.Trimming = TextTrimming.CharacterEllipsis;
        }

        // For centered text, x is the midpoint. A 100-unit title at PageW/2 = 396.85 starts at
        // 346.85.
        double drawX = rightAligned ? x - ft.Width
                          : centered   ? x - ft.Width / 2
                          : x;

        dc.DrawText(ft, new Point(drawX, y));
    }
}
