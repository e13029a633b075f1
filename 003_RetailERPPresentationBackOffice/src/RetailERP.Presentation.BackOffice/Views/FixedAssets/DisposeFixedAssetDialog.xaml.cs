/*
 * Collects a disposal date, a proceeds amount and two posting accounts for one fixed asset, then
 * passes them to the DisposeFixedAsset use case. The caller supplies the use case and must call
 * SetAsset before the user posts, because posting rejects an empty asset id. When the window
 * loads, it opens its own database context to fill both account lists and preselects defaults.
 * Posting checks the input, builds the request, shows the journal result and closes with success;
 * any exception is shown in a message box and the dialog stays open.
 */
using System.Globalization;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Dtos.FixedAssets;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Application.UseCases.FixedAssets;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.FixedAssets;

/// <summary>Modal dialog for disposing a fixed asset.</summary>
public partial class DisposeFixedAssetDialog : Window
{
    private readonly DisposeFixedAsset _disposeFixedAsset;

    /// <summary>
    /// Stays Guid.Empty until SetAsset runs, and BtnPost_Click treats that value as no asset
    /// selected.
    /// </summary>
    private Guid _assetId;

    /// <summary>Initializes the dialog.</summary>
    public DisposeFixedAssetDialog(
        DisposeFixedAsset disposeFixedAsset)
    {
        _disposeFixedAsset = disposeFixedAsset
            ?? throw new ArgumentNullException(nameof(disposeFixedAsset));

        InitializeComponent();
        // Defaults the disposal date to today, so the required-date check only fails if the user
        // clears the picker.
        DpDisposal.SelectedDate = DateTime.Today;
        Loaded += DisposeFixedAssetDialog_Loaded;
    }

    /// <summary>Sets the selected asset.</summary>
    public void SetAsset(
        Guid assetId,
        string assetNumber,
        string description)
    {
        _assetId = assetId;
        TxtAssetInfo.Text = assetNumber + " — " + description;
    }

    private async void DisposeFixedAssetDialog_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which
            // LoadAccountsAsync needs because it sets combo box sources after awaiting the query.
            await LoadAccountsAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message,
                "Dispose Asset", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task LoadAccountsAsync()
    {
        // No configured string is passed, so the connection comes only from the resolver and the
        // application base directory.
        var connectionString = RetailErpConnectionStringResolver.Resolve(
            configuredConnectionString: null,
            AppContext.BaseDirectory);

        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(connectionString).Options;

        await using var context = new RetailErpDbContext(options);

        var accounts = await context.Accounts.AsNoTracking()
            .Where(a => a.IsActive && a.AllowPosting)
            .OrderBy(a => a.Code)
            .Select(a => new AccountItem { Id = a.Id, Code = a.Code, Name = a.Name })
            .ToListAsync()
            .ConfigureAwait(true);

        // Keeps accounts whose code starts with "11" or whose name contains "Bank" in any case;
        // for example, code 1105 qualifies, and so would 2100 named "Bank overdraft".
        CboProceedsAccount.ItemsSource = accounts.Where(a =>
            a.Code.StartsWith("11", StringComparison.Ordinal)
            || a.Name.Contains("Bank", StringComparison.OrdinalIgnoreCase)).ToList();

        // Matches by exact code or by name text, so an account named with "Bank" and "Loss" can
        // appear in both lists.
        CboGainLossAccount.ItemsSource = accounts.Where(a =>
            a.Code == "6505" || a.Code == "6400"
            || a.Name.Contains("Gain", StringComparison.OrdinalIgnoreCase)
            || a.Name.Contains("Loss", StringComparison.OrdinalIgnoreCase)).ToList();

        if (CboProceedsAccount.Items.Count > 0)
        {
            CboProceedsAccount.SelectedIndex = 0;
        }

        // If no account with code 6505 passed the filter, nothing is selected and posting fails
        // until the user picks an account.
        SelectByCode(CboGainLossAccount, "6505");
    }

    private static void SelectByCode(System.Windows.Controls.ComboBox combo, string code)
    {
        // Before loading finishes, ItemsSource is null, the pattern fails and the method does
        // nothing.
        if (combo.ItemsSource is IEnumerable<AccountItem> items)
        {
            var match = items.FirstOrDefault(x =>
                string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                combo.SelectedItem = match;
            }
        }
    }

    private async void BtnPost_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_assetId == Guid.Empty)
            {
                throw new InvalidOperationException("No asset selected.");
            }

            if (!DpDisposal.SelectedDate.HasValue)
            {
                throw new InvalidOperationException("Disposal date is required.");
            }

            decimal proceeds;
            // Tries invariant culture first, then current culture; for example, "1,234.50" parses
            // invariantly as 1234.50.
            if (!decimal.TryParse(TxtProceeds.Text, NumberStyles.Number,
                CultureInfo.InvariantCulture, out proceeds)
                && !decimal.TryParse(TxtProceeds.Text, NumberStyles.Number,
                    CultureInfo.CurrentCulture, out proceeds))
            {
                // Blank or whitespace text counts as zero proceeds, and only non-blank text that
                // fails both parses is rejected.
                if (!string.IsNullOrWhiteSpace(TxtProceeds.Text))
                {
                    throw new InvalidOperationException("Enter a valid proceeds amount.");
                }

                proceeds = 0m;
            }

            var proceedsAccount = CboProceedsAccount.SelectedItem as AccountItem
                ?? throw new InvalidOperationException("Select a proceeds account.");

            var gainLossAccount = CboGainLossAccount.SelectedItem as AccountItem
                ?? throw new InvalidOperationException("Select a gain/loss account.");

            // The date part of the picked date is only labelled UTC, not converted, so the chosen
            // calendar day is kept.
            var request = new DisposeFixedAssetRequest(
                _assetId,
                DateTime.SpecifyKind(DpDisposal.SelectedDate!.Value.Date, DateTimeKind.Utc),
                proceeds,
                proceedsAccount.Id,
                gainLossAccount.Id,
                Reference: null,
                PostedBy: CurrentUserSession.Current?.UserName);

            var result = await _disposeFixedAsset.ExecuteAsync(
                request, CancellationToken.None).ConfigureAwait(true);

            MessageBox.Show(this,
                $"Asset disposed.\nJournal: {result.JournalNumber}\nNBV: R {result.NetBookValue:N2}\nGain/(Loss): R {result.GainOrLoss:N2}",
                "Dispose Asset", MessageBoxButton.OK, MessageBoxImage.Information);

            // Only reached after ExecuteAsync succeeds, and any failure goes to the catch block
            // instead.
            DialogCloseHelper.Close(this, success: true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message,
                "Dispose Asset", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) =>
        DialogCloseHelper.CloseCancelled(this);

    private sealed class AccountItem
    {
        public Guid Id { get; init; }
        public string Code { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        /// <summary>
        /// Joins code and name, for example "1105 — Cash".
        /// </summary>
        public string Display => Code + " — " + Name;
    }
}
