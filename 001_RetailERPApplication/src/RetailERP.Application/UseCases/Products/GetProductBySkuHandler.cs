/*
 * Looks up a single product by SKU and returns the repository's DTO, or null when the repository
 * finds none.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Products;

namespace RetailERP.Application.UseCases.Products;

public sealed class GetProductBySkuHandler
{
    private readonly IProductRepository _products;

    public GetProductBySkuHandler(IProductRepository products)
    {
        _products = products;
    }

    public async Task<ProductDto?> HandleAsync(GetProductBySkuQuery query, CancellationToken ct = default)
    {
        // The Sku is passed exactly as given, with no trimming or empty check here.
        return await _products.GetBySkuAsync(query.Sku, ct).ConfigureAwait(false);
    }
}
