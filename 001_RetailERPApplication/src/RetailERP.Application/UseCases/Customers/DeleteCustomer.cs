/*
 * Deletes a customer by id. When the repository reports success, it records a "Deleted" audit
 * entry if an AuditRecorder was supplied, then saves through the unit of work.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.Customers;

public sealed class DeleteCustomerUseCase
{
    private readonly ICustomerRepository _customers;
    private readonly IUnitOfWork _uow;
    private readonly AuditRecorder? _audit;

    public DeleteCustomerUseCase(ICustomerRepository customers, IUnitOfWork uow, AuditRecorder? audit = null)
    {
        _customers = customers;
        _uow = uow;
        _audit = audit;
    }

    public async Task<bool> ExecuteAsync(Guid customerId, CancellationToken cancellationToken = default)
    {
        // Read before deleting so the audit entry can still name the customer; a null result does
        // not stop the delete from running.
        var existing = await _customers.GetByIdAsync(customerId, cancellationToken).ConfigureAwait(false);
        var result = await _customers.DeleteAsync(customerId, cancellationToken).ConfigureAwait(false);
        // A false result returns at once, so nothing is audited or saved.
        if (!result) return false;
        if (_audit is not null)
            await _audit.RecordAsync("Deleted", "Customer", customerId.ToString(), existing?.CustomerCode, existing is null ? $"Customer {customerId} deleted" : $"Customer {existing.DisplayName} deleted", null, null, cancellationToken).ConfigureAwait(false);
        await _uow.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }
}
