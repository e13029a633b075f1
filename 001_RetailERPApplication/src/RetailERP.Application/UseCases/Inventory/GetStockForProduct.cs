/*
 * Rejects an empty product id and otherwise returns the repository's stock items for that product
 * as given. Nothing is written, so no unit of work is needed.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Inventory;

namespace RetailERP.Application.UseCases.Inventory;

public sealed class GetStockForProduct
{
    private readonly IInventoryRepository _repository;

    public GetStockForProduct(IInventoryRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public async Task<IReadOnlyList<StockItemDto>> ExecuteAsync(
        Guid productId,
        CancellationToken cancellationToken = default)
    {
        if (productId == Guid.Empty)
            throw new ArgumentException("ProductId cannot be empty.", nameof(productId));

        return await _repository.GetStockForProductAsync(productId, cancellationToken);
    }
}
