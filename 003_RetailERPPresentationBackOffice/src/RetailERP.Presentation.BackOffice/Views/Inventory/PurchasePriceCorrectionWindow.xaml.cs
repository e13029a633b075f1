/*
 * Lets a user load one product by exact SKU or through a search dialog, recalculate its cost,
 * markup or margin and selling prices, and save them. A product is read from its own database
 * context into a LoadedProduct snapshot and shown in the text boxes. Any edit clears the last
 * pricing result, and Calculate passes the text box values to ProductPricingCalculator. Save
 * recalculates first if the result is stale, sends an UpdateProductDto through
 * UpdateProductUseCase, and then reloads the product. The _isInternalUpdate flag stops code-driven
 * text and selection changes from clearing a result the window has just produced.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Dtos.Products;
using RetailERP.Application.Pricing;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Products;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;
using RetailERP.Presentation.BackOffice.Views.Sales;
using System.Globalization;
using System.Windows;
using Input = System.Windows.Input;

namespace RetailERP.Presentation.BackOffice.Views.Inventory;

public partial class PurchasePriceCorrectionWindow : Window
{
    /// <summary>
    /// Snapshot of the loaded product; null means nothing is loaded, and the calculate and save
    /// paths then do nothing.
    /// </summary>
    private LoadedProduct? _product;
    /// <summary>
    /// Result of the last successful calculation, which is what Save writes; it is cleared on any
    /// edit, failure, load or clear.
    /// </summary>
    private ProductPricingResult? _lastPricingResult;
    /// <summary>
    /// True only while the boxes still show _lastPricingResult unchanged; Save uses it to decide
    /// whether to recalculate first.
    /// </summary>
    private bool _pricingCalculated;
    /// <summary>
    /// Set while code fills the boxes so the change handlers do not treat the new values as user
    /// edits.
    /// </summary>
    private bool _isInternalUpdate;
    /// <summary>
    /// Fixed once at construction; it gates the pricing panel, Calculate and Save for the life of
    /// the window.
    /// </summary>
    private readonly bool _canEdit;

    public PurchasePriceCorrectionWindow()
    {
        InitializeComponent();
        _canEdit = ResolveCanEdit();
        CboPricingMethod.SelectedIndex = 0;
        UpdatePercentLabel();

        if (!_canEdit)
        {
            TxtStatus.Text = "Read-only — you do not have permission to change purchase or selling prices.";
        }
    }

    /// <summary>
    /// Holding any one of the four permissions grants editing. Any exception, such as an
    /// unresolvable service or session, makes the window read-only instead of failing to open.
    /// </summary>
    private static bool ResolveCanEdit()
    {
        try
        {
            var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
            var user = CurrentUserSession.Current;
            return evaluator.Can(user, "master.allow_pricing_changes")
                || evaluator.Can(user, "master.price_editing")
                || evaluator.Can(user, "master.product_maintenance")
                || evaluator.Can(user, "sales.adjust_selling_prices");
        }
        catch
        {
            return false;
        }
    }

    private async void BtnLookup_Click(object sender, RoutedEventArgs e)
    {
        await LookupBySkuAsync();
    }

    private async void TxtSkuLookup_KeyDown(object sender, Input.KeyEventArgs e)
    {
        if (e.Key != Input.Key.Enter)
        {
            return;
        }

        e.Handled = true;
        await LookupBySkuAsync();
    }

    private async void BtnSearch_Click(object sender, RoutedEventArgs e)
    {
        // The search text is passed as the starting query. A cancelled dialog or an empty id
        // leaves the current product as it is.
        var dialog = new ProductSearchDialog(TxtSkuLookup.Text, false)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        if (dialog.ShowDialog() != true || dialog.SelectedProductId == Guid.Empty)
        {
            return;
        }

        await LoadProductAsync(dialog.SelectedProductId).ConfigureAwait(true);
    }

    private async Task LookupBySkuAsync()
    {
        // Trimmed first, so "  ab12 " is looked up as "AB12" after upper-casing.
        var sku = (TxtSkuLookup.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(sku))
        {
            MessageBox.Show(this, "Enter a SKU to look up.", "Purchase Price Correction",
                MessageBoxButton.OK, MessageBoxImage.Information);
            TxtSkuLookup.Focus();
            return;
        }

        try
        {
            TxtStatus.Text = "Looking up SKU...";
            var connectionString = ResolveConnectionString();
            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            await using var db = new RetailErpDbContext(options);
            // Both sides are upper-cased, so the match ignores case but is otherwise exact, with
            // no partial matching.
            var normalized = sku.ToUpperInvariant();
            // Only ids are fetched, so an ambiguous SKU can be detected without loading full rows.
            var matches = await db.Products
                .AsNoTracking()
                .Where(p => p.Sku != null && p.Sku.ToUpper() == normalized)
                .Select(p => p.Id)
                .ToListAsync()
                .ConfigureAwait(true);

            // Exactly one match loads the product. Two or more leave the choice to the Search
            // dialog rather than picking one.
            if (matches.Count == 1)
            {
                await LoadProductAsync(matches[0]).ConfigureAwait(true);
                return;
            }

            if (matches.Count > 1)
            {
                MessageBox.Show(this, "Multiple products share this SKU. Use Search to pick the correct item.",
                    "Purchase Price Correction", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            MessageBox.Show(this, "No exact SKU match found. Use Search to find the product.",
                "Purchase Price Correction", MessageBoxButton.OK, MessageBoxImage.Information);
            TxtStatus.Text = "SKU not found.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Lookup Error", MessageBoxButton.OK, MessageBoxImage.Error);
            TxtStatus.Text = "Lookup failed.";
        }
    }

    /// <summary>
    /// Opens its own short-lived context with no tracking. The window then holds only the
    /// LoadedProduct copy, and Save goes through the use case instead of this context.
    /// </summary>
    private async Task LoadProductAsync(Guid productId)
    {
        try
        {
            var connectionString = ResolveConnectionString();
            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            await using var db = new RetailErpDbContext(options);
            var entity = await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == productId).ConfigureAwait(true);
            if (entity is null)
            {
                MessageBox.Show(this, "Product not found.", "Purchase Price Correction",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Optional columns are read by property name through reflection. A missing CategoryId
            // becomes Guid.Empty, so the category query is skipped and "(none)" is shown.
            var catId = GetGuid(entity, "CategoryId") ?? Guid.Empty;
            var categoryName = string.Empty;
            if (catId != Guid.Empty)
            {
                categoryName = await db.ProductCategories.AsNoTracking()
                    .Where(c => c.Id == catId)
                    .Select(c => c.Name ?? string.Empty)
                    .FirstOrDefaultAsync()
                    .ConfigureAwait(true) ?? string.Empty;
            }

            _product = new LoadedProduct
            {
                Id = entity.Id,
                CategoryId = catId,
                Sku = entity.Sku ?? string.Empty,
                Name = entity.Name ?? string.Empty,
                Category = categoryName,
                Barcode = GetString(entity, "Barcode"),
                Description = GetString(entity, "Description"),
                IsActive = entity.IsActive,
                Class = GetInt(entity, "Class", 1),
                VatApplicable = GetBool(entity, "VatApplicable", true),
                TrackSerialNumbers = GetBool(entity, "TrackSerialNumbers", false),
                TrackSubSerialNumbers = GetBool(entity, "TrackSubSerialNumbers", false)
            };

            // The previous result belongs to whatever was loaded before, so it is discarded before
            // the new values are shown.
            _lastPricingResult = null;
            _pricingCalculated = false;
            // Filling the boxes and resetting the method selection would otherwise run
            // InvalidatePricing and overwrite the hint text on every assignment.
            _isInternalUpdate = true;
            try
            {
                TxtSkuLookup.Text = _product.Sku;
                TxtProductSummary.Text = $"{_product.Sku} — {_product.Name}";
                TxtCategory.Text = string.IsNullOrWhiteSpace(_product.Category) ? "(none)" : _product.Category;
                TxtVatStatus.Text = _product.VatApplicable ? "VAT applicable" : "No VAT";
                TxtCostExVat.Text = FormatOptional(GetDecimal(entity, "CostExVat"));
                TxtCostInclVat.Text = FormatOptional(GetDecimal(entity, "CostInclVat"));
                TxtPercent.Text = FormatPercent(GetNullableDecimal(entity, "MarkupPercent"));
                TxtSellExVat.Text = FormatOptional(GetDecimal(entity, "SellExVat"));
                TxtSellInclVat.Text = FormatOptional(GetDecimal(entity, "SellInclVat"));
                // Each load starts in the first pricing method. UpdatePercentLabel is called
                // directly because the guarded selection handler will not run it.
                CboPricingMethod.SelectedIndex = 0;
                UpdatePercentLabel();
            }
            finally
            {
                _isInternalUpdate = false;
            }

            // The panel and buttons are enabled only after a successful load, and only for users
            // who may edit.
            PricingPanel.IsEnabled = _canEdit;
            BtnCalculate.IsEnabled = _canEdit;
            BtnSave.IsEnabled = _canEdit;
            TxtCalcSummary.Text = "Enter values, then Calculate or Save.";
            TxtStatus.Text = "Update prices, then Calculate or Save.";
            TxtCostExVat.Focus();
            TxtCostExVat.SelectAll();
        }
        catch (Exception ex)
        {
            // The full exception text, including the stack trace, is shown here, while the lookup
            // and save paths show only the message.
            MessageBox.Show(this, ex.ToString(), "Load Product Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CboPricingMethod_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isInternalUpdate) return;
        UpdatePercentLabel();
        InvalidatePricing();
    }

    private void PricingInput_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInternalUpdate) return;
        InvalidatePricing();
    }

    /// <summary>
    /// Save stays enabled after an edit, because Save recalculates by itself when no current result
    /// exists.
    /// </summary>
    private void InvalidatePricing()
    {
        if (_isInternalUpdate) return;
        _pricingCalculated = false;
        _lastPricingResult = null;
        BtnSave.IsEnabled = _canEdit && _product is not null;
        TxtCalcSummary.Text = GetPricingMethodHint();
    }

    private string GetPricingMethodHint()
    {
        return GetPricingDriver() == ProductPricingDriver.SellingPrice
            ? "Manual sell selected — enter Sell Ex/Incl VAT, then Calculate or Save."
            : "Values changed — click Calculate or Save.";
    }

    private void BtnCalculate_Click(object sender, RoutedEventArgs e)
    {
        TryCalculatePricing(showStatusOnSuccess: true);
    }

    /// <summary>
    /// Builds a request from the current boxes and, on success, writes back the calculator's
    /// values. It returns false when nothing is loaded or the calculator reports failure, so Save
    /// can stop.
    /// </summary>
    private bool TryCalculatePricing(bool showStatusOnSuccess)
    {
        if (_product is null) return false;

        var driver = GetPricingDriver();
        var vatCtx = CompanyVatContext.Current;
        // VAT is charged only when both the product is VAT-applicable and the company is
        // VAT-registered; otherwise the rate sent is 0.
        var vatApplies = _product.VatApplicable && vatCtx.IsRegistered;
        // Any non-zero Class counts as stocked; for example, Class 2 is treated the same as 1.
        var isSaleStocked = _product.Class != 0;
        var result = ProductPricingCalculator.Calculate(new ProductPricingRequest(
            IsStockItem: isSaleStocked,
            VatApplicable: vatApplies,
            VatRate: vatApplies ? vatCtx.VatRateDecimal : 0m,
            CostExVat: ParseOptionalDecimal(TxtCostExVat.Text),
            CostInclVat: ParseOptionalDecimal(TxtCostInclVat.Text),
            Driver: driver,
            PercentValue: driver == ProductPricingDriver.SellingPrice ? null : ParseOptionalDecimal(TxtPercent.Text),
            SellExVat: ParseOptionalDecimal(TxtSellExVat.Text),
            SellInclVat: ParseOptionalDecimal(TxtSellInclVat.Text)));

        if (!result.Success)
        {
            TxtCalcSummary.Text = result.ErrorMessage ?? "Could not calculate pricing.";
            _pricingCalculated = false;
            _lastPricingResult = null;
            // Save is left enabled after a failure so that pressing it recalculates and shows the
            // error in a message box.
            BtnSave.IsEnabled = _canEdit && _product is not null;
            return false;
        }

        _lastPricingResult = result;
        // The write-back runs under the guard. Otherwise the text changes would run
        // InvalidatePricing and clear the result that was just stored.
        _isInternalUpdate = true;
        try
        {
            // The boxes now hold the calculator's normalised figures. For example, a cost of 12.5
            // is shown as "12.50".
            TxtCostExVat.Text = FormatOptional(result.CostExVat);
            TxtCostInclVat.Text = FormatOptional(result.CostInclVat);
            TxtPercent.Text = FormatPercent(result.MarkupPercent);
            TxtSellExVat.Text = FormatOptional(result.SellExVat);
            TxtSellInclVat.Text = FormatOptional(result.SellInclVat);
            _pricingCalculated = true;
        }
        finally
        {
            _isInternalUpdate = false;
        }

        if (showStatusOnSuccess)
        {
            TxtCalcSummary.Text =
                $"Calculated — markup {result.MarkupPercent:0.##}%, margin {result.MarginPercent:0.##}%. " +
                $"Sell prices rounded down to whole rands.{(result.SellPriceOverridden ? " (manual selling price)" : string.Empty)}";
            TxtStatus.Text = "Pricing calculated. Review and click Save.";
        }

        BtnSave.IsEnabled = _canEdit;
        return true;
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // With nothing loaded or no edit permission, the click is ignored silently.
        if (!_canEdit || _product is null) return;

        if (!_pricingCalculated || _lastPricingResult is null || !_lastPricingResult.Success)
        {
            // A stale or missing result is recalculated here without the success summary. On
            // failure the summary text, which now holds the calculator's error, becomes the
            // message.
            if (!TryCalculatePricing(showStatusOnSuccess: false) || _lastPricingResult is null || !_lastPricingResult.Success)
            {
                MessageBox.Show(this, string.IsNullOrWhiteSpace(TxtCalcSummary.Text)
                    ? "Enter cost and pricing values, then Calculate or Save."
                    : TxtCalcSummary.Text,
                    "Purchase Price Correction", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        var pricing = _lastPricingResult;
        try
        {
            // Fields this window does not edit are sent back from the snapshot. Text fields are
            // trimmed and upper-cased, a blank barcode or description becomes null, and Class is
            // reduced to 0 or 1.
            var dto = new UpdateProductDto(
                Sku: _product.Sku.Trim().ToUpperInvariant(),
                Name: _product.Name.Trim().ToUpperInvariant(),
                CategoryId: _product.CategoryId,
                Barcode: string.IsNullOrWhiteSpace(_product.Barcode) ? null : _product.Barcode.Trim().ToUpperInvariant(),
                Description: string.IsNullOrWhiteSpace(_product.Description) ? null : _product.Description.Trim().ToUpperInvariant(),
                IsActive: _product.IsActive,
                Class: _product.Class != 0 ? 1 : 0,
                VatApplicable: _product.VatApplicable,
                CostExVat: pricing.CostExVat,
                CostInclVat: pricing.CostInclVat,
                MarkupPercent: pricing.MarkupPercent,
                SellExVat: pricing.SellExVat,
                SellInclVat: pricing.SellInclVat,
                SellPriceOverridden: pricing.SellPriceOverridden,
                TrackSerialNumbers: _product.TrackSerialNumbers,
                TrackSubSerialNumbers: _product.TrackSubSerialNumbers);

            BtnSave.IsEnabled = false;
            TxtStatus.Text = "Saving...";
            // A fresh scope per save gives the use case its own scoped services for this one
            // update.
            using var scope = App.Services.CreateScope();
            var useCase = scope.ServiceProvider.GetRequiredService<UpdateProductUseCase>();
            var updated = await useCase.ExecuteAsync(_product.Id, dto, CancellationToken.None).ConfigureAwait(true);
            // A null result from the use case is reported as a failed update, and the window keeps
            // its current values.
            if (updated is null)
            {
                MessageBox.Show(this, "Product could not be updated.", "Purchase Price Correction",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Reloading shows the values as stored and resets the pricing state. It also resets
            // the method to the first entry, so the next edit starts from a fresh calculation.
            await LoadProductAsync(_product.Id).ConfigureAwait(true);
            MessageBox.Show(this, $"Purchase and selling prices updated for {_product.Sku}.",
                "Purchase Price Correction", MessageBoxButton.OK, MessageBoxImage.Information);
            TxtStatus.Text = "Saved.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            TxtStatus.Text = "Save failed.";
        }
        finally
        {
            // Re-enabled on every path, including failures, so the user can try again.
            BtnSave.IsEnabled = _canEdit && _product is not null;
        }
    }

    /// <summary>
    /// Returns the window to its no-product state. The pricing method selection and the permission
    /// state are left as they are.
    /// </summary>
    private void BtnClear_Click(object sender, RoutedEventArgs e)
    {
        _product = null;
        _lastPricingResult = null;
        _pricingCalculated = false;
        PricingPanel.IsEnabled = false;
        BtnCalculate.IsEnabled = false;
        BtnSave.IsEnabled = false;
        TxtSkuLookup.Text = string.Empty;
        TxtProductSummary.Text = "No product selected.";
        TxtCategory.Text = string.Empty;
        TxtVatStatus.Text = string.Empty;
        TxtCostExVat.Text = string.Empty;
        TxtCostInclVat.Text = string.Empty;
        TxtPercent.Text = string.Empty;
        TxtSellExVat.Text = string.Empty;
        TxtSellInclVat.Text = string.Empty;
        TxtCalcSummary.Text = string.Empty;
        TxtStatus.Text = "Enter a SKU to begin.";
        TxtSkuLookup.Focus();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// The selected item's Tag chooses the driver, compared without regard to case, so "margin"
    /// gives Margin. A missing Tag or any other Tag falls back to Markup.
    /// </summary>
    private ProductPricingDriver GetPricingDriver()
    {
        if (CboPricingMethod.SelectedItem is System.Windows.Controls.ComboBoxItem item &&
            item.Tag is string tag)
        {
            if (string.Equals(tag, "Margin", StringComparison.OrdinalIgnoreCase))
            {
                return ProductPricingDriver.Margin;
            }

            if (string.Equals(tag, "SellingPrice", StringComparison.OrdinalIgnoreCase))
            {
                return ProductPricingDriver.SellingPrice;
            }
        }

        return ProductPricingDriver.Markup;
    }

    private void UpdatePercentLabel()
    {
        var driver = GetPricingDriver();
        LblPercent.Text = driver switch
        {
            ProductPricingDriver.Markup => "Markup %",
            ProductPricingDriver.Margin => "Margin %",
            ProductPricingDriver.SellingPrice => "Not used",
            _ => "Markup %"
        };
        // The percent box is disabled for manual selling price, matching the request, which omits
        // PercentValue in that mode.
        TxtPercent.IsEnabled = driver != ProductPricingDriver.SellingPrice;
    }

    private static decimal ResolveVatRateDecimal() => CompanyVatContext.Current.VatRateDecimal;

    private static decimal? ParseOptionalDecimal(string? text) =>
        Services.DecimalInputParser.Parse(text);

    /// <summary>
    /// Money is always formatted with two decimals in the invariant culture, for example 7 becomes
    /// "7.00". An empty box means no value.
    /// </summary>
    private static string FormatOptional(decimal? value)
    {
        if (!value.HasValue) return string.Empty;
        return value.Value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Percentages keep up to two decimals and drop trailing zeros: 33.333 becomes "33.33" and 25.0
    /// becomes "25".
    /// </summary>
    private static string FormatPercent(decimal? value)
    {
        if (!value.HasValue) return string.Empty;
        return value.Value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private static string ResolveConnectionString()
    {
        return RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
    }

    /// <summary>
    /// A boxed Guid converts through "as" to Guid?. A missing property, a null value or another
    /// type yields null.
    /// </summary>
    private static Guid? GetGuid(object target, string name) =>
        target.GetType().GetProperty(name)?.GetValue(target) as Guid?;

    private static string? GetString(object target, string name) =>
        target.GetType().GetProperty(name)?.GetValue(target)?.ToString();

    /// <summary>
    /// The value is used only if the property exists and holds a bool; otherwise the fallback is
    /// returned.
    /// </summary>
    private static bool GetBool(object target, string name, bool fallback) =>
        target.GetType().GetProperty(name)?.GetValue(target) is bool value ? value : fallback;

    private static int GetInt(object target, string name, int fallback) =>
        target.GetType().GetProperty(name)?.GetValue(target) is int value ? value : fallback;

    /// <summary>
    /// Only a decimal value is accepted. A missing property, null or any other numeric type gives
    /// null, which shows as an empty box.
    /// </summary>
    private static decimal? GetNullableDecimal(object target, string name) =>
        target.GetType().GetProperty(name)?.GetValue(target) is decimal value ? value : null;

    private static decimal? GetDecimal(object target, string name) =>
        GetNullableDecimal(target, name);

    /// <summary>
    /// Immutable copy of the fields Save needs. It carries the values this window does not edit, so
    /// they can be sent back unchanged in UpdateProductDto.
    /// </summary>
    private sealed class LoadedProduct
    {
        public Guid Id { get; init; }
        public Guid CategoryId { get; init; }
        public string Sku { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Category { get; init; } = string.Empty;
        public string? Barcode { get; init; }
        public string? Description { get; init; }
        public bool IsActive { get; init; }
        public int Class { get; init; }
        public bool VatApplicable { get; init; }
        public bool TrackSerialNumbers { get; init; }
        public bool TrackSubSerialNumbers { get; init; }
    }
}
