namespace RetailERP.Application.Pricing;

/// <summary>
/// Shared quotation / sales line math: price is captured VAT-inclusive, VAT is backed out for reporting.
/// </summary>
public static class SalesTransactionLineTotals
{
    /// <param name="quantity">Absolute quantity (≥ 0).</param>
    /// <param name="priceIncl">Entered unit price, VAT-inclusive.</param>
    /// <param name="priceIncl2">Alternative entered unit price, VAT-inclusive (used when priceIncl is zero).</param>
    /// <param name="discountPercent">0–100.</param>
    /// <param name="vatRateOverride">Per-product rate as decimal (e.g. 0.15); when null, caller should pass header rate in vatRateDecimal.</param>
    public static (decimal SubtotalExclusive, decimal VatAmount, decimal LineInclusiveAfterDiscount) CalculateLine(
        decimal quantity,
        decimal priceIncl,
        decimal priceIncl2,
        decimal discountPercent,
        bool productVatApplicable,
        bool companyVatRegistered,
        decimal vatRateDecimal,
        decimal? vatRateOverride = null)
    {
        var q = quantity < 0 ? 0 : quantity;
        var entered = priceIncl < 0 ? 0 : priceIncl;
        var entered2 = priceIncl2 < 0 ? 0 : priceIncl2;
        var dp = discountPercent;
        if (dp < 0) dp = 0;
        if (dp > 100) dp = 100;

        var p = entered != 0m ? entered : entered2;
        var lineBase = q * p;
        var disc = lineBase * (dp / 100m);
        var inclAfterDisc = lineBase - disc;

        var rate = vatRateOverride ?? vatRateDecimal;
        var applyVat = companyVatRegistered && productVatApplicable && rate > 0;

        var excl = applyVat ? VatMath.ExclFromIncl(inclAfterDisc, rate) : VatMath.Round2(inclAfterDisc);
        var vat = applyVat ? VatMath.VatAmount(inclAfterDisc, excl) : 0m;

        return (VatMath.Round2(excl), VatMath.Round2(vat), VatMath.Round2(inclAfterDisc));
    }
}
