/*
 * Wraps a customer sales query in a record and forwards its fields unchanged to the repository.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Sales;

namespace RetailERP.Application.UseCases.Sales;

/// <summary>
/// The defaults leave both date bounds null and page with Skip 0 and Take 100. None of these values
/// are checked before they reach the repository.
/// </summary>
public sealed record GetSalesForCustomerQuery(
    Guid CustomerId,
    DateTime? FromUtc = null,
    DateTime? ToUtc = null,
    int Skip = 0,
    int Take = 100);

public sealed class GetSalesForCustomerHandler
{
    private readonly ISalesRepository _sales;

    public GetSalesForCustomerHandler(ISalesRepository sales)
    {
        _sales = sales;
    }

    public async Task<IReadOnlyList<SaleDto>> HandleAsync(GetSalesForCustomerQuery query, CancellationToken ct = default)
        => await _sales.GetSalesForCustomerAsync(query.CustomerId, query.FromUtc, query.ToUtc, query.Skip, query.Take, ct);
}
