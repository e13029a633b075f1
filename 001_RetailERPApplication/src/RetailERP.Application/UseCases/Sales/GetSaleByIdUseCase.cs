/*
 * Looks up one sale by returning the repository's task directly. A null result is passed on to the
 * caller unchanged.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Sales;

namespace RetailERP.Application.UseCases.Sales;

public sealed class GetSaleByIdUseCase
{
    private readonly ISalesRepository _sales;

    public GetSaleByIdUseCase(ISalesRepository sales)
    {
        _sales = sales;
    }

    public Task<SaleDto?> ExecuteAsync(Guid saleId, CancellationToken cancellationToken = default)
        => _sales.GetByIdAsync(saleId, cancellationToken);
}
