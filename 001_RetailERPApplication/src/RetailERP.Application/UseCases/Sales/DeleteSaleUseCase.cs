/*
 * Deletes a sale by id, optionally records an audit entry, then saves. A false from the repository
 * returns false at once, with no audit entry and no save.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.Sales;

public sealed class DeleteSaleUseCase
{
    private readonly ISalesRepository _sales;
    private readonly IUnitOfWork _uow;
    private readonly AuditRecorder? _audit;

    public DeleteSaleUseCase(ISalesRepository sales, IUnitOfWork uow, AuditRecorder? audit = null)
    {
        _sales = sales;
        _uow = uow;
        _audit = audit;
    }

    public async Task<bool> ExecuteAsync(Guid saleId, CancellationToken cancellationToken = default)
    {
        var ok = await _sales.DeleteAsync(saleId, cancellationToken).ConfigureAwait(false);
        if (!ok) return false;
        // The audit recorder is optional. When one is injected, its entry is written before
        // SaveChangesAsync is called.
        if (_audit is not null) await _audit.RecordAsync("Deleted", "Sale", saleId.ToString(), null, $"Sale {saleId} deleted", null, null, cancellationToken).ConfigureAwait(false);
        await _uow.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }
}
