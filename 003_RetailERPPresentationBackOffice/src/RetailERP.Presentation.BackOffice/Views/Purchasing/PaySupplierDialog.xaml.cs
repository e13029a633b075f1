/*
 * Records a payment to a supplier in a WPF dialog. It reads active payment methods straight from
 * the PaymentMethods table over SQLite, loads active ledger accounts and narrows them to the
 * chosen method, and lists the supplier's outstanding invoices as editable allocation rows. The
 * user spreads the payment Amount over invoices with the Allocate buttons or by editing the Paid
 * and Discount cells, and row change events keep amounts non-negative and the total current.
 * Posting checks that the invoices shown belong to the typed supplier and that allocations fit the
 * amount, and asks before recording any overpayment as credit. It then hands a SupplierPaymentDto
 * to the posting use case, while the allocation, editing and posting actions each re-check the
 * current user's permission.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Reflection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.Security;
using RetailERP.Infrastructure.Configuration;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

public partial class PaySupplierDialog : Window
{
    private readonly PostSupplierPaymentJournalEntry _postPayment;
    private readonly IAccountingRepository _accounting;
    private readonly IPurchasingRepository _purchasing;
    private readonly PermissionEvaluator _permissionEvaluator = new();
    /// <summary>
    /// The full active account list, ordered by code; ApplyAccountFilter narrows it per payment
    /// method each time the method changes, so it must stay the unfiltered set.
    /// </summary>
    private AccountDto[] _accounts = [];
    /// <summary>
    /// One row per outstanding invoice of the supplier in _loadedSupplierCode; the grid binds to
    /// this same list, and each row's PropertyChanged is wired to AllocationRow_PropertyChanged
    /// while it is in the list.
    /// </summary>
    private readonly List<AllocationRow> _allocations = [];
    private readonly List<PaymentMethodRow> _paymentMethods = [];
    /// <summary>
    /// The trimmed supplier code at the time of the last invoice load, empty or not; posting
    /// compares it against the text box so allocations cannot be posted under a different supplier
    /// than the one they were loaded for.
    /// </summary>
    private string _loadedSupplierCode = string.Empty;

    /// <summary>
    /// Lets one invoice reload run at a time, so an Enter key reload and a reload after supplier
    /// search cannot interleave their clearing and refilling of _allocations.
    /// </summary>
    private readonly SemaphoreSlim _invoiceLoadLock = new(1, 1);

    public PaySupplierDialog(
        PostSupplierPaymentJournalEntry postPayment,
        IAccountingRepository accounting,
        IPurchasingRepository purchasing,
        string? supplierCode = null)
    {
        _postPayment = postPayment ?? throw new ArgumentNullException(nameof(postPayment));
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _purchasing = purchasing ?? throw new ArgumentNullException(nameof(purchasing));

        InitializeComponent();

        // Without permission nothing else is wired and no data is loaded; the dialog only shows
        // the warning once it is loaded and then closes itself as cancelled.
        if (!CanEnterSupplierPayments())
        {
            Loaded += (_, _) =>
            {
                MessageBox.Show(this, "You do not have permission to enter supplier payments.", "Supplier Payments", MessageBoxButton.OK, MessageBoxImage.Warning);
                Services.DialogCloseHelper.CloseCancelled(this);
            };
            return;
        }

        SupplierCodeTextBox.Text = supplierCode ?? string.Empty;
        PaymentDatePicker.SelectedDate = DateTime.Today;
        AmountTextBox.Text = FormatAmount(0m);
        // The method list is filled later by LoadPaymentMethodsAsync; the display and value paths
        // are set here so the combo box shows DisplayName and yields the PaymentMethod value.
        PaymentMethodComboBox.ItemsSource = null;
        PaymentMethodComboBox.DisplayMemberPath = nameof(PaymentMethodRow.DisplayName);
        PaymentMethodComboBox.SelectedValuePath = nameof(PaymentMethodRow.Method);

        SupplierCodeTextBox.KeyDown += SupplierCodeTextBox_KeyDown;
        SupplierCodeTextBox.TextChanged += SupplierCodeTextBox_TextChanged;
        // Changing the method re-filters the posting accounts, because which accounts are offered
        // depends on the method.
        PaymentMethodComboBox.SelectionChanged += (_, _) =>
        {
            ApplyAccountFilter();
            UpdateSummary();
        };
        PaymentRefTextBox.TextChanged += (_, _) => UpdateSummary();
        AllocationsDataGrid.CellEditEnding += AllocationsDataGrid_CellEditEnding;
        AllocationsDataGrid.CurrentCellChanged += (_, _) => UpdateTotals();
        Loaded += PaySupplierDialog_Loaded;
        // Captures the date set automatically above; the Activated handler compares against it to
        // tell an untouched date from one the user picked.
        DateTime? autoDate = PaymentDatePicker.SelectedDate;
        Activated += (_, _) =>
        {
            // Keep today's date current if the dialog stays open past midnight, unless the user has picked a date.
            if (PaymentDatePicker.SelectedDate != autoDate)
                return;

            // For example, opened at 23:50 with today's date and reactivated after midnight, the
            // picker still equals autoDate, so both move to the new day; if the user had picked
            // another date, the early return leaves it alone.
            autoDate = DateTime.Today;
            PaymentDatePicker.SelectedDate = autoDate;
        };
    }

    private bool CanEnterSupplierPayments()
    {
        return _permissionEvaluator.CanEnterSupplierPayments(BackOffice.Security.CurrentUserSession.Current);
    }

    /// <summary>
    /// Runs once the window shows. Order matters: payment methods load first so the account filter
    /// knows a method, then accounts, then invoices. Any failure is shown in the status text and a
    /// message box, and the dialog stays open.
    /// </summary>
    private async void PaySupplierDialog_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // ConfigureAwait(true) throughout resumes on the UI thread, which the control updates
            // after each await need.
            await LoadPaymentMethodsAsync().ConfigureAwait(true);
            await LoadAccountsAsync().ConfigureAwait(true);
            // showError is false so an invoice load failure on open only updates the status text
            // instead of raising a second message box.
            await ReloadInvoicesAsync(showError: false).ConfigureAwait(true);
            UpdateSummary();
            UpdateTotals();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Load Payment Data", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SupplierCodeTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateSummary();
    }

    /// <summary>
    /// Rebuilds _paymentMethods from active rows, default first, then by description and code, and
    /// selects a starting method. Throws when the connection string cannot be resolved or no active
    /// method exists, which the Loaded handler reports.
    /// </summary>
    private async Task LoadPaymentMethodsAsync()
    {
        _paymentMethods.Clear();

        string connectionString = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException("The database connection string could not be resolved.");
        }

        await using var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync().ConfigureAwait(true);

        const string sql = @"
SELECT
    Code,
    Description,
    IsCash,
    IsBank,
    IsCard,
    IsActive,
    IsDefault
FROM PaymentMethods
WHERE IsActive = 1
ORDER BY
    CASE WHEN IsDefault = 1 THEN 0 ELSE 1 END,
    Description,
    Code;";

        await using var command = new SqliteCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(true);

        while (await reader.ReadAsync().ConfigureAwait(true))
        {
            // Null columns become empty strings so the mapping and display code below never see
            // null.
            var code = reader["Code"]?.ToString()?.Trim() ?? string.Empty;
            var description = reader["Description"]?.ToString()?.Trim() ?? string.Empty;

            var isCash = ReadBoolean(reader, "IsCash");
            var isBank = ReadBoolean(reader, "IsBank");
            var isCard = ReadBoolean(reader, "IsCard");
            var isDefault = ReadBoolean(reader, "IsDefault");

            var method = PaymentMethodMapping.FromFlags(
                isCash: isCash,
                isCard: isCard,
                isBank: isBank,
                code: code);

            // Skips a row whose mapped method and code match one already added, so a repeated code
            // yields one entry.
            if (!_paymentMethods.Any(x => x.Method == method && x.Code == code))
            {
                _paymentMethods.Add(new PaymentMethodRow(
                    code,
                    string.IsNullOrWhiteSpace(description) ? code : description,
                    method,
                    isDefault));
            }
        }

        if (_paymentMethods.Count == 0)
        {
            throw new InvalidOperationException("No active payment methods were found in Master Data > Tax Rates / Payment Methods.");
        }

        // Clearing ItemsSource first makes the combo box rebind to the list even though it is the
        // same List instance as before.
        PaymentMethodComboBox.ItemsSource = null;
        PaymentMethodComboBox.ItemsSource = _paymentMethods;

        // Picks the row flagged default, else the first that maps to BANK, else the first row.
        // Setting SelectedItem raises SelectionChanged, which runs ApplyAccountFilter; during the
        // first load _accounts is still empty, so the posting list is cleared until
        // LoadAccountsAsync refilters.
        var selected = _paymentMethods.FirstOrDefault(x => x.IsDefault)
                       ?? _paymentMethods.FirstOrDefault(x => x.Method == PaymentMethod.BANK)
                       ?? _paymentMethods.FirstOrDefault();

        PaymentMethodComboBox.SelectedItem = selected;
    }

    /// <summary>
    /// Keeps only active accounts from the repository search, sorted by code, then refreshes the
    /// posting account list for the current method.
    /// </summary>
    private async Task LoadAccountsAsync()
    {
        var accounts = await _accounting.SearchAccountsAsync(null, 0, 500, CancellationToken.None).ConfigureAwait(true);

        _accounts = accounts
            .Where(a => a.IsActive)
            .OrderBy(a => a.Code)
            .ToArray();

        ApplyAccountFilter();
    }

    /// <summary>
    /// Serialises loads through _invoiceLoadLock and turns any load error into status text, with a
    /// message box only when showError is true. The lock is released in finally so a failed load
    /// does not block later reloads.
    /// </summary>
    private async Task ReloadInvoicesAsync(bool showError)
    {
        await _invoiceLoadLock.WaitAsync().ConfigureAwait(true);
        try
        {
            await LoadInvoicesAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            if (showError)
            {
                MessageBox.Show(this, ex.Message, "Load Supplier Invoices", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            _invoiceLoadLock.Release();
        }
    }

    /// <summary>
    /// Replaces the grid's rows with the outstanding invoices of the supplier in the text box, each
    /// starting with nothing paid or discounted, and reports count and total owing.
    /// </summary>
    private async Task LoadInvoicesAsync()
    {
        var supplierCode = (SupplierCodeTextBox.Text ?? string.Empty).Trim();
        // Recorded before the fetch, so even an empty code or a failed fetch updates it; posting
        // then requires the text box to match it again.
        _loadedSupplierCode = supplierCode;

        // Handlers are detached before the rows are dropped, so discarded rows no longer call into
        // this dialog.
        DetachAllocationEvents();
        _allocations.Clear();
        // The grid is unbound while the list is rebuilt and rebound at the end, because a plain
        // List gives the grid no change notifications of its own.
        AllocationsDataGrid.ItemsSource = null;

        // With no supplier the grid stays empty and the total shows zero.
        if (string.IsNullOrWhiteSpace(supplierCode))
        {
            StatusText.Text = "Enter or select a supplier.";
            UpdateTotals();
            return;
        }

        var invoices = await _purchasing.GetSupplierOutstandingInvoicesAsync(
            supplierCode,
            asOfUtc: null,
            ct: CancellationToken.None).ConfigureAwait(true);

        foreach (var invoice in invoices)
        {
            var row = new AllocationRow
            {
                InvoiceId = invoice.InvoiceId,
                InvoiceNumber = invoice.InvoiceNumber,
                InvoiceDate = invoice.InvoiceDate,
                OutstandingAmount = invoice.OutstandingAmount,
                PaidAmount = 0m,
                DiscountAmount = 0m
            };

            row.PropertyChanged += AllocationRow_PropertyChanged;
            _allocations.Add(row);
        }

        AllocationsDataGrid.ItemsSource = _allocations;
        UpdateTotals();

        var totalOwing = _allocations.Sum(x => x.OutstandingAmount);
        StatusText.Text = invoices.Count == 0
            ? $"No outstanding supplier invoices found for supplier '{supplierCode}'."
            : $"Outstanding invoices: {invoices.Count}. Total owing: {totalOwing:N2}. " +
              "Enter Amount, select the invoice, then click Allocate.";
    }

    private void DetachAllocationEvents()
    {
        foreach (var row in _allocations)
        {
            row.PropertyChanged -= AllocationRow_PropertyChanged;
        }
    }

    /// <summary>
    /// F2 opens supplier search and Enter reloads invoices for the typed code; both mark the key
    /// handled so the text box does not act on it too.
    /// </summary>
    private async void SupplierCodeTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F2)
        {
            e.Handled = true;
            await OpenSupplierSearchAsync().ConfigureAwait(true);
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await ReloadInvoicesAsync(showError: true).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Opens the shared account search dialog, presets it for a creditor search on the current
    /// code, and on a confirmed selection puts the chosen supplier's code in the text box and
    /// reloads its invoices.
    /// </summary>
    private async Task OpenSupplierSearchAsync()
    {
        var dlg = new Views.Shared.AccountSearchDialog();

        // Controls are located by name once the search dialog has loaded; any name that is not
        // found returns null and its step is skipped.
        dlg.Loaded += async (_, _) =>
        {
            var rbCreditor = dlg.FindName("rbCreditor") as RadioButton;
            if (rbCreditor is not null)
                rbCreditor.IsChecked = true;

            var txtValue = dlg.FindName("txtValue") as TextBox;
            if (txtValue is not null && !string.IsNullOrWhiteSpace(SupplierCodeTextBox.Text))
            {
                txtValue.Text = SupplierCodeTextBox.Text.Trim();
            }

            // Waits 100 ms, resuming on the UI thread, before raising the search button's Click so
            // the search runs with the preset values.
            await Task.Delay(100).ConfigureAwait(true);
            (dlg.FindName("btnSearch") as Button)?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        };

        var result = dlg.ShowDialog();

        if (result == true && dlg.Action == Views.Shared.AccountSearchAction.Select && dlg.SelectedCustomer is not null)
        {
            // The selected object's type is not fixed here, so its code is read by reflection,
            // trying SupplierCode and then Code.
            var code = GetStringByName(dlg.SelectedCustomer, "SupplierCode")
                       ?? GetStringByName(dlg.SelectedCustomer, "Code");

            if (string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show(
                    this,
                    "The selected supplier did not return a supplier code.",
                    "Supplier Search",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            SupplierCodeTextBox.Text = code.Trim();
            UpdateSummary();
            await ReloadInvoicesAsync(showError: true).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Reads a public instance property by name, ignoring case, and returns its value as text. A
    /// null object, a missing or unreadable property, a null value or any exception during the read
    /// all give null.
    /// </summary>
    private static string? GetStringByName(object? obj, string propertyName)
    {
        try
        {
            var prop = obj?.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase);
            if (prop is null || !prop.CanRead)
                return null;

            return prop.GetValue(obj)?.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Spreads the Amount over the selected invoices only, oldest invoice date first and then by
    /// invoice number ignoring case, after clearing every row's allocation. For example, Amount
    /// 1000 with A (January, 600 owing) and B (February, 700 owing) selected gives A 600 and B 400;
    /// Amount 1500 gives A 600, B 700 and reports 200 unallocated.
    /// </summary>
    private void BtnAllocateSelected_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEnterSupplierPayments())
        {
            MessageBox.Show(this, "You do not have permission to allocate supplier payments.", "Supplier Payments", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var selected = AllocationsDataGrid.SelectedItems
            .OfType<AllocationRow>()
            .ToList();

        if (selected.Count == 0)
        {
            MessageBox.Show(this, "Select one or more outstanding invoices in the list, then click Allocate.",
                "Allocate", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var paymentAmount = ParseAmountOrZero(AmountTextBox.Text);
        if (paymentAmount <= 0m)
        {
            MessageBox.Show(this, "Enter the payment Amount first, then select the invoice and click Allocate.",
                "Allocate", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Every row is reset, not just the selected ones, so earlier allocations to other invoices
        // are dropped by each Allocate click.
        foreach (var row in _allocations)
        {
            row.PaidAmount = 0m;
            row.DiscountAmount = 0m;
        }

        var remaining = paymentAmount;
        foreach (var row in selected.OrderBy(x => x.InvoiceDate).ThenBy(x => x.InvoiceNumber, StringComparer.OrdinalIgnoreCase))
        {
            if (remaining <= 0m)
                break;

            var toApply = Math.Min(row.OutstandingAmount, remaining);
            row.PaidAmount = toApply;
            row.DiscountAmount = 0m;
            remaining -= toApply;
        }

        // Re-reads the rows into the grid after the amounts were set in code.
        AllocationsDataGrid.Items.Refresh();
        UpdateTotals();

        if (selected.Count == 1)
        {
            var row = selected[0];
            // Remainders of one cent or less are treated as fully allocated in the message.
            StatusText.Text = remaining > 0.01m
                ? $"Allocated R {row.PaidAmount:N2} to {row.InvoiceNumber}. R {remaining:N2} remains unallocated on this payment."
                : $"Allocated R {row.PaidAmount:N2} to invoice {row.InvoiceNumber}.";
        }
        else
        {
            StatusText.Text = remaining > 0.01m
                ? $"Allocated to {selected.Count} selected invoices. R {remaining:N2} remains unallocated on this payment."
                : $"Allocated payment amount across {selected.Count} selected invoices.";
        }
    }

    /// <summary>
    /// Fills every row in list order, each up to its outstanding amount, until the Amount runs out.
    /// With no positive Amount the target becomes the total outstanding, so every invoice is paid
    /// in full.
    /// </summary>
    private void BtnAllocateAll_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEnterSupplierPayments())
        {
            MessageBox.Show(this, "You do not have permission to allocate supplier payments.", "Supplier Payments", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var amount = ParseAmountOrZero(AmountTextBox.Text);
        if (amount <= 0m)
        {
            amount = _allocations.Sum(x => x.OutstandingAmount);
        }

        foreach (var row in _allocations)
        {
            row.PaidAmount = 0m;
            row.DiscountAmount = 0m;
        }

        var remaining = amount;
        foreach (var row in _allocations)
        {
            if (remaining <= 0m)
                break;

            var toApply = Math.Min(row.OutstandingAmount, remaining);
            row.PaidAmount = toApply;
            row.DiscountAmount = 0m;
            remaining -= toApply;
        }

        AllocationsDataGrid.Items.Refresh();
        UpdateTotals();
        // Here any positive remainder is reported, unlike Allocate Selected, which ignores one
        // cent or less.
        StatusText.Text = remaining > 0m
            ? $"All open invoices covered oldest-first. R {remaining:N2} left as unallocated credit on this payment."
            : "Allocate All applied (oldest invoices first). Select a specific invoice and Allocate if you need a different invoice.";
    }

    /// <summary>
    /// Sets every row's paid and discount amounts back to zero; the Amount text is left as it is.
    /// </summary>
    private void BtnClearAllocations_Click(object sender, RoutedEventArgs e)
    {
        if (!CanEnterSupplierPayments())
        {
            MessageBox.Show(this, "You do not have permission to modify allocations.", "Supplier Payments", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        foreach (var row in _allocations)
        {
            row.PaidAmount = 0m;
            row.DiscountAmount = 0m;
        }

        AllocationsDataGrid.Items.Refresh();
        UpdateTotals();
        StatusText.Text = "All allocations cleared. Enter Amount, select an invoice, then Allocate.";
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        Services.DialogCloseHelper.CloseCancelled(this);
    }

    /// <summary>
    /// Validates the entry and posts the payment through the use case, closing the dialog with a
    /// true result on success. The Post button stays disabled while this runs and is re-enabled in
    /// finally, so every early return and any failure also re-enable it.
    /// </summary>
    private async void BtnPost_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            BtnPost.IsEnabled = false;

            if (!CanEnterSupplierPayments())
            {
                MessageBox.Show(this, "You do not have permission to post supplier payments.", "Supplier Payments", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var supplierCode = (SupplierCodeTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(supplierCode))
            {
                MessageBox.Show(this, "Supplier code is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The typed code must match the code whose invoices are loaded, ignoring case; after
            // typing a new code without pressing Enter, the grid still holds the previous
            // supplier's invoices.
            if (!string.Equals(supplierCode, _loadedSupplierCode, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "The supplier code has changed. Press Enter to load this supplier's invoices, then allocate again.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only rows with something paid or discounted are sent.
            var allocations = _allocations
                .Where(x => x.PaidAmount > 0m || x.DiscountAmount > 0m)
                .Select(x => new SupplierPaymentAllocationDto(
                    x.InvoiceId,
                    x.InvoiceNumber,
                    x.InvoiceDate,
                    x.OutstandingAmount,
                    x.PaidAmount,
                    x.DiscountAmount))
                .ToArray();

            if (allocations.Length == 0)
            {
                MessageBox.Show(this, "Enter at least one allocation.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Discounts count toward the total alongside payments, so paying 900 with a 100
            // discount allocates 1000.
            var allocationTotal = allocations.Sum(x => x.PaidAmount + x.DiscountAmount);

            // An empty, zero or negative Amount is replaced by the allocation total and written
            // back to the text box, so posting without typing an amount pays exactly what was
            // allocated.
            var amount = ParseAmountOrZero(AmountTextBox.Text);
            if (amount <= 0m)
            {
                amount = allocationTotal;
                AmountTextBox.Text = FormatAmount(amount);
            }

            if (amount <= 0m)
            {
                MessageBox.Show(this, "Enter a valid payment amount.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // SelectedValue is the chosen account's Id, as set by ApplyAccountFilter; with nothing
            // selected the pattern fails and posting stops.
            if (PostingAccountComboBox.SelectedValue is not Guid postingAccountId)
            {
                MessageBox.Show(this, "Select a posting account.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var paymentMethod = ResolvePaymentMethod();

            var reference = string.IsNullOrWhiteSpace(PaymentRefTextBox.Text)
                ? null
                : PaymentRefTextBox.Text.Trim();

            var notes = string.IsNullOrWhiteSpace(NotesTextBox.Text)
                ? null
                : NotesTextBox.Text.Trim();

            // An empty date picker posts with today's date.
            var paymentDate = PaymentDatePicker.SelectedDate ?? DateTime.Today;

            // One cent of tolerance absorbs rounding; allocations above the amount by more than
            // that are rejected.
            if (allocationTotal > amount + 0.01m)
            {
                MessageBox.Show(
                    this,
                    $"Allocation total (R {allocationTotal:N2}) exceeds the payment amount (R {amount:N2}). " +
                    "Reduce your allocations or increase the payment amount.",
                    "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The part of the payment not allocated to invoices. For example, Amount 1000 with 900
            // allocated leaves 100, which needs the user's Yes before posting continues; 0.01 or
            // less posts without asking.
            var credit = amount - allocationTotal;

            if (credit > 0.01m)
            {
                var confirm = MessageBox.Show(
                    this,
                    $"Payment amount (R {amount:N2}) exceeds invoice allocations (R {allocationTotal:N2}).\n\n" +
                    $"R {credit:N2} will be posted as a credit on {supplierCode}'s account " +
                    "and will automatically offset future charges.\n\nContinue?",
                    "Overpayment — Credit on Account",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirm != MessageBoxResult.Yes)
                    return;
            }

            // SupplierId is Guid.Empty and the supplier is given by code only; the posting account
            // chosen in the dialog is passed as BankAccountId.
            var dto = new SupplierPaymentDto(
                SupplierId: Guid.Empty,
                SupplierCode: supplierCode,
                PaymentDate: paymentDate,
                PaymentMethod: paymentMethod,
                BankAccountId: postingAccountId,
                Reference: reference,
                Notes: notes,
                TotalAmount: amount,
                Allocations: allocations);

            // The payables ledger code comes from the GL account service, with the literal "2100"
            // used when reading it throws.
            await _postPayment.ExecuteAsync(
                dto,
                ResolveGlCode(s => s.AccountsPayable, "2100"),
                CancellationToken.None).ConfigureAwait(true);

            StatusText.Text = credit > 0.01m
                ? $"Payment posted. R {credit:N2} credit recorded on {supplierCode}'s account."
                : "Payment posted successfully.";

            Services.DialogCloseHelper.Close(this, true);
        }
        catch (Exception ex)
        {
            // The status text gets the full exception text, including stack trace, while the
            // message box shows only the message.
            StatusText.Text = ex.ToString();
            MessageBox.Show(this, ex.Message, "Payment failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnPost.IsEnabled = true;
        }
    }

    /// <summary>
    /// Applies a typed Paid or Discount value to its row, clamped to zero when negative, and
    /// cancels the edit when the user lacks permission. Columns are recognised by header text, so
    /// renaming the Paid or Discount header in the grid would make this handler ignore those edits.
    /// </summary>
    private void AllocationsDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (!CanEnterSupplierPayments())
        {
            MessageBox.Show(this, "You do not have permission to edit allocations.", "Supplier Payments", MessageBoxButton.OK, MessageBoxImage.Warning);
            e.Cancel = true;
            return;
        }

        if (e.Row.Item is not AllocationRow row)
        {
            return;
        }

        if (e.EditingElement is not TextBox tb)
        {
            return;
        }

        // Unparseable text becomes zero through ParseAmountOrZero, so a typo clears the cell's
        // amount rather than keeping the old one.
        var value = ParseAmountOrZero(tb.Text);
        if (value < 0m)
        {
            value = 0m;
        }

        var header = e.Column.Header?.ToString() ?? string.Empty;
        var isPaid = string.Equals(header, "Paid", StringComparison.OrdinalIgnoreCase);
        var isDiscount = string.Equals(header, "Discount", StringComparison.OrdinalIgnoreCase);

        if (!isPaid && !isDiscount)
        {
            return;
        }

        // The row update is queued on the dispatcher so it runs after the grid finishes this edit,
        // leaving the value parsed here as the one the row keeps.
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            if (isPaid)
            {
                row.PaidAmount = value;
            }
            else
            {
                row.DiscountAmount = value;
            }

            NormalizeAllocationRow(row);
            UpdateTotals();
        }));
    }
    /// <summary>
    /// Keeps amounts non-negative and the total current whenever a row's paid or discount amount
    /// changes, whether from an edit or from the Allocate buttons.
    /// </summary>
    private void AllocationRow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not AllocationRow row)
        {
            return;
        }

        if (string.Equals(e.PropertyName, nameof(AllocationRow.PaidAmount), StringComparison.Ordinal)
            || string.Equals(e.PropertyName, nameof(AllocationRow.DiscountAmount), StringComparison.Ordinal))
        {
            // Clamping a negative amount sets it to zero, which raises this handler once more;
            // that nested call finds nothing negative, and the setter's equality check stops
            // further events.
            NormalizeAllocationRow(row);
            UpdateTotals();
        }
    }

    /// <summary>
    /// Raises negative paid or discount amounts to zero; there is no upper limit against the
    /// outstanding amount here.
    /// </summary>
    private static void NormalizeAllocationRow(AllocationRow row)
    {
        if (row.PaidAmount < 0m)
        {
            row.PaidAmount = 0m;
        }

        if (row.DiscountAmount < 0m)
        {
            row.DiscountAmount = 0m;
        }
    }

    /// <summary>
    /// Rebinds the posting account list to the accounts allowed for the selected payment method and
    /// preselects one, or clears the list when no accounts are loaded or none match.
    /// </summary>
    private void ApplyAccountFilter()
    {
        if (_accounts.Length == 0)
        {
            PostingAccountComboBox.ItemsSource = null;
            PostingAccountComboBox.SelectedIndex = -1;
            return;
        }

        var method = ResolvePaymentMethod();

        var filtered = PaymentAccountCodes.FilterAccountsForMethod(_accounts, method, a => a.Code);

        PostingAccountComboBox.ItemsSource = filtered;
        PostingAccountComboBox.DisplayMemberPath = nameof(AccountDto.Code);
        PostingAccountComboBox.SelectedValuePath = nameof(AccountDto.Id);

        if (filtered.Count > 0)
        {
            AccountDto? preferred;
            // For CASH the first account recognised as a cash account is preferred; for other
            // methods the account with code "1110" is preferred; when none fits, the first
            // filtered account is used.
            if (method == PaymentMethod.CASH)
            {
                preferred = filtered.FirstOrDefault(a => PaymentAccountCodes.IsCashAccount(a.Code));
            }
            else
            {
                preferred = filtered.FirstOrDefault(a =>
                    string.Equals(a.Code, "1110", StringComparison.OrdinalIgnoreCase));
            }

            PostingAccountComboBox.SelectedValue = (preferred ?? filtered[0]).Id;
        }
        else
        {
            PostingAccountComboBox.SelectedIndex = -1;
        }
    }

    /// <summary>
    /// Reads the method from the selected row, else from the selected value, and falls back to BANK
    /// when nothing is selected, so the account filter and posting always get a method.
    /// </summary>
    private PaymentMethod ResolvePaymentMethod()
    {
        if (PaymentMethodComboBox.SelectedItem is PaymentMethodRow row)
        {
            return row.Method;
        }

        if (PaymentMethodComboBox.SelectedValue is PaymentMethod method)
        {
            return method;
        }

        return PaymentMethod.BANK;
    }

    /// <summary>
    /// Mirrors supplier, method and reference into the summary texts, showing "-" for any that is
    /// blank.
    /// </summary>
    private void UpdateSummary()
    {
        SupplierSummaryText.Text = string.IsNullOrWhiteSpace(SupplierCodeTextBox.Text)
            ? "-"
            : SupplierCodeTextBox.Text.Trim();

        MethodSummaryText.Text = PaymentMethodComboBox.SelectedItem is PaymentMethodRow row
            ? row.DisplayName
            : PaymentMethodComboBox.SelectedItem?.ToString() ?? "-";

        ReferenceSummaryText.Text = string.IsNullOrWhiteSpace(PaymentRefTextBox.Text)
            ? "-"
            : PaymentRefTextBox.Text.Trim();
    }

    /// <summary>
    /// Shows the sum of paid and discount amounts over all rows, so discounts are included in this
    /// total.
    /// </summary>
    private void UpdateTotals()
    {
        var total = _allocations.Sum(x => x.PaidAmount + x.DiscountAmount);
        TotalPaidText.Text = total.ToString("N2");
    }


    /// <summary>
    /// Maps CASH, BANK and CARD by code, ignoring case; any other code maps to BANK, and the result
    /// is true for every input.
    /// </summary>
    private bool TryMapPaymentMethodFromCode(string code, out PaymentMethod method)
    {
        method = PaymentMethod.BANK;

        return code.ToUpperInvariant() switch
        {
            "CASH" => SetAndReturn(PaymentMethod.CASH, out method),
            "BANK" => SetAndReturn(PaymentMethod.BANK, out method),
            "CARD" => SetAndReturn(PaymentMethod.CARD, out method),
            _ => SetAndReturn(PaymentMethod.BANK, out method)
        };
    }

    /// <summary>
    /// Assigns the out value and returns true, which lets each switch arm above set the method
    /// inline.
    /// </summary>
    private static bool SetAndReturn(PaymentMethod value, out PaymentMethod result)
    {
        result = value;
        return true;
    }

    /// <summary>
    /// Reads a flag column that may be stored as an integer, boolean, decimal or text. NULL is
    /// false, numbers are true when non-zero, text "True" or "1" is true, and anything else, such
    /// as "yes", is false.
    /// </summary>
    private static bool ReadBoolean(SqliteDataReader reader, string columnName)
    {
        var ordinal = reader.GetOrdinal(columnName);
        if (reader.IsDBNull(ordinal))
        {
            return false;
        }

        var value = reader.GetValue(ordinal);

        return value switch
        {
            bool b => b,
            byte b => b != 0,
            short s => s != 0,
            int i => i != 0,
            long l => l != 0,
            decimal d => d != 0,
            string s when bool.TryParse(s, out var parsedBool) => parsedBool,
            string s when int.TryParse(s, out var parsedInt) => parsedInt != 0,
            _ => false
        };
    }

    /// <summary>
    /// Parses an amount leniently and returns zero for blank or unparseable text. The current
    /// culture is tried first, then invariant; negative values can come back, so callers check for
    /// amounts above zero themselves.
    /// </summary>
    private static decimal ParseAmountOrZero(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return 0m;
        }

        var text = raw.Trim();

        if (decimal.TryParse(
                text,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign
                | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands
                | NumberStyles.AllowCurrencySymbol,
                CultureInfo.CurrentCulture,
                out var valueCurrent))
        {
            return valueCurrent;
        }

        if (decimal.TryParse(
                text,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign
                | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands
                | NumberStyles.AllowCurrencySymbol,
                CultureInfo.InvariantCulture,
                out var valueInvariant))
        {
            return valueInvariant;
        }

        // Last resort: spaces are removed and a comma is read as the decimal point. For example,
        // if "1.234,56" fails both culture parses, the dots are dropped and the comma turned into
        // a point, giving 1234.56; "12,5" becomes 12.5 the same way.
        var normalized = text.Replace(" ", string.Empty);
        if (normalized.Contains(',') && normalized.Contains('.'))
        {
            normalized = normalized.Replace(".", string.Empty).Replace(',', '.');
        }
        else if (normalized.Contains(','))
        {
            normalized = normalized.Replace(',', '.');
        }

        if (decimal.TryParse(
                normalized,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign
                | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands
                | NumberStyles.AllowCurrencySymbol,
                CultureInfo.InvariantCulture,
                out var valueNormalized))
        {
            return valueNormalized;
        }

        return 0m;
    }

    /// <summary>
    /// Formats with two decimals and group separators in the current culture, which
    /// ParseAmountOrZero reads back first.
    /// </summary>
    private static string FormatAmount(decimal amount)
    {
        return amount.ToString("N2", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Any exception from the service lookup or the selector yields the fallback code.
    /// </summary>
    private static string ResolveGlCode(Func<Services.GlAccountService, string> selector, string fallback)
    {
        try { return selector(Services.GlAccountService.Current); }
        catch { return fallback; }
    }

    /// <summary>
    /// One outstanding invoice in the grid. Only PaidAmount and DiscountAmount raise change
    /// notifications, and they do so only when the value actually changes; the invoice fields are
    /// set once when the row is built.
    /// </summary>
    private sealed class AllocationRow : INotifyPropertyChanged
    {
        private decimal _paidAmount;
        private decimal _discountAmount;

        public Guid InvoiceId { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        public DateTime InvoiceDate { get; set; }
        public decimal OutstandingAmount { get; set; }

        public decimal PaidAmount
        {
            get => _paidAmount;
            set
            {
                if (_paidAmount == value) return;
                _paidAmount = value;
                OnPropertyChanged(nameof(PaidAmount));
            }
        }

        public decimal DiscountAmount
        {
            get => _discountAmount;
            set
            {
                if (_discountAmount == value) return;
                _discountAmount = value;
                OnPropertyChanged(nameof(DiscountAmount));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// One active payment method as listed in the combo box, pairing the stored code and
    /// description with the mapped PaymentMethod and its default flag.
    /// </summary>
    private sealed class PaymentMethodRow
    {
        public PaymentMethodRow(string code, string description, PaymentMethod method, bool isDefault)
        {
            Code = code;
            Description = description;
            Method = method;
            IsDefault = isDefault;
        }

        public string Code { get; }
        public string Description { get; }
        public PaymentMethod Method { get; }
        public bool IsDefault { get; }
        /// <summary>
        /// Shows "Description (Code)", or just the code when the description is blank.
        /// </summary>
        public string DisplayName => !string.IsNullOrWhiteSpace(Description) ? $"{Description} ({Code})" : Code;

        public override string ToString() => DisplayName;
    }
}
