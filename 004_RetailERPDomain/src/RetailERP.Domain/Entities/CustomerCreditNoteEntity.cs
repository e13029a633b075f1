/*
 * Holds a customer credit note as a header with its lines. The header can optionally point to an
 * original invoice and stores subtotal, VAT and total figures. Each line stores its own quantity,
 * price, line total and VAT. No code here computes or checks these figures against each other, so
 * whatever writes them must keep them consistent.
 */
namespace RetailERP.Domain.Entities;

public class CustomerCreditNoteHeaderEntity
{
    public Guid Id { get; set; }
    public string CreditNoteNumber { get; set; } = string.Empty;
    public DateTime CreditNoteDate { get; set; }
    public Guid? OriginalInvoiceId { get; set; }
    public Guid CustomerId { get; set; }
    public Guid CompanyId { get; set; }
    public string? Reason { get; set; }
    public decimal SubTotal { get; set; }
    public decimal VatAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public bool IsPosted { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string CreatedByUserId { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty list, so a header created in code can have lines added without a null
    /// check.
    /// </summary>
    public ICollection<CustomerCreditNoteLineEntity> Lines { get; set; } = new List<CustomerCreditNoteLineEntity>();
}

public class CustomerCreditNoteLineEntity
{
    public Guid Id { get; set; }
    /// <summary>
    /// Links the line to its header by key. Header is the matching navigation reference and may be
    /// null when it has not been loaded.
    /// </summary>
    public Guid HeaderId { get; set; }
    public Guid CompanyId { get; set; }
    public CustomerCreditNoteHeaderEntity? Header { get; set; }
    /// <summary>
    /// ProductId is optional, so a line can hold only a free-text Description.
    /// </summary>
    public Guid? ProductId { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    public decimal VatAmount { get; set; }
    public Guid? VatCodeId { get; set; }
}
