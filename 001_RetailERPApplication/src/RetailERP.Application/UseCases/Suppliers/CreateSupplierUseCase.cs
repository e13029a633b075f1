/*
 * Creates a supplier through the repository, optionally records a "Created" audit entry, then
 * calls SaveChangesAsync on the unit of work. Unlike the customer update, there is no null branch:
 * the created DTO is always audited when a recorder exists, saved and returned.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Suppliers;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.Suppliers;

public sealed class CreateSupplierUseCase
{
    private readonly ISupplierRepository _suppliers;
    private readonly IUnitOfWork _uow;
    private readonly AuditRecorder? _audit;

    public CreateSupplierUseCase(
        ISupplierRepository suppliers,
        IUnitOfWork uow,
        AuditRecorder? audit = null)
    {
        _suppliers = suppliers;
        _uow = uow;
        _audit = audit;
    }

    public async Task<SupplierDto> ExecuteAsync(CreateSupplierDto dto, CancellationToken cancellationToken = default)
    {
        var created = await _suppliers.CreateAsync(dto, cancellationToken).ConfigureAwait(false);

        // The recorder defaults to null in the constructor. Without it, the supplier is still
        // created and saved, with no audit entry.
        if (_audit is not null)
        {
            await _audit.RecordAsync(
                "Created",
                "Supplier",
                created.Id.ToString(),
                reference: created.SupplierCode,
                description: $"Supplier {created.DisplayName} created",
                ct: cancellationToken).ConfigureAwait(false);
        }

        // This is called after the audit call completes.
        await _uow.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return created;
    }
}
