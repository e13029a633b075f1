/*
 * Lets a user type debit and credit opening balances against every active posting account, then
 * posts them as one journal through the PostOpeningBalances use case. The constructor fills the
 * grid synchronously from a DbContext it builds itself. When the window has loaded, a DI scope
 * supplies the company's control account codes, the current financial period and any earlier
 * opening journal. BtnPost_Click reads those three fields for its checks. It tests the date, blank
 * input, balance, period, control accounts and an earlier posting in that order, then asks for
 * confirmation. Totals are recomputed whenever a grid cell edit ends.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Security;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class OpeningBalancesWindow : Window
{
    /// <summary>
    /// One row per postable account. The grid, the totals and posting all share this collection,
    /// and it is filled once in the constructor.
    /// </summary>
    private readonly ObservableCollection<AccountBalanceRow> _rows = [];
    // Control accounts; replaced by the company's own codes once settings are read.
    private string _arCode = "1200";
    private string _apCode = "2100";
    /// <summary>
    /// Stays null until LoadPeriodInfoAsync finds a current period. While it is null, the period
    /// range check in BtnPost_Click is skipped.
    /// </summary>
    private FinancialPeriodDto? _currentPeriod;
    /// <summary>
    /// Non-null when a matching opening journal exists. It changes the info text and stops posting.
    /// </summary>
    private string? _existingOpeningJournal;

    public OpeningBalancesWindow()
    {
        InitializeComponent();
        RetailERP.Presentation.BackOffice.Help.HelpContextHelper.Attach(this, "basics-opening-balances");
        LoadAccounts();
        // Period info loads after the window is shown. Until it finishes, the posting checks see
        // the default codes and null period and journal fields.
        Loaded += async (_, _) => await LoadPeriodInfoAsync();
        DgAccounts.ItemsSource = _rows;
        DgAccounts.CellEditEnding += (_, _) => UpdateTotals();
    }

    private void LoadAccounts()
    {
        try
        {
            var cs = RetailErpConnectionStringResolver.Resolve(
                null,
                AppContext.BaseDirectory);

            // The context is disposed at the end of the try. ToList runs the read-only query to
            // completion before any row is added.
            using var db = new RetailErpDbContext(new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options);
            foreach (var acc in db.Accounts.AsNoTracking()
                .Where(a => a.IsActive && a.AllowPosting)
                .OrderBy(a => a.Code)
                .ToList())
            {
                _rows.Add(new AccountBalanceRow
                {
                    Code = acc.Code,
                    Name = acc.Name
                });
            }
            // With every amount zero, both totals show 0.00 and the status reads BALANCED.
            UpdateTotals();
        }
        catch (Exception ex)
        {
            // The grid keeps whatever rows were added before the failure.
            MessageBox.Show($"Failed to load accounts:\n\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async System.Threading.Tasks.Task LoadPeriodInfoAsync()
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IAccountingRepository>();

            // The control accounts this company uses.
            var settings = await scope.ServiceProvider
                .GetRequiredService<ICompanySettingsRepository>()
                .GetAsync();
            // The context comes from the same scope as the repositories, so it is disposed with
            // them.
            var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();
            _arCode = RetailERP.Application.Accounting.CompanyGlCodes.AccountsReceivable(settings);
            _apCode = RetailERP.Application.Accounting.CompanyGlCodes.AccountsPayable(settings);

            _currentPeriod = await repo.GetCurrentFinancialPeriodAsync();

            // Opening balances may already be posted; posting twice doubles every account.
            var existing = await db.JournalEntries.AsNoTracking()
                .Where(j => j.JournalNumber == "OPENING-BALANCE"
                         || j.Reference == "OPENING-BALANCE"
                         || j.Reference == "MIGRATION-OPENBAL")
                .OrderBy(j => j.EntryDateUtc)
                .Select(j => new { j.JournalNumber, j.EntryDateUtc })
                .FirstOrDefaultAsync();
            // Only the earliest match by EntryDateUtc is kept, formatted as "<JournalNumber> dated
            // yyyy-MM-dd".
            _existingOpeningJournal = existing == null
                ? null
                : $"{existing.JournalNumber} dated {existing.EntryDateUtc:yyyy-MM-dd}";

            // Priority: an existing opening journal wins over a missing period, which wins over
            // the date hint.
            TxtPeriodInfo.Text = _existingOpeningJournal != null
                ? $"Already posted: {_existingOpeningJournal}. Corrections go through New Journal Entry."
                : _currentPeriod == null
                    ? "No current financial period — complete Company Setup first."
                    : $"Pick a date in the current period {_currentPeriod.StartDate:dd MMM yyyy} – " +
                      $"{_currentPeriod.EndDate:dd MMM yyyy} (balances as at close of business the day before go-live).";
            if (_existingOpeningJournal != null)
                TxtPeriodInfo.Foreground = System.Windows.Media.Brushes.DarkRed;
        }
        catch (Exception ex)
        {
            // An exception raised before an assignment above leaves that field unchanged. For
            // example, a failed settings read keeps _arCode at 1200.
            TxtPeriodInfo.Text = $"Could not read the current period: {ex.Message}";
        }
    }

    private void UpdateTotals()
    {
        var totalDebit = _rows.Sum(r => r.Debit);
        var totalCredit = _rows.Sum(r => r.Credit);

        TxtTotalDebit.Text = totalDebit.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        TxtTotalCredit.Text = totalCredit.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);

        // Half-cent tolerance: debits of 100.004 against credits of 100.00 differ by 0.004 and
        // count as balanced, while a difference of 0.005 does not.
        var balanced = Math.Abs(totalDebit - totalCredit) < 0.005m;
        TxtBalanceStatus.Text = balanced ? "BALANCED" : "OUT OF BALANCE";
        TxtBalanceStatus.Foreground = balanced
            ? System.Windows.Media.Brushes.Green
            : System.Windows.Media.Brushes.Red;
    }

    private async void BtnPost_Click(object sender, RoutedEventArgs e)
    {
        if (DpBalanceDate.SelectedDate == null)
        {
            MessageBox.Show(
                "Please select a balance date.",
                "Validation",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Rows with both amounts zero are dropped. A row with both a debit and a credit keeps
        // both.
        var rows = _rows.Where(r => r.Debit != 0 || r.Credit != 0).ToList();
        if (rows.Count == 0)
        {
            MessageBox.Show("No balances have been entered.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var totalDebit = rows.Sum(r => r.Debit);
        var totalCredit = rows.Sum(r => r.Credit);
        // Same tolerance as UpdateTotals, so the on-screen status and this check agree.
        if (Math.Abs(totalDebit - totalCredit) >= 0.005m)
        {
            MessageBox.Show(
                "Debits and credits must balance before posting.",
                "Out of Balance",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Only the date parts are compared, so any time on the period bounds is ignored.
        if (_currentPeriod is not null
            && (DpBalanceDate.SelectedDate.Value.Date < _currentPeriod.StartDate.Date
                || DpBalanceDate.SelectedDate.Value.Date > _currentPeriod.EndDate.Date))
        {
            MessageBox.Show(
                $"The balance date must fall in the current financial period " +
                $"({_currentPeriod.StartDate:dd MMM yyyy} – {_currentPeriod.EndDate:dd MMM yyyy}).\n\n" +
                $"Enter the balances as they stood at close of business on the day before go-live, " +
                $"dated inside this period.",
                "Balance Date",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The debtors and creditors control accounts carry NO submodule detail,
        // customer or supplier — so a balance typed there disappears from every
        // invoice-level report instead of appearing as an opening balance.
        var control = rows.Where(r =>
                string.Equals(r.Code, _arCode, StringComparison.OrdinalIgnoreCase)
                || string.Equals(r.Code, _apCode, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (control.Count > 0)
        {
            MessageBox.Show(
                $"Amounts were entered on the Debtors ({_arCode}) or Creditors ({_apCode}) control account.\n\n" +
                "These balances must come from individual invoices, otherwise the age analysis, " +
                "statements and receipts will never agree with the ledger.\n\n" +
                "Move the debtors total to 3900 as a DEBIT and the creditors total to 3900 as a CREDIT, " +
                "post, then capture each open invoice in Accounting → Debtor / Creditor Take-On.",
                "Opening Balances",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // This check runs only after the entered figures have passed every other validation.
        if (_existingOpeningJournal != null)
        {
            MessageBox.Show(
                $"Opening balances were already posted (journal {_existingOpeningJournal}).\n\n" +
                "Opening balances are posted once only. To correct them, post a balanced journal in " +
                "Accounting → New Journal Entry with a reference such as OB-CORRECTION and keep your " +
                "accountant's working paper.",
                "Opening Balances",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            "Post opening balances? This will create a journal entry.",
            "Confirm",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            // Disabling the window blocks a second click while the post is awaited. The finally
            // block re-enables it whether or not posting succeeds.
            IsEnabled = false;
            using var scope = App.Services.CreateScope();
            var accountingRepository = scope.ServiceProvider.GetRequiredService<IAccountingRepository>();

            // Codes are mapped to ids from at most 5000 accounts. ToDictionary throws on a
            // duplicate code, and the catch below shows that error.
            var accounts = await accountingRepository.SearchAccountsAsync(
                searchTerm: null,
                skip: 0,
                take: 5000);
            var accountLookup = accounts.ToDictionary(a => a.Code, a => a.Id);

            // Rows whose code is missing from the lookup are left out of the command, so only
            // matched accounts are posted.
            var lines = rows
                .Where(r => accountLookup.ContainsKey(r.Code))
                .Select(r => new OpeningBalanceLine
                {
                    AccountId = accountLookup[r.Code],
                    Debit = r.Debit,
                    Credit = r.Credit
                })
                .ToList();

            var command = new PostOpeningBalancesCommand
            {
                BalanceDate = DpBalanceDate.SelectedDate.Value,
                CreatedByUserId = CurrentUserSession.Current?.UserId.ToString() ?? string.Empty,
                Lines = lines
            };

            var useCase = scope.ServiceProvider.GetRequiredService<PostOpeningBalances>();
            await useCase.ExecuteAsync(command);

            MessageBox.Show(
                "Opening balances posted successfully.",
                "Posted",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // The window closes only after a successful post. On failure it stays open with the
            // entered amounts intact.
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to post opening balances:\n\n{ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Grid row for one account. Debit and Credit start at zero and change through grid editing.
    /// </summary>
    private sealed class AccountBalanceRow
    {
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
    }
}
