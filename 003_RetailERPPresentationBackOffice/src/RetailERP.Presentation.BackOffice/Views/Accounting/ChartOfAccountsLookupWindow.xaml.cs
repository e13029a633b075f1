/*
 * Account lookup window. In pick mode it loads every account from the books database once, filters
 * the list in memory by code or name as the user types, and returns the chosen AccountRow through
 * SelectedAccount with a true DialogResult. In BrowseMode its content is replaced by the accounts
 * maintenance view, and AcceptSelection does nothing. Keyboard handlers move from the search box
 * into the grid and accept a row on Enter. Print sends the rows the grid is currently showing.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class ChartOfAccountsLookupWindow : Window
{
    private List<AccountRow> _allAccounts = new();

    public bool BrowseMode { get; init; }
    public AccountRow? SelectedAccount { get; private set; }

    public ChartOfAccountsLookupWindow()
    {
        InitializeComponent();
        // BrowseMode is init-only, so an object initializer sets it after the constructor has run.
        // That is why it is checked here, in Loaded, and not in the constructor.
        Loaded += async (_, _) =>
        {
            // Chart of Accounts (browse): the accounts maintenance view, with New Account.
            if (BrowseMode)
            {
                Content = new AccountsView();
                return;
            }

            BtnSelect.Visibility = BrowseMode ? Visibility.Collapsed : Visibility.Visible;
            await LoadAsync();
            TxtSearch.Focus();
        };
    }

    private async Task LoadAsync()
    {
        try
        {
            StatusText.Text = "Loading accounts...";
            // The context is built with explicit options, so its own fallback to the active
            // company's connection is skipped.
            var cs = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
            await using var db = new RetailErpDbContext(
                new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options);

            // Sorting by code happens in the database; the mapping to AccountRow runs in memory
            // after loading, with the account type shown as its enum name.
            _allAccounts = (await db.Accounts.AsNoTracking()
                    .OrderBy(a => a.Code)
                    .ToListAsync())
                .Select(a => new AccountRow(a.Id, a.Code, a.Name, a.AccountType.ToString(), a.AllowPosting, a.IsActive))
                .ToList();

            ApplyFilter();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error loading accounts.";
            MessageBox.Show(this, ex.Message, "Chart of Accounts", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ApplyFilter()
    {
        var term = (TxtSearch.Text ?? string.Empty).Trim();
        // An empty term reuses the full list itself, while any other term builds a new list. A
        // null code is treated as empty, so such an account can match only by name.
        var rows = term.Length == 0
            ? _allAccounts
            : _allAccounts.Where(a =>
                    (a.AccountCode ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    a.AccountName.Contains(term, StringComparison.OrdinalIgnoreCase))
                .ToList();

        GridAccounts.ItemsSource = rows;
        // Selecting the first row means Enter or a move into the grid acts on a row right away.
        if (rows.Count > 0)
            GridAccounts.SelectedIndex = 0;
        StatusText.Text = $"{rows.Count} of {_allAccounts.Count} account(s).";
    }

    private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilter();

    private void TxtSearch_KeyDown(object sender, KeyEventArgs e)
    {
        // Down moves focus into the grid only when it has rows; otherwise the key stays with the
        // search box.
        if (e.Key == Key.Down && GridAccounts.Items.Count > 0)
        {
            e.Handled = true;
            GridAccounts.Focus();
        }
    }

    private void GridAccounts_MouseDoubleClick(object sender, MouseButtonEventArgs e) => AcceptSelection();

    private void GridAccounts_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        AcceptSelection();
    }

    private void BtnSelect_Click(object sender, RoutedEventArgs e) => AcceptSelection();

    /// <summary>
    /// In browse mode nothing is returned. With no row selected, the dialog stays open and the
    /// status line tells the user to choose one.
    /// </summary>
    private void AcceptSelection()
    {
        if (BrowseMode)
            return;

        if (GridAccounts.SelectedItem is not AccountRow row)
        {
            StatusText.Text = "Select an account first.";
            return;
        }

        SelectedAccount = row;
        DialogResult = true;
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // ItemsSource is a List<AccountRow> after either filter branch, so this prints exactly the
        // rows the filter is showing.
        if (GridAccounts.ItemsSource is not List<AccountRow> rows || rows.Count == 0)
        {
            MessageBox.Show(this, "No accounts to print.", "Print", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ChartOfAccountsPrinter.PrintDirect(rows
            .Select(r => new ChartOfAccountsPrinter.CoaRow(r.AccountCode ?? string.Empty, r.AccountName, r.IsActive))
            .ToList());
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    public sealed record AccountRow(
        Guid AccountId,
        string? AccountCode,
        string AccountName,
        string AccountType,
        bool AllowPosting,
        bool IsActive);
}
