/*
 * Renders a tabular report, given as header strings and row string arrays, into a PDF with
 * PdfSharpCore and hands it to the shared document email UI. The email subject, body and sender
 * display all use the company trading name. SendAsync builds the PDF first, then reads the trading
 * name and, when no recipient is given, the company email from the earliest-created company
 * settings row, then cleans the file name. BuildPdf draws a title block and a header row, then
 * draws the data rows one at a time, starting a new page with a repeated header when the cursor
 * nears the bottom. Both database lookups swallow any exception and fall back to a fixed name or a
 * null address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Printing;
using RetailERP.Presentation.BackOffice.Views.Shared;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public static class AccountingReportEmailHelper
{
    /// <summary>
    /// The awaits use ConfigureAwait(true), so each continuation resumes on the captured context,
    /// where the owner window is passed on to the email UI.
    /// </summary>
    public static async Task SendAsync(
        Window owner,
        string reportTitle,
        string fileName,
        string subtitle,
        IReadOnlyList<string> headers,
        IReadOnlyList<string[]> rows,
        string? defaultToEmail = null)
    {
        var pdf = BuildPdf(reportTitle, subtitle, headers, rows);
        var trading = await LoadTradingNameAsync().ConfigureAwait(true);
        // The recipient may still be null here, because the company email lookup returns null when
        // the table is empty or the query throws.
        var to = defaultToEmail ?? await LoadCompanyEmailAsync().ConfigureAwait(true);
        // File names are cleaned first and then given an extension, so "Sales/Q1" becomes
        // "Sales_Q1.pdf", while "Stock.PDF" is left as is because the check ignores case.
        var name = Sanitize(fileName);
        if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            name += ".pdf";
        }

        var payload = new DocumentEmailPayload(
            PdfBytes: pdf,
            FileName: name,
            Subject: reportTitle + " — " + trading,
            Body: "Please find the " + reportTitle + " report attached.\r\n\r\nRegards,\r\n" + trading,
            DefaultToEmail: to,
            CustomerDisplay: trading);

        await DocumentEmailUi.SendAsync(owner, payload).ConfigureAwait(true);
    }

    public static byte[] BuildPdf(
        string title,
        string subtitle,
        IReadOnlyList<string> headers,
        IReadOnlyList<string[]> rows)
    {
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        page.Size = PdfSharpCore.PageSize.A4;
        // Reports with six or more columns go landscape. The same rule is applied again to each
        // added page so that every page has the same orientation.
        if (headers.Count >= 6)
        {
            page.Orientation = PdfSharpCore.PageOrientation.Landscape;
        }

        var gfx = XGraphics.FromPdfPage(page);
        var fontTitle = new XFont("Arial", 13, XFontStyle.Bold);
        var fontBold = new XFont("Arial", 8, XFontStyle.Bold);
        var fontBody = new XFont("Arial", 8, XFontStyle.Regular);
        const double margin = 28;
        double left = margin;
        double y = margin;
        double usable = page.Width - (margin * 2);

        gfx.DrawString(title ?? "Report", fontTitle, XBrushes.Black, left, y);
        y += 16;
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            gfx.DrawString(subtitle, fontBody, XBrushes.DimGray, left, y);
            y += 12;
        }

        gfx.DrawString($"Printed: {DateTime.Now:dd MMM yyyy HH:mm}", fontBody, XBrushes.Gray, left, y);
        y += 14;

        // When there are no headers the table still has one full-width column, which avoids a
        // division by zero; rows then draw only their first cell.
        var colCount = Math.Max(1, headers.Count);
        var colWidths = new double[colCount];
        double equalCol = usable / colCount;
        for (var i = 0; i < colCount; i++)
        {
            colWidths[i] = equalCol;
        }

        // Three, four and five columns get fixed shares that each add up to the full width, with
        // the second column widest. Every other count keeps equal widths.
        if (colCount == 3)
        {
            colWidths[0] = usable * 0.15;
            colWidths[1] = usable * 0.55;
            colWidths[2] = usable * 0.30;
        }
        else if (colCount == 4)
        {
            colWidths[0] = usable * 0.14;
            colWidths[1] = usable * 0.42;
            colWidths[2] = usable * 0.22;
            colWidths[3] = usable * 0.22;
        }
        else if (colCount == 5)
        {
            colWidths[0] = usable * 0.12;
            colWidths[1] = usable * 0.36;
            colWidths[2] = usable * 0.17;
            colWidths[3] = usable * 0.17;
            colWidths[4] = usable * 0.18;
        }

        // This local function shares y and gfx with the enclosing method, so it advances the same
        // vertical cursor and draws on whichever page gfx currently targets. Header text is never
        // truncated.
        void DrawHeaderRow()
        {
            var hx = left;
            for (var c = 0; c < headers.Count; c++)
            {
                gfx.DrawString(headers[c] ?? string.Empty, fontBold, XBrushes.Black, hx, y);
                hx += colWidths[c];
            }

            y += 11;
            gfx.DrawLine(XPens.Gray, left, y, left + usable, y);
            y += 6;
        }

        DrawHeaderRow();

        foreach (var row in rows)
        {
            // The check runs before each row is drawn, so a new page begins once the cursor passes
            // 36 points above the bottom edge; each row takes 10 points.
            if (y > page.Height - 36)
            {
                page = doc.AddPage();
                page.Size = PdfSharpCore.PageSize.A4;
                if (headers.Count >= 6)
                {
                    page.Orientation = PdfSharpCore.PageOrientation.Landscape;
                }

                gfx = XGraphics.FromPdfPage(page);
                y = margin;
                DrawHeaderRow();
            }

            var x = left;
            for (var c = 0; c < colCount; c++)
            {
                // Cells missing from short rows print as empty, and cells beyond the header count
                // are ignored.
                var text = c < row.Length ? row[c] ?? string.Empty : string.Empty;
                // Numeric-looking cells after the first column are right-aligned 2 points inside
                // their column and are never truncated. The first column is always left-aligned
                // and truncated to fit.
                if (c > 0 && LooksNumeric(text))
                {
                    var size = gfx.MeasureString(text, fontBody);
                    gfx.DrawString(text, fontBody, XBrushes.Black, x + colWidths[c] - size.Width - 2, y);
                }
                else
                {
                    // For example, a 90-point column allows 20 characters, so a 25-character value
                    // prints as its first 19 characters followed by an ellipsis.
                    gfx.DrawString(Trunc(text, MaxChars(colWidths[c])), fontBody, XBrushes.Black, x, y);
                }
                x += colWidths[c];
            }

            y += 10;
        }

        using var ms = new MemoryStream();
        // Saving with false leaves the memory stream open, so ToArray can still read it
        // afterwards.
        doc.Save(ms, false);
        return ms.ToArray();
    }

    private static bool LooksNumeric(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        // A lone hyphen, en dash or em dash counts as numeric, so it right-aligns like the figures
        // around it.
        if (trimmed == "-" || trimmed == "—" || trimmed == "–")
        {
            return true;
        }

        // NumberStyles.Any accepts currency symbols, thousands separators and parentheses. Trying
        // the current culture first and then the invariant culture lets "1,234.50" parse even
        // where the current culture uses a comma as the decimal mark.
        return decimal.TryParse(trimmed, NumberStyles.Any, CultureInfo.CurrentCulture, out _) ||
               decimal.TryParse(trimmed, NumberStyles.Any, CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// This assumes about 4.5 points per character at the 8-point body font, with a floor of 8
    /// characters.
    /// </summary>
    private static int MaxChars(double width) => Math.Max(8, (int)(width / 4.5));

    private static string Trunc(string value, int max)
    {
        if (value.Length > max)
        {
            // MaxChars never returns less than 8, so truncated text keeps at least 7 characters
            // before the ellipsis.
            return value[..Math.Max(1, max - 1)] + "…";
        }

        return value;
    }

    private static string Sanitize(string value)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(c, '_');
        }

        // Invalid characters are replaced before the whitespace check, and a blank result becomes
        // "Report".
        return string.IsNullOrWhiteSpace(value) ? "Report" : value.Trim();
    }

    private static async Task<string> LoadTradingNameAsync()
    {
        try
        {
            var cs = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
            var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options;
            await using var db = new RetailErpDbContext(options);
            // The query takes the earliest-created settings row by CreatedUtc; it yields null when
            // there is no row, which triggers the fallback name.
            var name = await db.CompanySettings.AsNoTracking().OrderBy(x => x.CreatedUtc).Select(x => x.TradingName).FirstOrDefaultAsync()
                .ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(name) ? "Silica Accounts Lite" : name.Trim();
        }
        catch
        {
            return "Silica Accounts Lite";
        }
    }

    private static async Task<string?> LoadCompanyEmailAsync()
    {
        try
        {
            var cs = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
            var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options;
            await using var db = new RetailErpDbContext(options);
            // The result can be null either from an empty table or from a blank Email column; any
            // exception also yields null.
            return await db.CompanySettings.AsNoTracking().OrderBy(x => x.CreatedUtc).Select(x => x.Email).FirstOrDefaultAsync()
                .ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }
}
