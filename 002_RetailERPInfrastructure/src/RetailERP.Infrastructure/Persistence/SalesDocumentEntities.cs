/*
 * Holds the persisted shapes of sale lines, sales orders and quotations, together with their
 * lines. Headers store their subtotal, tax and grand totals as columns and keep their lines in a
 * Lines list. The database context joins each line to its header through the header-named id
 * (SaleId, SalesOrderId, QuotationId).
 */
namespace RetailERP.Infrastructure.Persistence;

/// <summary>
/// This type has no set on the context and no CompanyId. It is reached through a sale's Lines list,
/// keyed by SaleId.
/// </summary>
public sealed class SaleLineEntity
{
    public Guid Id { get; set; }
    public Guid SaleId { get; set; }
    public Guid ProductId { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
}

/// <summary>
/// Status is a free-form string, and the three totals are stored values; nothing in this class
/// computes them from the lines.
/// </summary>
public sealed class SalesOrderEntity
{
    public Guid Id { get; set; }
    public string? SalesOrderNumber { get; set; }
    public Guid CustomerId { get; set; }
    public Guid CompanyId { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string? Status { get; set; }
    public decimal Subtotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    public string? RepCode { get; set; }
    public string? RepName { get; set; }
    /// <summary>
    /// The list starts empty, so a new header can take lines at once without a null check.
    /// </summary>
    public List<SalesOrderLineEntity> Lines { get; set; } = [];
}

/// <summary>
/// Unlike sale and quotation lines, this line carries its own CompanyId next to SalesOrderId.
/// </summary>
public sealed class SalesOrderLineEntity
{
    public Guid Id { get; set; }
    public Guid SalesOrderId { get; set; }
    public Guid CompanyId { get; set; }
    public Guid ProductId { get; set; }
    public string? Sku { get; set; }
    public string? Description { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }
    public decimal Tax { get; set; }
    public decimal TotalExcl { get; set; }
    public decimal LineTotal { get; set; }
}

/// <summary>
/// CustomerCode and CustomerName are stored on the quotation alongside CustomerId, so the quotation
/// keeps its own copy of the customer details.
/// </summary>
public sealed class QuotationEntity
{
    public Guid Id { get; set; }
    public string? QuotationNumber { get; set; }
    public Guid CustomerId { get; set; }
    public string? CustomerCode { get; set; }
    public string? CustomerName { get; set; }
    public Guid CompanyId { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string? Status { get; set; }
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    public string? RepCode { get; set; }
    public string? RepName { get; set; }
    public string? Currency { get; set; }
    public decimal ExchangeRate { get; set; }
    public string? PriceListCode { get; set; }
    public decimal Subtotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public List<QuotationLineEntity> Lines { get; set; } = [];
}

/// <summary>
/// This type carries no CompanyId and is reached through QuotationEntity.Lines by QuotationId.
/// </summary>
public sealed class QuotationLineEntity
{
    public Guid Id { get; set; }
    public Guid QuotationId { get; set; }
    public Guid ProductId { get; set; }
    public string? Sku { get; set; }
    public string? Description { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
}
