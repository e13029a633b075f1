/*
 * Fetches the first and last financial periods of a range through the accounting repository and
 * turns their boundaries into whole-day bounds. Both periods must exist in the same financial
 * year. The earlier period's start date and the later period's end date are truncated to calendar
 * dates. Those dates are stamped as UTC without any time-zone conversion, giving an inclusive
 * range from 00:00:00.000 on the first day to 23:59:59.999 on the last.
 */
namespace RetailERP.Application.UseCases.Accounting;

using RetailERP.Application.Abstractions.Persistence;

/// <summary>
/// Converts periods in a named financial year into a UTC date range.
/// </summary>
public sealed class ResolveFinancialPeriodDateRange
{
    /// <summary>
    /// FromUtc and ToUtc are the inclusive bounds. The LocalDate fields hold the same calendar
    /// dates with the time stripped.
    /// </summary>
    public sealed record Result(
        DateTime FromUtc,
        DateTime ToUtc,
        DateTime FromLocalDate,
        DateTime ToLocalDate);

    private readonly IAccountingRepository _accounting;

    public ResolveFinancialPeriodDateRange(IAccountingRepository accounting)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
    }

    public async Task<Result> ExecuteAsync(
        int financialYear,
        int fromPeriod,
        int toPeriod,
        CancellationToken cancellationToken = default)
    {
        if (financialYear <= 0) throw new ArgumentOutOfRangeException(nameof(financialYear));
        if (fromPeriod is < 1 or > 12) throw new ArgumentOutOfRangeException(nameof(fromPeriod));
        if (toPeriod is < 1 or > 12) throw new ArgumentOutOfRangeException(nameof(toPeriod));

        // Reversed input is swapped rather than rejected, so periods 9 to 3 are read as 3 to 9.
        if (fromPeriod > toPeriod)
        {
            (fromPeriod, toPeriod) = (toPeriod, fromPeriod);
        }

        var fromPeriodDto = await _accounting.GetFinancialPeriodAsync(
                financialYear,
                fromPeriod,
                cancellationToken)
            .ConfigureAwait(false);

        var toPeriodDto = await _accounting.GetFinancialPeriodAsync(
                financialYear,
                toPeriod,
                cancellationToken)
            .ConfigureAwait(false);

        // Both lookups finish before either null check runs. If both periods are missing, only the
        // from period is reported.
        if (fromPeriodDto is null)
            throw new InvalidOperationException($"Financial period FY {financialYear} Period {fromPeriod:00} was not found.");

        if (toPeriodDto is null)
            throw new InvalidOperationException($"Financial period FY {financialYear} Period {toPeriod:00} was not found.");

        var fromLocal = fromPeriodDto.StartDate.Date;
        var toLocal = toPeriodDto.EndDate.Date;

        return new Result(
            ToStartOfDayUtc(fromLocal),
            ToEndOfDayUtc(toLocal),
            fromLocal,
            toLocal);
    }

    /// <summary>
    /// Reuses the calendar date as midnight UTC. The input's Kind is ignored, so no offset is
    /// applied.
    /// </summary>
    public static DateTime ToStartOfDayUtc(DateTime localDate)
        => new DateTime(localDate.Year, localDate.Month, localDate.Day, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Ends at 23:59:59.999, so the range covers the whole day to millisecond precision but
    /// excludes sub-millisecond ticks after that.
    /// </summary>
    public static DateTime ToEndOfDayUtc(DateTime localDate)
        => new DateTime(localDate.Year, localDate.Month, localDate.Day, 23, 59, 59, 999, DateTimeKind.Utc);
}
