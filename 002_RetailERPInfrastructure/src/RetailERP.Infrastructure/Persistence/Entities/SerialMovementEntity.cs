/*
 * Logs one status change of a serialised item: its movement type, optional previous status and new
 * status. It also holds nullable links to the GRV, invoice, customer or workshop job involved.
 */
namespace RetailERP.Infrastructure.Persistence.Entities;

public sealed class SerialMovementEntity
{
    public Guid Id { get; set; }
    public Guid SerialNumberId { get; set; }
    public string MovementType { get; set; } = string.Empty;
    public string? PreviousStatus { get; set; }
    public string NewStatus { get; set; } = string.Empty;
    public Guid? GrvHeaderId { get; set; }
    public Guid? InvoiceId { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid? WorkshopJobId { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? Notes { get; set; }
    public string? PerformedBy { get; set; }
    public DateTime MovementUtc { get; set; }
    public DateTime CreatedUtc { get; set; }
}
