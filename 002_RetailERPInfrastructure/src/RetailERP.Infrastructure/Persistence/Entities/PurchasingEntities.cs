/*
 * Stored goods-received vouchers with their lines, and allocations of supplier payments to
 * invoices.
 */
namespace RetailERP.Infrastructure.Persistence.Entities.Purchasing;

public sealed class GrvHeaderEntity
{
    public Guid Id { get; set; }
    public Guid SupplierId { get; set; }
    public string? GrvNumber { get; set; }
    public string? Reference { get; set; }
    public DateTime Date { get; set; }
    public DateTime? DueDate { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    /// <summary>
    /// Starts as an empty list, so lines can be added to a new header at once.
    /// </summary>
    public List<GrvLineEntity> Lines { get; set; } = [];
}

public sealed class GrvLineEntity
{
    public Guid Id { get; set; }
    /// <summary>
    /// Links each line to its header through the header's Id.
    /// </summary>
    public Guid GrvHeaderId { get; set; }
    public Guid ProductId { get; set; }
    public decimal Quantity { get; set; }
    public decimal CostExVat { get; set; }
    public decimal VatAmount { get; set; }
    public decimal CostInclVat { get; set; }
    public decimal LineTotal { get; set; }
}

public sealed class SupplierPaymentAllocationEntity
{
    public Guid Id { get; set; }
    public Guid SupplierId { get; set; }
    public Guid InvoiceId { get; set; }
    /// <summary>
    /// The invoice number is stored next to the invoice id on each allocation.
    /// </summary>
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime PaymentDateUtc { get; set; }
    public string? PaymentReference { get; set; }
    public string? PaymentMethod { get; set; }
    public decimal PaidAmount { get; set; }
    /// <summary>
    /// The paid amount and the discount amount of one allocation are kept apart.
    /// </summary>
    public decimal DiscountAmount { get; set; }
    public DateTime CreatedUtc { get; set; }
}
