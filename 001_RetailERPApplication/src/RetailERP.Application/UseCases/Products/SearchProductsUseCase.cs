/*
 * Forwards a text search with paging to the product repository, replacing a null search text with
 * an empty string. Skip and Take default to 0 and 100 and are passed unchanged.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Products;

namespace RetailERP.Application.UseCases.Products;

public sealed record SearchProductsQuery(string Query, int Skip = 0, int Take = 100);

public sealed class SearchProductsHandler
{
    private readonly IProductRepository _products;

    public SearchProductsHandler(IProductRepository products) => _products = products;

    public async Task<IReadOnlyList<ProductDto>> HandleAsync(SearchProductsQuery query, CancellationToken ct = default)
    {
        var q = query.Query ?? string.Empty;
        return await _products.SearchAsync(q, query.Skip, query.Take, ct);
    }
}
