/*
 * Applies a product update through the repository, records an audit entry when both an updated
 * product and a recorder are present, and then saves. SaveChangesAsync runs even when UpdateAsync
 * returns null. In that case the audit entry is skipped and the null result reaches the caller
 * through the null-forgiving return.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Products;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.Products;

public sealed class UpdateProductUseCase
{
    private readonly IProductRepository _products;
    private readonly IUnitOfWork _uow;
    private readonly AuditRecorder? _audit;

    public UpdateProductUseCase(IProductRepository products, IUnitOfWork uow, AuditRecorder? audit = null)
    {
        _products = products ?? throw new ArgumentNullException(nameof(products));
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        _audit = audit;
    }

    public async Task<ProductDto> ExecuteAsync(Guid productId, UpdateProductDto dto, CancellationToken ct = default)
    {
        if (productId == Guid.Empty)
            throw new ArgumentException("ProductId is required.", nameof(productId));
        if (dto is null)
            throw new ArgumentNullException(nameof(dto));

        var updated = await _products.UpdateAsync(productId, dto, ct).ConfigureAwait(false);

        // Both conditions are needed: a null update leaves no Id or Sku to audit, and a missing
        // recorder means auditing is turned off.
        if (updated is not null && _audit is not null)
        {
            await _audit.RecordAsync(
                    "Updated",
                    "Product",
                    updated.Id.ToString(),
                    updated.Sku,
                    $"Product {updated.Name} updated",
                    ct: ct)
                .ConfigureAwait(false);
        }

        await _uow.SaveChangesAsync(ct).ConfigureAwait(false);

        return updated!;
    }
}
