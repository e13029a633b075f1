/*
 * Keeps a product's StockQuantity and StockOnHand equal: Set writes the same value to both and
 * stamps UpdatedUtc, and ApplyDelta adds a delta to StockQuantity through Set.
 */
using RetailERP.Domain.Entities;

namespace RetailERP.Infrastructure.Persistence;

internal static class ProductStockQuantity
{
    public static void Set(ProductEntity product, decimal quantity)
    {
        product.StockQuantity = quantity;
        product.StockOnHand = quantity;
        product.UpdatedUtc = DateTime.UtcNow;
    }

    public static void ApplyDelta(ProductEntity product, decimal quantityDelta) =>
        Set(product, product.StockQuantity + quantityDelta);
}
