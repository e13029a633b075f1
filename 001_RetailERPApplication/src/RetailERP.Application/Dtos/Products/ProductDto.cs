/*
 * Carries a product's identity, category, tracking flags, stock level and pricing, with costs and
 * sell prices held both excluding and including VAT.
 */
namespace RetailERP.Application.Dtos.Products;

/// <summary>
/// As a positional record it compares by value; price, markup and stock are nullable, so readers
/// must handle absent figures.
/// </summary>
public sealed record ProductDto(
    Guid Id,
    string Sku,
    string Name,
    Guid CategoryId,
    string? Barcode,
    string? Description,
    bool IsActive,
    int Class,
    bool VatApplicable,
    decimal? CostExVat,
    decimal? CostInclVat,
    decimal? MarkupPercent,
    decimal? SellExVat,
    decimal? SellInclVat,
    bool SellPriceOverridden,
    bool TrackSerialNumbers,
    bool TrackSubSerialNumbers,
    decimal? StockOnHand,
    DateTime CreatedUtc);
