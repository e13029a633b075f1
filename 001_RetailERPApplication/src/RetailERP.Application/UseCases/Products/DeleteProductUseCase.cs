/*
 * Deletes a product by id, optionally audits the deletion, then saves through the unit of work.
 * The product is read before deletion so the audit entry can still carry its SKU and name. A
 * delete that removes nothing returns false early, with no audit entry and no save.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.Products;

public sealed class DeleteProductUseCase
{
    private readonly IProductRepository _products;
    private readonly IUnitOfWork _uow;
    private readonly AuditRecorder? _audit;

    public DeleteProductUseCase(IProductRepository products, IUnitOfWork uow, AuditRecorder? audit = null)
    {
        _products = products ?? throw new ArgumentNullException(nameof(products));
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        _audit = audit;
    }

    /// <returns>True if a row was removed; false if the product was not found.</returns>
    public async Task<bool> ExecuteAsync(Guid productId, CancellationToken ct = default)
    {
        // Guid.Empty is rejected up front, so the repository is never asked to look up or delete
        // it.
        if (productId == Guid.Empty)
            throw new ArgumentException("ProductId is required.", nameof(productId));

        // Read before deleting: once the row is removed, its SKU and name are no longer available
        // for the audit description. Null here does not stop the delete attempt.
        var existing = await _products.GetByIdAsync(productId, ct).ConfigureAwait(false);

        var deleted = await _products.DeleteAsync(productId, ct).ConfigureAwait(false);
        // Not found: return without auditing or saving, so a missing id leaves no trace.
        if (!deleted)
            return false;

        if (_audit is not null)
        {
            // When the earlier read returned null, the reference is null and the description falls
            // back to the id, for example "Product 3f2a… deleted".
            await _audit.RecordAsync(
                action: "Deleted",
                entityName: "Product",
                entityId: productId.ToString(),
                reference: existing?.Sku,
                description: existing is null ? $"Product {productId} deleted" : $"Product {existing.Name} deleted",
                extraDetails: null,
                occurredUtc: null,
                ct: ct).ConfigureAwait(false);
        }

        // Runs only after a successful delete, and after the optional audit call.
        await _uow.SaveChangesAsync(ct).ConfigureAwait(false);
        return true;
    }
}
