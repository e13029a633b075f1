/*
 * Runs a sales search by passing the search text and paging window straight to the injected sales
 * repository and returning its results.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Sales;

namespace RetailERP.Application.UseCases.Sales;

public sealed class SearchSalesUseCase
{
    private readonly ISalesRepository _sales;

    public SearchSalesUseCase(ISalesRepository sales)
    {
        _sales = sales;
    }

    /// <summary>
    /// Nothing is checked here, so empty text or negative skip and take values reach SearchAsync as
    /// given.
    /// </summary>
    public Task<IReadOnlyList<SaleDto>> ExecuteAsync(
        string searchText,
        int skip,
        int take,
        CancellationToken cancellationToken = default)
        => _sales.SearchAsync(searchText, skip, take, cancellationToken);
}
