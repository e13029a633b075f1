/*
 * Immutable record holding a product's on-hand quantity and when it was last updated.
 */
using System;

namespace RetailERP.Application.Dtos.Inventory;

public sealed record StockItemDto(
    Guid Id,
    Guid ProductId,
    decimal QuantityOnHand,
    DateTime UpdatedUtc
);
