/*
 * Describes one sale line; LineTotal is supplied rather than computed, and Discount is zero when
 * omitted.
 */
namespace RetailERP.Application.Dtos.Sales;

public sealed record CreateSaleLineDto(
    Guid ProductId,
    string Sku,
    string Description,
    decimal Quantity,
    decimal UnitPrice,
    decimal LineTotal,
    decimal Discount = 0);
