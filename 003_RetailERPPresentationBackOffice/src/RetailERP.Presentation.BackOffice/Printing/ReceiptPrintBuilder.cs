/*
 * Lays out a single-page A4 payment receipt as a WPF FixedDocument by drawing every element into
 * one DrawingVisual. Build runs the section methods top to bottom, and each one takes the current
 * vertical position and returns the position below what it drew. The sections are the letterhead,
 * the title, a two-column info block, an optional allocation table, the totals and the footer. All
 * text goes through DrawText, which clips each string to one line in a fixed-width box. Shared
 * typefaces, brushes, pens and column geometry are static and read-only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using RetailERP.Application.Dtos.Setup;

namespace RetailERP.Presentation.BackOffice.Printing;

/// <summary>
/// Builds an A4 receipt FixedDocument from structured receipt data.
/// Simpler than invoice: no datagrid, two-column info, allocation table, totals footer.
/// </summary>
public static class ReceiptPrintBuilder
{
    /// <summary>
    /// Millimetres to WPF device-independent units at 96 per inch: 96 / 25.4 ≈ 3.78 units per mm.
    /// </summary>
    private const double MmToWpf = 96.0 / 25.4;
    /// <summary>
    /// A4 in device-independent units: 210 mm × 3.78 ≈ 793.7 wide and 297 mm × 3.78 ≈ 1122.5 high.
    /// </summary>
    private const double PageWidth = 793.7;
    private const double PageHeight = 1122.5;

    private const double MarginLeft = 48;
    private const double MarginRight = 48;
    private const double MarginTop = 36;

    private const double VerticalShift = 0;
    /// <summary>
    /// Negative, so it lowers the footer's maximum position by 12 mm (about 45.35 units), moving it
    /// up the page.
    /// </summary>
    private const double FooterExtraLift = -12 * MmToWpf;

    /// <summary>
    /// 793.7 − 48 − 48 = 697.7 units usable between the margins.
    /// </summary>
    private const double ContentW = PageWidth - MarginLeft - MarginRight;

    private static readonly Typeface TfBold = new(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    private static readonly Typeface TfRegular = new(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    private static readonly Brush BrushBlack = Brushes.Black;
    private static readonly Brush BrushDarkGrey = new SolidColorBrush(Color.FromRgb(0x3C, 0x3C, 0x3C));
    private static readonly Brush BrushLineGrey = new SolidColorBrush(Color.FromRgb(0xB4, 0xB4, 0xB4));
    private static readonly Brush BrushHeaderBg = new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF0));

    private static readonly Pen PenLineGrey = new(BrushLineGrey, 0.5);
    private static readonly Pen PenFaint = new(new SolidColorBrush(Color.FromRgb(0xEB, 0xEB, 0xEB)), 0.3);

    // Allocation table columns
    private static readonly double[] ColX = { 48, 178, 298, 448, 548 };
    /// <summary>
    /// Each column ends where the next starts (48+130=178, 178+120=298, and so on), and the last
    /// column ends at 648.
    /// </summary>
    private static readonly double[] ColW = { 130, 120, 150, 100, 100 };
    /// <summary>
    /// ColX, ColW, ColHeaders and ColAligns are indexed together per column, and each table row
    /// also supplies five values in the same order.
    /// </summary>
    private static readonly string[] ColHeaders = { "Invoice No", "Invoice Date", "Outstanding", "Paid", "Discount" };
    private static readonly TextAlignment[] ColAligns =
    {
        TextAlignment.Left, TextAlignment.Left, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right,
    };

    public static FixedDocument Build(CompanySettingsDto company, ReceiptData receipt)
    {
        var doc = new FixedDocument();
        // Gives the paginator the A4 size so printing and viewing use the page dimensions.
        doc.DocumentPaginator.PageSize = new Size(PageWidth, PageHeight);

        var page = new FixedPage { Width = PageWidth, Height = PageHeight };
        var drawingVisual = new DrawingVisual();

        // Disposing the context closes it and commits the drawing, so the visual is complete
        // before it is hosted below.
        using (var ctx = drawingVisual.RenderOpen())
        {
            // The y value threads through each section in order, so reordering these calls changes
            // where each section lands.
            double y = MarginTop;
            y = DrawCompanyHeader(ctx, company, y);
            y = DrawTitle(ctx, y);
            y = DrawReceiptInfo(ctx, receipt, y);
            y = DrawAllocationsTable(ctx, receipt, y);
            y = DrawTotals(ctx, receipt, y);
            DrawFooter(ctx, y);
        }

        // The host is sized to the full page and pinned at the origin, so drawing coordinates are
        // page coordinates.
        var host = new VisualHost(drawingVisual) { Width = PageWidth, Height = PageHeight };
        FixedPage.SetLeft(host, 0);
        FixedPage.SetTop(host, 0);
        page.Children.Add(host);

        var pageContent = new PageContent();
        ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);
        doc.Pages.Add(pageContent);
        return doc;
    }

    // ---------------------------------------------------------------
    // Company header
    // ---------------------------------------------------------------
    private static double DrawCompanyHeader(DrawingContext ctx, CompanySettingsDto co, double y)
    {
        // Delegates to the shared letterhead drawer with this page's margins, width and styles,
        // and continues from the y it returns.
        return CompanyLetterhead.Draw(ctx, co, y, MarginLeft, ContentW,
            TfBold, TfRegular, BrushBlack, BrushDarkGrey, PenLineGrey);
    }

    // ---------------------------------------------------------------
    // Title
    // ---------------------------------------------------------------
    private static double DrawTitle(DrawingContext ctx, double y)
    {
        DrawText(ctx, "RECEIPT", TfBold, 16, BrushBlack, MarginLeft, y, ContentW, TextAlignment.Center);
        // Reserves 28 units for the 16-point title line.
        y += 28;
        return y;
    }

    // ---------------------------------------------------------------
    // Receipt info (two-column: customer left, receipt right)
    // ---------------------------------------------------------------
    private static double DrawReceiptInfo(DrawingContext ctx, ReceiptData receipt, double y)
    {
        // Left column is 697.7 × 0.55 ≈ 383.7 wide; after a 10-unit gap the right column starts at
        // ≈ 441.7 and is ≈ 304 wide.
        double leftW = ContentW * 0.55;
        double rightX = MarginLeft + leftW + 10;
        double rightW = ContentW - leftW - 10;

        // Separate cursors let each column stack its own rows independently.
        double lY = y, rY = y;

        void Left(string label, string value)
        {
            // A blank value drops the whole row, label included, so later rows move up with no
            // gap.
            if (string.IsNullOrWhiteSpace(value)) return;
            DrawText(ctx, label, TfBold, 10, BrushBlack, MarginLeft, lY, 120, TextAlignment.Left);
            // Labels get a fixed 120-unit box; the value fills the rest of the column minus 5
            // units of padding.
            DrawText(ctx, value, TfRegular, 10, BrushBlack, MarginLeft + 120, lY, leftW - 120 - 5, TextAlignment.Left);
            lY += 17;
        }

        void Right(string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            DrawText(ctx, label, TfBold, 10, BrushBlack, rightX, rY, 105, TextAlignment.Left);
            DrawText(ctx, value, TfRegular, 10, BrushBlack, rightX + 105, rY, rightW - 105, TextAlignment.Left);
            rY += 17;
        }

        Left("Account Number:", receipt.CustomerCode);
        Left("Customer Name:", receipt.CustomerName);
        Right("Receipt No:", receipt.ReceiptNumber);
        // In a custom format the slash becomes the current culture's date separator; the date and
        // amount are never blank, so these rows always print.
        Right("Receipt Date:", receipt.ReceiptDate.ToString("dd/MM/yyyy"));
        Right("Payment Method:", receipt.PaymentMethod);
        Right("Amount Received:", receipt.TotalAmount.ToString("N2", CultureInfo.CurrentCulture));

        // The taller column sets the block's bottom: for example, 2 left rows end at y+34 and 4
        // right rows at y+68, so the rule is drawn at y+76.
        double infoBottom = Math.Max(lY, rY) + 8;

        ctx.DrawLine(PenLineGrey, new Point(MarginLeft, infoBottom), new Point(PageWidth - MarginRight, infoBottom));
        infoBottom += 4;

        return infoBottom;
    }

    // ---------------------------------------------------------------
    // Allocations table
    // ---------------------------------------------------------------
    private static double DrawAllocationsTable(DrawingContext ctx, ReceiptData receipt, double y)
    {
        // With no allocations the heading and table are skipped entirely and y is returned
        // unchanged.
        if (receipt.Allocations.Count == 0)
            return y;

        DrawText(ctx, "PAYMENT ALLOCATION", TfBold, 11, BrushBlack, MarginLeft, y, ContentW, TextAlignment.Left);
        y += 20;

        // Table header
        ctx.DrawRectangle(BrushHeaderBg, null,
            new Rect(MarginLeft, y, ContentW, 20));

        // Header cells are inset 2 units on each side of their column.
        for (int c = 0; c < ColHeaders.Length; c++)
        {
            DrawText(ctx, ColHeaders[c], TfBold, 10, BrushBlack,
                ColX[c] + 2, y + 2, ColW[c] - 4, ColAligns[c]);
        }

        y += 20;
        ctx.DrawLine(PenLineGrey, new Point(MarginLeft, y), new Point(PageWidth - MarginRight, y));
        y += 2;

        // Table rows
        foreach (var line in receipt.Allocations)
        {
            string[] vals =
            {
                line.InvoiceNumber,
                line.InvoiceDate.ToString("dd/MM/yyyy"),
                line.OutstandingAmount.ToString("N2", CultureInfo.CurrentCulture),
                line.PaidAmount.ToString("N2", CultureInfo.CurrentCulture),
                line.DiscountAmount == 0 ? string.Empty : line.DiscountAmount.ToString("N2", CultureInfo.CurrentCulture),
            };

            for (int c = 0; c < vals.Length; c++)
            {
                DrawText(ctx, vals[c], TfRegular, 10, BrushBlack,
                    ColX[c] + 2, y + 1, ColW[c] - 4, ColAligns[c]);
            }

            // Each row advances 17 units and gets a faint separator beneath it.
            y += 17;
            ctx.DrawLine(PenFaint, new Point(MarginLeft, y), new Point(PageWidth - MarginRight, y));
        }

        y += 4;
        ctx.DrawLine(PenLineGrey, new Point(MarginLeft, y), new Point(PageWidth - MarginRight, y));
        y += 6;

        return y;
    }

    // ---------------------------------------------------------------
    // Totals footer
    // ---------------------------------------------------------------
    private static double DrawTotals(DrawingContext ctx, ReceiptData receipt, double y)
    {
        // labelX ≈ 495.7 and valueX ≈ 645.7, so the 100-wide right-aligned amount box ends exactly
        // at the right margin (745.7).
        double labelX = PageWidth - MarginRight - 250;
        double valueX = PageWidth - MarginRight - 100;

        // The local function captures y and advances it 18 units per printed total.
        void Total(string label, decimal amount, bool bold = false)
        {
            var tf = bold ? TfBold : TfRegular;
            DrawText(ctx, label, tf, 11, BrushBlack, labelX, y, 150, TextAlignment.Left);
            DrawText(ctx, amount.ToString("N2", CultureInfo.CurrentCulture), tf, 11,
                BrushBlack, valueX, y, 100, TextAlignment.Right);
            y += 18;
        }

        // Sums over the allocation lines; an empty list gives zero for both totals.
        decimal totalPaid = receipt.Allocations.Sum(a => a.PaidAmount);
        decimal totalDiscount = receipt.Allocations.Sum(a => a.DiscountAmount);
        // Discounts are not subtracted here: 500 received with 450 paid gives 50 unallocated.
        decimal unallocated = receipt.TotalAmount - totalPaid;

        Total("Total Allocated:", totalPaid);
        if (totalDiscount > 0) Total("Total Discount:", totalDiscount);

        ctx.DrawLine(PenLineGrey, new Point(labelX, y), new Point(PageWidth - MarginRight, y));
        y += 2;

        Total("Amount Received:", receipt.TotalAmount, bold: true);

        // Prints only when the remainder exceeds one cent; zero, negative or exactly 0.01
        // remainders are omitted.
        if (unallocated > 0.01m)
            Total("Unallocated Credit:", unallocated);

        ctx.DrawLine(PenLineGrey, new Point(labelX, y), new Point(PageWidth - MarginRight, y));
        y += 10;

        return y;
    }

    // ---------------------------------------------------------------
    // Footer (timestamp)
    // ---------------------------------------------------------------
    private static void DrawFooter(DrawingContext ctx, double contentBottomY)
    {
        // Upper limit for the footer rule: 1122.5 − 72 − 10 − 45.35 ≈ 995.15.
        double pageBottom = PageHeight - MarginTop * 2 - 10 + FooterExtraLift;
        // Normally 16 units below the content, capped at pageBottom. If the cap would leave less
        // than 8 units, the floor wins: content ending at 1000 gives min(1016, 995.15) = 995.15,
        // then 1008.
        double footerY = Math.Min(contentBottomY + 16, pageBottom);
        if (footerY < contentBottomY + 8)
            footerY = contentBottomY + 8;

        ctx.DrawLine(PenLineGrey, new Point(MarginLeft, footerY), new Point(PageWidth - MarginRight, footerY));
        footerY += 6;

        DrawText(ctx, "Thank you for your payment.", TfRegular, 10, BrushDarkGrey,
            MarginLeft, footerY, ContentW, TextAlignment.Center);

        footerY += 14;
        // Uses local machine time at the moment the document is built.
        DrawText(ctx, $"Printed: {DateTime.Now:dd/MM/yyyy HH:mm}", TfRegular, 9, BrushDarkGrey,
            MarginLeft, footerY, ContentW, TextAlignment.Center);
    }

    // ---------------------------------------------------------------
    // Text drawing utility
    // ---------------------------------------------------------------
    private static void DrawText(DrawingContext ctx, string text, Typeface typeface, double emSize,
        Brush brush, double x, double y, double width, TextAlignment alignment)
    {
        // Null or empty text draws nothing, which blank table cells rely on.
        if (string.IsNullOrEmpty(text)) return;

        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            typeface, emSize, brush, VisualTreeHelper.GetDpi(new DrawingVisual()).PixelsPerDip)
        {
            // Text is limited to one line in the given width, trimmed with an ellipsis, and
            // aligned within that box.
            MaxTextWidth = width,
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
            TextAlignment = alignment,
        };
        ctx.DrawText(ft, new Point(x, y));
    }

    // ---------------------------------------------------------------
    // Data model
    // ---------------------------------------------------------------
    public sealed record AllocationLine(
        string InvoiceNumber,
        DateTime InvoiceDate,
        decimal OutstandingAmount,
        decimal PaidAmount,
        decimal DiscountAmount);

    /// <summary>
    /// Allocations must be non-null because its Count and Sum are read directly; TotalAmount is
    /// printed in both the info block and the totals.
    /// </summary>
    public sealed record ReceiptData(
        string ReceiptNumber,
        DateTime ReceiptDate,
        string PaymentMethod,
        string CustomerCode,
        string CustomerName,
        decimal TotalAmount,
        IReadOnlyList<AllocationLine> Allocations);
}
