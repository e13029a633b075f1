namespace RetailERP.Application.Pricing;

/// <summary>
/// Canonical VAT-aware price calculator shared by Products, POS, and any master-source writes.
///
/// The VAT model:
/// <list type="bullet">
///   <item>Cost is supplied ex-VAT normally; an inclusive cost is derived as <c>cost × (1 + rate)</c>
///   only when VAT applies.</item>
///   <item>Sell is supplied in VAT-inclusive form by default. The ex-VAT value is <c>sellIncl ÷ (1 + rate)</c>
///   in the same gates above.</item>
///   <item>When neither cost nor sell information is present, the resolved values are <c>0</c> for both
///   ex-VAT and incl-VAT — i.e. “unpriced”.</item>
/// </list>
///
/// This resolver is intentionally <b>read-only</b>: it never mutates persistence state, so the same input
/// always yields the same numbers regardless of entry point.
/// </summary>
public static class ProductPriceResolver
{
    /// <summary>
    /// Resolve a <see cref="ProductPriceInput"/> into fully-populated VAT-ex / VAT-inclusive pairs.
    /// </summary>
    /// <param name="input">Captured ex/incl cost and sell prices plus a legacy single-price (if any).</param>
    /// <param name="companyVatRegistered">Whether the legal entity is VAT-registered.</param>
    /// <param name="companyVatRateDecimal">Order / display VAT rate as a decimal (e.g. <c>0.15m</c>).</param>
    /// <returns>A populated <see cref="ResolvedProductPrices"/> snapshot.</returns>
    public static ResolvedProductPrices Resolve(
        ProductPriceInput input,
        bool companyVatRegistered,
        decimal companyVatRateDecimal)
    {
        // VatMath decides from company registration, rate and the product flag; every step below
        // keys off this one flag.
        bool applyVat = VatMath.ShouldApplyVat(companyVatRegistered, companyVatRateDecimal, input.ProductVatApplicable);
        // With VAT off the rate is 0, so each derived ex/incl pair comes out equal.
        decimal rate = applyVat ? companyVatRateDecimal : 0m;
        // A negative legacy price is clamped to 0, which the steps below read as no legacy price.
        decimal legacy = input.LegacyPrice > 0m ? input.LegacyPrice : 0m;

        // Order matters: the inclusive cost is derived from the resolved ex-VAT cost, and the
        // ex-VAT sell from the resolved inclusive sell.
        decimal costEx = ResolveCostEx(input, applyVat, rate, legacy);
        decimal costIncl = ResolveCostIncl(input, applyVat, rate, costEx);
        decimal sellIncl = ResolveSellIncl(input, applyVat, rate, legacy);
        decimal sellEx = ResolveSellEx(input, applyVat, rate, legacy, sellIncl);

        // Reconcile using the resolved ex ↔ incl rule once at the end so the final pair stays
        // self-consistent even when only one side was supplied.
        if (sellIncl <= 0m && sellEx > 0m)
            sellIncl = applyVat ? VatMath.InclFromExcl(sellEx, rate) : sellEx;
        if (sellEx <= 0m && sellIncl > 0m)
            sellEx = applyVat ? VatMath.ExclFromIncl(sellIncl, rate) : sellIncl;

        // Prefers the inclusive sell, then the ex-VAT sell, then the legacy price; 0 means
        // unpriced.
        decimal unitSell = sellIncl > 0m ? sellIncl : sellEx > 0m ? sellEx : legacy;

        return new ResolvedProductPrices(costEx, costIncl, sellEx, sellIncl, unitSell);
    }

    /// <summary>
    /// Picks the ex-VAT cost basis for downstream COGS / GL posting. When the product has a real ex-VAT
    /// cost, that wins; otherwise posting falls back to the inclusive cost.
    /// </summary>
    public static decimal ResolveUnitCostEx(
        ProductPriceInput input,
        bool companyVatRegistered,
        decimal companyVatRateDecimal)
    {
        var resolved = Resolve(input, companyVatRegistered, companyVatRateDecimal);
        return resolved.CostExVat > 0m ? resolved.CostExVat : resolved.CostInclVat;
    }

    /// <summary>
    /// Derive a canonical Product.SellingPrice (legacy) value from the ex / incl pair, preferring the
    /// VAT-inclusive figure because the retail floor reads as shelf price.
    /// </summary>
    public static decimal SyncLegacyPrice(decimal? sellInclVat, decimal? sellExVat, decimal? costInclVat = null, decimal? costExVat = null)
        => sellInclVat ?? sellExVat ?? costInclVat ?? costExVat ?? 0m;

    /// <summary>
    /// An explicit ex-VAT cost wins; otherwise an inclusive cost is converted back, e.g. 115.00 at
    /// 0.15 gives 100.00. Zero or negative inputs count as missing.
    /// </summary>
    private static decimal ResolveCostEx(ProductPriceInput input, bool applyVat, decimal rate, decimal legacy)
    {
        if (input.CostExVat is decimal explicitEx && explicitEx > 0m)
            return VatMath.Round2(explicitEx);
        if (input.CostInclVat is decimal explicitIncl && explicitIncl > 0m)
            return applyVat ? VatMath.ExclFromIncl(explicitIncl, rate) : VatMath.Round2(explicitIncl);
        return 0m;
    }

    private static decimal ResolveCostIncl(ProductPriceInput input, bool applyVat, decimal rate, decimal costEx)
    {
        // An explicit inclusive cost is kept as supplied, even if it disagrees with an explicit
        // ex-VAT cost at this rate.
        if (input.CostInclVat is decimal explicitIncl && explicitIncl > 0m)
            return VatMath.Round2(explicitIncl);
        return costEx > 0m ? (applyVat ? VatMath.InclFromExcl(costEx, rate) : costEx) : 0m;
    }

    /// <summary>
    /// Precedence: explicit inclusive sell, then the ex-VAT sell grossed up (100.00 at 0.15 gives
    /// 115.00), then the legacy price.
    /// </summary>
    private static decimal ResolveSellIncl(ProductPriceInput input, bool applyVat, decimal rate, decimal legacy)
    {
        if (input.SellInclVat is decimal explicitIncl && explicitIncl > 0m)
            return VatMath.Round2(explicitIncl);
        if (input.SellExVat is decimal explicitEx && explicitEx > 0m)
            return applyVat ? VatMath.InclFromExcl(explicitEx, rate) : VatMath.Round2(explicitEx);
        // Legacy single scalar: treated as ex-VAT (VAT added on top) only when VAT applies, an ex-VAT sell
        // price was supplied as non-positive and no inclusive sell price was supplied; otherwise used as-is.
        return legacy <= 0m
            ? 0m
            : (input.SellExVat is <= 0m && input.SellInclVat is null && applyVat
                ? VatMath.InclFromExcl(legacy, rate)
                : VatMath.Round2(legacy));
    }

    private static decimal ResolveSellEx(ProductPriceInput input, bool applyVat, decimal rate, decimal legacy, decimal sellIncl)
    {
        // An explicit ex-VAT sell is kept even when an explicit inclusive sell does not match it
        // at this rate.
        if (input.SellExVat is decimal explicitEx && explicitEx > 0m)
            return VatMath.Round2(explicitEx);
        if (sellIncl > 0m)
            return applyVat ? VatMath.ExclFromIncl(sellIncl, rate) : sellIncl;
        return legacy <= 0m ? 0m : (applyVat ? VatMath.ExclFromIncl(legacy, rate) : legacy);
    }
}
