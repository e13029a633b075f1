/*
 * Carries one purchase order's header fields together with its list of line records.
 */
namespace RetailERP.Application.Dtos;

public sealed record PurchaseOrderDetailsDto(
    Guid Id,
    string SupplierCode,
    DateTime OrderDateUtc,
    string? Notes,
    IReadOnlyList<PurchaseOrderLineDto> Lines);
