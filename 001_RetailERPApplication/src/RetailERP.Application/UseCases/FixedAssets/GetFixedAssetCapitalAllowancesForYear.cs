/*
 * Totals the depreciation charges that fall inside one financial year. It reads the tenant's
 * financial-year start month, turns the year into UTC date bounds, and asks the fixed-asset
 * repository for the depreciation total within that range.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;

namespace RetailERP.Application.UseCases.FixedAssets;

/// <summary>
/// Sum of fixed-asset depreciation charges posted within a tenant financial year.
/// </summary>
public sealed class GetFixedAssetCapitalAllowancesForYear(
    IFixedAssetRepository fixedAssets,
    IAccountingRepository accounting)
{
    private readonly IFixedAssetRepository _fixedAssets =
        fixedAssets ?? throw new ArgumentNullException(nameof(fixedAssets));
    private readonly IAccountingRepository _accounting =
        accounting ?? throw new ArgumentNullException(nameof(accounting));

    public async Task<decimal> ExecuteAsync(int financialYear, CancellationToken ct = default)
    {
        // A year of zero or below is rejected before any repository call.
        if (financialYear <= 0)
            throw new ArgumentOutOfRangeException(nameof(financialYear));

        var startMonth = await _accounting.GetFinancialYearStartMonthAsync(ct).ConfigureAwait(false);
        var (fromUtc, toUtc) = ResolveFinancialYearRangeUtc(financialYear, startMonth);
        return await _fixedAssets
            .GetDepreciationTotalForDateRangeAsync(fromUtc, toUtc, ct)
            .ConfigureAwait(false);
    }

    /// <summary>Financial-year boundaries as UTC day bounds.</summary>
    public static (DateTime FromUtc, DateTime ToUtc) ResolveFinancialYearRangeUtc(
        int financialYear,
        int startMonth)
    {
        // The start date is only relabelled as UTC and not shifted. The end is moved to 23:59:59
        // on its final day, so charges stamped during that day are still counted.
        var (from, to) = FinancialYearCalendar.YearRange(financialYear, startMonth);
        return (
            DateTime.SpecifyKind(from, DateTimeKind.Utc),
            new DateTime(to.Year, to.Month, to.Day, 23, 59, 59, DateTimeKind.Utc));
    }
}
