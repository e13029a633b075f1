/*
 * Carries the SKU to look up for a get-product-by-SKU query.
 */
using RetailERP.Application.Dtos.Products;

namespace RetailERP.Application.UseCases.Products;

public sealed record GetProductBySkuQuery(string Sku);
