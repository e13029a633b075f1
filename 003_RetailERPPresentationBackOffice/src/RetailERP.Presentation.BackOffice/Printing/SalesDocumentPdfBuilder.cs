/*
 * Renders a sales document (quotation, order, invoice and so on) as A4 PDF bytes using
 * PdfSharpCore, from company settings plus a DocumentData record filled by the caller. Build
 * creates each page and calls the section drawers top to bottom. Each drawer takes the current
 * vertical position and returns the position below what it drew, so the sections stack without
 * fixed offsets. Line items are spread over as many pages as needed. The customer block, document
 * info and footer repeat on every page, while the totals appear only after the last row.
 */
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using RetailERP.Application.Dtos.Setup;

namespace RetailERP.Presentation.BackOffice.Printing;

/// <summary>
/// Generates a legal-style PDF for any sales document using PdfSharpCore.
///
/// Layout follows a conventional VAT invoice format:
///   Header  : Company name · address · bank details · VAT reg
///   Meta    : Customer (left) | Document info + Page No (right)
///   Body    : 6-column table — Item No, Description, Unit, Qty, Unit Price, Total Excl
///   Totals  : Total Excluding / Total Tax / Total Including (VAT registered only)
///              or single Total (no VAT)
///   Footer  : divider · footer text
///
/// A4 = 595 x 842 pt.  PdfSharpCore uses 1 unit = 1 pt by default.
/// </summary>
public static class SalesDocumentPdfBuilder
{
    // -----------------------------------------------------------------------
    // Page geometry
    // -----------------------------------------------------------------------
    private const double PageWidth  = 595;
    private const double PageHeight = 842;
    private const double MarginLeft = 40;
    private const double MarginRight = 40;
    private const double MarginTop  = 30;
    private const double ContentWidth = PageWidth - MarginLeft - MarginRight; // 515

    // Colours
    private static readonly XColor ColourBlack    = XColor.FromArgb(0, 0, 0);
    private static readonly XColor ColourDarkGrey = XColor.FromArgb(60, 60, 60);
    private static readonly XColor ColourLineGrey = XColor.FromArgb(180, 180, 180);
    private static readonly XColor ColourHeaderBg = XColor.FromArgb(240, 240, 240);

    // Fonts
    private static readonly XFont FontCompanyName = new("Arial", 16, XFontStyle.Bold);
    private static readonly XFont FontDocTitle    = new("Arial", 14, XFontStyle.Bold);
    private static readonly XFont FontBold        = new("Arial", 9,  XFontStyle.Bold);
    private static readonly XFont FontRegular     = new("Arial", 9,  XFontStyle.Regular);
    private static readonly XFont FontSmall       = new("Arial", 8,  XFontStyle.Regular);
    private static readonly XFont FontColHeader   = new("Arial", 8,  XFontStyle.Bold);

    // Table column X positions (absolute)
    private static readonly double[] ColX =
    [
        40,       // Item No
        110,      // Description
        360,      // Unit
        400,      // Qty
        455,      // Unit Price
        515,      // Total Excl
    ];
    private static readonly string[] ColHeadersVat =
        ["Item No", "Description", "Unit", "Qty", "Unit Price", "Total Excl"];
    private static readonly string[] ColHeadersNoVat =
        ["Item No", "Description", "Unit", "Qty", "Unit Price", "Total"];
    /// <summary>
    /// Indexed in step with ColX and the header arrays: text columns sit left, unit and quantity
    /// are centred, and money is right-aligned.
    /// </summary>
    private static readonly XStringFormat[]  ColAligns =
    [
        XStringFormats.CenterLeft,
        XStringFormats.CenterLeft,
        XStringFormats.Center,
        XStringFormats.Center,
        XStringFormats.CenterRight,
        XStringFormats.CenterRight,
    ];
    private static readonly double[] ColWidths = [70, 250, 40, 55, 60, 60];

    // -----------------------------------------------------------------------
    // Data record passed in by the view-model
    // -----------------------------------------------------------------------
    public sealed record LineItem(
        string  ItemCode,
        string  Description,
        string  Unit,
        decimal Quantity,
        decimal UnitPrice,
        decimal TotalExcl);

    /// <summary>
    /// Amounts are taken as supplied and are not recomputed from Lines. DrawTotals prints
    /// SubtotalExcl, TaxTotal and GrandTotal exactly as given.
    /// </summary>
    public sealed record DocumentData(
        // Document identity
        string       DocumentTitle,    // "QUOTATION" | "SALES ORDER" | "DELIVERY NOTE" | "TAX INVOICE" | "CREDIT NOTE"
        string       DocumentNumber,   // "QT-001" etc.
        DateTime     DocumentDate,
        string       RepName,
        string       OrderNumber,
        int          PageNumber,

        // Customer
        string       CustomerCode,
        string       CustomerName,
        string       CustomerAddress,
        string       CustomerPostalCode,
        string       CustomerRef,
        string       CustomerVatNo,
        string       PaymentTerms,

        // Line items
        List<LineItem> Lines,

        // Totals
        decimal      SubtotalExcl,
        decimal      TaxTotal,
        decimal      GrandTotal,

        // Footer text (document-type specific, may be null)
        string?      FooterText,

        // Delivery address (for delivery notes etc.)
        string?      DeliveryAddress);

    // -----------------------------------------------------------------------
    // Entry point
    // -----------------------------------------------------------------------
    public static byte[] Build(CompanySettingsDto company, DocumentData doc)
    {
        // The tax breakdown and the "Total Excl" header need both a VAT registration and a
        // positive standard rate. If either is missing, a single Total is shown instead.
        bool showVatBreakdown = company.IsVatRegistered && company.StandardVatRate > 0m;

        using var pdfDoc = new PdfDocument();
        pdfDoc.Info.Title  = doc.DocumentTitle + " " + doc.DocumentNumber;
        pdfDoc.Info.Author = company.TradingName;

        // Holds the rows not yet drawn. The do/while always emits at least one page, so an empty
        // Lines list still yields a page with header, empty table, totals and footer.
        var remaining = doc.Lines;
        int pageIndex = 0;
        do
        {
            var page = pdfDoc.AddPage();
            page.Width  = PageWidth;
            page.Height = PageHeight;

            using var gfx = XGraphics.FromPdfPage(page);
            // The post-increment keeps the caller's PageNumber on the first page and adds one for
            // each later page, so a start of 1 prints 1, 2, 3.
            var pageDoc = doc with { PageNumber = doc.PageNumber + pageIndex++ };

            double y = MarginTop;

            // ---- Header ---------------------------------------------------
            y = DrawCompanyHeader(gfx, company, y);

            // ---- Document title -------------------------------------------
            y = DrawDocumentTitle(gfx, pageDoc, y);

            // ---- Customer block | Doc meta --------------------------------
            y = DrawCustomerAndDocumentBlock(gfx, pageDoc, y);

            // ---- Line items table (rows that fit above totals and footer) --
            int fit = Math.Max(1, (int)((PageHeight - 80 - y - 90) / 14));
            // Rows per page are computed before drawing: 80 covers the footer zone and 90 is
            // reserved for totals. That reserve exceeds the table's 20-pt header band and 10-pt
            // closing gap plus the VAT totals block of 57. For example, y = 250 gives
            // (842-80-250-90)/14 = 30.1, so 30 rows. Math.Max(1, …) forces progress when the
            // header alone fills the page, so the loop always ends.
            y = DrawLineItemsTable(gfx, pageDoc with { Lines = remaining.Take(fit).ToList() }, y, showVatBreakdown);
            remaining = remaining.Skip(fit).ToList();

            // ---- Totals (last page only) ----------------------------------
            if (remaining.Count == 0)
                y = DrawTotals(gfx, doc, y, showVatBreakdown);

            // ---- Footer ---------------------------------------------------
            DrawFooter(gfx, doc, y);
        } while (remaining.Count > 0);

        using var ms = new MemoryStream();
        // Passing false for closeStream leaves the MemoryStream open so ToArray can read it
        // afterwards.
        pdfDoc.Save(ms, false);
        return ms.ToArray();
    }

    // -----------------------------------------------------------------------
    // Drawing sections
    // -----------------------------------------------------------------------

    private static double DrawCompanyHeader(
        XGraphics gfx, CompanySettingsDto co, double y)
    {
        // Company name — centred, bold, large
        var nameText = (co.TradingName ?? string.Empty).ToUpperInvariant();
        // The name box is 24 pt tall but y moves 26, leaving a 2-pt gap before the address lines.
        gfx.DrawString(
            nameText, FontCompanyName,
            new XSolidBrush(ColourBlack),
            new XRect(MarginLeft, y, ContentWidth, 24),
            XStringFormats.Center);
        y += 26;

        // Address lines — centred
        foreach (var line in BuildAddressLines(co))
        {
            gfx.DrawString(line, FontRegular, new XSolidBrush(ColourDarkGrey),
                new XRect(MarginLeft, y, ContentWidth, 14),
                XStringFormats.Center);
            y += 14;
        }

        // Bank / VAT lines
        var bankLine = BuildBankLine(co);

        // The bank reference line only appears under a bank line, so a reference with no bank name
        // or account number is not printed.
        if (bankLine is not null)
        {
            y += 4;
            gfx.DrawString(bankLine, FontBold, new XSolidBrush(ColourBlack),
                new XRect(MarginLeft, y, ContentWidth, 14),
                XStringFormats.Center);
            y += 14;
            if (!string.IsNullOrWhiteSpace(co.BankReference))
            {
                gfx.DrawString(co.BankReference, FontRegular, new XSolidBrush(ColourDarkGrey),
                    new XRect(MarginLeft, y, ContentWidth, 14),
                    XStringFormats.Center);
                y += 14;
            }
        }

        // Printed whenever a VAT number is set, independent of IsVatRegistered, which only
        // controls the totals layout.
        if (!string.IsNullOrWhiteSpace(co.VatNumber))
        {
            y += 2;
            gfx.DrawString($"VAT Reg No: {co.VatNumber}", FontRegular,
                new XSolidBrush(ColourDarkGrey),
                new XRect(MarginLeft, y, ContentWidth, 14),
                XStringFormats.Center);
            y += 14;
        }

        // The header always ends with a rule framed by 6 pt above and 8 pt below, so the title
        // starts 14 pt under the last header line.
        y += 6;
        DrawHorizontalLine(gfx, y);
        y += 8;

        return y;
    }

    private static string[] BuildAddressLines(CompanySettingsDto co)
    {
        var parts = new[]
        {
            co.AddressLine1,
            co.AddressLine2,
            co.Area,
            co.City,
            co.PostalCode,
            string.IsNullOrWhiteSpace(co.Telephone)
                ? null
                : $"Tel: {co.Telephone}",
            string.IsNullOrWhiteSpace(co.Email) ? null : co.Email,
        };
        // Blank entries are dropped so missing fields leave no empty rows. The null-forgiving
        // Select only satisfies the compiler after the filter.
        return parts.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!).ToArray();
    }

    private static string? BuildBankLine(CompanySettingsDto co)
    {
        if (string.IsNullOrWhiteSpace(co.BankName) &&
            string.IsNullOrWhiteSpace(co.BankAccountNumber))
            return null;

        var parts = new[]
        {
            string.IsNullOrWhiteSpace(co.BankName) ? null : "BANK: " + co.BankName.ToUpperInvariant(),
            string.IsNullOrWhiteSpace(co.BankAccountNumber) ? null : co.BankAccountNumber,
        };
        // With only one part present no separator is printed. With both, the output reads like
        // "BANK: NAME   :   number".
        return string.Join("   :   ", parts.Where(x => x is not null));
    }

    private static double DrawDocumentTitle(XGraphics gfx, DocumentData doc, double y)
    {
        gfx.DrawString(doc.DocumentTitle, FontDocTitle, new XSolidBrush(ColourBlack),
            new XRect(MarginLeft, y, ContentWidth, 22),
            XStringFormats.Center);
        // Advances 28 for a 22-pt box, leaving 6 pt before the customer block.
        y += 28;
        return y;
    }

    private static double DrawCustomerAndDocumentBlock(
        XGraphics gfx, DocumentData doc, double y)
    {
        double leftX = MarginLeft;
        // The right column runs from 323.25 to the content edge at 555, so rightW is 231.75.
        // Customer values on the left get 323.25 - 40 - 95 - 8 = 180.25 pt.
        double rightX = 323.25;
        double rightW = MarginLeft + ContentWidth - rightX;

        double rowH = 14;
        double labelW = 95;

        // Left column — customer details
        double lY = y;

        // Local function that captures lY and moves it down only when it draws. Blank values skip
        // the row entirely, so absent fields collapse rather than leaving gaps.
        void DrawLabelValue(string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;

            gfx.DrawString(label, FontBold, new XSolidBrush(ColourBlack),
                new XRect(leftX, lY, labelW, rowH), XStringFormats.CenterLeft);

            gfx.DrawString(value, FontRegular, new XSolidBrush(ColourBlack),
                new XRect(leftX + labelW, lY, rightX - leftX - labelW - 8, rowH), XStringFormats.CenterLeft);

            lY += rowH;
        }

        DrawLabelValue("Account Number:", doc.CustomerCode);
        DrawLabelValue("Name:", doc.CustomerName);

        if (!string.IsNullOrWhiteSpace(doc.CustomerAddress))
        {
            // Splitting on both CR and LF with RemoveEmptyEntries handles "\r\n" endings without
            // yielding blank lines between address parts.
            var addrLines = doc.CustomerAddress.Split(new[] { '\n', '\r' },
                                StringSplitOptions.RemoveEmptyEntries)
                              .Select(x => x.Trim())
                              .Where(x => x.Length > 0)
                              .ToArray();

            if (addrLines.Length > 0)
            {
                DrawLabelValue("Address:", addrLines[0]);
            }
            for (int i = 1; i < addrLines.Length; i++)
            {
                // Continuation lines get an empty label so they line up under the first address
                // value.
                DrawLabelValue(string.Empty, addrLines[i]);
            }
        }

        DrawLabelValue("Postal Code:", doc.CustomerPostalCode);
        DrawLabelValue("Customer Ref:", doc.CustomerRef);
        DrawLabelValue("VAT No:", doc.CustomerVatNo);

        // Right column — document meta
        double rLabelW = 90;
        // Both columns start at the same y and advance independently. The block's height is
        // whichever column ends lower.
        double rY = y;

        void DrawMetaRow(string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;

            gfx.DrawString(label, FontBold, new XSolidBrush(ColourBlack),
                new XRect(rightX, rY, rLabelW, rowH), XStringFormats.CenterLeft);

            gfx.DrawString(value, FontRegular, new XSolidBrush(ColourBlack),
                new XRect(rightX + rLabelW, rY, rightW - rLabelW, rowH), XStringFormats.CenterLeft);

            rY += rowH;
        }

        DrawMetaRow("Document Number:", doc.DocumentNumber);
        // In a custom format the "/" is replaced by the current culture's date separator, so
        // output can differ by culture.
        DrawMetaRow("Date:", doc.DocumentDate.ToString("dd/MM/yyyy"));
        DrawMetaRow("Sales Rep:", doc.RepName);
        DrawMetaRow("Order Number:", doc.OrderNumber);
        // Shows the per-page number set in Build, not the starting value.
        DrawMetaRow("Page:", doc.PageNumber.ToString());

        // Payment terms — right-aligned under both columns
        double afterMeta = Math.Max(lY, rY) + 8;

        if (!string.IsNullOrWhiteSpace(doc.PaymentTerms))
        {
            // A new underlined font is created on each call because none of the static fonts is
            // underlined.
            gfx.DrawString(doc.PaymentTerms,
                new XFont("Arial", 9, XFontStyle.Underline),
                new XSolidBrush(ColourBlack),
                new XRect(MarginLeft, afterMeta, ContentWidth, 14),
                XStringFormats.CenterRight);
            afterMeta += 18;
        }

        // The rule is placed 8 pt below the taller column, or below the payment terms when they
        // are present.
        DrawHorizontalLine(gfx, afterMeta);
        afterMeta += 4;

        return afterMeta;
    }

    private static double DrawLineItemsTable(
        XGraphics gfx, DocumentData doc, double y, bool showVatBreakdown)
    {
        double rowH = 14;
        var headers = showVatBreakdown ? ColHeadersVat : ColHeadersNoVat;

        // Column header row
        var headerRect = new XRect(MarginLeft, y, ContentWidth, rowH + 4);
        gfx.DrawRectangle(new XSolidBrush(ColourHeaderBg), headerRect);

        for (int i = 0; i < headers.Length; i++)
        {
            double x = ColX[i] + 2;
            // Each column's width runs to the next column's X, and the last column runs to the
            // right content edge at 555. The 2-pt left padding is subtracted, so "Total Excl" gets
            // 555 - 515 - 2 = 38 pt.
            double w = (i < headers.Length - 1 ? ColX[i + 1] : (MarginLeft + ContentWidth)) - ColX[i] - 2;
            gfx.DrawString(headers[i], FontColHeader, new XSolidBrush(ColourBlack),
                new XRect(x, y + 2, w, rowH), ColAligns[i]);
        }
        // The header band is 18 pt (rowH + 4). Adding the 2 pt after the rule makes 20 pt before
        // the first data row.
        y += rowH + 4;

        DrawHorizontalLine(gfx, y);
        y += 2;

        // Data rows
        foreach (var line in doc.Lines)
        {
            var cells = new[]
            {
                line.ItemCode,
                line.Description,
                line.Unit,
                line.Quantity.ToString("0.##"),
                line.UnitPrice.ToString("N2"),
                line.TotalExcl.ToString("N2"),
            };

            for (int i = 0; i < cells.Length; i++)
            {
                double x = ColX[i] + 2;
                // Uses headers.Length to detect the last column. This works because the headers
                // and cell arrays both have six entries.
                double w = (i < headers.Length - 1 ? ColX[i + 1] : (MarginLeft + ContentWidth)) - ColX[i] - 2;
                gfx.DrawString(cells[i], FontRegular, new XSolidBrush(ColourBlack),
                    new XRect(x, y + 1, w, rowH), ColAligns[i]);
            }
            y += rowH;
        }

        // Closes the table with 4 pt, a rule, then 6 pt: a 10-pt tail that Build's row budget
        // counts on.
        y += 4;
        DrawHorizontalLine(gfx, y);
        y += 6;

        return y;
    }

    private static double DrawTotals(
        XGraphics gfx, DocumentData doc, double y, bool showVatBreakdown)
    {
        // The totals sit in the right 200 pt. Labels start at 355, and values are right-aligned in
        // a 75-pt box starting at 485.
        double labelX = MarginLeft + ContentWidth - 200;  // right side block
        double valueX = MarginLeft + ContentWidth - 70;   // right-aligned value
        double rowH   = 15;

        // Captures and advances the enclosing y, so each call prints one 15-pt row below the
        // previous one.
        void TotalRow(string label, decimal amount, bool bold = false)
        {
            var font = bold ? FontBold : FontRegular;
            gfx.DrawString(label, font, new XSolidBrush(ColourBlack),
                new XRect(labelX, y, 130, rowH), XStringFormats.CenterLeft);
            gfx.DrawString(amount.ToString("N2"), font, new XSolidBrush(ColourBlack),
                new XRect(valueX, y, 75, rowH), XStringFormats.CenterRight);
            y += rowH;
        }

        if (showVatBreakdown)
        {
            TotalRow("Total Excluding:", doc.SubtotalExcl);
            TotalRow("Total Tax:", doc.TaxTotal);
            // This rule spans from the label column to the right edge. The 2-pt step that follows
            // keeps the bold total off the line.
            DrawHorizontalLine(gfx, y, labelX);
            y += 2;
            TotalRow("Total Including:", doc.GrandTotal, bold: true);
        }
        else
        {
            TotalRow("Total:", doc.GrandTotal, bold: true);
        }

        // The closing rule under the totals. With VAT the whole block takes 3×15 + 2 + 10 = 57 pt.
        DrawHorizontalLine(gfx, y, labelX);
        y += 10;

        return y;
    }

    /// <summary>
    /// The y parameter is not used. The footer always starts at the fixed position 762 (PageHeight
    /// - 80), whatever the content above it.
    /// </summary>
    private static void DrawFooter(XGraphics gfx, DocumentData doc, double y)
    {
        // Push footer toward bottom of page
        double footerTop = PageHeight - 80;
        // Footer text wraps within the left half of the content area: 515 / 2 - 10 = 247.5 pt.
        double footerWidth = ContentWidth / 2 - 10;

        DrawHorizontalLine(gfx, footerTop);
        footerTop += 6;

        if (!string.IsNullOrWhiteSpace(doc.FooterText))
        {
            var lines = WrapText(doc.FooterText, FontSmall, footerWidth, gfx);
            foreach (var line in lines)
            {
                gfx.DrawString(line, FontSmall, new XSolidBrush(ColourDarkGrey),
                    new XRect(MarginLeft, footerTop, footerWidth, 12),
                    XStringFormats.CenterLeft);
                footerTop += 12;
            }
        }
    }

    // -----------------------------------------------------------------------
    // Helpers
    // -----------------------------------------------------------------------

    private static void DrawHorizontalLine(XGraphics gfx, double y,
        double fromX = MarginLeft)
    {
        // Hairline rule 0.5 pt thick, always ending at the right content edge 555. fromX lets the
        // totals block draw shorter rules.
        gfx.DrawLine(new XPen(ColourLineGrey, 0.5),
            fromX, y, MarginLeft + ContentWidth, y);
    }

    /// <summary>
    /// Greedy word wrap that measures each candidate line with the page's graphics context. Words
    /// are split on single spaces only.
    /// </summary>
    private static string[] WrapText(string text, XFont font, double maxWidth, XGraphics gfx)
    {
        var words = text.Split(' ');
        var lines = new List<string>();
        var current = string.Empty;
        foreach (var word in words)
        {
            var test = current.Length == 0 ? word : current + " " + word;
            // The current.Length > 0 check keeps a single word wider than maxWidth on its own line
            // rather than emitting an empty line before it.
            if (gfx.MeasureString(test, font).Width > maxWidth && current.Length > 0)
            {
                lines.Add(current);
                current = word;
            }
            else
            {
                current = test;
            }
        }
        // Flushes the last partial line, which the loop never adds.
        if (current.Length > 0) lines.Add(current);
        return lines.ToArray();
    }
}
