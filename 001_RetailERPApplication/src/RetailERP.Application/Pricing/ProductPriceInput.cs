namespace RetailERP.Application.Pricing;

/// <summary>
/// Captured ex/incl cost and sell prices, a legacy single price and the product's VAT flag.
/// </summary>
public sealed record ProductPriceInput(
    decimal? CostExVat,
    decimal? CostInclVat,
    decimal? SellExVat,
    decimal? SellInclVat,
    decimal LegacyPrice,
    bool ProductVatApplicable
);
