/*
 * Builds the stock valuation report from the VAT settings on the earliest-created company settings
 * row and from every product, sorted by SKU then name. Each product's unit cost excluding VAT is
 * resolved in memory by ProductPriceResolver and multiplied by its stock on hand. Both reads run
 * without change tracking.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Pricing;
using static RetailERP.Application.UseCases.Inventory.GetStockValuationReport;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Infrastructure.Queries;

public sealed class GetStockValuationReportQuery : IStockValuationReportQuery
{
    private readonly RetailErpDbContext _db;

    public GetStockValuationReportQuery(RetailErpDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public async Task<QueryResult> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var company = await _db.CompanySettings.AsNoTracking()
            .OrderBy(x => x.CreatedUtc)
            .Select(x => new { x.IsVatRegistered, x.StandardVatRate })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // With no settings row the company counts as not VAT registered and the rate stays 0.
        var companyVatRegistered = company?.IsVatRegistered ?? false;
        // The stored rate is a percentage, so 15 becomes 0.15; a registered company with a rate of
        // zero or less falls back to 0.15.
        var vatRate = companyVatRegistered
            ? (company?.StandardVatRate ?? 0m) > 0m
                ? company!.StandardVatRate / 100m
                : 0.15m
            : 0m;

        // A nonzero StockQuantity wins over the StockOnHand column, and sorting uses the untrimmed
        // SKU and name.
        var rows = await _db.Products.AsNoTracking()
            .Select(product => new
            {
                product.Id,
                Sku = product.Sku ?? "",
                ProductName = product.Name ?? "",
                StockOnHand = product.StockQuantity != 0 ? product.StockQuantity : product.StockOnHand,
                product.CostExVat,
                product.CostInclVat,
                product.Price,
                product.VatApplicable,
            })
            .OrderBy(x => x.Sku)
            .ThenBy(x => x.ProductName)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var output = rows.Select(x =>
        {
            var unitCost = ProductPriceResolver.ResolveUnitCostEx(
                new ProductPriceInput(x.CostExVat, x.CostInclVat, null, null, x.Price, x.VatApplicable),
                companyVatRegistered,
                vatRate);
            // The line value is stock times unit cost, so 10 units at 2.50 give 25.00.
            return new QueryRow(x.Id, x.Sku.Trim(), x.ProductName.Trim(), x.StockOnHand, unitCost, x.StockOnHand * unitCost);
        }).ToList();

        return new QueryResult(output);
    }
}
