/*
 * Checks whether a posting on a given day may be made, using the repository's current financial
 * period. That period must exist, be marked current, be open and contain the date. Every failed
 * check throws InvalidOperationException, so a returned Result always has IsAllowed set to true.
 * It also carries the normalised date and the period it was checked against.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class EnsurePostingAllowedInCurrentFinancialPeriod
{
    private readonly IAccountingRepository _accounting;

    public EnsurePostingAllowedInCurrentFinancialPeriod(IAccountingRepository accounting)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
    }

    public async Task<Result> ExecuteAsync(DateTime postingDate, CancellationToken cancellationToken = default)
    {
        var currentPeriod = await _accounting.GetCurrentFinancialPeriodAsync(cancellationToken);
        if (currentPeriod is null)
            throw new InvalidOperationException("No active financial period was found. Posting cannot proceed without a current financial period.");

        if (!currentPeriod.IsCurrent)
            throw new InvalidOperationException("The resolved financial period is not marked as current. Posting cannot proceed.");

        if (currentPeriod.IsClosed)
            throw new InvalidOperationException($"The active financial period FY {currentPeriod.FinancialYear} Period {currentPeriod.PeriodNumber} is closed. Posting is blocked.");

        // Time of day is dropped from the posting date and from both period bounds, so the range
        // check is inclusive by whole day. A posting at 18:30 on the period's last day passes even
        // when EndDate holds midnight of that day.
        var normalizedPostingDate = postingDate.Date;
        var periodStart = currentPeriod.StartDate.Date;
        var periodEnd = currentPeriod.EndDate.Date;

        if (normalizedPostingDate < periodStart || normalizedPostingDate > periodEnd)
            throw new InvalidOperationException(
                $"Posting date {normalizedPostingDate:yyyy-MM-dd} falls outside the active financial period FY {currentPeriod.FinancialYear} Period {currentPeriod.PeriodNumber} ({periodStart:yyyy-MM-dd} to {periodEnd:yyyy-MM-dd}). Posting is blocked.");

        return new Result(
            true,
            normalizedPostingDate,
            currentPeriod,
            $"Posting is allowed in FY {currentPeriod.FinancialYear} Period {currentPeriod.PeriodNumber} for date {normalizedPostingDate:yyyy-MM-dd}.");
    }

    public sealed record Result(
        bool IsAllowed,
        DateTime PostingDate,
        FinancialPeriodDto CurrentPeriod,
        string Message);
}
