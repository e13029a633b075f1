/*
 * Returns the repository's current financial period, or null when it has none, and passes the
 * caller's cancellation token straight through.
 */
namespace RetailERP.Application.UseCases.Accounting;

using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;

/// <summary>
/// Use case: GetCurrentFinancialPeriod
/// </summary>
public sealed class GetCurrentFinancialPeriod
{
    private readonly IAccountingRepository _repository;

    public GetCurrentFinancialPeriod(IAccountingRepository repository)
    {
        // A missing repository fails at construction rather than on the first call.
        _repository = repository ?? throw new System.ArgumentNullException(nameof(repository));
    }

    public async System.Threading.Tasks.Task<FinancialPeriodDto?> ExecuteAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        return await _repository.GetCurrentFinancialPeriodAsync(cancellationToken);
    }
}
