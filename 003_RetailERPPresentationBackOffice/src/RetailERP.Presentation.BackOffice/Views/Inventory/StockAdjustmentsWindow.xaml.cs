/*
 * Lets a permitted user pick a product, see its summed stock on hand and its latest movements,
 * enter a signed quantity change with a reason and optional reference, and post it as a stock
 * movement. The constructor checks permission before filling the reason list, and on denial the
 * window closes once it has loaded. Choosing a product runs the search dialog and then
 * LoadProductAsync, which reloads stock and history; typing in the quantity box recomputes the
 * projected new stock. Posting validates the input, warns on a negative result, asks for
 * confirmation, sends a StockMovementDto to AddStockMovement, then reloads the product so the
 * shown stock reflects the repository.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Inventory;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Inventory;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Views.Sales;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice.Views.Inventory
{
    /// <summary>
    /// Stock Adjustments Window
    /// Usage: new StockAdjustmentsWindow(inventoryRepository, addStockMovement).ShowDialog();
    /// or: new StockAdjustmentsWindow(inventoryRepository, addStockMovement).Show();
    /// </summary>
    public partial class StockAdjustmentsWindow : Window
    {
        private readonly IInventoryRepository _inventoryRepository;
        private readonly AddStockMovement _addStockMovement;

        /// <summary>
        /// Guid.Empty means no product is chosen yet; BtnPost_Click refuses to post in that state.
        /// </summary>
        private Guid _selectedProductId = Guid.Empty;
        private string _selectedProductName = string.Empty;
        /// <summary>
        /// Sum of QuantityOnHand over every stock row returned for the selected product; the
        /// projected new stock and the confirmation text are computed from it.
        /// </summary>
        private decimal _currentStockOnHand = 0;

        // --- Predefined reason codes ---
        private static readonly string[] ReasonCodes = new[]
        {
            "Stock Count Correction",
            "Damaged / Write-Off",
            "Theft / Shrinkage",
            "Found Stock",
            "System Error Correction",
            "Opening Stock Entry",
            "Other"
        };

        public StockAdjustmentsWindow(
            IInventoryRepository inventoryRepository,
            AddStockMovement addStockMovement)
        {
            _inventoryRepository = inventoryRepository ?? throw new ArgumentNullException(nameof(inventoryRepository));
            _addStockMovement = addStockMovement ?? throw new ArgumentNullException(nameof(addStockMovement));

            InitializeComponent();

            // Permission check
            if (!EnsurePermission())
            {
                // Closing is deferred to the Loaded event, and the return skips filling the reason
                // list for a window that will not be used.
                Loaded += (s, e) => Close();
                return;
            }

            // Populate reason codes
            foreach (var code in ReasonCodes)
                CboReason.Items.Add(code);
            // Preselects the first reason so a post always has a reason string unless the
            // selection is cleared.
            CboReason.SelectedIndex = 0;

            // No product is loaded yet and the quantity box is empty, so this blanks the projected
            // stock.
            UpdateCalculatedFields();
        }

        // ---------------------------------------------------------------- Permission
        private bool EnsurePermission()
        {
            // Any exception while resolving the evaluator or checking the permission falls through
            // to the denial message, the same as a refusal.
            try
            {
                // The evaluator comes from a fresh DI scope that is disposed when this method
                // returns.
                using var scope = global::RetailERP.Presentation.BackOffice.App.Services.CreateScope();
                var evaluator = scope.ServiceProvider.GetRequiredService<PermissionEvaluator>();
                var current = CurrentUserSession.Current;
                if (evaluator.Can(current, "inventory.stock_adjustment"))
                    return true;
            }
            catch { }

            MessageBox.Show(
                "You do not have permission to access Stock Adjustments.",
                "Stock Adjustments",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        // ---------------------------------------------------------------- Product selection
        private async void BtnSelectProduct_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reuse the existing ProductSearchDialog from the Sales folder
                var dlg = new ProductSearchDialog(null, false)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                var ok = dlg.ShowDialog();
                // A cancelled dialog or an empty id leaves the current selection and grid
                // untouched.
                if (ok != true || dlg.SelectedProductId == Guid.Empty)
                    return;

                var id = dlg.SelectedProductId;
                // The display name is "SKU — Name", or the SKU alone when the name is blank.
                var name = string.IsNullOrWhiteSpace(dlg.SelectedName)
                    ? dlg.SelectedSku
                    : $"{dlg.SelectedSku} — {dlg.SelectedName}";

                await LoadProductAsync(id, name);
            }
            catch (Exception ex)
            {
                // Errors from loading stock surface here with only their message; history errors
                // are caught inside LoadMovementHistoryAsync.
                MessageBox.Show(this, ex.Message, "Select Product",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task LoadProductAsync(Guid productId, string productName)
        {
            // The selection is stored before any await, so a post made during loading uses this
            // product but may still use the previous stock figure.
            _selectedProductId = productId;
            _selectedProductName = productName;

            TxtProductSearch.Text = productName;
            TxtAdjustmentQty.Text = string.Empty;
            TxtReference.Text = string.Empty;

            // Load current stock on hand
            var stock = await _inventoryRepository
                .GetStockForProductAsync(productId)
                .ConfigureAwait(true);

            // Rows of 5 and 3 give 8; an empty result gives 0.
            _currentStockOnHand = stock.Sum(s => s.QuantityOnHand);
            // The "0.####" format shows at most four decimals without trailing zeros, so 8.50
            // becomes "8.5".
            TxtCurrentStock.Text = _currentStockOnHand.ToString("0.####", CultureInfo.InvariantCulture);

            UpdateCalculatedFields();

            // Load recent movement history for this product
            await LoadMovementHistoryAsync(productId);
        }

        private async Task LoadMovementHistoryAsync(Guid productId)
        {
            try
            {
                var movements = await _inventoryRepository
                    .GetStockMovementsAsync(productId, null, null, 0, 50)
                    .ConfigureAwait(true);

                // Newest movements are listed first. A delta of 2.5 shows as "+2.5", -3 as "-3",
                // and zero as "+0".
                GridMovements.ItemsSource = movements
                    .OrderByDescending(m => m.MovedUtc)
                    .Select(m => new MovementRow
                    {
                        MovedLocalText = m.MovedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                        QuantityDeltaText = m.QuantityDelta >= 0
                            ? $"+{m.QuantityDelta:0.####}"
                            : m.QuantityDelta.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                        Reason = m.Reason,
                        Reference = m.Reference
                    })
                    .ToList();
            }
            catch
            {
                // A failed history load empties the grid instead of failing the whole product
                // selection.
                GridMovements.ItemsSource = null;
            }
        }

        // ---------------------------------------------------------------- Calculated fields
        private sealed class MovementRow
        {
            /// <summary>
            /// Rows carry preformatted text, so the grid shows local times and signed deltas
            /// directly.
            /// </summary>
            public string MovedLocalText { get; init; } = string.Empty;
            public string QuantityDeltaText { get; init; } = string.Empty;
            public string Reason { get; init; } = string.Empty;
            public string? Reference { get; init; }
        }

        private void TxtAdjustmentQty_TextChanged(object sender, TextChangedEventArgs e)
            => UpdateCalculatedFields();

        private void UpdateCalculatedFields()
        {
            // Returns early while the projection box is not yet assigned, for example if a text
            // change fires before the named elements exist.
            if (TxtNewStock is null) return;

            if (TryParseQty(out decimal delta))
            {
                // With current stock 8 and a delta of -10 the result is -2, which is shown in dark
                // red.
                var newStock = _currentStockOnHand + delta;
                TxtNewStock.Text = newStock.ToString("0.####", CultureInfo.InvariantCulture);

                // Colour warning if going negative
                TxtNewStock.Foreground = newStock < 0
                    ? System.Windows.Media.Brushes.DarkRed
                    : System.Windows.Media.Brushes.Black;
            }
            else
            {
                // Blank or unparseable input clears the projection instead of showing a stale
                // value.
                TxtNewStock.Text = string.Empty;
                TxtNewStock.Foreground = System.Windows.Media.Brushes.Black;
            }
        }

        private bool TryParseQty(out decimal delta)
        {
            delta = 0m;
            var raw = TxtAdjustmentQty?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            // Parsing uses the invariant culture and NumberStyles.Number, so a leading sign, "."
            // as the decimal point and "," as the thousands separator are accepted: "-1,000.5"
            // gives -1000.5.
            return decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out delta);
        }

        // ---------------------------------------------------------------- Post
        private async void BtnPost_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validation
                if (_selectedProductId == Guid.Empty)
                {
                    MessageBox.Show(this,
                        "Please select a product before posting.",
                        "Stock Adjustments",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A zero change such as "0" or "0.00" is rejected as well as unparseable text.
                if (!TryParseQty(out decimal delta) || delta == 0)
                {
                    MessageBox.Show(this,
                        "Please enter a valid non-zero adjustment quantity.",
                        "Stock Adjustments",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Falls back to "Other" if nothing is selected.
                var selectedReason = CboReason.SelectedItem as string ?? "Other";
                var reference = TxtReference.Text?.Trim();

                // Warn if going negative
                var newQty = _currentStockOnHand + delta;
                // Negative resulting stock is allowed, but only after the user answers Yes.
                if (newQty < 0)
                {
                    var warn = MessageBox.Show(this,
                        $"This adjustment will result in negative stock ({newQty:0.####}).\n\nDo you want to proceed?",
                        "Negative Stock Warning",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (warn != MessageBoxResult.Yes) return;
                }

                var confirm = MessageBox.Show(this,
                    $"Post stock adjustment of {(delta >= 0 ? "+" : "")}{delta:0.####} for:\n{_selectedProductName}\n\n" +
                    $"Reason: {selectedReason}\n\n" +
                    $"Current: {_currentStockOnHand:0.####}  →  New: {newQty:0.####}",
                    "Confirm Stock Adjustment",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;

                // The button is disabled while the post is awaited, so a second click cannot post
                // twice; the finally block re-enables it on every exit path.
                BtnPost.IsEnabled = false;

                // Each post gets a new id and a UTC timestamp taken now, and a blank reference is
                // stored as null.
                var dto = new StockMovementDto(
                    Id: Guid.NewGuid(),
                    ProductId: _selectedProductId,
                    QuantityDelta: delta,
                    MovedUtc: DateTime.UtcNow,
                    Reason: selectedReason,
                    Reference: string.IsNullOrWhiteSpace(reference) ? null : reference)
                {
                    CreatedBy = CurrentUserSession.Current.UserName
                };

                await _addStockMovement.ExecuteAsync(dto).ConfigureAwait(true);

                // The new quantity in this message comes from the stock loaded before posting; the
                // reload below reads the repository again.
                MessageBox.Show(this,
                    $"Stock adjustment posted successfully.\n\nNew stock on hand: {newQty:0.####}",
                    "Stock Adjustments",
                    MessageBoxButton.OK, MessageBoxImage.Information);

                // Refresh product stock display + movement history
                await LoadProductAsync(_selectedProductId, _selectedProductName);

                // Reset adjustment fields for next entry
                TxtAdjustmentQty.Text = string.Empty;
                TxtReference.Text = string.Empty;
                // The reason goes back to the first entry, matching the constructor's default.
                CboReason.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // Posting errors show the full exception text including the stack trace, unlike
                // product selection, which shows only the message.
                MessageBox.Show(this, ex.ToString(), "Stock Adjustments",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnPost.IsEnabled = true;
            }
        }

        // ---------------------------------------------------------------- Close
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
