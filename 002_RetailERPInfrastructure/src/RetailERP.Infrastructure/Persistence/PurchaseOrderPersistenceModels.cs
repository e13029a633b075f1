/*
 * Maps purchase orders and their lines to tables through data annotations, which set keys,
 * lengths, precision and indexes for EF Core. A line refers to its order by the PurchaseOrderId
 * value, with no navigation property between the two types.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace RetailERP.Infrastructure.Persistence;

/// <summary>
/// A second order with the same PurchaseOrderNumber is rejected by the unique index; SupplierCode
/// is indexed but not unique.
/// </summary>
[Index(nameof(PurchaseOrderNumber), IsUnique = true)]
[Index(nameof(SupplierCode))]
public sealed class PurchaseOrderEntity
{
    [Key]
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    [Required]
    [MaxLength(50)]
    public string PurchaseOrderNumber { get; set; } = string.Empty;
    [Required]
    [MaxLength(50)]
    public string SupplierCode { get; set; } = string.Empty;
    public DateTime OrderDateUtc { get; set; }
    [Required]
    [MaxLength(30)]
    public string Status { get; set; } = "Open";
    /// <summary>
    /// Required forbids null, so a missing note is stored as the empty string default.
    /// </summary>
    [Required]
    [MaxLength(4000)]
    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
}

[Index(nameof(PurchaseOrderId))]
public sealed class PurchaseOrderLineEntity
{
    [Key]
    public Guid Id { get; set; }
    public Guid PurchaseOrderId { get; set; }
    public Guid CompanyId { get; set; }
    [Required]
    [MaxLength(50)]
    public string ProductSku { get; set; } = string.Empty;
    /// <summary>
    /// Quantity keeps three decimal places and UnitCost keeps two.
    /// </summary>
    [Precision(18, 3)]
    public decimal Quantity { get; set; }
    [Precision(18, 2)]
    public decimal UnitCost { get; set; }
    [Required]
    [MaxLength(4000)]
    public string Notes { get; set; } = string.Empty;
}
