namespace RetailERP.Infrastructure.Persistence.Entities;

/// <summary>
/// BR-104 — Payment method master (e.g. Cash, Card machine, Bank transfer).
/// </summary>
public sealed class PaymentMethodEntity
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsCash { get; set; }
    public bool IsBank { get; set; }
    public bool IsCard { get; set; }
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
}
