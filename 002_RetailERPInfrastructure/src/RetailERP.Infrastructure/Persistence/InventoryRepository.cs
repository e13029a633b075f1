/*
 * Implements IInventoryRepository over RetailErpDbContext by treating each product row as its own
 * single stock item and keeping a ledger of rows in StockMovements. The read methods use
 * no-tracking queries and map entities to DTOs. The one write, AddStockMovementAsync, loads the
 * product with tracking, rejects a result below zero, passes the new balance to
 * ProductStockQuantity.Set and stages a movement row whose BalanceAfter records it. Nothing here
 * calls SaveChangesAsync, so the caller's later save on the same context is what persists both
 * changes.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Inventory;

namespace RetailERP.Infrastructure.Persistence;

public sealed class InventoryRepository : IInventoryRepository
{
    private readonly RetailErpDbContext _db;

    public InventoryRepository(RetailErpDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// The stock item id is the product id. The method returns null when no product matches, and
    /// uses CreatedUtc as the timestamp when UpdatedUtc has never been set.
    /// </summary>
    public async Task<StockItemDto?> GetStockItemByIdAsync(
        Guid stockItemId,
        CancellationToken ct = default)
    {
        var product = await _db.Products
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == stockItemId, ct)
            .ConfigureAwait(false);

        if (product is null)
        {
            return null;
        }

        return new StockItemDto(
            product.Id,
            product.Id, // ProductId = same as Id for stock item
            product.StockQuantity,
            product.UpdatedUtc ?? product.CreatedUtc);
    }

    /// <summary>
    /// Because a product maps to exactly one stock item, the result is either empty (unknown
    /// product) or holds exactly one item, built the same way as in GetStockItemByIdAsync.
    /// </summary>
    public async Task<IReadOnlyList<StockItemDto>> GetStockForProductAsync(
        Guid productId,
        CancellationToken ct = default)
    {
        var product = await _db.Products
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == productId, ct)
            .ConfigureAwait(false);

        if (product is null)
        {
            return Array.Empty<StockItemDto>();
        }

        var stockItem = new StockItemDto(
            product.Id,
            product.Id,
            product.StockQuantity,
            product.UpdatedUtc ?? product.CreatedUtc);

        return new[] { stockItem };
    }

    public async Task AddStockMovementAsync(
        StockMovementDto stockMovement,
        CancellationToken ct = default)
    {
        if (stockMovement is null)
        {
            throw new ArgumentNullException(nameof(stockMovement));
        }

        // This query has no AsNoTracking, so the returned product is tracked by the context and
        // the stock change made below is picked up when the caller saves.
        var product = await _db.Products
            .FirstOrDefaultAsync(p => p.Id == stockMovement.ProductId, ct)
            .ConfigureAwait(false);

        if (product is null)
        {
            throw new InvalidOperationException(
                $"Product not found for ProductId={stockMovement.ProductId}.");
        }

        // Any Class other than 1 returns silently, with no error, no stock change and no movement
        // row.
        if (product.Class != 1)
        {
            return;
        }

        // A negative delta removes stock. For example, current 5 with delta -8 gives -3, which
        // throws with Current=5, Delta=-8, Result=-3 and leaves stock and the ledger unchanged.
        var newStock = product.StockQuantity + stockMovement.QuantityDelta;
        if (newStock < 0m)
        {
            throw new InvalidOperationException(
                $"Insufficient stock for ProductId={stockMovement.ProductId}. " +
                $"Current={product.StockQuantity:0.##}, Delta={stockMovement.QuantityDelta:0.##}, Result={newStock:0.##}.");
        }

        // A default MovedUtc counts as unset and becomes the current UTC time. The same value is
        // also stored as CreatedUtc, the column GetStockMovementsAsync filters and sorts on.
        var movedUtc = stockMovement.MovedUtc == default
            ? DateTime.UtcNow
            : stockMovement.MovedUtc;

        ProductStockQuantity.Set(product, newStock);

        // Persist movement
        var movement = new StockMovementEntity
        {
            Id = stockMovement.Id,
            ProductId = stockMovement.ProductId,

            MovementDate = movedUtc,
            MovementType = ResolveMovementType(
                stockMovement.QuantityDelta,
                stockMovement.Reason),

            QuantityChange = stockMovement.QuantityDelta,
            UnitCost = 0m,
            TotalCost = 0m,
            BalanceAfter = newStock,

            Reason = stockMovement.Reason,
            Reference = stockMovement.Reference,
            Notes = null,
            CreatedBy = stockMovement.CreatedBy,
            CreatedUtc = movedUtc
        };

        // AddAsync only stages the row; the unit and total cost are recorded as zero.
        await _db.StockMovements.AddAsync(movement, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Pages one product's movements, newest first, with an optional inclusive date range on
    /// CreatedUtc.
    /// </summary>
    public async Task<IReadOnlyList<StockMovementDto>> GetStockMovementsAsync(
        Guid productId,
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        int skip = 0,
        int take = 500,
        CancellationToken ct = default)
    {
        // Bad paging input is corrected instead of rejected: a negative skip becomes 0.
        if (skip < 0)
        {
            skip = 0;
        }

        // A take of zero or less falls back to the default page size of 500.
        if (take <= 0)
        {
            take = 500;
        }

        // A reversed range is swapped, so from 10 March and to 1 March queries 1 to 10 March
        // instead of returning nothing.
        if (fromUtc.HasValue && toUtc.HasValue && fromUtc.Value > toUtc.Value)
        {
            (fromUtc, toUtc) = (toUtc, fromUtc);
        }

        var query = _db.StockMovements
            .AsNoTracking()
            .Where(m => m.ProductId == productId);

        if (fromUtc.HasValue)
        {
            query = query.Where(m => m.CreatedUtc >= fromUtc.Value);
        }

        if (toUtc.HasValue)
        {
            query = query.Where(m => m.CreatedUtc <= toUtc.Value);
        }

        var movements = await query
            .OrderByDescending(m => m.CreatedUtc)
            .Skip(skip)
            .Take(take)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // The projection runs in memory on the fetched page; CreatedBy is set through the
        // initializer, since it is not a constructor argument.
        return movements
            .Select(m => new StockMovementDto(
                m.Id,
                m.ProductId,
                m.QuantityChange,
                m.CreatedUtc,
                m.Reason,
                m.Reference)
            {
                CreatedBy = m.CreatedBy
            })
            .ToList();
    }

    /// <summary>
    /// Maps a free-text reason to a movement type. A non-blank reason wins over the quantity sign.
    /// </summary>
    private static string ResolveMovementType(
        decimal quantityDelta,
        string? reason)
    {
        if (!string.IsNullOrWhiteSpace(reason))
        {
            // Matching is on the trimmed text and ignores case, so " purchase " and "GOODS
            // RECEIPT" both give "Receipt".
            var normalizedReason = reason.Trim();

            if (normalizedReason.Equals("Sale", StringComparison.OrdinalIgnoreCase))
            {
                return "Sale";
            }

            if (
                normalizedReason.Equals("Purchase", StringComparison.OrdinalIgnoreCase) ||
                normalizedReason.Equals("Receipt", StringComparison.OrdinalIgnoreCase) ||
                normalizedReason.Equals("Goods Receipt", StringComparison.OrdinalIgnoreCase))
            {
                return "Receipt";
            }

            if (
                normalizedReason.Equals("Opening", StringComparison.OrdinalIgnoreCase) ||
                normalizedReason.Equals("Opening Balance", StringComparison.OrdinalIgnoreCase))
            {
                return "OpeningBalance";
            }

            if (normalizedReason.Equals("Adjustment", StringComparison.OrdinalIgnoreCase))
            {
                return "Adjustment";
            }

            // An unrecognised reason is kept as written, only trimmed.
            return normalizedReason;
        }

        // With no usable reason, only the sign of the delta decides: positive gives Increase,
        // negative gives Decrease, and zero gives NoChange.
        if (quantityDelta > 0m)
        {
            return "Increase";
        }

        if (quantityDelta < 0m)
        {
            return "Decrease";
        }

        return "NoChange";
    }
}
