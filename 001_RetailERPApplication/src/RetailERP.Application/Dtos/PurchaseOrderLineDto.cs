/*
 * Carries one purchase order line: product, SKU, decimal quantity, unit cost and notes.
 */
namespace RetailERP.Application.Dtos;

public sealed record PurchaseOrderLineDto(
    Guid ProductId,
    string ProductSku,
    decimal Quantity,
    decimal UnitCost,
    string? Notes);
