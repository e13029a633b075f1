/*
 * Rejects an empty stock item id and otherwise returns the repository's lookup result. That result
 * is nullable, so callers must handle a missing item; nothing is written.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Inventory;

namespace RetailERP.Application.UseCases.Inventory;

public sealed class GetStockItemById
{
    private readonly IInventoryRepository _repository;

    public GetStockItemById(IInventoryRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public async Task<StockItemDto?> ExecuteAsync(
        Guid stockItemId,
        CancellationToken cancellationToken = default)
    {
        if (stockItemId == Guid.Empty)
            throw new ArgumentException("StockItemId cannot be empty.", nameof(stockItemId));

        return await _repository.GetStockItemByIdAsync(stockItemId, cancellationToken);
    }
}
