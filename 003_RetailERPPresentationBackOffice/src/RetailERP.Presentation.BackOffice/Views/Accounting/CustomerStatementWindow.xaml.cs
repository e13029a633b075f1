/*
 * Loads one customer's accounts-receivable ledger for an optional local date range, turns each
 * ledger row into a grid row, and keeps the raw result so it can be printed or emailed later. The
 * load handler checks permission, validates the customer code and dates, converts the picked
 * calendar days to UTC bounds, calls the ledger use case, and then classifies every row by text
 * patterns in its journal number and reference. The classification helpers share ExtractSegment,
 * which pulls "KEY:value" tokens delimited by '|'. Print and email read only the cached _last*
 * fields, so they need a successful load first. Credit-note descriptions may run one database
 * query per row to turn an invoice GUID into its invoice number.
 */
namespace RetailERP.Presentation.BackOffice.Views.Accounting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.DependencyInjection;
    using RetailERP.Application.UseCases.Accounting;
    using RetailERP.Infrastructure.Persistence.Entities.Sales;
    using RetailERP.Application.Security;
    using RetailERP.Presentation.BackOffice.Printing;
    using RetailERP.Presentation.BackOffice.Security;
    using RetailERP.Presentation.BackOffice.Services;
    using RetailERP.Presentation.BackOffice.Views.Shared;

    public partial class CustomerStatementWindow
    {
        /// <summary>
        /// Ledger use case injected through the constructor, which rejects null.
        /// </summary>
        private readonly GetCustomerAccountsReceivableLedger _ledger;

        /// <summary>
        /// Raw rows of the most recent load that returned, null until then. Print and email use
        /// these rather than the grid's display rows. They are set only after ExecuteAsync returns,
        /// so a failed load keeps the previous result.
        /// </summary>
        private IReadOnlyList<GetCustomerAccountsReceivableLedger.Row>? _lastRows;
        /// <summary>
        /// UTC bounds used for the cached load; null means that side of the range was left open.
        /// </summary>
        private DateTime? _lastFromUtc;
        private DateTime? _lastToUtc;
        /// <summary>
        /// Empty until the first load returns.
        /// </summary>
        private string _lastCustomerCode = string.Empty;

        public CustomerStatementWindow(GetCustomerAccountsReceivableLedger ledger)
        {
            this._ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
            this.InitializeComponent();
            // Enter anywhere in the window runs a load and F2 opens the customer search.
            this.KeyDown += CustomerStatementWindow_KeyDown;
            Loaded += CustomerStatementWindow_Loaded;
        }

        /// <summary>
        /// Closes the window as soon as it is shown when the current user lacks the statement
        /// permission; the load handler repeats the same check.
        /// </summary>
        private void CustomerStatementWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (!EnsureCustomerStatementPermission())
            {
                Close();
            }
        }

        /// <summary>
        /// Enter calls the click handler directly with a new RoutedEventArgs, so it goes through
        /// the same permission check and validation as the button.
        /// </summary>
        private void CustomerStatementWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                e.Handled = true;
                OpenCustomerSearch();
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                BtnLoad_Click(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// The dialog is seeded with the current text, and the box changes only when the dialog
        /// returns true with the Select action and a customer.
        /// </summary>
        private void OpenCustomerSearch()
        {
            try
            {
                var searchText = (CustomerCodeTextBox.Text ?? string.Empty).Trim();
                var dialog = new AccountSearchDialog(searchText);

                if (dialog.ShowDialog() == true
                    && dialog.Action == AccountSearchAction.Select
                    && dialog.SelectedCustomer != null)
                {
                    // The selected customer is read by reflection, trying CustomerCode, then Code,
                    // then Account. The first non-null value wins even if it is blank, and a blank
                    // value leaves the box unchanged.
                    var code = GetString(dialog.SelectedCustomer, "CustomerCode")
                               ?? GetString(dialog.SelectedCustomer, "Code")
                               ?? GetString(dialog.SelectedCustomer, "Account");
                    if (!string.IsNullOrWhiteSpace(code))
                        CustomerCodeTextBox.Text = code.Trim();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Customer Search Failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns null when the property is missing, its value is null, or the getter throws.
        /// ToString lets non-string properties work as well.
        /// </summary>
        private static string? GetString(object obj, string prop)
        {
            try { return obj.GetType().GetProperty(prop)?.GetValue(obj)?.ToString(); }
            catch { return null; }
        }

        /// <summary>
        /// Because this is an async void handler, any exception that escaped would not reach a
        /// caller; the catch below handles all of them and shows the message.
        /// </summary>
        private async void BtnLoad_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!EnsureCustomerStatementPermission())
                {
                    return;
                }

                // Finally re-enables only Load. Print is switched back on only when a load returns
                // rows, so it stays off after a validation return or a failure.
                BtnLoad.IsEnabled = false;
                BtnPrint.IsEnabled = false;

                // ---- Validation ----
                var customerCode = (CustomerCodeTextBox.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(customerCode))
                {
                    MessageBox.Show(this, "Customer code is required.", "Validation",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Reads the accounts-receivable GL code from GlAccountService and falls back to
                // "1200" if that lookup throws.
                var arGlCode = ResolveGlCode(s => s.AccountsReceivable, fallback: "1200");

                DateTime? fromUtc = null;
                DateTime? toUtc = null;

                // For a picked day D the range runs from local midnight of D to one tick before
                // local midnight of D+1. At UTC+2 that is 22:00 UTC on the previous day through
                // 21:59:59.9999999 UTC on D.
                if (FromDatePicker.SelectedDate is { } fromLocal)
                    fromUtc = ToUtcInclusiveStart(fromLocal);

                if (ToDatePicker.SelectedDate is { } toLocal)
                    toUtc = ToUtcInclusiveEnd(toLocal);

                // Checked only when both ends are set. The same day for both passes, because its
                // start is earlier than its end.
                if (fromUtc.HasValue && toUtc.HasValue && fromUtc.Value > toUtc.Value)
                {
                    MessageBox.Show(this, "From date cannot be later than To date.", "Validation",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // ---- Execute ----
                StatusText.Text = "Loading statement…";

                // The load cannot be cancelled. ConfigureAwait(true) resumes on the UI thread,
                // which the following lines need because they update controls.
                var rows = await _ledger.ExecuteAsync(
                    customerCode,
                    arGlCode,
                    fromUtc,
                    toUtc,
                    CancellationToken.None).ConfigureAwait(true);

                _lastRows = rows;
                _lastFromUtc = fromUtc;
                _lastToUtc = toUtc;
                _lastCustomerCode = customerCode;

                // ---- Project into view model ----
                var displayRows = new List<StatementRow>(rows.Count);

                // A debit always fills Invoice. A credit goes to CreditNote when IsCreditNote
                // matches, otherwise to Receipt. Example: Debit 0, Credit 250 and journal "CN-17"
                // give CreditNote 250 with Invoice and Receipt null. Zero or negative amounts
                // become null. Descriptions are awaited one row at a time, so each credit note
                // that references an invoice GUID waits on its own query.
                foreach (var r in rows)
                {
                    var isCreditNote = IsCreditNote(r.JournalNumber, r.Reference);
                    var invoiceAmount = r.Debit > 0m ? r.Debit : 0m;
                    var creditNoteAmount = isCreditNote && r.Credit > 0m ? r.Credit : 0m;
                    var receiptAmount = !isCreditNote && r.Credit > 0m ? r.Credit : 0m;

                    displayRows.Add(new StatementRow
                    {
                        Date = r.PostedUtc.ToLocalTime().ToString("dd MMM yyyy",
                                   System.Globalization.CultureInfo.InvariantCulture),
                        TransactionType = TranslateType(r.JournalNumber, r.Reference),
                        DocumentRef = ExtractDocumentRef(r.JournalNumber, r.Reference),
                        Description = await BuildStatementDescriptionAsync(r.JournalNumber, r.Reference)
                                      .ConfigureAwait(true),
                        Invoice = invoiceAmount > 0m ? invoiceAmount : null,
                        CreditNote = creditNoteAmount > 0m ? creditNoteAmount : null,
                        Receipt = receiptAmount > 0m ? receiptAmount : null,
                        RunningBalance = r.RunningBalance
                    });
                }

                // The grid gets display rows only; the raw rows stay in _lastRows.
                Grid.ItemsSource = displayRows;

                if (displayRows.Count == 0)
                {
                    StatusText.Text =
                        $"No transactions found for customer {customerCode}.";
                }
                else
                {
                    // The outstanding balance is the RunningBalance of the last row as returned,
                    // not a sum of the amount columns. It is formatted with N2 in the current
                    // culture behind a fixed "R" prefix.
                    var closingBalance = rows[^1].RunningBalance;
                    StatusText.Text =
                        $"{displayRows.Count} transaction(s) loaded for {customerCode}.  " +
                        $"Outstanding balance: R {closingBalance:N2}";
                    BtnPrint.IsEnabled = true;
                    BtnEmail.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                // The grid is cleared and the full exception text goes to the status bar, but the
                // _last* fields from an earlier load are kept, so Print and Email still produce
                // that earlier statement.
                Grid.ItemsSource = null;
                StatusText.Text = ex.ToString();
                MessageBox.Show(this, ex.Message, "Load failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnLoad.IsEnabled = true;
            }
        }

        /// <summary>
        /// Prints the cached rows and range. The UTC bounds go back through local time to dates,
        /// and the end bound, one tick before the next local midnight, maps back to the picked day.
        /// </summary>
        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            if (_lastRows == null || _lastRows.Count == 0)
            {
                MessageBox.Show(this, "Load the statement first before printing.",
                    "Print", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            CustomerStatementPrinter.PrintDirect(_lastCustomerCode, _lastRows, _lastFromUtc?.ToLocalTime().Date, _lastToUtc?.ToLocalTime().Date);
        }

        /// <summary>
        /// Builds the statement payload from the cache and then hands it to the email UI. A failure
        /// in either step is shown in a message box.
        /// </summary>
        private async void BtnEmail_Click(object sender, RoutedEventArgs e)
        {
            if (_lastRows == null || _lastRows.Count == 0)
            {
                MessageBox.Show(this, "Load the statement first before emailing.",
                    "Email", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var payload = await DocumentEmailExport.BuildCustomerStatementAsync(
                        _lastCustomerCode,
                        _lastRows,
                        _lastFromUtc?.ToLocalTime().Date,
                        _lastToUtc?.ToLocalTime().Date)
                    .ConfigureAwait(true);

                await DocumentEmailUi.SendAsync(this, payload).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Email Statement", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ------------------------------------------------------------------ //
        //  View model                                                         //
        // ------------------------------------------------------------------ //

        private sealed class StatementRow
        {
            /// <summary>Invoice debit amount (null when row is a receipt).</summary>
            public decimal? Invoice { get; init; }

            /// <summary>Credit-note credit amount (null when row is not a credit note).</summary>
            public decimal? CreditNote { get; init; }

            /// <summary>Receipt credit amount (null when row is an invoice).</summary>
            public decimal? Receipt { get; init; }

            /// <summary>
            /// Copied from the ledger row for every line, unlike the three nullable amount columns.
            /// </summary>
            public decimal RunningBalance { get; init; }

            /// <summary>
            /// Holds text already formatted as day, abbreviated month and four-digit year in
            /// invariant culture from the local posting time.
            /// </summary>
            public string Date { get; init; } = string.Empty;

            public string TransactionType { get; init; } = string.Empty;

            public string DocumentRef { get; init; } = string.Empty;

            public string Description { get; init; } = string.Empty;
        }

        // ------------------------------------------------------------------ //
        //  Helpers                                                            //
        // ------------------------------------------------------------------ //

        private static bool IsCreditNote(string? journalNumber, string? reference)
        {
            // A journal number starting with "CN-" or "CRN" counts as a credit note. So does a
            // reference that starts with "CN|" or contains "CRN|" anywhere. All tests ignore case.
            if (!string.IsNullOrWhiteSpace(journalNumber)
                && (journalNumber.StartsWith("CN-", StringComparison.OrdinalIgnoreCase)
                    || journalNumber.StartsWith("CRN", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(reference)
                   && (reference.StartsWith("CN|", StringComparison.OrdinalIgnoreCase)
                       || reference.Contains("CRN|", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The first match wins: credit note, then journal-number prefixes, then reference tokens,
        /// and "Transaction" otherwise. Example: journal "JRNL-9" with reference "SALE|..." gives
        /// "Journal Adjustment", because the journal number is checked before the reference.
        /// </summary>
        private static string TranslateType(string? journalNumber, string? reference)
        {
            if (IsCreditNote(journalNumber, reference))
                return "Credit Note";

            if (!string.IsNullOrWhiteSpace(journalNumber))
            {
                if (journalNumber.StartsWith("INV", StringComparison.OrdinalIgnoreCase))
                    return "Invoice";
                if (journalNumber.StartsWith("REC", StringComparison.OrdinalIgnoreCase)
                    || journalNumber.StartsWith("RCPT", StringComparison.OrdinalIgnoreCase))
                    return "Receipt";
                if (journalNumber.StartsWith("SALE", StringComparison.OrdinalIgnoreCase))
                    return "Invoice";
                if (journalNumber.StartsWith("JRNL", StringComparison.OrdinalIgnoreCase))
                    return "Journal Adjustment";
            }

            if (!string.IsNullOrWhiteSpace(reference))
            {
                if (reference.Contains("SALE|", StringComparison.OrdinalIgnoreCase)) return "Invoice";
                if (reference.Contains("REC|", StringComparison.OrdinalIgnoreCase)
                    || reference.Contains("RCPT:", StringComparison.OrdinalIgnoreCase)) return "Receipt";
            }

            return "Transaction";
        }

        /// <summary>
        /// GUID-valued tokens are skipped so internal ids never appear; the code falls through to
        /// the invoice token, then the receipt token, then the journal number. Example: reference
        /// "INV:INV-1001|METHOD:Card" with no credit-note marker gives "INV-1001". The journal
        /// number is trimmed in the credit-note branch but not in the final fallback.
        /// </summary>
        private static string ExtractDocumentRef(string? journalNumber, string? reference)
        {
            if (IsCreditNote(journalNumber, reference))
            {
                if (!string.IsNullOrWhiteSpace(journalNumber))
                    return journalNumber.Trim();

                var creditNoteRef = ExtractSegment(reference, "CN:", '|');
                if (!string.IsNullOrWhiteSpace(creditNoteRef) && !Guid.TryParse(creditNoteRef, out _))
                    return creditNoteRef;
            }

            var invoiceRef = ExtractSegment(reference, "INV:", '|');
            if (!string.IsNullOrWhiteSpace(invoiceRef) && !Guid.TryParse(invoiceRef, out _))
                return invoiceRef;

            // Unlike the invoice and credit-note tokens, a receipt token is returned even if it is
            // a GUID.
            var receiptRef = ExtractSegment(reference, "RCPT:", '|') ??
                             ExtractSegment(reference, "REC:", '|');
            if (!string.IsNullOrWhiteSpace(receiptRef))
                return receiptRef;

            if (!string.IsNullOrWhiteSpace(journalNumber))
                return journalNumber;

            return string.Empty;
        }

        /// <summary>
        /// Non-credit rows get "Paid via X" from a METHOD token, whatever their type, or empty text
        /// when there is none.
        /// </summary>
        private static string ExtractDescription(string? journalNumber, string? reference)
        {
            if (IsCreditNote(journalNumber, reference))
                return "Customer credit note";

            var method = ExtractSegment(reference, "METHOD:", '|');
            return !string.IsNullOrWhiteSpace(method) ? $"Paid via {method}" : string.Empty;
        }

        /// <summary>
        /// Credit notes try to name the invoice they were raised against, and other rows use the
        /// synchronous ExtractDescription.
        /// </summary>
        private static async Task<string> BuildStatementDescriptionAsync(string? journalNumber, string? reference)
        {
            if (IsCreditNote(journalNumber, reference))
            {
                var originalInvoiceNumber = await ResolveOriginalInvoiceNumberAsync(reference).ConfigureAwait(true);
                return string.IsNullOrWhiteSpace(originalInvoiceNumber)
                    ? "Customer credit note"
                    : $"Credit note against {originalInvoiceNumber}";
            }

            return ExtractDescription(journalNumber, reference);
        }

        /// <summary>
        /// Gives one of three results. With no INV token it returns empty. A token that is not a
        /// GUID is returned as it stands. A GUID is looked up, and a missing invoice or any failure
        /// gives empty, so the caller falls back to "Customer credit note".
        /// </summary>
        private static async Task<string> ResolveOriginalInvoiceNumberAsync(string? reference)
        {
            var invoiceIdToken = ExtractSegment(reference, "INV:", '|');
            if (string.IsNullOrWhiteSpace(invoiceIdToken))
                return string.Empty;

            if (!Guid.TryParse(invoiceIdToken, out var invoiceId))
                return invoiceIdToken;

            try
            {
                // A new scope per call limits the DbContext to this one query and disposes it when
                // the method returns. The query is read-only, so it skips change tracking.
                using var scope = App.Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<RetailERP.Infrastructure.Persistence.RetailErpDbContext>();
                var invoiceNumber = await db.Invoices
                    .AsNoTracking()
                    .Where(x => x.Id == invoiceId)
                    .Select(x => x.InvoiceNumber)
                    .FirstOrDefaultAsync()
                    .ConfigureAwait(true);

                return string.IsNullOrWhiteSpace(invoiceNumber) ? string.Empty : invoiceNumber.Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Date drops the time and SpecifyKind marks it Local, so ToUniversalTime converts it using
        /// the machine's time zone.
        /// </summary>
        private static DateTime ToUtcInclusiveStart(DateTime localCalendarDate)
        {
            var localStart = DateTime.SpecifyKind(localCalendarDate.Date, DateTimeKind.Local);
            return localStart.ToUniversalTime();
        }

        /// <summary>
        /// The end is worked out from the next day's local midnight, so days of 23 or 25 hours
        /// around a clock change are still covered in full.
        /// </summary>
        private static DateTime ToUtcInclusiveEnd(DateTime localCalendarDate)
        {
            var localNextDayStart = DateTime.SpecifyKind(localCalendarDate.Date.AddDays(1), DateTimeKind.Local);
            return localNextDayStart.ToUniversalTime().AddTicks(-1);
        }

        /// <summary>
        /// Finds the first case-insensitive occurrence of the prefix anywhere in the string. The
        /// value runs to the next delimiter or to the end and is trimmed, and a blank value gives
        /// null. Example: ("A|RCPT: R-9 |X", "RCPT:", '|') gives "R-9".
        /// </summary>
        private static string? ExtractSegment(string? source, string prefix, char delimiter)
        {
            if (string.IsNullOrWhiteSpace(source))
                return null;

            var idx = source.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                return null;

            var start = idx + prefix.Length;
            var end = source.IndexOf(delimiter, start);
            var value = end >= 0 ? source[start..end] : source[start..];

            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private bool EnsureCustomerStatementPermission()
        {
            // The user context may be null when reading the session throws, and it is passed to
            // the evaluator as is.
            var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
            var user = ResolveCurrentUserContext();

            // Needs the "reporting.debtor_statements" permission. On a denial it shows a warning
            // and returns false, and the callers either close the window or stop the load.
            if (evaluator.Can(user, "reporting.debtor_statements"))
                return true;

            MessageBox.Show(
                this,
                "You do not have permission to access Customer Statements.",
                "Customer Statements",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return false;
        }

        private static UserContext? ResolveCurrentUserContext()
        {
            try
            {
                // Any exception while reading the session becomes null.
                return CurrentUserSession.Current;
            }
            catch
            {
                return null;
            }
        }

        private static string ResolveGlCode(Func<GlAccountService, string> selector, string fallback)
        {
            // Any exception, including one from GlAccountService.Current, gives the fallback code.
            try { return selector(GlAccountService.Current); }
            catch { return fallback; }
        }
    }
}
