/*
 * Loads a customer's receivables ledger for a customer code and an optional local date range, and
 * shows it in a grid with invoices grouped above the payments and credit notes allocated to them.
 * BtnLoad_Click rebuilds the running balance, classifies each ledger row from its journal number
 * and reference text, and stores the results in the shared fields that Print and Email later read.
 * Print turns those rows into a landscape PDF in the temp folder and opens it. Email sends the
 * same rows as a flat table. Double-clicking a row with an invoice number opens the invoice window
 * and loads it through reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class CustomerAccountLookupWindow : Window
{
    /// <summary>
    /// Use case queried once per load for the customer's receivable rows between the chosen UTC
    /// bounds.
    /// </summary>
    private readonly GetCustomerAccountsReceivableLedger _ledger;
    /// <summary>
    /// Used only to turn the typed code into a display name; the ledger itself is fetched by code.
    /// </summary>
    private readonly ICustomerRepository _customers;
    /// <summary>
    /// Closing running balance of the last successful load. Below -0.005 it is shown as an amount
    /// owed to the customer, otherwise as a current or closing balance, in the window, the email
    /// summary and the PDF alike.
    /// </summary>
    private decimal _currentBalance;
    /// <summary>
    /// UTC bounds used by the last load, null when the matching picker was empty; report titles
    /// convert them back to local time.
    /// </summary>
    private DateTime? _fromDate;
    private DateTime? _toDate;
    /// <summary>
    /// Rows of the last load in ledger order, ungrouped; Print and Email refuse to run while it is
    /// empty.
    /// </summary>
    private List<RowVM> _loadedRows  = new();
    /// <summary>
    /// "code - name" when the customer search found a match, otherwise just the typed code; Print
    /// splits it on " - " to get the name alone.
    /// </summary>
    private string     _customerDisplayName = string.Empty;
    private string     _customerCode        = string.Empty;

    /// <summary>
    /// Both dependencies are checked for null before the XAML is initialised.
    /// </summary>
    public CustomerAccountLookupWindow(
        GetCustomerAccountsReceivableLedger ledger,
        ICustomerRepository customers)
    {
        _ledger    = ledger    ?? throw new ArgumentNullException(nameof(ledger));
        _customers = customers ?? throw new ArgumentNullException(nameof(customers));
        InitializeComponent();
    }

    // ── Load ─────────────────────────────────────────────────────────────────

    private async void BtnLoad_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // All three buttons are disabled during the load so it cannot be started twice or
            // exported half-built; the finally block re-enables only Load, and Print and Email
            // come back only when the load produced rows.
            BtnLoad.IsEnabled  = false;
            BtnPrint.IsEnabled = false;
            BtnEmail.IsEnabled = false;

            var code = (CustomerCodeTextBox.Text ?? string.Empty).Trim();

            // Returning here still runs the finally block, so Load is re-enabled while Print and
            // Email stay disabled.
            if (string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show(this, "Customer Code is required.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            DateTime? fromUtc = null;
            DateTime? toUtcInclusive = null;

            // Picker values are local calendar days; picking the same day in both gives the span
            // from that day's local midnight to one tick before the next local midnight, expressed
            // in UTC.
            if (FromDatePicker.SelectedDate is DateTime fd)
                fromUtc = ToUtcInclusiveStart(fd);

            if (ToDatePicker.SelectedDate is DateTime td)
                toUtcInclusive = ToUtcInclusiveEnd(td);

            // The range check runs only when both ends are set; a single open end is allowed and
            // passed on as null.
            if (fromUtc.HasValue && toUtcInclusive.HasValue && fromUtc.Value > toUtcInclusive.Value)
            {
                MessageBox.Show(this, "From date cannot be later than To date.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _fromDate = fromUtc;
            _toDate = toUtcInclusive;

            // ConfigureAwait(true) keeps each continuation on the UI thread, which the control
            // updates below rely on.
            var rows = await _ledger.ExecuteAsync(
                customerCode: code,
                accountsReceivableAccountCode: null,
                fromUtc: fromUtc,
                toUtc: toUtcInclusive).ConfigureAwait(true);

            // Only the first search result is used; with no result the code itself serves as both
            // the display name and the row description.
            var customers = await _customers.SearchAsync(code).ConfigureAwait(true);
            var c = customers.FirstOrDefault();

            _customerCode        = code;
            _customerDisplayName = c != null ? $"{c.CustomerCode} - {c.DisplayName}" : code;
            // This text becomes the description of every invoice and payment row; credit notes get
            // their own wording below.
            var description      = c?.DisplayName ?? code;

            // Open with the balance brought forward to the first row, as the ledger's running balance does.
            var running = rows.Count > 0 ? rows[0].RunningBalance - (rows[0].Debit - rows[0].Credit) : 0m;
            var details = new List<RowVM>();
            var lineNo        = 1;

            foreach (var r in rows)
            {
                // Amount is signed debit minus credit. running starts at the balance before the
                // first row, so it tracks the ledger's RunningBalance: a first row with debit 100,
                // credit 0 and RunningBalance 250 starts running at 150 and lifts it to 250.
                var amount = r.Debit - r.Credit;
                running += amount;

                // The credit-note test comes first, so a debit credit note is never an invoice;
                // anything that is neither, including a zero-debit row, is labelled Payment.
                var isCreditNote = IsCreditNote(r.JournalNumber ?? string.Empty, r.Reference ?? string.Empty);
                var invNo        = ExtractInvoiceNumber(r.Reference);
                var isInvoice    = r.Debit > 0m && !isCreditNote;

                // A GUID is looked up in the database only when the reference carries no invoice
                // number. A reference of the form "INV:<guid>" yields the GUID text as invNo, so
                // this branch is skipped for it.
                var invoiceId = ExtractInvoiceId(r.Reference);
                if (string.IsNullOrWhiteSpace(invNo) && invoiceId.HasValue)
                {
                    invNo = await ResolveInvoiceNumberAsync(invoiceId, r.Reference).ConfigureAwait(true);
                }

                // For credit notes the value taken as an invoice number may be a GUID; it then
                // becomes the invoice id and is replaced by the invoice number stored in the
                // database, or by an empty string if none is found.
                if (isCreditNote && Guid.TryParse(invNo, out var invoiceIdFromGuid))
                {
                    invoiceId = invoiceIdFromGuid;
                    invNo = await ResolveInvoiceNumberAsync(invoiceIdFromGuid, null).ConfigureAwait(true);
                }

                var entry = isCreditNote ? "Credit Note" : isInvoice ? "Invoice" : "Payment";

                var displayDescription = isCreditNote
                    ? (string.IsNullOrWhiteSpace(invNo)
                        ? "Customer credit note"
                        : $"Credit note against {invNo}")
                    : description;

                // Credit notes swap the two number columns: their own journal number goes into
                // InvoiceNumber and the resolved invoice number into AllocatedInvoiceNumber, which
                // is what lets the grouping place them under that invoice.
                details.Add(new RowVM
                {
                    LineNo             = lineNo++,
                    DocNo              = r.JournalNumber,
                    Entry              = entry,
                    Date               = r.PostedUtc.ToLocalTime().ToString("yyyy-MM-dd"),
                    InvoiceNumber      = isCreditNote ? (r.JournalNumber ?? string.Empty) : invNo,
                    AllocatedInvoiceNumber = isCreditNote ? invNo : (r.AllocatedInvoiceNumber ?? string.Empty),
                    Description        = displayDescription,
                    Amount             = amount,
                    Balance            = running,
                    IsInvoice          = isInvoice,
                    IsCreditNote       = isCreditNote,
                    InvoiceId          = invoiceId
                });
            }
            
            _loadedRows = details;
            _currentBalance = running;

            // The grid shows the grouped view, while _loadedRows keeps the flat ledger order for
            // Email and the PDF.
            var displayRows = BuildGroupedDisplayRows(details, description);
            Grid.ItemsSource = displayRows;

            CompanyNameText.Text = _customerDisplayName;

            // The half-cent threshold keeps balances between -0.005 and zero under the "Current
            // Balance" caption instead of showing them as owed to the customer.
            if (running < -0.005m)
            {
                // Customer is owed money (overpaid / credit balance)
                BalanceCaption.Text = "Owed to customer: ";
                BalanceText.Text = $"R {Math.Abs(running):N2}";
            }
            else
            {
                // Customer owes money (debit balance or zero)
                BalanceCaption.Text = "Current Balance: ";
                BalanceText.Text = $"R {running:N2}";
            }

            BtnPrint.IsEnabled = details.Count > 0;
            BtnEmail.IsEnabled = details.Count > 0;
        }
        catch (Exception ex)
        {
            // After a failure the display is cleared and Print and Email are disabled, so exports
            // cannot run until a later load succeeds.
            Grid.ItemsSource = null;
            BalanceCaption.Text = "Current Balance: ";
            BalanceText.Text = "R 0.00";
            BtnPrint.IsEnabled = false;
            BtnEmail.IsEnabled = false;
            MessageBox.Show(this, ex.Message, "Load failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnLoad.IsEnabled = true;
        }
    }
    
    /// <summary>
    /// Each invoice, in ledger order, is followed by the payments and then the credit notes whose
    /// AllocatedInvoiceNumber matches its invoice number ignoring case, and then by a bold "Invoice
    /// Balance" row. Unallocated payments and credit notes follow at the end. Example: invoice
    /// 1,000.00 with a matched payment of -600.00 and a credit note of -100.00 gives an invoice
    /// balance of 300.00.
    /// </summary>
    private static List<DisplayRow> BuildGroupedDisplayRows(List<RowVM> rows, string description)
    {
        var output = new List<DisplayRow>();
        var invoices = rows.Where(r => r.IsInvoice).ToList();
        var payments = rows.Where(r => !r.IsInvoice && !r.IsCreditNote).ToList();
        var creditNotes = rows.Where(r => r.IsCreditNote).ToList();
        // Used rows are keyed by LineNo, so when two invoices share a number only the first one
        // collects the matching rows.
        var usedPayments = new HashSet<int>();
        var usedCreditNotes = new HashSet<int>();

        foreach (var inv in invoices)
        {
            output.Add(new DisplayRow
            {
                DocNo = inv.DocNo,
                Entry = "Invoice",
                Date = inv.Date,
                InvNo = inv.InvoiceNumber,
                Description = description,
                Amount = $"R {inv.Amount:N2}",
                Balance = $"R {inv.Balance:N2}",
                IsBold = false,
                IsBalance = false
            });

            // Rows with a blank allocation, and invoices with a blank number, never match, so such
            // rows fall through to the trailing lists.
            var matchedPayments = payments
                .Where(p => !usedPayments.Contains(p.LineNo)
                            && !string.IsNullOrWhiteSpace(p.AllocatedInvoiceNumber)
                            && !string.IsNullOrWhiteSpace(inv.InvoiceNumber)
                            && string.Equals(p.AllocatedInvoiceNumber, inv.InvoiceNumber, StringComparison.OrdinalIgnoreCase))
                .ToList();

            var matchedCreditNotes = creditNotes
                .Where(cn => !usedCreditNotes.Contains(cn.LineNo)
                             && !string.IsNullOrWhiteSpace(cn.AllocatedInvoiceNumber)
                             && !string.IsNullOrWhiteSpace(inv.InvoiceNumber)
                             && string.Equals(cn.AllocatedInvoiceNumber, inv.InvoiceNumber, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Payments and credit notes are credits with negative amounts, so adding them reduces
            // the invoice's outstanding amount.
            var runningInvoice = inv.Amount;

            foreach (var pay in matchedPayments)
            {
                usedPayments.Add(pay.LineNo);
                runningInvoice += pay.Amount;

                // The Balance column shows the account's running balance at that ledger row, not
                // the invoice balance.
                output.Add(new DisplayRow
                {
                    DocNo = pay.DocNo,
                    Entry = "Payment",
                    Date = pay.Date,
                    InvNo = string.Empty,
                    Description = description,
                    Amount = $"R {pay.Amount:N2}",
                    Balance = $"R {pay.Balance:N2}",
                    IsBold = false,
                    IsBalance = false
                });
            }

            foreach (var cn in matchedCreditNotes)
            {
                usedCreditNotes.Add(cn.LineNo);
                runningInvoice += cn.Amount;

                output.Add(new DisplayRow
                {
                    DocNo = cn.DocNo,
                    Entry = "Credit Note",
                    Date = cn.Date,
                    InvNo = cn.InvoiceNumber,
                    Description = cn.Description,
                    Amount = $"R {cn.Amount:N2}",
                    Balance = $"R {cn.Balance:N2}",
                    IsBold = false,
                    IsBalance = false
                });
            }

            // Summary row with only a description and a balance; IsBold and IsBalance are set for
            // styling in the grid.
            output.Add(new DisplayRow
            {
                DocNo = string.Empty,
                Entry = string.Empty,
                Date = string.Empty,
                InvNo = string.Empty,
                Description = "Invoice Balance",
                Amount = string.Empty,
                Balance = $"R {runningInvoice:N2}",
                IsBold = true,
                IsBalance = true
            });
        }

        // Payments not matched to any invoice are added after all invoice groups, in ledger order.
        foreach (var pay in payments.Where(p => !usedPayments.Contains(p.LineNo)))
        {
            output.Add(new DisplayRow
            {
                DocNo = pay.DocNo,
                Entry = "Payment",
                Date = pay.Date,
                InvNo = string.Empty,
                Description = description,
                Amount = $"R {pay.Amount:N2}",
                Balance = $"R {pay.Balance:N2}",
                IsBold = false,
                IsBalance = false
            });
        }

        // Unmatched credit notes come last, after the unmatched payments.
        foreach (var cn in creditNotes.Where(cn => !usedCreditNotes.Contains(cn.LineNo)))
        {
            output.Add(new DisplayRow
            {
                DocNo = cn.DocNo,
                Entry = "Credit Note",
                Date = cn.Date,
                InvNo = cn.InvoiceNumber,
                Description = cn.Description,
                Amount = $"R {cn.Amount:N2}",
                Balance = $"R {cn.Balance:N2}",
                IsBold = false,
                IsBalance = false
            });
        }

        return output;
    }

    // ── Double-click → Open Invoice ──────────────────────────────────────────

    private async void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // Starts from the clicked element and walks up to its DataGridRow; clicks on headers
            // or empty space find no row and do nothing.
            var hit = FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject);
            if (hit?.Item is not DisplayRow selected) return;
            // Invoice rows and credit note rows carry an InvNo, the credit note's being its own
            // journal number; payment and balance rows have none and are ignored.
            if (string.IsNullOrWhiteSpace(selected.InvNo)) return;

            await OpenInvoiceAsync(selected.InvNo).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Open Invoice Failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ── Print ─────────────────────────────────────────────────────────────────

    private async void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Checks the data from the last load, not what is currently typed in the customer code
            // box.
            if (_loadedRows.Count == 0)
            {
                MessageBox.Show(this, "Load a customer account first.", "Print",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A fresh DI scope supplies the settings repository; it is disposed when the handler
            // ends.
            using var scope = App.Services.CreateScope();
            var companySettings = scope.ServiceProvider
                .GetRequiredService<ICompanySettingsRepository>();
            var company     = await companySettings.GetAsync().ConfigureAwait(true);
            // Falls back to a fixed name when there are no settings or no trading name.
            var companyName = company?.TradingName ?? "Silica Accounts Lite";

            // Strip code prefix from display name for the row descriptions
            var nameOnly = _customerDisplayName.Contains(" - ")
                ? _customerDisplayName.Split(" - ", 2)[1]
                : _customerDisplayName;

            // nameOnly keeps everything after the first " - ", so "C1 - A - B" becomes "A - B"; a
            // name with no separator is used unchanged.
            var pdfBytes  = BuildDebtorEnquiryPdf(companyName, nameOnly);
            // The timestamp is precise to the second, so each print gets a new temp file, which is
            // then opened with its default application through the shell.
            var fileName  = $"DebtorEnquiry_{_customerCode}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
            var filePath  = Path.Combine(Path.GetTempPath(), fileName);
            File.WriteAllBytes(filePath, pdfBytes);
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Shows the full exception text, stack trace included, unlike the other handlers.
            MessageBox.Show(this, ex.ToString(), "Print Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ── Email ─────────────────────────────────────────────────────────────────

    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        // This guard sits outside the try, so only the building and sending steps are caught.
        if (_loadedRows.Count == 0) 
        {
            MessageBox.Show(this, "Load a customer account first.", "Email", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // The email carries the flat ledger order, not the grouped grid, with amounts in N2
            // format and no currency prefix.
            var headers = new[] { "Doc No", "Entry", "Date", "Inv No", "Description", "Amount", "Balance" };
            var rows    = _loadedRows.Select(r => new[]
            {
                r.DocNo, r.Entry, r.Date, r.InvoiceNumber, r.Description,
                r.Amount.ToString("N2"), r.Balance.ToString("N2")
            }).ToList();

            // The summary row puts its label in the Description column and its value in the
            // Balance column, using the same half-cent threshold as the window.
            var label = _currentBalance < -0.005m ? "Owed to customer" : "Closing Balance";
            var val   = _currentBalance < -0.005m ? Math.Abs(_currentBalance).ToString("N2") : _currentBalance.ToString("N2");
            rows.Add(new[] { "", "", "", "", label, "", val });

            // The period appears in the title only when both ends were set; the stored UTC bounds
            // are shown as local days, and the end bound, one tick before the next local midnight,
            // prints as the chosen day.
            var title = _fromDate.HasValue && _toDate.HasValue
                ? $"{_customerDisplayName} · {_fromDate.Value.ToLocalTime():yyyy-MM-dd} to {_toDate.Value.ToLocalTime():yyyy-MM-dd}"
                : _customerDisplayName;

            
            await AccountingReportEmailHelper.SendAsync(
                this, "Customer Account Lookup", "CustomerAccount_" + _customerCode, title, headers, rows).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Email Customer Account", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ── Debtor enquiry PDF ────────────────────────────────────────────────────

    private byte[] BuildDebtorEnquiryPdf(string companyName, string description)
    {
        // Debtor enquiry: Invoices and their payments/credit notes grouped together
        var invoices = _loadedRows
            .Where(r => r.IsInvoice)
            .ToList();

        // Every row that is not an invoice, credit notes included, is matched to invoices by
        // AllocatedInvoiceNumber and drawn with the Payment label.
        var paymentsAndCredits = _loadedRows
            .Where(r => !r.IsInvoice)
            .ToList();

        // The document is disposed once its bytes have been saved to memory below.
        using var doc = new PdfDocument();

        var fontTitle = new XFont("Arial", 14, XFontStyle.Bold);
        var fontBold = new XFont("Arial", 8, XFontStyle.Bold);
        var fontReg = new XFont("Arial", 8, XFontStyle.Regular);
        var fontSmall = new XFont("Arial", 7, XFontStyle.Regular);
        var colBlack = XColors.Black;
        var colGrey = XColor.FromArgb(100, 100, 100);
        var colLineGrey = XColor.FromArgb(200, 200, 200);
        var colHeaderBg = XColor.FromArgb(230, 235, 245);
        var colBalBg = XColor.FromArgb(245, 245, 245);

        // Left edges and widths of the eight columns in points, paired by index with colH and
        // colAlign, so all four arrays must stay the same length; for example Description starts
        // at 325 and its width of 235 ends it at 560, where Amount begins.
        double[] colX = { 30, 60, 130, 190, 245, 325, 560, 645 };
        double[] colW = { 30, 70, 60, 55, 80, 235, 85, 90 };
        var colH = new[] { "Line", "Doc No", "Entry", "Date", "Inv No", "Description", "Amount", "Balance" };
        var colAlign = new[]
        {
            XStringFormats.CenterLeft, XStringFormats.CenterLeft,
            XStringFormats.CenterLeft, XStringFormats.CenterLeft,
            XStringFormats.CenterLeft, XStringFormats.CenterLeft,
            XStringFormats.CenterRight, XStringFormats.CenterRight
        };

        // Shared drawing state captured by the local functions: y is the vertical cursor in points
        // from the top of the current page, and pageNo is the number of the next page to create.
        PdfPage? page = null;
        XGraphics? gfx = null;
        double y = 0;
        var pageNo = 1;

        // Adds an A4 landscape page (842 x 595 points) and draws the title, print time, period and
        // page number. The first page also gets account and balance lines, later pages a
        // "continued" line, and every page gets the column header band. It leaves y just below the
        // header.
        void NewPage()
        {
            page = doc.AddPage();
            page.Width = 842;
            page.Height = 595;
            gfx = XGraphics.FromPdfPage(page);
            y = 20;

            gfx.DrawString(companyName.ToUpperInvariant(), fontTitle, new XSolidBrush(colBlack),
                new XRect(30, y, 782, 18), XStringFormats.Center);
            y += 20;

            var dateRange = _fromDate.HasValue && _toDate.HasValue
                ? $"DEBTOR ACCOUNT ENQUIRY  {_fromDate.Value.ToLocalTime():dd/MM/yyyy} TO {_toDate.Value.ToLocalTime():dd/MM/yyyy}"
                : "DEBTOR ACCOUNT ENQUIRY — ALL PERIODS";

            gfx.DrawString(DateTime.Now.ToString("dd/MM/yyyy HH:mm"), fontSmall, new XSolidBrush(colGrey),
                new XRect(30, y, 391, 11), XStringFormats.CenterLeft);
            gfx.DrawString(dateRange, fontBold, new XSolidBrush(colBlack),
                new XRect(30, y, 782, 11), XStringFormats.Center);
            gfx.DrawString($"PAGE: {pageNo}", fontSmall, new XSolidBrush(colGrey),
                new XRect(30, y, 782, 11), XStringFormats.CenterRight);
            y += 16;

            // pageNo is incremented at the end of NewPage, so only the first call draws the
            // account block.
            if (pageNo == 1)
            {
                DrawInfoLine("ACCOUNT:", _customerDisplayName);
                if (_currentBalance < -0.005m)
                    DrawInfoLine("OWED TO CUSTOMER:", $"R {Math.Abs(_currentBalance):N2}");
                else
                    DrawInfoLine("CURRENT BALANCE:", $"R {_currentBalance:N2}");
                y += 6;
            }
            else
            {
                gfx.DrawString($"ACCOUNT: {_customerDisplayName}  (continued)", fontBold, new XSolidBrush(colBlack),
                    new XRect(30, y, 782, 11), XStringFormats.CenterLeft);
                y += 14;
            }

            gfx.DrawRectangle(new XSolidBrush(colHeaderBg), new XRect(30, y, 782, 14));
            for (var i = 0; i < colH.Length; i++)
                gfx.DrawString(colH[i], fontBold, new XSolidBrush(colBlack),
                    new XRect(colX[i] + 1, y + 1, colW[i] - 2, 12), colAlign[i]);
            y += 15;
            gfx.DrawLine(new XPen(colLineGrey, 0.5), 30, y, 812, y);
            y += 1;
            pageNo++;
        }

        // Label in a 160-point column starting at x 30, value starting at x 190; each call moves y
        // down one 11-point line.
        void DrawInfoLine(string label, string value)
        {
            gfx!.DrawString(label, fontBold, new XSolidBrush(colBlack), new XRect(30, y, 160, 11), XStringFormats.CenterLeft);
            gfx.DrawString(value, fontReg, new XSolidBrush(colBlack), new XRect(190, y, 300, 11), XStringFormats.CenterLeft);
            y += 11;
        }

        void DrawRow(string line, string docNo, string entry, string date, string invNo,
                     string desc, string amount, string balance, bool bold, bool isBalRow)
        {
            // Rows start a new page once y passes 555, leaving 40 points of the 595-point page for
            // a 12-point row and the bottom margin.
            if (y > 555) NewPage();
            if (isBalRow)
                gfx!.DrawRectangle(new XSolidBrush(colBalBg), new XRect(30, y, 782, 12));
            var font = bold ? fontBold : fontReg;
            var cells = new[] { line, docNo, entry, date, invNo, desc, amount, balance };
            for (var i = 0; i < cells.Length; i++)
                gfx!.DrawString(cells[i], font, new XSolidBrush(colBlack),
                    new XRect(colX[i] + 1, y + 1, colW[i] - 2, 12), colAlign[i]);
            y += 12;
            gfx!.DrawLine(new XPen(XColor.FromArgb(235, 235, 235), 0.3), 30, y, 812, y);
        }

        // The first page is created before any row is drawn, because gfx is null until NewPage
        // runs.
        NewPage();

        // PDF line numbers are counted in the grouped drawing order and are unrelated to
        // RowVM.LineNo; invoice balance rows get no number.
        var lineNo = 1;

        // Track which payments and credit notes have been displayed
        var usedPayments = new HashSet<int>();

        // Display each invoice followed by its payments and credit notes
        foreach (var inv in invoices)
        {
            // Display invoice row
            DrawRow(lineNo++.ToString(), inv.DocNo, "Invoice", inv.Date, inv.InvoiceNumber,
                    description, $"R {inv.Amount:N2}", $"R {inv.Balance:N2}", false, false);

            // Find payments allocated to this invoice
            var relatedPayments = paymentsAndCredits
                .Where(p => !usedPayments.Contains(p.LineNo) 
                         && !string.IsNullOrWhiteSpace(p.AllocatedInvoiceNumber) 
                         && !string.IsNullOrWhiteSpace(inv.InvoiceNumber)
                         && string.Equals(p.AllocatedInvoiceNumber, inv.InvoiceNumber, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Display related payments
            var invoiceBalance = inv.Amount;
            // Matched rows are recorded so the trailing loop does not print them a second time.
            foreach (var pay in relatedPayments)
            {
                usedPayments.Add(pay.LineNo);
                invoiceBalance += pay.Amount;
                DrawRow(lineNo++.ToString(), pay.DocNo, "Payment", pay.Date, string.Empty,
                        description, $"R {pay.Amount:N2}", $"R {pay.Balance:N2}", false, false);
            }

            // Display invoice balance (after all payments)
            DrawRow(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                    "Invoice Balance", string.Empty, $"R {invoiceBalance:N2}", true, true);
        }

        // Display any unmatched payments after all invoices
        foreach (var pay in paymentsAndCredits.Where(p => !usedPayments.Contains(p.LineNo)))
        {
            // Leftover non-invoice rows keep their ledger order.
            DrawRow(lineNo++.ToString(), pay.DocNo, "Payment", pay.Date, string.Empty,
                    description, $"R {pay.Amount:N2}", $"R {pay.Balance:N2}", false, false);
        }

        // The closing summary is drawn on whatever page the last row ended on.
        y += 4;
        gfx.DrawLine(new XPen(colLineGrey, 0.5), 30, y, 812, y);
        y += 4;

        var summaryLabel = _currentBalance < -0.005m ? "OWED TO CUSTOMER:" : "CLOSING BALANCE:";
        var summaryVal = _currentBalance < -0.005m ? $"R {Math.Abs(_currentBalance):N2}" : $"R {_currentBalance:N2}";
        // The label is right-aligned in the 130 points just left of the Amount column, and the
        // value sits in the Balance column.
        gfx.DrawString(summaryLabel, fontBold, new XSolidBrush(colBlack),
            new XRect(colX[6] - 130, y, 130, 12), XStringFormats.CenterRight);
        gfx.DrawString(summaryVal, fontBold, new XSolidBrush(colBlack),
            new XRect(colX[7] + 1, y, colW[7] - 2, 12), XStringFormats.CenterRight);

        // Save with false leaves the memory stream open so ToArray can still read it.
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private async Task OpenInvoiceAsync(string invoiceNumber)
    {
        // The number is trimmed and upper-cased; an empty value opens no window.
        var number = (invoiceNumber ?? string.Empty).Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(number)) return;

        // After the window is shown, an empty dispatcher call is awaited so work already queued on
        // the window's dispatcher can run before its visual tree is searched.
        var win = App.InvoiceWindowFactory(this);
        win.Show();
        await win.Dispatcher.InvokeAsync(() => { });

        // Searches for the first descendant whose runtime type name is InvoiceView; if none is
        // found the window stays open without an invoice loaded.
        var view = FindVisualChildByTypeName(win, "InvoiceView");
        if (view is null) return;

        // Writes the number into the view's TextBox by reflection, then calls its non-public
        // parameterless reload method; if that method is absent nothing more happens.
        SetTextBoxFieldValue(view, "txtDocumentNumber", number);

        var mi = view.GetType().GetMethod("ReloadInvoiceByDocumentNumberAsync",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        // Awaiting the returned Task lets a reload failure reach the double-click handler's error
        // box.
        if (mi?.Invoke(view, null) is Task task)
            await task.ConfigureAwait(true);
    }

    /// <summary>
    /// A number already in the reference wins; a null or empty GUID returns an empty string without
    /// a query. Otherwise a new scope's DbContext runs a read-only query for the invoice's number,
    /// one query per call, and a missing invoice gives an empty string.
    /// </summary>
    private static async Task<string> ResolveInvoiceNumberAsync(Guid? invoiceId, string? reference)
    {
        var invoiceNumber = ExtractInvoiceNumber(reference);
        if (!string.IsNullOrWhiteSpace(invoiceNumber)) return invoiceNumber;
        if (!invoiceId.HasValue || invoiceId.Value == Guid.Empty) return string.Empty;

        using var scope = App.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();
        var number = await db.Invoices.AsNoTracking()
            .Where(x => x.Id == invoiceId.Value)
            .Select(x => x.InvoiceNumber)
            .FirstOrDefaultAsync().ConfigureAwait(true);

        return (number ?? string.Empty).Trim();
    }

    /// <summary>
    /// The reference is read as '|'-separated segments, and the first segment starting with INV: or
    /// INVOICE: (ignoring case) gives the trimmed remainder; "SALE:x|INV: A12 " yields "A12". The
    /// result is not checked, so a GUID after INV: is returned as text.
    /// </summary>
    private static string ExtractInvoiceNumber(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference)) return string.Empty;
        foreach (var segment in reference.Split('|'))
        {
            var p = segment.Trim();
            if (p.StartsWith("INV:", StringComparison.OrdinalIgnoreCase))
                return p[("INV:".Length)..].Trim();
            if (p.StartsWith("INVOICE:", StringComparison.OrdinalIgnoreCase))
                return p[("INVOICE:".Length)..].Trim();
        }
        return string.Empty;
    }

    /// <summary>
    /// Only SALE: and INV: segments whose remainder parses as a GUID count; a segment that does not
    /// parse is skipped and the scan goes on to later segments.
    /// </summary>
    private static Guid? ExtractInvoiceId(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference)) return null;
        foreach (var segment in reference.Split('|'))
        {
            var p = segment.Trim();
            if (p.StartsWith("SALE:", StringComparison.OrdinalIgnoreCase) &&
                Guid.TryParse(p[("SALE:".Length)..].Trim(), out var s)) return s;
            if (p.StartsWith("INV:", StringComparison.OrdinalIgnoreCase) &&
                Guid.TryParse(p[("INV:".Length)..].Trim(), out var i)) return i;
        }
        return null;
    }

    /// <summary>
    /// A row is a credit note if its journal number starts with "CN-" or "CRN", or its reference
    /// starts with "CN|" or contains "CRN|" anywhere, all ignoring case.
    /// </summary>
    private static bool IsCreditNote(string? journalNumber, string? reference)
    {
        if (!string.IsNullOrWhiteSpace(journalNumber)
            && (journalNumber.StartsWith("CN-", StringComparison.OrdinalIgnoreCase) ||
                journalNumber.StartsWith("CRN",  StringComparison.OrdinalIgnoreCase)))
            return true;
        if (!string.IsNullOrWhiteSpace(reference)
            && (reference.StartsWith("CN|", StringComparison.OrdinalIgnoreCase) ||
                reference.Contains("CRN|", StringComparison.OrdinalIgnoreCase)))
            return true;
        return false;
    }

    /// <summary>
    /// Only the date part is kept and read as local midnight, then converted to UTC; at UTC+2, day
    /// D gives 22:00 UTC on the day before D.
    /// </summary>
    private static DateTime ToUtcInclusiveStart(DateTime localCalendarDate)
    {
        var startLocal = DateTime.SpecifyKind(localCalendarDate.Date, DateTimeKind.Local);
        return startLocal.ToUniversalTime();
    }

    private static DateTime ToUtcInclusiveEnd(DateTime localCalendarDate)
    {
        // End of selected day (inclusive), expressed as UTC, using local day boundaries.
        var nextLocalMidnight = DateTime.SpecifyKind(localCalendarDate.Date.AddDays(1), DateTimeKind.Local);
        // At UTC+2, day D ends at 21:59:59.9999999 UTC on D, so the range pairs with the start
        // bound without losing or overlapping any instant.
        var endLocal = nextLocalMidnight.ToUniversalTime().AddTicks(-1);
        return endLocal;
    }
    
    /// <summary>
    /// One entry per ledger row in ledger order. LineNo runs from 1 and serves as the key in the
    /// grouping code's used-row sets. Amount is debit minus credit, Balance the running balance
    /// after the row, and Date is already local text.
    /// </summary>
    private sealed class RowVM
    {
        public int LineNo { get; set; }
        public string DocNo { get; set; } = string.Empty;
        public string Entry { get; set; } = string.Empty;
        public string Date { get; set; } = string.Empty;
        public string InvoiceNumber { get; set; } = string.Empty;
        public string AllocatedInvoiceNumber { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Reference { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public decimal Balance { get; set; }
        public bool IsInvoice { get; set; }
        public bool IsCreditNote { get; set; }
        public Guid? InvoiceId { get; set; }
    }

    /// <summary>
    /// Grid-bound row with every value preformatted as text; IsBold and IsBalance are set together
    /// and only on invoice balance rows.
    /// </summary>
    private sealed class DisplayRow
    {
        public string DocNo { get; set; } = string.Empty;
        public string Entry { get; set; } = string.Empty;
        public string Date { get; set; } = string.Empty;
        public string InvNo { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Amount { get; set; } = string.Empty;
        public string Balance { get; set; } = string.Empty;
        public bool IsBold { get; set; }
        public bool IsBalance { get; set; }
    }

    /// <summary>
    /// A field of the given name is tried first, then a property, public or not; if neither holds a
    /// TextBox nothing changes.
    /// </summary>
    private static void SetTextBoxFieldValue(object target, string fieldName, string value)
    {
        if (target.GetType().GetField(fieldName,
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(target)
            is TextBox field) { field.Text = value; return; }

        if (target.GetType().GetProperty(fieldName,
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(target)
            is TextBox prop) prop.Text = value;
    }

    /// <summary>
    /// The starting element itself is checked first; a null start, or reaching the root without a
    /// match, returns null.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T match) return match;
            child = System.Windows.Media.VisualTreeHelper.GetParent(child);
        }
        return null;
    }

    /// <summary>
    /// Depth-first search in child order comparing simple type names ignoring case; the first match
    /// wins and the parent itself is never tested.
    /// </summary>
    private static DependencyObject? FindVisualChildByTypeName(DependencyObject parent, string typeName)
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child.GetType().Name.Equals(typeName, StringComparison.OrdinalIgnoreCase)) return child;
            var nested = FindVisualChildByTypeName(child, typeName);
            if (nested is not null) return nested;
        }
        return null;
    }
}
