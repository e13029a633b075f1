/*
 * Builds a debtor reconciliation statement for one customer over a chosen date range. It reads
 * non-cancelled invoices, receipt allocations, posted credit notes and take-on journal entries
 * from the database and merges them into one date-ordered list. It works out an opening balance
 * from everything dated before the start date and fills a running balance down the list. It then
 * shows the rows in a grid, with summary totals and an outstanding amount. A customer must be
 * picked before anything loads, and printing and emailing read the rows and summary text left by
 * the last successful load.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Accounting;
using RetailERP.Presentation.BackOffice.Help;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Views.Sales;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class DebtorAccountReconWindow : Window
{
    /// <summary>
    /// Guid.Empty means no customer has been picked yet; LoadAsync shows a warning and returns
    /// until the select handler sets this field.
    /// </summary>
    private Guid _selectedCustomerId = Guid.Empty;
    /// <summary>
    /// Used only for the print job title, the printed header and the email filter line.
    /// </summary>
    private string _selectedCustomerName = string.Empty;
    /// <summary>
    /// Holds the rows of the last successful load. Print and email both read this list, and both do
    /// nothing while it is empty.
    /// </summary>
    private List<ReconRow> _rows = new();

    /// <summary>
    /// One statement line. Balance is the only settable property because it can be filled only
    /// after every row is sorted into its final order.
    /// </summary>
    private sealed class ReconRow
    {
        public string DateText { get; init; } = string.Empty;
        public string EntryType { get; init; } = string.Empty;
        public string Number { get; init; } = string.Empty;
        public string? Reference { get; init; }
        public decimal Debit { get; init; }
        public decimal Credit { get; init; }
        public decimal Discount { get; init; }
        public decimal Balance { get; set; }
        public string Status { get; init; } = string.Empty;
        public DateTime SortDate { get; init; }

        /// <summary>
        /// A zero amount prints blank, so each row shows only the side it affects. Other amounts
        /// use invariant two-decimal text, e.g. 1234.5 becomes "1234.50".
        /// </summary>
        public string DebitText   => Debit   == 0 ? string.Empty : Debit.ToString("0.00",   CultureInfo.InvariantCulture);
        public string CreditText  => Credit  == 0 ? string.Empty : Credit.ToString("0.00",  CultureInfo.InvariantCulture);
        public string DiscountText => Discount == 0 ? string.Empty : Discount.ToString("0.00", CultureInfo.InvariantCulture);
        /// <summary>
        /// Balance is always shown, even when zero ("0.00"); a negative balance such as -12 prints
        /// as "-12.00".
        /// </summary>
        public string BalanceText => Balance.ToString("0.00", CultureInfo.InvariantCulture);
    }

    public DebtorAccountReconWindow()
    {
        InitializeComponent();
        HelpContextHelper.Attach(this, "debtors-account-recon");

        // The default range runs from 1 January of the current year to today.
        DpFrom.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
        DpTo.SelectedDate   = DateTime.Today;
    }

    private void BtnSelectCustomer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new CustomerSearchDialog { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // Cancelling, or closing the dialog without a selection, leaves the previous customer
            // and rows unchanged.
            if (dlg.ShowDialog() != true || dlg.SelectedCustomer is null) return;
            _selectedCustomerId   = dlg.SelectedCustomer.Id;
            _selectedCustomerName = dlg.SelectedCustomer.Name;
            TxtCustomer.Text = $"{dlg.SelectedCustomer.Code} — {dlg.SelectedCustomer.Name}";
            // The load is not awaited, so this catch covers only the dialog and the field updates.
            // LoadAsync reports its own query errors in its own catch.
            _ = LoadAsync();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Select Customer", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    /// <summary>
    /// Runs several queries on a fresh context, converts each record kind into ReconRow, sorts
    /// them, and adds the opening balance and running balance. It then writes the grid and the
    /// summary text blocks.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_selectedCustomerId == Guid.Empty)
        {
            MessageBox.Show(this, "Please select a customer first.", "Debtor Recon", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Print and Email are turned back on only after a successful load that returns rows. If a
        // load fails, they stay disabled, even though _rows still holds the earlier result.
        BtnLoad.IsEnabled  = false;
        BtnPrint.IsEnabled = false;
        BtnEmail.IsEnabled = false;

        // The picked day is tagged as UTC midnight with no time-zone shift; a cleared picker gives
        // null, and the queries then leave that side of the range open.
        DateTime? fromUtc = DpFrom.SelectedDate is { } f ? DateTime.SpecifyKind(f.Date, DateTimeKind.Utc) : null;
        // The end bound is the last tick of the picked day, D 23:59:59.9999999, so entries made on
        // the end day are included by the <= filters.
        DateTime? toUtc   = DpTo.SelectedDate   is { } t ? DateTime.SpecifyKind(t.Date.AddDays(1).AddTicks(-1), DateTimeKind.Utc) : null;

        try
        {
            var connectionString = ResolveConnectionString();
            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            // The context is disposed when the try block ends, so every query below must finish
            // before that point.
            await using var db = new RetailErpDbContext(options);

            // ── Raw invoices ──────────────────────────────────────────────────
            var invoicesQ = db.Invoices.AsNoTracking()
                .Where(i => i.CustomerId == _selectedCustomerId && i.Status != "Cancelled");
            if (fromUtc.HasValue) invoicesQ = invoicesQ.Where(i => i.InvoiceDate >= fromUtc.Value);
            if (toUtc.HasValue)   invoicesQ = invoicesQ.Where(i => i.InvoiceDate <= toUtc.Value);
            // Cancelled invoices are excluded here and again in the opening-balance query, so both
            // parts of the balance agree.
            var invoices = await invoicesQ.OrderBy(i => i.InvoiceDate).ToListAsync();

            // ── Raw allocations ───────────────────────────────────────────────
            var allocsQ = db.CustomerReceiptAllocations.AsNoTracking()
                .Where(r => r.CustomerId == _selectedCustomerId);
            if (fromUtc.HasValue) allocsQ = allocsQ.Where(r => r.ReceiptDateUtc >= fromUtc.Value);
            if (toUtc.HasValue)   allocsQ = allocsQ.Where(r => r.ReceiptDateUtc <= toUtc.Value);
            // Each allocation becomes its own receipt row, so a receipt split over several
            // invoices shows as several rows.
            var allocs = await allocsQ.OrderBy(r => r.ReceiptDateUtc).ToListAsync();

            // ── Credit notes ──────────────────────────────────────────────────
            var creditNotesQ = db.CustomerCreditNoteHeaders.AsNoTracking()
                .Where(cn => cn.CustomerId == _selectedCustomerId && cn.IsPosted);
            if (fromUtc.HasValue) creditNotesQ = creditNotesQ.Where(cn => cn.CreditNoteDate >= fromUtc.Value);
            if (toUtc.HasValue)   creditNotesQ = creditNotesQ.Where(cn => cn.CreditNoteDate <= toUtc.Value);
            // Only posted credit notes count, both here and in the opening balance.
            var creditNotes = await creditNotesQ.OrderBy(cn => cn.CreditNoteDate).ToListAsync();

            // Invoice numbers for credited invoices
            var creditedInvoiceIds = creditNotes
                .Where(cn => cn.OriginalInvoiceId.HasValue)
                .Select(cn => cn.OriginalInvoiceId!.Value)
                .Distinct()
                .ToList();

            // Maps a document id to the number shown in a credit note's Reference column. Invoice
            // numbers come from the database first, and take-on document numbers are added to the
            // same map below.
            Dictionary<Guid, string> creditedInvoiceNumbers;
            // Skips the database round trip when no credit note in range points at an invoice.
            if (creditedInvoiceIds.Count > 0)
            {
                creditedInvoiceNumbers = await db.Invoices.AsNoTracking()
                    .Where(i => creditedInvoiceIds.Contains(i.Id))
                    .ToDictionaryAsync(i => i.Id, i => i.InvoiceNumber);
            }
            else
            {
                creditedInvoiceNumbers = new Dictionary<Guid, string>();
            }

            // ── Take-on journals ──────────────────────────────────────────────
            var takeOnFilter        = TakeOnDocuments.CustomerFilter(_selectedCustomerId);
            // The reversal prefix is derived from the customer filter, and both prefixes are
            // matched so that take-ons and their reversals appear together.
            var takeOnReversalFilter = TakeOnDocuments.ToReversalFilter(takeOnFilter);

            var takeOnQ = db.JournalEntries.AsNoTracking()
                .Where(j => j.Reference.StartsWith(takeOnFilter) || j.Reference.StartsWith(takeOnReversalFilter));
            if (fromUtc.HasValue) takeOnQ = takeOnQ.Where(j => j.EntryDateUtc >= fromUtc.Value);
            if (toUtc.HasValue)   takeOnQ = takeOnQ.Where(j => j.EntryDateUtc <= toUtc.Value);
            var takeOns = await takeOnQ.OrderBy(j => j.EntryDateUtc)
                .Select(j => new { j.JournalNumber, j.EntryDateUtc, j.Reference, j.TotalDebit })
                .ToListAsync();

            // This lookup has no date filter and uses only the non-reversal prefix. A credit note
            // against a take-on document from any period can therefore still be labelled with that
            // document's number.
            var sourceRefRows = await db.JournalEntries.AsNoTracking()
                .Where(j => j.Reference.StartsWith(takeOnFilter))
                .Select(j => j.Reference)
                .ToListAsync();

            // Map source-ref → document number for compact labels.
            foreach (var r in sourceRefRows)
            {
                // Reversal references are skipped. If two references share a DocumentId, the later
                // one in the result overwrites the earlier entry.
                if (TakeOnDocuments.TryParse(r, out _, out var documentNumber, out _, out var isReversal)
                    && !isReversal)
                {
                    creditedInvoiceNumbers[TakeOnDocuments.DocumentId(r)] = TakeOnDocuments.DisplayNumber(documentNumber!, false);
                }
            }

            // ── Build recon rows ──────────────────────────────────────────────
            var rows = new List<ReconRow>();

            // These sums cover only take-ons in range and are folded into the invoiced and
            // credit-note totals further down.
            decimal takeOnDebit  = 0m;
            decimal takeOnCredit = 0m;

            foreach (var tj in takeOns)
            {
                // A reference that fails to parse is left out of both the rows and the take-on
                // totals.
                if (!TakeOnDocuments.TryParse(tj.Reference!, out _, out var id, out var refDateUtc, out var isCredit))
                    continue;

                var isReversal = TakeOnDocuments.IsReversal(tj.Reference!);
                // A take-on invoice and a reversed take-on credit are debits. A take-on credit and
                // a reversed take-on invoice are credits. Equal flags therefore mean the debit
                // side.
                var isDebit    = isCredit == isReversal;

                // TotalDebit is used as the amount whichever side the row lands on.
                var total = tj.TotalDebit;
                if (isDebit) takeOnDebit += total; else takeOnCredit += total;

                // Take-on dates are formatted as stored, without the ToLocalTime call used for the
                // other row kinds.
                rows.Add(new ReconRow
                {
                    SortDate   = tj.EntryDateUtc,
                    DateText   = tj.EntryDateUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    EntryType  = (isCredit ? "Take-on credit" : "Take-on invoice") + (isReversal ? " reversal" : string.Empty),
                    Number     = tj.JournalNumber,
                    Reference  = refDateUtc.HasValue ? $"{id} dated {refDateUtc.Value:yyyy-MM-dd}" : id,
                    Debit      = isDebit ? total : 0,
                    Credit     = isDebit ? 0 : total,
                    Discount   = 0,
                    Status     = "Previous system"
                });
            }

            // Invoices always go on the debit side, for their full total.
            foreach (var inv in invoices)
            {
                rows.Add(new ReconRow
                {
                    SortDate   = inv.InvoiceDate,
                    DateText   = inv.InvoiceDate.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    EntryType  = "Invoice",
                    Number     = inv.InvoiceNumber,
                    Reference  = inv.ReferenceNumber,
                    Debit      = inv.Total,
                    Credit     = 0,
                    Discount   = 0,
                    Status     = inv.Status
                });
            }

            foreach (var cn in creditNotes)
            {
                string? origInvNumber = null;
                // When the original invoice is not in the map, origInvNumber stays null and the
                // Reference column falls back to the credit note's reason.
                if (cn.OriginalInvoiceId.HasValue)
                    creditedInvoiceNumbers.TryGetValue(cn.OriginalInvoiceId.Value, out origInvNumber);

                rows.Add(new ReconRow
                {
                    SortDate   = cn.CreditNoteDate,
                    DateText   = cn.CreditNoteDate.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    EntryType  = "Credit Note",
                    Number     = cn.CreditNoteNumber,
                    Reference  = origInvNumber ?? cn.Reason,
                    Debit      = 0,
                    Credit     = cn.TotalAmount,
                    Discount   = 0,
                    Status     = "Posted"
                });
            }

            // The paid amount is a credit and the settlement discount has its own column; both
            // reduce the running balance.
            foreach (var alloc in allocs)
            {
                rows.Add(new ReconRow
                {
                    SortDate   = alloc.ReceiptDateUtc,
                    DateText   = alloc.ReceiptDateUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    EntryType  = "Receipt",
                    Number     = alloc.ReceiptReference,
                    Reference  = alloc.InvoiceNumber,
                    Debit      = 0,
                    Credit     = alloc.PaidAmount,
                    Discount   = alloc.DiscountAmount,
                    Status     = alloc.PaymentMethod
                });
            }

            // Sort all rows by date, then take-on invoices before invoices before credits before the rest.
            rows = rows
                .OrderBy(r => r.SortDate)
                .ThenBy(r => r.EntryType switch
                {
                    "Take-on invoice" => 0,
                    "Invoice"         => 1,
                    "Credit Note"     => 2,
                    _                 => 3
                })
                .ToList();

            // Stays zero when there is no start date, because all history is then already in the
            // rows.
            decimal openingBalance = 0m;
            if (fromUtc.HasValue)
            {
                var openFrom = fromUtc.Value;
                var openInvoiced = await db.Invoices.AsNoTracking()
                    .Where(i => i.CustomerId == _selectedCustomerId && i.Status != "Cancelled" && i.InvoiceDate < openFrom)
                    .Select(i => i.Total)
                    .ToListAsync();
                var openAllocs = await db.CustomerReceiptAllocations.AsNoTracking()
                    .Where(r => r.CustomerId == _selectedCustomerId && r.ReceiptDateUtc < openFrom)
                    .Select(r => new { r.PaidAmount, r.DiscountAmount })
                    .ToListAsync();
                var openCredits = await db.CustomerCreditNoteHeaders.AsNoTracking()
                    .Where(cn => cn.CustomerId == _selectedCustomerId && cn.IsPosted && cn.CreditNoteDate < openFrom)
                    .Select(cn => cn.TotalAmount)
                    .ToListAsync();
                var openTakeOns = await db.JournalEntries.AsNoTracking()
                    .Where(j => (j.Reference.StartsWith(takeOnFilter) || j.Reference.StartsWith(takeOnReversalFilter)) && j.EntryDateUtc < openFrom)
                    .Select(j => new { j.Reference, j.TotalDebit })
                    .ToListAsync();

                // Invoices before the start, minus paid plus discount, minus credit notes. For
                // example, 500 invoiced, 300 paid with 10 discount and 40 credited gives 150.
                openingBalance = openInvoiced.Sum() - openAllocs.Sum(a => a.PaidAmount + a.DiscountAmount) - openCredits.Sum();
                foreach (var tj in openTakeOns)
                {
                    if (!TakeOnDocuments.TryParse(tj.Reference!, out _, out _, out _, out var openIsCredit))
                        continue;
                    var openIsDebit = openIsCredit == TakeOnDocuments.IsReversal(tj.Reference!);
                    // The take-on sign rule is the same as for the rows: the debit side adds and
                    // the credit side subtracts.
                    openingBalance += openIsDebit ? tj.TotalDebit : -tj.TotalDebit;
                }
            }

            // Each row adds debit minus credit minus discount. For example, with an opening of
            // 100, an invoice of 50 gives 150, and then a receipt of 120 with a 5 discount gives
            // 25.
            decimal runningBalance = openingBalance;
            foreach (var row in rows)
            {
                runningBalance += row.Debit - row.Credit - row.Discount;
                row.Balance = runningBalance;
            }

            _rows = rows;
            GridRecon.ItemsSource = _rows;
            TxtRowCount.Text      = $"  {_rows.Count} entries";

            // The outstanding figure uses the same terms as the running balance. It therefore
            // equals the last row's balance, or the opening balance when no rows are loaded.
            var totalInvoiced   = invoices.Sum(i => i.Total) + takeOnDebit;
            var totalReceipts   = allocs.Sum(r => r.PaidAmount);
            var totalDiscounts  = allocs.Sum(r => r.DiscountAmount);
            var totalCreditNotes = creditNotes.Sum(cn => cn.TotalAmount) + takeOnCredit;
            var outstanding     = openingBalance + totalInvoiced - totalReceipts - totalDiscounts - totalCreditNotes;

            TxtTotalInvoiced.Text    = totalInvoiced.ToString("0.00",    CultureInfo.InvariantCulture);
            TxtTotalReceipts.Text    = totalReceipts.ToString("0.00",    CultureInfo.InvariantCulture);
            TxtTotalDiscounts.Text   = totalDiscounts.ToString("0.00",   CultureInfo.InvariantCulture);
            TxtTotalCreditNotes.Text = totalCreditNotes.ToString("0.00", CultureInfo.InvariantCulture);
            TxtOutstanding.Text      = outstanding.ToString("0.00",      CultureInfo.InvariantCulture);
            // A positive outstanding amount, owed by the customer, shows dark red; zero or a
            // credit balance shows dark green.
            TxtOutstanding.Foreground = outstanding > 0
                ? new SolidColorBrush(Colors.DarkRed)
                : new SolidColorBrush(Colors.DarkGreen);

            BtnPrint.IsEnabled = _rows.Count > 0;
            BtnEmail.IsEnabled = _rows.Count > 0;
        }
        catch (Exception ex)
        {
            // Shows the full exception text, including inner exceptions and stack trace, unlike
            // the select and email handlers, which show only the message.
            MessageBox.Show(this, ex.ToString(), "Debtor Recon", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Only Load is re-enabled unconditionally; see the note where the buttons are
            // disabled.
            BtnLoad.IsEnabled = true;
        }
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_rows.Count == 0) return;

            var doc = BuildPrintDocument();
            var dlg = new PrintDialog();
            // Cancelling the print dialog discards the built document without printing.
            if (dlg.ShowDialog() != true) return;

            doc.PageWidth    = dlg.PrintableAreaWidth;
            doc.PageHeight   = dlg.PrintableAreaHeight;
            doc.PagePadding  = new Thickness(40);
            // Setting the column width to the full printable width keeps the FlowDocument in a
            // single column instead of splitting it into newspaper-style columns.
            doc.ColumnWidth  = dlg.PrintableAreaWidth;

            dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, $"Debtor Recon — {_selectedCustomerName}");
        }
        catch (Exception ex) { MessageBox.Show(this, ex.ToString(), "Print", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        // Unlike print, which returns silently, emailing with no rows tells the user to load
        // first.
        if (_rows.Count == 0)
        {
            MessageBox.Show(this, "Load the reconciliation first before emailing.", "Email", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Same column order as the grid and the printed table.
            var headers = new[] { "Date", "Type", "Number", "Reference", "Debit", "Credit", "Discount", "Balance", "Status" };
            // Amounts here use "N2" in the current culture, unlike the printed invariant "0.00",
            // so group and decimal separators can differ between the two outputs.
            var rows = _rows.Select(r => new[]
            {
                r.DateText, r.EntryType, r.Number, r.Reference ?? "",
                r.Debit   == 0 ? "" : r.Debit.ToString("N2"),
                r.Credit  == 0 ? "" : r.Credit.ToString("N2"),
                r.Discount == 0 ? "" : r.Discount.ToString("N2"),
                r.Balance.ToString("N2"),
                r.Status
            }).ToList();

            // A trailing summary row puts the totals into the Reference column and the outstanding
            // amount under Balance.
            rows.Add(new[] { "", "SUMMARY", "",
                $"Invoiced {TxtTotalInvoiced.Text} · Receipts {TxtTotalReceipts.Text} · CN {TxtTotalCreditNotes.Text}",
                "", "", "", TxtOutstanding.Text, "" });

            // A cleared date picker formats as empty text in this line.
            var filters = $"Customer: {_selectedCustomerName} · {DpFrom.SelectedDate:yyyy-MM-dd} to {DpTo.SelectedDate:yyyy-MM-dd}";

            await AccountingReportEmailHelper.SendAsync(this, "Debtor Account Reconciliation", "DebtorAccountRecon", filters, headers, rows, null);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Email Debtor Recon", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Builds the document from _rows and the summary text blocks, so it always reflects the last
    /// completed load, not the pickers' current values.
    /// </summary>
    private FlowDocument BuildPrintDocument()
    {
        var flow = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize   = 10
        };

        flow.Blocks.Add(new Paragraph(new Run("DEBTOR ACCOUNT RECONCILIATION"))
        {
            FontSize = 15, FontWeight = FontWeights.Bold,
            Margin   = new Thickness(0, 0, 0, 2)
        });

        flow.Blocks.Add(new Paragraph(new Run(
            $"Customer: {_selectedCustomerName}     " +
            $"Period: {DpFrom.SelectedDate:yyyy-MM-dd} to {DpTo.SelectedDate:yyyy-MM-dd}     " +
            $"Printed: {DateTime.Now:yyyy-MM-dd HH:mm}"))
        {
            FontSize   = 9,
            Foreground = Brushes.Gray,
            Margin     = new Thickness(0, 0, 0, 12)
        });

        flow.Blocks.Add(new Paragraph(new Run(
            $"Total Invoiced: {TxtTotalInvoiced.Text}     " +
            $"Total Receipts: {TxtTotalReceipts.Text}     " +
            $"Discounts: {TxtTotalDiscounts.Text}     " +
            $"Credit Notes: {TxtTotalCreditNotes.Text}     " +
            $"Outstanding: {TxtOutstanding.Text}"))
        {
            FontSize = 10, FontWeight = FontWeights.SemiBold,
            Margin   = new Thickness(0, 0, 0, 12)
        });

        var table = new Table();
        // Nine fixed widths, one for each header and data cell added below; changing the column
        // count needs all three lists kept in step.
        double[] widths = { 80, 65, 100, 110, 80, 80, 65, 85, 75 };
        foreach (var w in widths)
            table.Columns.Add(new TableColumn { Width = new GridLength(w) });

        var headerGroup = new TableRowGroup();
        var hRow = new TableRow { Background = new SolidColorBrush(Color.FromRgb(232, 238, 247)) };
        foreach (var h in new[] { "Date", "Type", "Number", "Reference", "Debit", "Credit", "Discount", "Balance", "Status" })
            hRow.Cells.Add(HCell(h));
        headerGroup.Rows.Add(hRow);
        table.RowGroups.Add(headerGroup);

        var bodyGroup = new TableRowGroup();
        foreach (var r in _rows)
        {
            var row = new TableRow();
            row.Cells.Add(DCell(r.DateText));
            row.Cells.Add(DCell(r.EntryType));
            row.Cells.Add(DCell(r.Number));
            row.Cells.Add(DCell(r.Reference ?? string.Empty));
            row.Cells.Add(DCell(r.DebitText));
            row.Cells.Add(DCell(r.CreditText));
            row.Cells.Add(DCell(r.DiscountText));
            row.Cells.Add(DCell(r.BalanceText));
            row.Cells.Add(DCell(r.Status));
            bodyGroup.Rows.Add(row);
        }
        table.RowGroups.Add(bodyGroup);

        flow.Blocks.Add(table);
        return flow;
    }

    /// <summary>
    /// Header cell: bold text with a thin bottom border separating it from the data rows.
    /// </summary>
    private static TableCell HCell(string t)
    {
        var cell = new TableCell(new Paragraph(new Run(t)) { FontWeight = FontWeights.Bold, Margin = new Thickness(3, 2, 3, 2) });
        cell.BorderThickness = new Thickness(0, 0, 0, 1);
        cell.BorderBrush     = Brushes.DarkGray;
        return cell;
    }

    /// <summary>
    /// Data cell with no border and slightly tighter vertical margins than the header cell.
    /// </summary>
    private static TableCell DCell(string t) =>
        new(new Paragraph(new Run(t)) { Margin = new Thickness(3, 1, 3, 1) });

    /// <summary>
    /// Called on each load, so each load builds its own context options from the resolved
    /// connection string.
    /// </summary>
    private static string ResolveConnectionString() =>
        RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
