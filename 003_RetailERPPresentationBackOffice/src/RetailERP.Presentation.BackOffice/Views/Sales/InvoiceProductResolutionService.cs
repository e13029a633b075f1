/*
 * Finds one product by item code for invoice entry. It reads the product with a fresh database
 * context and returns a ProductLookupData, or null when nothing matches.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

internal static partial class InvoiceProductResolutionService
{
    internal static async Task<ProductLookupData?> FindProductAsync(string itemCode)
    {
        var code = NormalizeProductCode(itemCode);
        // A code that is blank after normalising returns null without opening a database context.
        if (string.IsNullOrWhiteSpace(code)) return null;

        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(ResolveConnectionString())
            .Options;

        await using var db = new RetailErpDbContext(options);

        // The SKU is upper-cased before comparing, while the barcode is compared as stored. The
        // left join keeps products that have no category; for them, the category name comes back
        // empty.
        return await (
                from p in db.Products.AsNoTracking()
                where p.Sku.ToUpper() == code || p.Barcode == code
                join c in db.ProductCategories.AsNoTracking() on p.CategoryId equals c.Id into categories
                from c in categories.DefaultIfEmpty()
                select new ProductLookupData(
                    p.Id,
                    p.Sku,
                    p.Name,
                    p.Description ?? string.Empty,
                    p.Price,
                    c != null ? c.Name : string.Empty,
                    p.Barcode ?? string.Empty,
                    p.IsActive,
                    p.VatApplicable))
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);
    }
}
