/*
 * Holds one serialised unit of a product, with a free-text Status that defaults to IN_STOCK. It
 * keeps nullable links to the GRV that received the unit and to the invoice and customer it went
 * to, plus deactivation details.
 */
namespace RetailERP.Infrastructure.Persistence.Entities;

public sealed class SerialNumberEntity
{
    public Guid Id { get; set; }
    public Guid ProductId { get; set; }
    public string SerialNumber { get; set; } = string.Empty;
    public string Status { get; set; } = "IN_STOCK";
    public bool IsActive { get; set; } = true;
    public Guid? GrvHeaderId { get; set; }
    public Guid? GrvLineId { get; set; }
    public Guid? InvoiceId { get; set; }
    public Guid? InvoiceLineId { get; set; }
    public Guid? CustomerId { get; set; }
    public DateTime? DeactivatedUtc { get; set; }
    public string? DeactivatedReason { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
}
