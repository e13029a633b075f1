/*
 * Immutable input for recording a sale, with line items, totals and a free-text Status string.
 */
namespace RetailERP.Application.Dtos.Sales;

public sealed record CreateSaleDto(
    string SaleNumber,
    Guid CustomerId,
    DateTime SaleUtc,
    IReadOnlyList<CreateSaleLineDto> Lines,
    decimal Subtotal,
    decimal TaxTotal,
    decimal GrandTotal,
    string Status);
