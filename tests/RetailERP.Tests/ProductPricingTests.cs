/*
 * Checks that ProductPricingCalculator derives cost, selling price, markup and margin from
 * whichever figure drives pricing, and fails with a reason on bad input. It also checks how
 * ProductPriceResolver reads stored prices. Stock builds a stock-item request at 15% VAT with the
 * given driver, percentage and prices.
 */
using RetailERP.Application.Pricing;

namespace RetailERP.Tests;

public class ProductPricingTests
{
    private static ProductPricingRequest Stock(ProductPricingDriver driver, decimal? percent,
        decimal? costEx = null, decimal? costIncl = null, decimal? sellIncl = null, bool vat = true) =>
        new(true, vat, 0.15m, costEx, costIncl, driver, percent, null, sellIncl);

    [Fact]
    public void MarkupFloorsInclusiveSellToWholeRandAndRecomputesPercentages()
    {
        // Cost 100 ex VAT is 115 incl. A 50% markup gives 150 ex and 172.50 incl, floored to 172.
        // Then 172 / 1.15 = 149.57 ex, so markup is 49.57 / 100 = 49.57% and margin is 49.57 /
        // 149.57 = 33.14%.
        var r = ProductPricingCalculator.Calculate(Stock(ProductPricingDriver.Markup, 50m, costEx: 100m));

        Assert.True(r.Success);
        Assert.Equal(115.00m, r.CostInclVat);
        Assert.Equal(172m, r.SellInclVat);
        Assert.Equal(149.57m, r.SellExVat);
        Assert.Equal(49.57m, r.MarkupPercent);
        Assert.Equal(33.14m, r.MarginPercent);
        Assert.False(r.SellPriceOverridden);
    }

    [Fact]
    public void MarginOnNonVatItemPricesOffCost()
    {
        // Without VAT, a 40% margin on cost 60 gives 60 / (1 - 0.40) = 100, so ex and incl are
        // both 100 and markup is 40 / 60 = 66.67%.
        var r = ProductPricingCalculator.Calculate(Stock(ProductPricingDriver.Margin, 40m, costEx: 60m, vat: false));

        Assert.Equal(100m, r.SellExVat);
        Assert.Equal(100m, r.SellInclVat);
        Assert.Equal(66.67m, r.MarkupPercent);
        Assert.Equal(40.00m, r.MarginPercent);
    }

    [Fact]
    public void SellingPriceDriverDerivesExFromInclusiveSellAndCost()
    {
        // 115 and 230 incl at 15% are 100 and 200 ex. A profit of 100 is 100% markup and 50%
        // margin, and because the selling price was entered, the result is marked as overridden.
        var r = ProductPricingCalculator.Calculate(Stock(ProductPricingDriver.SellingPrice, null, costIncl: 115m, sellIncl: 230m));

        Assert.Equal(100.00m, r.CostExVat);
        Assert.Equal(200.00m, r.SellExVat);
        Assert.Equal(100.00m, r.MarkupPercent);
        Assert.Equal(50.00m, r.MarginPercent);
        Assert.True(r.SellPriceOverridden);
    }

    [Fact]
    public void NonStockItemWithVatBacksVatOutOfAnInclusiveSellAndAddsItToAnExclusiveOne()
    {
        // For a non-stock item with VAT, 230 incl gives 200 ex and 200 ex gives 230 incl,
        // whichever side is supplied.
        var incl = ProductPricingCalculator.Calculate(new(false, true, 0.15m, null, null, ProductPricingDriver.SellingPrice, null, null, 230m));
        var ex = ProductPricingCalculator.Calculate(new(false, true, 0.15m, null, null, ProductPricingDriver.SellingPrice, null, 200m, null));

        Assert.Equal((200.00m, 230.00m), (incl.SellExVat, incl.SellInclVat));
        Assert.Equal((200.00m, 230.00m), (ex.SellExVat, ex.SellInclVat));
    }

    [Fact]
    public void InvalidInputsFailWithReason()
    {
        // Each failing case returns its own message: a 100% margin, a markup with no cost given,
        // and a non-stock item with no selling price.
        Assert.Equal("Margin on sell must be less than 100%.",
            ProductPricingCalculator.Calculate(Stock(ProductPricingDriver.Margin, 100m, costEx: 10m)).ErrorMessage);
        Assert.Equal("Enter a valid purchase price (cost ex or incl VAT).",
            ProductPricingCalculator.Calculate(Stock(ProductPricingDriver.Markup, 10m)).ErrorMessage);
        Assert.Equal("Enter a selling price for non-stock items.",
            ProductPricingCalculator.Calculate(new(false, true, 0.15m, null, null, ProductPricingDriver.Markup, null, null, null)).ErrorMessage);
    }

    [Fact]
    public void ResolverUnitCostFallsBackToInclusiveCostOnlyWhenVatDoesNotApply()
    {
        // Only the inclusive cost 115 is given. With VAT that is 115 / 1.15 = 100 ex, without VAT
        // it is taken as the ex cost, and with no cost at all the result is 0.
        var input = new ProductPriceInput(null, 115m, null, null, 0m, true);

        Assert.Equal(100.00m, ProductPriceResolver.ResolveUnitCostEx(input, true, 0.15m));
        Assert.Equal(115.00m, ProductPriceResolver.ResolveUnitCostEx(input, false, 0.15m));
        Assert.Equal(0m, ProductPriceResolver.ResolveUnitCostEx(new(null, null, null, null, 0m, true), true, 0.15m));
    }

    [Fact]
    public void ResolverTreatsLegacyPriceAsInclusive()
    {
        // Only the legacy price 100 is set. It is read as inclusive, so ex VAT is 100 / 1.15 =
        // 86.96.
        var p = ProductPriceResolver.Resolve(new ProductPriceInput(null, null, null, null, 100m, true), true, 0.15m);

        Assert.Equal(100.00m, p.SellInclVat);
        Assert.Equal(86.96m, p.SellExVat);
    }
}
