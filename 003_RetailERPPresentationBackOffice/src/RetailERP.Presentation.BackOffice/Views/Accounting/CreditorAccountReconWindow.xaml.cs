/*
 * Builds a supplier (creditor) account reconciliation for a chosen date range, shows it in a grid
 * with totals, and can print it or email it. Selecting a supplier triggers LoadAsync, which opens
 * its own database context and runs several read-only queries: goods received, payment
 * allocations, debit-note journals, AP-posted journals and, when a supplier code exists, take-on
 * documents. It merges them into one list of ReconRow, orders it by date and gives each row a
 * running balance. The list is kept in _rows and the totals in the summary text boxes, and both
 * the print and email paths read from that state. Printing and emailing therefore only work after
 * a load has produced rows.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Accounting;
using RetailERP.Presentation.BackOffice.Views.Purchasing;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class CreditorAccountReconWindow : Window
{
    /// <summary>
    /// Set together with the name and code from the supplier search dialog. Guid.Empty means no
    /// supplier is chosen, which LoadAsync treats as a reason to stop.
    /// </summary>
    private Guid _selectedSupplierId;
    private string _selectedSupplierName = string.Empty;
    private string _selectedSupplierCode = string.Empty;
    /// <summary>
    /// Rows from the last successful load, already sorted and carrying running balances. The grid,
    /// print and email paths all read this list, and it is replaced as a whole on each load.
    /// </summary>
    private List<ReconRow> _rows = new();

    public CreditorAccountReconWindow()
    {
        InitializeComponent();
        RetailERP.Presentation.BackOffice.Help.HelpContextHelper.Attach(this, "creditor-account-recon");
        // The default period runs from 1 January of the current year up to today.
        DpFrom.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
        DpTo.SelectedDate   = DateTime.Today;
    }

    private void BtnSelectSupplier_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new SupplierSearchDialog { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // A cancelled dialog, or one that returns no supplier id, leaves the current selection
            // and grid unchanged.
            if (dlg.ShowDialog() != true || dlg.SelectedSupplierId == Guid.Empty)
                return;
            _selectedSupplierId   = dlg.SelectedSupplierId;
            _selectedSupplierName = dlg.SelectedSupplierName;
            // A null code is stored as empty, which later makes LoadAsync skip the take-on query
            // entirely.
            _selectedSupplierCode = dlg.SelectedSupplierCode ?? string.Empty;
            TxtSupplier.Text      = dlg.SelectedSupplierCode + " — " + dlg.SelectedSupplierName;
            // The load is started without being awaited. LoadAsync catches and reports its own
            // exceptions, so nothing escapes through the discarded task.
            _ = LoadAsync();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Select Supplier", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    /// <summary>
    /// Every query filters on the same inclusive date window and is read-only (AsNoTracking).
    /// ConfigureAwait(true) keeps each continuation on the UI thread, which the control updates
    /// further down require.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            if (_selectedSupplierId == Guid.Empty)
            {
                MessageBox.Show(this, "Please select a supplier first.", "Creditor Recon", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // All actions are disabled while loading. The finally block re-enables only Load, and
            // Print and Email come back only when the load succeeds with at least one row.
            BtnLoad.IsEnabled = false; BtnPrint.IsEnabled = false; BtnEmail.IsEnabled = false;

            // The picked calendar dates are labelled UTC without any conversion. The end date
            // becomes the last tick of that day, so a To date of the 10th includes entries up to
            // 23:59:59.9999999 on the 10th.
            var fromUtc = DpFrom.SelectedDate is { } df ? DateTime.SpecifyKind(df.Date, DateTimeKind.Utc) : (DateTime?)null;
            var toUtc   = DpTo.SelectedDate   is { } dt ? DateTime.SpecifyKind(dt.Date.AddDays(1).AddTicks(-1), DateTimeKind.Utc) : (DateTime?)null;

            var connStr = ResolveConnectionString();
            var opts = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<Infrastructure.Persistence.RetailErpDbContext>().UseBooks(connStr).Options;
            await using var db = new Infrastructure.Persistence.RetailErpDbContext(opts);

            // Each GRV's amount is the sum of its line totals, computed in the query.
            var grvQ = db.GrvHeaders.AsNoTracking().Where(g => g.SupplierId == _selectedSupplierId);
            if (fromUtc.HasValue) grvQ = grvQ.Where(g => g.Date >= fromUtc.Value);
            if (toUtc.HasValue)   grvQ = grvQ.Where(g => g.Date <= toUtc.Value);
            var grvs = await grvQ.OrderBy(g => g.Date)
                .Select(g => new { g.Id, g.Date, g.GrvNumber, g.Reference, Total = g.Lines.Sum(l => l.LineTotal) })
                .ToListAsync().ConfigureAwait(true);

            var payQ = db.SupplierPaymentAllocations.AsNoTracking().Where(p => p.SupplierId == _selectedSupplierId);
            if (fromUtc.HasValue) payQ = payQ.Where(p => p.PaymentDateUtc >= fromUtc.Value);
            if (toUtc.HasValue)   payQ = payQ.Where(p => p.PaymentDateUtc <= toUtc.Value);
            var pays = await payQ.OrderBy(p => p.PaymentDateUtc).ToListAsync().ConfigureAwait(true);

            // Debit notes are found by a memo prefix that contains the supplier's name, not its id
            // or code.
            string supplierDebitNoteMemoPrefix = $"DEBITNOTE|{_selectedSupplierName}|";
            var jQ = db.JournalEntries.AsNoTracking()
                .Where(j => j.Memo != null && j.Memo.StartsWith(supplierDebitNoteMemoPrefix));
            if (fromUtc.HasValue) jQ = jQ.Where(j => j.EntryDateUtc >= fromUtc.Value);
            if (toUtc.HasValue)   jQ = jQ.Where(j => j.EntryDateUtc <= toUtc.Value);
            var debitNotes = await jQ.OrderBy(j => j.EntryDateUtc)
                .Select(j => new { j.EntryDateUtc, j.JournalNumber, j.Reference, j.TotalDebit })
                .ToListAsync().ConfigureAwait(true);

            // SRVs, supplier expenses, GRV expense lines and faulty-stock credit notes, by their AP lines, as the outstanding list counts them.
            var apCode = Services.GlAccountService.Current.AccountsPayable;
            // This is the id of the active account whose code matches the configured Accounts
            // Payable code. Only journal lines posted to that account count towards the SRV,
            // expense and credit-note amounts below.
            var apId = await db.Accounts.AsNoTracking().Where(a => a.IsActive && a.Code == apCode).Select(a => a.Id).FirstOrDefaultAsync().ConfigureAwait(true);
            // These prefixes are built from the supplier code and are matched against the journal
            // Reference.
            string srvPrefix = $"SRV|SUP:{_selectedSupplierCode}|", expPrefix = $"EXP|SUP:{_selectedSupplierCode}|", crnPrefix = $"CRN|SUP:{_selectedSupplierCode}|";
            var apQ = db.JournalEntries.AsNoTracking()
                .Where(j => j.Reference != null && (j.Reference.StartsWith(srvPrefix) || j.Reference.StartsWith(expPrefix) || j.Reference.StartsWith(crnPrefix)));
            if (fromUtc.HasValue) apQ = apQ.Where(j => j.EntryDateUtc >= fromUtc.Value);
            if (toUtc.HasValue)   apQ = apQ.Where(j => j.EntryDateUtc <= toUtc.Value);
            // For each journal, AP credits count as invoiced and AP debits count as credited.
            var apDocs = await apQ.OrderBy(j => j.EntryDateUtc)
                .Select(j => new { j.EntryDateUtc, j.JournalNumber, j.Reference,
                    Invoiced = j.Lines.Where(l => l.AccountId == apId).Sum(l => l.Credit), Credited = j.Lines.Where(l => l.AccountId == apId).Sum(l => l.Debit) })
                .ToListAsync().ConfigureAwait(true);

            var rows = new List<ReconRow>();
            decimal takeOnInvCredit = 0m;
            decimal takeOnCredNoteCredit = 0m;

            // Without a supplier code there is no take-on filter to build, so take-on documents
            // are left out.
            if (!string.IsNullOrWhiteSpace(_selectedSupplierCode))
            {
                var takeOnFilter = TakeOnDocuments.SupplierFilter(_selectedSupplierCode);
                var takeOnReversalFilter = TakeOnDocuments.ToReversalFilter(takeOnFilter);
                var takeOnQuery = db.JournalEntries.AsNoTracking()
                    .Where(j => (j.Reference != null && j.Reference.StartsWith(takeOnFilter)) ||
                                (j.Reference != null && j.Reference.StartsWith(takeOnReversalFilter)));
                if (fromUtc.HasValue) takeOnQuery = takeOnQuery.Where(j => j.EntryDateUtc >= fromUtc.Value);
                if (toUtc.HasValue)   takeOnQuery = takeOnQuery.Where(j => j.EntryDateUtc <= toUtc.Value);
                var takeOnEntries = await takeOnQuery.OrderBy(j => j.EntryDateUtc)
                    .Select(j => new { j.JournalNumber, j.EntryDateUtc, j.Reference, j.TotalDebit })
                    .ToListAsync().ConfigureAwait(true);

                foreach (var je in takeOnEntries)
                {
                    // References that TakeOnDocuments cannot parse are skipped silently.
                    if (!TakeOnDocuments.TryParse(je.Reference, out _, out var invoiceNo, out var invoiceDate, out var isCredit))
                        continue;

                    var isReversal = TakeOnDocuments.IsReversal(je.Reference);
                    // A document is a credit line when isCredit equals isReversal. For example, a
                    // take-on invoice (isCredit false, not reversed) goes to the Debit column and
                    // into the invoiced total. A take-on credit (isCredit true, not reversed), or
                    // the reversal of an invoice, goes to the Credit column and into the
                    // debit-note total.
                    bool isCreditLine = isCredit == isReversal;

                    // The journal's total debit is used as the document amount in either
                    // direction.
                    decimal amount = je.TotalDebit;
                    if (isCreditLine)
                        takeOnInvCredit += amount;
                    else
                        takeOnCredNoteCredit += amount;

                    // The take-on date text is formatted straight from EntryDateUtc. The other row
                    // types convert to local time first.
                    rows.Add(new ReconRow
                    {
                        SortDate = je.EntryDateUtc,
                        DateText = je.EntryDateUtc.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        EntryType = (isCredit ? "Take-on credit" : "Take-on invoice") + (isReversal ? " reversal" : string.Empty),
                        Number = je.JournalNumber,
                        Reference = invoiceDate.HasValue ? $"{invoiceNo} dated {invoiceDate.Value:yyyy-MM-dd}" : invoiceNo,
                        Debit = isCreditLine ? amount : 0,
                        Credit = isCreditLine ? 0m : amount,
                        Discount = 0,
                        Status = "Previous system",
                    });
                }
            }

            // GRVs add to what is owed and go in the Debit column.
            foreach (var g in grvs)
                rows.Add(new ReconRow {
                    SortDate   = g.Date,
                    DateText   = g.Date.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    EntryType  = "GRV", Number = g.GrvNumber, Reference = g.Reference,
                    Debit = g.Total, Credit = 0, Discount = 0, Status = "Posted"
                });
            // Each payment reduces the balance by both its paid amount and its settlement
            // discount.
            foreach (var p in pays)
                rows.Add(new ReconRow {
                    SortDate    = p.PaymentDateUtc,
                    DateText    = p.PaymentDateUtc.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    EntryType   = "Payment", Number = p.PaymentReference, Reference = p.InvoiceNumber,
                    Debit = 0, Credit = p.PaidAmount, Discount = p.DiscountAmount, Status = p.PaymentMethod
                });
            // A debit note with a blank journal number is shown as "DN".
            foreach (var dn in debitNotes)
                rows.Add(new ReconRow {
                    SortDate    = dn.EntryDateUtc,
                    DateText    = dn.EntryDateUtc.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    EntryType   = "Debit Note", Number = string.IsNullOrWhiteSpace(dn.JournalNumber) ? "DN" : dn.JournalNumber, Reference = dn.Reference,
                    Debit = 0, Credit = dn.TotalDebit, Discount = 0, Status = "Posted"
                });
            // The type is worked out from the Reference prefix, and anything that is neither SRV
            // nor CRN is labelled "Expense". Reference cannot be null here because the query
            // filtered nulls out.
            foreach (var d in apDocs)
                rows.Add(new ReconRow {
                    SortDate    = d.EntryDateUtc,
                    DateText    = d.EntryDateUtc.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    EntryType   = d.Reference.StartsWith("SRV|") ? "SRV" : d.Reference.StartsWith("CRN|") ? "Credit Note" : "Expense", Number = d.JournalNumber, Reference = d.Reference,
                    Debit = d.Invoiced, Credit = d.Credited, Discount = 0, Status = "Posted"
                });
            // When dates are equal, take-on invoices come first, then GRVs, then debit notes, then
            // everything else. This puts charges ahead of settlements made at the same moment, so
            // the running balance does not dip below zero partway through.
            rows = rows.OrderBy(r => r.SortDate)
                       .ThenBy(r => r.EntryType == "Take-on invoice" ? 0 : r.EntryType == "GRV" ? 1 : r.EntryType == "Debit Note" ? 2 : 3)
                       .ToList();

            decimal bal = 0m;
            // The running balance is debit minus credit minus discount. For example, a GRV of 1000
            // followed by a payment of 900 with a 50 discount gives balances of 1000 and then 50.
            foreach (var r in rows) { bal += r.Debit - r.Credit - r.Discount; r.Balance = bal; }

            _rows = rows;
            GridRecon.ItemsSource = _rows;
            TxtRowCount.Text = $"  {_rows.Count} entries";

            // The totals are rebuilt from the source lists rather than from the rows. Invoiced is
            // GRVs plus take-on debit-side amounts plus AP credits. Debit notes is debit-note
            // journals plus take-on credit-side amounts plus AP debits.
            decimal totInv  = grvs.Sum(g => g.Total) + takeOnInvCredit + apDocs.Sum(d => d.Invoiced);
            decimal totPay  = pays.Sum(p => p.PaidAmount);
            decimal totDisc = pays.Sum(p => p.DiscountAmount);
            decimal totDn   = debitNotes.Sum(dn => dn.TotalDebit) + takeOnCredNoteCredit + apDocs.Sum(d => d.Credited);
            // The outstanding figure equals the final running balance, because it is the same sums
            // grouped differently.
            decimal outstd  = totInv - totPay - totDisc - totDn;

            TxtTotalInvoiced.Text   = totInv.ToString("0.00",  System.Globalization.CultureInfo.InvariantCulture);
            TxtTotalPayments.Text   = totPay.ToString("0.00",  System.Globalization.CultureInfo.InvariantCulture);
            TxtTotalDiscounts.Text  = totDisc.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            TxtTotalDebitNotes.Text = totDn.ToString("0.00",   System.Globalization.CultureInfo.InvariantCulture);
            TxtOutstanding.Text     = outstd.ToString("0.00",  System.Globalization.CultureInfo.InvariantCulture);
            // A positive outstanding amount, meaning money is still owed to the supplier, is shown
            // in dark red. Zero or negative is shown in dark green.
            TxtOutstanding.Foreground = outstd > 0
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DarkRed)
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DarkGreen);

            BtnPrint.IsEnabled = _rows.Count > 0;
            BtnEmail.IsEnabled = _rows.Count > 0;
        }
        catch (Exception ex) { MessageBox.Show(this, ex.ToString(), "Creditor Recon", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { BtnLoad.IsEnabled = true; }
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Printing is a no-op before any rows are loaded. The Print button is also disabled in
            // that state.
            if (_rows.Count == 0) return;
            var doc = BuildPrintDocument();
            var dlg = new System.Windows.Controls.PrintDialog();
            if (dlg.ShowDialog() != true) return;
            doc.PageWidth  = dlg.PrintableAreaWidth;
            doc.PageHeight = dlg.PrintableAreaHeight;
            doc.PagePadding = new Thickness(40);
            // Setting the column width to the full printable width stops the FlowDocument from
            // splitting the content into several columns.
            doc.ColumnWidth = dlg.PrintableAreaWidth;
            dlg.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, $"Creditor Recon — {_selectedSupplierName}");
        }
        catch (Exception ex) { MessageBox.Show(this, ex.ToString(), "Print", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        if (_rows.Count == 0)
        {
            MessageBox.Show(this, "Load the reconciliation first before emailing.", "Email",
                            MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // These headers line up, one for one, with the nine values built for each row below.
            string[] headers = { "Date", "Type", "Number", "Reference", "Debit", "Credit", "Discount", "Balance", "Status" };
            // Zero amounts are left blank. The "N2" format uses the current culture, whereas the
            // printout uses invariant "0.00".
            var data = _rows.Select(r => new[]
            {
                r.DateText, r.EntryType, r.Number, r.Reference ?? "",
                r.Debit == 0    ? "" : r.Debit.ToString("N2"),
                r.Credit == 0   ? "" : r.Credit.ToString("N2"),
                r.Discount == 0 ? "" : r.Discount.ToString("N2"),
                r.Balance.ToString("N2"),
                r.Status
            }).ToList();

            // Summary footer row
            data.Add(new[]
            {
                "", "SUMMARY", "", $"Invoiced {TxtTotalInvoiced.Text} · Payments {TxtTotalPayments.Text} · DN {TxtTotalDebitNotes.Text}",
                "", "", "", TxtOutstanding.Text, ""
            });

            // A missing date picker value formats as an empty string in this subtitle.
            var firstCol = $"Supplier: {_selectedSupplierName} · {DpFrom.SelectedDate:yyyy-MM-dd} to {DpTo.SelectedDate:yyyy-MM-dd}";
            await AccountingReportEmailHelper.SendAsync(
                this,
                reportTitle:   "Creditor Account Reconciliation",
                fileName:      "CreditorAccountRecon",
                subtitle:      firstCol,
                headers:       headers,
                rows:          data).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Email Creditor Recon", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The printed document is built from the current _rows and from the summary text boxes, so it
    /// matches whatever the window last loaded.
    /// </summary>
    private System.Windows.Documents.FlowDocument BuildPrintDocument()
    {
        var doc = new System.Windows.Documents.FlowDocument
        {
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize   = 10
        };

        // Title
        doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("CREDITOR ACCOUNT RECONCILIATION"))
        {
            FontSize = 15, FontWeight = System.Windows.FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 2)
        });
        // The printed timestamp is local time at the moment of printing.
        doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(
            $"Supplier: {_selectedSupplierName}     " +
            $"Period: {DpFrom.SelectedDate:yyyy-MM-dd} to {DpTo.SelectedDate:yyyy-MM-dd}     " +
            $"Printed: {DateTime.Now:yyyy-MM-dd HH:mm}")) { FontSize = 9, Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(0, 0, 0, 12) });

        // Summary
        doc.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(
            $"Total Invoiced: {TxtTotalInvoiced.Text}     " +
            $"Total Payments: {TxtTotalPayments.Text}     " +
            $"Discounts: {TxtTotalDiscounts.Text}     " +
            $"Debit Notes: {TxtTotalDebitNotes.Text}     " +
            $"Outstanding: {TxtOutstanding.Text}")) { FontSize = 10, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });

        // Table
        var table = new System.Windows.Documents.Table();
        // There are nine fixed column widths, in the same order as the header labels and the cells
        // added for each row.
        double[] widths = { 80, 65, 100, 110, 80, 80, 65, 85, 75 };
        foreach (var w in widths) table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new System.Windows.GridLength(w) });

        var hg = new System.Windows.Documents.TableRowGroup();
        // The header row group is kept separate from the body group so that header styling stays
        // apart from the data rows.
        var hr = new System.Windows.Documents.TableRow { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 238, 247)) };
        foreach (var h in new[] { "Date", "Type", "Number", "Reference", "Debit", "Credit", "Discount", "Balance", "Status" })
            hr.Cells.Add(HCell(h));
        hg.Rows.Add(hr);
        table.RowGroups.Add(hg);

        var bg = new System.Windows.Documents.TableRowGroup();
        foreach (var r in _rows)
        {
            var tr = new System.Windows.Documents.TableRow();
            tr.Cells.Add(DCell(r.DateText));  tr.Cells.Add(DCell(r.EntryType));
            tr.Cells.Add(DCell(r.Number));    tr.Cells.Add(DCell(r.Reference ?? string.Empty));
            tr.Cells.Add(DCell(r.DebitText)); tr.Cells.Add(DCell(r.CreditText));
            tr.Cells.Add(DCell(r.DiscountText)); tr.Cells.Add(DCell(r.BalanceText));
            tr.Cells.Add(DCell(r.Status));
            bg.Rows.Add(tr);
        }
        table.RowGroups.Add(bg);

        doc.Blocks.Add(table);
        return doc;
    }

    /// <summary>
    /// A header cell is bold and has a bottom border only.
    /// </summary>
    private static System.Windows.Documents.TableCell HCell(string t) => new(
        new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(t))
        { FontWeight = System.Windows.FontWeights.Bold, Margin = new Thickness(3, 2, 3, 2) })
    { BorderThickness = new Thickness(0,0,0,1), BorderBrush = System.Windows.Media.Brushes.DarkGray };

    /// <summary>
    /// A data cell is a plain paragraph with small margins and no border.
    /// </summary>
    private static System.Windows.Documents.TableCell DCell(string t) => new(
        new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(t)) { Margin = new Thickness(3,1,3,1) });

    /// <summary>
    /// The connection string comes from the shared resolver, called with no explicit value and the
    /// application base directory.
    /// </summary>
    private static string ResolveConnectionString() =>
        Infrastructure.Configuration.RetailErpConnectionStringResolver.Resolve(
            null,
            AppContext.BaseDirectory);

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// One line of the reconciliation, whatever its source document type. Only Balance is settable,
    /// because it is assigned after all rows are sorted.
    /// </summary>
    private sealed class ReconRow
    {
        /// <summary>
        /// SortDate drives the ordering of rows, while DateText is the formatted date that is
        /// displayed.
        /// </summary>
        public DateTime SortDate { get; init; }
        public string DateText   { get; init; } = string.Empty;
        public string EntryType  { get; init; } = string.Empty;
        public string Number     { get; init; } = string.Empty;
        public string? Reference { get; init; }
        public decimal Debit     { get; init; }
        public decimal Credit    { get; init; }
        public decimal Discount  { get; init; }
        public decimal Balance   { get; set;  }
        public string Status     { get; init; } = string.Empty;
        /// <summary>
        /// The amount text properties leave zero amounts blank. Balance is always shown, including
        /// when it is zero.
        /// </summary>
        public string DebitText    => Debit    == 0 ? string.Empty : Debit.ToString("0.00",    System.Globalization.CultureInfo.InvariantCulture);
        public string CreditText   => Credit   == 0 ? string.Empty : Credit.ToString("0.00",   System.Globalization.CultureInfo.InvariantCulture);
        public string DiscountText => Discount == 0 ? string.Empty : Discount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        public string BalanceText  => Balance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }
}
