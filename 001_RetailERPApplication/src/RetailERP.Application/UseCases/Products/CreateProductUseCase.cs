/*
 * Creates a product through the repository, optionally records an audit entry for it, then saves
 * through the unit of work and returns the created DTO. The audit step runs only when an
 * AuditRecorder was supplied, and saving comes last, after both steps.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Products;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.Products;

public sealed class CreateProductUseCase
{
    private readonly IProductRepository _products;
    private readonly IUnitOfWork _uow;
    /// <summary>
    /// Optional: when null, products are still created and saved but no audit entry is written.
    /// </summary>
    private readonly AuditRecorder? _audit;

    public CreateProductUseCase(IProductRepository products, IUnitOfWork uow, AuditRecorder? audit = null)
    {
        _products = products;
        _uow = uow;
        _audit = audit;
    }

    public async Task<ProductDto> ExecuteAsync(CreateProductDto dto, CancellationToken cancellationToken = default)
    {
        // The repository returns the created DTO, whose Id, Sku and Name feed the audit entry
        // below.
        var created = await _products.CreateAsync(dto, cancellationToken).ConfigureAwait(false);

        if (_audit is not null)
        {
            await _audit.RecordAsync(
                action: "Created",
                entityName: "Product",
                entityId: created.Id.ToString(),
                reference: created.Sku,
                description: $"Product {created.Name} created",
                extraDetails: null,
                occurredUtc: null,
                ct: cancellationToken).ConfigureAwait(false);
        }

        // The save runs only after the audit call, so an exception from recording propagates
        // before this method saves anything.
        await _uow.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return created;
    }
}
