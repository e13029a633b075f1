/*
 * Turns a pricing request into cost, markup, margin and selling prices, returning
 * ProductPricingResult.Fail with a message instead of throwing on bad input. Non-stock items only
 * take a given selling price and derive its other VAT side. Stock items first get both cost sides
 * from NormalizeCosts, then Driver picks a percent-driven or price-driven path. Both paths go
 * through ApplySellRounding, which floors the selling price to a whole unit, and then recompute
 * markup and margin from that rounded ex-VAT price.
 */
namespace RetailERP.Application.Pricing;

/// <summary>
/// Product item pricing: purchase price → markup/margin % → selling price.
/// </summary>
public static class ProductPricingCalculator
{
    public static ProductPricingResult Calculate(ProductPricingRequest request)
    {
        if (!request.IsStockItem)
        {
            // When both selling prices are supplied, the VAT-inclusive one wins.
            var sell = request.SellInclVat ?? request.SellExVat;
            // Zero is accepted; only a missing or negative price fails.
            if (sell is null || sell.Value < 0)
                return ProductPricingResult.Fail("Enter a selling price for non-stock items.");

            // Non-stock prices are rounded to cents but never floored to a whole unit, unlike the
            // stock paths.
            var roundedSell = RoundMoney(sell.Value);
            var roundedSellEx = roundedSell;
            var roundedSellIncl = roundedSell;
            if (request.VatApplicable && request.VatRate > 0)
            {
                if (request.SellInclVat is not null)
                    roundedSellEx = RoundMoney(roundedSell / (1m + request.VatRate));
                else
                    roundedSellIncl = RoundMoney(roundedSell * (1m + request.VatRate));
            }

            return new ProductPricingResult(
                true,
                null,
                null,
                null,
                null,
                null,
                roundedSellEx,
                roundedSellIncl,
                SellPriceOverridden: true);
        }

        // Null comes back only when neither cost side was given.
        var costs = NormalizeCosts(request.CostExVat, request.CostInclVat, request.VatApplicable, request.VatRate);
        if (costs is null)
            return ProductPricingResult.Fail("Enter a valid purchase price (cost ex or incl VAT).");

        var (costEx, costIncl) = costs.Value;

        return request.Driver switch
        {
            ProductPricingDriver.Markup => CalculateFromPercent(costEx, costIncl, request, isMargin: false),
            ProductPricingDriver.Margin => CalculateFromPercent(costEx, costIncl, request, isMargin: true),
            ProductPricingDriver.SellingPrice => CalculateFromSellingPrice(costEx, costIncl, request),
            _ => ProductPricingResult.Fail("Unknown pricing method.")
        };
    }

    private static ProductPricingResult CalculateFromPercent(
        decimal costEx,
        decimal costIncl,
        ProductPricingRequest request,
        bool isMargin)
    {
        if (request.PercentValue is null)
            return ProductPricingResult.Fail(isMargin ? "Enter a margin percentage." : "Enter a markup percentage.");

        var percent = request.PercentValue.Value;
        if (percent < 0)
            return ProductPricingResult.Fail("Percentage cannot be negative.");
        if (isMargin && percent >= 100)
            return ProductPricingResult.Fail("Margin on sell must be less than 100%.");

        // Example: costEx 100 at 50% markup gives 100 × 1.5 = 150, while 50% margin gives 100 /
        // 0.5 = 200; the under-100 check keeps this divisor positive.
        var sellRaw = isMargin
            ? costEx / (1m - percent / 100m)
            : costEx * (1m + percent / 100m);

        var (sellEx, sellIncl) = ApplySellRounding(sellRaw, request.VatApplicable, request.VatRate);
        // Percentages are recomputed from the rounded price, so they can drift from the entered
        // one: at 15% VAT, 150 ex becomes 172.50 incl, floored to 172, giving 149.57 ex and 49.57%
        // markup.
        var markup = ComputeMarkupPercent(costEx, sellEx);
        var margin = ComputeMarginPercent(sellEx, costEx);

        return new ProductPricingResult(
            true,
            null,
            costEx,
            costIncl,
            markup,
            margin,
            sellEx,
            sellIncl,
            SellPriceOverridden: false);
    }

    private static ProductPricingResult CalculateFromSellingPrice(
        decimal costEx,
        decimal costIncl,
        ProductPricingRequest request)
    {
        // This only checks that some price exists; the branches below decide which side is used.
        var sellEx = request.SellExVat ?? request.SellInclVat;
        if (sellEx is null)
            return ProductPricingResult.Fail("Enter a selling price (ex or incl VAT).");

        decimal sellExRaw;
        if (request.VatApplicable && request.VatRate > 0)
        {
            // With VAT, an inclusive price is preferred and converted to ex VAT by dividing by 1 +
            // rate.
            if (request.SellInclVat is { } incl)
                sellExRaw = incl / (1m + request.VatRate);
            else
                sellExRaw = request.SellExVat!.Value;
        }
        else
        {
            // Without VAT both sides are the same amount, so whichever was entered is taken,
            // inclusive first.
            sellExRaw = request.SellInclVat ?? request.SellExVat!.Value;
        }

        // This rejects a negative price before FloorToRand could turn it into 0.
        if (sellExRaw < 0)
            return ProductPricingResult.Fail("Selling price cannot be negative.");

        var (sellExRounded, sellInclRounded) = ApplySellRounding(sellExRaw, request.VatApplicable, request.VatRate);
        var markup = ComputeMarkupPercent(costEx, sellExRounded);
        var margin = ComputeMarginPercent(sellExRounded, costEx);

        return new ProductPricingResult(
            true,
            null,
            costEx,
            costIncl,
            markup,
            margin,
            sellExRounded,
            sellInclRounded,
            SellPriceOverridden: true);
    }

    private static (decimal CostEx, decimal CostIncl)? NormalizeCosts(
        decimal? costEx,
        decimal? costIncl,
        bool vatApplicable,
        decimal vatRate)
    {
        if (costEx is null && costIncl is null)
            return null;

        if (vatApplicable && vatRate > 0)
        {
            // If both costs are given, the ex-VAT one wins and the inclusive cost is rebuilt from
            // it, so an entered inclusive cost is ignored.
            if (costEx is not null)
            {
                var ex = RoundMoney(costEx.Value);
                var incl = RoundMoney(ex * (1m + vatRate));
                return (ex, incl);
            }

            if (costIncl is not null)
            {
                var incl = RoundMoney(costIncl.Value);
                var ex = RoundMoney(incl / (1m + vatRate));
                return (ex, incl);
            }
        }

        // Without VAT, or with a zero rate, one rounded value serves as both cost sides.
        var single = RoundMoney(costEx ?? costIncl!.Value);
        return (single, single);
    }

    private static (decimal SellEx, decimal SellIncl) ApplySellRounding(
        decimal sellExRaw,
        bool vatApplicable,
        decimal vatRate)
    {
        if (vatApplicable && vatRate > 0)
        {
            var sellInclRaw = sellExRaw * (1m + vatRate);
            // The floor is applied to the inclusive price, so the ex-VAT price derived from it may
            // not multiply back to exactly that amount.
            var sellIncl = FloorToRand(sellInclRaw);
            var sellEx = RoundMoney(sellIncl / (1m + vatRate));
            return (sellEx, sellIncl);
        }

        var floored = FloorToRand(sellExRaw);
        return (floored, floored);
    }

    /// <summary>
    /// Zero cost gives 0% markup instead of a division by zero.
    /// </summary>
    public static decimal ComputeMarkupPercent(decimal costEx, decimal sellEx) =>
        costEx == 0 ? 0 : RoundMoney((sellEx - costEx) / costEx * 100m);

    /// <summary>
    /// Zero selling price gives 0% margin instead of a division by zero.
    /// </summary>
    public static decimal ComputeMarginPercent(decimal sellEx, decimal costEx) =>
        sellEx == 0 ? 0 : RoundMoney((sellEx - costEx) / sellEx * 100m);

    /// <summary>
    /// Drops the fractional part, so 149.99 becomes 149, and any zero or negative value becomes 0.
    /// </summary>
    private static decimal FloorToRand(decimal value) =>
        value <= 0 ? 0 : Math.Floor(value);

    private static decimal RoundMoney(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
