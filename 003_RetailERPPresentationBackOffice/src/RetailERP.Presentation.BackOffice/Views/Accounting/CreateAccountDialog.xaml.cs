/*
 * A modal WPF dialog collects the fields for a new account and hands them back as a
 * CreateAccountDto through Result. When the window loads, it fetches accounts from the repository
 * inside a DI scope, keeps the active ones sorted by code, and fills the parent combo behind a
 * leading entry with a null Id. The account type combo is filled at the same time and defaults to
 * Expense. Save checks that code and name are present, derives the normal balance from the type,
 * sets Result and closes with DialogResult true. Cancel closes with false, and Result is set only
 * on the Save path.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class CreateAccountDialog : Window
{
    public CreateAccountDialog()
    {
        InitializeComponent();

        // Loading waits for Loaded so the controls exist before the async fetch writes into them.
        Loaded += CreateAccountDialog_Loaded;

        TxtCode.Focus();
    }

    /// <summary>
    /// A null Id marks the no-parent entry and becomes a null parent Id in the DTO.
    /// </summary>
    private sealed record ParentAccountOption(Guid? Id, string DisplayName);

    private readonly List<ParentAccountOption> _parentAccounts = new();

    public CreateAccountDto? Result { get; private set; }

    private async void CreateAccountDialog_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadParentAccountsAsync();
    }

    private async Task LoadParentAccountsAsync()
    {
        try
        {
            StatusText.Text = "Loading accounts...";

            // Clearing first stops entries from doubling if loading runs again.
            _parentAccounts.Clear();
            _parentAccounts.Add(new ParentAccountOption(null, "(No parent account)"));

            using var scope = App.Services.CreateScope();

            var repository = scope.ServiceProvider
                .GetRequiredService<IAccountingRepository>();

            // At most 1000 accounts come back; inactive ones are dropped below and the rest sort
            // by code ignoring case, so "a100" and "A100" sort together.
            var accounts = await repository.SearchAccountsAsync(
                    searchTerm: null,
                    skip: 0,
                    take: 1000,
                    CancellationToken.None)
                .ConfigureAwait(true);

            foreach (var account in accounts
                         .Where(a => a.IsActive)
                         .OrderBy(a => a.Code, StringComparer.OrdinalIgnoreCase))
            {
                _parentAccounts.Add(
                    new ParentAccountOption(
                        account.Id,
                        $"{account.Code} - {account.Name}"));
            }

            CmbParentAccount.ItemsSource = _parentAccounts;
            // Index 0 is always the no-parent option added first.
            CmbParentAccount.SelectedIndex = 0;

            CmbAccountType.ItemsSource = Enum.GetValues(typeof(AccountType));
            CmbAccountType.SelectedItem = AccountType.Expense;

            StatusText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Unable to load accounts.";

            MessageBox.Show(
                this,
                ex.ToString(),
                "Create Account",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var code = TxtCode.Text?.Trim() ?? string.Empty;
        var name = TxtName.Text?.Trim() ?? string.Empty;

        var parentAccount = CmbParentAccount.SelectedItem as ParentAccountOption;

        // Falls back to Expense when nothing is selected, as when loading failed and the combo is
        // empty.
        var accountType = CmbAccountType.SelectedItem is AccountType selectedType
            ? selectedType
            : AccountType.Expense;

        // IsChecked is a nullable bool, so comparing to true treats an indeterminate null as
        // false.
        var isControlAccount = ChkIsControlAccount.IsChecked == true;
        var allowPosting = ChkAllowPosting.IsChecked == true;
        var isActive = ChkActive.IsChecked == true;

        if (string.IsNullOrWhiteSpace(code))
        {
            StatusText.Text = "Code is required.";
            TxtCode.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            StatusText.Text = "Name is required.";
            TxtName.Focus();
            return;
        }

        // Asset and Expense give Debit; every other type gives Credit.
        var normalBalance = accountType switch
        {
            AccountType.Asset => NormalBalance.Debit,
            AccountType.Expense => NormalBalance.Debit,
            _ => NormalBalance.Credit
        };

        Result = new CreateAccountDto(
            code,
            name,
            accountType,
            normalBalance,
            isControlAccount,
            parentAccount?.Id,
            allowPosting,
            isActive
        );

        // True tells the caller that Result has been filled before the window closes.
        DialogResult = true;
        Close();
    }
}
