/*
 * Edits a company's settings, its single login, its financial-year start and its VAT keyword lists
 * in one window, and saves them all in one pass. On load it reads the saved settings, then the
 * financial-year state, then the login, and only then applies the licence limits, so those limits
 * act on the loaded values. Save runs every check first (name, login, licence user count, VAT rate
 * and number, compliance account codes, financial-year change) and makes no repository write until
 * all of them pass. It then upserts the settings and the user, renames the login if needed,
 * ensures the chart of accounts and periods, records audit entries, commits the unit of work,
 * refreshes the cached GL accounts and closes. The two keyword collections feed the list boxes,
 * the text mirrors and the saved values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Setup;
using RetailERP.Application.Security;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Presentation.BackOffice.Licence;
using RetailERP.Presentation.BackOffice.Help;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Presentation.BackOffice.Views.Setup;

public partial class CompanySetupWindow : Window
{
    /// <summary>
    /// The month the financial year begins, as it was saved for this company.
    /// Null while no financial periods exist.
    /// </summary>
    private int? _savedFinancialYearStartMonth;

    /// <summary>
    /// True once any journal entry has been posted: changing the financial year
    /// then would move posted transactions into different periods and tax years,
    /// so the setting is locked.
    /// </summary>
    private bool _financialYearLocked;

    /// <summary>
    /// The four repositories are required, and the constructor throws ArgumentNullException for any
    /// that is null. Only the audit recorder may be absent; when it is, BtnSave_Click records no
    /// audit entries.
    /// </summary>
    private readonly ICompanySettingsRepository _companySettingsRepository;
    private readonly IAppUserRepository _appUserRepository;
    private readonly IAccountingRepository _accountingRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly AuditRecorder? _audit;

    /// <summary>
    /// When true, the Close button refuses to close, and a successful save sets DialogResult to
    /// true before closing. The window therefore cannot be dismissed through its own buttons until
    /// a save succeeds.
    /// </summary>
    public bool IsMandatoryInitialSetup { get; set; }

    /// <summary>
    /// Used when the saved capital-goods keyword setting is empty or absent, and by the reset
    /// button. The entries are copied in this order, unsorted, until AddKeyword re-sorts the list.
    /// </summary>
    private static readonly string[] DefaultCapitalKeywords =
    [
        "asset", "capital", "equipment", "machine", "machinery", "vehicle", "motor",
        "furniture", "computer", "laptop", "server", "printer", "forklift", "building", "plant"
    ];

    /// <summary>
    /// Used when the saved imported-services keyword setting is empty or absent, and by its reset
    /// button. The entries are copied in this declared order.
    /// </summary>
    private static readonly string[] DefaultImportedKeywords =
    [
        "import", "imported", "foreign", "overseas", "non-resident", "non resident", "international"
    ];

    /// <summary>
    /// Bound as the ItemsSource of the capital-goods list box in the constructor, so adds, removes
    /// and resets show at once. The saved comma-separated setting is joined from this collection,
    /// not from any text box.
    /// </summary>
    private readonly ObservableCollection<string> _capitalKeywords = new();
    /// <summary>
    /// Bound to the imported-services list box in the same way as the capital-goods collection, and
    /// joined into the saved setting on save.
    /// </summary>
    private readonly ObservableCollection<string> _importedKeywords = new();

    /// <summary>Login name that Login 1 held when it was last loaded (empty if none).</summary>
    private string _originalUser1Login = string.Empty;

    /// <summary>
    /// Binds the keyword lists and applies the VAT field state before any data exists. The actual
    /// loading waits for the Loaded event, where the repository calls are awaited.
    /// </summary>
    public CompanySetupWindow(
        ICompanySettingsRepository companySettingsRepository,
        IAppUserRepository appUserRepository,
        IAccountingRepository accountingRepository,
        IUnitOfWork unitOfWork,
        AuditRecorder? audit = null)
    {
        _companySettingsRepository = companySettingsRepository
            ?? throw new ArgumentNullException(nameof(companySettingsRepository));
        _appUserRepository = appUserRepository
            ?? throw new ArgumentNullException(nameof(appUserRepository));
        _accountingRepository = accountingRepository
            ?? throw new ArgumentNullException(nameof(accountingRepository));
        _unitOfWork = unitOfWork
            ?? throw new ArgumentNullException(nameof(unitOfWork));
        _audit = audit;
        InitializeComponent();
        HelpContextHelper.Attach(this, "company-setup");
        lstVatCapitalGoodsKeywords.ItemsSource = _capitalKeywords;
        lstVatImportedServicesKeywords.ItemsSource = _importedKeywords;
        ApplyVatUiState();
        Loaded += CompanySetupWindow_Loaded;
    }

    /// <summary>
    /// The order of these steps matters. The licence step runs last, so a licensed registration
    /// number overwrites the loaded one and a login row filled by LoadExistingUsersAsync stays
    /// enabled. The no-settings message in LoadExistingSettingsAsync is built before
    /// LoadFinancialYearAsync fills the month combo, so its year comes from the fallback month.
    /// </summary>
    private async void CompanySetupWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadExistingSettingsAsync();
        await LoadFinancialYearAsync();
        await LoadExistingUsersAsync();
        ApplyLicenceRestrictions();
    }

    private async Task LoadExistingSettingsAsync()
    {
        txtStatus.Text = "Status: Loading saved company settings...";

        // A null result means nothing has been saved yet. The form is left as it is and only the
        // status text changes.
        var settings = await _companySettingsRepository.GetAsync();
        if (settings is null)
        {
            txtStatus.Text =
                "Status: No saved company settings found yet. Enter values and click Save. " +
                $"Initial financial year foundation will start from {GetInitialFinancialYear()} when period setup is activated.";
            return;
        }

        PopulateForm(settings);
        txtStatus.Text =
            $"Status: Saved company settings loaded. Financial period setup foundation is prepared for the next controlled step.";
    }

    private async Task LoadExistingUsersAsync()
    {
        // Loads every user but shows at most one. _originalUser1Login keeps that user's trimmed
        // login, so a later save can tell an edit or a rename from a first login.
        var users = await _appUserRepository.GetAllAsync();
        var soleUser = ResolveSoleUser(users);
        _originalUser1Login = soleUser?.LoginName.Trim() ?? string.Empty;
        PopulateUsers(soleUser is null ? [] : [soleUser]);
    }

    /// <summary>
    /// Picks the one login to show, in this priority: the signed-in user, then the first active
    /// user allowed to configure the system, then the first active user, then any user. The
    /// Guid.Empty check stops an empty session id from matching a row whose id is also empty. The
    /// method returns null only for an empty list.
    /// </summary>
    private static AppUserDto? ResolveSoleUser(IReadOnlyList<AppUserDto> users)
    {
        var signedInId = CurrentUserSession.Current.UserId;
        return users.FirstOrDefault(x => signedInId != Guid.Empty && x.Id == signedInId)
               ?? users.FirstOrDefault(x => x.IsActive && x.CanConfigureSystem)
               ?? users.FirstOrDefault(x => x.IsActive)
               ?? users.FirstOrDefault();
    }

    /// <summary>
    /// Applies the licence restrictions: a licensed CIPC number is filled in and
    /// fixed, and empty login rows beyond the licensed user count are disabled.
    /// </summary>
    private void ApplyLicenceRestrictions()
    {
        // A non-null licensed number replaces whatever was loaded and is made read-only.
        // BtnSave_Click reads it again from the licence, not from the text box.
        var cipc = LicenceFeatureService.LicensedCipcNumber;
        if (cipc is not null)
        {
            txtRegistrationNumber.Text = cipc;
            txtRegistrationNumber.IsReadOnly = true;
            txtRegistrationNumber.ToolTip =
                "Set by your licence (CIPC registration number). Contact Northgate Systems to change it.";
        }

        var loginControls = new[]
        {
            (txtUser1LoginName, txtUser1DisplayName, txtUser1Password, cmbUser1Role),
            (txtUser2LoginName, txtUser2DisplayName, txtUser2Password, cmbUser2Role),
            (txtUser3LoginName, txtUser3DisplayName, txtUser3Password, cmbUser3Role),
            (txtUser4LoginName, txtUser4DisplayName, txtUser4Password, cmbUser4Role),
            (txtUser5LoginName, txtUser5DisplayName, txtUser5Password, cmbUser5Role)
        };

        // Rows from index MaxUsers upward are disabled, but only when their login is empty.
        // Example: with MaxUsers 1, rows 2 to 5 (indexes 1 to 4) are checked; with MaxUsers 5 or
        // more the loop does not run at all.
        for (var i = LicenceFeatureService.MaxUsers; i < loginControls.Length; i++)
        {
            var (login, display, password, role) = loginControls[i];
            if (login.Text.Length > 0) continue;
            login.IsEnabled = false;
            display.IsEnabled = false;
            password.IsEnabled = false;
            role.IsEnabled = false;
        }
    }

    private void PopulateForm(CompanySettingsDto settings)
    {
        // Both name boxes receive the trading name, because only one name is stored. On save,
        // ResolveTradingName reads the trading-name box first.
        var tradingName = settings.TradingName ?? string.Empty;
        txtCompanyName.Text = tradingName;
        txtTradingName.Text = tradingName;
        txtRegistrationNumber.Text = settings.CompanyRegistrationNumber ?? string.Empty;
        txtVatNumber.Text = settings.VatNumber ?? string.Empty;
        chkVatRegistered.IsChecked = settings.IsVatRegistered;
        // Formatted with the invariant culture and up to four decimals, so 15.00 shows as 15 and
        // 15.5 shows as 15.5. The invariant parse tried first in BtnSave_Click reads this format
        // back.
        txtVatPercent.Text = settings.StandardVatRate.ToString("0.####", CultureInfo.InvariantCulture);
        txtTelephone.Text = settings.Telephone ?? string.Empty;
        txtEmail.Text = settings.Email ?? string.Empty;
        txtAddressLine1.Text = settings.AddressLine1 ?? string.Empty;
        txtAddressLine2.Text = settings.AddressLine2 ?? string.Empty;
        txtArea.Text = settings.Area ?? string.Empty;
        txtCity.Text = settings.City ?? string.Empty;
        txtProvince.Text = settings.Province ?? string.Empty;
        txtPostalCode.Text = settings.PostalCode ?? string.Empty;
        txtBranchName.Text = settings.BranchName ?? string.Empty;
        txtNotes.Text = settings.Notes ?? string.Empty;
        txtBankName.Text = settings.BankName ?? string.Empty;
        txtBankAccountNumber.Text = settings.BankAccountNumber ?? string.Empty;
        txtBankReference.Text = settings.BankReference ?? string.Empty;
        txtInvoicePaymentTerms.Text = settings.InvoicePaymentTerms ?? string.Empty;
        txtInvoiceFooterText.Text = settings.InvoiceFooterText ?? string.Empty;
        // Saved keyword strings are parsed into the bound collections. An empty or missing setting
        // falls back to the defaults.
        PopulateKeywordList(_capitalKeywords, settings.VatCapitalGoodsKeywords, DefaultCapitalKeywords);
        PopulateKeywordList(_importedKeywords, settings.VatImportedServicesKeywords, DefaultImportedKeywords);
        txtDwtDividendAccountCodes.Text = settings.DwtDividendAccountCodes ?? string.Empty;
        txtIt3bInterestAccountCodes.Text = settings.It3bInterestAccountCodes ?? string.Empty;
        txtIt3cRoyaltyAccountCodes.Text = settings.It3cRoyaltyAccountCodes ?? string.Empty;
        txtIntercompanyAccountCodes.Text = settings.IntercompanyAccountCodes ?? string.Empty;
        // The mirrors are refreshed after the collections are filled. The VAT state is applied
        // last, so an unregistered company's VAT number box ends up cleared and disabled even if a
        // number was loaded.
        SyncKeywordTextFields();
        ApplyVatUiState();
    }

    /// <summary>
    /// Clears and refills the collection rather than replacing it, because the list boxes keep a
    /// reference to this instance.
    /// </summary>
    private static void PopulateKeywordList(ObservableCollection<string> target, string? configured, IReadOnlyCollection<string> defaults)
    {
        target.Clear();
        var parsed = ParseKeywords(configured);
        var source = parsed.Count > 0 ? parsed : defaults;
        foreach (var keyword in source)
            target.Add(keyword);
    }

    /// <summary>
    /// Splits on commas, drops blank entries, lower-cases, removes duplicates and sorts. Example: "
    /// Laptop, laptop,,server " gives ["laptop", "server"].
    /// </summary>
    private static List<string> ParseKeywords(string? text)
    {
        return (text ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.Trim().ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();
    }

    /// <summary>
    /// The text fields only display the lists. This file never reads them back, because the save
    /// joins the collections directly.
    /// </summary>
    private void SyncKeywordTextFields()
    {
        txtVatCapitalGoodsKeywords.Text = string.Join(", ", _capitalKeywords);
        txtVatImportedServicesKeywords.Text = string.Join(", ", _importedKeywords);
    }

    /// <summary>
    /// Fills up to five rows in list order. LoadExistingUsersAsync passes zero or one user, so only
    /// row 1 is ever filled from here. Clearing first ensures a shorter list leaves no stale rows.
    /// </summary>
    private void PopulateUsers(IReadOnlyList<AppUserDto> users)
    {
        ClearUserInputs();

        if (users.Count <= 0)
            return;

        PopulateUserRow(users[0], txtUser1LoginName, txtUser1DisplayName, cmbUser1Role);
        if (users.Count > 1) PopulateUserRow(users[1], txtUser2LoginName, txtUser2DisplayName, cmbUser2Role);
        if (users.Count > 2) PopulateUserRow(users[2], txtUser3LoginName, txtUser3DisplayName, cmbUser3Role);
        if (users.Count > 3) PopulateUserRow(users[3], txtUser4LoginName, txtUser4DisplayName, cmbUser4Role);
        if (users.Count > 4) PopulateUserRow(users[4], txtUser5LoginName, txtUser5DisplayName, cmbUser5Role);
    }

    private static void PopulateUserRow(AppUserDto user, TextBox loginTextBox, TextBox displayTextBox, ComboBox roleComboBox)
    {
        loginTextBox.Text = user.LoginName;
        displayTextBox.Text = user.DisplayName;
        SelectRole(roleComboBox, user.Role);
    }

    /// <summary>
    /// Resets the login, display name and role of all five rows. The password boxes are not touched
    /// here; BtnSave_Click clears row 1's password boxes itself after a save.
    /// </summary>
    private void ClearUserInputs()
    {
        txtUser1LoginName.Text = string.Empty;
        txtUser1DisplayName.Text = string.Empty;
        cmbUser1Role.SelectedIndex = 0;

        txtUser2LoginName.Text = string.Empty;
        txtUser2DisplayName.Text = string.Empty;
        cmbUser2Role.SelectedIndex = 0;

        txtUser3LoginName.Text = string.Empty;
        txtUser3DisplayName.Text = string.Empty;
        cmbUser3Role.SelectedIndex = 0;

        txtUser4LoginName.Text = string.Empty;
        txtUser4DisplayName.Text = string.Empty;
        cmbUser4Role.SelectedIndex = 0;

        txtUser5LoginName.Text = string.Empty;
        txtUser5DisplayName.Text = string.Empty;
        cmbUser5Role.SelectedIndex = 0;
    }

    /// <summary>
    /// The role is normalized by RoleDefinitions and compared, ignoring case, with each
    /// ComboBoxItem's content. A role with no matching item falls back to index 0.
    /// </summary>
    private static void SelectRole(ComboBox comboBox, string? role)
    {
        var normalized = RoleDefinitions.NormalizeRoleName(role);
        for (int i = 0; i < comboBox.Items.Count; i++)
        {
            if (comboBox.Items[i] is ComboBoxItem item &&
                string.Equals(item.Content?.ToString(), normalized, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedIndex = i;
                return;
            }
        }

        comboBox.SelectedIndex = 0;
    }

    private void ChkVatRegistered_Checked(object sender, RoutedEventArgs e)
    {
        ApplyVatUiState();
    }

    private void ChkVatRegistered_Unchecked(object sender, RoutedEventArgs e)
    {
        ApplyVatUiState();
    }

    /// <summary>
    /// Runs from the constructor, after PopulateForm and on each checkbox toggle. Unticking the box
    /// discards the typed VAT number at once, so ticking it again does not bring the number back.
    /// </summary>
    private void ApplyVatUiState()
    {
        var isVatRegistered = chkVatRegistered.IsChecked == true;
        // The rate field stays enabled whether or not the company is VAT registered.
        txtVatPercent.IsEnabled = true;
        txtVatNumber.IsEnabled = isVatRegistered;

        if (!isVatRegistered)
            txtVatNumber.Text = string.Empty;
    }

    /// <summary>
    /// The order of the checks decides which message the user sees first: name, login, licence
    /// count, VAT rate, VAT number, account mappings, then the financial-year question. Each check
    /// returns before any repository write. An exception from the writes is shown in full and
    /// leaves the window open with the form as typed.
    /// </summary>
    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The trading name wins over the company name. Both are trimmed, so whitespace-only
            // input counts as empty.
            var tradingName = ResolveTradingName();
            if (tradingName.Length == 0)
            {
                MessageBox.Show(
                    "Company Name or Trading Name is required.",
                    "Company Setup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtCompanyName.Focus();
                return;
            }

            // ReadSoleUserFromUi returns null when login, display name and password are all blank.
            // ValidateSoleUserAsync rejects that case, so soleUser is non-null from here on.
            var soleUser = ReadSoleUserFromUi();
            var loginError = await ValidateSoleUserAsync(soleUser);
            if (loginError is not null)
            {
                MessageBox.Show(
                    loginError,
                    "Your Login",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The rename test is ordinal, so a change of letter case alone counts as a rename.
            // ValidateSoleUserAsync compares ignoring case, so it runs no collision lookup for
            // such a change.
            var renamedLogin = soleUser.LoginName;
            var loginRenamed = _originalUser1Login.Length > 0
                               && !string.Equals(_originalUser1Login, renamedLogin, StringComparison.Ordinal);

            // An existing user is handed to UpsertManyAsync under the login its stored row already
            // has, and the new name is applied afterwards by RenameLoginAsync. A first login has
            // no stored name and goes in as typed.
            var users = new List<SaveAppUserDto>
            {
                _originalUser1Login.Length > 0
                    ? soleUser with { LoginName = _originalUser1Login }
                    : soleUser
            };

            // The single entry keeps its stored login, so editing the existing account never
            // counts as adding a login.
            var limitError = await ValidateUserLicenceLimitAsync(users);
            if (limitError is not null)
            {
                MessageBox.Show(
                    limitError,
                    "Licence Limit Exceeded",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // A licensed CIPC number wins, so the user can neither change nor clear it.
            var cipcNumber = LicenceFeatureService.LicensedCipcNumber
                             ?? NullIfWhiteSpace(txtRegistrationNumber.Text);

            var isVatRegistered = chkVatRegistered.IsChecked == true;
            var vatNumber = (txtVatNumber.Text ?? string.Empty).Trim();

            // A blank field means a rate of 0. Otherwise the invariant culture is tried first, and
            // the current culture only if that fails; the value must then lie between 0 and 100
            // inclusive. Example: "15" gives 15 and passes, while "-1" and "101" both parse but
            // are refused.
            var percentText = (txtVatPercent.Text ?? string.Empty).Trim();
            var vatPercent = 0m;
            if (percentText.Length > 0)
            {
                var culture = CultureInfo.InvariantCulture;
                if (!decimal.TryParse(percentText, NumberStyles.Number, culture, out var parsed) &&
                    !decimal.TryParse(percentText, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed))
                {
                    MessageBox.Show(
                        "VAT Percentage must be a valid number.",
                        "Company Setup",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    txtVatPercent.Focus();
                    txtVatPercent.SelectAll();
                    return;
                }
                if (parsed < 0 || parsed > 100)
                {
                    MessageBox.Show(
                        "VAT Percentage must be between 0 and 100.",
                        "Company Setup",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    txtVatPercent.Focus();
                    txtVatPercent.SelectAll();
                    return;
                }

                vatPercent = parsed;
            }

            // An unregistered company always saves a null VAT number, whatever the box held. A
            // registered company must supply a non-blank number.
            if (!isVatRegistered)
            {
                vatNumber = string.Empty;
            }
            else if (vatNumber.Length == 0)
            {
                MessageBox.Show(
                    "VAT registration number is required when the company is VAT registered.",
                    "Company Setup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                txtVatNumber.Focus();
                return;
            }

            // Mapping fields left blank are skipped. Only listed codes that the chart of accounts
            // cannot resolve block the save.
            var complianceMappingError = await ValidateComplianceMappingAccountsAsync();
            if (complianceMappingError is not null)
            {
                MessageBox.Show(
                    complianceMappingError,
                    "Invalid compliance account mapping",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                txtStatus.Text = "Status: Save blocked. Fix invalid compliance account mappings.";
                return;
            }

            // A changed financial year restructures every tax and reporting
            // period. It is refused once anything has been posted, and
            // confirmed here while nothing has been posted yet.
            var financialYearConfirmed = await ConfirmFinancialYearChangeAsync();
            // Null covers both a refused change (transactions posted) and a declined confirmation.
            // Either way the whole save stops here, not just the year change.
            if (financialYearConfirmed is null)
            {
                // none of the periods is affected: they are recreated only when
                // a change is confirmed.
                txtStatus.Text = "Status: Save cancelled. Financial year not changed.";
                return;
            }

            txtStatus.Text = "Status: Saving company settings...";

            // Some values are fixed on every save: the positional "DEFAULT" argument and the seven
            // GL account codes are literals here and never come from the form. Each free-text
            // field is trimmed and sent as null when blank.
            var request = new SaveCompanySettingsDto(
                tradingName,
                cipcNumber,
                isVatRegistered ? NullIfWhiteSpace(vatNumber) : null,
                isVatRegistered,
                vatPercent,
                "DEFAULT",
                Telephone: NullIfWhiteSpace(txtTelephone.Text),
                Email: NullIfWhiteSpace(txtEmail.Text),
                AddressLine1: NullIfWhiteSpace(txtAddressLine1.Text),
                AddressLine2: NullIfWhiteSpace(txtAddressLine2.Text),
                Area: NullIfWhiteSpace(txtArea.Text),
                City: NullIfWhiteSpace(txtCity.Text),
                Province: NullIfWhiteSpace(txtProvince.Text),
                PostalCode: NullIfWhiteSpace(txtPostalCode.Text),
                BranchName: NullIfWhiteSpace(txtBranchName.Text),
                Notes: NullIfWhiteSpace(txtNotes.Text),
                GlAccountsReceivable: "1200",
                GlSalesRevenue: "4100",
                GlVatOutput: "2200",
                GlVatInput: "2210",
                GlAccountsPayable: "2100",
                GlInventory: "1300",
                GlCostOfGoodsSold: "5100",
                BankName: NullIfWhiteSpace(txtBankName.Text),
                BankAccountNumber: NullIfWhiteSpace(txtBankAccountNumber.Text),
                BankReference: NullIfWhiteSpace(txtBankReference.Text),
                InvoicePaymentTerms: NullIfWhiteSpace(txtInvoicePaymentTerms.Text),
                InvoiceFooterText: NullIfWhiteSpace(txtInvoiceFooterText.Text),
                VatCapitalGoodsKeywords: NullIfWhiteSpace(string.Join(", ", _capitalKeywords)),
                VatImportedServicesKeywords: NullIfWhiteSpace(string.Join(", ", _importedKeywords)),
                DwtDividendAccountCodes: NullIfWhiteSpace(txtDwtDividendAccountCodes.Text),
                 It3bInterestAccountCodes: NullIfWhiteSpace(txtIt3bInterestAccountCodes.Text),
                 It3cRoyaltyAccountCodes: NullIfWhiteSpace(txtIt3cRoyaltyAccountCodes.Text),
                 IntercompanyAccountCodes: NullIfWhiteSpace(txtIntercompanyAccountCodes.Text));

            // The returned settings feed the audit entries and the reload of the form further
            // down.
            var result = await _companySettingsRepository.UpsertAsync(request);

            // Keeps the products' VAT flags in line with the company's VAT registration.
            await _companySettingsRepository.SyncProductVatFlagsAsync(isVatRegistered);

            await _appUserRepository.UpsertManyAsync(users);

            // The user row was saved under its stored login above; the rename
            // is applied afterwards.
            if (loginRenamed)
            {
                await _appUserRepository.RenameLoginAsync(_originalUser1Login, renamedLogin);
            }

            // Runs on every save, not only the first, and always before the financial periods are
            // ensured.
            await _accountingRepository.EnsureDefaultChartOfAccountsAsync();

            // A confirmed change of the year start clears the financial periods
            // before the new year's periods are laid out.
            if (financialYearConfirmed is true)
            {
                // The clear is committed with its own SaveChangesAsync before
                // EnsureFinancialYearPeriodsAsync runs, so the new layout is built after the
                // cleared state has been saved.
                await _accountingRepository.ClearFinancialPeriodsAsync();
                await _unitOfWork.SaveChangesAsync();
            }

            // Runs on every save. With an unchanged year it receives the saved month again; on a
            // first save it receives the month chosen in the combo.
            await _accountingRepository.EnsureFinancialYearPeriodsAsync(GetInitialFinancialYear(), SelectedFinancialYearStartMonth);

            if (_audit is not null)
            {
                // Up to four entries are recorded, all against the company's id and trading name:
                // the save itself, a rename, a password change and a year change. Each of the last
                // three is recorded only when it happened.
                await _audit.RecordAsync("Saved", "Company", result.Id.ToString(), result.TradingName,
                    $"Company settings saved for {result.TradingName}");

                if (loginRenamed)
                {
                    await _audit.RecordAsync("Saved", "Company", result.Id.ToString(), result.TradingName,
                        $"Login renamed from {_originalUser1Login} to {renamedLogin}");
                }

                if (soleUser.Password.Length > 0)
                {
                    await _audit.RecordAsync("Saved", "Company", result.Id.ToString(), result.TradingName,
                        $"Password changed for {renamedLogin}");
                }

                if (financialYearConfirmed is true)
                {
                    // _savedFinancialYearStartMonth still holds the old month here, because it is
                    // updated only after the commit below.
                    await _audit.RecordAsync("Saved", "Company", result.Id.ToString(), result.TradingName,
                        $"Financial year changed from {FinancialYearCalendar.Describe(_savedFinancialYearStartMonth ?? FinancialYearCalendar.DefaultStartMonth)} " +
                        $"to {FinancialYearCalendar.Describe(SelectedFinancialYearStartMonth)} (no transactions posted; periods recreated)");
                }
            }

            // This commit comes after every write and audit entry above. If it throws, the catch
            // block runs and the saved month below is not updated.
            await _unitOfWork.SaveChangesAsync();

            // Updated only after the commit succeeds, so a failed save keeps the old month for the
            // next comparison in ConfirmFinancialYearChangeAsync.
            _savedFinancialYearStartMonth = SelectedFinancialYearStartMonth;

            // Reload GL accounts so cached account lists reflect any chart of
            // accounts changes made during setup.
            await GlAccountService.RefreshAsync(CompanyDatabaseConnection.ResolveActiveConnectionString());

            // The form and the login are reloaded from stored data, which also moves
            // _originalUser1Login to the renamed login. The password boxes are cleared next, so a
            // blank password on a later save means keep the current one.
            PopulateForm(result);
            await LoadExistingUsersAsync();

            txtUser1Password.Password = string.Empty;
            txtUser1PasswordConfirm.Password = string.Empty;

            txtStatus.Text =
                $"Status: Company settings saved successfully. " +
                $"Financial year foundation prepared: {GetInitialFinancialYear()}.";

            // Example: renaming to "sam" with a new password gives "Your login is now: sam (new
            // password set)." followed by the sign-in hint. With neither change, only "Login: sam"
            // is shown.
            var loginMessage = loginRenamed || soleUser.Password.Length > 0
                ? $"Your login is now: {renamedLogin}{(soleUser.Password.Length > 0 ? " (new password set)" : string.Empty)}.{Environment.NewLine}" +
                  $"Use it the next time you sign in.{Environment.NewLine}"
                : $"Login: {renamedLogin}{Environment.NewLine}";

            MessageBox.Show(
                $"Company settings saved successfully.{Environment.NewLine}{Environment.NewLine}" +
                loginMessage +
                $"Default Chart of Accounts ensured.{Environment.NewLine}" +
                $"Initial financial year foundation prepared: {GetInitialFinancialYear()}",
                "Company Setup",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            CloseAfterSuccessfulSave();
        }
        catch (Exception ex)
        {
            // The full exception text, stack trace included, is shown. The window stays open and
            // nothing on the form is reset.
            txtStatus.Text = "Status: Save failed.";
            MessageBox.Show(
                ex.ToString(),
                "Company Setup",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Sets DialogResult only in mandatory setup; in every other case the window simply closes.
    /// </summary>
    private void CloseAfterSuccessfulSave()
    {
        if (IsMandatoryInitialSetup)
        {
            DialogResult = true;
        }

        Close();
    }

    /// <summary>
    /// Only row 1 is read; rows 2 to 5 are never read on save.
    /// </summary>
    private SaveAppUserDto? ReadSoleUserFromUi()
    {
        // The role is fixed to the first entry (Administrator): there is one
        // login per company, so its role needs no choice.
        cmbUser1Role.SelectedIndex = 0;

        return ReadUser(
            txtUser1LoginName.Text,
            txtUser1DisplayName.Text,
            txtUser1Password.Password,
            cmbUser1Role);
    }

    /// <summary>
    /// Returns the message of the first failing rule, or null when all pass. The login is required,
    /// at most 100 characters and free of any whitespace; the display name is at most 200
    /// characters. A password is mandatory only for a first login, and when given it needs at least
    /// 6 characters and must equal the confirm box exactly.
    /// </summary>
    private async Task<string?> ValidateSoleUserAsync(SaveAppUserDto? user)
    {
        if (user is null || string.IsNullOrWhiteSpace(user.LoginName))
        {
            return "Login Name is required.";
        }

        if (user.LoginName.Length > 100)
        {
            return "Login Name is too long. Maximum is 100 characters.";
        }

        if (user.LoginName.Any(char.IsWhiteSpace))
        {
            return "Login Name may not contain spaces.";
        }

        if (user.DisplayName.Length > 200)
        {
            return "Display Name is too long. Maximum is 200 characters.";
        }

        // A login counts as new when none was loaded at open time, which is also the case when the
        // user table was empty.
        var isNew = _originalUser1Login.Length == 0;

        if (isNew && user.Password.Length == 0)
        {
            return "Password is required.";
        }

        // A password is optional on an existing login: blank means "keep the
        // current one".
        if (user.Password.Length > 0)
        {
            if (user.Password.Length < 6)
            {
                return "The new password must be at least 6 characters.";
            }

            if (!string.Equals(user.Password, txtUser1PasswordConfirm.Password, StringComparison.Ordinal))
            {
                return "The new password and Confirm New Password do not match.";
            }
        }

        // An existing login may be renamed, but its new name must not collide
        // with an existing login.
        if (!isNew && !string.Equals(_originalUser1Login, user.LoginName, StringComparison.OrdinalIgnoreCase))
        {
            // The lookup reads every user and compares trimmed logins ignoring case. It includes
            // the current row, but that row's stored name already differs from the new name by
            // more than letter case, so it cannot match itself.
            var taken = (await _appUserRepository.GetAllAsync()).Any(
                x => string.Equals(x.LoginName.Trim(), user.LoginName, StringComparison.OrdinalIgnoreCase)
            );

            if (taken)
            {
                return $"Login name '{user.LoginName}' is already in use.";
            }
        }

        return null;
    }

    /// <summary>
    /// Trims the login and display name but keeps the password exactly as typed, spaces included. A
    /// missing role selection falls back to "Sales Clerk" before normalization. The user is always
    /// saved as active, and a blank display name takes the login.
    /// </summary>
    private static SaveAppUserDto? ReadUser(string login, string display, string password, ComboBox roleBox)
    {
        var trimmedLogin = (login ?? string.Empty).Trim();
        var trimmedDisplay = (display ?? string.Empty).Trim();
        var trimmedPassword = password ?? string.Empty;
        var selectedRole =
            (roleBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
            ?? "Sales Clerk";
        var normalizedRole = RoleDefinitions.NormalizeRoleName(selectedRole);

        var hasAnyInput =
            trimmedLogin.Length > 0 ||
            trimmedDisplay.Length > 0 ||
            trimmedPassword.Length > 0;

        if (!hasAnyInput)
            return null;

        var effectiveLogin = trimmedLogin;
        var effectiveDisplay = trimmedDisplay.Length > 0
            ? trimmedDisplay
            : trimmedLogin;

        // The permission flags are derived from the role and are never entered on the form.
        var flags = ResolveLegacyFlags(normalizedRole);

        return new SaveAppUserDto(
            effectiveLogin,
            effectiveDisplay,
            trimmedPassword,
            normalizedRole,
            true,
            flags.CanConfigureSystem,
            flags.CanMasterData,
            flags.CanPurchasing,
            flags.CanSales,
            flags.CanAccounting,
            flags.CanPayroll,
            flags.CanWorkshop);
    }

    /// <summary>
    /// Builds the set of logins that would exist after the save and counts the active ones.
    /// Existing rows are merged by trimmed name ignoring case, and a merged entry is active if any
    /// of its rows is active; each saved user then overrides its own entry. The save is refused
    /// only when the result exceeds the licence and also exceeds the current active count.
    /// </summary>
    private async Task<string?> ValidateUserLicenceLimitAsync(IReadOnlyList<SaveAppUserDto> users)
    {
        var existing = await _appUserRepository.GetAllAsync();
        var existingActiveCount = existing.Count(x => x.IsActive);

        // A login counts as its existing row plus any settings being saved, so
        // editing the sole account is never a "new" login.
        var resultingNames = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var user in existing)
            resultingNames[user.LoginName.Trim()] =
                resultingNames.GetValueOrDefault(user.LoginName.Trim()) || user.IsActive;
        foreach (var user in users)
            resultingNames[user.LoginName.Trim()] = user.IsActive;

        // Example: limit 1, with alice and bob both active. Saving alice gives 2, which is not
        // above the existing 2, so it passes. With only alice active, saving a new carol gives 2,
        // above both the limit of 1 and the existing 1, so it is refused.
        var resultingActiveCount = resultingNames.Count(x => x.Value);

        var userLimit = LicenceFeatureService.MaxUsers;
        var isOverLimit = resultingActiveCount > userLimit && resultingActiveCount > existingActiveCount;

        if (!isOverLimit)
            return null;

        return
            $"Your licence ({LicenceFeatureService.TierDisplay}) allows {userLimit} active {(userLimit == 1 ? "user" : "users")} per company.\n" +
            $"Saving would give this company {resultingActiveCount} active users.\n\n" +
            $"Edit the existing login instead of adding a new one.";
    }

    /// <summary>
    /// Each of the five known roles gets a fixed set of flags, and any other role gets none at all.
    /// Payroll and workshop are false for all five. Administrator is the only one with system
    /// configuration and master data.
    /// </summary>
    private static UserPermissions ResolveLegacyFlags(string role)
    {
        role = RoleDefinitions.NormalizeRoleName(role);

        if (string.Equals(role, "Administrator", StringComparison.OrdinalIgnoreCase))
            return new UserPermissions(
                CanConfigureSystem: true,
                CanMasterData: true,
                CanPurchasing: true,
                CanSales: true,
                CanAccounting: true,
                CanPayroll: false,
                CanWorkshop: false);

        if (string.Equals(role, "Supervisor", StringComparison.OrdinalIgnoreCase))
            return new UserPermissions(
                CanConfigureSystem: false,
                CanMasterData: false,
                CanPurchasing: true,
                CanSales: true,
                CanAccounting: true,
                CanPayroll: false,
                CanWorkshop: false);

        if (string.Equals(role, "Sales Clerk", StringComparison.OrdinalIgnoreCase))
            return new UserPermissions(
                CanConfigureSystem: false,
                CanMasterData: false,
                CanPurchasing: false,
                CanSales: true,
                CanAccounting: false,
                CanPayroll: false,
                CanWorkshop: false);

        if (string.Equals(role, "Accounts Clerk", StringComparison.OrdinalIgnoreCase))
            return new UserPermissions(
                CanConfigureSystem: false,
                CanMasterData: false,
                CanPurchasing: true,
                CanSales: false,
                CanAccounting: true,
                CanPayroll: false,
                CanWorkshop: false);

        if (string.Equals(role, "Inventory Clerk", StringComparison.OrdinalIgnoreCase))
            return new UserPermissions(
                CanConfigureSystem: false,
                CanMasterData: false,
                CanPurchasing: true,
                CanSales: false,
                CanAccounting: false,
                CanPayroll: false,
                CanWorkshop: false);

        return new UserPermissions(false, false, false, false, false, false, false);
    }

    /// <summary>
    /// Holds the seven permission flags in the order SaveAppUserDto takes them after the active
    /// flag.
    /// </summary>
    private readonly record struct UserPermissions(
        bool CanConfigureSystem,
        bool CanMasterData,
        bool CanPurchasing,
        bool CanSales,
        bool CanAccounting,
        bool CanPayroll,
        bool CanWorkshop);

    /// <summary>
    /// Returns an empty string when both name boxes are blank, which BtnSave_Click treats as a
    /// missing name.
    /// </summary>
    private string ResolveTradingName()
    {
        var tradingName = (txtTradingName.Text ?? string.Empty).Trim();
        if (tradingName.Length > 0)
            return tradingName;

        return (txtCompanyName.Text ?? string.Empty).Trim();
    }

    /// <summary>
    /// Trims the value and returns null for blank input, so stored text fields never hold
    /// whitespace only.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// A selected int month is passed through FinancialYearCalendar.Normalize. With nothing
    /// selected, it falls back to the saved month, then to the calendar's default start month.
    /// </summary>
    private int SelectedFinancialYearStartMonth =>
        cmbFinancialYearStart.SelectedValue is int month
            ? FinancialYearCalendar.Normalize(month)
            : _savedFinancialYearStartMonth ?? FinancialYearCalendar.DefaultStartMonth;

    /// <summary>
    /// Depends on today's date and the selected month, so it can differ between the load-time
    /// message and a save made after the month was changed.
    /// </summary>
    private int GetInitialFinancialYear() =>
        FinancialYearCalendar.FinancialYearFor(DateTime.Today, SelectedFinancialYearStartMonth);

    /// <summary>
    /// Loads the month choices and positions the combo on the company's setting.
    /// The choice is locked as soon as any transaction has been posted.
    /// </summary>
    private async Task LoadFinancialYearAsync()
    {
        // Twelve options, one per month. Each is labelled with the month name and the matching
        // year-end month from FinancialYearCalendar.
        var options = Enumerable.Range(1, 12)
            .Select(m => new FinancialYearStartOption(
                m, FinancialYearCalendar.MonthName(m) +
                   "  (year end: " + FinancialYearCalendar.MonthName(FinancialYearCalendar.EndMonth(m)) + ")"))
            .ToList();

        cmbFinancialYearStart.ItemsSource = options;

        // The saved month is read only when financial periods exist. Otherwise it stays null,
        // which ConfirmFinancialYearChangeAsync treats as a first setup needing no confirmation.
        _savedFinancialYearStartMonth = await _accountingRepository.FinancialPeriodsExistAsync()
            ? await _accountingRepository.GetFinancialYearStartMonthAsync()
            : null;
        cmbFinancialYearStart.SelectedValue = _savedFinancialYearStartMonth ?? FinancialYearCalendar.DefaultStartMonth;

        // The lock is a UI state taken once at load time. ConfirmFinancialYearChangeAsync checks
        // for posted entries again before allowing a change.
        _financialYearLocked = await _accountingRepository.AnyJournalEntriesAsync();

        if (_financialYearLocked)
        {
            cmbFinancialYearStart.IsEnabled = false;
            txtFinancialYearNote.Text =
                $"Financial year: {FinancialYearCalendar.Describe(SelectedFinancialYearStartMonth)}. " +
                "Locked because transactions have been posted: changing it now would move posted " +
                "entries into different periods and VAT/tax years.";
        }
    }

    /// <summary>
    /// False when the selected year start equals the saved one (or none is saved),
    /// true when it differs and the change is allowed and confirmed, and null
    /// when the change must not proceed.
    /// </summary>
    private async Task<bool?> ConfirmFinancialYearChangeAsync()
    {
        // A null saved month means the periods are being created for the first time, so the
        // selected month is used without asking.
        if (_savedFinancialYearStartMonth is null || _savedFinancialYearStartMonth == SelectedFinancialYearStartMonth)
            return false;

        // The repository is asked again because entries may have been posted after the window
        // loaded.
        if (_financialYearLocked || await _accountingRepository.AnyJournalEntriesAsync())
        {
            MessageBox.Show(
                "The financial year can no longer be changed because transactions have already been posted.",
                "Financial Year",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            // Puts the combo back on the saved month, so the refused choice is not left showing.
            cmbFinancialYearStart.SelectedValue = _savedFinancialYearStartMonth;
            return null;
        }

        var confirmation = MessageBox.Show(
            $"Change the financial year from {FinancialYearCalendar.Describe(_savedFinancialYearStartMonth.Value)} " +
            $"to {FinancialYearCalendar.Describe(SelectedFinancialYearStartMonth)}?" +
            $"{Environment.NewLine}{Environment.NewLine}" +
            "Nothing has been posted yet, so the financial periods will simply be recreated. " +
            "Make sure this matches your SARS year end.",
            "Financial Year",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Declining returns null, not false, so BtnSave_Click cancels the whole save instead of
        // saving with the old month.
        return confirmation == MessageBoxResult.Yes ? true : null;
    }

    /// <summary>
    /// Checks the four compliance-report account code settings against the
    /// chart of accounts and returns a message listing every code that does not
    /// resolve, or null when all are valid.
    /// </summary>
    private async Task<string?> ValidateComplianceMappingAccountsAsync()
    {
        // Each entry pairs the label used in the error message with the field's current text.
        var settings = new[]
        {
            ("DWT Dividend", txtDwtDividendAccountCodes.Text),
            ("IT3(b) Interest", txtIt3bInterestAccountCodes.Text),
            ("IT3(c) Royalty", txtIt3cRoyaltyAccountCodes.Text),
            ("Intercompany", txtIntercompanyAccountCodes.Text),
        };

        var messages = new List<string>();

        foreach (var (label, text) in settings)
        {
            // Example: "4500, 4500,9999" yields ["4500", "9999"]. If only 9999 is unknown, the
            // message line reads "DWT Dividend: 9999".
            var codes = ParseAccountCodes(text);
            if (codes.Count == 0)
                continue;

            var missing = new List<string>();
            foreach (var code in codes)
            {
                // One lookup is made per distinct code, each awaited in turn.
                if (await _accountingRepository.GetAccountByCodeAsync(code) is null)
                    missing.Add(code);
            }

            if (missing.Count > 0)
                messages.Add($"{label}: {string.Join(", ", missing)}");
        }

        return messages.Count == 0
            ? null
            : "The following account codes were not found in your chart of accounts:" +
              $"{Environment.NewLine}{Environment.NewLine}" +
              string.Join(Environment.NewLine, messages) +
              $"{Environment.NewLine}{Environment.NewLine}" +
              "Update these mappings or create the accounts first.";
    }

    /// <summary>
    /// Splits on commas, trims, drops blanks and duplicates that differ only in case, then sorts
    /// ignoring case, so the messages list codes in a stable order.
    /// </summary>
    private static List<string> ParseAccountCodes(string? text) =>
        (text ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// The input box is cleared even when the keyword was blank or already present.
    /// </summary>
    private void BtnAddCapitalKeyword_Click(object sender, RoutedEventArgs e)
    {
        AddKeyword(txtVatCapitalGoodsKeywordInput.Text, _capitalKeywords);
        txtVatCapitalGoodsKeywordInput.Text = string.Empty;
        SyncKeywordTextFields();
    }

    /// <summary>
    /// Does nothing when no keyword is selected.
    /// </summary>
    private void BtnRemoveCapitalKeyword_Click(object sender, RoutedEventArgs e)
    {
        if (lstVatCapitalGoodsKeywords.SelectedItem is string selected)
        {
            _capitalKeywords.Remove(selected);
            SyncKeywordTextFields();
        }
    }

    /// <summary>
    /// Passing null forces the default list, discarding every custom keyword.
    /// </summary>
    private void BtnResetCapitalKeywords_Click(object sender, RoutedEventArgs e)
    {
        PopulateKeywordList(_capitalKeywords, null, DefaultCapitalKeywords);
        SyncKeywordTextFields();
    }

    private void BtnAddImportedKeyword_Click(object sender, RoutedEventArgs e)
    {
        AddKeyword(txtVatImportedServicesKeywordInput.Text, _importedKeywords);
        txtVatImportedServicesKeywordInput.Text = string.Empty;
        SyncKeywordTextFields();
    }

    private void BtnRemoveImportedKeyword_Click(object sender, RoutedEventArgs e)
    {
        if (lstVatImportedServicesKeywords.SelectedItem is string selected)
        {
            _importedKeywords.Remove(selected);
            SyncKeywordTextFields();
        }
    }

    private void BtnResetImportedKeywords_Click(object sender, RoutedEventArgs e)
    {
        PopulateKeywordList(_importedKeywords, null, DefaultImportedKeywords);
        SyncKeywordTextFields();
    }

    /// <summary>
    /// Trims and lower-cases the keyword, and ignores it when blank or already present. Otherwise
    /// it rebuilds the collection in sorted order; clearing and refilling keeps the same instance
    /// bound to the list box.
    /// </summary>
    private static void AddKeyword(string? input, ObservableCollection<string> target)
    {
        var keyword = (input ?? string.Empty).Trim().ToLowerInvariant();
        if (keyword.Length == 0)
            return;

        if (target.Any(x => string.Equals(x, keyword, StringComparison.OrdinalIgnoreCase)))
            return;

        target.Add(keyword);
        var ordered = target.OrderBy(x => x).ToList();
        target.Clear();
        foreach (var item in ordered)
            target.Add(item);
    }

    /// <summary>
    /// Previews the classification with the current, unsaved keyword lists. Imported-service
    /// keywords are searched in party, product code and description; capital-goods keywords only in
    /// product code and description; the imported check runs first. Matching is by substring on
    /// lower-cased text, so "import" also matches "important". Example: party "Overseas Traders"
    /// with description "laptop" is classified as imported services.
    /// </summary>
    private void BtnTestVatClassification_Click(object sender, RoutedEventArgs e)
    {
        var party = (txtVatTestParty.Text ?? string.Empty).ToLowerInvariant();
        var productCode = (txtVatTestProductCode.Text ?? string.Empty).ToLowerInvariant();
        var description = (txtVatTestDescription.Text ?? string.Empty).ToLowerInvariant();
        var text = $"{party} {productCode} {description}";
        var details = $"{productCode} {description}";

        if (_importedKeywords.Any(word => text.Contains(word)))
        {
            txtVatClassificationResult.Text = "Result: Classified as Imported Services (VAT201 Box 11)";
            return;
        }

        if (_capitalKeywords.Any(word => details.Contains(word)))
        {
            txtVatClassificationResult.Text = "Result: Classified as Capital Goods Input (VAT201 Box 8)";
            return;
        }

        txtVatClassificationResult.Text = "Result: Classified as Other Goods/Services Input (VAT201 Box 9)";
    }

    /// <summary>
    /// In mandatory setup this button never closes the window; only a successful save does.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        if (IsMandatoryInitialSetup)
        {
            MessageBox.Show(
                "Company setup must be completed before you can continue.",
                "Company Setup",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        Close();
    }

    /// <summary>
    /// Month is the value the combo selects, and Label is the text shown for it.
    /// </summary>
    private sealed record FinancialYearStartOption(int Month, string Label);
}
