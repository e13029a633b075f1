/*
 * Carries the input for creating a supplier: the code and display name are required, while
 * address, contact and registration details may be null.
 */
using RetailERP.Application.Accounting;

namespace RetailERP.Application.Dtos.Suppliers;

/// <summary>
/// A caller that omits PaymentTermsDays gets SupplierPaymentTerms.DefaultDays, which must be a
/// compile-time constant to serve as a default.
/// </summary>
public sealed record CreateSupplierDto(
    string SupplierCode,
    string DisplayName,
    string? AddressLine1,
    string? AddressLine2,
    string? AddressLine3,
    string? AddressLine4,
    string? CityCode,
    string? ContactName,
    string? Email,
    string? Phone,
    string? VatNumber,
    string? CompanyRegistrationNumber,
    int PaymentTermsDays = SupplierPaymentTerms.DefaultDays);
