/*
 * Runs a modal WPF dialog that finds a debtor, creditor or ledger account and hands the choice
 * back through Action, SelectedCustomer and SelectedGlAccount. The checked radio button decides
 * which entity list is loaded from the database into _allCustomers. The typed text is then
 * filtered in memory by ApplySearch, turned into display rows by MapToRow and bound to the grid.
 * Customers, suppliers and ledger accounts have different shapes, so match keys and row columns
 * are read by property name through reflection. Loads are queued one after another through
 * _customersLoadTask, and accepting a row closes the window with DialogResult true.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RetailERP.Presentation.BackOffice.Views.Shared
{
    public partial class AccountSearchDialog : Window
    {
        /// <summary>
        /// Text placed in the search box when the window loads; null becomes an empty string after
        /// trimming.
        /// </summary>
        private readonly string _presetSearch;

        /// <summary>
        /// Entities for the checked account type, held as object because the three sources share no
        /// common type here; each load replaces the whole list.
        /// </summary>
        private List<object> _allCustomers = new();
        /// <summary>
        /// Rows bound to the grid; TryAcceptCurrentSelection reads the selected one back and
        /// ClearResults empties it.
        /// </summary>
        private List<AccountSearchRow> _currentRows = new();

        /// <summary>
        /// Raised while the Loaded handler runs, so radio-button Checked events fired during setup
        /// do not start a second load and search.
        /// </summary>
        private bool _isInitializing;
        /// <summary>
        /// Load currently in progress; it starts completed so the first load does not wait.
        /// </summary>
        private Task _customersLoadTask = Task.CompletedTask;

        /// <summary>
        /// Stays Cancel unless a button or accepted row changes it, so closing from the title bar
        /// reports Cancel.
        /// </summary>
        public AccountSearchAction Action { get; private set; } = AccountSearchAction.Cancel;
        /// <summary>
        /// Source entity of the accepted row, whatever its type.
        /// </summary>
        public object? SelectedCustomer { get; private set; }
        /// <summary>
        /// Non-null only when the accepted row's source is an AccountEntity.
        /// </summary>
        public AccountEntity? SelectedGlAccount { get; private set; }

        /// <summary>
        /// This property and SelectedAccount both return the same value as SelectedGlAccount.
        /// </summary>
        public AccountEntity? SelectedLedgerAccount => SelectedGlAccount;

        public AccountEntity? SelectedAccount => SelectedGlAccount;

        public AccountSearchDialog()
            : this(null)
        {
        }

        public AccountSearchDialog(string? presetSearch)
        {
            // Must run first, because every handler below attaches to controls that this call
            // creates.
            InitializeComponent();

            _presetSearch = presetSearch;

            // Loading waits for Loaded, so the window exists as an owner for any error box shown
            // while the database is read.
            Loaded += AccountSearchDialog_Loaded;

            btnOk.Click += BtnOk_Click;
            btnCancel.Click += BtnCancel_Click;
            btnCreate.Click += BtnCreate_Click;

            btnSearch.Click += BtnSearch_Click;

            txtValue.KeyDown += TxtValue_KeyDown;

            grdResults.MouseDoubleClick += GrdResults_MouseDoubleClick;
            grdResults.KeyDown += GrdResults_KeyDown;

            // Only Checked is wired; in a radio group it fires for the newly checked button, so
            // each switch gives one reload.
            rbDebtor.Checked += AccountType_CheckedChanged;
            rbCreditor.Checked += AccountType_CheckedChanged;
            rbLedger.Checked += AccountType_CheckedChanged;
        }

        /// <summary>
        /// Fills the search box from the preset, loads the list for the default type, and runs a
        /// search when a preset was given.
        /// </summary>
        private async void AccountSearchDialog_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _isInitializing = true;

                txtValue.Text = (_presetSearch ?? string.Empty).Trim();

                await LoadCustomersAsyncInternal().ConfigureAwait(true);

                UpdateAccountTypeUi();

                txtValue.Focus();
                txtValue.SelectAll();

                if (!string.IsNullOrWhiteSpace(txtValue.Text))
                {
                    // Passes false, so a preset with exactly one match still shows that match and
                    // does not close the dialog by itself.
                    await ExecuteSearchAsync(false).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Account Search Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Cleared in finally, so later type switches still reload even if this first load
                // failed.
                _isInitializing = false;
            }
        }

        private async void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            await ExecuteSearchAsync(false).ConfigureAwait(true);
        }

        /// <summary>
        /// Accepts the selected row if there is one; otherwise it searches and auto-accepts when
        /// exactly one row matches.
        /// </summary>
        private async void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            if (TryAcceptCurrentSelection())
            {
                return;
            }

            await ExecuteSearchAsync(true).ConfigureAwait(true);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Action = AccountSearchAction.Cancel;
            DialogResult = false;
            Close();
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            Action = AccountSearchAction.CreateNew;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Enter acts like OK, Down moves into the grid, and Escape cancels; any other key is left
        /// for normal typing.
        /// </summary>
        private async void TxtValue_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;

                if (TryAcceptCurrentSelection())
                {
                    return;
                }

                await ExecuteSearchAsync(true).ConfigureAwait(true);
                return;
            }

            if (e.Key == Key.Down)
            {
                // Down is only taken over when there are results; on an empty grid the key passes
                // through to the text box.
                if (grdResults.Items.Count > 0)
                {
                    e.Handled = true;

                    // Selects the first row only when none is selected, so an earlier selection is
                    // kept.
                    if (grdResults.SelectedIndex < 0)
                    {
                        grdResults.SelectedIndex = 0;
                    }

                    grdResults.Focus();
                }

                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Reuses the Cancel handler, which does not use its sender or event arguments.
                BtnCancel_Click(sender, e);
            }
        }

        /// <summary>
        /// Does nothing when no row is selected, because TryAcceptCurrentSelection then returns
        /// false.
        /// </summary>
        private void GrdResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TryAcceptCurrentSelection();
        }

        private void GrdResults_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                TryAcceptCurrentSelection();
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                BtnCancel_Click(sender, e);
            }
        }

        /// <summary>
        /// Reloads the list for the new type, clears the old rows and searches again with the
        /// current text.
        /// </summary>
        private async void AccountType_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
            {
                return;
            }

            try
            {
                // The reload must come before the search, otherwise ApplySearch would filter
                // entities of the previous type.
                await LoadCustomersAsyncInternal().ConfigureAwait(true);
                UpdateAccountTypeUi();

                ClearResults();

                if (!string.IsNullOrWhiteSpace(txtValue.Text))
                {
                    await ExecuteSearchAsync(false).ConfigureAwait(true);
                }

                txtValue.Focus();
                txtValue.SelectAll();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Account Search Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads the entity list for the checked account type into _allCustomers, one load at a
        /// time.
        /// </summary>
        private async Task LoadCustomersAsyncInternal()
        {
            // Loops because, after an await, another waiter may already have started a new load
            // before this one resumes; it checks again until nothing is in progress.
            while (!_customersLoadTask.IsCompleted)
            {
                await _customersLoadTask.ConfigureAwait(true);
            }

            // RunContinuationsAsynchronously stops SetResult in the finally block from running
            // waiters' continuations inline inside this method.
            var loadCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Published before the first await, so any caller arriving during this load waits for
            // it.
            _customersLoadTask = loadCompletion.Task;

            try
            {
                string accountType = GetSelectedAccountType();
                List<object> customers;

                // For example, with rbCreditor checked GetSelectedAccountType returns "CREDITOR"
                // and suppliers are loaded.
                if (string.Equals(accountType, "CREDITOR", StringComparison.OrdinalIgnoreCase))
                {
                    customers = await LoadSuppliersAsync().ConfigureAwait(true);
                    _allCustomers = customers;
                    return;
                }

                if (string.Equals(accountType, "LEDGER", StringComparison.OrdinalIgnoreCase))
                {
                    customers = await LoadLedgerAccountsAsync().ConfigureAwait(true);
                    _allCustomers = customers;
                    return;
                }

                // Debtor is the fallback, loading customers.
                customers = await LoadCustomersAsync().ConfigureAwait(true);
                _allCustomers = customers;
            }
            finally
            {
                // In finally, so the task completes even when a load throws; otherwise every later
                // load would wait forever. The exception itself still reaches the caller.
                loadCompletion.SetResult(true);
            }
        }

        /// <summary>
        /// Filters the loaded list by the search box, binds the rows, selects the first one and can
        /// accept a lone match.
        /// </summary>
        private async Task ExecuteSearchAsync(bool autoAcceptSingleResult)
        {
            try
            {
                string searchValue = (txtValue.Text ?? string.Empty).Trim();

                // Blank text clears the grid and does not list every record.
                if (string.IsNullOrWhiteSpace(searchValue))
                {
                    ClearResults();
                    txtValue.Focus();
                    txtValue.SelectAll();
                    return;
                }

                // Loads on demand when the list is empty, so a type with no records is fetched
                // again on each search.
                if (_allCustomers.Count == 0)
                {
                    await LoadCustomersAsyncInternal().ConfigureAwait(true);
                }

                var searchResult = ApplySearch(_allCustomers, searchValue);

                _currentRows = searchResult
                    .Select(MapToRow)
                    .ToList();

                // Each search binds a new list instance, which makes the grid refresh.
                grdResults.ItemsSource = _currentRows;

                if (_currentRows.Count > 0)
                {
                    // Preselects the top row, so Enter or OK accepts the best hit without touching
                    // the grid.
                    grdResults.SelectedIndex = 0;
                }

                if (_currentRows.Count == 0)
                {
                    txtValue.Focus();
                    txtValue.SelectAll();

                    MessageBox.Show(
                        this,
                        "No matching accounts were found.",
                        "Account Search",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                // For example, Enter with "ACME" and one match closes the dialog with that row;
                // with two matches the grid stays open for the user to choose.
                if (autoAcceptSingleResult && _currentRows.Count == 1)
                {
                    TryAcceptCurrentSelection();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    ex.Message,
                    "Account Search Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Unbinds before clearing, because a List raises no change notifications and the grid
        /// would otherwise keep showing stale rows.
        /// </summary>
        private void ClearResults()
        {
            grdResults.ItemsSource = null;
            _currentRows.Clear();
        }

        /// <summary>
        /// Returns false when no row is selected, so callers fall back to searching.
        /// </summary>
        private bool TryAcceptCurrentSelection()
        {
            if (grdResults.SelectedItem is not AccountSearchRow selected)
            {
                return false;
            }

            SelectedCustomer = selected.Source;
            SelectedGlAccount = selected.Source as AccountEntity;

            Action = AccountSearchAction.Select;
            DialogResult = true;
            Close();
            return true;
        }

        /// <summary>
        /// Create is hidden for ledger accounts and shown for debtors and creditors.
        /// </summary>
        private void UpdateAccountTypeUi()
        {
            btnCreate.Visibility = rbLedger.IsChecked == true
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Turns an entity into a display row, keeping the entity in Source for acceptance.
        /// </summary>
        private static AccountSearchRow MapToRow(object source)
        {
            // Ledger accounts map directly; the Address column shows the account type and the
            // remaining columns stay empty.
            if (source is AccountEntity account)
            {
                return new AccountSearchRow(
                    Source: source,
                    Account: account.Code ?? string.Empty,
                    Name: account.Name ?? string.Empty,
                    Address: account.AccountType.ToString(),
                    Code: string.Empty,
                    Phone: string.Empty,
                    Email: string.Empty);
            }

            // Each column takes the first non-blank value from several property names, so
            // customers and suppliers fill the same columns. "Code" is a candidate for both
            // Account and Code, so an entity with only Code shows it twice.
            return new AccountSearchRow(
                Source: source,
                Account: FirstNonEmpty(
                    GetStringByName(source, "SupplierCode"),
                    GetStringByName(source, "CustomerCode"),
                    GetStringByName(source, "Account"),
                    GetStringByName(source, "AccountNumber"),
                    GetStringByName(source, "CustomerNumber"),
                    GetStringByName(source, "Code")),
                Name: FirstNonEmpty(
                    GetStringByName(source, "DisplayName"),
                    GetStringByName(source, "Name"),
                    GetStringByName(source, "CustomerName"),
                    GetStringByName(source, "SupplierName")),
                Address: FirstNonEmpty(
                    GetStringByName(source, "Address"),
                    GetStringByName(source, "PostalAddress"),
                    GetStringByName(source, "StreetAddress")),
                Code: FirstNonEmpty(
                    GetStringByName(source, "CityCode"),
                    GetStringByName(source, "PostalCode"),
                    GetStringByName(source, "Code")),
                Phone: FirstNonEmpty(
                    GetStringByName(source, "Phone"),
                    GetStringByName(source, "ContactNumber"),
                    GetStringByName(source, "Telephone"),
                    GetStringByName(source, "Tel")),
                Email: FirstNonEmpty(
                    GetStringByName(source, "Email"),
                    GetStringByName(source, "EmailAddress")));
        }

        /// <summary>
        /// Filters by substring, case-insensitively, on codes, on names, or on both, depending on
        /// the search-mode radio buttons, then sorts the matches.
        /// </summary>
        private List<object> ApplySearch(List<object> customers, string rawValue)
        {
            // The value is uppercased here, and ContainsAny uppercases each candidate, so "acme"
            // matches "Acme".
            string value = (rawValue ?? string.Empty).Trim().ToUpperInvariant();

            // Account-number mode matches code properties and sorts by code, then name; sorting is
            // ordinal on strings, so "10" comes before "9".
            if (rbAccountNumber.IsChecked == true)
            {
                return customers
                    .Where(c =>
                        ContainsAny(value,
                            GetStringByName(c, "SupplierCode"),
                            GetStringByName(c, "CustomerCode"),
                            GetStringByName(c, "Account"),
                            GetStringByName(c, "AccountNumber"),
                            GetStringByName(c, "CustomerNumber"),
                            GetStringByName(c, "Code")))
                    .OrderBy(c => FirstNonEmpty(
                        GetStringByName(c, "SupplierCode"),
                        GetStringByName(c, "CustomerCode"),
                        GetStringByName(c, "Account"),
                        GetStringByName(c, "AccountNumber"),
                        GetStringByName(c, "CustomerNumber"),
                        GetStringByName(c, "Code")),
                        StringComparer.OrdinalIgnoreCase)
                    .ThenBy(c => FirstNonEmpty(
                        GetStringByName(c, "DisplayName"),
                        GetStringByName(c, "Name"),
                        GetStringByName(c, "CustomerName"),
                        GetStringByName(c, "SupplierName")),
                        StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            // Name mode matches name properties and sorts by name, then code.
            if (rbAccountName.IsChecked == true)
            {
                return customers
                    .Where(c =>
                        ContainsAny(value,
                            GetStringByName(c, "DisplayName"),
                            GetStringByName(c, "Name"),
                            GetStringByName(c, "CustomerName"),
                            GetStringByName(c, "SupplierName")))
                    .OrderBy(c => FirstNonEmpty(
                        GetStringByName(c, "DisplayName"),
                        GetStringByName(c, "Name"),
                        GetStringByName(c, "CustomerName"),
                        GetStringByName(c, "SupplierName")),
                        StringComparer.OrdinalIgnoreCase)
                    .ThenBy(c => FirstNonEmpty(
                        GetStringByName(c, "SupplierCode"),
                        GetStringByName(c, "CustomerCode"),
                        GetStringByName(c, "Account"),
                        GetStringByName(c, "AccountNumber"),
                        GetStringByName(c, "CustomerNumber"),
                        GetStringByName(c, "Code")),
                        StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            // When neither mode is checked, a hit in any name or code property counts, and the
            // sort is by name, then code.
            return customers
                .Where(c =>
                    ContainsAny(value,
                        GetStringByName(c, "DisplayName"),
                        GetStringByName(c, "Name"),
                        GetStringByName(c, "CustomerName"),
                        GetStringByName(c, "SupplierName"),
                        GetStringByName(c, "SupplierCode"),
                        GetStringByName(c, "CustomerCode"),
                        GetStringByName(c, "Account"),
                        GetStringByName(c, "AccountNumber"),
                        GetStringByName(c, "CustomerNumber"),
                        GetStringByName(c, "Code")))
                .OrderBy(c => FirstNonEmpty(
                    GetStringByName(c, "DisplayName"),
                    GetStringByName(c, "Name"),
                    GetStringByName(c, "CustomerName"),
                    GetStringByName(c, "SupplierName")),
                    StringComparer.OrdinalIgnoreCase)
                .ThenBy(c => FirstNonEmpty(
                    GetStringByName(c, "SupplierCode"),
                    GetStringByName(c, "CustomerCode"),
                    GetStringByName(c, "Account"),
                    GetStringByName(c, "AccountNumber"),
                    GetStringByName(c, "CustomerNumber"),
                    GetStringByName(c, "Code")),
                    StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Debtor is returned when neither Creditor nor Ledger is checked.
        /// </summary>
        private string GetSelectedAccountType()
        {
            if (rbCreditor.IsChecked == true)
            {
                return "CREDITOR";
            }

            if (rbLedger.IsChecked == true)
            {
                return "LEDGER";
            }

            return "DEBTOR";
        }

        /// <summary>
        /// Each loader builds its own short-lived context, which await using disposes; this one
        /// takes the 5000 newest customers by CreatedUtc.
        /// </summary>
        private static async Task<List<object>> LoadCustomersAsync()
        {
            string connectionString = ResolveConnectionString();

            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            await using var db = new RetailErpDbContext(options);

            var customers = await db.Customers
                .AsNoTracking()
                .OrderByDescending(c => c.CreatedUtc)
                .Take(5000)
                .ToListAsync()
                .ConfigureAwait(false);

            return customers.Cast<object>().ToList();
        }

        private static async Task<List<object>> LoadSuppliersAsync()
        {
            string connectionString = ResolveConnectionString();

            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            await using var db = new RetailErpDbContext(options);

            // Same 5000-row cap, newest suppliers first.
            var suppliers = await db.Suppliers
                .AsNoTracking()
                .OrderByDescending(s => s.CreatedUtc)
                .Take(5000)
                .ToListAsync()
                .ConfigureAwait(false);

            return suppliers.Cast<object>().ToList();
        }

        private static async Task<List<object>> LoadLedgerAccountsAsync()
        {
            string connectionString = ResolveConnectionString();

            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            await using var db = new RetailErpDbContext(options);

            // Only active accounts, ordered by Code then Name, capped at 5000.
            var accounts = await db.Accounts
                .AsNoTracking()
                .Where(a => a.IsActive)
                .OrderBy(a => a.Code)
                .ThenBy(a => a.Name)
                .Take(5000)
                .ToListAsync()
                .ConfigureAwait(false);

            return accounts.Cast<object>().ToList();
        }

        /// <summary>
        /// Passes no configured string, so the resolver works from the application base directory
        /// alone.
        /// </summary>
        private static string ResolveConnectionString()
        {
            return RetailErpConnectionStringResolver.Resolve(
                configuredConnectionString: null,
                baseDirectory: AppContext.BaseDirectory);
        }

        /// <summary>
        /// Finds a public instance property by name ignoring case; returns null if it is missing,
        /// unreadable or null, or if reflection throws, for example when two properties differ only
        /// in case.
        /// </summary>
        private static string? GetStringByName(object obj, string propertyName)
        {
            try
            {
                var prop = obj.GetType().GetProperty(
                    propertyName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);

                if (prop == null || !prop.CanRead)
                {
                    return null;
                }

                var value = prop.GetValue(obj);
                // Non-string values become text through ToString, so a numeric code of 1001 is
                // returned as "1001".
                return value?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed. For example, ("", " ACME ", "X") gives
        /// "ACME"; if all are blank it gives an empty string, which sorts first.
        /// </summary>
        private static string FirstNonEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// True when any non-blank candidate contains the search value anywhere, not only at the
        /// start. For example, "ACM" matches " Acme Ltd ".
        /// </summary>
        private static bool ContainsAny(string searchValue, params string?[] values)
        {
            // A blank search value matches nothing.
            if (string.IsNullOrWhiteSpace(searchValue))
            {
                return false;
            }

            foreach (var value in values)
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                var current = value.Trim().ToUpperInvariant();
                if (current.Contains(searchValue, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Grid row: Source keeps the original entity, and the other fields are display strings
        /// that MapToRow never leaves null.
        /// </summary>
        private sealed record AccountSearchRow(
            object Source,
            string Account,
            string Name,
            string Address,
            string Code,
            string Phone,
            string Email);
    }
}
