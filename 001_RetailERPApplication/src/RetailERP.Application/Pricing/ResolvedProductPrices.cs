namespace RetailERP.Application.Pricing;

/// <summary>
/// Fully-populated VAT-ex / VAT-inclusive cost and sell prices plus the unit sell price.
/// </summary>
public sealed record ResolvedProductPrices(
    decimal CostExVat,
    decimal CostInclVat,
    decimal SellExVat,
    decimal SellInclVat,
    decimal UnitSellPriceIncl
)
{
    /// <summary>
    /// Alias of UnitSellPriceIncl; both always return the same value.
    /// </summary>
    public decimal SalesUnitPrice => UnitSellPriceIncl;
}
