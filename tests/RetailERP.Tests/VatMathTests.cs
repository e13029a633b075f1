/*
 * Checks VatMath conversions between VAT-inclusive and exclusive amounts, and
 * SalesTransactionLineTotals.CalculateLine, which returns a line's exclusive, VAT and inclusive
 * totals.
 */
using RetailERP.Application.Pricing;

namespace RetailERP.Tests;

public class VatMathTests
{
    [Fact]
    public void ExclAndInclConvertAtRateAndRoundToCents()
    {
        Assert.Equal(100.00m, VatMath.ExclFromIncl(115m, 0.15m));
        Assert.Equal(115.00m, VatMath.InclFromExcl(100m, 0.15m));
        // 10 / 1.15 = 8.6956..., which rounds to 8.70; VatAmount then takes the difference, 10 -
        // 8.70 = 1.30.
        Assert.Equal(8.70m, VatMath.ExclFromIncl(10m, 0.15m));
        Assert.Equal(1.30m, VatMath.VatAmount(10m, 8.70m));
        // The midpoint 2.345 rounds up to 2.35, not to the even 2.34.
        Assert.Equal(2.35m, VatMath.Round2(2.345m));
    }

    [Theory]
    [InlineData(false, 0.15, true)]
    [InlineData(true, 0.0, true)]
    [InlineData(true, 0.15, false)]
    public void NoVatIsExtractedUnlessCompanyRateAndProductAllApply(bool registered, double rate, bool productVat)
    {
        Assert.False(VatMath.ShouldApplyVat(registered, (decimal)rate, productVat));
        // In each case one condition fails, so the inclusive 115 comes back unchanged.
        Assert.Equal(115.00m, VatMath.ExclFromIncl(115m, registered, (decimal)rate, productVat));
    }

    [Fact]
    public void SalesLineBacksVatOutOfDiscountedInclusivePrice()
    {
        // 2 x 57.50 = 115 inclusive, less 10 percent is 103.50, of which 103.50 / 1.15 = 90 is
        // exclusive and 13.50 is VAT.
        var (excl, vat, incl) = SalesTransactionLineTotals.CalculateLine(2m, 57.50m, 0m, 10m, true, true, 0.15m);

        Assert.Equal(90.00m, excl);
        Assert.Equal(13.50m, vat);
        Assert.Equal(103.50m, incl);
    }

    [Fact]
    public void SalesLineUsesAlternatePriceOverrideRateAndClampsDiscount()
    {
        // With a zero first price, the 110 second price is used and split at the 0.10 override
        // into 100 and 10.
        Assert.Equal((100.00m, 10.00m, 110.00m),
            SalesTransactionLineTotals.CalculateLine(1m, 0m, 110m, 0m, true, true, 0.15m, vatRateOverride: 0.10m));
        // A 150 percent discount leaves zero, not a negative total.
        Assert.Equal((0m, 0m, 0m),
            SalesTransactionLineTotals.CalculateLine(1m, 50m, 0m, 150m, true, true, 0.15m));
        // With the fifth argument false, 3 x 10 = 30 carries no VAT.
        Assert.Equal((30m, 0m, 30m),
            SalesTransactionLineTotals.CalculateLine(3m, 10m, 0m, 0m, false, true, 0.15m));
    }
}
