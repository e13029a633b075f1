/*
 * Immutable supplier-update payload whose payment terms default to an accounting constant.
 */
using RetailERP.Application.Accounting;

namespace RetailERP.Application.Dtos.Suppliers;

/// <summary>
/// Omitting PaymentTermsDays uses that constant, which C# requires to be compile-time and bakes
/// into each caller.
/// </summary>
public sealed record UpdateSupplierDto(
    string DisplayName,
    string? Email,
    string? Phone,
    bool IsActive,
    string? AddressLine1,
    string? AddressLine2,
    string? AddressLine3,
    string? AddressLine4,
    string? CityCode,
    string? ContactName,
    string? VatNumber,
    string? CompanyRegistrationNumber,
    int PaymentTermsDays = SupplierPaymentTerms.DefaultDays);
