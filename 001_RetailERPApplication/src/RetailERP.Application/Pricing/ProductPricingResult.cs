/*
 * Reports a product pricing outcome, either cost, markup, margin and sell figures or an error
 * message.
 */
namespace RetailERP.Application.Pricing;

public sealed record ProductPricingResult(
    bool Success,
    string? ErrorMessage,
    decimal? CostExVat,
    decimal? CostInclVat,
    decimal? MarkupPercent,
    decimal? MarginPercent,
    decimal? SellExVat,
    decimal? SellInclVat,
    bool SellPriceOverridden)
{
    /// <summary>
    /// Builds a failure with every figure null and the override flag false.
    /// </summary>
    public static ProductPricingResult Fail(string message) =>
        new(false, message, null, null, null, null, null, null, false);
}
