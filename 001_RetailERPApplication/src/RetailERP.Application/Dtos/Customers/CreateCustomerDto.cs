namespace RetailERP.Application.Dtos.Customers;

/// <summary>
/// Payload for creating a customer.
/// </summary>
/// <param name="CustomerCode">Business customer code.</param>
/// <param name="DisplayName">Display name / legal name.</param>
/// <param name="Address">Free-form address line.</param>
/// <param name="CityCode">Optional city code.</param>
/// <param name="ContactName">Optional primary contact.</param>
/// <param name="Email">Optional email.</param>
/// <param name="Phone">Optional phone.</param>
/// <param name="VatNumber">Optional VAT number.</param>
/// <param name="RegistrationNumber">Optional commercial registration number.</param>
public sealed record CreateCustomerDto(
    string CustomerCode,
    string DisplayName,
    string Address,
    string? CityCode,
    string? ContactName,
    string? Email,
    string? Phone,
    string? VatNumber,
    string? RegistrationNumber);
