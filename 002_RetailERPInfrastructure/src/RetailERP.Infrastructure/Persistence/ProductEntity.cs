/*
 * Product master row holding identity, pricing, cost, stock and tracking settings.
 */
namespace RetailERP.Infrastructure.Persistence;

public sealed class ProductEntity
{
    public Guid Id { get; set; }

    public string Sku { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public Guid CategoryId { get; set; } = Guid.Empty;

    public string? Barcode { get; set; }

    public string? Description { get; set; }

    public decimal Price { get; set; }

    /// <summary>
    /// It defaults to 1, the only Class value for which the inventory repository moves stock and
    /// the COGS helper counts cost.
    /// </summary>
    public int Class { get; set; } = 1;

    public bool VatApplicable { get; set; } = true;

    /// <summary>
    /// Both costs are optional. GetUnitCost uses CostExVat first and CostInclVat only when the
    /// former is missing or not positive.
    /// </summary>
    public decimal? CostExVat { get; set; }

    public decimal? CostInclVat { get; set; }

    public decimal? MarkupPercent { get; set; }

    public decimal? SellExVat { get; set; }

    public decimal? SellInclVat { get; set; }

    public bool SellPriceOverridden { get; set; }

    public bool TrackSerialNumbers { get; set; }

    public bool TrackSubSerialNumbers { get; set; }

    public decimal StockOnHand { get; set; }

    /// <summary>
    /// StockQuantity is the figure the inventory repository reads, checks against zero and reports;
    /// StockOnHand is a separate field.
    /// </summary>
    public decimal StockQuantity { get; set; }

    public bool IsActive { get; set; } = true;

    public Guid CompanyId { get; set; }

    public DateTime CreatedUtc { get; set; }

    public DateTime? UpdatedUtc { get; set; }
}
