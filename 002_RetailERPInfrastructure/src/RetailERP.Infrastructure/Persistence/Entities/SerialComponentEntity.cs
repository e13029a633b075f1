/*
 * Records one component, by its type and its own serial number, fitted to the serialised item
 * identified by SerialNumberId.
 */
namespace RetailERP.Infrastructure.Persistence.Entities;

public sealed class SerialComponentEntity
{
    public Guid Id { get; set; }
    public Guid SerialNumberId { get; set; }
    public string ComponentType { get; set; } = string.Empty;
    public string ComponentSerialNumber { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
}
