/*
 * Lets a user pick a saved quotation and copy it into the sales order screen, and fills in a
 * preview document number when none is shown. The import checks permission, then reads up to 200
 * quotations with their lines, customers and product VAT flags through one short-lived database
 * context. After that, everything runs on the dispatcher: it builds a modal picker grid, and the
 * chosen quotation replaces the screen's header and line rows. The rows are padded and the totals
 * recalculated. The number helper uses a busy flag so overlapping calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Security;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

public partial class SalesOrderView : UserControl
{
    /// <summary>
    /// Any one of the four sales permissions is enough. Without one, the method returns before
    /// touching the database.
    /// </summary>
    protected virtual async Task OpenQuotationImportDialogAsync()
    {
        try
        {
            if (!EnsureAnyPermission("Import Quotation", "You do not have permission to import quotations into Sales Order.",
                    "sales.enter_order", "sales.amend_order", "sales.list_orders", "sales.order_analysis"))
                return;

            // Whatever is typed in the order number box filters quotation numbers by substring,
            // and an empty box means no filter.
            var preset = (txtOrderNumber.Text ?? string.Empty).Trim();
            var connectionString = ResolveConnectionString();
            var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(connectionString).Options;

            // These are declared outside the context block so the dispatcher callback can use them
            // after the context is disposed. All entities are loaded untracked.
            List<QuotationEntity> quotations;
            Dictionary<Guid, CustomerEntity> customerLookup;
            Dictionary<Guid, bool> vatApplicable;
            await using (var db = new RetailErpDbContext(options))
            {
                IQueryable<QuotationEntity> query = db.Quotations
                    .Include(q => q.Lines)
                    .AsNoTracking();

                if (!string.IsNullOrWhiteSpace(preset))
                    query = query.Where(q => q.QuotationNumber.Contains(preset));

                // The newest 200 come back, ordered by creation time, so older matches are not
                // offered at all.
                quotations = await query
                    .OrderByDescending(q => q.CreatedUtc)
                    .Take(200)
                    .ToListAsync()
                    .ConfigureAwait(false);

                // ConfigureAwait(false) may leave this code off the UI thread, so the message box
                // goes through the dispatcher.
                if (quotations.Count == 0)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        MessageBox.Show("No quotations were found.", "Import Quotation", MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                    return;
                }

                // Customers are fetched in one query for the distinct ids instead of one per
                // quotation. A quotation whose customer is missing just shows blank customer
                // columns.
                var customerIds = quotations.Select(q => q.CustomerId).Distinct().ToList();
                var customers = await db.Customers
                    .AsNoTracking()
                    .Where(c => customerIds.Contains(c.Id))
                    .ToListAsync()
                    .ConfigureAwait(false);
                customerLookup = customers.ToDictionary(c => c.Id, c => c);

                // Maps each product on any listed line to its VAT flag. Products absent from the
                // database are not in this map.
                var productIds = quotations.SelectMany(q => q.Lines).Select(l => l.ProductId).Distinct().ToList();
                vatApplicable = await db.Products
                    .AsNoTracking()
                    .Where(p => productIds.Contains(p.Id))
                    .ToDictionaryAsync(p => p.Id, p => p.VatApplicable)
                    .ConfigureAwait(false);
            }

            // Every control access below must run on the UI thread, because the earlier awaits did
            // not resume on it.
            await Dispatcher.InvokeAsync(() =>
            {
                var displayRows = quotations
                    .Select(q =>
                    {
                        customerLookup.TryGetValue(q.CustomerId, out var c);
                        return new QuotationImportRow
                        {
                            QuotationId = q.Id,
                            QuotationNumber = (q.QuotationNumber ?? string.Empty).Trim().ToUpperInvariant(),
                            QuotationDate = q.CreatedUtc.ToLocalTime(),
                            CustomerCode = c?.CustomerCode ?? string.Empty,
                            CustomerName = c?.DisplayName ?? string.Empty,
                            Status = q.Status ?? string.Empty,
                            GrandTotal = q.GrandTotal
                        };
                    })
                    .ToList();

                // A double-click or the Import button sets this captured variable, and it is read
                // after ShowDialog returns.
                QuotationImportRow? selected = null;
                var owner = Window.GetWindow(this);
                var dlg = new Window
                {
                    Title = "Import Quotation",
                    Width = 1000,
                    Height = 600,
                    Owner = owner,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Background = Brushes.White
                };

                var panel = new DockPanel { Margin = new Thickness(10) };
                dlg.Content = panel;

                var grid = new DataGrid
                {
                    AutoGenerateColumns = false,
                    IsReadOnly = true,
                    CanUserAddRows = false,
                    CanUserDeleteRows = false,
                    SelectionMode = DataGridSelectionMode.Single,
                    SelectionUnit = DataGridSelectionUnit.FullRow,
                    ItemsSource = displayRows
                };
                grid.Columns.Add(new DataGridTextColumn { Header = "Quotation No", Binding = new Binding(nameof(QuotationImportRow.QuotationNumber)), Width = 150 });
                grid.Columns.Add(new DataGridTextColumn { Header = "Date", Binding = new Binding(nameof(QuotationImportRow.QuotationDate)) { StringFormat = "yyyy-MM-dd" }, Width = 120 });
                grid.Columns.Add(new DataGridTextColumn { Header = "Customer Code", Binding = new Binding(nameof(QuotationImportRow.CustomerCode)), Width = 150 });
                grid.Columns.Add(new DataGridTextColumn { Header = "Customer Name", Binding = new Binding(nameof(QuotationImportRow.CustomerName)), Width = 260 });
                grid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new Binding(nameof(QuotationImportRow.Status)), Width = 120 });
                grid.Columns.Add(new DataGridTextColumn { Header = "Total", Binding = new Binding(nameof(QuotationImportRow.GrandTotal)) { StringFormat = "0.00" }, Width = 120 });
                // A double-click on empty space leaves SelectedItem null, so the dialog stays
                // open.
                grid.MouseDoubleClick += (_, __) =>
                {
                    selected = grid.SelectedItem as QuotationImportRow;
                    if (selected != null)
                    {
                        dlg.DialogResult = true;
                        dlg.Close();
                    }
                };

                // The button bar is added and docked bottom before the grid, so the grid, added
                // last, fills the remaining space.
                var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
                DockPanel.SetDock(buttonPanel, Dock.Bottom);
                panel.Children.Add(buttonPanel);
                panel.Children.Add(grid);

                var importButton = new Button { Content = "Import", Width = 90, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
                // With no row selected, Import does nothing and the dialog stays open.
                importButton.Click += (_, __) =>
                {
                    selected = grid.SelectedItem as QuotationImportRow;
                    if (selected == null)
                        return;

                    dlg.DialogResult = true;
                    dlg.Close();
                };
                buttonPanel.Children.Add(importButton);

                var cancelButton = new Button { Content = "Cancel", Width = 90, Height = 28 };
                cancelButton.Click += (_, __) =>
                {
                    dlg.DialogResult = false;
                    dlg.Close();
                };
                buttonPanel.Children.Add(cancelButton);

                // ShowDialog blocks until one of the handlers closes the window. Closing with the
                // title bar gives a result that is not true, which counts as a cancel.
                var owned = dlg.ShowDialog() == true;
                if (!owned || selected == null)
                    return;

                // The full entity, with its lines, is looked up again by id from the list loaded
                // earlier. The display row holds only summary fields.
                var quote = quotations.FirstOrDefault(q => q.Id == selected.QuotationId);
                if (quote == null)
                {
                    MessageBox.Show("The selected quotation could not be loaded.", "Import Quotation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (!customerLookup.TryGetValue(quote.CustomerId, out var customer) || customer == null)
                {
                    MessageBox.Show("The quotation customer could not be loaded.", "Import Quotation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The quotation's own rep is preferred, and blank values fall back to the
                // logged-in session below.
                var repCode = (quote.RepCode ?? string.Empty).Trim();
                var repName = (quote.RepName ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(repCode))
                {
                    var session = CurrentUserSession.Current;
                    // The candidates are tried in the order given. The session lookups go by
                    // property name, so several spellings are offered.
                    repCode = FirstNonEmpty(
                        GetStringByName(session, "LoginName"),
                        GetStringByName(session, "UserName"),
                        GetStringByName(session, "Username"),
                        GetStringByName(session, "Code"));
                }

                if (string.IsNullOrWhiteSpace(repName))
                {
                    // The rep code comes last, so a rep with no name gets the code as the name.
                    repName = FirstNonEmpty(
                        GetStringByName(CurrentUserSession.Current, "DisplayName"),
                        GetStringByName(CurrentUserSession.Current, "Name"),
                        GetStringByName(CurrentUserSession.Current, "FullName"),
                        repCode);
                }

                // This check comes before ResetScreenForSalesOrderLoad, so a failed import leaves
                // the current screen untouched.
                if (string.IsNullOrWhiteSpace(repCode))
                {
                    MessageBox.Show("Enter a Rep Code on the sales order before importing, or ensure you are logged in.", "Import Quotation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                ResetScreenForSalesOrderLoad();

                txtDate.Text = quote.CreatedUtc.ToLocalTime().ToShortDateString();
                // The quotation's reference goes into the order number box. The quotation number
                // becomes the customer reference, upper-cased as in the picker.
                txtOrderNumber.Text = (quote.Reference ?? string.Empty).Trim();
                txtCustomerRef.Text = (quote.QuotationNumber ?? string.Empty).Trim().ToUpperInvariant();

                PopulateHeaderFromCustomer(customer);

                // These are set after PopulateHeaderFromCustomer, so the rep resolved above is
                // what stays in these boxes.
                txtRepCode.Text = repCode;
                txtRepName.Text = repName;

                _rows.Clear();
                foreach (var line in quote.Lines)
                {
                    // A zero or negative quantity becomes 1. For example, 0 or -3 both import as
                    // 1, while 2.5 stays 2.5.
                    var usedQty = line.Quantity <= 0 ? 1m : line.Quantity;
                    var price = line.UnitPrice;
                    var row = CreateLineRow();
                    row.ProductId = line.ProductId;
                    row.ItemNumber = (line.Sku ?? string.Empty).Trim().ToUpperInvariant();
                    row.Gr = (line.Description ?? string.Empty).Trim().ToUpperInvariant();
                    row.Quantity = usedQty;
                    // Both price fields start at the quotation's unit price, and any discount is
                    // cleared before Recalculate works out the row.
                    row.PriceIncl = price;
                    row.PriceIncl2 = price;
                    row.Discount = 0;
                    // VAT applies only when the company is VAT-registered. A product missing from
                    // the lookup counts as VAT-applicable.
                    row.VatApplicable = _isVatRegistered && vatApplicable.GetValueOrDefault(line.ProductId, true);
                    row.Recalculate();
                    _rows.Add(row);
                }

                // The grid is padded to at least 12 rows. For example, a 3-line quotation gets 9
                // blank rows.
                while (_rows.Count < 12)
                    _rows.Add(CreateLineRow());
                // If the last row still holds data, as with 15 imported lines and no padding, one
                // blank row is appended for entry.
                if (IsLastRowMeaningful())
                    _rows.Add(CreateLineRow());

                UpdateGridTotals();

                txtOrderNumber.Focus();
                txtOrderNumber.SelectAll();
            });
        }
        catch (Exception ex)
        {
            // Any failure in loading or in the dispatcher callback ends here, and the full
            // exception text is shown.
            MessageBox.Show(ex.ToString(), "Import Quotation", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Leaves an existing document number alone and only fills an empty box with the preview
    /// number.
    /// </summary>
    private async Task EnsureSalesOrderNumberAssignedAsync()
    {
        // Stops a second call from starting while an earlier one is still awaiting the preview
        // number.
        if (_docNumberBusy)
            return;

        _docNumberBusy = true;
        try
        {
            var existing = (txtDocumentNumber.Text ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(existing))
                return;

            // ConfigureAwait(true) resumes on the UI thread, which is needed to set the text box.
            var number = await GetPreviewSalesOrderNumberAsync().ConfigureAwait(true);
            txtDocumentNumber.Text = number;
        }
        finally
        {
            // This runs on the early return and on exceptions too, so the flag never stays set.
            _docNumberBusy = false;
        }
    }
}
