/*
 * Shows tax rates and payment methods in two editable grids and writes each list back to the
 * database as a whole. Each list follows the same path: it is queried without tracking into
 * observable row objects, edited in place by the user, checked by its validator, saved in one
 * transaction, and reloaded from the database. If a table is empty, the query supplies starter
 * rows that exist only in memory until saved. A fresh DbContext is built for every query and save,
 * so no context is shared between operations.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Entities;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.MasterData;

public partial class TaxRatesPaymentMethodsWindow : Window
{
    /// <summary>
    /// Set on the first Loaded event so that the initial load runs once, even if WPF raises Loaded
    /// again.
    /// </summary>
    private bool _isLoadedOnce;

    /// <summary>
    /// Both collections are bound as grid ItemsSource once, in the constructor. Loads clear and
    /// refill them instead of replacing them, so the bindings stay valid.
    /// </summary>
    private readonly ObservableCollection<TaxRateRow> _taxRates = new();
    private readonly ObservableCollection<PaymentMethodRow> _paymentMethods = new();

    public TaxRatesPaymentMethodsWindow()
    {
        InitializeComponent();

        TaxRatesGrid.ItemsSource = _taxRates;
        PaymentMethodsGrid.ItemsSource = _paymentMethods;

        // Data is loaded from the Loaded handler rather than the constructor, so StatusText and
        // the message box owner exist when a failure is reported.
        Loaded += TaxRatesPaymentMethodsWindow_Loaded;
    }

    /// <summary>
    /// Any exception from either load is caught here because an async void handler has no caller to
    /// observe it. The full ex.ToString() is shown, since load failures are unexpected errors
    /// rather than validation messages.
    /// </summary>
    private async void TaxRatesPaymentMethodsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (_isLoadedOnce)
            return;

        _isLoadedOnce = true;

        try
        {
            await LoadAllAsync();
            StatusText.Text = "Tax rates and payment methods loaded.";
        }
        catch (Exception ex)
        {
            // LoadAllAsync stops at the first failure, so a tax-rate error leaves the
            // payment-method grid unloaded.
            StatusText.Text = "Load failed.";
            MessageBox.Show(
                this,
                ex.ToString(),
                "Tax Rates / Payment Methods",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Runs one query after the other rather than in parallel. Each query opens its own context,
    /// and each refill must run on the UI thread.
    /// </summary>
    private async Task LoadAllAsync()
    {
        await LoadTaxRatesAsync();
        await LoadPaymentMethodsAsync();
    }

    /// <summary>
    /// The await here resumes on the captured UI context, even though the query uses
    /// ConfigureAwait(false) internally, so clearing the bound collection happens on the dispatcher
    /// thread.
    /// </summary>
    private async Task LoadTaxRatesAsync()
    {
        List<TaxRateRow> rows = await QueryTaxRatesAsync();

        // Unsaved new rows and edits are discarded. The grid then shows only what the query
        // returned, or the in-memory starter row.
        _taxRates.Clear();
        foreach (TaxRateRow row in rows)
            _taxRates.Add(row);

        TaxRatesSummaryText.Text = $"Loaded {_taxRates.Count} tax rate(s).";
    }

    private async Task LoadPaymentMethodsAsync()
    {
        List<PaymentMethodRow> rows = await QueryPaymentMethodsAsync();

        _paymentMethods.Clear();
        foreach (PaymentMethodRow row in rows)
            _paymentMethods.Add(row);

        PaymentMethodsSummaryText.Text = $"Loaded {_paymentMethods.Count} payment method(s).";
    }

    /// <summary>
    /// The button is disabled during the reload so repeated clicks cannot run overlapping refills
    /// of the same collection. The finally block turns it back on whether the reload succeeds or
    /// fails.
    /// </summary>
    private async void BtnRefreshTaxRates_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            BtnRefreshTaxRates.IsEnabled = false;
            StatusText.Text = "Refreshing tax rates...";
            await LoadTaxRatesAsync();
            StatusText.Text = "Tax rates refreshed.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Refresh failed.";
            MessageBox.Show(
                this,
                ex.ToString(),
                "Refresh Tax Rates",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            BtnRefreshTaxRates.IsEnabled = true;
        }
    }

    private async void BtnRefreshPaymentMethods_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            BtnRefreshPaymentMethods.IsEnabled = false;
            StatusText.Text = "Refreshing payment methods...";
            await LoadPaymentMethodsAsync();
            StatusText.Text = "Payment methods refreshed.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Refresh failed.";
            MessageBox.Show(
                this,
                ex.ToString(),
                "Refresh Payment Methods",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            BtnRefreshPaymentMethods.IsEnabled = true;
        }
    }

    /// <summary>
    /// Adds an unsaved row to the grid only. Nothing reaches the database until Save Tax Rates
    /// passes validation.
    /// </summary>
    private void BtnNewTaxRate_Click(object sender, RoutedEventArgs e)
    {
        // The initializer is evaluated before Add, so IsDefault is true only when the grid was
        // empty. The first row then satisfies the one-default rule by itself.
        _taxRates.Add(new TaxRateRow
        {
            Id = Guid.NewGuid(),
            Code = BuildNextTaxRateCode(),
            Description = "New Tax Rate",
            RatePercent = 0m,
            IsZeroRated = false,
            IsExempt = false,
            SarsVatCategory = "StandardRated",
            IsActive = true,
            IsDefault = _taxRates.Count == 0
        });

        // The row just added is always last, so this selects and scrolls to it for immediate
        // editing.
        TaxRatesGrid.SelectedItem = _taxRates.LastOrDefault();
        TaxRatesGrid.ScrollIntoView(TaxRatesGrid.SelectedItem);
        // The count includes unsaved rows, even though the text says Loaded.
        TaxRatesSummaryText.Text = $"Loaded {_taxRates.Count} tax rate(s).";
        StatusText.Text = "New tax rate row added. Edit values and click Save Tax Rates.";
    }

    /// <summary>
    /// Mirrors BtnNewTaxRate_Click. A new payment method has no type flag set, which passes
    /// validation because zero flags are allowed.
    /// </summary>
    private void BtnNewPaymentMethod_Click(object sender, RoutedEventArgs e)
    {
        _paymentMethods.Add(new PaymentMethodRow
        {
            Id = Guid.NewGuid(),
            Code = BuildNextPaymentMethodCode(),
            Description = "New Payment Method",
            IsActive = true,
            IsDefault = _paymentMethods.Count == 0,
            IsCash = false,
            IsBank = false,
            IsCard = false
        });

        PaymentMethodsGrid.SelectedItem = _paymentMethods.LastOrDefault();
        PaymentMethodsGrid.ScrollIntoView(PaymentMethodsGrid.SelectedItem);
        PaymentMethodsSummaryText.Text = $"Loaded {_paymentMethods.Count} payment method(s).";
        StatusText.Text = "New payment method row added. Edit values and click Save Payment Methods.";
    }

    /// <summary>
    /// Validation throws InvalidOperationException before any database work, and the catch shows
    /// only ex.Message as a warning. On success, the reload replaces the grid rows with the stored
    /// values, including the enum text of SarsVatCategory.
    /// </summary>
    private async void BtnSaveTaxRates_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            BtnSaveTaxRates.IsEnabled = false;
            ValidateTaxRates();

            StatusText.Text = "Saving tax rates...";
            await SaveTaxRatesAsync();
            // Reloading after the save shows how the rows were stored, for example an unrecognised
            // SarsVatCategory string coming back as StandardRated.
            await LoadTaxRatesAsync();
            StatusText.Text = "Tax rates saved successfully.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Save failed.";
            MessageBox.Show(
                this,
                ex.Message,
                "Save Tax Rates",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            BtnSaveTaxRates.IsEnabled = true;
        }
    }

    /// <summary>
    /// Same sequence as the tax-rate save: validate, save in a transaction, reload, and re-enable
    /// the button in finally.
    /// </summary>
    private async void BtnSavePaymentMethods_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            BtnSavePaymentMethods.IsEnabled = false;
            ValidatePaymentMethods();

            StatusText.Text = "Saving payment methods...";
            await SavePaymentMethodsAsync();
            await LoadPaymentMethodsAsync();
            StatusText.Text = "Payment methods saved successfully.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Save failed.";
            MessageBox.Show(
                this,
                ex.Message,
                "Save Payment Methods",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            BtnSavePaymentMethods.IsEnabled = true;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Checks the grid's rows and also normalises them in place. Code is trimmed and upper-cased
    /// and Description is trimmed, so the saved values match what validation checked. A throw
    /// partway through leaves earlier rows already normalised.
    /// </summary>
    private void ValidateTaxRates()
    {
        if (_taxRates.Count == 0)
            throw new InvalidOperationException("At least one tax rate is required.");

        // Grouping is on the trimmed code, case-insensitive, so " std" and "STD" count as
        // duplicates. Blank codes are skipped here and rejected per row below.
        var duplicateCode = _taxRates
            .GroupBy(x => (x.Code ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => !string.IsNullOrWhiteSpace(g.Key) && g.Count() > 1);

        if (duplicateCode is not null)
            throw new InvalidOperationException($"Duplicate tax rate code: {duplicateCode.Key}");

        foreach (var row in _taxRates)
        {
            row.Code = (row.Code ?? string.Empty).Trim().ToUpperInvariant();
            row.Description = (row.Description ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(row.Code))
                throw new InvalidOperationException("Every tax rate must have a code.");

            if (string.IsNullOrWhiteSpace(row.Description))
                throw new InvalidOperationException($"Tax rate '{row.Code}' must have a description.");

            if (row.RatePercent < 0m)
                throw new InvalidOperationException($"Tax rate '{row.Code}' cannot be negative.");

            // Zero Rated and Exempt are mutually exclusive, and either one requires RatePercent of
            // exactly 0. For example, Exempt with 15 fails, while Exempt with 0 passes.
            if (row.IsZeroRated && row.IsExempt)
                throw new InvalidOperationException($"Tax rate '{row.Code}' cannot be both Zero Rated and Exempt.");

            if (row.IsZeroRated && row.RatePercent != 0m)
                throw new InvalidOperationException($"Tax rate '{row.Code}' is marked Zero Rated but has a non-zero rate.");

            if (row.IsExempt && row.RatePercent != 0m)
                throw new InvalidOperationException($"Tax rate '{row.Code}' is marked Exempt but has a non-zero rate.");
        }

        // Counted after the row loop, so the default checks run only when every row is valid.
        // Exactly one default is required: zero or two both fail.
        var defaultCount = _taxRates.Count(x => x.IsDefault);
        if (defaultCount == 0)
            throw new InvalidOperationException("Select one default tax rate.");
        if (defaultCount > 1)
            throw new InvalidOperationException("Only one tax rate may be marked as default.");
    }

    /// <summary>
    /// Same normalisation and duplicate, code, description and single-default rules as
    /// ValidateTaxRates, plus a limit on the payment type flags.
    /// </summary>
    private void ValidatePaymentMethods()
    {
        if (_paymentMethods.Count == 0)
            throw new InvalidOperationException("At least one payment method is required.");

        var duplicateCode = _paymentMethods
            .GroupBy(x => (x.Code ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => !string.IsNullOrWhiteSpace(g.Key) && g.Count() > 1);

        if (duplicateCode is not null)
            throw new InvalidOperationException($"Duplicate payment method code: {duplicateCode.Key}");

        foreach (var row in _paymentMethods)
        {
            row.Code = (row.Code ?? string.Empty).Trim().ToUpperInvariant();
            row.Description = (row.Description ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(row.Code))
                throw new InvalidOperationException("Every payment method must have a code.");

            if (string.IsNullOrWhiteSpace(row.Description))
                throw new InvalidOperationException($"Payment method '{row.Code}' must have a description.");

            // Adds up the three type flags. A total of 0 or 1 is accepted, so a method can have no
            // type but never two or more, such as Cash plus Card.
            var typeFlags =
                (row.IsCash ? 1 : 0) +
                (row.IsBank ? 1 : 0) +
                (row.IsCard ? 1 : 0);

            if (typeFlags > 1)
                throw new InvalidOperationException($"Payment method '{row.Code}' may only be one of Cash, Bank, or Card.");
        }

        var defaultCount = _paymentMethods.Count(x => x.IsDefault);
        if (defaultCount == 0)
            throw new InvalidOperationException("Select one default payment method.");
        if (defaultCount > 1)
            throw new InvalidOperationException("Only one payment method may be marked as default.");
    }

    /// <summary>
    /// Orders the default row first and then by code. The entity's SarsVatCategory enum is turned
    /// into its name string for the row.
    /// </summary>
    private async Task<List<TaxRateRow>> QueryTaxRatesAsync()
    {
        await using var db = CreateDbContext();

        var rows = await db.TaxRates
            .AsNoTracking()
            .OrderByDescending(x => x.IsDefault)
            .ThenBy(x => x.Code)
            .ToListAsync()
            .ConfigureAwait(false);

        // An empty table yields one standard row with a new Guid. It exists only in the grid and
        // is inserted on the next save, because that Id matches no stored row.
        if (rows.Count == 0)
        {
            return new List<TaxRateRow>
            {
                new()
                {
                    Id = Guid.NewGuid(),
                    Code = "STD",
                    Description = "Standard VAT",
                    RatePercent = 15.00m,
                    IsZeroRated = false,
                    IsExempt = false,
                    SarsVatCategory = "StandardRated",
                    IsActive = true,
                    IsDefault = true
                }
            };
        }

        return rows.Select(e => new TaxRateRow
        {
            Id = e.Id,
            Code = e.Code,
            Description = e.Description,
            RatePercent = e.RatePercent,
            IsZeroRated = e.IsZeroRated,
            IsExempt = e.IsExempt,
            SarsVatCategory = e.SarsVatCategory.ToString(),
            IsActive = e.IsActive,
            IsDefault = e.IsDefault
        }).ToList();
    }

    /// <summary>
    /// Uses the same ordering and empty-table fallback as QueryTaxRatesAsync, but with three
    /// starter rows, one per type flag, where CASH is the default.
    /// </summary>
    private async Task<List<PaymentMethodRow>> QueryPaymentMethodsAsync()
    {
        await using var db = CreateDbContext();

        var rows = await db.PaymentMethods
            .AsNoTracking()
            .OrderByDescending(x => x.IsDefault)
            .ThenBy(x => x.Code)
            .ToListAsync()
            .ConfigureAwait(false);

        if (rows.Count == 0)
        {
            return new List<PaymentMethodRow>
            {
                new()
                {
                    Id = Guid.NewGuid(),
                    Code = "CASH",
                    Description = "Cash",
                    IsActive = true,
                    IsDefault = true,
                    IsCash = true
                },
                new()
                {
                    Id = Guid.NewGuid(),
                    Code = "BANK",
                    Description = "Bank Transfer",
                    IsActive = true,
                    IsDefault = false,
                    IsBank = true
                },
                new()
                {
                    Id = Guid.NewGuid(),
                    Code = "CARD",
                    Description = "Card",
                    IsActive = true,
                    IsDefault = false,
                    IsCard = true
                }
            };
        }

        // The flags are copied as stored, so rows saved before the one-type rule existed can
        // appear with several flags and will fail validation until edited.
        return rows.Select(e => new PaymentMethodRow
        {
            Id = e.Id,
            Code = e.Code,
            Description = e.Description,
            IsActive = e.IsActive,
            IsDefault = e.IsDefault,
            IsCash = e.IsCash,
            IsBank = e.IsBank,
            IsCard = e.IsCard
        }).ToList();
    }

    /// <summary>
    /// Makes the table match the grid. Stored rows whose Id is not in the grid are deleted, grid
    /// rows with an unknown Id are inserted, and the rest are updated. All changes go through one
    /// SaveChanges inside an explicit transaction.
    /// </summary>
    private async Task SaveTaxRatesAsync()
    {
        await using var db = CreateDbContext();
        await using var tx = await db.Database.BeginTransactionAsync().ConfigureAwait(false);

        try
        {
            // This list of Ids is translated into the delete query. Any stored rate missing from
            // it is removed, so rows not shown in the grid would be lost.
            var existingIds = _taxRates.Select(r => r.Id).ToList();

            var removed = await db.TaxRates
                .Where(x => !existingIds.Contains(x.Id))
                .ToListAsync()
                .ConfigureAwait(false);

            db.TaxRates.RemoveRange(removed);

            foreach (var row in _taxRates)
            {
                // A separate lookup runs for each row. Rows queued for removal are never looked
                // up, because their Ids are absent from the grid.
                var existing = await db.TaxRates.FirstOrDefaultAsync(x => x.Id == row.Id).ConfigureAwait(false);

                // Enum.TryParse here is case-sensitive. Any text that does not parse falls back to
                // StandardRated instead of failing the save.
                if (!Enum.TryParse(row.SarsVatCategory, out SarsVatCategory category))
                    category = SarsVatCategory.StandardRated;

                // CreatedUtc is set only on insert. Updates keep it and stamp UpdatedUtc instead.
                if (existing is null)
                {
                    db.TaxRates.Add(new TaxRateEntity
                    {
                        Id = row.Id,
                        Code = row.Code,
                        Description = row.Description,
                        RatePercent = row.RatePercent,
                        IsZeroRated = row.IsZeroRated,
                        IsExempt = row.IsExempt,
                        SarsVatCategory = category,
                        IsDefault = row.IsDefault,
                        IsActive = row.IsActive,
                        CreatedUtc = DateTime.UtcNow,
                        UpdatedUtc = null
                    });
                }
                else
                {
                    existing.Code = row.Code;
                    existing.Description = row.Description;
                    existing.RatePercent = row.RatePercent;
                    existing.IsZeroRated = row.IsZeroRated;
                    existing.IsExempt = row.IsExempt;
                    existing.SarsVatCategory = category;
                    existing.IsDefault = row.IsDefault;
                    existing.IsActive = row.IsActive;
                    existing.UpdatedUtc = DateTime.UtcNow;
                }
            }

            // Deletes, inserts and updates are all sent in this single call. A failure here or at
            // commit lands in the catch.
            await db.SaveChangesAsync().ConfigureAwait(false);
            await tx.CommitAsync().ConfigureAwait(false);
        }
        catch
        {
            // Rolls back and rethrows, so the click handler reports the message and the grid keeps
            // the user's unsaved edits.
            await tx.RollbackAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Same remove, insert and update sequence and transaction handling as SaveTaxRatesAsync,
    /// applied to payment methods.
    /// </summary>
    private async Task SavePaymentMethodsAsync()
    {
        await using var db = CreateDbContext();
        await using var tx = await db.Database.BeginTransactionAsync().ConfigureAwait(false);

        try
        {
            var existingIds = _paymentMethods.Select(r => r.Id).ToList();

            var removed = await db.PaymentMethods
                .Where(x => !existingIds.Contains(x.Id))
                .ToListAsync()
                .ConfigureAwait(false);

            db.PaymentMethods.RemoveRange(removed);

            foreach (var row in _paymentMethods)
            {
                // Grid rows whose Id is found are updated in place. All others, including starter
                // rows, are added with a CreatedUtc stamp.
                var existing = await db.PaymentMethods.FirstOrDefaultAsync(x => x.Id == row.Id).ConfigureAwait(false);

                if (existing is null)
                {
                    db.PaymentMethods.Add(new PaymentMethodEntity
                    {
                        Id = row.Id,
                        Code = row.Code,
                        Description = row.Description,
                        IsActive = row.IsActive,
                        IsDefault = row.IsDefault,
                        IsCash = row.IsCash,
                        IsBank = row.IsBank,
                        IsCard = row.IsCard,
                        CreatedUtc = DateTime.UtcNow,
                        UpdatedUtc = null
                    });
                }
                else
                {
                    existing.Code = row.Code;
                    existing.Description = row.Description;
                    existing.IsActive = row.IsActive;
                    existing.IsDefault = row.IsDefault;
                    existing.IsCash = row.IsCash;
                    existing.IsBank = row.IsBank;
                    existing.IsCard = row.IsCard;
                    existing.UpdatedUtc = DateTime.UtcNow;
                }
            }

            await db.SaveChangesAsync().ConfigureAwait(false);
            await tx.CommitAsync().ConfigureAwait(false);
        }
        catch
        {
            await tx.RollbackAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Each call returns a new context that the caller disposes through await using. Nothing is
    /// cached between operations.
    /// </summary>
    private static RetailErpDbContext CreateDbContext()
    {
        var connectionString = BackOfficeConnection.Resolve(null);

        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(connectionString)
            .Options;

        return new RetailErpDbContext(options);
    }

    /// <summary>
    /// Starts from the row count plus one and counts upward until the code is unused, ignoring
    /// case. For example, with rows STD and TAX3, i starts at 3, TAX3 is taken, and TAX4 is
    /// returned.
    /// </summary>
    private string BuildNextTaxRateCode()
    {
        int i = _taxRates.Count + 1;
        string candidate;

        do
        {
            candidate = $"TAX{i}";
            i++;
        }
        while (_taxRates.Any(x => string.Equals(x.Code, candidate, StringComparison.OrdinalIgnoreCase)));

        return candidate;
    }

    /// <summary>
    /// Same search as BuildNextTaxRateCode, using the PAY prefix. With rows CASH, BANK and CARD it
    /// starts at 4 and returns PAY4.
    /// </summary>
    private string BuildNextPaymentMethodCode()
    {
        int i = _paymentMethods.Count + 1;
        string candidate;

        do
        {
            candidate = $"PAY{i}";
            i++;
        }
        while (_paymentMethods.Any(x => string.Equals(x.Code, candidate, StringComparison.OrdinalIgnoreCase)));

        return candidate;
    }

    /// <summary>
    /// Bindable row for one tax rate. Each setter raises PropertyChanged only when the value
    /// changes. SarsVatCategory is kept as a string and parsed into the enum only when saving.
    /// </summary>
    private sealed class TaxRateRow : INotifyPropertyChanged
    {
        private Guid _id;
        private string _code = string.Empty;
        private string _description = string.Empty;
        private decimal _ratePercent;
        private bool _isZeroRated;
        private bool _isExempt;
        private string _sarsVatCategory = "StandardRated";
        private bool _isActive;
        private bool _isDefault;

        public Guid Id
        {
            get => _id;
            set { if (_id != value) { _id = value; OnPropertyChanged(nameof(Id)); } }
        }

        public string Code
        {
            get => _code;
            // Null is stored as an empty string, so validation and code generation never see a
            // null Code.
            set { var v = value ?? string.Empty; if (_code != v) { _code = v; OnPropertyChanged(nameof(Code)); } }
        }

        public string Description
        {
            get => _description;
            set { var v = value ?? string.Empty; if (_description != v) { _description = v; OnPropertyChanged(nameof(Description)); } }
        }

        public decimal RatePercent
        {
            get => _ratePercent;
            set { if (_ratePercent != value) { _ratePercent = value; OnPropertyChanged(nameof(RatePercent)); } }
        }

        public bool IsZeroRated
        {
            get => _isZeroRated;
            set { if (_isZeroRated != value) { _isZeroRated = value; OnPropertyChanged(nameof(IsZeroRated)); } }
        }

        public bool IsExempt
        {
            get => _isExempt;
            set { if (_isExempt != value) { _isExempt = value; OnPropertyChanged(nameof(IsExempt)); } }
        }

        public string SarsVatCategory
        {
            get => _sarsVatCategory;
            // Null falls back to "StandardRated", which matches the fallback used on save.
            set { var v = value ?? "StandardRated"; if (_sarsVatCategory != v) { _sarsVatCategory = v; OnPropertyChanged(nameof(SarsVatCategory)); } }
        }

        public bool IsActive
        {
            get => _isActive;
            set { if (_isActive != value) { _isActive = value; OnPropertyChanged(nameof(IsActive)); } }
        }

        public bool IsDefault
        {
            get => _isDefault;
            set { if (_isDefault != value) { _isDefault = value; OnPropertyChanged(nameof(IsDefault)); } }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the named property so the bound grid cell refreshes.
        /// </summary>
        private void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// Bindable row for one payment method, using the same change-only notification and
    /// null-to-empty string handling as TaxRateRow. The three type flags are independent here; the
    /// at-most-one rule is enforced only by ValidatePaymentMethods.
    /// </summary>
    private sealed class PaymentMethodRow : INotifyPropertyChanged
    {
        private Guid _id;
        private string _code = string.Empty;
        private string _description = string.Empty;
        private bool _isActive;
        private bool _isDefault;
        private bool _isCash;
        private bool _isBank;
        private bool _isCard;

        public Guid Id
        {
            get => _id;
            set { if (_id != value) { _id = value; OnPropertyChanged(nameof(Id)); } }
        }

        public string Code
        {
            get => _code;
            set { var v = value ?? string.Empty; if (_code != v) { _code = v; OnPropertyChanged(nameof(Code)); } }
        }

        public string Description
        {
            get => _description;
            set { var v = value ?? string.Empty; if (_description != v) { _description = v; OnPropertyChanged(nameof(Description)); } }
        }

        public bool IsActive
        {
            get => _isActive;
            set { if (_isActive != value) { _isActive = value; OnPropertyChanged(nameof(IsActive)); } }
        }

        public bool IsDefault
        {
            get => _isDefault;
            set { if (_isDefault != value) { _isDefault = value; OnPropertyChanged(nameof(IsDefault)); } }
        }

        public bool IsCash
        {
            get => _isCash;
            set { if (_isCash != value) { _isCash = value; OnPropertyChanged(nameof(IsCash)); } }
        }

        public bool IsBank
        {
            get => _isBank;
            set { if (_isBank != value) { _isBank = value; OnPropertyChanged(nameof(IsBank)); } }
        }

        public bool IsCard
        {
            get => _isCard;
            set { if (_isCard != value) { _isCard = value; OnPropertyChanged(nameof(IsCard)); } }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
