/*
 * Applies a customer update through the repository, then, if an audit recorder was supplied,
 * records an "Updated" entry keyed by the customer's id, with its code as reference.
 * SaveChangesAsync on the unit of work runs last, after the update and any audit call.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Customers;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.Customers;

public sealed class UpdateCustomerUseCase
{
    private readonly ICustomerRepository _customers;
    private readonly IUnitOfWork _uow;
    private readonly AuditRecorder? _audit;

    public UpdateCustomerUseCase(
        ICustomerRepository customers,
        IUnitOfWork uow,
        AuditRecorder? audit = null)
    {
        _customers = customers;
        _uow = uow;
        _audit = audit;
    }

    public async Task<CustomerDto?> ExecuteAsync(Guid customerId, UpdateCustomerDto dto, CancellationToken cancellationToken = default)
    {
        var updated = await _customers.UpdateAsync(customerId, dto, cancellationToken).ConfigureAwait(false);
        // A null result from the repository ends the call here: nothing is audited or saved, and
        // the caller receives null.
        if (updated is null)
        {
            return null;
        }

        if (_audit is not null)
        {
            await _audit.RecordAsync(
                "Updated",
                "Customer",
                updated.Id.ToString(),
                reference: updated.CustomerCode,
                description: $"Customer {updated.DisplayName} updated",
                ct: cancellationToken).ConfigureAwait(false);
        }

        // This runs only after a non-null update and after any audit call has finished.
        await _uow.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return updated;
    }
}
