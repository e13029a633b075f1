/*
 * Renders a customer's receivable ledger rows as an A4 PDF and returns the saved file as bytes.
 * Build writes a text heading with the company, customer and period, then a six-column table.
 * DrawTableHeader and DrawDataRow draw that table with the same column widths, left-aligning the
 * first three columns and right-aligning the last three. A running y position moves down the page,
 * and a new page with a repeated header starts when it nears the bottom. A totals row closes the
 * table whenever there is at least one row.
 */
using RetailERP.Application.Dtos.Setup;
using RetailERP.Application.UseCases.Accounting;
using System.Globalization;
using PageSize = PdfSharpCore.PageSize;
using PdfDocument = PdfSharpCore.Pdf.PdfDocument;
using XBrushes = PdfSharpCore.Drawing.XBrushes;
using XFont = PdfSharpCore.Drawing.XFont;
using XFontStyle = PdfSharpCore.Drawing.XFontStyle;
using XGraphics = PdfSharpCore.Drawing.XGraphics;
using XPens = PdfSharpCore.Drawing.XPens;

namespace RetailERP.Presentation.BackOffice.Printing;

/// <summary>Builds customer statement lines as an A4 PDF.</summary>
public static class CustomerStatementPdfBuilder
{
    public static byte[] Build(
        CompanySettingsDto company,
        string customerCode,
        string customerName,
        IReadOnlyList<GetCustomerAccountsReceivableLedger.Row> rows,
        DateTime? fromDate,
        DateTime? toDate)
    {
        using var document = new PdfDocument();
        var page = document.AddPage();
        page.Size = PageSize.A4;
        var gfx = XGraphics.FromPdfPage(page);

        var fontTitle = new XFont("Arial", 14, XFontStyle.Bold);
        var fontBold = new XFont("Arial", 9, XFontStyle.Bold);
        var fontRegular = new XFont("Arial", 8, XFontStyle.Regular);

        double y = 36;
        double left = 36;
        // This leaves 36-point margins on both sides. The six column fractions add up to 1.0, so
        // the table exactly fills this width.
        double width = (double)page.Width - 72;
        var cols = new[] { width * 0.11, width * 0.14, width * 0.33, width * 0.11, width * 0.13, width * 0.18 };
        var headers = new[] { "Date", "Journal", "Reference", "Debit", "Credit", "Balance" };

        gfx.DrawString(company.TradingName ?? "Company", fontTitle, XBrushes.Black, left, y);
        y += 18;
        gfx.DrawString("CUSTOMER STATEMENT", fontBold, XBrushes.Black, left, y);
        y += 16;
        gfx.DrawString($"Customer: {customerCode}  {customerName}", fontRegular, XBrushes.Black, left, y);
        y += 12;
        // Either bound may be missing. Both give a range, one alone gives "From" or "To", and
        // neither gives "All dates".
        var period = fromDate.HasValue && toDate.HasValue
            ? $"{fromDate:dd MMM yyyy} – {toDate:dd MMM yyyy}"
            : fromDate.HasValue
                ? $"From {fromDate:dd MMM yyyy}"
                : toDate.HasValue
                    ? $"To {toDate:dd MMM yyyy}"
                    : "All dates";
        gfx.DrawString($"Period: {period}", fontRegular, XBrushes.Black, left, y);
        y += 18;

        y = DrawTableHeader(gfx, fontBold, left, y, width, headers, cols);

        foreach (var row in rows)
        {
            // Checked before each row, so no row starts within 64 points of the page bottom. The
            // new page restarts at the top margin and repeats the column header.
            if (y > (double)page.Height - 64)
            {
                page = document.AddPage();
                page.Size = PageSize.A4;
                gfx = XGraphics.FromPdfPage(page);
                y = 36;
                y = DrawTableHeader(gfx, fontBold, left, y, width, headers, cols);
            }

            // Posting times are converted from UTC to local time. A zero debit or credit prints
            // blank, while the balance is always printed. Journal and reference are shortened to
            // fit their columns.
            var values = new[]
            {
                row.PostedUtc.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                Trunc(row.JournalNumber, 14),
                Trunc(row.Reference, 42),
                row.Debit == decimal.Zero ? "" : row.Debit.ToString("N2", CultureInfo.CurrentCulture),
                row.Credit == decimal.Zero ? "" : row.Credit.ToString("N2", CultureInfo.CurrentCulture),
                row.RunningBalance.ToString("N2", CultureInfo.CurrentCulture)
            };
            DrawDataRow(gfx, fontRegular, left, y, cols, values);
            y += 11;
        }

        // With no rows, the statement ends after the column header and has no totals.
        if (rows.Count > 0)
        {
            // The totals need only 48 points of space, and a page started here gets no column
            // header.
            if (y > (double)page.Height - 48)
            {
                page = document.AddPage();
                page.Size = PageSize.A4;
                gfx = XGraphics.FromPdfPage(page);
                y = 36;
            }

            // Debit and credit totals sum every row, but the closing balance is the last row's
            // running balance, so the rows must be in posting order.
            var totalDebit = rows.Sum(r => r.Debit);
            var totalCredit = rows.Sum(r => r.Credit);
            var closingBalance = rows[^1].RunningBalance;
            y += 4;
            gfx.DrawLine(XPens.Gray, left, y, left + width, y);
            y += 10;
            var totalsRow = new[]
            {
                "",
                "",
                "TOTAL / CLOSING BALANCE",
                totalDebit.ToString("N2", CultureInfo.CurrentCulture),
                totalCredit.ToString("N2", CultureInfo.CurrentCulture),
                closingBalance.ToString("N2", CultureInfo.CurrentCulture)
            };
            DrawDataRow(gfx, fontBold, left, y, cols, totalsRow);
        }

        using var ms = new MemoryStream();
        // Passing false keeps the stream open, so ToArray can still read it after saving.
        document.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>
    /// Right-aligns Debit, Credit and Balance against each column's right edge minus 2 points, then
    /// underlines the header. Returns y 20 points lower, ready for the first data row.
    /// </summary>
    private static double DrawTableHeader(
        XGraphics gfx,
        XFont fontBold,
        double left,
        double y,
        double width,
        string[] headers,
        double[] cols)
    {
        var x = left;
        for (var i = 0; i < headers.Length; i++)
        {
            if (i >= 3)
            {
                var size = gfx.MeasureString(headers[i], fontBold);
                gfx.DrawString(headers[i], fontBold, XBrushes.Black, x + cols[i] - size.Width - 2, y);
            }
            else
            {
                gfx.DrawString(headers[i], fontBold, XBrushes.Black, x, y);
            }

            x += cols[i];
        }

        y += 12;
        gfx.DrawLine(XPens.Gray, left, y, left + width, y);
        return y + 8;
    }

    /// <summary>
    /// Uses the same alignment rule as DrawTableHeader, so values line up under their labels. It
    /// draws at the given y and leaves advancing y to the caller.
    /// </summary>
    private static void DrawDataRow(XGraphics gfx, XFont font, double left, double y, double[] cols, string[] vals)
    {
        var x = left;
        for (var i = 0; i < vals.Length; i++)
        {
            if (i >= 3)
            {
                var size = gfx.MeasureString(vals[i], font);
                gfx.DrawString(vals[i], font, XBrushes.Black, x + cols[i] - size.Width - 2, y);
            }
            else
            {
                gfx.DrawString(vals[i], font, XBrushes.Black, x, y);
            }

            x += cols[i];
        }
    }

    /// <summary>
    /// Null becomes empty. A longer string keeps max-1 characters plus an ellipsis, so the result
    /// is exactly max long. For example, a 16-character journal number with max 14 becomes 13
    /// characters plus "…".
    /// </summary>
    private static string Trunc(string value, int max)
    {
        var s = (value ?? string.Empty).Trim();
        return s.Length <= max ? s : s[..(max - 1)] + "…";
    }
}
