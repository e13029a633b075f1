using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using RetailERP.Application.Dtos.Setup;

namespace RetailERP.Presentation.BackOffice.Printing;

/// <summary>
/// Prints a sales document on a single A4 page. The layout is:
/// the company letterhead, a centred bold document title, customer/account
/// details on the left and document details (number, date, rep, order no.,
/// page) on the right, a rule, then the line grid. The grid has six columns:
/// Item No, Description, Unit, Qty, Unit Price and Total Excl (or Total).
///
/// The VAT breakdown (Total Excluding / Total Tax / Total Including) is
/// printed only when the company is VAT registered and has a standard VAT
/// rate above zero. Otherwise a single combined "Total" is printed.
/// Optional notes and footer text follow the totals.
/// </summary>
public static class SalesDocumentPrintBuilder
{
    public sealed record LineItem(
        string ItemCode,
        string Description,
        string Unit,
        decimal Quantity,
        decimal UnitPrice,
        decimal TotalExcl);

    public sealed record DocumentData(
        string DocumentTitle,
        string DocumentNumber,
        DateTime DocumentDate,
        string? RepName,
        string? OrderNumber,
        int PageNumber,
        // Customer / header block
        string CustomerCode,
        string CustomerName,
        string? CustomerAddress,
        string? CustomerPostalCode,
        string? CustomerRef,
        string? CustomerVatNo,
        string? PaymentTerms,
        // Lines and totals
        List<LineItem> Lines,
        decimal SubtotalExcl,
        decimal TaxTotal,
        decimal GrandTotal,
        string? FooterText,
        // printed under the totals
        string? DocumentNotes);

    // Page geometry (A4 portrait).
    private const double PageWidth = 793.7;
    /// <summary>
    /// Units are 1/96 inch, so 793.7 × 1122.5 is about 210 × 297 mm.
    /// </summary>
    private const double PageHeight = 1122.5;
    private const double MarginLeft = 48.0;
    private const double MarginRight = 48.0;
    // CompanyLetterhead draws from here and returns the y where content starts below it.
    private const double MarginTop = 36.0;
    private const double ContentW = PageWidth - MarginLeft - MarginRight; // 697.7

    private static readonly Typeface TfBold = new(
        new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    private static readonly Typeface TfRegular = new(
        new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    private static readonly Brush BrushBlack = Brushes.Black;
    private static readonly Brush BrushDarkGrey = new SolidColorBrush(Color.FromRgb(60, 60, 60));
    private static readonly Brush BrushLineGrey = new SolidColorBrush(Color.FromRgb(180, 180, 180));
    private static readonly Brush BrushHeaderBg = new SolidColorBrush(Color.FromRgb(240, 240, 240));

    private static readonly Pen PenLineGrey = new(BrushLineGrey, 0.5);
    private static readonly Pen PenFaint = new(new SolidColorBrush(Color.FromRgb(235, 235, 235)), 0.3);

    /// <summary>Column positions and widths of the line grid; the same for both layouts.</summary>
    private static readonly double[] ColX = { 48.0, 128.0, 418.0, 463.0, 538.0, 608.0 };
    /// <summary>
    /// Each column starts where the previous one ends (48 + 80 = 128, 128 + 290 = 418, ...). The
    /// last ends at 688, inside the right margin at 745.7. ColX, ColW, the header arrays and
    /// ColAligns are indexed together and must all keep six entries.
    /// </summary>
    private static readonly double[] ColW = { 80.0, 290.0, 45.0, 75.0, 70.0, 80.0 };

    private static readonly string[] ColHeadersVat =
        { "Item No", "Description", "Unit", "Qty", "Unit Price", "Total Excl" };
    private static readonly string[] ColHeadersNoVat =
        { "Item No", "Description", "Unit", "Qty", "Unit Price", "Total" };

    private static readonly TextAlignment[] ColAligns =
        { TextAlignment.Left, TextAlignment.Left, TextAlignment.Center, TextAlignment.Center, TextAlignment.Right, TextAlignment.Right };

    public static FixedDocument Build(CompanySettingsDto company, DocumentData doc)
    {
        // A zero or negative standard rate also falls back to the single-total layout.
        bool showVatBreakdown = company.IsVatRegistered && company.StandardVatRate > 0;

        var fixedDoc = new FixedDocument();
        fixedDoc.DocumentPaginator.PageSize = new System.Windows.Size(PageWidth, PageHeight);

        var remaining = doc.Lines;
        int pageIndex = 0;
        // A do-while, so an empty Lines list still yields one page with the headers and totals.
        do
        {
            // Build the page visual with DrawingVisual
            var page = new FixedPage { Width = PageWidth, Height = PageHeight };
            // Post-increment: the first page keeps doc.PageNumber and each later page adds one.
            var pageDoc = doc with { PageNumber = doc.PageNumber + pageIndex++ };

            // Create a DrawingVisual to render onto
            var visual = new DrawingVisual();
            using (DrawingContext ctx = visual.RenderOpen())
            {
                // Letterhead; returns the y where the content block begins.
                double y = MarginTop;
                y = DrawCompanyHeader(ctx, company, y);

                // Centered document title (bold)
                y = DrawDocumentTitle(ctx, pageDoc, y);
                y = DrawCustomerBlock(ctx, pageDoc, y);

                // Table header and the rows that fit above the table rules, totals (66), notes (50) and the footer rule
                double bottom = string.IsNullOrWhiteSpace(doc.FooterText) ? 1098.5 : 1032.5;
                // Rows that fit on this page: the space down to the bottom limit, less 8 of
                // clearance, the header row and its rule (22), the closing rules (10), the totals
                // (66) and the notes (50), divided by the 17-unit row height. With y = 300 and no
                // footer: (1098.5 - 8 - 300 - 22 - 10 - 66 - 50) / 17 = 37.8, so 37 rows. At least
                // one row is always taken, so each pass consumes a line and the loop ends.
                int fit = Math.Max(1, (int)((bottom - 8 - y - 22 - 10 - 66 - 50) / 17));
                // Only this page's slice of lines is passed to the table.
                y = DrawLineItemsTable(ctx, pageDoc with { Lines = remaining.Take(fit).ToList() }, y, showVatBreakdown);
                remaining = remaining.Skip(fit).ToList();

                // Totals and the free-text note under them, on the last page only
                if (remaining.Count == 0)
                {
                    // Totals and notes use the full doc and are drawn only after the last slice.
                    // The 66 reserved in the row count covers the VAT layout: 18 + 18 + 2 + 18,
                    // plus the closing 10.
                    y = DrawTotals(ctx, doc, y, showVatBreakdown);
                    y = DrawDocumentNotes(ctx, doc, y);
                }

                // Footer text
                DrawFooter(ctx, doc, y);
            }

            // Host the visual at full page size.
            var visualHost = new VisualHost(visual) { Width = PageWidth, Height = PageHeight };
            FixedPage.SetLeft(visualHost, 0);
            FixedPage.SetTop(visualHost, 0);
            page.Children.Add(visualHost);

            var pageContent = new PageContent();
            ((IAddChild)pageContent).AddChild(page);
            fixedDoc.Pages.Add(pageContent);
        } while (remaining.Count > 0);

        return fixedDoc;
    }

    // ------------------------------------------------------------------
    // Block drawing methods
    // ------------------------------------------------------------------

    private static double DrawCompanyHeader(DrawingContext ctx, CompanySettingsDto co, double y)
    {
        // Standard company letterhead.
        return CompanyLetterhead.Draw(
            ctx, co, y,
            MarginLeft, ContentW,
            TfBold, TfRegular, BrushBlack, BrushDarkGrey, PenLineGrey);
    }

    private static double DrawDocumentTitle(DrawingContext ctx, DocumentData doc, double y)
    {
        // Centred, bold, 16 pt.
        DrawText(ctx, doc.DocumentTitle, TfBold, 16, BrushBlack, MarginLeft, y, ContentW, TextAlignment.Center);
        y += 28;

        return y;
    }

    private static double DrawCustomerBlock(DrawingContext ctx, DocumentData doc, double y)
    {
        // This is 55% of ContentW (0.55 × 697.7). The right column gets the rest less a 10-unit
        // gap, about 304.
        double leftW = 383.73500000000007;
        double rightX = MarginLeft + leftW + 10;
        double rightW = ContentW - leftW - 10;

        // Left: customer / account details. Rows with a blank value are skipped.
        double lY = y;
        RowL("Account Number:", doc.CustomerCode);
        RowL("Name:", doc.CustomerName);
        if (!string.IsNullOrWhiteSpace(doc.CustomerAddress))
        {
            // The address is a newline-separated block; print each non-blank
            // line on its own row under a single label.
            var addressLines = doc.CustomerAddress.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .ToArray();
            if (addressLines.Length > 0)
            {
                RowL("Address:", addressLines[0]);
            }

            for (var i = 1; i < addressLines.Length; i++)
            {
                // The empty label draws nothing, so continuation text lines up under the first
                // address line.
                RowL(string.Empty, addressLines[i]);
            }
        }
        RowL("Postal Code:", doc.CustomerPostalCode);
        RowL("Customer Ref:", doc.CustomerRef);
        RowL("VAT No:", doc.CustomerVatNo);

        // Right: document details.
        double rY = y;
        RowR("Document Number:", doc.DocumentNumber);
        // In a custom format, "/" is replaced by the current culture's date separator.
        RowR("Date:", doc.DocumentDate.ToString("dd/MM/yyyy"));
        RowR("Sales Rep:", doc.RepName);
        RowR("Order Number:", doc.OrderNumber);
        RowR("Page:", doc.PageNumber.ToString());

        // Skipped rows leave no gaps, so the block ends below whichever column has more rows.
        double y2 = Math.Max(lY, rY) + 8;

        // Payment Terms beneath the details block, right-aligned.
        if (!string.IsNullOrWhiteSpace(doc.PaymentTerms))
        {
            DrawText(ctx, doc.PaymentTerms, TfBold, 10, BrushBlack,
                MarginLeft, y2, ContentW, TextAlignment.Right);
            y2 += 18;
        }

        // Rule under the details block, above the line-item table.
        ctx.DrawLine(PenLineGrey,
            new System.Windows.Point(MarginLeft, y2),
            new System.Windows.Point(PageWidth - MarginRight, y2));
        y2 += 4;

        return y2;

        void RowL(string label, string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            DrawText(ctx, label, TfBold, 10, BrushBlack, MarginLeft, lY, 110, TextAlignment.Left);
            DrawText(ctx, value, TfRegular, 10, BrushBlack, MarginLeft + 110, lY, leftW - 110 - 5, TextAlignment.Left);
            lY += 17;
        }

        void RowR(string label, string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            DrawText(ctx, label, TfBold, 10, BrushBlack, rightX, rY, 105, TextAlignment.Left);
            DrawText(ctx, value, TfRegular, 10, BrushBlack, rightX + 105, rY, rightW - 105, TextAlignment.Left);
            rY += 17;
        }
    }

    private static double DrawLineItemsTable(DrawingContext ctx, DocumentData doc, double y, bool showVatBreakdown)
    {
        string[] hdrs = showVatBreakdown ? ColHeadersVat : ColHeadersNoVat;

        // Header row background
        ctx.DrawRectangle(
            BrushHeaderBg,
            null,
            new Rect(MarginLeft, y, ContentW, 20));

        for (int i = 0; i < hdrs.Length; i++)
        {
            DrawText(ctx, hdrs[i], TfBold, 10, BrushBlack,
                ColX[i] + 2, y + 2, ColW[i] - 4, ColAligns[i]);
        }
        // This 20 plus the 2 below make the 22 reserved in Build.
        y += 20;

        // Bottom border after header
        ctx.DrawLine(PenLineGrey, new System.Windows.Point(MarginLeft, y), new System.Windows.Point(PageWidth - MarginRight, y));
        y += 2;

        // Line item rows. Only the last column header differs between the
        // VAT and no-VAT layouts; the row values are the same.
        foreach (var line in doc.Lines)
        {
            string[] vals = {
                line.ItemCode,
                line.Description,
                line.Unit,
                line.Quantity.ToString("0.##"),
                line.UnitPrice.ToString("N2", CultureInfo.CurrentCulture),
                line.TotalExcl.ToString("N2", CultureInfo.CurrentCulture)
            };
            for (int i = 0; i < vals.Length; i++)
            {
                DrawText(ctx, vals[i], TfRegular, 10, BrushBlack,
                    ColX[i] + 2, y + 1, ColW[i] - 4, ColAligns[i]);
            }

            // This row height must stay equal to the divisor 17 used for the row count in Build.
            y += 17;
            ctx.DrawLine(PenFaint, new System.Windows.Point(MarginLeft, y), new System.Windows.Point(PageWidth - MarginRight, y));
        }

        // Rule after the last row, above the totals area.
        y += 4;
        ctx.DrawLine(PenLineGrey,
            new System.Windows.Point(MarginLeft, y),
            new System.Windows.Point(PageWidth - MarginRight, y));
        // The 4 above this rule and this 6 make the 10 reserved in Build.
        y += 6;

        return y;
    }

    private static double DrawTotals(DrawingContext ctx, DocumentData doc, double y, bool showVatBreakdown)
    {
        // Totals block on the right: label column, then the amount column.
        double labelX = 525.7;
        // The amount column ends at 665.7 + 80 = 745.7, the right margin. The 140-wide label
        // column ends where the amounts begin.
        double valueX = 665.7;

        void TRow(string label, decimal amount, bool bold = false)
        {
            var tf = bold ? TfBold : TfRegular;
            DrawText(ctx, label, tf, 11, BrushBlack, labelX, y, 140, TextAlignment.Left);
            DrawText(ctx, amount.ToString("N2", CultureInfo.CurrentCulture), tf, 11, BrushBlack,
                valueX, y, 80, TextAlignment.Right);
            y += 18;
        }

        if (showVatBreakdown)
        {
            TRow("Total Excluding:",     doc.SubtotalExcl);
            TRow("Total Tax:",     doc.TaxTotal);

            // Rule between the tax-exclusive and tax-inclusive figures.
            ctx.DrawLine(PenLineGrey,
                new System.Windows.Point(labelX, y),
                new System.Windows.Point(PageWidth - MarginRight, y));
            y += 2;

            TRow("Total Including:", doc.GrandTotal, bold: true);
        }
        else
        {
            // No VAT breakdown: print a single combined total.
            TRow("Total:", doc.GrandTotal, bold: true);
        }

        // Bottom rule under the totals block.
        ctx.DrawLine(PenLineGrey,
            new System.Windows.Point(labelX, y),
            new System.Windows.Point(PageWidth - MarginRight, y));
        y += 10;

        return y;
    }

    private static double DrawDocumentNotes(DrawingContext ctx, DocumentData doc, double y)
    {
        // Free-text note: at most 3 lines, limited to the space left above
        // the footer (or the page bottom when there is no footer).
        const int NoteMaxLines = 3;
        if (string.IsNullOrWhiteSpace(doc.DocumentNotes))
        {
            return y;
        }

        y += 6;
        const double NoteLabelW = 50.0;
        DrawText(ctx, "Notes:", TfBold, 10, BrushDarkGrey,
            MarginLeft, y, NoteLabelW, TextAlignment.Left);

        // Same bottom limits as Build, less the same 8 of clearance.
        double availableHeight = (string.IsNullOrWhiteSpace(doc.FooterText) ? 1098.5 : 1032.5)
                                 - 8 - y;
        // The label is already drawn at this point; with no room left, the note text is omitted.
        if (availableHeight <= 0d)
        {
            return y;
        }

        // Join the note's non-blank lines into one run and let it word-wrap.
        var folded = string.Join(" ", doc.DocumentNotes.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0));

        const double NoteStartX = MarginLeft + NoteLabelW;
        // 745.7 - 98 = 647.7.
        const double NoteWidth = (PageWidth - MarginRight) - NoteStartX;

        var drawn = DrawMultilineText(
            ctx,
            folded, TfRegular, 10, BrushDarkGrey,
            NoteStartX, y, NoteWidth,
            TextAlignment.Left, NoteMaxLines, availableHeight);

        y += drawn + 4;
        return y;
    }

    private static void DrawFooter(DrawingContext ctx, DocumentData doc, double y)
    {
        if (string.IsNullOrWhiteSpace(doc.FooterText))
        {
            return;
        }

        // Rule above the footer text at a fixed position near the page bottom.
        double ruleY = 1032.5;
        ctx.DrawLine(PenLineGrey,
            new System.Windows.Point(MarginLeft, ruleY),
            new System.Windows.Point(PageWidth - MarginRight, ruleY));
        ruleY += 6;

        // Each non-blank footer line gets a 13-unit row starting 6 below the rule. The footer is
        // drawn on every page.
        foreach (var line in doc.FooterText.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            DrawText(ctx, line, TfRegular, 9, BrushDarkGrey,
                MarginLeft, ruleY, ContentW, TextAlignment.Left);
            ruleY += 13;
        }
    }

    private static void DrawText(
        DrawingContext ctx,
        string text,
        Typeface typeface,
        double emSize,
        Brush brush,
        double x,
        double y,
        double width,
        TextAlignment alignment)
    {
        // Empty labels are passed on purpose for continuation address rows and draw nothing. Null
        // text is also stopped here before it reaches FormattedText.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var ft = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            emSize,
            brush,
            VisualTreeHelper.GetDpi(new DrawingVisual()).PixelsPerDip)
        {
            // One line only, cut with an ellipsis instead of wrapping, so every row keeps its
            // fixed height.
            MaxTextWidth = width,
            Trimming = TextTrimming.CharacterEllipsis,
            TextAlignment = alignment,
            MaxLineCount = 1
        };

        ctx.DrawText(ft, new System.Windows.Point(x, y));
    }

    /// <summary>
    /// Wrapping sibling of <see cref="DrawText"/>: lets a long free-text run
    /// wrap onto additional lines instead of being ellipsised on one line.
    /// Output is limited by the line count and height; returns the height
    /// of the drawn text.
    /// </summary>
    private static double DrawMultilineText(
        DrawingContext ctx,
        string text,
        Typeface typeface,
        double emSize,
        Brush brush,
        double x,
        double y,
        double width,
        TextAlignment alignment,
        int maxLineCount,
        double maxHeight)
    {
        // Nothing is drawn and zero height is returned, so the caller advances by its own spacing
        // only.
        if (string.IsNullOrWhiteSpace(text) || maxLineCount <= 0 || maxHeight <= 0)
        {
            return 0d;
        }

        var ft = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            emSize,
            brush,
            VisualTreeHelper.GetDpi(new DrawingVisual()).PixelsPerDip)
        {
            // Text past maxLineCount lines or maxHeight is cut at a word boundary with an
            // ellipsis.
            MaxTextWidth = width,
            MaxTextHeight = maxHeight,
            MaxLineCount = maxLineCount,
            Trimming = TextTrimming.WordEllipsis,
            TextAlignment = alignment
        };

        ctx.DrawText(ft, new System.Windows.Point(x, y));
        // This is the height of the laid-out text after those limits, so the caller advances only
        // by what was drawn.
        return ft.Height;
    }
}
