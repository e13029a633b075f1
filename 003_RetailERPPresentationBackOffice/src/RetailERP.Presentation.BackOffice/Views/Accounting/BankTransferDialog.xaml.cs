/*
 * A WPF dialog that posts a transfer between two bank accounts. On load it opens its own database
 * context and creates bank account rows for active ledger accounts coded 1100 or 1110 that have
 * none. It then fills both combo boxes from one list of active accounts, default first and then by
 * name. Posting checks permission, the selections and the amount, and asks for confirmation. It
 * then runs the posting use case in a fresh service scope, handing it the cached account list
 * through a callback.
 */
using System.Windows;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Entities;
using RetailERP.Presentation.BackOffice.Help;
using RetailERP.Presentation.BackOffice.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class BankTransferDialog : Window
{
    /// <summary>
    /// Shared by both combo boxes and by the posting callback. It stays empty until loading
    /// succeeds.
    /// </summary>
    private List<BankAccountItem> _accounts = new();

    public BankTransferDialog()
    {
        InitializeComponent();
        HelpContextHelper.Attach(this, "bank-transfers");
        DpDate.SelectedDate = DateTime.Today;
        // Loading waits for Loaded so that error message boxes have a shown owner window.
        // LoadAsync catches its own exceptions, so the async lambda never throws.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var connectionString = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
            var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(connectionString).Options;
            await using var db = new RetailErpDbContext(options);
            // This runs before the query so that rows it just created appear in the list.
            await EnsureDefaultBankAccountAsync(db);

            _accounts = await db.BankAccounts.AsNoTracking()
                .Where(a => a.IsActive)
                .OrderByDescending(a => a.IsDefault)
                .ThenBy(a => a.Name)
                .Select(a => new BankAccountItem(a.Id, a.Name, a.AccountNumber, a.BankName, a.GLAccountId))
                .ToListAsync();

            CmbFrom.ItemsSource = _accounts;
            CmbTo.ItemsSource = _accounts;
            // The first sorted item, the default if there is one, becomes From and the second
            // becomes To. With a single account, To stays unselected and posting is refused.
            if (_accounts.Count > 0)
                CmbFrom.SelectedIndex = 0;
            if (_accounts.Count > 1)
                CmbTo.SelectedIndex = 1;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Bank Transfer",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static async Task EnsureDefaultBankAccountAsync(RetailErpDbContext db)
    {
        // Computed before any rows are added, so a default is flagged only when the table started
        // empty.
        var isFirst = !await db.BankAccounts.AnyAsync().ConfigureAwait(false);
        // The subquery skips ledger accounts already linked to a bank account. The ordering puts
        // 1100 first; with an empty table and both missing, 1100 gets IsDefault true and 1110
        // false.
        var missing = await db.Accounts.AsNoTracking()
            .Where(a => a.IsActive && (a.Code == "1100" || a.Code == "1110") && !db.BankAccounts.Any(b => b.GLAccountId == a.Id))
            .OrderBy(a => a.Code == "1100" ? 0 : 1)
            .ToListAsync()
            .ConfigureAwait(false);

        foreach (var cash in missing)
        {
            db.BankAccounts.Add(new BankAccountEntity
            {
                Id = Guid.NewGuid(),
                Name = cash.Name,
                AccountNumber = cash.Code,
                BankName = "Default",
                GLAccountId = cash.Id,
                IsDefault = isFirst && cash == missing[0],
                IsActive = true,
                CreatedUtc = DateTime.UtcNow,
            });
        }
        await db.SaveChangesAsync().ConfigureAwait(false);
    }

    private async void BtnPost_Click(object sender, RoutedEventArgs e)
    {
        var eval = App.Services.GetRequiredService<PermissionEvaluator>();
        if (!eval.Can(CurrentUserSession.Current, "ledger.bank_transfers"))
        {
            MessageBox.Show(this, "You do not have permission to post bank transfers.", "Bank Transfer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (CmbFrom.SelectedItem is not BankAccountItem from ||
            CmbTo.SelectedItem is not BankAccountItem to)
        {
            MessageBox.Show(this, "Select both From and To bank accounts.", "Bank Transfer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Parsing uses the current culture's separators, so "1,250.50" reads as 1250.50 under
        // en-US. Zero and negative values are rejected.
        if (!decimal.TryParse(TxtAmount.Text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out var amount) || amount <= 0)
        {
            MessageBox.Show(this, "Enter a valid amount greater than zero.", "Bank Transfer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show(this,
                $"Post bank transfer of {amount:N2}\nFrom: {from.Display}\nTo: {to.Display}?",
                "Confirm Transfer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Disabling the button blocks a second post while the first is awaited.
        BtnPost.IsEnabled = false;
        try
        {
            using var scope = App.Services.CreateScope();
            var post = scope.ServiceProvider.GetRequiredService<PostBankTransferJournalEntry>();
            // The date part is only relabelled as UTC, not converted, so the picked calendar day
            // is kept.
            var date = DateTime.SpecifyKind((DpDate.SelectedDate ?? DateTime.Today).Date, DateTimeKind.Utc);
            // The callback returns the accounts cached at load instead of querying again. Its
            // ConfigureAwait(true) resumes on the UI thread, where the message box and Close run.
            await post.ExecuteAsync(
                from.Id, to.Id, amount, date,
                TxtReference.Text, TxtNotes.Text,
                async ct =>
                {
                    await Task.CompletedTask;
                    return _accounts.Select(a => new PostBankTransferJournalEntry.BankAccountInfo(
                        a.Id, a.Name, a.AccountNumber, a.BankName, a.GlAccountId)).ToList();
                },
                CancellationToken.None).ConfigureAwait(true);

            MessageBox.Show(this, "Bank transfer posted successfully.", "Bank Transfer", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Bank Transfer", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnPost.IsEnabled = true;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private sealed record BankAccountItem(
        Guid Id,
        string Name,
        string AccountNumber,
        string BankName,
        Guid GlAccountId)
    {
        /// <summary>
        /// Used as the account label in the confirmation prompt.
        /// </summary>
        public string Display => $"{Name} — {BankName} {AccountNumber}";
    }
}
