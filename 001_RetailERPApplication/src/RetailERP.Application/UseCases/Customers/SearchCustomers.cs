/*
 * Searches customers a page at a time: the handler forwards the query text, skip and take (0 and
 * 50 by default) to the repository's SearchAsync.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Customers;

namespace RetailERP.Application.UseCases.Customers;

public sealed record SearchCustomersQuery(string Query, int Skip = 0, int Take = 50);

public sealed class SearchCustomersHandler
{
    private readonly ICustomerRepository _customers;

    public SearchCustomersHandler(ICustomerRepository customers)
    {
        _customers = customers;
    }

    public async Task<IReadOnlyList<CustomerDto>> HandleAsync(SearchCustomersQuery query, CancellationToken ct = default)
    {
        // A null query becomes an empty string, so SearchAsync never receives null text.
        var q = query.Query ?? string.Empty;
        return await _customers.SearchAsync(q, query.Skip, query.Take, ct);
    }
}
