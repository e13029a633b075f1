namespace RetailERP.Application.Dtos;

/// <summary>Row shape for the purchase register report.</summary>
public sealed record PurchaseRegisterRowDto(
    DateTime PostedDate,
    string Reference,
    string SupplierCode,
    string SupplierName,
    string Description,
    decimal Subtotal,
    decimal Vat,
    decimal Total);
