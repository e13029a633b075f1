using RetailERP.Application.Dtos.FixedAssets;

namespace RetailERP.Application.UseCases.FixedAssets;

/// <summary>
/// Pure straight-line depreciation maths. No repository, no IO — a static
/// helper.
///
/// Depreciable base = AcquisitionCost − ResidualValue
/// Monthly depreciation = Depreciable base / UsefulLifeMonths
/// </summary>
public static class FixedAssetDepreciationCalculator
{
    public static decimal CalculateMonthlyAmount(
        decimal acquisitionCost,
        decimal residualValue,
        int usefulLifeMonths)
    {
        if (usefulLifeMonths <= 0) return 0m;

        var depreciableBase = acquisitionCost - residualValue;
        if (depreciableBase <= 0m) return 0m;

        return Round2(depreciableBase / usefulLifeMonths);
    }

    /// <summary>
    /// Caps the period depreciation so accumulated depreciation can never
    /// exceed the depreciable base. Periods before the acquisition month
    /// get nothing.
    /// </summary>
    public static decimal CalculatePeriodAmount(
        FixedAssetDto asset,
        int financialYear,
        int financialMonth)
    {
        if (asset.Status != FixedAssetStatus.Active)
            return 0m;

        var acq = asset.AcquisitionDateUtc;
        var acqYm = acq.Year * 100 + acq.Month;
        var periodYm = financialYear * 100 + financialMonth;
        if (periodYm < acqYm) return 0m;

        var remainingBase = asset.DepreciableBase - asset.TotalAccumulatedDepreciation;
        if (remainingBase <= 0m) return 0m;

        var monthly = CalculateMonthlyAmount(
            asset.AcquisitionCost,
            asset.ResidualValue,
            asset.UsefulLifeMonths);

        if (monthly <= 0m) return 0m;
        return Round2(Math.Min(monthly, remainingBase));
    }

    public static bool IsFullyDepreciated(FixedAssetDto asset)
    {
        if (asset.Status == FixedAssetStatus.Disposed) return false;
        return asset.TotalAccumulatedDepreciation >= asset.DepreciableBase
               && asset.DepreciableBase > 0m;
    }

    private static decimal Round2(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
