/*
 * Renders a customer's receivables ledger rows as a paginated printable statement and sends it to
 * a printer the user picks. PrintDirect asks for confirmation, shows a print dialog, loads the
 * company header from the database, then has BuildFixedDocument split the rows into page-sized
 * chunks. Each page is drawn into one DrawingVisual in a fixed order: company header on page one
 * only, column header, data rows, totals on the last page, then the footer. The transaction type,
 * document reference and description columns are derived from the journal number and from
 * pipe-delimited markers inside the reference string. A nested window separately previews and
 * prints an already-built FlowDocument.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RetailERP.Presentation.BackOffice.Views.Accounting
{
    /// <summary>
    /// All geometry is in WPF device-independent units (1/96 inch), and the drawing helpers return
    /// the next free y so each section starts where the previous one ended.
    /// </summary>
    public static class CustomerStatementPrinter
    {
        /// <summary>
        /// At 96 units per inch these page sizes work out to 210 by 297 mm.
        /// </summary>
        private const double PageW = 793.7;
        private const double PageH = 1122.5;
        private const double ML = 48;
        private const double MR = 48;
        private const double MT = 36;
        private const double MB = 36;
        /// <summary>
        /// Content width between the side margins, 793.7 - 48 - 48 = 697.7; header, footer and row
        /// backgrounds all span this width from ML.
        /// </summary>
        private const double CW = PageW - ML - MR;
        private const double RowH = 15;
        private const double HdrRowH = 18;
        private const double SectionGap = 6;

        /// <summary>
        /// ColX, ColW, ColH and ColA are parallel arrays indexed by column; each start equals the
        /// previous start plus its width (48 + 68 = 116, 116 + 80 = 196, and so on), and the first
        /// starts at ML.
        /// </summary>
        private static readonly double[] ColX = { 48, 116, 196, 276, 426, 496, 566, 636 };
        private static readonly double[] ColW = { 68, 80, 80, 150, 70, 70, 70, 110 };
        private static readonly string[] ColH = { "DATE", "TYPE", "REFERENCE", "DESCRIPTION", "INVOICE", "CREDIT", "RECEIPT", "BALANCE" };
        /// <summary>
        /// Text columns are left-aligned; the four amount columns, balance included, are centred in
        /// their cells.
        /// </summary>
        private static readonly TextAlignment[] ColA = { TextAlignment.Left, TextAlignment.Left, TextAlignment.Left, TextAlignment.Left,
                                                          TextAlignment.Center, TextAlignment.Center, TextAlignment.Center, TextAlignment.Center };

        private static readonly Typeface TfBold = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        private static readonly Typeface TfRegular = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        private static readonly Brush BrBlack = Brushes.Black;
        private static readonly Brush BrGrey = new SolidColorBrush(Color.FromRgb(60, 60, 60));
        private static readonly Brush BrHeaderBg = new SolidColorBrush(Color.FromRgb(30, 58, 95));
        private static readonly Brush BrAltRow = new SolidColorBrush(Color.FromRgb(245, 246, 248));
        private static readonly Brush BrTotalBg = new SolidColorBrush(Color.FromRgb(230, 235, 242));
        private static readonly Brush BrRed = Brushes.DarkRed;
        private static readonly Brush BrGreen = Brushes.DarkGreen;
        private static readonly Pen PenLine = new Pen(new SolidColorBrush(Color.FromRgb(180, 180, 180)), 0.5);
        private static readonly Pen PenFaint = new Pen(new SolidColorBrush(Color.FromRgb(220, 220, 220)), 0.3);

        /// <summary>
        /// Pixels-per-DIP is read once from a throwaway DrawingVisual and reused by every
        /// FormattedText that Txt builds.
        /// </summary>
        private static readonly double Dpi = VisualTreeHelper.GetDpi(new DrawingVisual()).PixelsPerDip;

        /// <summary>
        /// Nothing is built or queried until the user has confirmed and accepted the print dialog;
        /// cancelling either step returns without side effects.
        /// </summary>
        public static void PrintDirect(string customerCode,
            IReadOnlyList<GetCustomerAccountsReceivableLedger.Row> rows,
            DateTime? fromDate, DateTime? toDate)
        {
            var confirm = System.Windows.MessageBox.Show(
                "Send document to printer?",
                "Print",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
                return;

            var dlg = new System.Windows.Controls.PrintDialog();
            if (dlg.ShowDialog() != true) return;

            // Company settings are loaded afresh for every print, so edits to them appear on the
            // next statement without restarting.
            var fixedDoc = BuildFixedDocument(LoadCompanySettings(), customerCode, rows, fromDate, toDate);
            dlg.PrintDocument(fixedDoc.DocumentPaginator, $"Customer Statement — {customerCode}");
        }

        /// <summary>
        /// Builds one FixedPage per row chunk, and always at least one page so an empty ledger
        /// still prints a header and footer.
        /// </summary>
        private static FixedDocument BuildFixedDocument(
            CompanyHeader company,
            string customerCode,
            IReadOnlyList<GetCustomerAccountsReceivableLedger.Row> rows,
            DateTime? fromDate, DateTime? toDate)
        {
            var fixedDoc = new FixedDocument();
            fixedDoc.DocumentPaginator.PageSize = new Size(PageW, PageH);

            // The first page loses the height of the company header, so it holds fewer rows than
            // the pages after it.
            double firstHeaderH = MeasureFirstPageHeader(company, customerCode, fromDate, toDate);
            double footerH = 20;

            double tableHdrH = HdrRowH + 2;
            double totalsH = HdrRowH + 4;
            // Worked example with three address lines: the measured header is 26 + 42 + 10 + 48 +
            // 6 = 132, so 1122.5 - 132 - 20 - 72 - 20 - 22 = 856.5 units are left, giving 57 rows;
            // continuation pages get 988.5 units, giving 65 rows.
            double firstAvail = PageH - firstHeaderH - footerH - (MB + MT) - tableHdrH - totalsH;
            double contAvail = PageH - footerH - (MB + MT) - tableHdrH - totalsH;
            // At least one row per page is allowed even if the header leaves no room, so the
            // chunking loop always advances.
            int firstRows = Math.Max(1, (int)(firstAvail / RowH));
            int contRows = Math.Max(1, (int)(contAvail / RowH));

            var pageChunks = new List<List<GetCustomerAccountsReceivableLedger.Row>>();
            int idx = 0;
            // The second condition forces one empty chunk when rows is empty; the break then stops
            // the loop after it. With 100 rows and capacities 57/65, the chunks are 57 and 43.
            while (idx < rows.Count || pageChunks.Count == 0)
            {
                int cap = pageChunks.Count == 0 ? firstRows : contRows;
                // Skip/Take on the full list keeps rows in ledger order; the last chunk may be
                // shorter than its capacity.
                pageChunks.Add(rows.Skip(idx).Take(cap).ToList());
                idx += cap;
                if (idx >= rows.Count) break;
            }

            int totalPages = pageChunks.Count;
            for (int pageIdx = 0; pageIdx < totalPages; pageIdx++)
            {
                bool isFirst = pageIdx == 0;
                bool isLast = pageIdx == totalPages - 1;

                var fp = new FixedPage { Width = PageW, Height = PageH };
                var dv = new DrawingVisual();

                // Every page element goes into this one drawing context, and the using block
                // closes it before the visual is placed on the page.
                using (var ctx = dv.RenderOpen())
                {
                    double y = MT;
                    // Only the first page gets the company header; later pages start the table
                    // directly at the top margin.
                    if (isFirst)
                        y = DrawFirstPageHeader(ctx, company, customerCode, fromDate, toDate, y);

                    y = DrawTableHeader(ctx, y);
                    // Row y positions continue from the table header, and the returned y tells the
                    // totals band where to start.
                    y = DrawDataRows(ctx, pageChunks[pageIdx], y, isLast && rows.Count > 0);

                    // Totals are computed over all rows rather than the page's chunk, so they
                    // appear once, under the final chunk.
                    if (isLast)
                        DrawTotalsRow(ctx, rows, y);

                    DrawPageFooter(ctx, company, pageIdx + 1, totalPages);
                }

                // The DrawingVisual is hosted as the page's single child, sized to the full page
                // and pinned at its top-left corner.
                var visual = new Printing.VisualHost(dv) { Width = PageW, Height = PageH };
                FixedPage.SetLeft(visual, 0);
                FixedPage.SetTop(visual, 0);
                fp.Children.Add(visual);

                // A FixedPage must be wrapped in a PageContent, attached here through IAddChild,
                // before FixedDocument.Pages will accept it.
                var pc = new PageContent();
                ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
                fixedDoc.Pages.Add(pc);
            }

            return fixedDoc;
        }

        /// <summary>
        /// Mirrors the vertical steps of DrawFirstPageHeader without drawing, so pagination can
        /// know the header height in advance.
        /// </summary>
        private static double MeasureFirstPageHeader(
            CompanyHeader company, string customerCode,
            DateTime? fromDate, DateTime? toDate)
        {
            double y = 0;
            y += 22 + 4;

            var addrLines = new[] { company.AddressLine1, company.AddressLine2, company.City,
                                    string.IsNullOrWhiteSpace(company.Telephone) ? null : "Tel: " + company.Telephone,
                                    string.IsNullOrWhiteSpace(company.Email) ? null : company.Email }
                .Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            // The address list uses the same filter as the drawing code, so blank fields take no
            // height in either method.
            y += addrLines.Count * 14;

            y += 10;
            // The three metadata rows (customer code and both period dates), 16 units each.
            y += 16 + 16 + 16;
            y += SectionGap;
            return y;
        }

        private static double DrawFirstPageHeader(
            DrawingContext ctx,
            CompanyHeader company,
            string customerCode,
            DateTime? fromDate, DateTime? toDate,
            double y)
        {
            // The trading name takes the left 60% of the width and the title the right 40%; Txt
            // trims either with an ellipsis if it overflows.
            Txt(ctx, (company.TradingName ?? string.Empty).ToUpperInvariant(),
                TfBold, 16, BrBlack, ML, y, CW * 0.6, TextAlignment.Left);
            Txt(ctx, "CUSTOMER STATEMENT",
                TfBold, 14, BrBlack, ML + CW * 0.6, y, CW * 0.4, TextAlignment.Right);
            y += 22;

            var addrLines = new[] { company.AddressLine1, company.AddressLine2, company.City,
                                    string.IsNullOrWhiteSpace(company.Telephone) ? null : "Tel: " + company.Telephone,
                                    string.IsNullOrWhiteSpace(company.Email) ? null : company.Email }
                .Where(x => !string.IsNullOrWhiteSpace(x)).ToList();

            double printedX = ML + CW * 0.6;
            double printedW = CW * 0.4;

            // The print timestamp shares the first address line, aligned to the right-hand 40% of
            // the width.
            for (int li = 0; li < addrLines.Count; li++)
            {
                Txt(ctx, addrLines[li], TfRegular, 9, BrGrey, ML, y, CW * 0.6, TextAlignment.Left);
                if (li == 0)
                    Txt(ctx, $"Printed: {DateTime.Now:dd MMM yyyy HH:mm}",
                        TfRegular, 9, BrGrey, printedX, y, printedW, TextAlignment.Right);
                y += 14;
            }
            // With no address lines the loop never drew the timestamp, so it is drawn on its own
            // at y - 14.
            if (addrLines.Count == 0)
                Txt(ctx, $"Printed: {DateTime.Now:dd MMM yyyy HH:mm}",
                    TfRegular, 9, BrGrey, printedX, y - 14, printedW, TextAlignment.Right);

            y += 4;
            ctx.DrawLine(PenLine, new Point(ML, y), new Point(PageW - MR, y));
            y += SectionGap;

            // The local function captures y, so each MetaRow call draws at the current y and
            // advances the shared value by 16.
            void MetaRow(string label, string value)
            {
                Txt(ctx, label, TfBold, 10, BrBlack, ML, y, 130, TextAlignment.Left);
                Txt(ctx, value, TfRegular, 10, BrBlack, ML + 130, y, CW - 130, TextAlignment.Left);
                y += 16;
            }

            MetaRow("Customer Code:", customerCode);
            // A missing bound prints as "All" rather than a date.
            MetaRow("Period From:", fromDate.HasValue ? fromDate.Value.ToString("dd MMM yyyy") : "All");
            MetaRow("Period To:", toDate.HasValue ? toDate.Value.ToString("dd MMM yyyy") : "All");

            y += SectionGap;
            return y;
        }

        /// <summary>
        /// Draws a dark band with white bold captions, then a rule, and returns y below both
        /// (HdrRowH + 2 in all).
        /// </summary>
        private static double DrawTableHeader(DrawingContext ctx, double y)
        {
            ctx.DrawRectangle(BrHeaderBg, null, new Rect(ML, y, CW, HdrRowH));
            for (int i = 0; i < ColH.Length; i++)
                Txt(ctx, ColH[i], TfBold, 9, Brushes.White, ColX[i] + 2, y + 3, ColW[i] - 4, ColA[i]);
            y += HdrRowH;
            ctx.DrawLine(PenLine, new Point(ML, y), new Point(PageW - MR, y));
            y += 2;
            return y;
        }

        /// <summary>
        /// Every other row (odd index within the page) gets a light background; the shading
        /// restarts on each page because ri is page-local.
        /// </summary>
        private static double DrawDataRows(
            DrawingContext ctx,
            List<GetCustomerAccountsReceivableLedger.Row> pageRows,
            double y,
            bool isLastPage)
        {
            for (int ri = 0; ri < pageRows.Count; ri++)
            {
                var row = pageRows[ri];
                if (ri % 2 == 1)
                    ctx.DrawRectangle(BrAltRow, null, new Rect(ML, y, CW, RowH));

                decimal balance = row.RunningBalance;
                // A positive balance is drawn in dark red and zero or negative in dark green; the
                // totals row uses the same rule for the closing balance.
                Brush balBrush = balance > 0 ? BrRed : BrGreen;
                // One credit amount goes to either the CREDIT or the RECEIPT column depending on
                // this test, never to both.
                bool isCreditNote = IsCreditNote(row.JournalNumber, row.Reference);
                decimal invoiceAmt = isCreditNote && row.Credit > 0 ? row.Credit : 0;
                decimal receiptAmt = !isCreditNote && row.Credit > 0 ? row.Credit : 0;

                // Cells follow ColH order; amounts use invariant N2 formatting, so 1234.5 prints
                // as "1,234.50" whatever the machine culture, and zero amounts are left blank.
                string[] cells =
                {
                    row.PostedUtc.ToLocalTime().ToString("dd MMM yyyy"),
                    TranslateType(row.JournalNumber, row.Reference),
                    ExtractDocumentRef(row.JournalNumber, row.Reference),
                    ExtractDescription(row.JournalNumber, row.Reference),
                    row.Debit > 0 ? row.Debit.ToString("N2", CultureInfo.InvariantCulture) : string.Empty,
                    invoiceAmt > 0 ? invoiceAmt.ToString("N2", CultureInfo.InvariantCulture) : string.Empty,
                    receiptAmt > 0 ? receiptAmt.ToString("N2", CultureInfo.InvariantCulture) : string.Empty,
                    balance.ToString("N2", CultureInfo.InvariantCulture)
                };

                for (int ci = 0; ci < cells.Length; ci++)
                {
                    // Only the balance cell, index 7, takes the sign-based colour.
                    Brush cb = ci == 7 ? balBrush : BrBlack;
                    Txt(ctx, cells[ci], TfRegular, 9, cb, ColX[ci] + 2, y + 2, ColW[ci] - 4, ColA[ci]);
                }

                y += RowH;
                ctx.DrawLine(PenFaint, new Point(ML, y), new Point(PageW - MR, y));
            }

            return y;
        }

        /// <summary>
        /// Receives the full row list, not the last page's chunk, so the totals cover the whole
        /// statement.
        /// </summary>
        private static void DrawTotalsRow(
            DrawingContext ctx,
            IReadOnlyList<GetCustomerAccountsReceivableLedger.Row> allRows,
            double y)
        {
            // An empty statement gets no totals band at all.
            if (allRows.Count == 0) return;

            // Debits sum into the INVOICE column total; the credits are split by the same
            // IsCreditNote test used per row, so the CREDIT and RECEIPT totals match their
            // columns.
            decimal totalInvoices = allRows.Sum(r => r.Debit);
            decimal totalCreditNotes = allRows.Where(r => IsCreditNote(r.JournalNumber, r.Reference)).Sum(r => r.Credit);
            decimal totalReceipts = allRows.Where(r => !IsCreditNote(r.JournalNumber, r.Reference)).Sum(r => r.Credit);
            // The closing figure is the final row's running balance, so rows must arrive in ledger
            // order for it to be the closing balance.
            decimal closing = allRows[^1].RunningBalance;

            y += 2;
            ctx.DrawLine(PenLine, new Point(ML, y), new Point(PageW - MR, y));
            y += 2;

            ctx.DrawRectangle(BrTotalBg, null, new Rect(ML, y, CW, HdrRowH));
            Txt(ctx, "TOTALS", TfBold, 10, BrBlack, ColX[3] + 2, y + 3, ColW[3] - 4, TextAlignment.Left);

            Txt(ctx, totalInvoices.ToString("N2", CultureInfo.InvariantCulture), TfBold, 10, BrBlack, ColX[4] + 2, y + 3, ColW[4] - 4, TextAlignment.Center);
            Txt(ctx, totalCreditNotes.ToString("N2", CultureInfo.InvariantCulture), TfBold, 10, BrBlack, ColX[5] + 2, y + 3, ColW[5] - 4, TextAlignment.Center);
            Txt(ctx, totalReceipts.ToString("N2", CultureInfo.InvariantCulture), TfBold, 10, BrBlack, ColX[6] + 2, y + 3, ColW[6] - 4, TextAlignment.Center);
            Txt(ctx, closing.ToString("N2", CultureInfo.InvariantCulture), TfBold, 10, closing > 0 ? BrRed : BrGreen, ColX[7] + 2, y + 3, ColW[7] - 4, TextAlignment.Center);
        }

        /// <summary>
        /// Position is fixed from the page bottom, independent of how far the content reached.
        /// </summary>
        private static void DrawPageFooter(
            DrawingContext ctx, CompanyHeader company,
            int page, int total)
        {
            double y = PageH - MB - 12;
            ctx.DrawLine(PenLine, new Point(ML, y), new Point(PageW - MR, y));
            y += 4;
            Txt(ctx, $"{company.TradingName}  |  Printed by Silica Accounts Lite  |  {DateTime.Now:dd MMM yyyy HH:mm}",
                TfRegular, 8, BrGrey, ML, y, CW * 0.75, TextAlignment.Left);
            Txt(ctx, $"Page {page} of {total}",
                TfRegular, 8, BrGrey, ML + CW * 0.75, y, CW * 0.25, TextAlignment.Right);
        }

        /// <summary>
        /// Draws single-line text clipped to the given width with an ellipsis; null or empty text
        /// draws nothing.
        /// </summary>
        private static void Txt(DrawingContext ctx, string text, Typeface tf, double em, Brush brush,
                                 double x, double y, double width, TextAlignment align)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Text shaping uses the current culture, while callers pre-format numbers with the
            // invariant culture.
            var ft = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                tf, em, brush, Dpi)
            {
                MaxTextWidth = Math.Max(1, width),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
                TextAlignment = align
            };
            ctx.DrawText(ft, new Point(x, y));
        }

        /// <summary>
        /// Credit notes are recognised by a "CN-" or "CRN" journal prefix, a reference starting
        /// with "CN|", or "CRN|" anywhere in the reference; all tests ignore case.
        /// </summary>
        private static bool IsCreditNote(string? journalNumber, string? reference)
        {
            if (!string.IsNullOrWhiteSpace(journalNumber))
            {
                if (journalNumber.StartsWith("CN-", StringComparison.OrdinalIgnoreCase) ||
                    journalNumber.StartsWith("CRN", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            if (!string.IsNullOrWhiteSpace(reference))
            {
                if (reference.StartsWith("CN|", StringComparison.OrdinalIgnoreCase) ||
                    reference.Contains("CRN|", StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Tests run in priority order: the credit note test first, then journal number prefixes,
        /// then reference markers, with "Transaction" as the fallback. For example, journal "CN-12"
        /// with reference "SALE|..." yields "Credit Note".
        /// </summary>
        private static string TranslateType(string? journalNumber, string? reference)
        {
            if (IsCreditNote(journalNumber, reference)) return "Credit Note";
            if (!string.IsNullOrWhiteSpace(journalNumber))
            {
                if (journalNumber.StartsWith("INV", StringComparison.OrdinalIgnoreCase)) return "Invoice";
                if (journalNumber.StartsWith("REC", StringComparison.OrdinalIgnoreCase) ||
                    journalNumber.StartsWith("RCPT", StringComparison.OrdinalIgnoreCase)) return "Receipt";
                if (journalNumber.StartsWith("SALE", StringComparison.OrdinalIgnoreCase)) return "Invoice";
                if (journalNumber.StartsWith("JRNL", StringComparison.OrdinalIgnoreCase)) return "Journal";
            }
            if (!string.IsNullOrWhiteSpace(reference))
            {
                if (reference.Contains("SALE|", StringComparison.OrdinalIgnoreCase)) return "Invoice";
                if (reference.Contains("REC|", StringComparison.OrdinalIgnoreCase) ||
                    reference.Contains("RCPT:", StringComparison.OrdinalIgnoreCase)) return "Receipt";
            }
            return "Transaction";
        }

        /// <summary>
        /// The first non-blank candidate wins: a credit note's trimmed journal number, then the
        /// INV:, RCPT: and REC: segments of the reference, then the raw journal number. An INV:
        /// value that parses as a Guid is skipped, so an internal identifier is not shown as the
        /// reference.
        /// </summary>
        private static string ExtractDocumentRef(string? journalNumber, string? reference)
        {
            if (IsCreditNote(journalNumber, reference) && !string.IsNullOrWhiteSpace(journalNumber))
                return journalNumber.Trim();

            var inv = Segment(reference, "INV:", '|');
            if (!string.IsNullOrWhiteSpace(inv) && !Guid.TryParse(inv, out _)) return inv;
            var rc = Segment(reference, "RCPT:", '|');
            if (!string.IsNullOrWhiteSpace(rc)) return rc;
            var rc2 = Segment(reference, "REC:", '|');
            if (!string.IsNullOrWhiteSpace(rc2)) return rc2;
            if (!string.IsNullOrWhiteSpace(journalNumber)) return journalNumber;
            return string.Empty;
        }

        /// <summary>
        /// A reference such as "INV:A1|METHOD:Cash" yields "Paid via Cash"; without a METHOD:
        /// segment the description is empty.
        /// </summary>
        private static string ExtractDescription(string? journalNumber, string? reference)
        {
            if (IsCreditNote(journalNumber, reference)) return "Customer credit note";
            var method = Segment(reference, "METHOD:", '|');
            if (string.IsNullOrWhiteSpace(method)) return string.Empty;
            return $"Paid via {method}";
        }

        /// <summary>
        /// Returns the text after the first case-insensitive match of prefix up to the next
        /// delimiter, or to the end of the string. For example, Segment("INV:A1|METHOD:Cash",
        /// "METHOD:", '|') gives "Cash", and a missing prefix or blank source gives an empty
        /// string.
        /// </summary>
        private static string Segment(string? src, string prefix, char delim)
        {
            if (string.IsNullOrWhiteSpace(src)) return string.Empty;
            int start = src.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (start < 0) return string.Empty;
            start += prefix.Length;
            // The delimiter search starts after the prefix, so a delimiter earlier in the string
            // does not cut the value short.
            int end = src.IndexOf(delim, start);
            return end < 0 ? src[start..] : src[start..end];
        }

        /// <summary>
        /// The subset of company settings the header and footer need; every field may be null, and
        /// the drawing code filters or substitutes blanks.
        /// </summary>
        private sealed record CompanyHeader(
            string? TradingName,
            string? AddressLine1,
            string? AddressLine2,
            string? City,
            string? Telephone,
            string? Email);

        /// <summary>
        /// Never throws: if no settings row exists or any step of the database read fails, a header
        /// with only a fixed trading name is returned.
        /// </summary>
        private static CompanyHeader LoadCompanySettings()
        {
            try
            {
                var cs = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
                var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options;
                using var db = new RetailErpDbContext(options);
                // The row with the earliest CreatedUtc is used, read without change tracking, and
                // the context is disposed when the method returns.
                var c = db.CompanySettings.AsNoTracking().OrderBy(x => x.CreatedUtc).FirstOrDefault();
                if (c is null)
                    return new CompanyHeader("Silica Accounts Lite", null, null, null, null, null);
                return new CompanyHeader(c.TradingName, c.AddressLine1, c.AddressLine2, c.City, c.Telephone, c.Email);
            }
            catch
            {
                return new CompanyHeader("Silica Accounts Lite", null, null, null, null, null);
            }
        }

        /// <summary>
        /// Shows a FlowDocument in a scrolling viewer with Print and Close buttons docked along the
        /// bottom, and prints that same document when asked.
        /// </summary>
        internal sealed class StatementPreviewWindow : System.Windows.Window
        {
            private readonly FlowDocument _document;

            public StatementPreviewWindow(FlowDocument document, string title)
            {
                _document = document;
                Title = title;
                Width = 860;
                Height = 780;
                Background = Brushes.White;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;

                var root = new System.Windows.Controls.DockPanel { LastChildFill = true };
                Content = root;

                var toolbar = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new System.Windows.Thickness(8)
                };
                System.Windows.Controls.DockPanel.SetDock(toolbar, System.Windows.Controls.Dock.Bottom);
                root.Children.Add(toolbar);

                var btnPrint = new System.Windows.Controls.Button
                {
                    Content = "🖨 Print",
                    Width = 110,
                    Height = 28,
                    Margin = new System.Windows.Thickness(0, 0, 8, 0)
                };
                btnPrint.Click += BtnPrint_Click;
                toolbar.Children.Add(btnPrint);

                var btnClose = new System.Windows.Controls.Button { Content = "Close", Width = 80, Height = 28 };
                btnClose.Click += (_, __) => Close();
                toolbar.Children.Add(btnClose);

                var viewer = new System.Windows.Controls.FlowDocumentScrollViewer
                {
                    Document = _document,
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    IsToolBarVisible = false
                };
                root.Children.Add(viewer);
            }

            private void BtnPrint_Click(object sender, System.Windows.RoutedEventArgs e)
            {
                try
                {
                    var dlg = new System.Windows.Controls.PrintDialog();
                    if (dlg.ShowDialog() != true) return;

                    // Resizing the page and setting the column width to the printable width makes
                    // the document reflow into a single column that fits the chosen printer's page
                    // before it is paginated.
                    _document.PageWidth = dlg.PrintableAreaWidth;
                    _document.PageHeight = dlg.PrintableAreaHeight;
                    _document.ColumnWidth = dlg.PrintableAreaWidth;

                    var paginator = ((IDocumentPaginatorSource)_document).DocumentPaginator;
                    dlg.PrintDocument(paginator, Title);
                }
                catch (Exception ex)
                {
                    // Any printing failure is shown to the user with the full exception text
                    // instead of propagating out of the click handler.
                    System.Windows.MessageBox.Show(
                        ex.ToString(),
                        "Print Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }
    }
}
