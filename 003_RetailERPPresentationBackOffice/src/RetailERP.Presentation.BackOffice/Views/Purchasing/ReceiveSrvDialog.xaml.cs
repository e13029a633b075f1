/*
 * A WPF dialog for recording a supplier receipt (SRV) of expense lines and posting each line as a
 * journal entry. On load it fills today's date, proposes the next SRV number from existing journal
 * references, shows the current financial period, applies the VAT column layout and pads the grid
 * to twelve blank rows. A supplier is picked by typing a code or using a search dialog, which sets
 * _selectedSupplierId. Grid lines get ledger accounts through the F2 or menu search. Accept
 * validates the supplier, invoice number and lines, warns on a reused invoice number, then calls
 * PostSrvJournalEntry once per valid line. Each database read opens its own short-lived
 * RetailErpDbContext, except GetAccountCodeByIdAsync, which reuses the caller's context.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Domain.Entities;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Help;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

public partial class ReceiveSrvDialog : Window
{
    private readonly IProductRepository _productsRepo;
    private readonly PostSrvJournalEntry _postSrv;
    /// <summary>
    /// Rows bound to grdLines. The CollectionChanged handler hooks each added row so any property
    /// edit re-totals the footer.
    /// </summary>
    private readonly ObservableCollection<SrvLineRow> _lines = new();

    /// <summary>
    /// Set while the search options dialog or the follow-up search is running, so F2 or the menu
    /// cannot open a second search on top of it.
    /// </summary>
    private bool _accountSearchInProgress;
    /// <summary>
    /// Drops navigation requests that arrive while a previous CommitAndNavigateAsync is still
    /// awaiting dispatcher work.
    /// </summary>
    private bool _gridNavigationBusy;

    /// <summary>
    /// Guid.Empty means no supplier is chosen. Accept refuses to post in that state, and the
    /// LostFocus lookup only runs while it holds.
    /// </summary>
    private Guid _selectedSupplierId = Guid.Empty;

    public ReceiveSrvDialog(
        IProductRepository productsRepo,
        PostSrvJournalEntry postSrv)
    {
        _productsRepo = productsRepo ?? throw new ArgumentNullException(nameof(productsRepo));
        _postSrv      = postSrv      ?? throw new ArgumentNullException(nameof(postSrv));

        InitializeComponent();
        HelpContextHelper.Attach(this, "srv");

        // The window is its own binding source, so the XAML bindings resolve against this class.
        DataContext       = this;
        grdLines.ItemsSource = _lines;

        Loaded += OnLoaded;

        btnClose.Click  += (_, _) => Close();
        btnCancel.Click += (_, _) => Close();
        btnAccept.Click += BtnAccept_Click;

        btnSelectSupplier.Click += BtnSelectSupplier_Click;

        txtAccount.KeyDown  += TxtAccount_KeyDown;
        txtAccount.LostFocus += TxtAccount_LostFocus;

        // The navigation helper gets two callbacks: one to commit and move, and one that may claim
        // special keys (F2) before normal navigation.
        TransactionGridSpreadsheetNavigation.Attach(
            grdLines,
            CommitAndNavigateAsync,
            TryHandleGrdLinesSpecialKey);
        grdLines.PreparingCellForEdit += GrdLines_PreparingCellForEdit;
        TransactionGridEditHelper.AttachAutoFit(grdLines, flexibleColumnIndex: 1);

        mnuSearchAccount.Click += (_, _) => OpenAccountSearch();

        TransactionFormNavigationHelper.WireEnterMovesNext(txtSupplierInvNo, txtDate);

        _lines.CollectionChanged += (_, e) =>
        {
            // NewItems is null for removals and resets. Those changes still fall through to the
            // footer recalculation below.
            if (e.NewItems is not null)
                foreach (SrvLineRow row in e.NewItems)
                    row.PropertyChanged += (_, _) => RecalcFooter();
            RecalcFooter();
        };
    }

    // ═══════════════════════════════════════════════════════════════════════
    // GRID EDITING
    // ═══════════════════════════════════════════════════════════════════════

    private void GrdLines_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
        => TransactionGridEditHelper.PrepareCellEditor(e, uppercaseText: true);

    // ═══════════════════════════════════════════════════════════════════════
    // INIT
    // ═══════════════════════════════════════════════════════════════════════

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The date is written in the current culture's short format. Accept later reads it back
        // with DateTime.TryParse under the same culture.
        txtDate.Text = DateTime.Today.ToShortDateString();

        // These steps run in order on the UI thread: SRV number, then period, then VAT layout.
        // Blank rows are added only after the layout is applied.
        txtSrvNumber.Text = await GetNextSrvNumberAsync();

        await LoadCurrentPeriodAsync();
        await ApplyVatLayoutAsync();
        EnsureBlankLines(12);
    }

    private async Task LoadCurrentPeriodAsync()
    {
        try
        {
            var connStr = ResolveConnectionString();
            var opts = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connStr).Options;
            await using var db = new RetailErpDbContext(opts);

            // If several periods are flagged IsCurrent, the highest PeriodNumber wins. When there
            // is no current period or the query fails, "Period 1" is shown.
            var current = await db.FinancialPeriods
                .AsNoTracking()
                .Where(p => p.IsCurrent)
                .OrderByDescending(p => p.PeriodNumber)
                .FirstOrDefaultAsync();

            txtPeriod.Text = current is not null
                ? $"Period {current.PeriodNumber}"
                : "Period 1";
        }
        catch
        {
            txtPeriod.Text = "Period 1";
        }
    }

    private async Task ApplyVatLayoutAsync()
    {
        try
        {
            var connStr = ResolveConnectionString();
            var opts = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connStr).Options;
            await using var db = new RetailErpDbContext(opts);

            // Reads the earliest-created CompanySettings row. A missing row, a null flag or any
            // failure falls back to the non-VAT purchase layout.
            var cs = await db.CompanySettings
                .AsNoTracking()
                .OrderBy(c => c.CreatedUtc)
                .FirstOrDefaultAsync();

            TransactionGridVatLayout.ApplyPurchaseLayout(
                grdLines,
                cs?.IsVatRegistered == true);
        }
        catch
        {
            TransactionGridVatLayout.ApplyPurchaseLayout(grdLines, isVatRegistered: false);
        }
    }

    /// <summary>
    /// Scans stored references for the highest SRV sequence and returns the next one. For example,
    /// a reference containing "SRV:SRV0000042|" yields seqText "0000042". That trims to "42" and
    /// parses to 42, so the result is "SRV0000043".
    /// </summary>
    private async Task<string> GetNextSrvNumberAsync()
    {
        try
        {
            var connStr = ResolveConnectionString();
            var opts = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connStr).Options;
            await using var db = new RetailErpDbContext(opts);

            // Pull matching references and parse numeric suffix in-memory.
            var maxSeq = 0;
            // The database only narrows to references starting with "SRV|". Finding the sequence
            // token is done in memory below.
            var refs = await db.JournalEntries
                .AsNoTracking()
                .Where(j => j.Reference != null && j.Reference.StartsWith("SRV|"))
                .Select(j => j.Reference)
                .ToListAsync()
                .ConfigureAwait(true);

            foreach (var reference in refs)
            {
                if (reference is null) continue;
                const string token = "SRV:SRV";
                // The token match ignores case. References without the token are skipped.
                var tokenIndex = reference.IndexOf(token, StringComparison.OrdinalIgnoreCase);
                if (tokenIndex < 0) continue;

                var start = tokenIndex + token.Length;
                // The sequence ends at the next '|', or at the end of the string if there is none.
                var stop = reference.IndexOf('|', start);
                var seqText = stop >= 0
                    ? reference[start..stop]
                    : reference[start..];

                // An all-zero sequence trims to an empty string and fails to parse. It is skipped,
                // which cannot change maxSeq anyway.
                if (int.TryParse(seqText.TrimStart('0'), out var seq) && seq > maxSeq)
                    maxSeq = seq;
            }

            // D7 pads to seven digits. With no matching references, maxSeq stays 0 and the number
            // is "SRV0000001".
            return $"SRV{maxSeq + 1:D7}";
        }
        catch
        {
            // On any database failure, a UTC timestamp number is proposed instead of a sequence.
            return $"SRV{DateTime.UtcNow:yyyyMMddHHmmss}";
        }
    }

    /// <summary>
    /// Only ever adds rows. If the grid already has count or more rows, nothing changes.
    /// </summary>
    private void EnsureBlankLines(int count)
    {
        while (_lines.Count < count)
            _lines.Add(new SrvLineRow());
    }

    // ═══════════════════════════════════════════════════════════════════════
    // SUPPLIER LOOKUP
    // ═══════════════════════════════════════════════════════════════════════

    private async void TxtAccount_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter and Tab are marked handled, so focus stays in the field while the code is looked
        // up.
        if (e.Key == Key.Enter || e.Key == Key.Tab)
        {
            e.Handled = true;
            await LookupSupplierByCodeAsync(txtAccount.Text.Trim());
        }
    }

    private async void TxtAccount_LostFocus(object sender, RoutedEventArgs e)
    {
        var code = txtAccount.Text.Trim();
        // Skips the lookup once a supplier is set. Leaving the field after an Enter lookup or a
        // dialog pick therefore does not query again.
        if (!string.IsNullOrWhiteSpace(code) && _selectedSupplierId == Guid.Empty)
            await LookupSupplierByCodeAsync(code);
    }

    private async Task LookupSupplierByCodeAsync(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return;
        try
        {
            var connStr = ResolveConnectionString();
            var opts = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connStr).Options;
            await using var db = new RetailErpDbContext(opts);

            // Matches an active supplier by exact code or by a name containing the text. With no
            // ordering, the first row the database returns is used.
            var supplier = await db.Suppliers
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.IsActive &&
                    (s.SupplierCode == code || s.DisplayName.Contains(code)))
                .ConfigureAwait(true);

            if (supplier is null)
            {
                Status($"Supplier '{code}' not found — use ... to search.");
                return;
            }

            // This path does not compute a balance, so PopulateSupplier leaves it at 0.00.
            PopulateSupplier(
                supplier.Id,
                supplier.SupplierCode,
                supplier.DisplayName,
                supplier.AddressLine1,
                supplier.AddressLine2,
                supplier.AddressLine3);
        }
        catch (Exception ex)
        {
            Status($"Lookup error: {ex.Message}");
        }
    }

    private void BtnSelectSupplier_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new SupplierSearchDialog { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // Cancelling, or a dialog result without an id, leaves the current supplier unchanged.
            if (dlg.ShowDialog() != true || dlg.SelectedSupplierId == Guid.Empty) return;

            // The detail load is queued on the dispatcher, and its task is discarded.
            // LoadSupplierDetailsAsync catches its own errors, so nothing escapes from this call.
            _ = Dispatcher.InvokeAsync(async () =>
                await LoadSupplierDetailsAsync(dlg.SelectedSupplierId, dlg.SelectedSupplierCode, dlg.SelectedSupplierName));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Select Supplier", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Re-reads the supplier by id, fills the header, then computes the payables balance for that
    /// supplier.
    /// </summary>
    private async Task LoadSupplierDetailsAsync(Guid supplierId, string supplierCode, string supplierName)
    {
        try
        {
            var connStr = ResolveConnectionString();
            var opts = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connStr).Options;
            await using var db = new RetailErpDbContext(opts);

            var supplier = await db.Suppliers.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == supplierId)
                .ConfigureAwait(true);

            // A supplier missing from the database leaves the header as it was.
            if (supplier is null)
                return;

            PopulateSupplier(supplier.Id, supplier.SupplierCode, supplier.DisplayName,
                supplier.AddressLine1, supplier.AddressLine2, supplier.AddressLine3);

            // Load AP balance
            var apAccount = await db.Accounts.AsNoTracking()
                .FirstOrDefaultAsync(a => a.IsActive && a.Name.Contains("Payable"))
                .ConfigureAwait(true);

            if (apAccount is not null)
            {
                var supplierCode2 = supplier.SupplierCode ?? string.Empty;
                // The balance is credits minus debits on that account, over entries whose memo
                // starts with "SRV|" and contains the supplier code. For example, credits of 1150
                // and debits of 150 show as 1000.00.
                var balance = await db.JournalEntryLines.AsNoTracking()
                    .Where(l => l.AccountId == apAccount.Id &&
                        l.JournalEntry != null && l.JournalEntry!.Memo != null &&
                        l.JournalEntry!.Memo!.StartsWith("SRV|") &&
                        l.JournalEntry!.Memo!.Contains(supplierCode2))
                    .SumAsync(l => l.Credit - l.Debit)
                    .ConfigureAwait(true);

                txtBalance.Text = balance.ToString("0.00", CultureInfo.InvariantCulture);
            }
        }
        catch { /* non-fatal */ }
    }

    private void PopulateSupplier(Guid id, string code, string name,
        string? addr1, string? addr2, string? addr3)
    {
        // Setting the id first is what makes Accept and the LostFocus guard treat a supplier as
        // chosen.
        _selectedSupplierId = id;
        txtAccount.Text  = code;
        txtName.Text     = name;
        txtCode.Text     = code;
        txtAddress1.Text = addr1 ?? string.Empty;
        txtAddress2.Text = addr2 ?? string.Empty;
        // The balance is reset on every selection so a previous supplier's figure never lingers.
        txtBalance.Text  = "0.00";
        Status($"Supplier loaded: {name}");
    }

    // ═══════════════════════════════════════════════════════════════════════
    // F2 ACCOUNT SEARCH
    // ═══════════════════════════════════════════════════════════════════════

    private bool TryHandleGrdLinesSpecialKey(KeyEventArgs e)
    {
        // Only F2 is claimed. Every other key returns false.
        if (e.Key != Key.F2)
        {
            return false;
        }

        // F2 is marked handled and reports true even while a search is already open, so a repeated
        // F2 is swallowed rather than reaching the grid.
        e.Handled = true;
        if (!_accountSearchInProgress)
        {
            OpenAccountSearch();
        }

        return true;
    }

    /// <summary>
    /// Commits the current cell and row before moving, so typed values reach SrvLineRow and the
    /// footer before the position changes.
    /// </summary>
    private async Task CommitAndNavigateAsync(GridNavDirection direction)
    {
        if (_gridNavigationBusy)
        {
            return;
        }

        _gridNavigationBusy = true;
        try
        {
            await Dispatcher.InvokeAsync(() =>
            {
                grdLines.CommitEdit(DataGridEditingUnit.Cell, true);
                grdLines.CommitEdit(DataGridEditingUnit.Row, true);
            });

            var currentColumnIndex = await Dispatcher.InvokeAsync(() =>
                grdLines.Columns.IndexOf(grdLines.CurrentCell.Column));
            var currentRowIndex = await Dispatcher.InvokeAsync(() =>
                grdLines.Items.IndexOf(grdLines.CurrentItem));

            // With no current item or column the indexes come back as -1. Both are clamped to 0,
            // so navigation starts from the top-left cell.
            if (currentRowIndex < 0)
            {
                currentRowIndex = 0;
            }
            if (currentColumnIndex < 0)
            {
                currentColumnIndex = 0;
            }

            var (nextRowIndex, nextColumnIndex)
                = TransactionGridNavigationHelper.CalculateNextPosition(
                    grdLines,
                    currentRowIndex,
                    currentColumnIndex,
                    direction,
                    ensureRowExists: count => EnsureBlankLines(count + 1));

            TransactionGridNavigationHelper.MoveToCellAndBeginEdit(
                grdLines,
                nextRowIndex,
                nextColumnIndex);
        }
        finally
        {
            // Cleared in finally, so a failure while moving cannot leave navigation blocked.
            _gridNavigationBusy = false;
        }
    }

    private void OpenAccountSearch()
    {
        // The flag is set before the options dialog opens. It is cleared on cancel, on an
        // exception, or after the queued search completes.
        if (_accountSearchInProgress) return;
        _accountSearchInProgress = true;
        try
        {
            var searchDlg = new SrvSearchOptionsDialog
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (searchDlg.ShowDialog() != true) { _accountSearchInProgress = false; return; }

            // The search is queued and awaited inside the lambda. Its finally keeps the guard set
            // until the results dialog has closed.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                try { await RunAccountSearchAsync(
                    searchDlg.SelectedAccountType,
                    searchDlg.SelectedSearchOn,
                    searchDlg.PositioningValue,
                    searchDlg.SearchOnAllWords); }
                finally { _accountSearchInProgress = false; }
            });
        }
        catch { _accountSearchInProgress = false; }
    }

    /// <summary>
    /// Searches one of three sources. Ledger reads Accounts, Creditor reads Suppliers, and any
    /// other option reads Customers. The result is shown in SrvAccountSearchDialog and, for ledger
    /// picks, written to the current grid row.
    /// </summary>
    private async Task RunAccountSearchAsync(
        SrvSearchOptionsDialog.AccountTypeOption accountType,
        SrvSearchOptionsDialog.SearchOnOption searchOn,
        string positioning,
        bool allWords)
    {
        try
        {
            var connStr = ResolveConnectionString();
            var opts = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connStr).Options;
            await using var db = new RetailErpDbContext(opts);

            List<SrvAccountSearchDialog.AccountRow> rows;

            if (accountType == SrvSearchOptionsDialog.AccountTypeOption.Ledger)
            {
                var q = db.Accounts.AsNoTracking().Where(a => a.IsActive);
                if (!string.IsNullOrWhiteSpace(positioning))
                {
                    if (allWords)
                    {
                        // Each word adds another filter, so every word must match. For example,
                        // "office supplies" keeps only names containing both "office" and
                        // "supplies". The all-words option applies to ledger searches only.
                        foreach (var word in positioning.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        {
                            var w = word;
                            q = searchOn == SrvSearchOptionsDialog.SearchOnOption.AccountName
                                ? q.Where(a => a.Name.Contains(w))
                                : q.Where(a => a.Code != null && a.Code.Contains(w));
                        }
                    }
                    else
                    {
                        // Without all-words, the whole positioning text must appear as one
                        // substring.
                        q = searchOn == SrvSearchOptionsDialog.SearchOnOption.AccountName
                            ? q.Where(a => a.Name.Contains(positioning))
                            : q.Where(a => a.Code != null && a.Code.Contains(positioning));
                    }
                }

                var accounts = await q.OrderBy(a => a.Code).ThenBy(a => a.Name)
                    .ToListAsync().ConfigureAwait(true);
                rows = accounts.Select(a => new SrvAccountSearchDialog.AccountRow
                {
                    Id = a.Id, AccNo = a.Code ?? string.Empty, Name = a.Name ?? string.Empty
                }).ToList();
            }
            else if (accountType == SrvSearchOptionsDialog.AccountTypeOption.Creditor)
            {
                var q = db.Suppliers.AsNoTracking().Where(s => s.IsActive);
                if (!string.IsNullOrWhiteSpace(positioning))
                    q = searchOn == SrvSearchOptionsDialog.SearchOnOption.AccountName
                        ? q.Where(s => s.DisplayName.Contains(positioning))
                        : q.Where(s => s.SupplierCode.Contains(positioning));

                var sups = await q.OrderBy(s => s.SupplierCode).ToListAsync().ConfigureAwait(true);
                rows = sups.Select(s => new SrvAccountSearchDialog.AccountRow
                {
                    Id = s.Id, AccNo = s.SupplierCode, Name = s.DisplayName
                }).ToList();
            }
            else
            {
                var q = db.Customers.AsNoTracking().Where(c => c.IsActive);
                if (!string.IsNullOrWhiteSpace(positioning))
                    q = searchOn == SrvSearchOptionsDialog.SearchOnOption.AccountName
                        ? q.Where(c => c.DisplayName!.Contains(positioning))
                        : q.Where(c => c.CustomerCode!.Contains(positioning));

                var custs = await q.OrderBy(c => c.CustomerCode).ToListAsync().ConfigureAwait(true);
                rows = custs.Select(c => new SrvAccountSearchDialog.AccountRow
                {
                    Id = c.Id, AccNo = c.CustomerCode ?? string.Empty, Name = c.DisplayName ?? string.Empty
                }).ToList();
            }

            // An empty result shows a message and never opens the results dialog.
            if (rows.Count == 0)
            {
                MessageBox.Show(this, "No accounts found matching your search.",
                    "Account Search", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new SrvAccountSearchDialog(rows) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            if (dlg.ShowDialog() != true) return;

            // With no current grid row, the first row is used. With no rows at all, current is
            // null and nothing is assigned.
            if (grdLines.CurrentItem is not SrvLineRow current)
                current = _lines.Count > 0 ? _lines[0] : null!;
            if (current is not null)
            {
                // Creditor and customer results can be browsed, but only a ledger account can be
                // assigned to a line.
                if (accountType != SrvSearchOptionsDialog.AccountTypeOption.Ledger)
                {
                    MessageBox.Show(this, "Please select a ledger account for the line.",
                        "Account Search", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                current.AccountId      = dlg.SelectedId;
                current.AccountDisplay = $"{dlg.SelectedAccNo} {dlg.SelectedName}".Trim();
                // When the last row is now filled, a blank row is appended so there is always a
                // free row to type into.
                if (_lines.LastOrDefault()?.IsEmpty == false)
                    _lines.Add(new SrvLineRow());
                RecalcFooter();
            }
        }
        catch (Exception ex) { MessageBox.Show(this, ex.ToString(), "Account Search", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    // ═══════════════════════════════════════════════════════════════════════
    // ACCEPT — POST SRV
    // ═══════════════════════════════════════════════════════════════════════

    private async void BtnAccept_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The button stays disabled for the whole attempt. The finally re-enables it after
            // every early return, error or success.
            btnAccept.IsEnabled = false;

        if (_selectedSupplierId == Guid.Empty)
        {
            MessageBox.Show(this, "Please select a supplier account.",
                "SRV", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var supplierCode  = txtCode.Text.Trim();
        var supplierInvNo = txtSupplierInvNo.Text.Trim();

        if (string.IsNullOrWhiteSpace(supplierInvNo))
        {
            MessageBox.Show(this, "Please enter the Supplier Invoice Number.",
                "SRV", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var connStr = ResolveConnectionString();
        var opts = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(connStr).Options;
        await using var db = new RetailErpDbContext(opts);

        // Flags any SRV-numbered journal whose reference contains the invoice number as a
        // substring. This is only a warning, and answering Yes continues posting.
        var existingSrv = await db.JournalEntries
            .AsNoTracking()
            .AnyAsync(j => j.Reference != null &&
                           j.Reference.Contains(supplierInvNo) &&
                           j.JournalNumber != null &&
                           j.JournalNumber.StartsWith("SRV"))
            .ConfigureAwait(true);

        if (existingSrv &&
            MessageBox.Show(this,
                $"WARNING: Invoice number '{supplierInvNo}' has already been used on a previous SRV.\n\nDo you want to continue posting?",
                "Duplicate Invoice Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // A line is posted only if it has an account and a positive excl. total. Lines with only
        // tax or only a description are skipped without notice.
        var validLines = _lines
            .Where(l => l.AccountId != Guid.Empty && l.TotalExcl > 0)
            .ToList();

        if (validLines.Count == 0)
        {
            MessageBox.Show(this, "Please enter at least one expense line.",
                "SRV", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var srvNumber = txtSrvNumber.Text.Trim();
        // The parsed date is labelled UTC without conversion. An unparseable date falls back to
        // the current UTC time.
        var nowUtc    = DateTime.TryParse(txtDate.Text, out var srvDate)
            ? DateTime.SpecifyKind(srvDate.Date, DateTimeKind.Utc)
            : DateTime.UtcNow;

        var gl = GlAccountService.Current;

        // Lines post one after another, all with the same SRV and invoice numbers. If one fails,
        // earlier lines stay posted and the dialog stays open with the error.
        foreach (var lr in validLines)
        {
            var accountCode = await GetAccountCodeByIdAsync(db, lr.AccountId);
            await _postSrv.ExecuteAsync(
                supplierCode,
                srvNumber,
                supplierInvNo,
                lr.TotalExcl,
                lr.Tax,
                nowUtc,
                accountCode,
                gl.VatInput,
                gl.AccountsPayable,
                allowDuplicatePosting: lr != validLines[0]).ConfigureAwait(true);
        }

        Status($"SRV {srvNumber} posted successfully.");
        MessageBox.Show(this,
            $"SRV {srvNumber} posted successfully.",
            "SRV", MessageBoxButton.OK, MessageBoxImage.Information);

        // The window closes only after every line has posted.
        Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "SRV Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Status(ex.Message);
        }
        finally { btnAccept.IsEnabled = true; }
    }

    /// <summary>
    /// Throws if the account is gone or has no code. Accept's catch reports the error and stops
    /// posting at that line.
    /// </summary>
    private static async Task<string> GetAccountCodeByIdAsync(RetailErpDbContext db, Guid accountId)
    {
        var account = await db.Accounts
            .AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == accountId).ConfigureAwait(true)
            ?? throw new InvalidOperationException($"Account not found: {accountId}");
        return account.Code
            ?? throw new InvalidOperationException($"Account has no code: {accountId}");
    }

    // ═══════════════════════════════════════════════════════════════════════
    // FOOTER
    // ═══════════════════════════════════════════════════════════════════════

    private void RecalcFooter()
    {
        // Rows count toward the totals only when not empty. IsEmpty ignores Tax, so a row holding
        // tax alone, for example 15.00, is left out of every total.
        var totals = _lines.Where(l => !l.IsEmpty).ToList();
        var excl = totals.Sum(l => l.TotalExcl);
        var tax  = totals.Sum(l => l.Tax);
        var incl = totals.Sum(l => l.TotalIncl);

        txtTotalExcl.Text = excl.ToString("0.00", CultureInfo.InvariantCulture);
        txtTotalTax.Text  = tax.ToString("0.00", CultureInfo.InvariantCulture);
        txtTotalIncl.Text = incl.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private void Status(string msg) => txtStatus.Text = msg;

    /// <summary>
    /// Resolved afresh on each call from the application's base directory.
    /// </summary>
    private static string ResolveConnectionString()
        => RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);

    // ═══════════════════════════════════════════════════════════════════════
    // ROW MODEL
    // ═══════════════════════════════════════════════════════════════════════

    private sealed class SrvLineRow : INotifyPropertyChanged
    {
        private Guid _accountId;
        private string _accountDisplay = string.Empty;
        private string _description    = string.Empty;
        private string _supplInv       = string.Empty;
        private decimal _totalExcl;
        private decimal _tax;

        public event PropertyChangedEventHandler? PropertyChanged;

        public Guid AccountId
        {
            get => _accountId;
            set { _accountId = value; OnPropertyChanged(); }
        }

        public string AccountDisplay
        {
            get => _accountDisplay;
            set { _accountDisplay = (value ?? string.Empty).ToUpperInvariant(); OnPropertyChanged(); }
        }

        public string Description
        {
            get => _description;
            set { _description = (value ?? string.Empty).ToUpperInvariant(); OnPropertyChanged(); }
        }

        public string SupplInv
        {
            get => _supplInv;
            set { _supplInv = (value ?? string.Empty).ToUpperInvariant(); OnPropertyChanged(); }
        }

        public decimal TotalExcl
        {
            get => _totalExcl;
            // Negative input is stored as zero; for example, -5 becomes 0. TotalIncl is also
            // announced because it is derived from this value.
            set { _totalExcl = value < 0m ? 0m : value; OnPropertyChanged(); OnPropertyChanged(nameof(TotalIncl)); }
        }

        public decimal Tax
        {
            get => _tax;
            set { _tax = value < 0m ? 0m : value; OnPropertyChanged(); OnPropertyChanged(nameof(TotalIncl)); }
        }

        /// <summary>
        /// Computed on each read rather than stored. For example, 100 excl. plus 15 tax gives 115.
        /// </summary>
        public decimal TotalIncl => TotalExcl + Tax;

        /// <summary>
        /// SupplInv and Tax do not affect emptiness. A row is empty when it has no account, a blank
        /// description and a zero excl. total.
        /// </summary>
        public bool IsEmpty => AccountId == Guid.Empty && string.IsNullOrWhiteSpace(Description) && TotalExcl == 0m;

        private void OnPropertyChanged([CallerMemberName] string? p = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
