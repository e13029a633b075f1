/*
 * Dialog for entering a purchase order. Once loaded, it fetches products and keeps the active
 * ones, sorted by SKU, as the line choices, then adds a first blank line. Each PoLineRow finds its
 * product through a delegate over that list, and every property change on a row updates the total
 * shown. Save commits pending grid edits, keeps only lines with a SKU and a positive quantity,
 * checks the header fields and calls CreatePurchaseOrder.ExecuteAsync. Only a successful call sets
 * the dialog result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.UseCases.Purchasing;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing
{
    public partial class CreatePurchaseOrderDialog : Window
    {
        private readonly IProductRepository _products;
        private readonly CreatePurchaseOrder _createPurchaseOrder;
        private readonly ObservableCollection<PoLineRow> _lines = new();
        /// <summary>
        /// Replaced wholesale once loading finishes. Rows look it up through a lambda that reads
        /// this field on each call, so they always see the current list.
        /// </summary>
        private List<ProductItem> _productItems = new();

        public CreatePurchaseOrderDialog(IProductRepository products, CreatePurchaseOrder createPurchaseOrder)
        {
            _products = products ?? throw new ArgumentNullException(nameof(products));
            _createPurchaseOrder = createPurchaseOrder ?? throw new ArgumentNullException(nameof(createPurchaseOrder));

            InitializeComponent();
            DpOrderDate.SelectedDate = DateTime.Today;
            GridLines.ItemsSource = _lines;
            // The load runs once the window is shown. LoadProductsAsync catches its own
            // exceptions, so the async lambda does not fail unhandled.
            Loaded += async (_, _) => await LoadProductsAsync();
        }

        private async Task LoadProductsAsync()
        {
            try
            {
                // ConfigureAwait(true) brings the continuation back to the UI thread, which the
                // control updates below need.
                var products = await _products.GetAllAsync(CancellationToken.None).ConfigureAwait(true);
                // A product with no cost is offered at zero cost.
                _productItems = products
                    .Where(p => p.IsActive)
                    .OrderBy(p => p.Sku)
                    .Select(p => new ProductItem(p.Sku, p.Name, p.CostExVat ?? 0m))
                    .ToList();
                ColProduct.ItemsSource = _productItems;
                // The first line is added only after the product list is set, so its product
                // column already has choices.
                AddLine();
                TxtPoNumber.Focus();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Create Purchase Order", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AddLine()
        {
            // The row gets a resolver rather than the list itself, so a product chosen in the grid
            // can fill in its cost.
            var row = new PoLineRow(sku => _productItems.FirstOrDefault(p => p.Sku == sku));
            // Any property change on the row, even Notes, recalculates the whole order total.
            row.PropertyChanged += (_, _) => RecalculateTotal();
            _lines.Add(row);
        }

        private void RecalculateTotal()
        {
            TxtTotal.Text = _lines.Sum(l => l.LineTotal).ToString("N2");
        }

        private void BtnAddLine_Click(object sender, RoutedEventArgs e) => AddLine();

        private void BtnRemoveLine_Click(object sender, RoutedEventArgs e)
        {
            // Only acts when a real line is selected; with no selection, nothing happens.
            if (GridLines.SelectedItem is PoLineRow row)
            {
                _lines.Remove(row);
                RecalculateTotal();
            }
        }

        private void BtnSelectSupplier_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SupplierSearchDialog { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // An empty supplier id counts as no choice. Only the supplier code is kept and sent on
            // save.
            if (dlg.ShowDialog() == true && dlg.SelectedSupplierId != Guid.Empty)
                TxtSupplierCode.Text = dlg.SelectedSupplierCode ?? string.Empty;
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // The first call ends the cell edit and the second ends the row edit, so values still
            // in the editor reach the PoLineRow objects before they are read.
            GridLines.CommitEdit();
            GridLines.CommitEdit();

            var poNumber = (TxtPoNumber.Text ?? string.Empty).Trim();
            var supplierCode = (TxtSupplierCode.Text ?? string.Empty).Trim();
            // Lines without a product or with zero quantity are dropped without a message. The
            // Quantity setter has already turned negatives into zero.
            var lines = _lines
                .Where(l => !string.IsNullOrWhiteSpace(l.ProductSku) && l.Quantity > 0m)
                .Select(l => new CreatePurchaseOrder.Line(l.ProductSku!, l.Quantity, l.UnitCost, string.IsNullOrWhiteSpace(l.Notes) ? null : l.Notes.Trim()))
                .ToList();

            // Header fields are checked before lines, so with both missing only this message
            // shows.
            if (poNumber.Length == 0 || supplierCode.Length == 0)
            {
                MessageBox.Show(this, "Enter the PO number and supplier.", "Create Purchase Order", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (lines.Count == 0)
            {
                MessageBox.Show(this, "Enter at least one line with a product and quantity.", "Create Purchase Order", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabled while the save is awaited to stop a second click from submitting twice;
            // finally turns it back on whether the call succeeds or fails.
            BtnSave.IsEnabled = false;
            try
            {
                // The picked calendar date, or today's if none, is labelled UTC without
                // conversion, so the date saved is the day shown on screen.
                var orderDate = DateTime.SpecifyKind((DpOrderDate.SelectedDate ?? DateTime.Today).Date, DateTimeKind.Utc);
                var notes = string.IsNullOrWhiteSpace(TxtNotes.Text) ? null : TxtNotes.Text.Trim();
                await _createPurchaseOrder.ExecuteAsync(poNumber, supplierCode, orderDate, notes, lines).ConfigureAwait(true);
                // On an exception this line is skipped, so the dialog stays open with its data for
                // another try.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Create Purchase Order", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnSave.IsEnabled = true;
            }
        }

        private sealed record ProductItem(string Sku, string Name, decimal CostExVat)
        {
            /// <summary>
            /// Combines SKU and name, e.g. a SKU of A1 and a name of Tape give "A1 - Tape".
            /// </summary>
            public string Display => $"{Sku} - {Name}";
        }

        private sealed class PoLineRow : INotifyPropertyChanged
        {
            private readonly Func<string?, ProductItem?> _resolveProduct;
            private string? _productSku;
            /// <summary>
            /// A new line starts at quantity 1 and cost 0, so choosing a product alone is enough
            /// for it to pass the save filter.
            /// </summary>
            private decimal _quantity = 1m;
            private decimal _unitCost;
            private string? _notes;

            public PoLineRow(Func<string?, ProductItem?> resolveProduct)
            {
                _resolveProduct = resolveProduct;
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            public string? ProductSku
            {
                get => _productSku;
                set
                {
                    // The product's cost is copied in only while UnitCost is zero. Picking product
                    // A at 10 sets the cost to 10, but then switching to B at 12 keeps 10, and a
                    // cost typed before picking is kept.
                    _productSku = value;
                    OnPropertyChanged();
                    var product = _resolveProduct(value);
                    if (product is not null && UnitCost == 0m)
                        UnitCost = product.CostExVat;
                }
            }

            public decimal Quantity
            {
                get => _quantity;
                // Negatives are clamped to zero. LineTotal is announced too, so each change raises
                // two events and the total is recalculated twice.
                set { _quantity = value < 0m ? 0m : value; OnPropertyChanged(); OnPropertyChanged(nameof(LineTotal)); }
            }

            public decimal UnitCost
            {
                get => _unitCost;
                set { _unitCost = value < 0m ? 0m : value; OnPropertyChanged(); OnPropertyChanged(nameof(LineTotal)); }
            }

            public string? Notes
            {
                get => _notes;
                set { _notes = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// Computed on each read from the current quantity and cost; it has no backing field.
            /// </summary>
            public decimal LineTotal => Quantity * UnitCost;

            /// <summary>
            /// CallerMemberName fills in the calling property's name when no name is passed.
            /// </summary>
            private void OnPropertyChanged([CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
