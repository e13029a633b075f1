/*
 * A plain company record holding name, registration, tax, address and contact fields. Every string
 * starts empty, so none is null on a new instance, and IsActive starts true.
 */
namespace RetailERP.Infrastructure.Persistence;

public sealed class CompanyEntity
{
    /// <summary>
    /// Primary key by EF Core's Id naming convention.
    /// </summary>
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string TradingName { get; set; } = string.Empty;

    public string RegistrationNo { get; set; } = string.Empty;

    public string VatNumber { get; set; } = string.Empty;

    public string AddressLine1 { get; set; } = string.Empty;

    public string AddressLine2 { get; set; } = string.Empty;

    public string City { get; set; } = string.Empty;

    public string Province { get; set; } = string.Empty;

    public string PostalCode { get; set; } = string.Empty;

    public string Phone { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;

    public DateTime CreatedUtc { get; set; }
}
