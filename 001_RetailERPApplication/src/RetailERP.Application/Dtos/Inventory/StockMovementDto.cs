/*
 * Record of one stock quantity change for a product, with its reason and reference.
 */
using System;

namespace RetailERP.Application.Dtos.Inventory;

public sealed record StockMovementDto(
    Guid Id,
    Guid ProductId,
    decimal QuantityDelta,
    DateTime MovedUtc,
    string Reason,
    string Reference
)
{
    /// <summary>
    /// Not a constructor parameter; null unless set in an initializer.
    /// </summary>
    public string CreatedBy { get; init; }
}
