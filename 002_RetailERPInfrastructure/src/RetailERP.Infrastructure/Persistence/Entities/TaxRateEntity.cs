/*
 * Stores one rate as a percentage, with zero-rated and exempt flags, a SarsVatCategory
 * classification and active and default flags. A new instance starts active and not default.
 */
namespace RetailERP.Infrastructure.Persistence.Entities;

/// <summary>
/// VAT rate master.
/// </summary>
public sealed class TaxRateEntity
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal RatePercent { get; set; }
    public bool IsZeroRated { get; set; }
    public bool IsExempt { get; set; }
    public SarsVatCategory SarsVatCategory { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDefault { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
}
