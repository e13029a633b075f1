/*
 * Drives line entry and header lookups for the receive purchase order dialog. On grid navigation
 * the pending edits are committed and the item-number cell is checked. A typed SKU is resolved
 * through the shared lookup dictionaries, or the user is sent through lookup, search or
 * quick-create dialogs. Applying a product fills the row's costs according to VAT registration and
 * refreshes the footer total. The grid works on shared state: the _lines collection, the Products
 * list with its two dictionaries (_productLookup by Id, _productLookupBySku), and the
 * _gridNavigationBusy flag. The header side looks up suppliers from the account box and picks a
 * purchase order through a factory found by reflection on the running Application, then imports
 * it.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Inventory;
using RetailERP.Application.Dtos.Products;
using RetailERP.Application.UseCases.Inventory;
using RetailERP.Application.UseCases.Products;
using RetailERP.Domain.Enums;
using RetailERP.Infrastructure.Persistence;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetailERP.Presentation.BackOffice.Services;
using RetailERP.Presentation.BackOffice.Views;
using RetailERP.Presentation.BackOffice.Views.MasterData;
using RetailERP.Presentation.BackOffice.Views.Sales;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing
{
    public partial class ReceivePurchaseOrderDialog : Window
    {
        /// <summary>
        /// Commits any pending edit, reads the current cell and validates the item number on
        /// Forward or Backward moves. It then asks TransactionGridNavigationHelper for the target
        /// cell, passing EnsureRowExists so the helper can grow the list, and moves focus there.
        /// </summary>
        private async Task CommitAndNavigateAsync(GridNavDirection direction)
        {
            // Guard: only allow one navigation at a time.
            if (_gridNavigationBusy)
                return;

            // The flag is set before the first await, so key events that arrive while dialogs or
            // dispatcher calls are pending return early instead of navigating twice.
            _gridNavigationBusy = true;

            try
            {
                // Commit on the UI thread.
                await Dispatcher.InvokeAsync(() =>
                {
                    // The cell is committed before the row so the typed value reaches the bound
                    // LineRow before _lines is read below.
                    grdLines.CommitEdit(DataGridEditingUnit.Cell, true);
                    grdLines.CommitEdit(DataGridEditingUnit.Row, true);
                });

                // Read grid state on the UI thread.
                var (currentColumnIndex, currentRowIndex) = await Dispatcher.InvokeAsync(() =>
                {
                    // Both IndexOf calls return -1 when there is no current column or the current
                    // item is not in Items; such values are clamped to 0 below.
                    var colIndex = grdLines.Columns.IndexOf(grdLines.CurrentCell.Column);
                    var rowIdx = grdLines.Items.IndexOf(grdLines.CurrentItem);
                    return (colIndex, rowIdx);
                });

                // Clamping sends an unknown position to the first row and first column instead of
                // a negative index.
                if (currentRowIndex < 0) currentRowIndex = 0;
                if (currentColumnIndex < 0) currentColumnIndex = 0;

                // Item number validation — dialogs must run on the UI thread.
                if ((direction == GridNavDirection.Forward || direction == GridNavDirection.Backward)
                    && currentRowIndex >= 0 && currentRowIndex < _lines.Count)
                {
                    // Indexes _lines with the grid's item index, so this relies on the grid's
                    // Items order matching _lines.
                    var currentRow = _lines[currentRowIndex];

                    // Column 0 is the item-number column. A blank code is not validated, so the
                    // user can still move off an empty row.
                    if (currentColumnIndex == 0)
                    {
                        var code = (currentRow.ItemNumber ?? string.Empty).Trim().ToUpperInvariant();
                        if (!string.IsNullOrWhiteSpace(code))
                        {
                            // The false argument leaves focus handling to the navigation helper
                            // after a successful resolve. A false result means no product ended up
                            // on the row, so navigation is cancelled.
                            var resolvedOrOpenedSearch = await ResolveProductForRowAsync(currentRow, code, false).ConfigureAwait(true);
                            if (!resolvedOrOpenedSearch)
                            {
                                MoveFocusBackToItemCell(currentRow);
                                return;
                            }
                        }
                    }
                    else if (currentColumnIndex > 0 && currentRow.ProductId == Guid.Empty)
                    {
                        // Any column other than the item column is blocked while the row has no
                        // product. For example, tabbing out of the quantity cell on a row whose
                        // ProductId is Guid.Empty shows this warning and returns focus to column
                        // 0.
                        MessageBox.Show(this, "This line cannot continue until a valid item number has been selected.", "GRV Line Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                        MoveFocusBackToItemCell(currentRow);
                        return;
                    }
                }

                // Calculate the next position using the shared grid helper.
                var (targetRowIndex, targetColumnIndex) =
                    TransactionGridNavigationHelper.CalculateNextPosition(grdLines, currentRowIndex, currentColumnIndex, direction, EnsureRowExists);

                // Move focus to the new cell using the shared grid helper.
                MoveToCell(targetRowIndex, targetColumnIndex);
            }
            finally
            {
                // The flag is cleared in finally so an early return or an exception never leaves
                // navigation locked.
                _gridNavigationBusy = false;
            }
        }

        /// <summary>
        /// Shortcut used where a plain "commit and go to the next cell" is wanted.
        /// </summary>
        private Task CommitAndMoveNextCellAsync()
        {
            return CommitAndNavigateAsync(GridNavDirection.Forward);
        }

        /// <summary>
        /// Targets the grid's current LineRow. When there is none it falls back to the first row,
        /// creating it if the list is empty, so the search always has a row to fill.
        /// </summary>
        private async Task OpenProductSearchForCurrentRowAsync()
        {
            // If the user is currently editing a real row, operate on that row.
            // Otherwise default to the first row.
            if (grdLines.CurrentItem is LineRow currentRow)
            {
                await OpenProductSearchForRowAsync(currentRow).ConfigureAwait(true);
                return;
            }

            if (_lines.Count == 0)
                _lines.Add(CreateLineRow());

            await OpenProductSearchForRowAsync(_lines[0]).ConfigureAwait(true);
        }

        /// <summary>
        /// Same row choice as the plain search, but opens ProductSearchDialog in group-browse mode
        /// by passing true as the third argument.
        /// </summary>
        private async Task OpenProductGroupSearchForCurrentRowAsync()
        {
            if (grdLines.CurrentItem is LineRow currentRow)
            {
                await OpenProductSearchForRowAsync(currentRow, false, true).ConfigureAwait(true);
                return;
            }

            if (_lines.Count == 0)
                _lines.Add(CreateLineRow());

            await OpenProductSearchForRowAsync(_lines[0], false, true).ConfigureAwait(true);
        }

        /// <summary>
        /// Seeds the search with the row's item number, or with Gr when the item number is blank.
        /// With openCreateDirectly it skips the search and runs quick-create instead. Every exit
        /// path puts focus either on the quantity cell (product applied) or back on the item cell.
        /// </summary>
        private async Task OpenProductSearchForRowAsync(LineRow row, bool openCreateDirectly = false, bool groupBrowse = false)
        {
            try
            {
                var dialog = new ProductSearchDialog(!string.IsNullOrWhiteSpace(row.ItemNumber) ? row.ItemNumber : row.Gr, groupBrowse)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                if (openCreateDirectly)
                {
                    // Go straight to the quick-create product dialog.
                    var createDlg = new CreateProductDialog
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };

                    // Counts as created only when the dialog returned OK and produced a Result.
                    var created = createDlg.ShowDialog() == true && createDlg.Result is not null;

                    if (created)
                    {
                        try
                        {
                            var dto = createDlg.Result!;
                            // A fresh DI scope per save, so the use case and its scoped services
                            // are disposed after this product is saved.
                            using var scope = App.Services.CreateScope();
                            var useCase = scope.ServiceProvider.GetRequiredService<CreateProductUseCase>();
                            await useCase.ExecuteAsync(dto, CancellationToken.None).ConfigureAwait(true);

                            // Reloads every product and rebuilds Products from the active ones.
                            // The default costs come from the Resolve* helpers, each later one
                            // using the values resolved before it.
                            var productsResult = await _productsRepo.GetAllAsync(CancellationToken.None).ConfigureAwait(true);
                            Products.Clear();
                            foreach (var p in productsResult.Where(x => x.IsActive))
                            {
                                var defaultCostIncl = ResolveDefaultCostIncl(p);
                                var defaultCostExcl = ResolveDefaultCostExcl(p, defaultCostIncl);
                                var defaultTax = ResolveDefaultTax(p, defaultCostIncl, defaultCostExcl);
                                Products.Add(new ProductLookupItem(p.Id, p.Sku, p.Name, defaultCostIncl, defaultCostExcl, defaultTax));
                            }

                            // Both dictionaries are rebuilt from the new list. ToDictionary throws
                            // on a duplicate Id, or on SKUs that differ only by case, which would
                            // land in the catch below.
                            _productLookup = Products.ToDictionary(x => x.Id, x => x);
                            _productLookupBySku = Products.ToDictionary(x => x.Sku, x => x, StringComparer.OrdinalIgnoreCase);

                            // A new product that is not active, or whose SKU is not in the
                            // reloaded list, is not found here and takes the "search for it"
                            // branch.
                            var newSku = dto.Sku.Trim().ToUpperInvariant();
                            if (_productLookupBySku.TryGetValue(newSku, out var created2))
                            {
                                ApplyProductToRow(row, created2);
                                // Once the row has a product, a blank row is kept at the end for
                                // the next entry.
                                EnsureTrailingBlankLine();
                                MoveFocusToQuantityCell(row);
                                Status($"Product created and selected: {created2.Display}");
                            }
                            else
                            {
                                Status($"Product saved. Search for '{newSku}' to add it to the line.");
                                MoveFocusBackToItemCell(row);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Save failures show the full exception text and return the user to
                            // the item cell with the row unchanged.
                            MessageBox.Show(ex.ToString(), "Save Product Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            MoveFocusBackToItemCell(row);
                        }
                    }
                    else
                    {
                        // User cancelled quick-create — return to cell, no search needed.
                        MoveFocusBackToItemCell(row);
                    }

                    return;
                }

                // Open the normal product search.
                if (dialog.ShowDialog() != true || dialog.SelectedProductId == Guid.Empty)
                {
                    // Cancelling, or confirming without a selection, leaves the row untouched and
                    // returns focus to the item cell.
                    MoveFocusBackToItemCell(row);
                    return;
                }

                // The selection is turned into a ProductLookupItem, which may mean reading and
                // caching a product not yet in the dictionaries.
                var product = ResolveProductFromDialogSelection(dialog);
                ApplyProductToRow(row, product);
                EnsureTrailingBlankLine();
                MoveFocusToQuantityCell(row);
                Status($"Selected product: {product.Display}");
            }
            catch (Exception ex)
            {
                // Catches failures from opening the search itself or from applying the selection.
                MessageBox.Show(this, ex.ToString(), "GRV Product Search", MessageBoxButton.OK, MessageBoxImage.Error);
                MoveFocusBackToItemCell(row);
            }
        }

        /// <summary>
        /// Looks up the product by Id first, then by normalized SKU, and finally reads it from the
        /// repository synchronously. A product found only in the repository is cached into Products
        /// and both dictionaries, so the next selection of it takes the first path.
        /// </summary>
        private ProductLookupItem ResolveProductFromDialogSelection(ProductSearchDialog dialog)
        {
            // First: try the lookup dictionaries — fastest path.
            if (_productLookup.TryGetValue(dialog.SelectedProductId, out var byId))
                return byId;

            // Normalized the same way as typed item numbers (trimmed, upper-case) before the
            // case-insensitive SKU lookup.
            var sku = (dialog.SelectedSku ?? string.Empty).Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(sku) &&
                _productLookupBySku.TryGetValue(sku, out var bySku))
                return bySku;

            // Fallback: read the product from the repository.
            var product = _productsRepo.GetByIdAsync(dialog.SelectedProductId, CancellationToken.None)
                                       .GetAwaiter().GetResult();

            // Costs stay 0 when the repository returns no product or the cost fields are null.
            decimal costIncl = 0m, costExcl = 0m, tax = 0m;

            if (product is not null)
            {
                costIncl = product.CostInclVat.GetValueOrDefault();
                costExcl = product.CostExVat.GetValueOrDefault();
                // Tax is derived only when both costs are positive. For example, incl 115 and excl
                // 100 give tax 15; excl 0 leaves tax at 0.
                if (costIncl > 0m && costExcl > 0m)
                    tax = costIncl - costExcl;
            }

            var item = new ProductLookupItem(
                dialog.SelectedProductId,
                sku,
                (dialog.SelectedName ?? string.Empty).Trim(),
                costIncl,
                costExcl,
                tax);

            // The cached item is added to Products as well, so it shows in the product list used
            // by the grid.
            Products.Add(item);
            _productLookup[item.Id] = item;
            // A blank SKU is not stored in the SKU map, which keeps empty keys out of it.
            if (!string.IsNullOrWhiteSpace(item.Sku))
                _productLookupBySku[item.Sku] = item;

            return item;
        }

        /// <summary>
        /// Returns true only when the row ends up with a product. An exact SKU match is applied
        /// directly. Otherwise a lookup action dialog offers Search or Create. Any other choice, or
        /// a search or create that sets no product, resets the row but keeps the typed code.
        /// </summary>
        private async Task<bool> ResolveProductForRowAsync(LineRow row, string itemCode, bool moveToQuantityOnSuccess)
        {
            try
            {
                var normalizedCode = (itemCode ?? string.Empty).Trim().ToUpperInvariant();
                // A blank code clears the row completely, including the item number.
                if (string.IsNullOrWhiteSpace(normalizedCode))
                {
                    ResetRowForUnresolvedProduct(row, string.Empty, clearItemNumber: true);
                    MoveFocusBackToItemCell(row);
                    return false;
                }

                // Per-row re-entrancy guard: a second resolve on the same row while its dialogs
                // are open returns false at once.
                if (row.IsResolvingProduct)
                    return false;

                row.IsResolvingProduct = true;
                try
                {
                    if (!_productLookupBySku.TryGetValue(normalizedCode, out var exactByCode))
                    {
                        // The row shows the normalized code while the lookup dialog is open and
                        // after a failed resolve.
                        row.ItemNumber = normalizedCode;

                        var lookupDialog = new ProductLookupActionDialog(normalizedCode, this);
                        lookupDialog.ShowDialog();
                        var action = lookupDialog.Result;
                        if (action == ProductLookupActionDialog.LookupAction.Search)
                        {
                            await OpenProductSearchForRowAsync(row).ConfigureAwait(true);
                            // Success is judged by ProductId, which ApplyProductToRow sets inside
                            // the search or create flow.
                            if (row.ProductId != Guid.Empty)
                            {
                                if (moveToQuantityOnSuccess)
                                    MoveFocusToQuantityCell(row);
                                return true;
                            }
                        }
                        else if (action == ProductLookupActionDialog.LookupAction.Create)
                        {
                            await OpenProductSearchForRowAsync(row, true).ConfigureAwait(true);
                            if (row.ProductId != Guid.Empty)
                            {
                                if (moveToQuantityOnSuccess)
                                    MoveFocusToQuantityCell(row);
                                return true;
                            }
                        }

                        // Reached when the action was neither Search nor Create, or when that flow
                        // left ProductId empty.
                        ResetRowForUnresolvedProduct(row, normalizedCode, clearItemNumber: false);
                        MoveFocusBackToItemCell(row);
                        return false;
                    }

                    ApplyProductToRow(row, exactByCode);
                    if (moveToQuantityOnSuccess)
                        MoveFocusToQuantityCell(row);

                    return true;
                }
                finally
                {
                    // Cleared in finally so a row is never left marked as resolving after a dialog
                    // returns or throws.
                    row.IsResolvingProduct = false;
                }
            }
            catch (Exception ex)
            {
                // Lookup errors show the exception and report failure. The flag is reset here too
                // for exceptions raised before the inner try.
                MessageBox.Show(ex.ToString(), "Item Lookup Error", MessageBoxButton.OK, MessageBoxImage.Error);
                row.IsResolvingProduct = false;
                return false;
            }
        }

        /// <summary>
        /// When the business is not VAT-registered, tax is 0 and the inclusive cost is set to the
        /// exclusive cost. For example, a product with incl 115, excl 100 and tax 15 gives (115,
        /// 100, 15) when registered and (100, 100, 0) when not.
        /// </summary>
        private void ApplyProductToRow(LineRow row, ProductLookupItem product)
        {
            row.ProductId = product.Id;
            row.ItemNumber = product.Sku;
            row.Gr = product.Name;

            // Quantity defaults to 1 only when it is zero, so a quantity the user already entered
            // is kept.
            if (row.Quantity == 0)
                row.Quantity = 1m;

            var vat = _isVatRegistered ? product.DefaultTax : 0m;
            var exclusive = product.DefaultCostExcl;
            var inclusive = _isVatRegistered ? product.DefaultCostIncl : exclusive;

            row.ApplyDefaultCosts(inclusive, exclusive, vat);
            row.Recalculate();
            RecalculateFooter();

            // The bottom panel shows the SKU, and the three stock figures are set to fixed "0.00"
            // strings.
            txtBottomItem.Text = product.Sku;
            txtOnHandValue.Text = "0.00";
            txtAvailableValue.Text = "0.00";
            txtOnOrderValue.Text = "0.00";
        }

        /// <summary>
        /// Zeroes all product-derived fields. clearItemNumber chooses between a blank item cell and
        /// keeping the normalized code the user typed.
        /// </summary>
        private void ResetRowForUnresolvedProduct(LineRow row, string itemCode, bool clearItemNumber)
        {
            row.ProductId = Guid.Empty;
            row.ItemNumber = clearItemNumber
                ? string.Empty
                : (itemCode ?? string.Empty).Trim().ToUpperInvariant();
            row.Gr = string.Empty;
            row.PriceIncl = 0m;
            row.Quantity = 0m;
            row.Discount = 0m;
            row.Tax = 0m;
            // The row and the footer are recalculated after zeroing, so the grid total drops this
            // line's old value.
            row.Recalculate();
            RecalculateFooter();
        }

        /// <summary>
        /// IndexOf returns -1 for a row no longer in _lines, in which case focus is left where it
        /// is.
        /// </summary>
        private void MoveFocusBackToItemCell(LineRow row)
        {
            var rowIndex = _lines.IndexOf(row);
            if (rowIndex < 0) return;
            MoveToCell(rowIndex, 0);
        }

        private void MoveFocusToQuantityCell(LineRow row)
        {
            var rowIndex = _lines.IndexOf(row);
            if (rowIndex < 0) return;
            // Column 2 is the quantity column.
            MoveToCell(rowIndex, 2);
        }

        private LineRow CreateLineRow()
        {
            // The lambda reads the _productLookup field each time it is called, so existing rows
            // see a dictionary rebuilt after a product is created.
            return new LineRow(id => _productLookup.TryGetValue(id, out var item) ? item : null);
        }

        /// <summary>
        /// Pads the list until rowIndex is valid. For example, with Count 3 and rowIndex 4, two
        /// rows are added, at indexes 3 and 4.
        /// </summary>
        private void EnsureRowExists(int rowIndex)
        {
            while (_lines.Count <= rowIndex)
                _lines.Add(CreateLineRow());
        }

        /// <summary>
        /// The last row counts as meaningful when any text field is non-blank or any amount is
        /// non-zero. An empty list gives false.
        /// </summary>
        private bool IsLastRowMeaningful()
        {
            if (_lines.Count == 0)
                return false;

            var last = _lines[^1];
            return !string.IsNullOrWhiteSpace(last.ItemNumber) ||
                   !string.IsNullOrWhiteSpace(last.Gr) ||
                   last.Quantity != 0m ||
                   last.PriceIncl != 0m ||
                   last.Discount != 0m ||
                   last.Tax != 0m;
        }

        /// <summary>
        /// Appends a blank row only when the last row has a ProductId or an item number. A last row
        /// holding only a quantity counts as blank, so no row is added.
        /// </summary>
        private void EnsureTrailingBlankLine()
        {
            if (_lines.Count == 0)
            {
                _lines.Add(CreateLineRow());
                return;
            }

            var last = _lines[^1];
            var lineHasData = last.ProductId != Guid.Empty || !string.IsNullOrWhiteSpace(last.ItemNumber);
            if (!lineHasData)
                return;

            _lines.Add(CreateLineRow());
        }

        private void MoveToCell(int rowIndex, int columnIndex)
        {
            // All cell moves in this dialog go through the shared helper, which also starts
            // editing the target cell.
            TransactionGridNavigationHelper.MoveToCellAndBeginEdit(grdLines, rowIndex, columnIndex);
        }


        /// <summary>
        /// Sums TotalIncl over rows that have a product or an item number, so untouched blank rows
        /// are ignored. Invariant formatting always gives a dot separator, as in "1234.50".
        /// </summary>
        private void RecalculateFooter()
        {
            var total = _lines
                .Where(x => x.ProductId != Guid.Empty || !string.IsNullOrWhiteSpace(x.ItemNumber))
                .Sum(x => x.TotalIncl);

            txtGridTotal.Text = total.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private void Status(string message)
        {
            // Writes directly when on the UI thread and otherwise marshals the update through the
            // dispatcher, so Status can be called from either.
            if (Dispatcher.CheckAccess())
            {
                txtMemo.Text = message;
                return;
            }

            Dispatcher.Invoke(() => txtMemo.Text = message);
        }



        private void TxtAccount_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled in the Preview event so the text box never sees F2. The search is
            // pre-filtered by the current account text.
            if (e.Key == Key.F2)
            {
                e.Handled = true;
                OpenSupplierSearchAndPopulate(txtAccount.Text);
            }
        }

        private void TxtAccount_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Right-click opens the same supplier search as F2.
            e.Handled = true;
            OpenSupplierSearchAndPopulate(txtAccount.Text);
        }

        private void TxtAccount_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            e.Handled = true;
            var term = (txtAccount.Text ?? string.Empty).Trim();

            // Enter on an empty box lists all suppliers. Otherwise the term goes through the
            // match-or-create lookup, whose errors are caught inside, so the task is discarded.
            if (term.Length == 0)
            {
                OpenSupplierSearchAndPopulate();
                return;
            }

            _ = LookupSupplierAndPopulateAsync(term);
        }

        private void TxtOrderNumber_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Both F2 and Enter open purchase order selection and are marked handled so the text
            // box ignores them.
            if (e.Key == Key.F2 || e.Key == Key.Enter)
            {
                e.Handled = true;
                _ = OpenPurchaseOrderSelectionAsync();
            }
        }

        private void TxtOrderNumber_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            _ = OpenPurchaseOrderSelectionAsync();
        }

        /// <summary>
        /// Opens the factory-made purchase orders window in selection mode. Only an OK result with
        /// a non-empty selected Id triggers the import, which also receives the selected supplier
        /// code.
        /// </summary>
        private async Task OpenPurchaseOrderSelectionAsync()
        {
            try
            {
                var window = CreatePurchaseOrdersSelectionWindow();
                if (window is null)
                {
                    MessageBox.Show(this,
                        "Purchase Order search window could not be opened from the current application factory.",
                        "Purchase Order Search",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                window.Owner = this;
                window.SelectionMode = true;

                var result = window.ShowDialog();
                if (result != true || window.SelectedPurchaseOrderId is not Guid selectedId || selectedId == Guid.Empty)
                    return;

                await ImportPurchaseOrderAsync(selectedId, window.SelectedSupplierCode).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    ex.ToString(),
                    "Purchase Order Search Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Searches the Application type for a member named PurchaseOrdersWindowFactory, public or
        /// not and instance or static. It tries, in order, a property, a field, a method taking a
        /// Window, and a parameterless method, and returns the first PurchaseOrdersWindow produced
        /// or null.
        /// </summary>
        private PurchaseOrdersWindow? CreatePurchaseOrdersSelectionWindow()
        {
            var app = System.Windows.Application.Current;
            if (app is null)
                return null;

            var appType = app.GetType();

            // Preferred: property
            var property = appType.GetProperty("PurchaseOrdersWindowFactory", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
            if (property is not null)
            {
                // Reads the instance value first and falls back to a static read when that yields
                // null.
                var factoryValue = property.GetValue(app) ?? property.GetValue(null);
                if (TryCreatePurchaseOrdersWindowFromFactoryValue(factoryValue, out var windowFromProperty))
                    return windowFromProperty;
            }

            // Field fallback
            var field = appType.GetField("PurchaseOrdersWindowFactory", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
            if (field is not null)
            {
                var factoryValue = field.GetValue(app) ?? field.GetValue(null);
                if (TryCreatePurchaseOrdersWindowFromFactoryValue(factoryValue, out var windowFromField))
                    return windowFromField;
            }

            // Method fallback(s)
            var method = appType.GetMethod(
                "PurchaseOrdersWindowFactory",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic,
                null,
                new[] { typeof(Window) },
                null);

            if (method is not null)
            {
                // Invokes on the app instance, then without a target when the first call returns
                // null. A result of any other type is ignored.
                var resultObj = method.Invoke(app, new object?[] { this }) ?? method.Invoke(null, new object?[] { this });
                if (resultObj is PurchaseOrdersWindow window)
                    return window;
            }

            method = appType.GetMethod(
                "PurchaseOrdersWindowFactory",
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic,
                null,
                Type.EmptyTypes,
                null);

            if (method is not null)
            {
                var resultObj = method.Invoke(app, null) ?? method.Invoke(null, null);
                if (resultObj is PurchaseOrdersWindow window)
                    return window;
            }

            return null;
        }

        /// <summary>
        /// Accepts the two strongly typed factory signatures first. Any other delegate is invoked
        /// dynamically when it has one parameter (this dialog as owner) or none, and only a
        /// PurchaseOrdersWindow result counts.
        /// </summary>
        private bool TryCreatePurchaseOrdersWindowFromFactoryValue(object? factoryValue, out PurchaseOrdersWindow? window)
        {
            window = null;

            if (factoryValue is Func<Window, PurchaseOrdersWindow> factoryWithOwner)
            {
                window = factoryWithOwner(this);
                return window is not null;
            }

            if (factoryValue is Func<PurchaseOrdersWindow> factoryNoArgs)
            {
                window = factoryNoArgs();
                return window is not null;
            }

            if (factoryValue is Delegate dlg)
            {
                var parameters = dlg.Method.GetParameters();

                if (parameters.Length == 1)
                {
                    // The single argument passed is this dialog, matching the owner-taking factory
                    // shape.
                    var resultObj = dlg.DynamicInvoke(this);
                    if (resultObj is PurchaseOrdersWindow resolved)
                    {
                        window = resolved;
                        return true;
                    }
                }

                if (parameters.Length == 0)
                {
                    var resultObj = dlg.DynamicInvoke([]);
                    if (resultObj is PurchaseOrdersWindow resolved)
                    {
                        window = resolved;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Tries the term in three tiers: a single exact code or name match, then case-insensitive
        /// substring matches, then an offer to create a supplier. For example, two suppliers named
        /// exactly "ACME" skip the first tier, match two in the second and open the selection
        /// dialog with the term preset.
        /// </summary>
        private async Task LookupSupplierAndPopulateAsync(string term)
        {
            try
            {
                var suppliers = await LoadSuppliersAsync().ConfigureAwait(true);
                var exactMatches = suppliers.Where(s => StringEqualsAny(term, s.SupplierCode) || StringEqualsAny(term, s.DisplayName)).ToList();
                if (exactMatches.Count == 1) { PopulateHeaderFromSupplier(exactMatches[0]); return; }

                var matches = suppliers.Where(s => SupplierMatchesTerm(s, term)).ToList();
                if (matches.Count > 1) { OpenSupplierSearchAndPopulate(term); return; }
                if (matches.Count == 1) { PopulateHeaderFromSupplier(matches[0]); return; }

                var result = MessageBox.Show(this, $"Supplier '{term}' was not found.\n\nCreate a new supplier?", "Supplier Not Found", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;

                var created = await CreateSupplierFromLookupAsync(term).ConfigureAwait(true);
                if (created is null) return;
                PopulateHeaderFromSupplier(created);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Supplier Lookup Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void OpenSupplierSearchAndPopulate(string? preset = null)
        {
            try
            {
                var suppliers = await LoadSuppliersAsync().ConfigureAwait(true);
                // A blank preset keeps the full active list. Otherwise only suppliers containing
                // the preset in one of their searched fields are offered.
                var filtered = string.IsNullOrWhiteSpace(preset) ? suppliers : suppliers.Where(s => SupplierMatchesTerm(s, preset)).ToList();

                if (filtered.Count == 0)
                {
                    // The prompt wording depends on whether a preset was given, but both paths
                    // lead to the same create flow.
                    var result = MessageBox.Show(this, string.IsNullOrWhiteSpace(preset) ? "No suppliers found.\n\nCreate a new supplier?" : $"Supplier '{preset}' was not found.\n\nCreate a new supplier?", "Supplier Search", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result != MessageBoxResult.Yes) return;
                    var created = await CreateSupplierFromLookupAsync(preset).ConfigureAwait(true);
                    if (created is null) return;
                    PopulateHeaderFromSupplier(created);
                    return;
                }

                var selected = ShowSupplierSelectionDialog(filtered, preset);
                if (selected is null) return;
                PopulateHeaderFromSupplier(selected);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Supplier Search Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static async Task<List<SupplierEntity>> LoadSuppliersAsync()
        {
            // Builds a short-lived context from ResolveConnectionString for each call. It reads
            // only active suppliers ordered by code, without tracking, since the results are only
            // displayed and copied into the header.
            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(ResolveConnectionString())
                .Options;

            await using var db = new RetailErpDbContext(options);
            return await db.Suppliers
                .AsNoTracking()
                .Where(s => s.IsActive)
                .OrderBy(s => s.SupplierCode)
                .ToListAsync()
                .ConfigureAwait(true);
        }

        /// <summary>
        /// Pre-fills the code from the term in upper case. After saving through the use case it
        /// reloads suppliers to return the stored entity. Returns null on cancel, or when the new
        /// supplier is not in the active list.
        /// </summary>
        private async Task<SupplierEntity?> CreateSupplierFromLookupAsync(string? term)
        {
            var dialog = new CreateSupplierDialog
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (!string.IsNullOrWhiteSpace(term))
                dialog.TxtCode.Text = term.Trim().ToUpperInvariant();

            if (dialog.ShowDialog() != true || dialog.Result is null)
                return null;

            using var scope = App.Services.CreateScope();
            var useCase = scope.ServiceProvider.GetRequiredService<RetailERP.Application.UseCases.Suppliers.CreateSupplierUseCase>();
            var created = await useCase.ExecuteAsync(dialog.Result, CancellationToken.None).ConfigureAwait(true);

            var suppliers = await LoadSuppliersAsync().ConfigureAwait(true);
            return suppliers.FirstOrDefault(s => s.Id == created.Id);
        }

        private SupplierEntity? ShowSupplierSelectionDialog(List<SupplierEntity> suppliers, string? preset)
        {
            // The first supplier is preselected so Enter or OK works without the user clicking
            // first.
            var list = new ListBox
            {
                ItemsSource = suppliers.Select(s => new SupplierListItem(s)).ToList(),
                DisplayMemberPath = nameof(SupplierListItem.DisplayText),
                SelectedIndex = 0,
                Margin = new Thickness(8)
            };

            var window = new Window
            {
                Title = string.IsNullOrWhiteSpace(preset) ? "Select Supplier" : $"Select Supplier - {preset.Trim()}",
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = 700,
                Height = 450,
                Content = list
            };

            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            // Double-click does nothing when no item is selected.
            list.MouseDoubleClick += (_, _) =>
            {
                if (list.SelectedItem is not null)
                    window.DialogResult = true;
            };
            list.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter && list.SelectedItem is not null)
                {
                    e.Handled = true;
                    window.DialogResult = true;
                }
            };
            // Focusing the list on load lets the keyboard pick a supplier at once.
            window.Loaded += (_, _) => list.Focus();

            // Closing the window any other way returns null, and the caller leaves the header
            // unchanged.
            return window.ShowDialog() == true ? (list.SelectedItem as SupplierListItem)?.Supplier : null;
        }

        /// <summary>
        /// Trims both sides and compares them case-insensitively. A blank term never matches, and
        /// blank values are skipped.
        /// </summary>
        private static bool StringEqualsAny(string term, params string?[] values)
        {
            var effectiveTerm = term?.Trim() ?? string.Empty;
            if (effectiveTerm.Length == 0)
                return false;

            foreach (var value in values)
            {
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                if (string.Equals(value.Trim(), effectiveTerm, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive substring search over code, display name, contact, phone and email. A
        /// blank term matches every supplier.
        /// </summary>
        private static bool SupplierMatchesTerm(SupplierEntity supplier, string? term)
        {
            var needle = (term ?? string.Empty).Trim();
            if (needle.Length == 0)
                return true;

            foreach (var candidate in new[] { supplier.SupplierCode, supplier.DisplayName, supplier.ContactName, supplier.Phone, supplier.Email })
            {
                if (!string.IsNullOrWhiteSpace(candidate) && candidate.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }
    }
}
