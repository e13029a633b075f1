/*
 * A WPF dialog that either registers a new fixed asset or edits an existing one, using the two
 * use-case objects passed to its constructor. The constructor fills the category list and wires
 * the checkbox handlers. When the window loads, active posting accounts are read from the database
 * into four account combos. Calling LoadForEdit stores the asset, which stops category changes
 * from applying defaults and sends the save click to SaveEditAsync instead of SaveNewAsync. Both
 * save paths validate the form and throw InvalidOperationException with a user-facing message,
 * which the click handler shows. They then build a request, run the use case, report the result
 * and close the dialog.
 */
namespace RetailERP.Presentation.BackOffice.Views.FixedAssets
{
    using System.Globalization;
    using System.Windows;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using RetailERP.Application.Dtos.FixedAssets;
    using RetailERP.Application.UseCases.FixedAssets;
    using RetailERP.Infrastructure.Configuration;
    using RetailERP.Infrastructure.Persistence;
    using RetailERP.Presentation.BackOffice.Security;
    using RetailERP.Presentation.BackOffice.Services;

    public partial class FixedAssetEditDialog : Window
    {
        /// <summary>
        /// Projection of one account row used as the item type of every account combo; Display
        /// joins code and name, so code "A1" and name "Cash" give "A1 — Cash".
        /// </summary>
        private sealed class AccountItem
        {
            public Guid Id { get; init; }

            public string Code { get; init; } = string.Empty;

            public string Name { get; init; } = string.Empty;

            public string Display => $"{Code} — {Name}";
        }

        private readonly RegisterFixedAsset _registerFixedAsset;

        private readonly UpdateFixedAsset _updateFixedAsset;

        /// <summary>
        /// Replaced as a whole by LoadAccountsAsync; stays empty until the Loaded handler has run.
        /// </summary>
        private List<AccountItem> _allAccounts = new();

        /// <summary>
        /// Null means register mode; non-null means edit mode, which both the category handler and
        /// the save click check.
        /// </summary>
        private FixedAssetDto? _editAsset;

        /// <summary>
        /// True once any accumulated depreciation has been posted; LoadForEdit then locks useful
        /// life and residual value.
        /// </summary>
        private bool _hasPostedDepreciation;

        public FixedAssetEditDialog(
            RegisterFixedAsset registerFixedAsset,
            UpdateFixedAsset updateFixedAsset)
        {
            _registerFixedAsset = registerFixedAsset ?? throw new ArgumentNullException(nameof(registerFixedAsset));
            _updateFixedAsset = updateFixedAsset ?? throw new ArgumentNullException(nameof(updateFixedAsset));

            InitializeComponent();
            // Defaults the acquisition date to today for new assets; LoadForEdit overwrites it.
            DpAcquisition.SelectedDate = DateTime.Today;

            // Every category except Other is added in enum order, and Other is appended afterwards
            // so it sits last in the list. Each item's Tag holds the enum value that later code
            // reads back.
            foreach (FixedAssetCategory category in Enum.GetValues(typeof(FixedAssetCategory)))
            {
                if (category == FixedAssetCategory.Other)
                {
                    continue;
                }

                CboCategory.Items.Add(new System.Windows.Controls.ComboBoxItem
                {
                    Content = FixedAssetCategoryDefaults.Describe(category),
                    Tag = category,
                });
            }

            CboCategory.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = FixedAssetCategoryDefaults.Describe(FixedAssetCategory.Other),
                Tag = FixedAssetCategory.Other,
            });

            // Index 0 is the first category that is not Other.
            CboCategory.SelectedIndex = 0;

            // The handlers are attached before IsChecked is set to true, so that assignment raises
            // Checked and runs UpdatePostJournalUi.
            ChkOpeningBalance.Checked += ChkOpeningBalance_Changed;
            ChkOpeningBalance.Unchecked += ChkOpeningBalance_Changed;
            ChkPostJournal.Checked += ChkPostJournal_Changed;
            ChkPostJournal.Unchecked += ChkPostJournal_Changed;
            ChkPostJournal.IsChecked = true;
            UpdatePostJournalUi();
            // Accounts are loaded only once the window is loaded, not in the constructor.
            Loaded += FixedAssetEditDialog_Loaded;
        }

        /// <summary>
        /// Switches the dialog to edit mode. _editAsset is assigned first so that selecting the
        /// category below does not trigger ApplyCategoryDefaults and overwrite the loaded useful
        /// life. Amounts are written as N2 with invariant culture, e.g. 12345.5 becomes
        /// "12,345.50", which the invariant parse in the save path reads back.
        /// </summary>
        public void LoadForEdit(FixedAssetDto asset)
        {
            _editAsset = asset ?? throw new ArgumentNullException(nameof(asset));
            _hasPostedDepreciation = asset.AccumulatedDepreciationPosted > 0m;
            Title = "Edit Fixed Asset";
            TxtTitle.Text = $"Edit Fixed Asset — {asset.AssetNumber}";
            BtnSave.Content = "Save Changes";
            TxtDescription.Text = asset.Description;
            TxtSerial.Text = asset.SerialNumber ?? string.Empty;
            TxtLocation.Text = asset.Location ?? string.Empty;
            TxtSupplierRef.Text = asset.SupplierReference ?? string.Empty;
            TxtCost.Text = asset.AcquisitionCost.ToString("N2", CultureInfo.InvariantCulture);
            TxtOpeningAccum.Text = asset.OpeningAccumulatedDepreciation.ToString("N2", CultureInfo.InvariantCulture);
            TxtResidual.Text = asset.ResidualValue.ToString("N2", CultureInfo.InvariantCulture);
            TxtUsefulLife.Text = asset.UsefulLifeMonths.ToString(CultureInfo.InvariantCulture);
            DpAcquisition.SelectedDate = asset.AcquisitionDateUtc.Date;
            SelectCategory(asset.Category);
            // Cost, opening balance and journal options are locked because UpdateFixedAssetRequest
            // carries none of them.
            PnlFinancialFields.IsEnabled = false;
            ChkOpeningBalance.IsEnabled = false;
            ChkPostJournal.IsEnabled = false;
            TxtUsefulLife.IsEnabled = !_hasPostedDepreciation;
            TxtResidual.IsEnabled = !_hasPostedDepreciation;
        }

        /// <summary>
        /// Linear search by the enum value stored in Tag; if no item matches, the current selection
        /// is left unchanged.
        /// </summary>
        private void SelectCategory(FixedAssetCategory category)
        {
            for (var i = 0; i < CboCategory.Items.Count; i++)
            {
                if (CboCategory.Items[i] is System.Windows.Controls.ComboBoxItem item &&
                    item.Tag is FixedAssetCategory itemCategory &&
                    itemCategory == category)
                {
                    CboCategory.SelectedIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// async void event handler: any failure in loading is caught here and shown, because it
        /// cannot reach a caller. ConfigureAwait(true) keeps the continuation on the UI thread,
        /// where ItemsSource is set.
        /// </summary>
        private async void FixedAssetEditDialog_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await LoadAccountsAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Fixed assets", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task LoadAccountsAsync()
        {
            // Builds a short-lived context of its own from the resolved connection string; await
            // using disposes it once the query completes.
            var cs = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
            var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options;
            await using var scope = new RetailErpDbContext(options);
            // Only active accounts that allow posting are loaded, ordered by code and read without
            // change tracking.
            _allAccounts = await scope.Accounts.AsNoTracking()
                .Where(a => a.IsActive && a.AllowPosting)
                .OrderBy(a => a.Code)
                .Select(a => new AccountItem { Id = a.Id, Code = a.Code, Name = a.Name })
                .ToListAsync()
                .ConfigureAwait(true);

            // Each combo gets its own filtered list. The asset list keeps codes starting with "15"
            // except "1590". The accumulated list keeps "1590" or any name containing
            // "Accumulated". The expense list keeps "6510" or any name containing "Depreciation".
            // Name matches ignore case. One account can appear in several lists: a name such as
            // "Accumulated Depreciation" matches both of the last two filters.
            CboAssetAccount.ItemsSource = _allAccounts.Where(a => a.Code.StartsWith("15", StringComparison.Ordinal) && a.Code != "1590").ToList();
            CboAccumAccount.ItemsSource = _allAccounts.Where(a => a.Code == "1590" || a.Name.Contains("Accumulated", StringComparison.OrdinalIgnoreCase)).ToList();
            CboExpenseAccount.ItemsSource = _allAccounts.Where(a => a.Code == "6510" || a.Name.Contains("Depreciation", StringComparison.OrdinalIgnoreCase)).ToList();
            // The credit combo offers every loaded account.
            CboCreditAccount.ItemsSource = _allAccounts;
        }

        /// <summary>
        /// Defaults apply only in register mode, so editing never overwrites stored values.
        /// </summary>
        private void CboCategory_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_editAsset is null)
            {
                ApplyCategoryDefaults();
            }
        }

        /// <summary>
        /// Overwrites useful life and selects the category's default accounts. A default code that
        /// is not in a combo's list leaves that combo's current selection as it is. The credit
        /// account is defaulted only when the opening-balance box is checked.
        /// </summary>
        private void ApplyCategoryDefaults()
        {
            if (CboCategory.SelectedItem is not System.Windows.Controls.ComboBoxItem item ||
                item.Tag is not FixedAssetCategory category)
            {
                return;
            }

            var defaults = FixedAssetCategoryDefaults.Get(category);
            TxtUsefulLife.Text = defaults.DefaultUsefulLifeMonths.ToString(CultureInfo.InvariantCulture);
            SelectAccountByCode(CboAssetAccount, defaults.AssetAccountCode);
            SelectAccountByCode(CboAccumAccount, defaults.AccumulatedDepreciationAccountCode);
            SelectAccountByCode(CboExpenseAccount, defaults.DepreciationExpenseAccountCode);

            if (ChkOpeningBalance.IsChecked == true)
            {
                SelectAccountByCode(CboCreditAccount, "3100");
            }
        }

        /// <summary>
        /// Picks the first item whose code matches ignoring case. It does nothing while ItemsSource
        /// is null, which is the case before the accounts have loaded.
        /// </summary>
        private void SelectAccountByCode(System.Windows.Controls.ComboBox combo, string code)
        {
            if (combo.ItemsSource is not IEnumerable<AccountItem> items)
            {
                return;
            }

            var match = items.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                combo.SelectedItem = match;
            }
        }

        /// <summary>
        /// Checking opening balance forces journal posting on and defaults the credit account.
        /// Unchecking it changes nothing, so posting stays on.
        /// </summary>
        private void ChkOpeningBalance_Changed(object sender, RoutedEventArgs e)
        {
            if (ChkOpeningBalance.IsChecked == true)
            {
                ChkPostJournal.IsChecked = true;
                UpdatePostJournalUi();
                SelectAccountByCode(CboCreditAccount, "3100");
            }
        }

        private void ChkPostJournal_Changed(object sender, RoutedEventArgs e) => UpdatePostJournalUi();

        /// <summary>
        /// The null check makes this a no-op if it runs before the named combo has been assigned.
        /// The credit account is editable only while posting is on.
        /// </summary>
        private void UpdatePostJournalUi()
        {
            if (CboCreditAccount is null)
            {
                return;
            }

            CboCreditAccount.IsEnabled = ChkPostJournal.IsChecked == true;
        }

        /// <summary>
        /// Routes by mode. Any validation or use-case exception is shown as a message and the
        /// dialog stays open, so the user can correct the input and retry.
        /// </summary>
        private async void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_editAsset is not null)
                {
                    await SaveEditAsync().ConfigureAwait(true);
                    return;
                }

                await SaveNewAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Fixed Asset", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Edit path: checks category, description and useful life, builds the request from the
        /// editable fields only, then closes with success.
        /// </summary>
        private async Task SaveEditAsync()
        {
            if (_editAsset is null)
            {
                return;
            }

            if (CboCategory.SelectedItem is not System.Windows.Controls.ComboBoxItem item ||
                item.Tag is not FixedAssetCategory category)
            {
                throw new InvalidOperationException("Select a category.");
            }

            if (string.IsNullOrWhiteSpace(TxtDescription.Text))
            {
                throw new InvalidOperationException("Description is required.");
            }

            // Uses the current culture; "0", negative values and non-numeric text are all
            // rejected.
            if (!int.TryParse(TxtUsefulLife.Text, out var usefulLife) || usefulLife <= 0)
            {
                throw new InvalidOperationException("Useful life must be a positive number of months.");
            }

            // Invariant culture is tried first and current culture only if that fails, e.g.
            // "1,234.50" parses as 1234.50 under invariant. Text neither culture can read becomes
            // 0 instead of an error.
            if (!decimal.TryParse(
                    TxtResidual.Text,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var residual) &&
                !decimal.TryParse(
                    TxtResidual.Text,
                    NumberStyles.Number,
                    CultureInfo.CurrentCulture,
                    out residual))
            {
                residual = 0m;
            }

            // Optional text fields that are blank or whitespace-only are sent as null, and the
            // others are trimmed. The user name is null when no session is current.
            var request = new UpdateFixedAssetRequest(
                _editAsset.Id,
                TxtDescription.Text.Trim(),
                category,
                string.IsNullOrWhiteSpace(TxtSerial.Text) ? null : TxtSerial.Text.Trim(),
                string.IsNullOrWhiteSpace(TxtLocation.Text) ? null : TxtLocation.Text.Trim(),
                null,
                string.IsNullOrWhiteSpace(TxtSupplierRef.Text) ? null : TxtSupplierRef.Text.Trim(),
                usefulLife,
                residual,
                CurrentUserSession.Current?.UserName);

            await _updateFixedAsset.ExecuteAsync(request).ConfigureAwait(true);

            MessageBox.Show(
                this,
                $"Asset {_editAsset.AssetNumber} updated successfully.",
                "Fixed Assets",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            DialogCloseHelper.Close(this, success: true);
        }

        /// <summary>
        /// Register path: checks run in form order and the first failure throws. Cost must parse,
        /// but opening accumulated depreciation and residual fall back to 0.
        /// </summary>
        private async Task SaveNewAsync()
        {
            if (CboCategory.SelectedItem is not System.Windows.Controls.ComboBoxItem item ||
                item.Tag is not FixedAssetCategory category)
            {
                throw new InvalidOperationException("Select a category.");
            }

            if (string.IsNullOrWhiteSpace(TxtDescription.Text))
            {
                throw new InvalidOperationException("Description is required.");
            }

            if (DpAcquisition.SelectedDate is null)
            {
                throw new InvalidOperationException("Acquisition date is required.");
            }

            if (!decimal.TryParse(
                    TxtCost.Text,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var cost) &&
                !decimal.TryParse(
                    TxtCost.Text,
                    NumberStyles.Number,
                    CultureInfo.CurrentCulture,
                    out cost))
            {
                throw new InvalidOperationException("Enter a valid acquisition cost.");
            }

            if (!decimal.TryParse(
                    TxtOpeningAccum.Text,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var openingAccum) &&
                !decimal.TryParse(
                    TxtOpeningAccum.Text,
                    NumberStyles.Number,
                    CultureInfo.CurrentCulture,
                    out openingAccum))
            {
                openingAccum = 0m;
            }

            if (!decimal.TryParse(
                    TxtResidual.Text,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var residual) &&
                !decimal.TryParse(
                    TxtResidual.Text,
                    NumberStyles.Number,
                    CultureInfo.CurrentCulture,
                    out residual))
            {
                residual = 0m;
            }

            if (!int.TryParse(TxtUsefulLife.Text, out var usefulLife) || usefulLife <= 0)
            {
                throw new InvalidOperationException("Useful life must be a positive number of months.");
            }

            if (CboAssetAccount.SelectedItem is not AccountItem assetAccount)
            {
                throw new InvalidOperationException("Select an asset GL account.");
            }

            if (CboAccumAccount.SelectedItem is not AccountItem accumAccount)
            {
                throw new InvalidOperationException("Select an accumulated depreciation account.");
            }

            if (CboExpenseAccount.SelectedItem is not AccountItem expenseAccount)
            {
                throw new InvalidOperationException("Select a depreciation expense account.");
            }

            // A credit account is required only when posting a journal; otherwise Guid.Empty is
            // sent in its place.
            var postJournal = ChkPostJournal.IsChecked == true;
            AccountItem? creditAccount = CboCreditAccount.SelectedItem as AccountItem;
            if (postJournal && creditAccount is null)
            {
                throw new InvalidOperationException("Select a credit account for the acquisition journal.");
            }

            // SpecifyKind marks the picked date as UTC without converting it, so the calendar day
            // the user chose is kept.
            var request = new RegisterFixedAssetRequest(
                TxtDescription.Text.Trim(),
                category,
                assetAccount.Id,
                accumAccount.Id,
                expenseAccount.Id,
                DateTime.SpecifyKind(DpAcquisition.SelectedDate.Value.Date, DateTimeKind.Utc),
                cost,
                openingAccum,
                residual,
                usefulLife,
                postJournal ? creditAccount!.Id : Guid.Empty,
                postJournal,
                ChkOpeningBalance.IsChecked == true,
                string.IsNullOrWhiteSpace(TxtSerial.Text) ? null : TxtSerial.Text.Trim(),
                string.IsNullOrWhiteSpace(TxtLocation.Text) ? null : TxtLocation.Text.Trim(),
                null,
                string.IsNullOrWhiteSpace(TxtSupplierRef.Text) ? null : TxtSupplierRef.Text.Trim(),
                null,
                CurrentUserSession.Current?.UserName);

            var result = await _registerFixedAsset.ExecuteAsync(request).ConfigureAwait(true);

            // The journal number is appended on a new line only when the use case returned one.
            var journalNote = result.JournalNumber is null
                ? string.Empty
                : $"\nJournal: {result.JournalNumber}";

            MessageBox.Show(
                this,
                $"Asset {result.AssetNumber} registered successfully.{journalNote}",
                "Fixed Assets",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            DialogCloseHelper.Close(this, success: true);
        }

        /// <summary>
        /// Closes without saving; nothing entered in the form is kept.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogCloseHelper.CloseCancelled(this);
        }
    }
}
