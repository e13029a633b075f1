namespace RetailERP.Application.Pricing;

/// <summary>
/// VAT extraction for line totals. Entered line values are VAT-inclusive.
/// </summary>
public static class VatMath
{
    public static decimal Round2(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>True when the company and product both charge VAT and a positive rate applies.</summary>
    public static bool ShouldApplyVat(
        bool companyVatRegistered,
        decimal vatRateDecimal,
        bool productVatApplicable) =>
        companyVatRegistered && vatRateDecimal > 0m && productVatApplicable;

    /// <summary>Extract net (ex VAT) from a VAT-inclusive amount: excl = incl / (1 + rate).</summary>
    public static decimal ExclFromIncl(decimal incl, decimal vatRateDecimal) =>
        vatRateDecimal <= 0m ? Round2(incl) : Round2(incl / (1m + vatRateDecimal));

    /// <summary>Inverse of ExclFromIncl (use only when you have a true net amount).</summary>
    public static decimal InclFromExcl(decimal excl, decimal vatRateDecimal) =>
        vatRateDecimal <= 0m ? Round2(excl) : Round2(excl * (1m + vatRateDecimal));

    public static decimal ExclFromIncl(
        decimal incl,
        bool companyVatRegistered,
        decimal vatRateDecimal,
        bool productVatApplicable) =>
        !ShouldApplyVat(companyVatRegistered, vatRateDecimal, productVatApplicable)
            ? Round2(incl)
            : ExclFromIncl(incl, vatRateDecimal);

    public static decimal InclFromExcl(
        decimal excl,
        bool companyVatRegistered,
        decimal vatRateDecimal,
        bool productVatApplicable) =>
        !ShouldApplyVat(companyVatRegistered, vatRateDecimal, productVatApplicable)
            ? Round2(excl)
            : InclFromExcl(excl, vatRateDecimal);

    /// <summary>VAT component when incl amount is the entered value and excl was extracted.</summary>
    public static decimal VatAmount(decimal incl, decimal excl) =>
        Round2(incl - excl);
}
