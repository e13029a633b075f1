/*
 * Product catalogue contract: fetch by id or SKU, search with or without paging, create, update,
 * delete and existence checks. Two further members change state beyond a plain product edit:
 * raising on-hand stock from a goods-received line and resolving category names to ids.
 */
using RetailERP.Application.Dtos.Products;

namespace RetailERP.Application.Abstractions.Persistence;

public interface IProductRepository
{
    Task<IReadOnlyList<ProductDto>> GetAllAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a non-nullable ProductDto; ExistsAsync is the bool check for an id without loading
    /// the product.
    /// </summary>
    Task<ProductDto> GetByIdAsync(
        Guid productId,
        CancellationToken cancellationToken = default);

    Task<ProductDto> GetBySkuAsync(
        string sku,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ProductDto>> SearchAsync(
        string? searchText,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Paged overload of the search above; the search text may be null in both.
    /// </summary>
    Task<IReadOnlyList<ProductDto>> SearchAsync(
        string? searchText,
        int skip,
        int take,
        CancellationToken cancellationToken = default);

    Task<ProductDto> CreateAsync(
        CreateProductDto dto,
        CancellationToken cancellationToken = default);

    Task<ProductDto> UpdateAsync(
        Guid productId,
        UpdateProductDto dto,
        CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(
        Guid productId,
        CancellationToken cancellationToken = default);

    Task<bool> ExistsAsync(
        Guid productId,
        CancellationToken cancellationToken = default);

    /// <summary>Increases on-hand from a confirmed GRV line; updates last cost (+ VAT cost when provided).</summary>
    Task ApplyGrvStockIncreaseAsync(
        Guid productId,
        decimal quantity,
        decimal? costExVat = null,
        decimal? costInclVat = null,
        CancellationToken cancellationToken = default);

    /// <summary>Returns the existing <see cref="Guid"/> for the category name; creates a row when missing.</summary>
    Task<Guid> EnsureCategoryAsync(
        string categoryName,
        CancellationToken cancellationToken = default);
}
