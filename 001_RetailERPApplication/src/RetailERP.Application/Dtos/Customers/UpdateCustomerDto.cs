/*
 * Immutable record carrying the fields for a customer update; only DisplayName and IsActive are
 * non-nullable, and every other field may be null.
 */
namespace RetailERP.Application.Dtos.Customers;

public sealed record UpdateCustomerDto(
    string? CustomerCode,
    string DisplayName,
    string? Address,
    string? CityCode,
    string? ContactName,
    string? Email,
    string? Phone,
    string? VatNumber,
    string? RegistrationNumber,
    bool IsActive);
