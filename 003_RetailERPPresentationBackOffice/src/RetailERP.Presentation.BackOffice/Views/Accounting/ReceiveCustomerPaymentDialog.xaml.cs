/*
 * Records a customer receipt. It resolves a customer from a typed or searched code, lists that
 * customer's invoices with a positive outstanding balance as editable allocation rows, lets the
 * user spread a receipt amount over them, and posts through either the post or the amend use case.
 * Loading runs in a fixed order: payment methods, active accounts, any amend context carried in
 * Tag, outstanding invoices, then the earlier allocations of an amended receipt. The handlers
 * share _selectedCustomerId, the _allocations list bound to the grid, and the Amount text, which
 * allocation changes keep at least as large as the allocation total. Permission checks run when
 * the dialog opens, when the method changes, when allocations are edited and again when posting.
 */
using System.ComponentModel;
using System.Data.Common;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Help;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;
using RetailERP.Presentation.BackOffice.Views.Shared;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class ReceiveCustomerPaymentDialog : Window
{
    /// <summary>
    /// Each permission helper below passes CurrentUserSession.Current at the moment of the check,
    /// so every check uses whichever session is current at that time.
    /// </summary>
    private readonly PermissionEvaluator _permissionEvaluator = new();
    private readonly PostCustomerReceiptJournalEntry _postReceipt;
    /// <summary>
    /// Stored as passed, so it can be null; BtnPost_Click throws InvalidOperationException only
    /// when an amend context is present and this is null.
    /// </summary>
    private readonly AmendCustomerReceiptJournalEntry _amendReceipt;
    private readonly IAccountingRepository _accounting;
    private readonly GetCustomerAccountsReceivableAging _getCustomerAging;
    private readonly ICustomerRepository _customers;

    /// <summary>
    /// Id of the customer matched to TxtCustomerCode. Every text change clears it, and
    /// LoadInvoicesAsync, OpenCustomerSearchAsync and ApplyAmendContextIfNeeded set it. Posting
    /// refuses a null or empty value.
    /// </summary>
    private Guid? _selectedCustomerId;
    /// <summary>
    /// Active accounts ordered by code. This is the unfiltered pool that ApplyAccountFilter narrows
    /// for each payment method, and it stays empty until LoadAccountsAsync finishes.
    /// </summary>
    private AccountDto[] _accounts = [];
    /// <summary>
    /// The grid is bound to this list instance, which is cleared and refilled but never replaced.
    /// Every row added must get AllocationRow_PropertyChanged attached, and the rows must be
    /// detached through DetachAllocationEvents before the list is cleared.
    /// </summary>
    private readonly List<AllocationRow> _allocations = [];
    /// <summary>
    /// Replaced as a whole by LoadPaymentMethodsAsync, which also makes it the combo's ItemsSource;
    /// SelectDefaultPaymentMethod picks from it.
    /// </summary>
    private List<PaymentMethodRow> _paymentMethods = [];
    /// <summary>
    /// A one-slot gate around invoice loading. Loaded, Enter and a search selection can each start
    /// a reload, and without the gate two reloads could interleave their clear and fill steps
    /// across awaits.
    /// </summary>
    private readonly SemaphoreSlim _invoiceLoadLock = new(1, 1);

    /// <summary>
    /// Every dependency except amendReceipt is required. When the user may not enter receipts, only
    /// a Loaded handler that warns and closes is attached, and the constructor returns before any
    /// field default, handler or data load is set up.
    /// </summary>
    public ReceiveCustomerPaymentDialog(
        PostCustomerReceiptJournalEntry postReceipt,
        IAccountingRepository accounting,
        GetCustomerAccountsReceivableAging getCustomerAging,
        ICustomerRepository customers,
        string? customerCode,
        AmendCustomerReceiptJournalEntry? amendReceipt = null)
    {
        _postReceipt = postReceipt ?? throw new ArgumentNullException(nameof(postReceipt));
        _amendReceipt = amendReceipt!;
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _getCustomerAging = getCustomerAging ?? throw new ArgumentNullException(nameof(getCustomerAging));
        _customers = customers ?? throw new ArgumentNullException(nameof(customers));

        InitializeComponent();
        HelpContextHelper.Attach(this, "debtors-payment");

        // The warning is deferred to Loaded so the window exists as the message box owner and can
        // be closed through DialogCloseHelper.
        if (!CanEnterCustomerReceipts())
        {
            Loaded += (_, _) =>
            {
                MessageBox.Show(
                    this,
                    "You do not have permission to enter customer receipts.",
                    "Customer Receipts",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                DialogCloseHelper.CloseCancelled(this);
            };

            return;
        }

        // Seeds the customer code that the Loaded sequence resolves against the repository; a null
        // code becomes an empty box.
        TxtCustomerCode.Text = customerCode ?? string.Empty;
        PaymentDatePicker.SelectedDate = DateTime.Today;
        // Zero is the "blank" amount: Allocate All and posting both treat an amount of zero or
        // less as a request to derive the amount from the allocations.
        TxtAmount.Text = FormatAmount(0m);
        CustomerSummaryText.Text = string.Empty;
        MethodSummaryText.Text = string.Empty;
        ReferenceSummaryText.Text = string.Empty;
        TotalPaidText.Text = FormatAmount(0m);
        StatusText.Text = "Enter values, type Paid against the correct invoice(s), then Post Receipt.";

        TxtCustomerCode.KeyDown += TxtCustomerCode_KeyDown;
        TxtCustomerCode.TextChanged += TxtCustomerCode_TextChanged;
        CmbAccount.KeyDown += CmbAccount_KeyDown;
        // Revalidates cash permission on every selection change. A CASH pick by a user without
        // cash rights is reverted through SelectDefaultPaymentMethod, which sets a new
        // SelectedItem and so re-enters this handler with that selection. Otherwise the account
        // list is refiltered for the new method.
        CmbPaymentMethod.SelectionChanged += (_, _) =>
        {
            var method = ResolvePaymentMethod();
            if (method == PaymentMethod.CASH && !CanAllowCashReceipt())
            {
                MessageBox.Show(
                    this,
                    "You do not have permission to use CASH receipts.",
                    "Customer Receipts",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                SelectDefaultPaymentMethod();
                return;
            }

            ApplyAccountFilter();
            UpdateSummary();
        };
        TxtReference.TextChanged += (_, _) => UpdateSummary();
        // Paid edits are applied through CellEditEnding; CurrentCellChanged recomputes the total
        // whenever focus moves to another cell.
        DgAllocations.CellEditEnding += DgAllocations_CellEditEnding;
        DgAllocations.CurrentCellChanged += (_, _) => UpdateTotals();

        Loaded += ReceiveCustomerPaymentDialog_Loaded;
        // autoDate holds the last date set automatically. Example: the dialog opens on day 1, so
        // the picker and autoDate are both day 1. On reactivation on day 2 the picker still equals
        // autoDate, so both move to day 2. If the user had picked day 5, the picker differs from
        // autoDate and is left alone.
        DateTime? autoDate = PaymentDatePicker.SelectedDate;
        Activated += (_, _) =>
        {
            // Refresh the date each time the dialog window is brought back into
            // focus, unless the user has picked a date. Otherwise, if the user opens the dialog and leaves it open
            // overnight, the receipt date keeps whatever DateTime.Today was at
            // construction time (yesterday's date in a long-running session)
            // and posts a backdated journal entry for that next-day receipt.
            if (PaymentDatePicker.SelectedDate != autoDate)
                return;

            autoDate = DateTime.Today;
            PaymentDatePicker.SelectedDate = autoDate;
        };
    }

    private bool CanEnterCustomerReceipts()
    {
        return _permissionEvaluator.CanEnterCustomerReceipts(CurrentUserSession.Current);
    }

    private bool CanAllocateCustomerReceipts()
    {
        return _permissionEvaluator.CanAllocateCustomerReceipts(CurrentUserSession.Current);
    }

    /// <summary>
    /// The cash right is consulted in four places: method selection, the default-method choice,
    /// account filtering and posting.
    /// </summary>
    private bool CanAllowCashReceipt()
    {
        return _permissionEvaluator.CanAllowCashReceipt(CurrentUserSession.Current);
    }

    /// <summary>
    /// Errors are caught here because this is an async void event handler. Payment methods load
    /// first because ApplyAccountFilter reads the selected method. The amend context must set the
    /// code and customer id before the invoice reload resolves them. Amend allocations then merge
    /// into the rows that reload produced. Invoice load failures are absorbed by
    /// ReloadInvoicesAsync and appear only in StatusText, since showError is false.
    /// </summary>
    private async void ReceiveCustomerPaymentDialog_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await LoadPaymentMethodsAsync();
            await LoadAccountsAsync();
            ApplyAmendContextIfNeeded();
            await ReloadInvoicesAsync(showError: false);
            await PopulateAmendAllocationsAsync();
            UpdateSummary();
            UpdateTotals();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Load Receipt Data", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Any edit, including programmatic assignments of TxtCustomerCode.Text, drops the resolved id.
    /// Posting then stops at "Select a customer first" until a reload or search resolves the code
    /// again.
    /// </summary>
    private void TxtCustomerCode_TextChanged(object sender, TextChangedEventArgs e)
    {
        _selectedCustomerId = null;
        UpdateSummary();
    }

    /// <summary>
    /// Builds a short-lived DbContext of its own from the resolved connection string and reads the
    /// methods with raw SQL instead of going through a repository. The context, command and reader
    /// are all disposed by await using when the method exits.
    /// </summary>
    private async Task LoadPaymentMethodsAsync()
    {
        var root = AppContext.BaseDirectory;
        var connectionString = RetailErpConnectionStringResolver.Resolve(null, root);

        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(connectionString)
            .Options;

        await using var db = new RetailErpDbContext(options);
        var conn = db.Database.GetDbConnection();

        // The connection belongs to the context; it is opened only if it is not already open.
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();

        // Columns are read by ordinal below, so this SELECT order must match indices 0 to 5.
        // Defaults sort first, so the FirstOrDefault lookups in SelectDefaultPaymentMethod meet
        // default rows before the others.
        cmd.CommandText = @"
SELECT
    Code,
    Description,
    IsCash,
    IsBank,
    IsCard,
    IsDefault
FROM PaymentMethods
WHERE IsActive = 1
ORDER BY IsDefault DESC, Code ASC;";

        var result = new List<PaymentMethodRow>();

        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            // NULL text columns become empty strings and NULL flag columns become false, so a row
            // with no flags resolves to CASH in ResolvePaymentMethod.
            result.Add(new PaymentMethodRow
            {
                Code = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                Description = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                IsCash = !reader.IsDBNull(2) && reader.GetBoolean(2),
                IsBank = !reader.IsDBNull(3) && reader.GetBoolean(3),
                IsCard = !reader.IsDBNull(4) && reader.GetBoolean(4),
                IsDefault = !reader.IsDBNull(5) && reader.GetBoolean(5)
            });
        }

        // With no active rows, three built-in methods are used instead. The default flag goes to
        // CASH when the user may take cash and to BANK otherwise, so exactly one fallback row is
        // the default.
        if (result.Count == 0)
        {
            result.Add(new PaymentMethodRow
            {
                Code = "CASH",
                Description = "Cash",
                IsCash = true,
                IsDefault = CanAllowCashReceipt()
            });
            result.Add(new PaymentMethodRow
            {
                Code = "BANK",
                Description = "Bank",
                IsBank = true,
                IsDefault = !CanAllowCashReceipt()
            });
            result.Add(new PaymentMethodRow
            {
                Code = "CARD",
                Description = "Card",
                IsCard = true,
                IsDefault = false
            });
        }

        // Setting ItemsSource and then selecting the default raises SelectionChanged, which runs
        // the cash check and ApplyAccountFilter. During Loaded, _accounts is still empty at this
        // point, so that filter clears the account combo until LoadAccountsAsync filters again.
        _paymentMethods = result;
        CmbPaymentMethod.ItemsSource = _paymentMethods;
        CmbPaymentMethod.DisplayMemberPath = nameof(PaymentMethodRow.Description);

        SelectDefaultPaymentMethod();
    }

    private void SelectDefaultPaymentMethod()
    {
        // Two preference chains. With cash rights: a default row, else the first cash row, else
        // the first row. Without: a default non-cash row, else bank, else card, else the first
        // row. Example: rows [CASH (default), BANK] for a user without cash rights gives BANK. An
        // empty list yields null and clears the selection.
        var selected = CanAllowCashReceipt()
            ? _paymentMethods.FirstOrDefault(x => x.IsDefault) ??
              _paymentMethods.FirstOrDefault(x => x.IsCash) ??
              _paymentMethods.FirstOrDefault()
            : _paymentMethods.FirstOrDefault(x => x.IsDefault && !x.IsCash) ??
              _paymentMethods.FirstOrDefault(x => x.IsBank) ??
              _paymentMethods.FirstOrDefault(x => x.IsCard) ??
              _paymentMethods.FirstOrDefault();

        CmbPaymentMethod.SelectedItem = selected;
    }

    private async Task LoadAccountsAsync()
    {
        var all = await _accounting.SearchAccountsAsync(null, 0, 500, CancellationToken.None);
        // Inactive accounts are dropped and the rest are ordered by code; that order carries into
        // the filtered combo list.
        _accounts = all.Where(a => a.IsActive).OrderBy(a => a.Code).ToArray();
        ApplyAccountFilter();
    }

    /// <summary>
    /// Waits for any reload in progress before starting. A failure leaves the grid as
    /// LoadInvoicesAsync left it, which is cleared, because the rows are removed before the first
    /// await that can throw. The message box appears only when showError is true.
    /// </summary>
    private async Task ReloadInvoicesAsync(bool showError = true)
    {
        await _invoiceLoadLock.WaitAsync();

        try
        {
            await LoadInvoicesAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;

            if (showError)
            {
                MessageBox.Show(this, ex.Message, "Load Customer Invoices", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            _invoiceLoadLock.Release();
        }
    }

    private async Task LoadInvoicesAsync()
    {
        var customerCode = (TxtCustomerCode.Text ?? string.Empty).Trim();

        // Detaching first means the discarded rows no longer route property changes into this
        // dialog once they leave the list.
        DetachAllocationEvents();
        _allocations.Clear();
        DgAllocations.ItemsSource = null;

        // A blank code clears the summary and amount and stops without a repository call.
        if (string.IsNullOrWhiteSpace(customerCode))
        {
            CustomerSummaryText.Text = "-";
            TxtAmount.Text = FormatAmount(0m);
            UpdateTotals();
            StatusText.Text = "Enter or select a customer.";
            return;
        }

        var customer = await ResolveCustomerByCodeAsync(customerCode);

        // When the code is not found, the id is cleared so posting is blocked, and the user is
        // pointed to F2.
        if (customer is null)
        {
            _selectedCustomerId = null;
            CustomerSummaryText.Text = customerCode;
            TxtAmount.Text = FormatAmount(0m);
            UpdateTotals();
            StatusText.Text = $"Customer '{customerCode}' was not found. Use F2 to search and select a customer.";
            return;
        }

        // Set even when the id is Guid.Empty; posting rejects an empty id, so that branch still
        // cannot post.
        _selectedCustomerId = customer.Id;

        if (customer.Id == Guid.Empty)
        {
            CustomerSummaryText.Text = customerCode;
            TxtAmount.Text = FormatAmount(0m);
            UpdateTotals();
            StatusText.Text = $"Customer '{customerCode}' did not return a valid customer id. Use F2 to search and select a customer.";
            return;
        }

        var resolvedCode = customer.CustomerCode;
        var resolvedDisplayName = customer.DisplayName ?? string.Empty;

        // Writing the resolved code raises TextChanged, which clears _selectedCustomerId and
        // rewrites the summary. That is why the id is assigned again on the next line and the
        // summary is written after it.
        TxtCustomerCode.Text = resolvedCode.Trim();
        _selectedCustomerId = customer.Id;
        CustomerSummaryText.Text = string.IsNullOrWhiteSpace(resolvedDisplayName)
            ? resolvedCode.Trim()
            : $"{resolvedCode.Trim()} - {resolvedDisplayName}";

        // Unallocated invoices only — not latest statement.
        var unallocated = await _customers.GetCustomerOutstandingInvoicesAsync(
            customer.Id,
            CancellationToken.None);

        foreach (var invoice in unallocated)
        {
            // Invoices with a zero or negative outstanding amount get no row, so they cannot be
            // allocated.
            if (invoice.OutstandingAmount <= 0m)
                continue;

            // Each row starts with nothing paid and no discount. PaidAmount is the only column the
            // grid edit handler applies.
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

        // The grid is bound to the list itself. Later in-place changes are shown through
        // Items.Refresh or by rebinding.
        DgAllocations.ItemsSource = _allocations;

        // Used only for the status message; the Amount box is deliberately reset to zero below.
        var invoiceTotalOutstanding = _allocations.Sum(x => x.OutstandingAmount);

        // Leave amount blank — posting logic uses allocation total when Amount is empty.
        TxtAmount.Text = FormatAmount(0m);
        UpdateTotals();
        UpdateSummary();

        StatusText.Text = _allocations.Count == 0
            ? $"No outstanding customer invoices found for customer '{resolvedCode}'."
            : $"Outstanding invoices: {_allocations.Count}. Total owing: {FormatAmount(invoiceTotalOutstanding)}. " +
              $"Enter Amount, select the invoice, then click Allocate.";
    }

    private async Task<RetailERP.Application.Dtos.Customers.CustomerDto?> ResolveCustomerByCodeAsync(string customerCode)
    {
        // Prefers the already-selected customer when its code still matches the typed code,
        // ignoring case. Otherwise it searches by code and takes an exact match, or failing that
        // the first result. Example: "AB" with results "ABC1" and "ABD2" and no exact match
        // resolves to ABC1, whose code LoadInvoicesAsync then writes back into the box.
        var normalizedCode = customerCode.Trim();

        if (_selectedCustomerId is Guid selectedCustomerId &&
            selectedCustomerId != Guid.Empty)
        {
            var selectedCustomer = await _customers.GetByIdAsync(selectedCustomerId, CancellationToken.None);

            if (selectedCustomer is not null &&
                string.Equals(selectedCustomer.CustomerCode, normalizedCode, StringComparison.OrdinalIgnoreCase))
            {
                return selectedCustomer;
            }
        }

        var customers = await _customers.SearchAsync(normalizedCode, CancellationToken.None);

        return customers.FirstOrDefault(c =>
                   string.Equals(c.CustomerCode, normalizedCode, StringComparison.OrdinalIgnoreCase))
               ?? customers.FirstOrDefault();
    }

    private void DetachAllocationEvents()
    {
        foreach (var row in _allocations)
        {
            row.PropertyChanged -= AllocationRow_PropertyChanged;
        }
    }

    /// <summary>
    /// Both keys are marked handled so they go no further. F2 opens the customer search; Enter
    /// reloads invoices with errors shown in a message box.
    /// </summary>
    private async void TxtCustomerCode_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F2)
        {
            e.Handled = true;
            await OpenCustomerSearchAsync();
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await ReloadInvoicesAsync();
        }
    }

    private void CmbAccount_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.F2)
            return;

        e.Handled = true;
        OpenAccountLookup();
    }

    /// <summary>
    /// The lookup starts from the selected account's code, or from the typed combo text when
    /// nothing is selected.
    /// </summary>
    private void OpenAccountLookup()
    {
        var currentCode =
            CmbAccount.SelectedItem is AccountDto selectedAccount
                ? selectedAccount.Code ?? string.Empty
                : (CmbAccount.Text ?? string.Empty).Trim();

        var dlg = new AccountSearchDialog(currentCode)
        {
            Owner = this
        };

        // After the lookup window loads, this handler ticks the element named rbLedger, fills the
        // filter box, waits 100 ms and then raises Click on btnSearch to run an initial search.
        // Each step is skipped if FindName finds no such element. ConfigureAwait(true) keeps the
        // continuation on the UI thread, which FindName and RaiseEvent need.
        dlg.Loaded += async (_, _) =>
        {
            if (dlg.FindName("rbLedger") is RadioButton rb)
            {
                rb.IsChecked = true;
            }

            if (dlg.FindName("txtValue") is TextBox filterTextBox &&
                !string.IsNullOrWhiteSpace(currentCode))
            {
                filterTextBox.Text = currentCode;
            }

            await Task.Delay(100).ConfigureAwait(true);

            if (dlg.FindName("btnSearch") is Button searchButton)
            {
                searchButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        };

        // Nothing changes unless the dialog returns true with the Select action.
        var result = dlg.ShowDialog();
        if (result != true || dlg.Action != AccountSearchAction.Select)
            return;

        // Tries the typed property first, then public properties found by several names through
        // reflection; the first non-null value wins.
        var selected =
            dlg.SelectedGlAccount ??
            GetObjectByName(dlg, "SelectedLedgerAccount") ??
            GetObjectByName(dlg, "SelectedGlAccount") ??
            GetObjectByName(dlg, "SelectedAccount") ??
            GetObjectByName(dlg, "SelectedLedger") ??
            GetObjectByName(dlg, "SelectedChartAccount");

        if (selected is null)
        {
            MessageBox.Show(
                this,
                "The account lookup did not return a selectable GL account.",
                "Account Lookup",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The id may come back as a Guid or as a string that parses as one; the code is read from
        // Code, or from AccountCode if Code is missing.
        var selectedId = GetGuidByName(selected, "Id");
        var selectedCode = GetStringByName(selected, "Code") ?? GetStringByName(selected, "AccountCode");

        if (selectedId is null || selectedId == Guid.Empty)
        {
            MessageBox.Show(
                this,
                "The selected account did not return a valid account id.",
                "Account Lookup",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Refilters first so the check below runs against the list for the current payment method.
        ApplyAccountFilter();

        if (CmbAccount.ItemsSource is IEnumerable<AccountDto> items &&
            items.Any(x => x.Id == selectedId.Value))
        {
            CmbAccount.SelectedValue = selectedId.Value;
            return;
        }

        // Fallback by code over all active accounts, using a rule separate from
        // PaymentAccountCodes. CASH needs code 1100 exactly, and CARD and BANK need the prefix
        // 111. Example: BANK with code 1115 is selected, while code 1200 ends at the warning. Any
        // other method is rejected.
        if (!string.IsNullOrWhiteSpace(selectedCode))
        {
            var byCode = _accounts
                .FirstOrDefault(x => string.Equals(x.Code, selectedCode.Trim(), StringComparison.OrdinalIgnoreCase));

            if (byCode is not null)
            {
                var methodForFilter = ResolvePaymentMethod();
                var allowedByFilter = methodForFilter switch
                {
                    PaymentMethod.CASH => string.Equals(byCode.Code, "1100", StringComparison.OrdinalIgnoreCase),
                    PaymentMethod.CARD => byCode.Code.StartsWith("111", StringComparison.OrdinalIgnoreCase),
                    PaymentMethod.BANK => byCode.Code.StartsWith("111", StringComparison.OrdinalIgnoreCase),
                    _ => false
                };

                if (allowedByFilter)
                {
                    CmbAccount.SelectedValue = byCode.Id;
                    return;
                }
            }
        }

        MessageBox.Show(
            this,
            "The selected account is not valid for the chosen payment method filter.",
            "Account Lookup",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Mirrors the account lookup, but ticks the element named rbDebtor and seeds the filter from
    /// the customer code box, read when the search window loads.
    /// </summary>
    private async Task OpenCustomerSearchAsync()
    {
        var dlg = new AccountSearchDialog(TxtCustomerCode.Text)
        {
            Owner = this
        };

        dlg.Loaded += async (_, _) =>
        {
            if (dlg.FindName("rbDebtor") is RadioButton rb)
            {
                rb.IsChecked = true;
            }

            if (dlg.FindName("txtValue") is TextBox filterTextBox &&
                !string.IsNullOrWhiteSpace(TxtCustomerCode.Text))
            {
                filterTextBox.Text = TxtCustomerCode.Text.Trim();
            }

            await Task.Delay(100).ConfigureAwait(true);

            if (dlg.FindName("btnSearch") is Button searchButton)
            {
                searchButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        };

        var result = dlg.ShowDialog();

        if (result == true &&
            dlg.Action == AccountSearchAction.Select &&
            dlg.SelectedCustomer is not null)
        {
            // The code is taken from CustomerCode, Code or Account, whichever is found first, as
            // the value's ToString text.
            var customerCodeValue =
                GetStringByName(dlg.SelectedCustomer, "CustomerCode") ??
                GetStringByName(dlg.SelectedCustomer, "Code") ??
                GetStringByName(dlg.SelectedCustomer, "Account");

            if (string.IsNullOrWhiteSpace(customerCodeValue))
            {
                MessageBox.Show(
                    this,
                    "The selected customer did not return a customer code.",
                    "Customer Search",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The id comes straight from a CustomerEntity, or else from a reflected Id property;
            // it can be null when neither yields a Guid.
            _selectedCustomerId = dlg.SelectedCustomer is RetailERP.Infrastructure.Persistence.CustomerEntity selectedEntity
                ? selectedEntity.Id
                : GetGuidByName(dlg.SelectedCustomer, "Id");

            var displayName =
                GetStringByName(dlg.SelectedCustomer, "DisplayName") ??
                GetStringByName(dlg.SelectedCustomer, "Name") ??
                string.Empty;

            // The invoice reload below resolves this code again through ResolveCustomerByCodeAsync
            // and rewrites the summary from the repository result.
            TxtCustomerCode.Text = customerCodeValue.Trim();
            CustomerSummaryText.Text = string.IsNullOrWhiteSpace(displayName)
                ? customerCodeValue.Trim()
                : $"{customerCodeValue.Trim()} - {displayName}";

            UpdateSummary();
            await ReloadInvoicesAsync();
        }
    }

    /// <summary>
    /// Looks up a public instance property by name, ignoring case. A missing or write-only property
    /// gives null, and so does any exception, including the AmbiguousMatchException that reflection
    /// throws when two properties differ only by case. Non-null values are turned into text with
    /// ToString.
    /// </summary>
    private static string? GetStringByName(object obj, string propertyName)
    {
        try
        {
            var prop = obj.GetType().GetProperty(
                propertyName,
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.IgnoreCase |
                System.Reflection.BindingFlags.Instance);

            return prop is null || !prop.CanRead
                ? null
                : prop.GetValue(obj)?.ToString();
        }
        catch
        {
            return null;
        }
    }

    private static Guid? GetGuidByName(object obj, string propertyName)
    {
        try
        {
            var prop = obj.GetType().GetProperty(
                propertyName,
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.IgnoreCase |
                System.Reflection.BindingFlags.Instance);

            if (prop is null || !prop.CanRead)
                return null;

            var value = prop.GetValue(obj);

            if (value is Guid guid)
                return guid;

            // Non-Guid values are accepted when their text parses as a Guid; a null value or
            // unparsable text gives null.
            return Guid.TryParse(value?.ToString(), out var parsed) ? parsed : null;
        }
        catch
        {
            return null;
        }
    }

    private static object? GetObjectByName(object obj, string propertyName)
    {
        try
        {
            var prop = obj.GetType().GetProperty(
                propertyName,
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.IgnoreCase |
                System.Reflection.BindingFlags.Instance);

            // Returns the raw property value so the caller can read further properties from it.
            return prop is null || !prop.CanRead ? null : prop.GetValue(obj);
        }
        catch
        {
            return null;
        }
    }

    private bool CanModifyAllocations()
    {
        // Either right is enough to change allocations; posting still requires the right to enter
        // receipts.
        return CanEnterCustomerReceipts() || CanAllocateCustomerReceipts();
    }

    /// <summary>
    /// Clears every row, selected or not, then fills only the selected rows in date order, then
    /// invoice number order, each capped at its outstanding amount. Example: Amount 1000 with A (1
    /// Mar, 600) and B (5 Mar, 700) selected gives A 600 and B 400. An Amount of 1500 gives A 600,
    /// B 700 and reports 200 unallocated.
    /// </summary>
    private void BtnAllocateSelected_Click(object sender, RoutedEventArgs e)
    {
        if (!CanModifyAllocations())
        {
            MessageBox.Show(
                this,
                "You do not have permission to allocate customer receipts.",
                "Customer Receipts",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var selected = DgAllocations.SelectedItems
            .OfType<AllocationRow>()
            .ToList();

        if (selected.Count == 0)
        {
            MessageBox.Show(
                this,
                "Select one or more outstanding invoices in the list, then click Allocate.",
                "Allocate",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var receiptAmount = ParseAmountOrZero(TxtAmount.Text);
        if (receiptAmount <= 0m)
        {
            MessageBox.Show(
                this,
                "Enter the receipt Amount first, then select the invoice and click Allocate.",
                "Allocate",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Each reset raises PropertyChanged. Because the running total never exceeds the receipt
        // amount, the sync those setters trigger leaves Amount as entered or rewrites the same
        // figure.
        foreach (var row in _allocations)
        {
            row.PaidAmount = 0m;
            row.DiscountAmount = 0m;
        }

        // Allocate across every selected invoice (Ctrl+click / Shift+click).
        // Each row is capped at its outstanding so a single invoice still uses
        // the whole amount, and multi-select splits across invoices in date order.
        var remainingForSelected = receiptAmount;

        foreach (var row in selected.OrderBy(x => x.InvoiceDate).ThenBy(x => x.InvoiceNumber, StringComparer.OrdinalIgnoreCase))
        {
            if (remainingForSelected <= 0m)
                break;

            var applyAmount = Math.Min(row.OutstandingAmount, remainingForSelected);
            row.PaidAmount = applyAmount;
            row.DiscountAmount = 0m;
            remainingForSelected -= applyAmount;
        }

        // Redraws the grid from the list after the bulk changes.
        DgAllocations.Items.Refresh();
        UpdateTotals();

        if (selected.Count == 1)
        {
            var row = selected[0];
            // Leftovers of 0.01 or less are reported as fully allocated.
            StatusText.Text = remainingForSelected > 0.01m
                ? $"Allocated R {row.PaidAmount:N2} to {row.InvoiceNumber}. R {remainingForSelected:N2} remains unallocated on this receipt."
                : $"Allocated R {row.PaidAmount:N2} to invoice {row.InvoiceNumber}.";
        }
        else
        {
            StatusText.Text = remainingForSelected > 0.01m
                ? $"Allocated to {selected.Count} selected invoices. R {remainingForSelected:N2} remains unallocated on this receipt."
                : $"Allocated receipt amount across {selected.Count} selected invoices.";
        }
    }

    private void BtnAllocateAll_Click(object sender, RoutedEventArgs e)
    {
        if (!CanModifyAllocations())
        {
            MessageBox.Show(
                this,
                "You do not have permission to allocate customer receipts.",
                "Customer Receipts",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var receiptAmount = ParseAmountOrZero(TxtAmount.Text);

        if (receiptAmount <= 0m)
        {
            // A blank or zero Amount means "pay everything": the sum of outstanding amounts
            // becomes the receipt amount. Example: rows of 300 and 200 give a receipt amount of
            // 500, and both rows are paid in full.
            receiptAmount = _allocations.Sum(x => x.OutstandingAmount);
        }

        foreach (var row in _allocations)
        {
            row.PaidAmount = 0m;
            row.DiscountAmount = 0m;
        }

        var remaining = receiptAmount;

        // Rows are filled in list order, which is the order GetCustomerOutstandingInvoicesAsync
        // returned them in, with any rows added by the amend merge at the end. Example: Amount 450
        // over rows of 300 and 200 pays 300, then 150. With a zero Amount, each PaidAmount change
        // raises the sync, so the Amount box ends at the allocated total.
        foreach (var row in _allocations)
        {
            if (remaining <= 0m)
                break;

            var applyAmount = Math.Min(row.OutstandingAmount, remaining);
            row.PaidAmount = applyAmount;
            row.DiscountAmount = 0m;
            remaining -= applyAmount;
        }

        DgAllocations.Items.Refresh();
        UpdateTotals();

        // Unlike Allocate Selected, this check has no 0.01 tolerance; any positive remainder is
        // reported as credit.
        StatusText.Text = remaining > 0m
            ? $"All open invoices covered oldest-first. R {remaining:N2} left as unallocated credit on this receipt."
            : "Allocate All applied (oldest invoices first). Select a specific invoice and Allocate if you need a different invoice.";
    }

    private void BtnClearAllocations_Click(object sender, RoutedEventArgs e)
    {
        if (!CanModifyAllocations())
        {
            MessageBox.Show(
                this,
                "You do not have permission to clear or modify allocations.",
                "Customer Receipts",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Amount is left as entered, because the sync only raises the Amount and never lowers it.
        foreach (var row in _allocations)
        {
            row.PaidAmount = 0m;
            row.DiscountAmount = 0m;
        }

        DgAllocations.Items.Refresh();
        UpdateTotals();

        StatusText.Text = "All allocations cleared. Enter Amount, select an invoice, then Allocate.";
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogCloseHelper.CloseCancelled(this);
    }

    private async void BtnPost_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Disabled for the whole run so a second click cannot post twice; finally re-enables
            // it even when validation returns early.
            BtnPost.IsEnabled = false;

            if (!CanEnterCustomerReceipts())
            {
                MessageBox.Show(
                    this,
                    "You do not have permission to post customer receipts.",
                    "Customer Receipts",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var method = ResolvePaymentMethod();
            if (method == PaymentMethod.CASH && !CanAllowCashReceipt())
            {
                MessageBox.Show(
                    this,
                    "You do not have permission to use CASH receipts.",
                    "Customer Receipts",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Posting needs both a resolved id and a non-blank code; editing the code after it was
            // resolved clears the id and blocks posting here.
            if (_selectedCustomerId is null || _selectedCustomerId == Guid.Empty)
            {
                MessageBox.Show(this, "Select a customer first.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var customerCode = (TxtCustomerCode.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(customerCode))
            {
                MessageBox.Show(this, "Customer code is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only rows with a positive Paid or Discount are sent; untouched rows are left out of
            // the receipt.
            var allocations = _allocations
                .Where(x => x.PaidAmount > 0m || x.DiscountAmount > 0m)
                .Select(x => new CustomerReceiptAllocationDto(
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

            var allocationTotal = allocations.Sum(x => x.PaidAmount + x.DiscountAmount);

            // A blank or zero Amount is replaced by the allocation total and written back, so the
            // printed amount and the screen agree.
            var enteredAmount = ParseAmountOrZero(TxtAmount.Text);
            if (enteredAmount <= 0m)
            {
                // Blank / zero Amount field — derive it from the listed invoice allocations.
                enteredAmount = allocationTotal;
                TxtAmount.Text = FormatAmount(enteredAmount);
            }

            if (enteredAmount <= 0m)
            {
                MessageBox.Show(this, "Enter a valid receipt amount.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // SelectedValue is a Guid because ApplyAccountFilter sets SelectedValuePath to the
            // account Id.
            if (CmbAccount.SelectedValue is not Guid selectedAccountId)
            {
                MessageBox.Show(this, "Select a posting account.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var paymentMethod = ResolvePaymentMethod();

            var receiptRef = string.IsNullOrWhiteSpace(TxtReference.Text) ? null : TxtReference.Text.Trim();
            // If the date picker was cleared, today's date is used.
            var receiptDate = PaymentDatePicker.SelectedDate ?? DateTime.Today;

            // Guard: allocations can never exceed the stated receipt amount.
            if (allocationTotal > enteredAmount + 0.01m)
            {
                MessageBox.Show(
                    this,
                    $"Allocation total (R {allocationTotal:N2}) exceeds the receipt amount (R {enteredAmount:N2}). " +
                    $"Reduce your allocations or increase the receipt amount.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // If the entered Amount is higher than what allocations cover, confirm before posting.
            // A receipt is made up of the selected invoice(s) + an oversupply held as
            // unallocated credit. The overpayment is intentionally NOT auto-applied to
            // any future invoice — the user allocates it manually to a specific invoice
            // when they see it.
            var unallocated = enteredAmount - allocationTotal;
            if (unallocated > 0.01m)
            {
                var overpaymentConfirm = MessageBox.Show(
                    this,
                    $"Receipt amount (R {enteredAmount:N2}) exceeds invoice allocations (R {allocationTotal:N2}).\n\n" +
                    $"R {unallocated:N2} will be posted as unallocated credit on {customerCode}'s account.\n" +
                    $"It will not auto-apply to future invoices — allocate it manually later if needed.\n\nContinue?",
                    "Overpayment — Credit on Account",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (overpaymentConfirm != MessageBoxResult.Yes)
                    return;
            }

            // When Tag carries an amend context, the context's customer id, code and original
            // reference are used instead of the code box. Both paths resolve the receivables code
            // through GlAccountService, falling back to 1200 when the lookup throws.
            var amendContext = GetAmendContext();
            if (amendContext is not null)
            {
                if (_amendReceipt is null)
                    throw new InvalidOperationException("Amend receipt service is not available.");

                await _amendReceipt.ExecuteAsync(
                    amendContext.CustomerId,
                    amendContext.CustomerCode,
                    amendContext.OriginalReceiptReference,
                    enteredAmount,
                    receiptDate,
                    receiptRef,
                    paymentMethod,
                    ResolveGlCode(s => s.AccountsReceivable, "1200"),
                    selectedAccountId,
                    allocations);
            }
            else
            {
                await _postReceipt.ExecuteAsync(
                    _selectedCustomerId.Value,
                    customerCode,
                    enteredAmount,
                    receiptDate,
                    receiptRef,
                    paymentMethod,
                    ResolveGlCode(s => s.AccountsReceivable, "1200"),
                    selectedAccountId,
                    allocations);
            }

            // The receipt is already posted at this point. A failed print only shows a warning,
            // and the dialog still closes with a true result.
            var printNow = MessageBox.Show(
                this,
                "Receipt posted successfully.\n\nDo you want to print the receipt?",
                "Customer Receipt",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes;

            if (printNow)
            {
                try
                {
                    var customerLabel = CustomerSummaryText.Text?.Trim() ?? string.Empty;
                    // Keeps only the name part of a "code - name" summary. Example: "C001 - Name"
                    // becomes "Name"; a summary without " - " is used whole.
                    if (customerLabel.Contains(" - "))
                    {
                        var nameStart = customerLabel.IndexOf(" - ", StringComparison.Ordinal) + 3;
                        customerLabel = customerLabel[nameStart..].Trim();
                    }

                    var allocLines = allocations
                        .Select(a => new RetailERP.Presentation.BackOffice.Printing.ReceiptPrintBuilder.AllocationLine(
                            a.InvoiceNumber,
                            a.InvoiceDate,
                            a.OutstandingAmount,
                            a.PaidAmount,
                            a.DiscountAmount))
                        .ToList();

                    await RetailERP.Presentation.BackOffice.Printing.DocumentPrintService.PrintReceiptAsync(
                        _selectedCustomerId!.Value,
                        customerCode,
                        customerLabel,
                        receiptRef ?? string.Empty,
                        receiptDate,
                        paymentMethod.ToString(),
                        enteredAmount,
                        allocLines);
                }
                catch (Exception printEx)
                {
                    MessageBox.Show(
                        this,
                        $"Print failed: {printEx.Message}",
                        "Print Receipt",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }

            DialogCloseHelper.Close(this, true);
        }
        catch (Exception ex)
        {
            // The status line gets the full exception text, while the message box shows only the
            // message.
            StatusText.Text = ex.ToString();
            MessageBox.Show(this, ex.Message, "Receipt failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnPost.IsEnabled = true;
        }
    }

    private AmendCustomerPaymentWindow.AmendReceiptContext? GetAmendContext()
    {
        // Null when Tag is unset or holds any other type, which means a normal new receipt.
        return Tag as AmendCustomerPaymentWindow.AmendReceiptContext;
    }

    private void ApplyAmendContextIfNeeded()
    {
        var amendContext = GetAmendContext();
        if (amendContext is null)
            return;

        // The code is set before the id because setting the text raises TextChanged, which clears
        // _selectedCustomerId; the reverse order would lose the id.
        TxtCustomerCode.Text = amendContext.CustomerCode;
        TxtReference.Text = amendContext.OriginalReceiptReference;
        _selectedCustomerId = amendContext.CustomerId;
        StatusText.Text = $"Amending receipt {amendContext.OriginalReceiptReference}.";
    }

    private async Task PopulateAmendAllocationsAsync()
    {
        var amendContext = GetAmendContext();
        if (amendContext is null)
            return;

        // Merge: outstanding from statement + allocated in this receipt (so user reallocates).
        var receiptAllocations = await _customers.GetCustomerReceiptAllocationsByReferenceAsync(
            amendContext.CustomerId,
            amendContext.OriginalReceiptReference,
            CancellationToken.None);

        foreach (var alloc in receiptAllocations)
        {
            var row = _allocations.FirstOrDefault(r => r.InvoiceId == alloc.InvoiceId);
            if (row is null)
            {
                // Paid in full by this receipt, so not among the outstanding invoices.
                row = new AllocationRow { InvoiceId = alloc.InvoiceId, InvoiceNumber = alloc.InvoiceNumber, InvoiceDate = alloc.InvoiceDate };
                row.PropertyChanged += AllocationRow_PropertyChanged;
                _allocations.Add(row);
            }

            row.OutstandingAmount += alloc.PaidAmount + alloc.DiscountAmount;
            // These setters raise the sync, but TxtAmount is overwritten afterwards with the
            // posted amount, or with the allocated total when the posted amount is zero or less.
            row.PaidAmount = alloc.PaidAmount;
            row.DiscountAmount = alloc.DiscountAmount;
        }

        var allocatedTotal = receiptAllocations.Sum(x => x.PaidAmount + x.DiscountAmount);
        var postedAmount = await _customers.GetCustomerReceiptPostedAmountAsync(
            amendContext.CustomerId,
            amendContext.OriginalReceiptReference,
            CancellationToken.None);

        TxtAmount.Text = FormatAmount(postedAmount > 0m ? postedAmount : allocatedTotal);
        // Rebinding is needed because appended rows and the non-notifying OutstandingAmount
        // changes would not otherwise appear in the grid.
        DgAllocations.ItemsSource = null;
        DgAllocations.ItemsSource = _allocations;
        UpdateTotals();
    }

    /// <summary>
    /// Checks permission first and cancels the edit when it is missing. The text is parsed
    /// leniently and negatives become zero, and only the column headed "Paid" is applied. The value
    /// is not capped at the row's outstanding amount.
    /// </summary>
    private void DgAllocations_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (!CanModifyAllocations())
        {
            MessageBox.Show(
                this,
                "You do not have permission to edit receipt allocations.",
                "Customer Receipts",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            e.Cancel = true;
            return;
        }

        if (e.Row.Item is not AllocationRow row)
            return;

        if (e.EditingElement is not TextBox tb)
            return;

        var value = ParseAmountOrZero(tb.Text);

        if (value < 0m)
            value = 0m;

        if (!string.Equals(e.Column.Header?.ToString() ?? string.Empty, "Paid", StringComparison.OrdinalIgnoreCase))
            return;

        // Queued on the dispatcher so it runs after the grid has committed the cell. The parsed
        // and clamped value is the last one written to the row.
        Dispatcher.BeginInvoke(() =>
        {
            row.PaidAmount = value;
            NormalizeAllocationRow(row);
            SyncReceiptAmountFromManualAllocations();
            UpdateTotals();
            StatusText.Text = "Manual allocation updated. Confirm receipt Amount matches the invoices you selected.";
        });
    }

    /// <summary>
    /// Any Paid or Discount change clamps negatives, raises Amount if needed and refreshes the
    /// total. Clamping sets the property again, which re-enters this handler once with a
    /// non-negative value and then stops.
    /// </summary>
    private void AllocationRow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not AllocationRow row)
            return;

        if (string.Equals(e.PropertyName, nameof(AllocationRow.PaidAmount), StringComparison.Ordinal) ||
            string.Equals(e.PropertyName, nameof(AllocationRow.DiscountAmount), StringComparison.Ordinal))
        {
            NormalizeAllocationRow(row);
            SyncReceiptAmountFromManualAllocations();
            UpdateTotals();
        }
    }

    /// <summary>
    /// Keeps the receipt Amount at least as large as manual invoice allocations (so posting does not
    /// treat an empty Amount + typed Paid as a rejected mismatch).
    /// </summary>
    private void SyncReceiptAmountFromManualAllocations()
    {
        var allocationTotal = _allocations.Sum(x => x.PaidAmount + x.DiscountAmount);
        var entered = ParseAmountOrZero(TxtAmount.Text);

        // Example: Amount 0 with allocations of 750 becomes 750, while Amount 1000 with 750
        // allocated is kept. With the 0.01 slack, an Amount of 1000.00 against allocations of
        // 999.99 is rewritten to 999.99.
        if (entered <= allocationTotal + 0.01m)
            TxtAmount.Text = FormatAmount(allocationTotal);
    }

    private static void NormalizeAllocationRow(AllocationRow row)
    {
        // Setting a property here raises PropertyChanged only when the value actually changes, so
        // already non-negative rows cause no further events.
        if (row.PaidAmount < 0m)
            row.PaidAmount = 0m;

        if (row.DiscountAmount < 0m)
            row.DiscountAmount = 0m;
    }

    private void ApplyAccountFilter()
    {
        // Remembers the current account so it survives refiltering whenever it is still allowed
        // for the method.
        var currentSelectedId = CmbAccount.SelectedValue as Guid?;

        // No accounts, as during the first method selection on load, clears the combo instead of
        // filtering.
        if (_accounts.Length == 0)
        {
            CmbAccount.ItemsSource = null;
            CmbAccount.SelectedIndex = -1;
            return;
        }

        var method = ResolvePaymentMethod();
        if (method == PaymentMethod.CASH && !CanAllowCashReceipt())
        {
            method = PaymentMethod.BANK;
            // Filtering proceeds as BANK. Reselecting the default raises SelectionChanged, which
            // runs this filter again for the new selection before this call continues.
            SelectDefaultPaymentMethod();
        }
        // PaymentAccountCodes decides which account codes each method may use; only the code is
        // passed for matching.
        var filtered = PaymentAccountCodes.FilterAccountsForMethod(_accounts, method, a => a.Code).ToArray();

        CmbAccount.ItemsSource = filtered;
        CmbAccount.DisplayMemberPath = nameof(AccountDto.Code);
        CmbAccount.SelectedValuePath = nameof(AccountDto.Id);

        if (currentSelectedId.HasValue &&
            filtered.Any(a => a.Id == currentSelectedId.Value))
        {
            CmbAccount.SelectedValue = currentSelectedId.Value;
            return;
        }

        if (filtered.Length > 0)
        {
            // A preferred account is chosen only when the previous one is gone. CASH takes the
            // first code that IsCashAccount accepts, other methods take code 1110, and otherwise
            // the first filtered account is used.
            var preferred = method == PaymentMethod.CASH
                ? filtered.FirstOrDefault(a => PaymentAccountCodes.IsCashAccount(a.Code))
                : filtered.FirstOrDefault(a => string.Equals(a.Code, "1110", StringComparison.OrdinalIgnoreCase));
            CmbAccount.SelectedValue = (preferred ?? filtered[0]).Id;
            return;
        }

        CmbAccount.SelectedIndex = -1;
    }

    private PaymentMethod ResolvePaymentMethod()
    {
        // Flags are checked in the order cash, card, bank, so a row with several flags resolves to
        // the first match. No selection, or a row with no flags, resolves to CASH, which the
        // callers' cash permission checks then apply to.
        var selected = CmbPaymentMethod.SelectedItem as PaymentMethodRow;

        if (selected is not null)
        {
            if (selected.IsCash)
                return PaymentMethod.CASH;

            if (selected.IsCard)
                return PaymentMethod.CARD;

            if (selected.IsBank)
                return PaymentMethod.BANK;
        }

        return PaymentMethod.CASH;
    }

    private void UpdateSummary()
    {
        var summaryCode = (TxtCustomerCode.Text ?? string.Empty).Trim();
        // Keeps a "code - name" summary only while it starts with the current trimmed code
        // followed by " - ". Example: summary "C001 - Name" with text "C001" is kept; editing the
        // text to "C002" replaces it with "C002", and a blank box shows "-".
        if (summaryCode.Length == 0 ||
            !(CustomerSummaryText.Text ?? string.Empty).StartsWith(summaryCode + " - ", StringComparison.Ordinal))
            CustomerSummaryText.Text = string.IsNullOrWhiteSpace(TxtCustomerCode.Text) ? "-" : TxtCustomerCode.Text.Trim();
        MethodSummaryText.Text = (CmbPaymentMethod.SelectedItem as PaymentMethodRow)?.Description ?? "-";
        ReferenceSummaryText.Text = string.IsNullOrWhiteSpace(TxtReference.Text) ? "-" : TxtReference.Text.Trim();
    }

    private void UpdateTotals()
    {
        // The total counts discounts as well as payments, matching the totals posting checks
        // against the Amount.
        var totalPaid = _allocations.Sum(x => x.PaidAmount + x.DiscountAmount);
        TotalPaidText.Text = totalPaid.ToString("N2", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Unparsable or blank text returns 0, which callers treat as a blank Amount. Each attempt
    /// accepts currency symbols, signs, group separators and surrounding spaces.
    /// </summary>
    private static decimal ParseAmountOrZero(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return 0m;

        var trimmed = raw.Trim();

        // 1) Locale-aware parse using the host culture.
        if (decimal.TryParse(
                trimmed,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign |
                NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowCurrencySymbol,
                CultureInfo.CurrentCulture,
                out var parsed))
        {
            return parsed;
        }

        // 2) Invariant fallback for "15000.00".
        if (decimal.TryParse(
                trimmed,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign |
                NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowCurrencySymbol,
                CultureInfo.InvariantCulture,
                out parsed))
        {
            return parsed;
        }

        // 3) Handle mixed separators: "15.000,00" (en-ZA grouping + comma decimal) -> drop dots, swap comma to dot.
        var normalized = trimmed.Replace(" ", string.Empty);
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
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign |
                NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowCurrencySymbol,
                CultureInfo.InvariantCulture,
                out parsed))
        {
            return parsed;
        }

        return 0m;
    }

    private static string FormatAmount(decimal amount)
    {
        // Two decimal places with the current culture's separators.
        return amount.ToString("N2", CultureInfo.CurrentCulture);
    }

    private static string ResolveGlCode(Func<RetailERP.Presentation.BackOffice.Services.GlAccountService, string> selector, string fallback)
    {
        // Any exception from the service or the selector gives the fallback code instead.
        try { return selector(RetailERP.Presentation.BackOffice.Services.GlAccountService.Current); }
        catch { return fallback; }
    }

    /// <summary>
    /// A combo row. ToString returns Description, which matches DisplayMemberPath. Only the flags
    /// decide the PaymentMethod; Code is read from the database but only Description and the flags
    /// are used in this dialog.
    /// </summary>
    private sealed class PaymentMethodRow
    {
        public string Code { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool IsCash { get; set; }
        public bool IsBank { get; set; }
        public bool IsCard { get; set; }
        public bool IsDefault { get; set; }

        public override string ToString() => Description;
    }

    /// <summary>
    /// An allocation row. Only PaidAmount and DiscountAmount raise PropertyChanged, and only when
    /// the value actually changes, which ends the clamp-and-sync cycle in
    /// AllocationRow_PropertyChanged. The other properties are plain, so changes to them show only
    /// after a grid refresh or rebind.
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
                if (_paidAmount == value)
                    return;

                _paidAmount = value;
                OnPropertyChanged(nameof(PaidAmount));
            }
        }

        public decimal DiscountAmount
        {
            get => _discountAmount;
            set
            {
                if (_discountAmount == value)
                    return;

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
}
