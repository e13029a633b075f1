/*
 * Computes the cost of goods sold for invoice lines from product cost prices held in a lookup
 * dictionary. CalculateCogsTotal uses GetUnitCost for each usable line, rounds each line's cost to
 * cents, then rounds the sum.
 */
namespace RetailERP.Infrastructure.Persistence;

internal static class InvoiceCogsHelper
{
    public static decimal CalculateCogsTotal(
        IEnumerable<(Guid ProductId, decimal Qty)> lines,
        IReadOnlyDictionary<Guid, ProductEntity> productsById)
    {
        var totalCost = 0m;

        foreach (var line in lines)
        {
            // Lines with an empty product id, a zero or negative quantity, an unknown product, a
            // Class other than 1 or no positive cost add nothing to the total, and none of these
            // cases throws.
            if (line.ProductId == Guid.Empty || line.Qty <= 0m)
            {
                continue;
            }

            if (!productsById.TryGetValue(line.ProductId, out var product))
            {
                continue;
            }

            if (product.Class != 1)
            {
                continue;
            }

            var unitCost = GetUnitCost(product);
            if (unitCost <= 0m)
            {
                continue;
            }

            // Rounding is done per line, away from zero. For example, 0.5 × 2.25 = 1.125 becomes
            // 1.13 before it is added.
            totalCost += Math.Round(
                line.Qty * unitCost,
                2,
                MidpointRounding.AwayFromZero);
        }

        return Math.Round(totalCost, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Prefers a positive CostExVat. It falls back to a positive CostInclVat and returns 0 when
    /// neither is set above zero. The chosen value is rounded to two decimals.
    /// </summary>
    public static decimal GetUnitCost(ProductEntity product)
    {
        if (product.CostExVat.HasValue)
        {
            var exVat = product.CostExVat.Value;
            if (exVat > 0m)
            {
                return Math.Round(exVat, 2, MidpointRounding.AwayFromZero);
            }
        }

        if (product.CostInclVat.HasValue)
        {
            var inclVat = product.CostInclVat.Value;
            if (inclVat > 0m)
            {
                return Math.Round(inclVat, 2, MidpointRounding.AwayFromZero);
            }
        }

        return 0m;
    }
}
