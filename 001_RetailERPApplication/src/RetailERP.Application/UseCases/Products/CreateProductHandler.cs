/*
 * Holds a product repository, rejecting a null one at construction. HandleAsync accepts a
 * CreateProductCommand but returns no product: it ends by throwing InvalidOperationException,
 * which callers see when they await the returned task.
 */
using System.Runtime.CompilerServices;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Products;

namespace RetailERP.Application.UseCases.Products;

public sealed class CreateProductHandler
{
    private readonly IProductRepository _products;

    public CreateProductHandler(IProductRepository products)
    {
        _products = products ?? throw new ArgumentNullException(nameof(products));
    }

    public async Task<ProductDto> HandleAsync(CreateProductCommand command, CancellationToken ct = default)
    {
        await Task.CompletedTask.ConfigureAwait(false);
        throw new InvalidOperationException(
            "CreateProductHandler is a stub and must NOT be used. Use CreateProductUseCase instead.");
    }
}
