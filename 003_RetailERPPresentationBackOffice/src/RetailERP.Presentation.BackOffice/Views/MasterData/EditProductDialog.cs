/*
 * Edits one existing product in a modal window. The constructor reads a loosely typed row object
 * by reflection to fill the fields, Loaded fills the category list from the database, and Save
 * packs the entries into an UpdateProductDto exposed through Result with DialogResult true. Prices
 * come from ProductPricingCalculator, and the outcome is cached in _lastPricingResult together
 * with _pricingCalculated. A change of VAT or pricing method clears that cache, and Save
 * recalculates when the cache is stale, so saved prices always come from a successful calculation.
 * The _isInternalUpdate flag is raised while the code writes to controls itself, so change
 * handlers ignore those writes; only class 1 is handled as a stock item.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Dtos.Products;
using RetailERP.Application.Pricing;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Licence;
using RetailERP.Presentation.BackOffice.Help;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.MasterData;

public partial class EditProductDialog : Window
{
    /// <summary>
    /// Item bound into the category combo. ToString returns Name so the display still shows the
    /// name without a display path. Save reads the selected item as this type to get the category
    /// Id and Name.
    /// </summary>
    private sealed record CategoryOption(Guid Id, string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// Taken from the row's Id property, or Guid.Empty when that property is missing or not a Guid.
    /// It is exposed through ProductId and is not placed in the DTO.
    /// </summary>
    private readonly Guid _productId;
    private readonly string? _initialCategory;
    /// <summary>
    /// Read once from the row, with a default of 1, and never changed in the dialog. Every branch
    /// on class treats 1 as a stock item; Save branches on 0 for sell-only pricing.
    /// </summary>
    private readonly int _initialClass;
    /// <summary>
    /// Starting VAT flag from the row. It is reused later as the checked state that
    /// ProductVatUiHelper applies when the VAT checkbox is visible.
    /// </summary>
    private readonly bool _initialVatApplicable;
    private readonly bool _initialIsActive;
    private readonly bool _initialTrackSerialNumbers;
    private readonly bool _initialTrackSubSerialNumbers;
    /// <summary>
    /// Raised while code itself writes to controls, so the change handlers return early and leave
    /// the pricing cache and status text alone.
    /// </summary>
    private bool _isInternalUpdate;
    /// <summary>
    /// Last calculator output. Save uses it only when _pricingCalculated is true and the result
    /// reports Success; otherwise it calculates again first.
    /// </summary>
    private ProductPricingResult? _lastPricingResult;
    private bool _pricingCalculated;

    /// <summary>
    /// Stays null until Save passes validation and pricing; callers should read it only after
    /// DialogResult is true.
    /// </summary>
    public UpdateProductDto? Result { get; private set; }
    /// <summary>
    /// Set by Save to the uppercased name of the chosen category, alongside the CategoryId in
    /// Result.
    /// </summary>
    public string? SelectedCategoryName { get; private set; }
    public Guid ProductId => _productId;

    /// <summary>
    /// Accepts any object and reads its public properties by name, so a missing or wrongly typed
    /// property falls back to a default instead of throwing. Handlers are wired before the fields
    /// are filled, which is why the prefill runs under _isInternalUpdate.
    /// </summary>
    public EditProductDialog(object productRow)
    {
        InitializeComponent();
        RetailERP.Presentation.BackOffice.Help.HelpContextHelper.Attach(this, "product-pricing");

        // Without the serial-tracking licence the serial section is hidden here, and
        // ApplyClassBehavior also disables and unticks both serial boxes.
        if (!LicenceFeatureService.HasSerialTracking)
        {
            LblSerialTracking.Visibility = Visibility.Collapsed;
            PnlSerialTracking.Visibility = Visibility.Collapsed;
        }

        Closing += EditProductDialog_Closing;
        Loaded += EditProductDialog_Loaded;

        WirePricingEvents();

        _productId = ReadGuid(productRow, "Id");

        var sku = ReadString(productRow, "Sku") ?? string.Empty;
        var name = ReadString(productRow, "Name") ?? string.Empty;
        _initialCategory = ReadString(productRow, "Category");
        var barcode = ReadString(productRow, "Barcode");
        var description = ReadString(productRow, "Description");

        // Class defaults to 1, and VatApplicable defaults to true only for class 1. For example, a
        // row with Class 0 and no VatApplicable property starts with VAT off.
        _initialClass = ReadInt(productRow, "Class", 1);
        _initialVatApplicable = ReadBool(productRow, "VatApplicable", _initialClass == 1);
        _initialIsActive = ReadBool(productRow, "IsActive", true);
        _initialTrackSerialNumbers = ReadBool(productRow, "TrackSerialNumbers", false);
        _initialTrackSubSerialNumbers = ReadBool(productRow, "TrackSubSerialNumbers", false);

        var costExVat = ReadNullableDecimal(productRow, "CostExVat");
        var costInclVat = ReadNullableDecimal(productRow, "CostInclVat");
        var markupPercent = ReadNullableDecimal(productRow, "MarkupPercent");
        var sellExVat = ReadNullableDecimal(productRow, "SellExVat");
        var sellInclVat = ReadNullableDecimal(productRow, "SellInclVat");
        // UnitPrice is a fallback for sell prices that are null. ReadDecimal returns 0 when the
        // property is absent, and a 0 sell price is shown as an empty box.
        var legacyUnitPrice = ReadDecimal(productRow, "UnitPrice");

        TxtSku.Text = sku;
        TxtName.Text = name;
        TxtBarcode.Text = barcode ?? string.Empty;
        TxtDescription.Text = description ?? string.Empty;

        // The guard stops the method index and VAT checkbox assignments below from firing
        // InvalidatePricing during prefill.
        _isInternalUpdate = true;
        try
        {
            CboPricingMethod.SelectedIndex = 0;

            // For a non-stock item the cost and markup are blanked and VAT is unticked. Both sell
            // boxes show one value: the first non-null of SellInclVat, SellExVat and UnitPrice.
            // For example, SellInclVat null with SellExVat 49.5 puts "49.50" in both boxes.
            if (_initialClass == 0)
            {
                TxtCostExVat.Text = string.Empty;
                TxtCostInclVat.Text = string.Empty;
                TxtMarkupPercent.Text = string.Empty;
                var sellEx = sellInclVat ?? sellExVat ?? legacyUnitPrice;
                TxtSellExVat.Text = sellEx == 0m ? string.Empty : sellEx.ToString("0.00", CultureInfo.InvariantCulture);
                TxtSellInclVat.Text = sellEx == 0m ? string.Empty : sellEx.ToString("0.00", CultureInfo.InvariantCulture);
                ChkVatApplicable.IsChecked = false;
            }
            else
            {
                // For a stock item, costs and markup are formatted invariantly to two decimals,
                // with null giving an empty box. Each sell price falls back to UnitPrice on its
                // own, so SellExVat null with UnitPrice 100 shows "100.00" ex VAT.
                TxtCostExVat.Text = costExVat?.ToString("0.00", CultureInfo.InvariantCulture) ?? string.Empty;
                TxtCostInclVat.Text = costInclVat?.ToString("0.00", CultureInfo.InvariantCulture) ?? string.Empty;
                TxtMarkupPercent.Text = markupPercent?.ToString("0.00", CultureInfo.InvariantCulture) ?? string.Empty;

                var sellEx = sellExVat ?? legacyUnitPrice;
                var sellIncl = sellInclVat ?? legacyUnitPrice;
                TxtSellExVat.Text = sellEx == 0m ? string.Empty : sellEx.ToString("0.00", CultureInfo.InvariantCulture);
                TxtSellInclVat.Text = sellIncl == 0m ? string.Empty : sellIncl.ToString("0.00", CultureInfo.InvariantCulture);
                ChkVatApplicable.IsChecked = _initialVatApplicable;
            }

            ChkActive.IsChecked = _initialIsActive;
            // Serial flags are kept only for class 1; any other class starts with both boxes
            // unticked, whatever the row says.
            ChkTrackSerialNumbers.IsChecked = _initialClass == 1 && _initialTrackSerialNumbers;
            ChkTrackSubSerialNumbers.IsChecked = _initialClass == 1 && _initialTrackSubSerialNumbers;
        }
        finally
        {
            _isInternalUpdate = false;
        }

        // Runs after the guard is lowered because it raises its own guard, then applies VAT
        // checkbox visibility and the percent label.
        ApplyClassBehavior();

        // Prefilled prices count as not calculated, so Save runs the calculator on the box
        // contents before building the DTO.
        _pricingCalculated = false;
        _lastPricingResult = null;
    }

    /// <summary>
    /// Loads categories once the window is shown. A stored category named "ORIGINAL" (any case) is
    /// matched against "OWN MANUFACTURED" instead. Matching is case-insensitive, and a miss falls
    /// back to the first category.
    /// </summary>
    private async void EditProductDialog_Loaded(object sender, RoutedEventArgs e)
    {
        string? selectName = _initialCategory;

        if (string.Equals(selectName, "ORIGINAL", StringComparison.OrdinalIgnoreCase))
            selectName = "OWN MANUFACTURED";

        await LoadActiveCategoriesAsync(selectName);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Ticking or unticking the VAT checkbox invalidates the cached pricing in both directions.
    /// </summary>
    private void WirePricingEvents()
    {
        ChkVatApplicable.Checked += PricingInput_Changed;
        ChkVatApplicable.Unchecked += PricingInput_Changed;
    }

    private void PricingInput_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInternalUpdate)
            return;

        InvalidatePricing();
    }

    /// <summary>
    /// Clears the cache and prompts a recalculation. It checks the guard itself because it is also
    /// reached from the method selection handler.
    /// </summary>
    private void InvalidatePricing()
    {
        if (_isInternalUpdate)
            return;

        _pricingCalculated = false;
        _lastPricingResult = null;
        StatusText.Text = "Values changed — click Calculate Pricing before saving.";
    }

    /// <summary>
    /// A method change first updates the percent label and enables or disables its box, then drops
    /// the cached pricing.
    /// </summary>
    private void CboPricingMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInternalUpdate)
            return;

        UpdatePercentLabel();
        InvalidatePricing();
    }

    /// <summary>
    /// The bool result is discarded; TryCalculatePricing has already written success or failure to
    /// the status text.
    /// </summary>
    private void BtnCalculatePricing_Click(object sender, RoutedEventArgs e)
    {
        _ = TryCalculatePricing(showStatusOnSuccess: true);
    }

    /// <summary>
    /// Builds a calculator request from the current box text. Non-stock items are always driven by
    /// selling price. The VAT rate is applied only when the product VAT box is ticked and the
    /// company is VAT registered. Failure clears the cache and shows the calculator's message;
    /// success hands the result to ApplyPricingResult. Save relies on the returned flag.
    /// </summary>
    private bool TryCalculatePricing(bool showStatusOnSuccess)
    {
        var isStock = _initialClass == 1;
        var vatApplicable = ProductVatUiHelper.ResolveProductVatApplicable(ChkVatApplicable);
        var methodDriver = isStock ? GetPricingDriver() : ProductPricingDriver.SellingPrice;

        var companyVat = CompanyVatContext.Current;
        // For example, a ticked product VAT box in a company that is not registered sends
        // VatApplicable false with VatRate 0m.
        var applyVatRate = vatApplicable && companyVat.IsRegistered;

        // The percent box is sent only for the margin and markup drivers; with the selling-price
        // driver, PercentValue is null whatever the box holds.
        var result = ProductPricingCalculator.Calculate(new ProductPricingRequest(
            IsStockItem: isStock,
            VatApplicable: applyVatRate,
            VatRate: applyVatRate ? companyVat.VatRateDecimal : 0m,
            CostExVat: ParseOptionalDecimalSilent(TxtCostExVat.Text),
            CostInclVat: ParseOptionalDecimalSilent(TxtCostInclVat.Text),
            Driver: methodDriver,
            PercentValue: methodDriver == ProductPricingDriver.SellingPrice
                ? null
                : ParseOptionalDecimalSilent(TxtMarkupPercent.Text),
            SellExVat: ParseOptionalDecimalSilent(TxtSellExVat.Text),
            SellInclVat: ParseOptionalDecimalSilent(TxtSellInclVat.Text)));

        if (!result.Success)
        {
            StatusText.Text = result.ErrorMessage ?? "Could not calculate pricing.";
            _pricingCalculated = false;
            _lastPricingResult = null;
            return false;
        }

        ApplyPricingResult(result, isStock, showStatusOnSuccess);
        return true;
    }

    /// <summary>
    /// Writes the result back under the guard so the rewrites don't count as edits. Cost and markup
    /// boxes are refreshed only for stock items, while both sell boxes always are. The success
    /// message appears only when requested; Save's own recalculation passes false.
    /// </summary>
    private void ApplyPricingResult(ProductPricingResult result, bool isStock, bool showStatusOnSuccess)
    {
        _lastPricingResult = result;
        _isInternalUpdate = true;
        try
        {
            if (isStock)
            {
                TxtCostExVat.Text = FormatOptional(result.CostExVat);
                TxtCostInclVat.Text = FormatOptional(result.CostInclVat);
                // The percent is shown with up to two decimals and no trailing zeros, so 25.5
                // becomes "25.5" and 30 becomes "30", while money always shows two decimals.
                TxtMarkupPercent.Text = FormatPercent(result.MarkupPercent);
            }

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
            StatusText.Text = isStock
                ? $"Calculated — markup {result.MarkupPercent:0.##}%, margin {result.MarginPercent:0.##}%. Sell prices rounded down to whole rands."
                  + (result.SellPriceOverridden ? " (manual selling price)" : string.Empty)
                : "Selling price calculated.";
        }
    }

    /// <summary>
    /// Reads the Tag of the selected ComboBoxItem case-insensitively. "Margin" and "Markup" map to
    /// their drivers, and any other tag, an empty selection, or a non-ComboBoxItem gives
    /// SellingPrice.
    /// </summary>
    private ProductPricingDriver GetPricingDriver()
    {
        if (CboPricingMethod.SelectedItem is ComboBoxItem item)
        {
            var tag = item.Tag as string;
            if (string.Equals(tag, "Margin", StringComparison.OrdinalIgnoreCase))
                return ProductPricingDriver.Margin;
            if (string.Equals(tag, "Markup", StringComparison.OrdinalIgnoreCase))
                return ProductPricingDriver.Markup;
        }

        return ProductPricingDriver.SellingPrice;
    }

    /// <summary>
    /// Returns early when the label or percent box is null, so it does nothing if called before
    /// those fields are assigned.
    /// </summary>
    private void UpdatePercentLabel()
    {
        if (LblPercent is null || TxtMarkupPercent is null)
            return;

        // For non-stock items the percent box is disabled and labelled "Not used", whatever
        // pricing method is selected.
        var isStock = _initialClass == 1;
        if (!isStock)
        {
            LblPercent.Text = "Not used";
            TxtMarkupPercent.IsEnabled = false;
            return;
        }

        var driver = GetPricingDriver();
        LblPercent.Text = driver switch
        {
            ProductPricingDriver.Margin => "Margin %",
            ProductPricingDriver.SellingPrice => "Not used",
            _ => "Markup %"
        };
        TxtMarkupPercent.IsEnabled = driver != ProductPricingDriver.SellingPrice;
    }

    private static decimal ResolveVatRateDecimal()
    {
        var (_, vatRate) = CompanyVatContext.Current;
        return vatRate;
    }

    /// <summary>
    /// Delegates parsing of optional amounts to the shared DecimalInputParser; a null result
    /// reaches the calculator as a missing value.
    /// </summary>
    private static decimal? ParseOptionalDecimalSilent(string? text) =>
        Services.DecimalInputParser.Parse(text);

    /// <summary>
    /// Null gives an empty box; otherwise two decimals in invariant culture, for example 12.5
    /// becomes "12.50".
    /// </summary>
    private static string FormatOptional(decimal? value) =>
        value.HasValue ? value.Value.ToString("0.00", CultureInfo.InvariantCulture) : string.Empty;

    private static string FormatPercent(decimal? value) =>
        value.HasValue ? value.Value.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>
    /// Reapplies the class rules when a serial box changes, so the sub-serial box follows the state
    /// of the serial box.
    /// </summary>
    private void SerialTracking_CheckedChanged(object sender, RoutedEventArgs e)
    {
        if (_isInternalUpdate)
            return;

        ApplyClassBehavior();
    }

    /// <summary>
    /// Sets enablement and clears values according to class and licence, under the guard so the
    /// clearing doesn't trigger handlers. The sell boxes and the Calculate button stay enabled for
    /// every class.
    /// </summary>
    private void ApplyClassBehavior()
    {
        var isStock = _initialClass == 1;

        _isInternalUpdate = true;
        try
        {
            TxtCostExVat.IsEnabled = isStock;
            TxtCostInclVat.IsEnabled = isStock;
            CboPricingMethod.IsEnabled = isStock;

            TxtSellExVat.IsEnabled = true;
            TxtSellInclVat.IsEnabled = true;
            BtnCalculatePricing.IsEnabled = true;

            var serialAllowed = LicenceFeatureService.HasSerialTracking;
            ChkTrackSerialNumbers.IsEnabled = isStock && serialAllowed;
            // The sub-serial box needs a stock item, the licence and a ticked serial box. With
            // serial unticked it is disabled, and the check below also unticks it.
            ChkTrackSubSerialNumbers.IsEnabled = isStock && serialAllowed
                                                 && ChkTrackSerialNumbers.IsChecked == true;

            if (!serialAllowed)
            {
                ChkTrackSerialNumbers.IsChecked = false;
                ChkTrackSubSerialNumbers.IsChecked = false;
            }

            // Non-stock items lose any cost and markup text and both serial flags, even when the
            // row carried values.
            if (!isStock)
            {
                TxtCostExVat.Text = string.Empty;
                TxtCostInclVat.Text = string.Empty;
                TxtMarkupPercent.Text = string.Empty;
                ChkTrackSerialNumbers.IsChecked = false;
                ChkTrackSubSerialNumbers.IsChecked = false;
            }

            // Keeps the rule that sub-serial tracking implies serial tracking.
            if (ChkTrackSerialNumbers.IsChecked != true)
                ChkTrackSubSerialNumbers.IsChecked = false;
        }
        finally
        {
            _isInternalUpdate = false;
        }

        // Runs after the guard is lowered. The helper sets VAT visibility, and the percent label
        // follows the current method.
        ApplyCompanyVatProductUi();
        UpdatePercentLabel();
    }

    private void ApplyCompanyVatProductUi()
    {
        ProductVatUiHelper.ApplyProductVatCheckboxVisibility(
            LblVatApplicable,
            ChkVatApplicable,
            defaultCheckedWhenVisible: _initialVatApplicable);
    }

    /// <summary>
    /// A close through the title bar leaves DialogResult null, so it is set to false here and the
    /// caller sees a clear cancel. Any exception from that assignment is swallowed.
    /// </summary>
    private void EditProductDialog_Closing(object? sender, CancelEventArgs e)
    {
        if (DialogResult.HasValue)
            return;

        try { DialogResult = false; } catch { /* dialog already closing */ }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Opens the categories window modally, then reloads the combo. A true result with a non-blank
    /// SelectedCategoryName selects that name; otherwise the fallback rules in
    /// LoadActiveCategoriesAsync apply. Any failure is shown as the full exception text.
    /// </summary>
    private async void ManageCategories_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var win = new ProductCategoriesWindow
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var result = win.ShowDialog();

            string? select = (result == true && !string.IsNullOrWhiteSpace(win.SelectedCategoryName))
                ? win.SelectedCategoryName!.Trim()
                : null;

            await LoadActiveCategoriesAsync(select);

            CmbCategory.Focus();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Open Categories Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Validates item code, name and category in that order, stopping at the first failure and
    /// focusing that field. Pricing must come from a successful calculation. Text fields are
    /// uppercased invariantly, and cost, markup and override are kept only for class 1. On success,
    /// DialogResult true closes the window with Result filled.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = string.Empty;

        var sku = (TxtSku.Text ?? string.Empty).Trim();
        var name = (TxtName.Text ?? string.Empty).Trim();
        var selected = CmbCategory.SelectedItem as CategoryOption;
        var barcode = string.IsNullOrWhiteSpace(TxtBarcode.Text) ? null : TxtBarcode.Text.Trim();
        var description = string.IsNullOrWhiteSpace(TxtDescription.Text) ? null : TxtDescription.Text.Trim();
        var isActive = ChkActive.IsChecked == true;
        var classValue = _initialClass;
        var vatApplicable = ProductVatUiHelper.ResolveProductVatApplicable(ChkVatApplicable);

        if (string.IsNullOrWhiteSpace(sku))
        {
            StatusText.Text = "Item is required.";
            TxtSku.Focus();
            TxtSku.SelectAll();
            return;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            StatusText.Text = "Name is required.";
            TxtName.Focus();
            TxtName.SelectAll();
            return;
        }

        if (selected is null || selected.Id == Guid.Empty)
        {
            StatusText.Text = "Category is required.";
            CmbCategory.Focus();
            return;
        }

        decimal? costExVat = null;
        decimal? costInclVat = null;
        decimal? markupPercent = null;
        decimal? sellExVat = null;
        decimal? sellInclVat = null;
        var sellPriceOverridden = false;

        // A missing, stale or failed cached result triggers one silent recalculation. If that
        // fails, the calculator's message stays in the status (or a default prompt is shown),
        // focus moves to Calculate, and nothing is saved.
        if (!_pricingCalculated || _lastPricingResult is null || !_lastPricingResult.Success)
        {
            if (!TryCalculatePricing(showStatusOnSuccess: false) || _lastPricingResult is null || !_lastPricingResult.Success)
            {
                if (string.IsNullOrWhiteSpace(StatusText.Text))
                    StatusText.Text = "Click Calculate Pricing before saving.";
                BtnCalculatePricing.Focus();
                return;
            }
        }

        var pricing = _lastPricingResult;

        try
        {
            // Class 0 takes only the sell prices. The DTO below also nulls cost, markup and
            // override for any class other than 1.
            if (classValue == 0)
            {
                sellExVat = pricing.SellExVat;
                sellInclVat = pricing.SellInclVat;
            }
            else
            {
                costExVat = pricing.CostExVat;
                costInclVat = pricing.CostInclVat;
                markupPercent = pricing.MarkupPercent;
                sellExVat = pricing.SellExVat;
                sellInclVat = pricing.SellInclVat;
                sellPriceOverridden = pricing.SellPriceOverridden;
            }

            // Values are uppercased invariantly, so " abc-1 " was already trimmed above and
            // becomes "ABC-1".
            var normalizedSku = sku.Trim().ToUpperInvariant();
            var normalizedName = name.Trim().ToUpperInvariant();
            SelectedCategoryName = selected.Name;

            var normalizedBarcode = string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim().ToUpperInvariant();
            var normalizedDescription = string.IsNullOrWhiteSpace(description) ? null : description.Trim().ToUpperInvariant();

            // Serial tracking is saved only for class 1, and sub-serial only when serial is also
            // saved.
            var trackSerialNumbers = classValue == 1 && ChkTrackSerialNumbers.IsChecked == true;
            var trackSubSerialNumbers = trackSerialNumbers && ChkTrackSubSerialNumbers.IsChecked == true;

            Result = new UpdateProductDto(
                Sku: normalizedSku,
                Name: normalizedName,
                CategoryId: selected.Id,
                Barcode: normalizedBarcode,
                Description: normalizedDescription,
                IsActive: isActive,
                Class: classValue,
                VatApplicable: vatApplicable,
                CostExVat: classValue == 1 ? costExVat : null,
                CostInclVat: classValue == 1 ? costInclVat : null,
                MarkupPercent: classValue == 1 ? markupPercent : null,
                SellExVat: sellExVat,
                SellInclVat: sellInclVat,
                SellPriceOverridden: classValue == 1 && sellPriceOverridden,
                TrackSerialNumbers: trackSerialNumbers,
                TrackSubSerialNumbers: trackSubSerialNumbers);

            // Setting DialogResult true ends ShowDialog; Closing then sees a value and does
            // nothing.
            DialogResult = true;
            Close();
        }
        catch (InvalidOperationException ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(ex.Message, "Save Product", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error preparing product update.";
            MessageBox.Show(ex.ToString(), "Save Product Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Rounds half away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal DecimalRound2(decimal value)
        => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Blank text gives null. Otherwise the text is parsed invariantly first and with the current
    /// culture only if that fails, then rounded to two places, so "1,234.567" gives 1234.57. Text
    /// that neither culture accepts throws with the field name in the message.
    /// </summary>
    private static decimal? ParseOptionalDecimal(string? text, string fieldName)
    {
        var normalized = (text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return null;

        if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            return DecimalRound2(value);

        if (decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.CurrentCulture, out value))
            return DecimalRound2(value);

        throw new InvalidOperationException($"{fieldName} must be a valid number.");
    }

    private static string ResolveConnectionString() =>
        BackOfficeConnection.Resolve(null);

    /// <summary>
    /// Shows progress, binds the freshly queried list and chooses a selection. An empty list leaves
    /// nothing selected with a prompt. A named category is matched case-insensitively, and
    /// otherwise the first item is selected. Any exception leaves an error status and a message
    /// box.
    /// </summary>
    private async Task LoadActiveCategoriesAsync(string? selectName)
    {
        try
        {
            StatusText.Text = "Loading categories...";

            var items = await QueryActiveCategoriesAsync();

            CmbCategory.ItemsSource = items;
            CmbCategory.DisplayMemberPath = nameof(CategoryOption.Name);
            CmbCategory.SelectedValuePath = nameof(CategoryOption.Id);

            if (items.Count == 0)
            {
                CmbCategory.SelectedItem = null;
                StatusText.Text = "No active categories found. Click Categories... to add one.";
                return;
            }

            if (!string.IsNullOrWhiteSpace(selectName))
            {
                // The query stores names uppercased, so the requested name is normalised the same
                // way; " hardware " looks for "HARDWARE".
                var normalized = selectName.Trim().ToUpperInvariant();
                var match = items.FirstOrDefault(i =>
                    string.Equals(i.Name, normalized, StringComparison.OrdinalIgnoreCase));

                if (match != null)
                {
                    CmbCategory.SelectedItem = match;
                    StatusText.Text = "Category selected.";
                    return;
                }
            }

            // When there is no match, for example because the product's category is no longer
            // active, the first category in name order is preselected. Save then uses it unless
            // the user changes it.
            if (CmbCategory.SelectedItem == null && CmbCategory.Items.Count > 0)
                CmbCategory.SelectedIndex = 0;

            if (CmbCategory.SelectedItem == null)
                StatusText.Text = "Select a category.";
            else
                StatusText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error loading categories.";
            MessageBox.Show(ex.ToString(), "Categories Load Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens a short-lived context for each call, disposed when the method returns, and runs raw
    /// SQL on its connection, opening it when needed. Only active categories of the current company
    /// are returned. Blank names are dropped, and names are trimmed and uppercased. A repeated Id
    /// keeps its first row, and the list is re-sorted case-insensitively after normalisation.
    /// </summary>
    private static async Task<List<CategoryOption>> QueryActiveCategoriesAsync()
    {
        var cs = ResolveConnectionString();

        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(cs)
            .Options;

        await using var db = new RetailErpDbContext(options);

        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT Id, Name
FROM ProductCategories
WHERE IsActive = 1 AND CompanyId = @CompanyId
ORDER BY Name ASC;
";
        cmd.CommandType = System.Data.CommandType.Text;
        // The company filter is passed as a parameter taken from CompanySession.ActiveCompanyId,
        // not built into the SQL text.
        var pCompany = cmd.CreateParameter(); pCompany.ParameterName = "@CompanyId"; pCompany.Value = RetailERP.Application.Companies.CompanySession.ActiveCompanyId; cmd.Parameters.Add(pCompany);

        var list = new List<CategoryOption>();

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var id = reader.GetGuid(0);
            var raw = reader.GetString(1);
            var name = string.IsNullOrWhiteSpace(raw) ? string.Empty : raw.Trim().ToUpperInvariant();
            if (name.Length == 0)
                continue;

            list.Add(new CategoryOption(id, name));
        }

        return list
            .GroupBy(x => x.Id)
            .Select(g => g.First())
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Looks up a public instance property by exact name; a missing property or a non-Guid value
    /// gives Guid.Empty.
    /// </summary>
    private static Guid ReadGuid(object obj, string propName)
    {
        var p = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
        if (p == null) return Guid.Empty;

        var v = p.GetValue(obj);
        return v is Guid g ? g : Guid.Empty;
    }

    /// <summary>
    /// Returns ToString of any value, so numbers become text; a missing property or null value
    /// gives null.
    /// </summary>
    private static string? ReadString(object obj, string propName)
    {
        var p = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
        if (p == null) return null;

        var v = p.GetValue(obj);
        return v?.ToString();
    }

    /// <summary>
    /// Converts the listed numeric types directly and parses strings invariantly, then with the
    /// current culture. Anything else, including null or a missing property, gives 0, so "19.99"
    /// gives 19.99 and a bool gives 0.
    /// </summary>
    private static decimal ReadDecimal(object obj, string propName)
    {
        var p = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
        if (p == null) return 0;

        var v = p.GetValue(obj);
        if (v is decimal d) return d;
        if (v is double db) return (decimal)db;
        if (v is float f) return (decimal)f;
        if (v is int i) return i;
        if (v is long l) return l;
        if (v is short s) return s;
        if (v is byte b) return b;
        if (v is string str && decimal.TryParse(str, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedInvariant))
            return parsedInvariant;
        if (v is string strCurrent && decimal.TryParse(strCurrent, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsedCurrent))
            return parsedCurrent;

        return 0;
    }

    /// <summary>
    /// Same conversions as ReadDecimal, but a missing property, null or unparseable value gives
    /// null. This lets the constructor tell an absent price apart from zero.
    /// </summary>
    private static decimal? ReadNullableDecimal(object obj, string propName)
    {
        var p = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
        if (p == null) return null;

        var v = p.GetValue(obj);
        if (v is null) return null;
        if (v is decimal d) return d;
        if (v is double dbl) return (decimal)dbl;
        if (v is float f) return (decimal)f;
        if (v is int i) return i;
        if (v is long l) return l;
        if (v is short s) return s;
        if (v is byte b) return b;
        if (v is string str && decimal.TryParse(str, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedInvariant))
            return parsedInvariant;
        if (v is string strCurrent && decimal.TryParse(strCurrent, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsedCurrent))
            return parsedCurrent;

        return null;
    }

    /// <summary>
    /// A long is accepted only when it fits in int, so 5000000000L returns the default. Strings are
    /// parsed with int.TryParse in the current culture.
    /// </summary>
    private static int ReadInt(object obj, string propName, int defaultValue)
    {
        var p = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
        if (p == null) return defaultValue;

        var v = p.GetValue(obj);
        if (v is int i) return i;
        if (v is short s) return s;
        if (v is long l && l is >= int.MinValue and <= int.MaxValue) return (int)l;
        if (v is byte b) return b;
        if (v is string str && int.TryParse(str, out var parsed)) return parsed;

        return defaultValue;
    }

    /// <summary>
    /// Only a real bool is used; strings such as "true" and any other type return the default.
    /// </summary>
    private static bool ReadBool(object obj, string propName, bool defaultValue)
    {
        var p = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public);
        if (p == null) return defaultValue;

        var v = p.GetValue(obj);
        return v is bool b ? b : defaultValue;
    }
}
