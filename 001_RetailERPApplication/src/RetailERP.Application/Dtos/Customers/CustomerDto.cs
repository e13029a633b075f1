using System;

namespace RetailERP.Application.Dtos.Customers;

/// <summary>
/// Read-model for customer master data.
/// </summary>
public sealed record CustomerDto(
    Guid Id,
    string CustomerCode,
    string DisplayName,
    string Address,
    string? CityCode,
    string? ContactName,
    string? Email,
    string? Phone,
    string? VatNumber,
    string? RegistrationNumber,
    bool IsActive,
    System.DateTime CreatedUtc);
