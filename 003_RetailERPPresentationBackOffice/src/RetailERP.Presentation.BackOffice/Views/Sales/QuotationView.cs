/*
 * Quotation entry built on the sales order screen: it overrides numbering, saving, printing, email
 * export and the results list so they work against the Quotations table instead. Each database
 * method opens its own DI scope and context, so nothing is tracked between calls. Saving upserts
 * by quotation number and rebuilds every line. A supplier quote import refills the grid, and
 * loading a quotation maps it into a SalesOrderEntity so the base screen can show it. Conversion
 * recalculates the line totals, marks the quotation Converted and passes a new sales order to
 * AcceptSalesOrder.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Sales;
using RetailERP.Application.UseCases.Sales;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Printing;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

/// <summary>Quotation entry: the sales order screen, saved to the Quotations table.</summary>
public sealed class QuotationView : SalesOrderView
{
    private const string QuotationPrefix = "QT";

    /// <summary>
    /// Reads only the numbers carrying the "QT" prefix, without tracking, and hands that list to
    /// NextDocumentNumber to work out the next one.
    /// </summary>
    protected override async Task<string> GetPreviewSalesOrderNumberAsync()
    {
        using var scope = App.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();

        var numbers = await db.Quotations
            .AsNoTracking()
            .Where(q => q.QuotationNumber!.StartsWith(QuotationPrefix))
            .Select(q => q.QuotationNumber)
            .ToListAsync()
            .ConfigureAwait(false);

        return NextDocumentNumber(QuotationPrefix, numbers);
    }

    /// <summary>
    /// Looks the quotation up by number with its lines tracked, so saving an existing number
    /// updates that row rather than adding a second one. A new quotation starts as Open with
    /// exchange rate 1 under the active company.
    /// </summary>
    protected override async Task<Guid> AcceptDocumentAsync(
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
        using var scope = App.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();

        var quotation = await db.Quotations
            .Include(q => q.Lines)
            .FirstOrDefaultAsync(q => q.QuotationNumber == docNo)
            .ConfigureAwait(false);

        if (quotation is null)
        {
            quotation = new QuotationEntity
            {
                Id = Guid.NewGuid(),
                QuotationNumber = docNo,
                CompanyId = CompanySession.ActiveCompanyId,
                Status = "Open",
                ExchangeRate = 1m
            };
            db.Quotations.Add(quotation);
        }

        quotation.CustomerId = customer.Id;
        quotation.CustomerCode = customer.CustomerCode;
        quotation.CustomerName = customer.DisplayName;
        quotation.CreatedUtc = createdUtc;
        quotation.Reference = reference;
        // A blank or whitespace-only note is stored as null.
        quotation.Notes = string.IsNullOrWhiteSpace(docNote) ? null : docNote;
        quotation.RepCode = repCode;
        quotation.RepName = repName;
        quotation.Subtotal = totalExcl;
        quotation.TaxTotal = totalTax;
        quotation.GrandTotal = totalIncl;

        // The lines must be loaded by the Include above so the old ones are cleared. Resaving a
        // quotation with three meaningful rows leaves exactly those three lines.
        quotation.Lines.Clear();
        foreach (var row in meaningfulRows)
        {
            quotation.Lines.Add(new QuotationLineEntity
            {
                ProductId = row.ProductId,
                Sku = (row.ItemNumber ?? string.Empty).Trim().ToUpperInvariant(),
                Description = (row.Gr ?? string.Empty).Trim().ToUpperInvariant(),
                Quantity = row.Quantity,
                UnitPrice = row.PriceIncl != 0 ? row.PriceIncl : row.PriceIncl2,
                LineTotal = row.TotalIncl
            });
        }

        await db.SaveChangesAsync().ConfigureAwait(false);
        return quotation.Id;
    }

    protected override Task PrintDocumentAsync(Guid documentId)
        => DocumentPrintService.PrintQuotationAsync(documentId);

    protected override Task<DocumentEmailPayload?> BuildEmailPayloadAsync(Guid documentId)
        => DocumentEmailExport.BuildQuotationAsync(documentId);

    /// <summary>
    /// Any failure while picking or loading is shown as the full exception text instead of
    /// propagating.
    /// </summary>
    protected override async Task OpenSalesOrderResultsDialogAsync()
    {
        try
        {
            if (await PickQuotationAsync("Quotation List").ConfigureAwait(true) is Guid quotationId)
                await LoadQuotationByIdAsync(quotationId).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Quotation List Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Replaces every grid row with the imported lines. A missing product id becomes Guid.Empty,
    /// the SKU falls back to the supplier code, and a blank description falls back to the product
    /// name.
    /// </summary>
    public Task ApplySupplierQuoteImportAsync(IReadOnlyList<SupplierQuoteImportService.MappedQuoteLine> lines)
    {
        _rows.Clear();

        foreach (var line in lines)
        {
            var row = CreateLineRow();
            row.ProductId = line.ProductId ?? Guid.Empty;
            row.ItemNumber = (line.MatchedSku ?? line.SupplierCode).Trim().ToUpperInvariant();
            row.Gr = (string.IsNullOrWhiteSpace(line.Description) ? line.ProductName ?? string.Empty : line.Description).Trim().ToUpperInvariant();
            row.Quantity = line.Quantity;
            row.PriceIncl = line.SellPriceIncl;
            // Both price columns get the same sell price, so UnitPrice is the same whichever
            // column is read on save.
            row.PriceIncl2 = line.SellPriceIncl;
            row.VatApplicable = line.VatApplicable;
            row.Recalculate();
            _rows.Add(row);
        }

        // Runs at least once, so there is always a blank row after the imports, and then pads the
        // grid to 12 rows. Five lines give 12 rows; fifteen lines give 16.
        do
        {
            _rows.Add(CreateLineRow());
        }
        while (_rows.Count < 12);

        UpdateGridTotals();
        return Task.CompletedTask;
    }

    public async Task LoadQuotationByIdAsync(Guid quotationId)
    {
        using var scope = App.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();

        var quotation = await db.Quotations
            .AsNoTracking()
            .Include(q => q.Lines)
            .FirstOrDefaultAsync(q => q.Id == quotationId)
            .ConfigureAwait(true);

        // When the quotation is not found, the method returns before the field at the end is
        // changed.
        if (quotation is null)
        {
            MessageBox.Show("The selected quotation could not be found.", "Quotation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The sales order screen takes the quotation as it would a sales order; line totals are recalculated.
        await LoadSalesOrderIntoScreenAsync(new SalesOrderEntity
        {
            SalesOrderNumber = quotation.QuotationNumber,
            CustomerId = quotation.CustomerId,
            CreatedUtc = quotation.CreatedUtc,
            Reference = quotation.Reference,
            Notes = quotation.Notes,
            RepCode = quotation.RepCode,
            RepName = quotation.RepName,
            Lines = quotation.Lines
                .Select(l => new SalesOrderLineEntity
                {
                    ProductId = l.ProductId,
                    Sku = l.Sku,
                    Description = l.Description,
                    Quantity = l.Quantity,
                    UnitPrice = l.UnitPrice
                })
                .ToList()
        }).ConfigureAwait(true);

        // Assigned only after the screen has been loaded from the quotation.
        _lastAcceptedOrderId = quotation.Id;
    }

    private async Task OpenQuotationListForConvertToSalesOrderAsync()
    {
        const string title = "Convert to Sales Order";

        if (await PickQuotationAsync(title).ConfigureAwait(true) is not Guid quotationId)
            return;

        using var scope = App.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();

        // The quotation is tracked here because its Status is changed below.
        var quotation = await db.Quotations
            .Include(q => q.Lines)
            .FirstOrDefaultAsync(q => q.Id == quotationId)
            .ConfigureAwait(true);

        if (quotation is null)
        {
            MessageBox.Show("The selected quotation could not be found.", title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only these three statuses block conversion; any other value, such as Open, goes ahead.
        if (quotation.Status is "Converted" or "Cancelled" or "Cleaned")
        {
            MessageBox.Show($"Quotation {quotation.QuotationNumber} is {quotation.Status} and cannot be converted.", title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var vatState = await SalesDocumentVatState.LoadAsync().ConfigureAwait(true);
        var productIds = quotation.Lines.Select(l => l.ProductId).ToList();
        // Reads the VAT flag for every product on the quotation in one query. A product missing
        // from this map is treated as VAT-applicable by the GetValueOrDefault below.
        var vatApplicable = await db.Products
            .AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.VatApplicable)
            .ConfigureAwait(true);

        var lines = quotation.Lines
            .Select(l =>
            {
                // The stored unit price is passed for both price arguments, with a zero discount.
                var (totalExcl, tax, totalIncl) = SalesLineTotalsCalculator.CalculateLine(
                    l.Quantity,
                    l.UnitPrice,
                    l.UnitPrice,
                    0m,
                    vatApplicable.GetValueOrDefault(l.ProductId, true),
                    vatState);

                return new CreateSalesOrderLineDto(
                    l.ProductId,
                    l.Sku ?? string.Empty,
                    l.Description ?? string.Empty,
                    l.Quantity,
                    l.UnitPrice,
                    0m,
                    tax,
                    totalExcl,
                    totalIncl);
            })
            .ToList();

        // Calls the base implementation so the order gets the sales order number sequence, not the
        // "QT" one from the override above.
        var salesOrderNumber = await base.GetPreviewSalesOrderNumberAsync().ConfigureAwait(true);

        // Saved together with the sales order.
        quotation.Status = "Converted";

        // The header totals are the sums of the recalculated line values.
        var salesOrder = await scope.ServiceProvider.GetRequiredService<AcceptSalesOrder>()
            .ExecuteAsync(new UpsertAcceptedSalesOrderDto(
                salesOrderNumber,
                quotation.CustomerId,
                DateTime.UtcNow,
                lines,
                lines.Sum(l => l.TotalExcl),
                lines.Sum(l => l.Tax),
                lines.Sum(l => l.LineTotal),
                Reference: quotation.Reference,
                Notes: quotation.Notes,
                RepCode: quotation.RepCode,
                RepName: quotation.RepName))
            .ConfigureAwait(true);

        MessageBox.Show(
            $"Sales Order {salesOrder.SalesOrderNumber} created from quotation {quotation.QuotationNumber}.",
            title,
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private async Task<Guid?> PickQuotationAsync(string title)
    {
        // Also returns null when there are no rows, after telling the user that none were found.
        var rows = await MainWindow.LoadQuotationResultRowsAsync().ConfigureAwait(true);

        if (rows.Count == 0)
        {
            MessageBox.Show("No quotations were found.", title, MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        var dialog = new QuotationResultsDialog(rows)
        {
            Owner = Window.GetWindow(this),
            Title = title,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // ShowDialog returns a nullable bool; only true yields the selected id, while a cancelled
        // or closed dialog yields null.
        return dialog.ShowDialog() == true ? dialog.SelectedQuotationId : null;
    }
}
