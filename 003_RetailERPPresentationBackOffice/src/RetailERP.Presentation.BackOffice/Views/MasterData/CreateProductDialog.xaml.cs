/*
 * Collects the data for a new product in a modal WPF dialog and hands it back as a
 * CreateProductDto in Result with DialogResult true, instead of writing the product itself. The
 * product class radios (stock or description) decide which pricing inputs are enabled.
 * ProductPricingCalculator turns the cost, percentage and selling inputs into a full price set,
 * which is cached in _lastPricingResult until an input change clears it. Save_Click reuses that
 * cached result or recalculates it, then checks the database for a clashing SKU or barcode before
 * closing. Categories for the active company fill the combo box, and an embedded search window can
 * prefill the form from an existing product, while _isInternalUpdate keeps the dialog's own
 * control writes from counting as user edits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Dtos.Products;
using RetailERP.Application.Pricing;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.MasterData
{
    public partial class CreateProductDialog : Window
    {
        /// <summary>
        /// Combo box item for a category. ToString returns Name, so the item shows its name even
        /// where DisplayMemberPath is not applied. Because it is a record, two options with the
        /// same Id and Name compare equal.
        /// </summary>
        private sealed record CategoryOption(Guid Id, string Name)
        {
            public override string ToString() => Name;
        }

        /// <summary>
        /// One row of the existing-product search grid, whose properties become the grid columns
        /// through AutoGenerateColumns. PopulateFromExistingProductAsync reads Class 0 as a
        /// description item and any other value as a stock item.
        /// </summary>
        private sealed record ExistingProductSearchResult(
            Guid Id,
            string Sku,
            string Name,
            string CategoryName,
            string? Barcode,
            decimal UnitPrice,
            string? Description,
            bool IsActive,
            int Class);

        /// <summary>
        /// Categories last loaded for the active company, already trimmed, uppercased and
        /// de-duplicated by Id, and bound as the combo box's ItemsSource.
        /// </summary>
        private List<CategoryOption> _allActiveCategories = new();

        /// <summary>
        /// Set while code writes to controls itself. Handlers that check it return early, so
        /// programmatic writes do not invalidate pricing or re-enter ApplyClassBehavior.
        /// </summary>
        private bool _isInternalUpdate;
        /// <summary>
        /// Last successful calculator output, reused by Save_Click. It is null whenever pricing has
        /// been invalidated or a calculation failed.
        /// </summary>
        private ProductPricingResult? _lastPricingResult;
        /// <summary>
        /// True only after a successful calculation with no input change since then. Save_Click
        /// recalculates when it is false.
        /// </summary>
        private bool _pricingCalculated;

        public CreateProductDialog()
        {
            InitializeComponent();

            // Online F1 → Product Pricing & Costing_ Markup & Margin Features.
            RetailERP.Presentation.BackOffice.Help.HelpContextHelper.Attach(this, "product-pricing");

            // SERIAL TRACKING is LICENSED — only shown for licensed customers.
            if (!RetailERP.Presentation.BackOffice.Licence.LicenceFeatureService.HasSerialTracking)
            {
                LblSerialTracking.Visibility     = System.Windows.Visibility.Collapsed;
                PnlSerialTracking.Visibility     = System.Windows.Visibility.Collapsed;
            }

            // The Closing handler sets DialogResult to false when nothing else has set it, so a
            // window closed from the title bar still reports a cancel.
            Closing += CreateProductDialog_Closing;
            Loaded += CreateProductDialog_Loaded;
            WirePricingEvents();

            // Sets the starting state before the dialog is shown: the first pricing method, its
            // matching percent label, the fields enabled for the selected class, and the VAT
            // checkbox shown according to company settings.
            CboPricingMethod.SelectedIndex = 0;
            UpdatePercentLabel();
            ApplyClassBehavior();
            ApplyCompanyVatProductUi();

            TxtSku.Focus();
        }

        /// <summary>
        /// Null until Save_Click passes every check and closes the dialog with DialogResult true.
        /// </summary>
        public CreateProductDto? Result { get; private set; }

        /// <summary>
        /// Display name of the chosen category, set together with Result.
        /// </summary>
        public string? SelectedCategoryName { get; private set; }

        /// <summary>
        /// Categories load once the window is shown. ConfigureAwait(true) keeps the continuation on
        /// the UI thread, which the control updates need.
        /// </summary>
        private async void CreateProductDialog_Loaded(object sender, RoutedEventArgs _)
        {
            await LoadActiveCategoriesAsync(selectName: null).ConfigureAwait(true);
        }

        /// <summary>
        /// Acts only when Save or Cancel has not already set a result. In WPF, setting DialogResult
        /// throws InvalidOperationException when the window was not opened with ShowDialog, so that
        /// failure is swallowed.
        /// </summary>
        private void CreateProductDialog_Closing(object? sender, CancelEventArgs e)
        {
            if (DialogResult.HasValue)
            {
                return;
            }

            try
            {
                DialogResult = false;
            }
            catch
            {
                // ignore
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs _)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// A VAT change invalidates pricing because the VAT rate sent to the calculator depends on
        /// the checkbox. The class radios rerun ApplyClassBehavior, and only Checked is wired
        /// because checking one radio of the pair is what signals the class change.
        /// </summary>
        private void WirePricingEvents()
        {
            ChkVatApplicable.Checked += PricingInput_Changed;
            ChkVatApplicable.Unchecked += PricingInput_Changed;
            RbClassStock.Checked += ProductClass_CheckedChanged;
            RbClassDescription.Checked += ProductClass_CheckedChanged;
        }

        /// <summary>
        /// A pricing-relevant user edit drops the cached result, so Save cannot use figures
        /// computed from old inputs.
        /// </summary>
        private void PricingInput_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInternalUpdate)
            {
                return;
            }

            InvalidatePricing();
        }

        /// <summary>
        /// Clears the cache and tells the user to recalculate. It does nothing while
        /// _isInternalUpdate is set, which is why ApplyClassBehavior calls it only after clearing
        /// the flag.
        /// </summary>
        private void InvalidatePricing()
        {
            if (_isInternalUpdate)
            {
                return;
            }

            _pricingCalculated = false;
            _lastPricingResult = null;
            StatusText.Text = "Values changed — click Calculate Pricing before saving.";
        }

        /// <summary>
        /// Switching between markup, margin and selling price changes both the meaning of the
        /// percent box and the calculation, so the label is refreshed and pricing is invalidated.
        /// </summary>
        private void CboPricingMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInternalUpdate)
            {
                return;
            }

            UpdatePercentLabel();
            InvalidatePricing();
        }

        private void BtnCalculatePricing_Click(object sender, RoutedEventArgs _)
        {
            TryCalculatePricing(showStatusOnSuccess: true);
        }

        /// <summary>
        /// Builds a ProductPricingRequest from the current form and runs ProductPricingCalculator.
        /// On success it writes the results back into the boxes and returns true. On failure it
        /// shows the calculator's message, clears the cache and returns false, which makes
        /// Save_Click stop.
        /// </summary>
        private bool TryCalculatePricing(bool showStatusOnSuccess)
        {
            var isStock = RbClassStock.IsChecked == true;
            var productVat = RetailERP.Presentation.BackOffice.Services.ProductVatUiHelper.ResolveProductVatApplicable(ChkVatApplicable);
            // Description items always price from the selling price; only stock items honour the
            // chosen method.
            var driver = isStock ? GetPricingDriver() : ProductPricingDriver.SellingPrice;
            var (companyVatRegistered, companyVatRate) = RetailERP.Presentation.BackOffice.Services.CompanyVatContext.Current;
            // VAT is applied only when the product is marked VAT-applicable and the company is VAT
            // registered; otherwise the rate sent is 0. For example, a VAT-applicable product in
            // an unregistered company is priced at rate 0.
            var vatApplicable = productVat && companyVatRegistered;
            // Arguments follow the request's positional constructor. The percent is sent only for
            // markup or margin pricing, so a stale value left in a disabled box never reaches the
            // calculator.
            var request = new ProductPricingRequest(
                isStock,
                vatApplicable,
                vatApplicable ? companyVatRate : 0m,
                ParseOptionalDecimalSilent(TxtCostExVat.Text),
                ParseOptionalDecimalSilent(TxtCostInclVat.Text),
                driver,
                driver == ProductPricingDriver.SellingPrice ? null : ParseOptionalDecimalSilent(TxtMarkupPercent.Text),
                ParseOptionalDecimalSilent(TxtSellExVat.Text),
                ParseOptionalDecimalSilent(TxtSellInclVat.Text));

            var result = ProductPricingCalculator.Calculate(request);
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
        /// Stores the result, then writes it back formatted. Cost and percent boxes are rewritten
        /// only for stock items, because description items keep them empty and disabled. The writes
        /// run with _isInternalUpdate set, so change handlers that check the flag ignore them.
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
                    TxtMarkupPercent.Text = FormatPercent(result.MarkupPercent);
                }

                TxtSellExVat.Text = FormatOptional(result.SellExVat);
                TxtSellInclVat.Text = FormatOptional(result.SellInclVat);

                // Set after all the write-backs while the flag is still raised, so handlers that
                // honour the flag leave it true.
                _pricingCalculated = true;
            }
            finally
            {
                _isInternalUpdate = false;
            }

            // Save_Click passes false so that its own status messages are not overwritten.
            if (!showStatusOnSuccess)
            {
                return;
            }

            // Percentages show at most two decimals; for example, a markup of 33.3333 shows as
            // 33.33 and 25.0 shows as 25.
            StatusText.Text = isStock
                ? $"Calculated — markup {result.MarkupPercent:0.##}%, margin {result.MarginPercent:0.##}%. Sell prices rounded down to whole rands."
                  + (result.SellPriceOverridden ? " (manual selling price)" : string.Empty)
                : "Selling price calculated.";
        }

        /// <summary>
        /// Maps the Tag of the selected ComboBoxItem to a driver by enum name, ignoring case; for
        /// example, Tag "margin" gives Margin. No selection, a non-ComboBoxItem item or any other
        /// tag falls back to SellingPrice.
        /// </summary>
        private ProductPricingDriver GetPricingDriver()
        {
            if (CboPricingMethod.SelectedItem is ComboBoxItem item)
            {
                var tag = item.Tag as string;
                if (string.Equals(tag, nameof(ProductPricingDriver.Margin), StringComparison.OrdinalIgnoreCase))
                {
                    return ProductPricingDriver.Margin;
                }

                if (string.Equals(tag, nameof(ProductPricingDriver.Markup), StringComparison.OrdinalIgnoreCase))
                {
                    return ProductPricingDriver.Markup;
                }
            }

            return ProductPricingDriver.SellingPrice;
        }

        /// <summary>
        /// Sets the percent label and whether the percent box can be edited. Description items and
        /// selling-price pricing disable the box, and any driver other than Margin or SellingPrice
        /// is labelled as markup.
        /// </summary>
        private void UpdatePercentLabel()
        {
            // If either named control is still null, an early call returns without doing anything
            // instead of throwing.
            if (LblPercent is null || TxtMarkupPercent is null)
            {
                return;
            }

            if (RbClassStock.IsChecked != true)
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
                _ => "Markup %",
            };

            TxtMarkupPercent.IsEnabled = driver != ProductPricingDriver.SellingPrice;
        }

        private static decimal ResolveVatRateDecimal()
            => RetailERP.Presentation.BackOffice.Services.CompanyVatContext.Current.Item2;

        private static decimal? ParseOptionalDecimalSilent(string? text)
            => Services.DecimalInputParser.Parse(text);

        /// <summary>
        /// Formats money with exactly two decimals in invariant culture; for example, 12.5 becomes
        /// "12.50". Null gives an empty box.
        /// </summary>
        private static string FormatOptional(decimal? value)
            => value.HasValue ? value.Value.ToString("0.00", CultureInfo.InvariantCulture) : string.Empty;

        /// <summary>
        /// Formats a percent with up to two decimals; for example, 25.50 becomes "25.5" and 40
        /// becomes "40". Null gives an empty box.
        /// </summary>
        private static string FormatPercent(decimal? value)
            => value.HasValue ? value.Value.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;

        /// <summary>
        /// Passes the VAT label and checkbox to ProductVatUiHelper, asking for the box to be
        /// checked by default when it is visible.
        /// </summary>
        private void ApplyCompanyVatProductUi()
        {
            RetailERP.Presentation.BackOffice.Services.ProductVatUiHelper.ApplyProductVatCheckboxVisibility(
                LblVatApplicable,
                ChkVatApplicable,
                defaultCheckedWhenVisible: true);
        }

        /// <summary>
        /// Unlike the other change handlers, this one does not check _isInternalUpdate. A
        /// programmatic change of the class radios, as in PopulateFromExistingProductAsync,
        /// therefore also reruns ApplyClassBehavior.
        /// </summary>
        private void ProductClass_CheckedChanged(object sender, RoutedEventArgs e)
        {
            ApplyClassBehavior();
        }

        /// <summary>
        /// Reruns ApplyClassBehavior so the sub-serial checkbox follows the serial checkbox and is
        /// enabled only while serials are tracked.
        /// </summary>
        private void SerialTracking_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (_isInternalUpdate)
            {
                return;
            }

            ApplyClassBehavior();
        }

        /// <summary>
        /// Central rule set for the class radios, licensing and serial options. Controls change
        /// under _isInternalUpdate. The label refresh and pricing invalidation run only after the
        /// flag is cleared, because InvalidatePricing does nothing while it is set.
        /// </summary>
        private void ApplyClassBehavior()
        {
            var isStock = RbClassStock.IsChecked == true;

            _isInternalUpdate = true;
            try
            {
                TxtCostExVat.IsEnabled = isStock;
                TxtCostInclVat.IsEnabled = isStock;
                CboPricingMethod.IsEnabled = isStock;
                // The selling boxes and the Calculate button stay enabled for both classes,
                // because description items are priced from a manual selling amount.
                TxtSellExVat.IsEnabled = true;
                TxtSellInclVat.IsEnabled = true;
                BtnCalculatePricing.IsEnabled = true;

                var hasSerial = RetailERP.Presentation.BackOffice.Licence.LicenceFeatureService.HasSerialTracking;

                // Serial tracking needs a stock item and the licence, and sub-serials also need
                // the serial box already ticked. For example, a licensed stock item with serials
                // unticked has serial enabled and sub-serial disabled.
                ChkTrackSerialNumbers.IsEnabled = isStock && hasSerial;
                ChkTrackSubSerialNumbers.IsEnabled = isStock && hasSerial && ChkTrackSerialNumbers.IsChecked == true;
                // Without the licence both boxes are forced off, so tracking is saved as off.
                if (!hasSerial)
                {
                    ChkTrackSerialNumbers.IsChecked = false;
                    ChkTrackSubSerialNumbers.IsChecked = false;
                }

                // Description items drop cost, percent, serials and VAT but keep the selling
                // amounts.
                if (!isStock)
                {
                    TxtCostExVat.Text = string.Empty;
                    TxtCostInclVat.Text = string.Empty;
                    TxtMarkupPercent.Text = string.Empty;
                    // Description items: no serial / pricing drivers.
                    ChkTrackSerialNumbers.IsChecked = false;
                    ChkTrackSubSerialNumbers.IsChecked = false;
                    ChkVatApplicable.IsChecked = false;
                    // Keep TxtSellExVat / TxtSellInclVat editable — no tax on description lines.
                }

                // Re-applied after the class rules so the VAT checkbox again follows the company
                // VAT settings.
                ApplyCompanyVatProductUi();

                // Unticking serials also unticks sub-serials, which keeps the rule that
                // sub-serials need serials.
                if (ChkTrackSerialNumbers.IsChecked != true)
                {
                    ChkTrackSubSerialNumbers.IsChecked = false;
                }
            }
            finally
            {
                _isInternalUpdate = false;
            }

            UpdatePercentLabel();
            InvalidatePricing();
        }

        /// <summary>
        /// Opens the category manager modally, then reloads categories whether or not it was
        /// confirmed, so edits made there appear. A name chosen and confirmed there is selected
        /// after the reload.
        /// </summary>
        private async void ManageCategories_Click(object sender, RoutedEventArgs _)
        {
            try
            {
                var win = new ProductCategoriesWindow { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                var ok = win.ShowDialog() == true;
                var selectName = ok && !string.IsNullOrWhiteSpace(win.SelectedCategoryName)
                    ? win.SelectedCategoryName!.Trim()
                    : null;
                await LoadActiveCategoriesAsync(selectName).ConfigureAwait(true);
                CmbCategory.Focus();
            }
            catch (Exception ex)
            {
                // Reports the error in full and leaves this dialog open.
                MessageBox.Show(ex.ToString(), "Open Categories Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lets the user pick an existing product to copy into this form. Cancelling, or closing
        /// without a selection, leaves the form unchanged.
        /// </summary>
        private async void FindExisting_Click(object sender, RoutedEventArgs _)
        {
            try
            {
                var dialog = new ExistingProductSearchDialog
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                var ok = dialog.ShowDialog() == true;
                if (!ok || dialog.SelectedProduct is null)
                {
                    return;
                }

                await PopulateFromExistingProductAsync(dialog.SelectedProduct).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Find Product Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies an existing product into the form as a starting point for a new one. Text is
        /// trimmed and uppercased, so " abc-1 " becomes "ABC-1". Cost and percent are always
        /// cleared and the stored unit price goes into both selling boxes, so pricing must be
        /// recalculated before saving.
        /// </summary>
        private async Task PopulateFromExistingProductAsync(ExistingProductSearchResult selected)
        {
            _isInternalUpdate = true;
            try
            {
                TxtSku.Text = (selected.Sku ?? string.Empty).Trim().ToUpperInvariant();
                TxtName.Text = (selected.Name ?? string.Empty).Trim().ToUpperInvariant();
                TxtBarcode.Text = string.IsNullOrWhiteSpace(selected.Barcode) ? string.Empty : selected.Barcode.Trim().ToUpperInvariant();

                // Map Class to radio buttons:
                //   0 = Description  — blind selling price only, no cost, no tax
                //   1 = Stock        — tracked inventory, cost, pricing, barcode
                if (selected.Class == 0)
                {
                    // Description item — populate only selling price line
                    TxtCostExVat.Text = string.Empty;
                    TxtCostInclVat.Text = string.Empty;
                    TxtMarkupPercent.Text = string.Empty;
                    // Both selling boxes get the same stored price; for example, 99.5 becomes
                    // "99.50" in each.
                    TxtSellExVat.Text = selected.UnitPrice.ToString("0.00", CultureInfo.InvariantCulture);
                    TxtSellInclVat.Text = selected.UnitPrice.ToString("0.00", CultureInfo.InvariantCulture);
                    ChkVatApplicable.IsChecked = false;
                    // Setting a class radio raises Checked, which runs ApplyClassBehavior. Its
                    // finally block clears _isInternalUpdate before this method's own finally
                    // block runs.
                    RbClassDescription.IsChecked = true;
                }
                else
                {
                    // Stock item — populate pricing fields
                    TxtCostExVat.Text = string.Empty;
                    TxtCostInclVat.Text = string.Empty;
                    TxtMarkupPercent.Text = string.Empty;
                    TxtSellExVat.Text = selected.UnitPrice.ToString("0.00", CultureInfo.InvariantCulture);
                    TxtSellInclVat.Text = selected.UnitPrice.ToString("0.00", CultureInfo.InvariantCulture);
                    ChkVatApplicable.IsChecked = true;
                    RbClassStock.IsChecked = true;
                }

                TxtDescription.Text = string.IsNullOrWhiteSpace(selected.Description) ? string.Empty : selected.Description.Trim().ToUpperInvariant();
                ChkActive.IsChecked = selected.IsActive;

                // New product starts with serial tracking off (operator can enable while creating).
                ChkTrackSerialNumbers.IsChecked = false;
                ChkTrackSubSerialNumbers.IsChecked = false;
            }
            finally
            {
                _isInternalUpdate = false;
            }

            // Selects the copied product's category by name when it is active in the current
            // company. Otherwise LoadActiveCategoriesAsync falls back to the first category if
            // none is selected.
            await LoadActiveCategoriesAsync(selected.CategoryName).ConfigureAwait(true);
            // Clears the cache explicitly, because the copied prices were never calculated.
            _pricingCalculated = false;
            _lastPricingResult = null;
            // Also covers the case where the class radio was already checked and raised no event.
            // The message its InvalidatePricing call writes is then replaced by the load message.
            ApplyClassBehavior();
            StatusText.Text = "Existing item loaded. Enter pricing, then Calculate or Save.";
        }

        /// <summary>
        /// Validates the form, makes sure a current pricing result exists, and checks the SKU and
        /// barcode for clashes in the database. Only then does it fill Result and close with
        /// DialogResult true. Every failure leaves the dialog open with a status message and focus
        /// on the field concerned.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs _)
        {
            StatusText.Text = string.Empty;

            var sku = (TxtSku.Text ?? string.Empty).Trim();
            var name = (TxtName.Text ?? string.Empty).Trim();
            var selectedCategory = CmbCategory.SelectedItem as CategoryOption;
            var barcode = string.IsNullOrWhiteSpace(TxtBarcode.Text) ? null : TxtBarcode.Text.Trim();
            var description = string.IsNullOrWhiteSpace(TxtDescription.Text) ? null : TxtDescription.Text.Trim();
            var isActive = ChkActive.IsChecked == true;
            // Class 0 is description and 1 is stock; with neither radio checked the item counts as
            // stock.
            var productClass = RbClassDescription.IsChecked == true ? 0 : 1;
            var vatApplicable = RetailERP.Presentation.BackOffice.Services.ProductVatUiHelper.ResolveProductVatApplicable(ChkVatApplicable);
            // Serial flags count only for stock items, and sub-serials only when serials are on.
            // For example, a description item with both boxes ticked saves both as false.
            var trackSerialNumbers = productClass == 1 && ChkTrackSerialNumbers.IsChecked == true;
            var trackSubSerialNumbers = productClass == 1 && trackSerialNumbers && ChkTrackSubSerialNumbers.IsChecked == true;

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

            // Guid.Empty is rejected as well as an empty selection.
            if (selectedCategory is null || selectedCategory.Id == Guid.Empty)
            {
                StatusText.Text = "Category is required.";
                CmbCategory.Focus();
                return;
            }

            decimal? costExVat = null;
            decimal? costInclVat = null;
            decimal? markupPercent = null;
            var sellPriceOverridden = false;

            // A missing, failed or invalidated result triggers a silent recalculation from the
            // current boxes. If that fails, the calculator's message stays in StatusText and focus
            // moves to the Calculate button.
            if (!_pricingCalculated || _lastPricingResult is null || !_lastPricingResult.Success)
            {
                if (!TryCalculatePricing(showStatusOnSuccess: false) || _lastPricingResult is null || !_lastPricingResult.Success)
                {
                    if (string.IsNullOrWhiteSpace(StatusText.Text))
                    {
                        StatusText.Text = "Click Calculate Pricing before saving.";
                    }

                    BtnCalculatePricing.Focus();
                    return;
                }
            }

            {
                var result = _lastPricingResult!;

                decimal? sellExVat;
                decimal? sellInclVat;
                if (productClass == 0) // Descriptive/blind priced lines use one manual selling amount, no tax.
                {
                    sellExVat = result.SellExVat;
                    sellInclVat = result.SellInclVat;
                }
                else
                {
                    // Stock items also take cost, percent and the override flag from the result.
                    costExVat = result.CostExVat;
                    costInclVat = result.CostInclVat;
                    markupPercent = result.MarkupPercent;
                    sellExVat = result.SellExVat;
                    sellInclVat = result.SellInclVat;
                    sellPriceOverridden = result.SellPriceOverridden;
                }

                try
                {
                    // Values are stored uppercased, which matches the uppercased comparisons in
                    // ValidateBeforeCloseAsync.
                    var normalizedSku = sku.Trim().ToUpperInvariant();
                    var normalizedName = name.Trim().ToUpperInvariant();
                    var normalizedBarcode = string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim().ToUpperInvariant();
                    var normalizedDescription = string.IsNullOrWhiteSpace(description) ? null : description.Trim().ToUpperInvariant();

                    // The whole window is disabled while the database check runs, so the user
                    // cannot edit or save again meanwhile. The finally block re-enables it on
                    // every outcome.
                    IsEnabled = false;
                    StatusText.Text = "Validating product...";

                    // Throws InvalidOperationException when the SKU or barcode already exists.
                    // That skips building Result and lands in the first catch.
                    await ValidateBeforeCloseAsync(normalizedSku, normalizedBarcode).ConfigureAwait(true);

                    SelectedCategoryName = selectedCategory.Name;
                    // Cost and percent are forced to null for anything but stock, and
                    // SellPriceOverridden can be true only for stock.
                    Result = new CreateProductDto(
                        normalizedSku,
                        normalizedName,
                        selectedCategory.Id,
                        normalizedBarcode,
                        normalizedDescription,
                        isActive,
                        productClass,
                        vatApplicable,
                        productClass != 1 ? null : costExVat,
                        productClass != 1 ? null : costInclVat,
                        productClass != 1 ? null : markupPercent,
                        sellExVat,
                        sellInclVat,
                        SellPriceOverridden: productClass == 1 && sellPriceOverridden,
                        TrackSerialNumbers: trackSerialNumbers,
                        TrackSubSerialNumbers: trackSubSerialNumbers);

                    StatusText.Text = "Product ready to save.";

                    // Setting DialogResult to true ends the modal loop, and ShowDialog then
                    // returns true to the caller.
                    DialogResult = true;
                    Close();
                }
                catch (InvalidOperationException ex)
                {
                    StatusText.Text = ex.Message;
                    MessageBox.Show(ex.Message, "Save Product", MessageBoxButton.OK, MessageBoxImage.Warning);

                    // Focus goes to the field the message matches, testing in order and taking the
                    // first match. For example, "An item with code 'X' already exists." matches
                    // "item" and refocuses the SKU box. A message that matches nothing focuses the
                    // name box.
                    if (ex.Message.Contains("SKU", StringComparison.OrdinalIgnoreCase) ||
                        ex.Message.Contains("Item", StringComparison.OrdinalIgnoreCase) ||
                        ex.Message.Contains("code", StringComparison.OrdinalIgnoreCase))
                    {
                        TxtSku.Focus();
                        TxtSku.SelectAll();
                    }
                    else if (ex.Message.Contains("barcode", StringComparison.OrdinalIgnoreCase))
                    {
                        TxtBarcode.Focus();
                        TxtBarcode.SelectAll();
                    }
                    else
                    {
                        TxtName.Focus();
                        TxtName.SelectAll();
                    }
                }
                catch (Exception ex)
                {
                    // Any other error keeps the dialog open and shows the full exception text.
                    StatusText.Text = "Error preparing product.";
                    MessageBox.Show(ex.ToString(), "Save Product Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    IsEnabled = true;
                }
            }
        }

        private static decimal DecimalRound2(decimal value)
            => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

        private static decimal? ParseOptionalDecimal(string? text, string fieldName)
        {
            var raw = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var invariant))
            {
                return DecimalRound2(invariant);
            }

            if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.CurrentCulture, out var current))
            {
                return DecimalRound2(current);
            }

            throw new InvalidOperationException($"{fieldName} must be a valid number.");
        }

        private static string ResolveConnectionString()
            => RetailERP.Presentation.BackOffice.Services.BackOfficeConnection.Resolve(null);

        /// <summary>
        /// Loads active categories into the combo box and selects one. A given name is trimmed and
        /// matched ignoring case. With no match or no name, the first category is selected if
        /// nothing is. Errors are shown rather than thrown, so callers carry on.
        /// </summary>
        private async Task LoadActiveCategoriesAsync(string? selectName)
        {
            try
            {
                StatusText.Text = "Loading categories...";

                var list = await QueryActiveCategoriesAsync().ConfigureAwait(true);

                _allActiveCategories = list;

                CmbCategory.ItemsSource = _allActiveCategories;
                CmbCategory.DisplayMemberPath = nameof(CategoryOption.Name);
                CmbCategory.SelectedValuePath = nameof(CategoryOption.Id);

                // With no categories nothing can be selected, and Save_Click then stops on the
                // missing category.
                if (_allActiveCategories.Count == 0)
                {
                    CmbCategory.SelectedItem = null;
                    StatusText.Text = "No active categories found. Click Categories... to add one.";
                    return;
                }

                if (!string.IsNullOrWhiteSpace(selectName))
                {
                    // List names are already uppercased by QueryActiveCategoriesAsync, so a name
                    // like "tools " normalises to "TOOLS" and matches.
                    var normalized = selectName.Trim().ToUpperInvariant();
                    foreach (var item in _allActiveCategories)
                    {
                        if (string.Equals(item.Name, normalized, StringComparison.OrdinalIgnoreCase))
                        {
                            CmbCategory.SelectedItem = item;
                            StatusText.Text = "Category selected.";
                            return;
                        }
                    }
                }

                if (CmbCategory.SelectedItem is null && CmbCategory.Items.Count > 0)
                {
                    CmbCategory.SelectedIndex = 0;
                }

                if (CmbCategory.SelectedItem is null)
                {
                    StatusText.Text = "Select a category.";
                    return;
                }

                StatusText.Text = string.Empty;
            }
            catch (Exception ex)
            {
                StatusText.Text = "Error loading categories.";
                MessageBox.Show(ex.ToString(), "Categories Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads categories through the context's own connection with a parameterised query limited
        /// to the active company. It uses ConfigureAwait(false) because nothing here touches
        /// controls, and callers await with ConfigureAwait(true) before updating the UI.
        /// </summary>
        private static async Task<List<CategoryOption>> QueryActiveCategoriesAsync()
        {
            var cs = ResolveConnectionString();

            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(cs)
                .Options;

            await using var db = new RetailErpDbContext(options);

            var conn = db.Database.GetDbConnection();
            // A raw command needs an open connection, so it is opened only when it is not open
            // already.
            if (conn.State != System.Data.ConnectionState.Open)
            {
                await conn.OpenAsync().ConfigureAwait(false);
            }

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
SELECT Id, Name
FROM ProductCategories
WHERE IsActive = 1 AND CompanyId = @CompanyId
ORDER BY Name ASC;
";
            cmd.CommandType = System.Data.CommandType.Text;
            var pCompany = cmd.CreateParameter(); pCompany.ParameterName = "@CompanyId"; pCompany.Value = RetailERP.Application.Companies.CompanySession.ActiveCompanyId; cmd.Parameters.Add(pCompany);

            var list = new List<CategoryOption>();
            await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var id = reader.GetGuid(0);
                var name = reader.GetString(1);
                // Names are trimmed and uppercased and blank names are skipped, so the list never
                // shows an empty entry.
                var normalized = string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim().ToUpperInvariant();

                if (normalized.Length == 0)
                {
                    continue;
                }

                list.Add(new CategoryOption(id, normalized));
            }

            // Keeps the first row per Id and re-sorts by ordinal order ignoring case, because the
            // SQL ordering used the names before normalisation.
            return list
                .GroupBy(x => x.Id)
                .Select(g => g.First())
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Checks that no product already uses the SKU or barcode by comparing uppercase forms in
        /// the query, so an existing "abc-1" blocks "ABC-1". A clash is thrown as
        /// InvalidOperationException with a user-facing message, which Save_Click shows and also
        /// uses to pick the focus. Reads use AsNoTracking because nothing is changed.
        /// </summary>
        private static async Task ValidateBeforeCloseAsync(string normalizedSku, string? normalizedBarcode)
        {
            var cs = ResolveConnectionString();

            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(cs)
                .Options;

            await using var db = new RetailErpDbContext(options);

            if (string.IsNullOrWhiteSpace(normalizedSku))
            {
                throw new InvalidOperationException("Item is required.");
            }

            var skuExists = await db.Products
                .AsNoTracking()
                .AnyAsync(p => p.Sku != null && p.Sku.ToUpper() == normalizedSku)
                .ConfigureAwait(false);

            if (skuExists)
            {
                throw new InvalidOperationException($"An item with code '{normalizedSku}' already exists.");
            }

            // A blank barcode skips the check, so any number of products may have no barcode.
            if (!string.IsNullOrWhiteSpace(normalizedBarcode))
            {
                var barcodeExists = await db.Products
                    .AsNoTracking()
                    .AnyAsync(p => p.Barcode != null && p.Barcode.ToUpper() == normalizedBarcode)
                    .ConfigureAwait(false);

                if (barcodeExists)
                {
                    throw new InvalidOperationException($"A product with barcode '{normalizedBarcode}' already exists.");
                }
            }
        }

        // ---------------------------
        // Find Existing Product Dialog (embedded, no new file)
        // ---------------------------
        private sealed class ExistingProductSearchDialog : Window
        {
            /// <summary>
            /// Window built entirely in code: a search box and Load button at the top, OK and
            /// Cancel at the bottom, and a read-only grid filling the rest. Rows load into _all and
            /// are filtered in memory as the user types, and the chosen row is exposed through
            /// SelectedProduct.
            /// </summary>
            private readonly TextBox _txtSearch;
            private readonly DataGrid _grid;
            private readonly Button _btnOk;

            /// <summary>
            /// Set by AcceptCurrent only when a row is selected, and stays null on cancel.
            /// </summary>
            public ExistingProductSearchResult? SelectedProduct { get; private set; }

            /// <summary>
            /// Full loaded list; filtering works on it without querying again.
            /// </summary>
            private List<ExistingProductSearchResult> _all = new();

            public ExistingProductSearchDialog()
            {
                Title = "Find Existing Item";
                Width = 980;
                Height = 560;
                ResizeMode = ResizeMode.CanResizeWithGrip;
                Background = System.Windows.Media.Brushes.White;
                ShowInTaskbar = false;

                var root = new DockPanel
                {
                    LastChildFill = true,
                    Margin = new Thickness(10)
                };
                Content = root;

                var top = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
                DockPanel.SetDock(top, Dock.Top);
                root.Children.Add(top);

                top.Children.Add(new TextBlock { Text = "Search:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });

                _txtSearch = new TextBox { Width = 420, Height = 26 };
                top.Children.Add(_txtSearch);

                var btnLoad = new Button { Content = "Load", Width = 90, Height = 26, Margin = new Thickness(8, 0, 0, 0) };
                // Reloads the product list from the database and reapplies the current search
                // text.
                btnLoad.Click += async (_, _) => await LoadAsync();
                top.Children.Add(btnLoad);

                _grid = new DataGrid
                {
                    AutoGenerateColumns = true,
                    CanUserAddRows = false,
                    CanUserDeleteRows = false,
                    IsReadOnly = true
                };
                // Double-clicking accepts the selected row, the same as OK.
                _grid.MouseDoubleClick += (_, _) => AcceptCurrent();

                var bottom = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
                DockPanel.SetDock(bottom, Dock.Bottom);
                root.Children.Add(bottom);
                // The grid is added after the docked top and bottom panels. As the last child with
                // LastChildFill, it takes the remaining space.
                root.Children.Add(_grid);

                _btnOk = new Button { Content = "OK", Width = 90, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
                _btnOk.Click += (_, _) => AcceptCurrent();
                bottom.Children.Add(_btnOk);

                var btnCancel = new Button { Content = "Cancel", Width = 90, Height = 28 };
                btnCancel.Click += (_, _) =>
                {
                    DialogResult = false;
                    Close();
                };
                bottom.Children.Add(btnCancel);

                // Search events are hooked only once the window has loaded. The products then load
                // and the search box gets focus.
                Loaded += async (_, _) =>
                {
                    _txtSearch.TextChanged += (_, _) => ApplyFilter();
                    _txtSearch.KeyDown += (_, e) =>
                    {
                        if (e.Key == System.Windows.Input.Key.Enter)
                        {
                            // Enter is marked handled so the key goes no further; filtering also
                            // runs on every text change.
                            e.Handled = true;
                            ApplyFilter();
                        }
                    };

                    await LoadAsync().ConfigureAwait(true);
                    _txtSearch.Focus();
                    _txtSearch.SelectAll();
                };
            }

            /// <summary>
            /// OK stays disabled while rows load, so a half-loaded grid cannot be accepted. The
            /// current search text is then applied to the fresh list.
            /// </summary>
            private async Task LoadAsync()
            {
                _btnOk.IsEnabled = false;

                _grid.ItemsSource = null;
                var list = await QueryProductsAsync().ConfigureAwait(true);
                _all = list;
                _grid.ItemsSource = _all;

                ApplyFilter();
                _btnOk.IsEnabled = true;
            }

            /// <summary>
            /// Matches the term as a substring, ignoring case, across SKU, name, category, barcode
            /// and description. For example, "ham" matches a product named "CLAW HAMMER". A blank
            /// term shows every loaded row.
            /// </summary>
            private void ApplyFilter()
            {
                var term = (_txtSearch.Text ?? string.Empty).Trim();
                if (term.Length == 0)
                {
                    _grid.ItemsSource = _all;
                    return;
                }

                var filtered = _all
                    .Where(p =>
                        Contains(p.Sku, term) ||
                        Contains(p.Name, term) ||
                        Contains(p.CategoryName, term) ||
                        Contains(p.Barcode, term) ||
                        Contains(p.Description, term))
                    .ToList();

                _grid.ItemsSource = filtered;
            }

            /// <summary>
            /// Null or blank values never match.
            /// </summary>
            private static bool Contains(string? value, string term)
                => !string.IsNullOrWhiteSpace(value) && value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;

            /// <summary>
            /// Does nothing without a selected row, so the dialog stays open.
            /// </summary>
            private void AcceptCurrent()
            {
                SelectedProduct = _grid.SelectedItem as ExistingProductSearchResult;
                if (SelectedProduct is null)
                {
                    return;
                }

                DialogResult = true;
                Close();
            }

            /// <summary>
            /// Reads at most 5000 products ordered by SKU, so products past that limit cannot be
            /// found by the in-memory filter. Unit price takes the VAT-inclusive selling price,
            /// then the exclusive one, then Price, then 0. For example, a null inclusive price with
            /// an exclusive price of 100 gives 100. A missing class reads as 1, stock.
            /// </summary>
            private static async Task<List<ExistingProductSearchResult>> QueryProductsAsync()
            {
                var cs = ResolveConnectionString();

                var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                    .UseBooks(cs)
                    .Options;

                await using var db = new RetailErpDbContext(options);

                var conn = db.Database.GetDbConnection();
                if (conn.State != System.Data.ConnectionState.Open)
                {
                    await conn.OpenAsync().ConfigureAwait(false);
                }

                await using var cmd = conn.CreateCommand();

                // The reader below uses column positions 0 to 8, so any change to this column
                // order must be mirrored there.
                cmd.CommandText = @"
SELECT
    p.Id,
    p.Sku,
    p.Name,
    IFNULL(pc.Name, '') AS CategoryName,
    p.Barcode,
    IFNULL(p.SellInclVat, IFNULL(p.SellExVat, IFNULL(p.Price, 0))) AS UnitPrice,
    p.Description,
    p.IsActive,
    IFNULL(p.Class, 1) AS ProductClass
FROM Products p
LEFT JOIN ProductCategories pc
    ON pc.Id = p.CategoryId
ORDER BY p.Sku ASC
LIMIT 5000;
";
                cmd.CommandType = System.Data.CommandType.Text;

                var list = new List<ExistingProductSearchResult>();

                await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    // Nulls become empty text, null, 0, false or class 1, so every record has
                    // usable values.
                    list.Add(new ExistingProductSearchResult(
                        Id: reader.GetGuid(0),
                        Sku: reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                        Name: reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                        CategoryName: reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                        Barcode: reader.IsDBNull(4) ? null : reader.GetString(4),
                        UnitPrice: reader.IsDBNull(5) ? 0m : reader.GetDecimal(5),
                        Description: reader.IsDBNull(6) ? null : reader.GetString(6),
                        IsActive: !reader.IsDBNull(7) && reader.GetBoolean(7),
                        Class: reader.IsDBNull(8) ? 1 : reader.GetInt32(8)));
                }

                return list;
            }
        }
    }
}
