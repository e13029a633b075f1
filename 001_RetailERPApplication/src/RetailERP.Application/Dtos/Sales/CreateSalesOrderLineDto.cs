/*
 * Immutable record carrying one sales-order line to create: the product, quantity, unit price,
 * discount, tax and totals.
 */
using System;

namespace RetailERP.Application.Dtos.Sales
{
    public sealed record CreateSalesOrderLineDto(
        Guid    ProductId,
        string  Sku,
        string  Description,
        decimal Quantity,
        decimal UnitPrice,
        decimal Discount,
        decimal Tax,
        decimal TotalExcl,
        decimal LineTotal);
}
