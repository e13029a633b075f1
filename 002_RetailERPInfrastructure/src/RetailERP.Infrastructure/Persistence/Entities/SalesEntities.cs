/*
 * Stored sales invoices with their lines, and allocations of customer receipts to invoices; both
 * headers and lines carry a company id.
 */
namespace RetailERP.Infrastructure.Persistence.Entities.Sales;

public sealed class InvoiceEntity
{
    public Guid Id { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? DocumentType { get; set; }
    public Guid CustomerId { get; set; }
    public DateTime InvoiceDate { get; set; }
    public string? Status { get; set; }
    public Guid CompanyId { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? InternalReference { get; set; }
    public string? Notes { get; set; }
    public string? RepCode { get; set; }
    public string? RepName { get; set; }
    public string? ArAllocationPreset { get; set; }
    public Guid? SourceSalesOrderId { get; set; }
    public Guid? SourceProformaInvoiceId { get; set; }
    public decimal Subtotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal Total { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    /// <summary>
    /// The creation time is always set; the modification time stays null until it is set.
    /// </summary>
    public DateTime? ModifiedOnUtc { get; set; }
    /// <summary>
    /// Starts as an empty list, so lines can be added to a new invoice at once.
    /// </summary>
    public List<InvoiceLineEntity> Lines { get; set; } = [];
}

public sealed class InvoiceLineEntity
{
    public Guid Id { get; set; }
    public Guid InvoiceId { get; set; }
    public Guid CompanyId { get; set; }
    public int LineNumber { get; set; }
    public Guid ProductId { get; set; }
    public string? ProductCode { get; set; }
    public string? Description { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }
    public decimal LineTotal { get; set; }
    /// <summary>
    /// The VAT code is optional on each line.
    /// </summary>
    public Guid? VatCodeId { get; set; }
}

public sealed class CustomerReceiptAllocationEntity
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Guid InvoiceId { get; set; }
    /// <summary>
    /// As with supplier allocations, the invoice number is stored next to the invoice id, and the
    /// paid and discount amounts are kept apart.
    /// </summary>
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime ReceiptDateUtc { get; set; }
    public string? ReceiptReference { get; set; }
    public string? PaymentMethod { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public DateTime CreatedUtc { get; set; }
}
