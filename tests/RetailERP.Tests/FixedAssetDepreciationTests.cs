/*
 * Unit checks of the static FixedAssetDepreciationCalculator on in-memory DTOs, with no database
 * involved. Asset builds a FixedAssetDto in which only cost, residual value, useful life in
 * months, opening and posted accumulated depreciation, and status vary. Every other field is
 * fixed, including the acquisition date, so period results depend on how the requested year and
 * month compare with that date.
 */
using RetailERP.Application.Dtos.FixedAssets;
using RetailERP.Application.UseCases.FixedAssets;

namespace RetailERP.Tests;

public class FixedAssetDepreciationTests
{
    private static FixedAssetDto Asset(decimal cost, decimal residual, int life, decimal opening = 0m,
        decimal posted = 0m, FixedAssetStatus status = FixedAssetStatus.Active) =>
        new(Guid.NewGuid(), "FA001", "Till", FixedAssetCategory.ShopEquipment, status, null, null, null, null,
            Guid.NewGuid(), "1500", "Equipment", Guid.NewGuid(), "1510", Guid.NewGuid(), "6100",
            new DateTime(2024, 3, 15), cost, opening, posted, residual, life, false, null, null, null, null,
            DateTime.UtcNow, null);

    [Fact]
    public void MonthlyAmountIsStraightLineOverDepreciableBase()
    {
        // The monthly amount is (cost - residual) / life, rounded to two places: 12000 / 36 =
        // 333.333… gives 333.33, and (3500 - 500) / 12 = 250.
        Assert.Equal(333.33m, FixedAssetDepreciationCalculator.CalculateMonthlyAmount(12000m, 0m, 36));
        Assert.Equal(250.00m, FixedAssetDepreciationCalculator.CalculateMonthlyAmount(3500m, 500m, 12));
        // A zero depreciable base gives zero, and a zero life gives zero rather than dividing by
        // zero.
        Assert.Equal(0m, FixedAssetDepreciationCalculator.CalculateMonthlyAmount(1000m, 1000m, 12));
        Assert.Equal(0m, FixedAssetDepreciationCalculator.CalculateMonthlyAmount(1000m, 0m, 0));
    }

    [Fact]
    public void PeriodAmountStartsInAcquisitionMonth()
    {
        var asset = Asset(1200m, 0m, 12);

        // The month before acquisition yields nothing, while the acquisition month yields a full
        // 1200 / 12 = 100.
        Assert.Equal(0m, FixedAssetDepreciationCalculator.CalculatePeriodAmount(asset, 2024, 2));
        Assert.Equal(100m, FixedAssetDepreciationCalculator.CalculatePeriodAmount(asset, 2024, 3));
    }

    [Fact]
    public void PeriodAmountIsCappedAtRemainingBaseAndZeroWhenNotActive()
    {
        // Opening 1000 plus posted 150 leaves 50 of the 1200 base, so the 100 monthly amount is
        // cut to 50. With 1200 already posted, nothing is left.
        Assert.Equal(50m, FixedAssetDepreciationCalculator.CalculatePeriodAmount(Asset(1200m, 0m, 12, 1000m, 150m), 2024, 6));
        Assert.Equal(0m, FixedAssetDepreciationCalculator.CalculatePeriodAmount(Asset(1200m, 0m, 12, 0m, 1200m), 2025, 1));
        Assert.Equal(0m, FixedAssetDepreciationCalculator.CalculatePeriodAmount(Asset(1200m, 0m, 12, status: FixedAssetStatus.Disposed), 2024, 6));
    }

    [Fact]
    public void FullyDepreciatedNeedsPositiveBaseAndIsNeverTrueForDisposals()
    {
        // The base is 1200 - 200 = 1000. Opening 400 plus posted 600 reaches it, but 599 falls one
        // short. A zero base never counts as fully depreciated.
        Assert.True(FixedAssetDepreciationCalculator.IsFullyDepreciated(Asset(1200m, 200m, 12, 400m, 600m)));
        Assert.False(FixedAssetDepreciationCalculator.IsFullyDepreciated(Asset(1200m, 200m, 12, 400m, 599m)));
        Assert.False(FixedAssetDepreciationCalculator.IsFullyDepreciated(Asset(500m, 500m, 12)));
        Assert.False(FixedAssetDepreciationCalculator.IsFullyDepreciated(Asset(1200m, 0m, 12, 0m, 1200m, FixedAssetStatus.Disposed)));
    }
}
