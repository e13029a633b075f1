/*
 * Moves the ledger from one financial year to the next, but only once the current period is a
 * closed Period 12 and the following year's periods already exist. Each precondition throws
 * InvalidOperationException before any write. The repository then performs the year switch and the
 * unit of work commits it. The current period is then read again, so the returned Result reflects
 * the state after the commit.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class CloseFinancialYear
{
    private readonly IAccountingRepository _accounting;
    private readonly IUnitOfWork _unitOfWork;

    public CloseFinancialYear(
        IAccountingRepository accounting,
        IUnitOfWork unitOfWork)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
    }

    public async Task<Result> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var currentPeriod = await _accounting.GetCurrentFinancialPeriodAsync(cancellationToken);
        if (currentPeriod is null)
        {
            throw new InvalidOperationException("No active financial period was found. Year-end cannot proceed without a current financial period.");
        }

        if (!currentPeriod.IsCurrent)
        {
            throw new InvalidOperationException("The resolved financial period is not marked as current. Year-end cannot proceed.");
        }

        // With the IsClosed check below, the current period must be number 12 and closed at the
        // same time; any other period number, or an open Period 12, is rejected.
        if (currentPeriod.PeriodNumber != 12)
        {
            throw new InvalidOperationException($"Year-end can only be performed when the current period is Period 12. Current period is Period {currentPeriod.PeriodNumber}.");
        }

        if (!currentPeriod.IsClosed)
        {
            throw new InvalidOperationException("Year-end can only be performed after Period 12 has been closed.");
        }

        var closingFinancialYear = currentPeriod.FinancialYear;
        // For a closing year of 7 the next year is 8, and the close goes ahead only when
        // FinancialYearPeriodsExistAsync reports periods for year 8.
        var nextFinancialYear = closingFinancialYear + 1;
        var nextFinancialYearExists = await _accounting.FinancialYearPeriodsExistAsync(nextFinancialYear, cancellationToken);
        if (!nextFinancialYearExists)
        {
            throw new InvalidOperationException($"Year-end cannot proceed because financial year {nextFinancialYear} periods have not been prepared.");
        }

        await _accounting.CloseFinancialYearAsync(closingFinancialYear, nextFinancialYear, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // The close is already saved at this point, so the exception below reports a missing
        // current period without undoing the year change.
        var refreshedCurrentPeriod = await _accounting.GetCurrentFinancialPeriodAsync(cancellationToken);
        if (refreshedCurrentPeriod is null)
        {
            throw new InvalidOperationException("Year-end completed, but no active financial period could be resolved afterward.");
        }

        // CanCloseFinancialYear is true on every return path, because each failure is reported by
        // an exception instead.
        return new Result(
            true,
            closingFinancialYear,
            nextFinancialYear,
            $"Financial year {closingFinancialYear} was closed successfully. Financial year {nextFinancialYear} Period 1 is now active. No year-end postings or rollover journal mutations have been performed yet.",
            refreshedCurrentPeriod);
    }

    public sealed record Result(
        bool CanCloseFinancialYear,
        int ClosingFinancialYear,
        int NextFinancialYear,
        string Message,
        FinancialPeriodDto CurrentPeriod);
}
