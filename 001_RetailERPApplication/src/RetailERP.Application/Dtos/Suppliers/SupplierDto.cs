/*
 * Immutable supplier record with optional email and phone, payment terms in days and an active
 * flag.
 */
namespace RetailERP.Application.Dtos.Suppliers;

public sealed record SupplierDto(
    Guid Id,
    string SupplierCode,
    string DisplayName,
    string? Email,
    string? Phone,
    int PaymentTermsDays,
    bool IsActive,
    DateTime CreatedUtc);
