namespace RetailERP.Application.Pricing;

/// <summary>
/// Pricing input for pricing a product in either its master (Products/Prices) or a transactional child
/// (Price Change Lines and similar flows): cost side, pricing driver with its percentage, and sell side.
/// </summary>
/// <remarks>
/// VAT model: cost is supplied ex-VAT normally; an inclusive cost is derived as
/// <c>cost × (1 + rate)</c> only when VAT applies. Sell is supplied VAT-inclusive by default — the ex-VAT
/// figure is <c>sellIncl ÷ (1 + rate)</c> in the same gates above.
/// </remarks>
public sealed record ProductPricingRequest(
    bool IsStockItem,
    bool VatApplicable,
    decimal VatRate,
    decimal? CostExVat,
    decimal? CostInclVat,
    ProductPricingDriver Driver,
    decimal? PercentValue,
    decimal? SellExVat,
    decimal? SellInclVat
);
