/*
 * Resolves an item code typed into a sales order grid row to a product and applies that product's
 * details and prices to the row. It also wires the view's side buttons and the document and order
 * number shortcuts. ResolveProductForRowAsync normalizes the code and looks it up through
 * InvoiceProductResolutionService plus a separate category-name query. When nothing is found it
 * offers cancel, retype or create-new. Row and focus changes go through RunOnUiAsync because
 * lookups resume off the UI thread. The _itemResolutionDialogOpen flag blocks a second lookup
 * while the not-found dialog is showing.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Domain.Entities;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Security;
using RetailERP.Presentation.BackOffice.Services;
using RetailERP.Presentation.BackOffice.Views.MasterData;

namespace RetailERP.Presentation.BackOffice.Views.Sales
{
    public partial class SalesOrderView : UserControl
    {
        /// <summary>
        /// Returns true only when a product ends up applied to the row, either found directly or
        /// created through the create-item dialog and then found again; other outcomes reset the
        /// row or leave it alone and return false. When moveToQuantityOnSuccess is set, focus moves
        /// to column 2 after success.
        /// </summary>
        private async Task<bool> ResolveProductForRowAsync(
            SalesOrderLineRow row,
            string itemCode,
            bool moveToQuantityOnSuccess)
        {
            try
            {
                var normalizedCode = InvoiceProductResolutionService.NormalizeProductCode(itemCode);

                // A code that is blank after normalizing clears the row and returns focus to the
                // item column without any lookup.
                if (string.IsNullOrWhiteSpace(normalizedCode))
                {
                    await RunOnUiAsync(() =>
                    {
                        ResetRowForUnresolvedProduct(row, string.Empty, true);
                        MoveFocusBackToItemCell(row);
                    }).ConfigureAwait(true);

                    return false;
                }

                // While the not-found dialog is open, any further call returns false without
                // touching the row, so two dialogs cannot stack.
                if (_itemResolutionDialogOpen)
                {
                    return false;
                }

                // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
                // every control access after this point goes through RunOnUiAsync.
                var product = await FindProductAsync(normalizedCode).ConfigureAwait(false);

                if (product is null)
                {
                    // Window.GetWindow needs the UI thread, so the owner is fetched there before
                    // the dialog is built.
                    var owner = await RunOnUiAsync(() => Window.GetWindow(this)).ConfigureAwait(true);

                    // Assigned inside the UI lambda; it starts as Cancel so a dialog closed
                    // without acceptance leads to the cancel branch.
                    var choice = ItemNotFoundChoice.Cancel;

                    // Cleared in the finally block, so an exception while showing the dialog
                    // cannot leave later lookups permanently blocked.
                    _itemResolutionDialogOpen = true;

                    try
                    {
                        await RunOnUiAsync(() =>
                        {
                            var dialog = new ItemNotFoundDialog(normalizedCode)
                            {
                                Owner = owner,
                                WindowStartupLocation = WindowStartupLocation.CenterOwner
                            };

                            dialog.Activate();
                            dialog.Focus();

                            var accepted = dialog.ShowDialog() == true;
                            choice = accepted ? dialog.Choice : ItemNotFoundChoice.Cancel;
                        }).ConfigureAwait(true);
                    }
                    finally
                    {
                        _itemResolutionDialogOpen = false;
                    }

                    // Cancel keeps the typed code in the row and passes false, while Retype below
                    // clears the code and passes true; both return focus to the item column.
                    if (choice == ItemNotFoundChoice.Cancel)
                    {
                        await RunOnUiAsync(() =>
                        {
                            ResetRowForUnresolvedProduct(row, normalizedCode, false);
                            MoveFocusBackToItemCell(row);
                        }).ConfigureAwait(true);

                        return false;
                    }

                    if (choice == ItemNotFoundChoice.Retype)
                    {
                        await RunOnUiAsync(() =>
                        {
                            ResetRowForUnresolvedProduct(row, string.Empty, true);
                            MoveFocusBackToItemCell(row);
                        }).ConfigureAwait(true);

                        return false;
                    }

                    // The create dialog is followed by a fresh search on the same code; if the
                    // dialog is dismissed or the product still isn't found, the row is reset
                    // exactly as for Cancel.
                    if (choice == ItemNotFoundChoice.CreateNewItem)
                    {
                        var createdProduct =
                            await TryOpenCreateProductDialogAndReloadAsync(normalizedCode).ConfigureAwait(true);

                        if (createdProduct is null)
                        {
                            await RunOnUiAsync(() =>
                            {
                                ResetRowForUnresolvedProduct(row, normalizedCode, false);
                                MoveFocusBackToItemCell(row);
                            }).ConfigureAwait(true);

                            return false;
                        }

                        await RunOnUiAsync(() =>
                        {
                            ApplyProductToRow(row, createdProduct);

                            if (moveToQuantityOnSuccess)
                            {
                                MoveFocusToQuantityCell(row);
                            }
                        }).ConfigureAwait(true);

                        return true;
                    }

                    // A choice outside the three handled values returns false without resetting
                    // the row or moving focus.
                    return false;
                }

                await RunOnUiAsync(() =>
                {
                    ApplyProductToRow(row, product);

                    if (moveToQuantityOnSuccess)
                    {
                        MoveFocusToQuantityCell(row);
                    }
                }).ConfigureAwait(true);

                return true;
            }
            catch (Exception ex)
            {
                // Any failure during lookup, including database errors, is shown with its full
                // exception text and treated as unresolved.
                MessageBox.Show(
                    ex.ToString(),
                    "Item Lookup Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }
        }
        /// <summary>
        /// Identity fields are overwritten, but quantity and prices the user already entered are
        /// kept. For example, with Quantity 3, PriceIncl 0 and a product price of 25, quantity
        /// stays 3 while PriceIncl and PriceIncl2 both become 25. The text column takes the
        /// description, falling back to the name when the description is blank.
        /// </summary>
        private void ApplyProductToRow(SalesOrderLineRow row, ProductLookupResult product)
        {
            row.ProductId = product.ProductId;
            row.ItemNumber = product.Sku;
            row.Gr = !string.IsNullOrWhiteSpace(product.Description)
                ? product.Description
                : product.Name;

            if (row.Quantity == 0m)
            {
                row.Quantity = 1m;
            }

            if (row.PriceIncl == 0m)
            {
                row.PriceIncl = product.Price;
            }

            if (row.PriceIncl2 == 0m)
            {
                row.PriceIncl2 = product.Price;
            }

            // VAT applies only when the business is VAT registered and the product itself is VAT
            // applicable.
            row.VatApplicable = _isVatRegistered && product.VatApplicable;

            // The row is recalculated before the grid totals so the totals include the new line
            // amounts.
            row.Recalculate();
            UpdateGridTotals();
        }
        /// <summary>
        /// Column 0 is the item column; nothing happens if the row is not in _rows.
        /// </summary>
        private void MoveFocusBackToItemCell(SalesOrderLineRow row)
        {
            var rowIndex = _rows.IndexOf(row);

            if (rowIndex < 0)
            {
                return;
            }

            MoveToCell(rowIndex, 0);
        }

        /// <summary>
        /// Column 2 is the quantity column; like the item-cell move, it does nothing for a row not
        /// in _rows.
        /// </summary>
        private void MoveFocusToQuantityCell(SalesOrderLineRow row)
        {
            var rowIndex = _rows.IndexOf(row);

            if (rowIndex < 0)
            {
                return;
            }

            MoveToCell(rowIndex, 2);
        }
        /// <summary>
        /// Returns null when the service finds nothing. Otherwise it copies the service result into
        /// a ProductLookupResult with a category name from a separate query, reading CategoryId
        /// through GetGuidByName rather than a typed property.
        /// </summary>
        private static async Task<ProductLookupResult?> FindProductAsync(string itemCode)
        {
            var product = await InvoiceProductResolutionService.FindProductAsync(itemCode)
                .ConfigureAwait(false);

            if (product is null)
            {
                return null;
            }

            var categoryId = GetGuidByName(product, "CategoryId");
            var categoryName = await ResolveCategoryNameFromIdAsync(categoryId).ConfigureAwait(false);

            return new ProductLookupResult(
                product.ProductId,
                product.Sku,
                product.Name,
                product.Description,
                product.Price,
                categoryName,
                product.Barcode,
                product.IsActive,
                product.VatApplicable);
        }

        /// <summary>
        /// Without a category id the result is an empty string and no query runs. Otherwise a
        /// short-lived context built from ResolveConnectionString reads the name without tracking
        /// and normalizes it through NormalizeUpperOptional; an unknown id yields an empty string.
        /// </summary>
        private static async Task<string> ResolveCategoryNameFromIdAsync(Guid? categoryId)
        {
            if (!categoryId.HasValue || categoryId.Value == Guid.Empty)
            {
                return string.Empty;
            }

            var cs = ResolveConnectionString();

            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(cs)
                .Options;

            await using var db = new RetailErpDbContext(options);

            var name = await db.ProductCategories
                .AsNoTracking()
                .Where(x => x.Id == categoryId.Value)
                .Select(x => x.Name)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);

            return NormalizeUpperOptional(name) ?? string.Empty;
        }

        /// <summary>
        /// Returns the new product only when the create dialog reports success and a later lookup
        /// by the same code finds it. It returns null when no dialog can be created, the user
        /// cancels, or an error occurs, which is shown in a message box.
        /// </summary>
        private async Task<ProductLookupResult?> TryOpenCreateProductDialogAndReloadAsync(string itemCode)
        {
            try
            {
                var created = await RunOnUiAsync(() =>
                {
                    var dialog = InvoiceProductResolutionService.TryCreateProductDialogInstance(
                        Window.GetWindow(this),
                        itemCode);

                    if (dialog is null)
                    {
                        return false;
                    }

                    // Only an explicit true from ShowDialog counts as created; closing the window
                    // gives false or null.
                    return dialog.ShowDialog() == true;
                }).ConfigureAwait(true);

                if (!created)
                {
                    return null;
                }

                // Searching again rather than reading the dialog's fields gives the row the same
                // data as a normal lookup, including the category name.
                return await FindProductAsync(itemCode).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.ToString(),
                    "Create Item",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return null;
            }
        }

        /// <summary>
        /// Each handler is removed before it is added, so repeated calls leave one subscription per
        /// button instead of stacking duplicates that would fire several times per click.
        /// </summary>
        private void WireRightSideButtons()
        {
            btnAccept.Click -= Accept_Click;
            btnAccept.Click += Accept_Click;

            btnClose.Click -= Close_Click;
            btnClose.Click += Close_Click;

            btnPrint.Click -= BtnPrint_Click;
            btnPrint.Click += BtnPrint_Click;

            btnEmail.Click -= BtnEmail_Click;
            btnEmail.Click += BtnEmail_Click;

            btnCancel.Click -= Cancel_Click;
            btnCancel.Click += Cancel_Click;

            btnScanItems.Click -= ScanItems_Click;
            btnScanItems.Click += ScanItems_Click;

            btnDescription.Click -= DeferredButton_Click;
            btnDescription.Click += DeferredButton_Click;

            btnMargin.Click -= DeferredButton_Click;
            btnMargin.Click += DeferredButton_Click;

            btnCost.Click -= DeferredButton_Click;
            btnCost.Click += DeferredButton_Click;

            btnGroup.Click -= DeferredButton_Click;
            btnGroup.Click += DeferredButton_Click;

            // These buttons are looked up by name and skipped when absent from the layout; all
            // four open the sales order results list.
            TryWireNamedButton("btnList", List_Click);
            TryWireNamedButton("btnLookup", List_Click);
            TryWireNamedButton("btnLoad", List_Click);
            TryWireNamedButton("btnResults", List_Click);
        }
        private void TryWireNamedButton(string buttonName, RoutedEventHandler handler)
        {
            var button = FindName(buttonName) as Button;

            if (button is null)
            {
                return;
            }

            button.Click -= handler;
            button.Click += handler;
        }
        /// <summary>
        /// Opening the list requires any one of the four listed permissions; EnsureAnyPermission
        /// supplies the denial title and message.
        /// </summary>
        private async void List_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureAnyPermission(
                    "Sales Order List",
                    "You do not have permission to list sales orders.",
                    "sales.list_orders",
                    "sales.amend_order",
                    "sales.cancel_order",
                    "sales.approve_order"))
            {
                return;
            }

            await OpenSalesOrderResultsDialogAsync().ConfigureAwait(true);
        }
        /// <summary>
        /// _isSaving and the disabled button stop a double click from starting a second save. The
        /// order number is assigned before saving, and the view closes only when
        /// SaveSalesOrderAsync reports success through _lastSaveSucceeded. The finally block
        /// re-enables the button even after a failure.
        /// </summary>
        private async void Accept_Click(object sender, RoutedEventArgs e)
        {
            if (_isSaving)
            {
                return;
            }

            try
            {
                _isSaving = true;
                btnAccept.IsEnabled = false;

                await EnsureSalesOrderNumberAssignedAsync();
                await SaveSalesOrderAsync();

                if (_lastSaveSucceeded)
                {
                    CloseOrAbortSalesOrder();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.ToString(),
                    "Sales Order Save Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                _isSaving = false;
                btnAccept.IsEnabled = true;
            }
        }

        /// <summary>
        /// Close and Cancel both close the view without saving.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            CloseOrAbortSalesOrder();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            CloseOrAbortSalesOrder();
        }

        private void ScanItems_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Scan Items is deferred until barcode / GRV receiving flow is finalized.",
                "Scan Items",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Shared by several unfinished buttons; the message uses the clicked button's content as
        /// its label, or a generic label when there is no content.
        /// </summary>
        private void DeferredButton_Click(object sender, RoutedEventArgs e)
        {
            var label = sender is Button button
                ? button.Content?.ToString() ?? "This action"
                : "This action";

            MessageBox.Show(
                $"{label} is deferred for later Sales Order refinement.",
                "Sales Order",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Closes the hosting window if there is one, then tries a Window found up the visual tree.
        /// With neither, the control collapses and disables itself so it cannot take further input.
        /// </summary>
        private void CloseOrAbortSalesOrder()
        {
            var window = Window.GetWindow(this);

            if (window is not null)
            {
                window.Close();
                return;
            }

            var parentWindow = FindVisualParent<Window>(this);

            if (parentWindow is not null)
            {
                parentWindow.Close();
                return;
            }

            Visibility = Visibility.Collapsed;
            IsEnabled = false;
        }
        /// <summary>
        /// F2 is marked handled at once, while the permission check and the list dialog are queued
        /// with Dispatcher.InvokeAsync so they run after the key event finishes.
        /// </summary>
        private void TxtDocumentNumber_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.F2)
            {
                return;
            }

            e.Handled = true;

            Dispatcher.InvokeAsync(async () =>
            {
                if (!EnsureAnyPermission(
                        "Sales Order List",
                        "You do not have permission to list sales orders.",
                        "sales.list_orders",
                        "sales.amend_order",
                        "sales.cancel_order",
                        "sales.approve_order"))
                {
                    return;
                }

                await OpenSalesOrderResultsDialogAsync().ConfigureAwait(true);
            });
        }
        /// <summary>
        /// A right-click on the document number opens the results list, with the same permission
        /// check as F2.
        /// </summary>
        private void TxtDocumentNumber_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            Dispatcher.InvokeAsync(async () =>
            {
                if (!EnsureAnyPermission(
                        "Sales Order List",
                        "You do not have permission to list sales orders.",
                        "sales.list_orders",
                        "sales.amend_order",
                        "sales.cancel_order",
                        "sales.approve_order"))
                {
                    return;
                }

                await OpenSalesOrderResultsDialogAsync().ConfigureAwait(true);
            });
        }
        /// <summary>
        /// F2 on the order number opens quotation import, with no permission check, queued after
        /// the key event like the document number shortcut.
        /// </summary>
        private void TxtOrderNumber_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.F2)
            {
                return;
            }

            e.Handled = true;

            Dispatcher.InvokeAsync(async () =>
            {
                await OpenQuotationImportDialogAsync().ConfigureAwait(true);
            });
        }

        private void TxtOrderNumber_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            Dispatcher.InvokeAsync(async () =>
            {
                await OpenQuotationImportDialogAsync().ConfigureAwait(true);
            });
        }
        /// <summary>
        /// Scans every loaded assembly for a Window subclass named CreateProductDialog, ignoring
        /// case and skipping assemblies whose types cannot be listed. It returns null when no such
        /// type exists, and Activator.CreateInstance requires a public parameterless constructor.
        /// </summary>
        private static System.Windows.Window? TryCreateProductDialogInstance(
    Window? owner,
    string itemCode)
        {
            var dialogType = AppDomain.CurrentDomain
                .GetAssemblies()
                .SelectMany(a =>
                {
                    try
                    {
                        return a.GetTypes();
                    }
                    catch
                    {
                        return Array.Empty<Type>();
                    }
                })
                .FirstOrDefault(t =>
                    string.Equals(t.Name, "CreateProductDialog", StringComparison.OrdinalIgnoreCase)
                    && typeof(Window).IsAssignableFrom(t));

            if (dialogType is null)
            {
                return null;
            }

            if (Activator.CreateInstance(dialogType) is not Window createdDialog)
            {
                return null;
            }

            createdDialog.Owner = owner;
            createdDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            return createdDialog;
        }

        /// <summary>
        /// Writes the trimmed, upper-cased code into the dialog's TxtSku text box and selects it,
        /// looking for TxtSku first as a field, then as a property, public or not. A blank code
        /// does nothing, and reflection errors are swallowed so a failed prefill never stops the
        /// dialog from opening.
        /// </summary>
        private static void TryPrefillCreateProductDialogItem(
            CreateProductDialog dialog,
            string itemCode)
        {
            if (string.IsNullOrWhiteSpace(itemCode))
            {
                return;
            }

            try
            {
                if (dialog.GetType().GetField(
                        "TxtSku",
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic)?.GetValue(dialog) is TextBox sku)
                {
                    sku.Text = itemCode.Trim().ToUpperInvariant();
                    sku.SelectAll();
                    return;
                }

                if (dialog.GetType().GetProperty(
                        "TxtSku",
                        System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic)?.GetValue(dialog) is TextBox skuFromProperty)
                {
                    skuFromProperty.Text = itemCode.Trim().ToUpperInvariant();
                    skuFromProperty.SelectAll();
                }
            }
            catch
            {
            }
        }
    }
}
