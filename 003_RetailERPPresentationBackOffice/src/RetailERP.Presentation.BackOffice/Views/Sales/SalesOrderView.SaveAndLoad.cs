/*
 * Saves, reloads and fills in the customer for the sales order screen. SaveSalesOrderAsync reads
 * the header boxes and the _rows grid, checks them in a fixed order, then passes the totals to
 * AcceptDocumentAsync, which runs the AcceptSalesOrder use case. _lastSaveSucceeded and
 * _lastAcceptedOrderId record the outcome. Reloading goes from the results dialog or the document
 * number box through a database lookup into LoadSalesOrderIntoScreenAsync, which clears the screen
 * and rebuilds the grid on the UI thread. The account box handlers find a customer by exact code,
 * exact name or a single partial match, and fall back to search or not-found dialogs.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ClosedXML.Excel;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using RetailERP.Application.Dtos.Sales;
using RetailERP.Application.UseCases.Sales;
using RetailERP.Infrastructure;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

public partial class SalesOrderView : UserControl
{
    /// <summary>
    /// Validates the screen and saves it as an accepted order. Every early return leaves the view
    /// unchanged apart from focus and, for a rep failure, the rep name box.
    /// </summary>
    private async Task SaveSalesOrderAsync()
    {
        // Cleared first so that any validation return or exception leaves the flag false. It is
        // set to true only after the use case returns an id.
        _lastSaveSucceeded = false;

        var docNo = (txtDocumentNumber.Text ?? string.Empty).Trim().ToUpperInvariant();
        var accountCode = (txtAccount.Text ?? string.Empty).Trim();
        var dateText = (txtDate.Text ?? string.Empty).Trim();
        var reference = BuildReference();
        // Only rows with an item number are saved. Blank padding rows in the grid are dropped
        // here, so they never reach the line checks or the totals.
        var meaningfulRows = _rows.Where(r => !string.IsNullOrWhiteSpace(r.ItemNumber)).ToList();
        var docNote = (txtDocNote.Text ?? string.Empty).Trim();
        var repCode = (txtRepCode.Text ?? string.Empty).Trim();
        var repName = (txtRepName.Text ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(docNo))
        {
            MessageBox.Show(
                "Sales Order Number is required.",
                "Save Sales Order",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            txtDocumentNumber.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(accountCode))
        {
            MessageBox.Show(
                "Customer account is required.",
                "Save Sales Order",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            txtAccount.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(repCode))
        {
            MessageBox.Show(
                "Rep Code is required. Enter a valid active user before saving.",
                "Rep Validation",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            txtRepCode.Focus();
            txtRepCode.SelectAll();
            return;
        }

        // A fresh context is built for each save and disposed at the end of the method.
        // ConfigureAwait(true) on the queries keeps the continuations on the UI thread, because
        // the message boxes and text boxes below need that thread.
        var cs = ResolveConnectionString();

        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(cs)
            .Options;

        await using var db = new RetailErpDbContext(options);

        // The rep code is matched against the login name. The record must exist, be active and
        // have a non-blank display name before the order can be saved.
        var repUser = await db.AppUsers
            .AsNoTracking()
            .FirstOrDefaultAsync(u => u.LoginName == repCode)
            .ConfigureAwait(true);

        if (repUser is null)
        {
            MessageBox.Show(
                "Rep Code not found.",
                "Rep Validation",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            txtRepName.Text = string.Empty;
            txtRepCode.Focus();
            txtRepCode.SelectAll();
            return;
        }

        if (!repUser.IsActive)
        {
            MessageBox.Show(
                "Selected Rep is inactive.",
                "Rep Validation",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            txtRepName.Text = string.Empty;
            txtRepCode.Focus();
            txtRepCode.SelectAll();
            return;
        }

        var resolvedRepName = (repUser.DisplayName ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(resolvedRepName))
        {
            MessageBox.Show(
                "Selected Rep does not have a valid name.",
                "Rep Validation",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            txtRepName.Text = string.Empty;
            txtRepCode.Focus();
            txtRepCode.SelectAll();
            return;
        }

        // The stored display name replaces the typed name only when they differ beyond letter
        // case. If the typed text is "jane doe" and the stored name is "Jane Doe", the typed
        // casing is kept and saved.
        if (!string.Equals(repName, resolvedRepName, StringComparison.OrdinalIgnoreCase))
        {
            repName = resolvedRepName;
            txtRepName.Text = resolvedRepName;
        }

        if (meaningfulRows.Count == 0)
        {
            MessageBox.Show(
                "At least one sales order line is required.",
                "Save Sales Order",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            MoveToCell(0, 0);
            return;
        }

        // Stops at the first bad line and names it by its item number. Lines after it are not
        // checked until it is corrected.
        foreach (var row in meaningfulRows)
        {
            if (row.ProductId == Guid.Empty)
            {
                MessageBox.Show(
                    $"Line '{row.ItemNumber}' has no product selected. Use F3 to search for the item.",
                    "Save Sales Order",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (row.Quantity <= 0)
            {
                MessageBox.Show(
                    $"Line '{row.ItemNumber}' must have a quantity greater than zero.",
                    "Save Sales Order",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }
        }

        // Parsed after the rep and line checks. An unreadable or empty date silently becomes the
        // current time rather than blocking the save.
        var createdUtc = ParseDocumentDateToUtc(dateText);

        var customer = await ResolveCustomerAsync(db, accountCode).ConfigureAwait(true);

        if (customer is null)
        {
            MessageBox.Show(
                "Customer could not be resolved for this sales order.",
                "Save Sales Order",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            txtAccount.Focus();
            txtAccount.SelectAll();
            return;
        }

        // Header totals are plain sums of the per-row values already in the grid. Nothing is
        // recalculated here.
        var totalExcl = meaningfulRows.Sum(r => r.TotalExcl);
        var totalTax = meaningfulRows.Sum(r => r.Tax);
        var totalIncl = meaningfulRows.Sum(r => r.TotalIncl);

        try
        {
            _lastAcceptedOrderId = await AcceptDocumentAsync(
                docNo, customer, createdUtc, meaningfulRows, reference, docNote,
                repCode, repName, totalExcl, totalTax, totalIncl);
            _lastSaveSucceeded = true;
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(
                ex.Message,
                "Save Sales Order",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.ToString(),
                "Save Sales Order",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>Accepts the validated document; QuotationView and InvoiceView save their own documents.</summary>
    protected virtual async Task<Guid> AcceptDocumentAsync(
        string docNo,
        CustomerEntity customer,
        DateTime createdUtc,
        List<SalesOrderLineRow> meaningfulRows,
        string? reference,
        string? docNote,
        string repCode,
        string repName,
        decimal totalExcl,
        decimal totalTax,
        decimal totalIncl)
    {
        // A new DI scope is created for each save, so the use case and its scoped dependencies are
        // resolved fresh and disposed when this method returns.
        using var scope = App.Services.CreateScope();

        var useCase = scope.ServiceProvider.GetRequiredService<AcceptSalesOrder>();

        // Item number and description are upper-cased. The unit price is PriceIncl unless it is
        // zero, then PriceIncl2. For example, PriceIncl 0 with PriceIncl2 115.00 sends 115.00.
        var lines = meaningfulRows
            .Select(row => new CreateSalesOrderLineDto(
                row.ProductId,
                (row.ItemNumber ?? string.Empty).Trim().ToUpperInvariant(),
                (row.Gr ?? string.Empty).Trim().ToUpperInvariant(),
                row.Quantity,
                row.PriceIncl != 0 ? row.PriceIncl : row.PriceIncl2,
                row.Discount,
                row.Tax,
                row.TotalExcl,
                row.TotalIncl))
            .ToList();

        // A blank note is sent as null. The reference comes from BuildReference, which also yields
        // null for a blank order number box.
        var command = new UpsertAcceptedSalesOrderDto(
            SalesOrderNumber: docNo,
            CustomerId: customer.Id,
            OrderDateUtc: createdUtc,
            Lines: lines,
            Subtotal: totalExcl,
            TaxTotal: totalTax,
            GrandTotal: totalIncl,
            Reference: reference,
            Notes: string.IsNullOrWhiteSpace(docNote) ? null : docNote,
            RepCode: repCode,
            RepName: repName);

        var result = await useCase.ExecuteAsync(command).ConfigureAwait(false);

        // This id becomes _lastAcceptedOrderId in the caller.
        return result.Id;
    }

    /// <summary>
    /// Opens the order list with an empty filter. Only an OK result with a non-blank number
    /// continues. The number is written into the document number box because the reload reads it
    /// from there.
    /// </summary>
    protected virtual async Task OpenSalesOrderResultsDialogAsync()
    {
        try
        {
            var owner = Window.GetWindow(this);

            var dialog = new SalesOrderResultsDialog(string.Empty)
            {
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.SelectedSalesOrderNumber))
                return;

            txtDocumentNumber.Text = dialog.SelectedSalesOrderNumber.Trim().ToUpperInvariant();
            await ReloadSalesOrderByDocumentNumberAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.ToString(),
                "Sales Order List Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Reads the order number from the box and requires any one of the four listed permissions. It
    /// then loads the order with its lines, without tracking, and records its id as the last
    /// accepted order before showing it.
    /// </summary>
    private async Task ReloadSalesOrderByDocumentNumberAsync()
    {
        try
        {
            var docNo = (txtDocumentNumber.Text ?? string.Empty).Trim().ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(docNo))
            {
                MessageBox.Show(
                    "Enter a Sales Order Number first, then use F2 or right-click to reload it.",
                    "Reload Sales Order",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (!EnsureAnyPermission(
                "Sales Order Reload",
                "You do not have permission to load sales orders.",
                "sales.list_orders",
                "sales.amend_order",
                "sales.cancel_order",
                "sales.approve_order"))
                return;

            var cs = ResolveConnectionString();

            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(cs)
                .Options;

            await using var db = new RetailErpDbContext(options);

            var salesOrder = await db.SalesOrders
                .AsNoTracking()
                .Include(x => x.Lines)
                .FirstOrDefaultAsync(x => x.SalesOrderNumber == docNo)
                .ConfigureAwait(false);

            if (salesOrder is null)
            {
                MessageBox.Show(
                    $"Sales Order {docNo} was not found.",
                    "Reload Sales Order",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            _lastAcceptedOrderId = salesOrder.Id;

            await LoadSalesOrderIntoScreenAsync(salesOrder).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.ToString(),
                "Reload Sales Order Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// The customer and the products' VAT flags are fetched before any UI work. Those awaits use
    /// ConfigureAwait(false), so every control update is wrapped in Dispatcher.InvokeAsync to run
    /// on the UI thread.
    /// </summary>
    protected async Task LoadSalesOrderIntoScreenAsync(SalesOrderEntity salesOrder)
    {
        var cs = ResolveConnectionString();

        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(cs)
            .Options;

        await using var db = new RetailErpDbContext(options);

        var customer = await db.Customers
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == salesOrder.CustomerId)
            .ConfigureAwait(false);

        // Builds a product id to VatApplicable map with one query for all lines, instead of one
        // query per line.
        var productIds = salesOrder.Lines.Select(l => l.ProductId).ToList();
        var vatApplicable = await db.Products
            .AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.VatApplicable)
            .ConfigureAwait(false);

        await Dispatcher.InvokeAsync(() =>
        {
            // Clears every header field first, so values from a previously shown order or customer
            // cannot survive into this one.
            ResetScreenForSalesOrderLoad();

            txtDocumentNumber.Text = (salesOrder.SalesOrderNumber ?? string.Empty).Trim().ToUpperInvariant();
            txtDate.Text = salesOrder.CreatedUtc.ToLocalTime().ToShortDateString();
            txtOrderNumber.Text = (salesOrder.Reference ?? string.Empty).Trim();

            if (customer is not null)
            {
                PopulateHeaderFromCustomer(customer);
            }

            txtRepCode.Text = string.IsNullOrWhiteSpace(salesOrder.RepCode) ? string.Empty : salesOrder.RepCode.Trim();
            txtRepName.Text = string.IsNullOrWhiteSpace(salesOrder.RepName) ? string.Empty : salesOrder.RepName.Trim();
            txtDocNote.Text = salesOrder.Notes ?? string.Empty;

            _rows.Clear();

            // Lines are shown sorted by SKU, not in their saved order.
            foreach (var line in salesOrder.Lines.OrderBy(x => x.Sku))
            {
                // A stored quantity of zero or less is shown as 1. For example, a line saved with
                // quantity 0 appears with quantity 1.
                var qty = line.Quantity <= 0 ? 1m : line.Quantity;
                var incl = line.UnitPrice;
                var disc = line.Discount;

                var excl = line.TotalExcl;
                var tax = line.Tax;
                var lineTotal = line.LineTotal;

                var row = CreateLineRow();
                row.ProductId = line.ProductId;
                row.ItemNumber = (line.Sku ?? string.Empty).Trim().ToUpperInvariant();
                row.Gr = (line.Description ?? string.Empty).Trim().ToUpperInvariant();
                row.Quantity = qty;
                row.PriceIncl = incl;
                row.PriceIncl2 = incl;
                row.Discount = disc;
                // VAT applies only when the company is VAT registered. A product missing from the
                // map counts as VAT applicable.
                row.VatApplicable = _isVatRegistered && vatApplicable.GetValueOrDefault(line.ProductId, true);
                row.TotalExcl = Round2(excl);
                row.Tax = Round2(tax);
                row.TotalIncl = Round2(lineTotal);

                // Because quantity is forced positive above, the inner check always passes, so any
                // line whose stored inclusive total is zero is recalculated from its quantity and
                // price.
                if (row.TotalIncl == 0)
                {
                    if (row.Quantity != 0 || row.PriceIncl != 0 || row.PriceIncl2 != 0)
                        row.Recalculate();
                }

                _rows.Add(row);
            }

            // Pads the grid to at least 12 rows for entry. An order with 13 lines gets no padding.
            while (_rows.Count < 12)
            {
                _rows.Add(CreateLineRow());
            }

            // One more blank row is added when the last row already holds data, such as when the
            // order has 12 or more lines.
            if (IsLastRowMeaningful())
                _rows.Add(CreateLineRow());

            UpdateGridTotals();

            txtDocumentNumber.Focus();
            txtDocumentNumber.SelectAll();
        });
    }

    /// <summary>
    /// Restores the header to defaults: the date becomes today and the numeric boxes show zero
    /// values. The delivery controls are null-checked before use.
    /// </summary>
    private void ResetScreenForSalesOrderLoad()
    {
        txtAccount.Text = string.Empty;
        txtName.Text = string.Empty;
        txtAddress.Text = string.Empty;
        txtCode.Text = string.Empty;
        txtMemo.Text = string.Empty;

        txtDocumentNumber.Text = string.Empty;
        txtOrderNumber.Text = string.Empty;
        txtDate.Text = DateTime.Now.ToShortDateString();
        txtCustomerRef.Text = string.Empty;
        txtRepCode.Text = string.Empty;
        txtRepName.Text = string.Empty;
        txtTerms.Text = string.Empty;
        txtDocNote.Text = string.Empty;

        txtDebtorDiscount.Text = "0.00";
        txtLine.Text = "0";
        txtCreditBalances.Text = "0.00";
        txtGridTotal.Text = "0.00";

        if (chkDelivery != null)
            chkDelivery.IsChecked = false;

        if (txtDeliveryAddress != null)
        {
            txtDeliveryAddress.Text = string.Empty;
            txtDeliveryAddress.Visibility = Visibility.Collapsed;
        }

        txtBottomItem.Text = string.Empty;
        txtAvailableValue.Text = "0.00";
        txtOnHandValue.Text = "0.00";
        txtOnOrderValue.Text = "0.00";

        _rows.Clear();
    }

    /// <summary>
    /// The order number box is saved as the reference. Whitespace-only text gives null instead of
    /// an empty string.
    /// </summary>
    private string? BuildReference()
    {
        var orderNumber = (txtOrderNumber.Text ?? string.Empty).Trim();

        if (!string.IsNullOrWhiteSpace(orderNumber))
            return orderNumber;

        return null;
    }

    /// <summary>
    /// An empty or unparseable date falls back to the current UTC time. The current culture is
    /// tried before the invariant culture, so an ambiguous day/month text follows the user's
    /// locale.
    /// </summary>
    private static DateTime ParseDocumentDateToUtc(string raw)
    {
        var text = (raw ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(text))
            return DateTime.UtcNow;

        // The document keeps the date typed, as every picked date is kept.
        if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var parsedLocal))
            return DateTime.SpecifyKind(parsedLocal.Date, DateTimeKind.Utc);

        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsedInvariant))
            return DateTime.SpecifyKind(parsedInvariant.Date, DateTimeKind.Utc);

        return DateTime.UtcNow;
    }

    /// <summary>
    /// Tries an exact code match, then an exact display name match, then a substring match on
    /// either field. The lookups run on the same context the save uses.
    /// </summary>
    private static async Task<CustomerEntity?> ResolveCustomerAsync(RetailErpDbContext db, string accountCode)
    {
        var term = accountCode.Trim();

        var customer = await db.Customers
            .FirstOrDefaultAsync(c => c.CustomerCode == term)
            .ConfigureAwait(false);

        if (customer != null)
            return customer;

        customer = await db.Customers
            .FirstOrDefaultAsync(c => c.DisplayName == term)
            .ConfigureAwait(false);

        if (customer != null)
            return customer;

        // Taking two rows is enough to tell one match from several. A partial match resolves only
        // when it is unique. For example, "SMI" matching two customers returns null.
        var partial = await db.Customers
            .Where(c => c.CustomerCode.Contains(term) || c.DisplayName.Contains(term))
            .OrderByDescending(c => c.CreatedUtc)
            .Take(2)
            .ToListAsync()
            .ConfigureAwait(false);

        return partial.Count == 1 ? partial[0] : null;
    }

    /// <summary>
    /// F2 opens the customer search preset with the typed text. Handling the preview event stops
    /// the key from reaching the text box.
    /// </summary>
    private void TxtAccount_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F2)
        {
            e.Handled = true;
            OpenCustomerSearchAndPopulate(txtAccount.Text);
        }
    }

    private void TxtAccount_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OpenCustomerSearchAndPopulate(txtAccount.Text);
    }

    /// <summary>
    /// Enter with an empty box opens an unfiltered search. Otherwise the lookup runs without being
    /// awaited, and it catches its own exceptions.
    /// </summary>
    private void TxtAccount_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;

        var term = (txtAccount.Text ?? string.Empty).Trim();

        if (term.Length == 0)
        {
            OpenCustomerSearchAndPopulate();
            return;
        }

        _ = LookupCustomerAndPopulateAsync(term);
    }

    /// <summary>
    /// Works through the loaded customers in tiers, reading fields by several possible property
    /// names. A unique code match wins first, then a unique name match, then the loose match.
    /// Duplicates in one tier fall through to the next.
    /// </summary>
    private async Task LookupCustomerAndPopulateAsync(string term)
    {
        try
        {
            var loadResult = await LoadCustomersAsync().ConfigureAwait(true);

            var exact = loadResult
                .Where(c =>
                    StringEqualsAny(term, GetStringByName(c, "CustomerCode"), GetStringByName(c, "Account"),
                        GetStringByName(c, "AccountNumber"), GetStringByName(c, "CustomerNumber"), GetStringByName(c, "Code")))
                .ToList();

            if (exact.Count == 1)
            {
                PopulateHeaderFromCustomer(exact[0]);
                return;
            }

            var exactName = loadResult
                .Where(c =>
                    StringEqualsAny(term, GetStringByName(c, "DisplayName"), GetStringByName(c, "Name"), GetStringByName(c, "CustomerName")))
                .ToList();

            if (exactName.Count == 1)
            {
                PopulateHeaderFromCustomer(exactName[0]);
                return;
            }

            var loose = loadResult
                .Where(c => CustomerMatchesTerm(c, term))
                .ToList();

            // Several loose matches open the search dialog preset with the term, so the user picks
            // one.
            if (loose.Count > 1)
            {
                OpenCustomerSearchAndPopulate(term);
                return;
            }

            if (loose.Count == 1)
            {
                PopulateHeaderFromCustomer(loose[0]);
                return;
            }

            // No match at all: the user can cancel, retype in the account box, or create a
            // customer, which fills the header when creation succeeds.
            var owner = Window.GetWindow(this);

            var dialog = new CustomerNotFoundDialog(term)
            {
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (dialog.ShowDialog() != true || dialog.Choice == CustomerNotFoundChoice.Cancel)
                return;

            if (dialog.Choice == CustomerNotFoundChoice.Retype)
            {
                txtAccount.Focus();
                txtAccount.SelectAll();
                return;
            }

            if (dialog.Choice == CustomerNotFoundChoice.CreateNewCustomer)
            {
                var created = await CreateNewCustomerFlowAsync(owner, term).ConfigureAwait(true);

                if (created is null)
                {
                    txtAccount.Focus();
                    txtAccount.SelectAll();
                    return;
                }

                PopulateHeaderFromCustomer(created);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.ToString(),
                "Customer Lookup Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Requires any one of the four listed permissions. The chosen action and the selected customer
    /// are read from the dialog by trying several property names, and the first readable value is
    /// used.
    /// </summary>
    private void OpenCustomerSearchAndPopulate(string? preset = null)
    {
        if (!EnsureAnyPermission(
            "Customer Search",
            "You do not have permission to search sales order customers.",
            "sales.enter_order",
            "sales.amend_order",
            "sales.list_orders",
            "sales.approve_order"))
            return;

        try
        {
            var owner = Window.GetWindow(this);

            var dlg = new RetailERP.Presentation.BackOffice.Views.Shared.AccountSearchDialog(preset)
            {
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var dialogResult = dlg.ShowDialog() == true;

            var requestedAction = GetFirstReadablePropertyValue(dlg, new[] { "Action", "SearchAction", "ResultAction", "SelectedAction" });

            // The create-new action is checked before the dialog result, so it works even when the
            // dialog closes without OK. Dispatching lets the creation flow start after this
            // handler returns.
            if (IsCreateNewAction(requestedAction))
            {
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    var created = await CreateNewCustomerFlowAsync(owner, preset).ConfigureAwait(true);

                    if (created is null)
                        return;

                    PopulateHeaderFromCustomer(created);
                });

                return;
            }

            // Without an OK result, or without a readable selection, the header is left unchanged.
            if (!dialogResult)
                return;

            var selected = GetFirstReadablePropertyValue(dlg, new[] { "SelectedCustomer", "SelectedAccount", "SelectedItem", "Result", "SelectedResult" });

            if (selected is null)
                return;

            PopulateHeaderFromCustomer(selected);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.ToString(),
                "Customer Search Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
