/*
 * Reads stock records by stock id or product id, and adds and pages stock movements.
 */
using RetailERP.Application.Dtos.Inventory;

namespace RetailERP.Application.Abstractions.Persistence;

public interface IInventoryRepository
{
    /// <summary>Loads a row from <c>StockItem</c> by primary key (stock record id), not by <c>Product.Id</c>.</summary>
    Task<StockItemDto?> GetStockItemByIdAsync(
        Guid stockItemId,
        CancellationToken ct = default);

    /// <summary>
    /// Keyed by product id, unlike GetStockItemByIdAsync, and returns a list because one product
    /// may map to several stock rows.
    /// </summary>
    Task<IReadOnlyList<StockItemDto>> GetStockForProductAsync(
        Guid productId,
        CancellationToken ct = default);

    Task AddStockMovementAsync(
        StockMovementDto stockMovement,
        CancellationToken ct = default);

    /// <summary>
    /// Date bounds are optional; when paging is omitted, the defaults pass skip 0 and take 500.
    /// </summary>
    Task<IReadOnlyList<StockMovementDto>> GetStockMovementsAsync(
        Guid productId,
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        int skip = 0,
        int take = 500,
        CancellationToken ct = default);
}
