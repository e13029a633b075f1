/*
 * Returns whatever list the repository's GetAllAsync produces, handing back its task directly
 * without awaiting, filtering or paging.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Sales;

namespace RetailERP.Application.UseCases.Sales;

public sealed class GetAllSalesUseCase
{
    private readonly ISalesRepository _sales;

    public GetAllSalesUseCase(ISalesRepository sales)
    {
        _sales = sales;
    }

    public Task<IReadOnlyList<SaleDto>> ExecuteAsync(CancellationToken cancellationToken = default)
        => _sales.GetAllAsync(cancellationToken);
}
