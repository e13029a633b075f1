namespace RetailERP.Application.Dtos;

/// <summary>
/// List item shape for purchase orders.
/// </summary>
public sealed record PurchaseOrderListItemDto(
    Guid Id,
    string PurchaseOrderNumber,
    DateTime OrderDateUtc,
    string SupplierName,
    string Status,
    string SupplierReference,
    string SupplierCode);
