/*
 * Holds one customer row as mapped to the database: a required code and display name, optional
 * contact and tax details, an active flag, an optional VAT category id and the owning company id.
 */
using System;

namespace RetailERP.Infrastructure.Persistence;

public sealed class CustomerEntity
{
    public Guid Id { get; set; }
    public string CustomerCode { get; set; }
    public string DisplayName { get; set; }
    public string? Address { get; set; }
    public string? CityCode { get; set; }
    public string? ContactName { get; set; }
    public string? VatNumber { get; set; }
    public string? RegistrationNumber { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public bool IsActive { get; set; }
    public Guid? SarsVatCategoryId { get; set; }
    public Guid CompanyId { get; set; }
    public DateTime CreatedUtc { get; set; }
}
