/*
 * Derives grid unit prices from two VAT-inclusive price fields and a dialog's VAT state. VAT is
 * stripped or added only when the company is registered, the product is flagged and the rate is
 * positive.
 */
using RetailERP.Application.Pricing;

namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>
/// Shared unit-price resolution for sales transaction grids.
/// </summary>
internal static class SalesGridLinePricing
{
    /// <summary>
    /// A zero first price falls back to the second, so (0, 12.50) gives 12.50. A negative first
    /// price is non-zero and is kept.
    /// </summary>
    public static decimal ResolveUnitPrice(decimal priceIncl, decimal priceIncl2)
        => priceIncl != 0 ? priceIncl : priceIncl2;

    /// <summary>Unit price excluding line VAT (grid price columns / query UnitPriceEx).</summary>
    public static decimal GetUnitPriceEx(
        decimal priceIncl,
        decimal priceIncl2,
        bool productVatApplicable,
        SalesDocumentVatState vatState)
    {
        var unit = ResolveUnitPrice(priceIncl, priceIncl2);
        if (!vatState.IsVatRegistered || !productVatApplicable || vatState.VatRateDecimal <= 0m)
            return unit;

        return VatMath.ExclFromIncl(unit, vatState.VatRateDecimal);
    }

    /// <summary>Unit price including line VAT (confirm / journal).</summary>
    public static decimal GetUnitPriceIncl(
        decimal priceIncl,
        decimal priceIncl2,
        bool productVatApplicable,
        SalesDocumentVatState vatState)
        => ResolveUnitPrice(priceIncl, priceIncl2);

    public static decimal ConvertExToInclUnitPrice(
        decimal priceEx,
        bool productVatApplicable,
        SalesDocumentVatState vatState)
    {
        // Negative ex-VAT prices are clamped to zero on both paths, so -5 yields 0 whether or not
        // VAT is added.
        if (!vatState.IsVatRegistered || !productVatApplicable || vatState.VatRateDecimal <= 0m)
            return priceEx < 0 ? 0 : priceEx;

        return VatMath.InclFromExcl(priceEx < 0 ? 0 : priceEx, vatState.VatRateDecimal);
    }
}
