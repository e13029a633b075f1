/*
 * Renders a supplier's accounts-payable ledger rows as an A4 portrait fixed document and sends it
 * to a printer. PrintDirect asks for confirmation and shows the print dialog, then loads the
 * company header from the database. BuildFixedDocument splits the rows into per-page slices and
 * draws each page onto a DrawingVisual. The drawing helpers take the current y position and return
 * the next one, so their call order sets each page's vertical layout. MeasureFirstPageHeader must
 * stay in step with what DrawFirstPageHeader draws, because the first page's row capacity is
 * derived from it.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>
/// Supplier statement printer.
/// </summary>
public static class SupplierStatementPrinter
{
    // A4 @ 96 dpi, portrait
    private const double PageW   = 793.7;
    private const double PageH   = 1122.5;
    /// <summary>
    /// Margins in device-independent units; the footer is placed from MB, while content starts at
    /// MT.
    /// </summary>
    private const double ML      = 48, MR = 48, MT = 36, MB = 36;
    private const double CW      = PageW - ML - MR;   // 697.7
    private const double RowH    = 15.0;
    private const double HdrRowH = 18.0;
    private const double SecGap  = 6.0;

    // Column x-positions and widths (Date | Journal | Reference | Debit | Credit | Balance)
    private static readonly double[] ColX = [ML, 123, 213, 481, 566, 651];
    /// <summary>
    /// ColW[i] equals ColX[i+1] - ColX[i], so the columns abut (48+75=123, 123+90=213, …,
    /// 651+95=746). These arrays are index-aligned, and DrawDataRows builds exactly six cells and
    /// colours index 5.
    /// </summary>
    private static readonly double[] ColW = [75, 90, 268, 85, 85, 95];
    private static readonly string[] ColH = ["DATE", "JOURNAL", "REFERENCE", "DEBIT", "CREDIT", "BALANCE"];
    private static readonly TextAlignment[] ColA =
        [TextAlignment.Left, TextAlignment.Left, TextAlignment.Left,
         TextAlignment.Right, TextAlignment.Right, TextAlignment.Right];

    private static readonly Typeface TfBold =
        new(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    private static readonly Typeface TfRegular =
        new(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    private static readonly Brush BrBlack  = Brushes.Black;
    private static readonly Brush BrGrey   = new SolidColorBrush(Color.FromRgb(60, 60, 60));
    private static readonly Brush BrHdrBg  = new SolidColorBrush(Color.FromRgb(30, 58, 95));
    private static readonly Brush BrAlt    = new SolidColorBrush(Color.FromRgb(245, 246, 248));
    private static readonly Brush BrTotBg  = new SolidColorBrush(Color.FromRgb(230, 235, 242));
    private static readonly Brush BrRed    = Brushes.DarkRed;
    private static readonly Brush BrGreen  = Brushes.DarkGreen;
    private static readonly Pen   PenLine  = new(new SolidColorBrush(Color.FromRgb(180,180,180)), 0.5);
    private static readonly Pen   PenFaint = new(new SolidColorBrush(Color.FromRgb(220,220,220)), 0.3);

    /// <summary>
    /// Evaluated once when the type is initialised; it supplies the pixels-per-dip value that every
    /// FormattedText in Txt needs.
    /// </summary>
    private static readonly double Dpi =
        VisualTreeHelper.GetDpi(new DrawingVisual()).PixelsPerDip;

    // ------------------------------------------------------------------

    /// <summary>
    /// Prints directly to the selected printer after confirmation and the native print dialog.
    /// </summary>
    public static void PrintDirect(
        string supplierCode,
        IReadOnlyList<GetSupplierAccountsPayableLedger.Row> rows,
        DateTime? fromDate,
        DateTime? toDate)
    {
        var confirm = MessageBox.Show(
            "Send document to printer?",
            "Print",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Any answer other than Yes, including closing the box, abandons printing before any
        // dialog or database work.
        if (confirm != MessageBoxResult.Yes)
            return;

        var dlg = new PrintDialog();
        // ShowDialog returns bool?, so only an explicit true continues; false or null (cancelled)
        // returns.
        var show = dlg.ShowDialog();
        if (show != true) return;

        // Company settings are loaded only after the user has committed to printing.
        var company = LoadCompanySettings();
        var fixedDoc = BuildFixedDocument(company, supplierCode, rows, fromDate, toDate);
        dlg.PrintDocument(fixedDoc.DocumentPaginator, "Supplier Statement — " + supplierCode);
    }

    // ------------------------------------------------------------------

    private static FixedDocument BuildFixedDocument(
        CompanyHeader company,
        string supplierCode,
        IReadOnlyList<GetSupplierAccountsPayableLedger.Row> rows,
        DateTime? fromDate,
        DateTime? toDate)
    {
        var doc = new FixedDocument();
        // Page size matches the FixedPage dimensions set per page below.
        doc.DocumentPaginator.PageSize = new Size(PageW, PageH);

        // The first page gives up room for the company header, whose height depends on how many
        // address and contact lines exist.
        double headerBlockH = MeasureFirstPageHeader(company);
        double footerBlockH = 20;
        // Reserves room for the footer, a further 36 (equal to MB), the table header (HdrRowH + 2,
        // as DrawTableHeader advances) and the totals row (HdrRowH + 4, as DrawTotalsRow
        // advances). With no contact lines the header is 90, giving 1086.5 - 90 - 20 - 36 - 20 -
        // 22 = 898.5, which is 59 rows at 15 each.
        double firstPageDataH = (PageH - MT) - headerBlockH - footerBlockH - 36 - (HdrRowH + 2) - (HdrRowH + 4);
        // Continuation pages carry no company header, giving 988.5 and therefore 65 rows.
        double otherPageDataH = (PageH - MT) - footerBlockH - 36 - (HdrRowH + 2) - (HdrRowH + 4);

        // Clamped to 1 so that the paging loop always advances, even if a very tall header leaves
        // no room.
        int firstPageRowCount = Math.Max(1, (int)(firstPageDataH / RowH));
        int otherPageRowCount = Math.Max(1, (int)(otherPageDataH / RowH));

        var pages = new List<List<GetSupplierAccountsPayableLedger.Row>>();
        int idx = 0;
        // The pages.Count == 0 term makes an empty ledger still produce one page with header and
        // footer. For example, 130 rows split into 59, 65 and 6.
        while (idx < rows.Count || pages.Count == 0)
        {
            int cap = pages.Count == 0 ? firstPageRowCount : otherPageRowCount;
            pages.Add(rows.Skip(idx).Take(cap).ToList());
            idx += cap;
            if (idx >= rows.Count) break;
        }

        // The final page count is needed before drawing, for the "Page x of y" footer and for
        // detecting the last page.
        int total = pages.Count;
        for (int pg = 0; pg < total; pg++)
        {
            bool isFirst = pg == 0;
            bool isLast  = pg == total - 1;

            var fp = new FixedPage { Width = PageW, Height = PageH };
            var dv = new DrawingVisual();
            using (var ctx = dv.RenderOpen())
            {
                // Each page starts at the top margin; only the first page pushes the table down by
                // the header.
                double y = MT;
                if (isFirst)
                    y = DrawFirstPageHeader(ctx, company, supplierCode, fromDate, toDate, y);

                y = DrawTableHeader(ctx, y);
                y = DrawDataRows(ctx, pages[pg], y);

                // Only draw totals on the last page
                if (isLast)
                    DrawTotalsRow(ctx, rows, y);

                // The footer is anchored to the page bottom, so it ignores y and sits in the same
                // place regardless of how many rows were drawn.
                DrawPageFooter(ctx, company, pg + 1, total);
            }

            // Wraps the drawn visual so that it can be placed as a child of the FixedPage,
            // covering the full page at the origin.
            var host = new Printing.VisualHost(dv) { Width = PageW, Height = PageH };
            FixedPage.SetLeft(host, 0);
            FixedPage.SetTop(host, 0);
            fp.Children.Add(host);

            // The FixedPage is attached to a PageContent because the document's page collection
            // holds PageContent objects.
            var pageContent = new PageContent();
            ((IAddChild)pageContent).AddChild(fp);
            doc.Pages.Add(pageContent);
        }

        return doc;
    }

    // ------------------------------------------------------------------
    // Measurement helpers
    // ------------------------------------------------------------------

    private static double MeasureFirstPageHeader(CompanyHeader company)
    {
        // Each constant follows an advance in DrawFirstPageHeader: the title row, 14 per meta
        // line, the separator gaps, three 16-unit meta rows and SecGap. The meta list must be
        // filtered the same way there, or row capacity will drift. For example, three contact
        // lines give 26 + 42 + 10 + 48 + 6 = 132.
        double h = 26;  // title + printed row
        var meta = (new[] { company.AddressLine1, company.AddressLine2, company.City,
            string.IsNullOrWhiteSpace(company.Telephone) ? null : $"Tel: {company.Telephone}",
            string.IsNullOrWhiteSpace(company.Email) ? null : company.Email })
            .Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        h += meta.Count * 14;
        h += 10;
        h += 16 * 3;
        h += SecGap;
        return h;
    }

    // ------------------------------------------------------------------
    // Drawing sections
    // ------------------------------------------------------------------

    private static double DrawFirstPageHeader(
        DrawingContext ctx,
        CompanyHeader company,
        string supplierCode,
        DateTime? fromDate,
        DateTime? toDate,
        double y)
    {
        // Company name (left)
        Txt(ctx, (company.TradingName ?? string.Empty).ToUpperInvariant(),
            TfBold, 16, BrBlack, ML, y, CW * 0.6, TextAlignment.Left);
        // The title shares the top row with the company name, which takes the left 60% while this
        // takes the right 40%.
        Txt(ctx, "SUPPLIER STATEMENT", TfBold, 14, BrBlack, ML + CW * 0.6, y, CW * 0.4, TextAlignment.Right);
        y += 22;

        // Address / contact (left) + Printed date (right)
        var meta = (new[] { company.AddressLine1, company.AddressLine2, company.City,
            string.IsNullOrWhiteSpace(company.Telephone) ? null : $"Tel: {company.Telephone}",
            string.IsNullOrWhiteSpace(company.Email) ? null : company.Email })
            .Where(x => !string.IsNullOrWhiteSpace(x)).ToList();

        // This local function captures and advances the enclosing y, so successive MetaRow calls
        // stack 16 units apart without returning a position.
        void MetaRow(string label, string value)
        {
            Txt(ctx, label, TfBold,    10, BrBlack, ML, y, 130, TextAlignment.Left);
            Txt(ctx, value, TfRegular, 10, BrBlack, ML + 130, y, CW - 130, TextAlignment.Left);
            y += 16;
        }

        // The printed timestamp is drawn beside the first meta line. The flag covers companies
        // with no meta lines at all.
        bool centerDrawn = false;
        for (int i = 0; i < meta.Count; i++)
        {
            Txt(ctx, meta[i], TfRegular, 9, BrGrey, ML, y, CW * 0.6, TextAlignment.Left);
            if (i == 0)
            {
                Txt(ctx, $"Printed: {DateTime.Now:dd MMM yyyy HH:mm}",
                    TfRegular, 9, BrGrey, ML + CW * 0.6, y, CW * 0.4, TextAlignment.Right);
                centerDrawn = true;
            }
            y += 14;
        }
        // Without this branch the timestamp would be missing whenever the address and contact
        // fields are all blank.
        if (!centerDrawn)
        {
            Txt(ctx, $"Printed: {DateTime.Now:dd MMM yyyy HH:mm}",
                TfRegular, 9, BrGrey, ML + CW * 0.6, y - 14, CW * 0.4, TextAlignment.Right);
        }
        y += 4;

        ctx.DrawLine(PenLine, new Point(ML, y), new Point(PageW - MR, y));
        y += SecGap;

        MetaRow("Supplier Code:", supplierCode);
        // A null bound prints "All", meaning that end of the period is open.
        MetaRow("Period From:",  fromDate.HasValue ? fromDate.Value.ToString("dd MMM yyyy") : "All");
        MetaRow("Period To:",    toDate.HasValue   ? toDate.Value.ToString("dd MMM yyyy")   : "All");
        y += SecGap;

        return y;
    }

    private static double DrawTableHeader(DrawingContext ctx, double y)
    {
        // Header labels are inset 2 units on each side (x + 2, width - 4) and 3 down, and are
        // drawn in white on the dark band.
        ctx.DrawRectangle(BrHdrBg, null, new Rect(ML, y, CW, HdrRowH));
        for (int i = 0; i < ColH.Length; i++)
            Txt(ctx, ColH[i], TfBold, 9, Brushes.White, ColX[i] + 2, y + 3, ColW[i] - 4, ColA[i]);
        y += HdrRowH;
        ctx.DrawLine(PenLine, new Point(ML, y), new Point(PageW - MR, y));
        y += 2;
        return y;
    }

    private static double DrawDataRows(
        DrawingContext ctx,
        List<GetSupplierAccountsPayableLedger.Row> pageRows,
        double y)
    {
        for (int i = 0; i < pageRows.Count; i++)
        {
            var r = pageRows[i];
            // i is page-relative, so the zebra shading restarts on each page with the first row
            // unshaded.
            if (i % 2 == 1)
                ctx.DrawRectangle(BrAlt, null, new Rect(ML, y, CW, RowH));

            // A positive balance is shown in red; zero or a negative balance is shown in green.
            var balColor = r.RunningBalance > 0 ? BrRed : BrGreen;
            string[] cells =
            [
                r.PostedUtc.ToLocalTime().ToString("dd/MM/yy"),
                r.JournalNumber ?? string.Empty,
                TruncateRef(r.Reference),
                r.Debit  > 0 ? r.Debit.ToString("N2",  CultureInfo.InvariantCulture) : string.Empty,
                r.Credit > 0 ? r.Credit.ToString("N2", CultureInfo.InvariantCulture) : string.Empty,
                r.RunningBalance.ToString("N2", CultureInfo.InvariantCulture),
            ];

            for (int c = 0; c < cells.Length; c++)
            {
                // Only the balance column takes the balance colour; every other cell is black.
                var col = c == 5 ? balColor : BrBlack;
                Txt(ctx, cells[c], TfRegular, 9, col, ColX[c] + 2, y + 2, ColW[c] - 4, ColA[c]);
            }
            y += RowH;
            ctx.DrawLine(PenFaint, new Point(ML, y), new Point(PageW - MR, y));
        }

        return y;
    }

    private static void DrawTotalsRow(
        DrawingContext ctx,
        IReadOnlyList<GetSupplierAccountsPayableLedger.Row> allRows,
        double y)
    {
        // With no rows, the single page shows headers and footer but no totals band.
        if (allRows.Count == 0) return;

        // Sums run over every row in the statement, not the current page's slice.
        decimal totalDebit  = allRows.Sum(r => r.Debit);
        decimal totalCredit = allRows.Sum(r => r.Credit);
        // The closing figure is the last row's running balance, so it is the true closing balance
        // only if the rows arrive in posting order.
        decimal closing     = allRows[^1].RunningBalance;

        y += 2;
        ctx.DrawLine(PenLine, new Point(ML, y), new Point(PageW - MR, y));
        y += 2;

        ctx.DrawRectangle(BrTotBg, null, new Rect(ML, y, CW, HdrRowH));
        // The TOTALS label sits in the Reference column, leaving Date and Journal empty.
        Txt(ctx, "TOTALS",                              TfBold, 10, BrBlack,                        ColX[2] + 2, y + 3, ColW[2] - 4, TextAlignment.Left);
        Txt(ctx, totalDebit.ToString("N2",  CultureInfo.InvariantCulture), TfBold, 10, BrBlack,     ColX[3] + 2, y + 3, ColW[3] - 4, TextAlignment.Right);
        Txt(ctx, totalCredit.ToString("N2", CultureInfo.InvariantCulture), TfBold, 10, BrBlack,     ColX[4] + 2, y + 3, ColW[4] - 4, TextAlignment.Right);
        Txt(ctx, closing.ToString("N2",     CultureInfo.InvariantCulture), TfBold, 10,
            closing > 0 ? BrRed : BrGreen,                                                            ColX[5] + 2, y + 3, ColW[5] - 4, TextAlignment.Right);
    }

    private static void DrawPageFooter(
        DrawingContext ctx,
        CompanyHeader company,
        int page,
        int total)
    {
        // A4 height 1122.5 - 36 - 12 puts the footer rule at 1074.5, with text 4 units below.
        double y = PageH - MB - 12;
        ctx.DrawLine(PenLine, new Point(ML, y), new Point(PageW - MR, y));
        y += 4;
        // The footer is split 75/25: the company name, fixed attribution and timestamp on the
        // left, page numbering on the right. The timestamp is read again for each page.
        Txt(ctx, $"{company.TradingName}  |  Printed by Silica Accounts Lite  |  {DateTime.Now:dd MMM yyyy HH:mm}",
            TfRegular, 8, BrGrey, ML, y, CW * 0.75, TextAlignment.Left);
        Txt(ctx, $"Page {page} of {total}",
            TfRegular, 8, BrGrey, ML + CW * 0.75, y, CW * 0.25, TextAlignment.Right);
    }

    private static void Txt(
        DrawingContext ctx,
        string text,
        Typeface tf,
        double em,
        Brush brush,
        double x,
        double y,
        double width,
        TextAlignment align)
    {
        // Null or empty text draws nothing, which is how blank cells and missing meta values are
        // skipped.
        if (string.IsNullOrEmpty(text)) return;
        // Text is limited to one line and trimmed with an ellipsis at the given width. Alignment
        // works within that width, so right-aligned text ends at x + width. The width is clamped
        // to at least 1 so that a zero or negative value is never assigned.
        var ft = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            tf,
            em,
            brush,
            Dpi)
        {
            MaxTextWidth   = Math.Max(1, width),
            MaxLineCount   = 1,
            Trimming       = TextTrimming.CharacterEllipsis,
            TextAlignment  = align,
        };
        ctx.DrawText(ft, new Point(x, y));
    }

    /// <summary>Truncates long multi-part reference strings for print readability.</summary>
    private static string TruncateRef(string? reference)
    {
        // Null, empty or whitespace references print as blank cells.
        if (string.IsNullOrWhiteSpace(reference)) return string.Empty;
        // Only the part before the first | separator is shown
        var parts = reference.Split('|');
        // Split always yields at least one element, so "INV-100|PO-7" becomes "INV-100".
        var first = parts[0];
        // A first part longer than 45 characters is cut to 45 plus an ellipsis, giving 46
        // characters.
        return first.Length > 45 ? first[..45] + "…" : first;
    }

    private static CompanyHeader LoadCompanySettings()
    {
        try
        {
            // A short-lived context is built only for this lookup and disposed at the end of the
            // using scope.
            var cs = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
            using var db = new RetailErpDbContext(
                new DbContextOptionsBuilder<RetailErpDbContext>()
                    .UseBooks(cs)
                    .Options);

            // Reads the earliest-created settings row without change tracking, since it is only
            // read.
            var s = db.CompanySettings.AsNoTracking()
                .OrderBy(x => x.CreatedUtc)
                .FirstOrDefault();

            // When no settings row exists, a default header with the fallback trading name and no
            // contact lines is used.
            return s == null
                ? new CompanyHeader("Silica Accounts Lite", null, null, null, null, null)
                : new CompanyHeader(s.TradingName, s.AddressLine1, s.AddressLine2,
                    s.City, s.Telephone, s.Email);
        }
        catch
        {
            // Any failure while resolving, connecting or querying falls back to the same default
            // header, so printing continues without company details.
            return new CompanyHeader("Silica Accounts Lite", null, null, null, null, null);
        }
    }

    // ------------------------------------------------------------------

    private sealed record CompanyHeader(
        string TradingName,
        string? AddressLine1,
        string? AddressLine2,
        string? City,
        string? Telephone,
        string? Email);
}
