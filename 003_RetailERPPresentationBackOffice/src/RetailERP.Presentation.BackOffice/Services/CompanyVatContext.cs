/*
 * Reads the company's VAT registration and rate from GlAccountService.Current and passes them,
 * along with per-product inputs, to the Application pricing helpers ProductPriceResolver and
 * VatMath.
 */
using RetailERP.Application.Pricing;
using ProductPriceInput = RetailERP.Application.Pricing.ProductPriceInput;
using ProductPriceResolver = RetailERP.Application.Pricing.ProductPriceResolver;
using VatMath = RetailERP.Application.Pricing.VatMath;

namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>Company VAT settings (from GL setup) for UI calculations.</summary>
public static class CompanyVatContext
{
    public static bool TryGet(out bool isRegistered, out decimal vatRateDecimal)
    {
        // If reading the GL service throws, the result is not registered, rate 0 and false,
        // instead of an exception.
        try
        {
            var gl = GlAccountService.Current;
            isRegistered = gl.IsVatRegistered;
            vatRateDecimal = gl.VatRateDecimal;
            return true;
        }
        catch
        {
            isRegistered = false;
            vatRateDecimal = 0m;
            return false;
        }
    }

    /// <summary>
    /// Unlike TryGet, any exception from GlAccountService propagates to the caller.
    /// </summary>
    public static (bool IsRegistered, decimal VatRateDecimal) Current
    {
        get
        {
            var gl = GlAccountService.Current;
            return (gl.IsVatRegistered, gl.VatRateDecimal);
        }
    }

    public static ResolvedProductPrices ResolveProductPrices(
        decimal? costExVat,
        decimal? costInclVat,
        decimal? sellExVat,
        decimal? sellInclVat,
        decimal legacyPrice,
        bool productVatApplicable)
    {
        // Registration and rate are read here on each call, not held between calls.
        var (reg, rate) = Current;
        return ProductPriceResolver.Resolve(
            new ProductPriceInput(costExVat, costInclVat, sellExVat, sellInclVat, legacyPrice, productVatApplicable),
            reg,
            rate);
    }

    /// <summary>
    /// Company registration and rate, plus the product's own VAT flag, decide whether VatMath
    /// strips VAT from the inclusive amount.
    /// </summary>
    public static decimal LineExclFromIncl(decimal incl, bool productVatApplicable)
    {
        var (reg, rate) = Current;
        return VatMath.ExclFromIncl(incl, reg, rate, productVatApplicable);
    }

    /// <summary>
    /// Same inputs as LineExclFromIncl, converting in the opposite direction.
    /// </summary>
    public static decimal LineInclFromExcl(decimal excl, bool productVatApplicable)
    {
        var (reg, rate) = Current;
        return VatMath.InclFromExcl(excl, reg, rate, productVatApplicable);
    }
}
