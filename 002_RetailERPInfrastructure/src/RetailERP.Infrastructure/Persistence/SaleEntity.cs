/*
 * Sale row with its total, UTC creation time, customer and company ids, and line items.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace RetailERP.Infrastructure.Persistence;

public sealed class SaleEntity
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Guid CompanyId { get; set; }
    public DateTime CreatedUtc { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// Starts as an empty list, so new entities never have null Lines.
    /// </summary>
    public List<SaleLineEntity> Lines { get; set; } = new();
}
