/*
 * Closes the current financial period and makes the following one active, refusing to go on when
 * either period is missing or already closed. The repository supplies both periods and performs
 * the switch through CloseFinancialPeriodAsync, and the unit of work then commits it. An optional
 * AuditRecorder adds a record after that commit, which a second SaveChangesAsync saves. The caller
 * receives a DTO describing the newly active period.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class CloseFinancialPeriod
{
    private readonly IAccountingRepository _repository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly AuditRecorder? _audit;

    public CloseFinancialPeriod(IAccountingRepository repository, IUnitOfWork unitOfWork, AuditRecorder? audit = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
        _audit = audit;
    }

    public async Task<FinancialPeriodDto> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var currentPeriod = await _repository.GetCurrentFinancialPeriodAsync(cancellationToken);
        if (currentPeriod is null)
        {
            throw new InvalidOperationException(
                "No active financial period found. Period close cannot continue.");
        }

        if (currentPeriod.IsClosed)
        {
            throw new InvalidOperationException(
                $"The current financial period is already closed.\n\n" +
                $"Period: {currentPeriod.PeriodNumber}\n" +
                $"Financial Year: {currentPeriod.FinancialYear}\n" +
                $"Range: {currentPeriod.StartDate:dd MMM yyyy} to {currentPeriod.EndDate:dd MMM yyyy}");
        }

        // Both periods are checked before anything is written, so each of the four failure paths
        // throws without any repository change.
        var nextPeriod = await _repository.GetNextFinancialPeriodAsync(
            currentPeriod.FinancialYear,
            currentPeriod.PeriodNumber,
            cancellationToken);

        if (nextPeriod is null)
        {
            throw new InvalidOperationException(
                $"No next financial period exists after FY {currentPeriod.FinancialYear} Period {currentPeriod.PeriodNumber}. " +
                "Period close cannot continue.");
        }

        if (nextPeriod.IsClosed)
        {
            throw new InvalidOperationException(
                $"The next financial period is already closed and cannot be activated.\n\n" +
                $"Next Period: {nextPeriod.PeriodNumber}\n" +
                $"Financial Year: {nextPeriod.FinancialYear}\n" +
                $"Range: {nextPeriod.StartDate:dd MMM yyyy} to {nextPeriod.EndDate:dd MMM yyyy}");
        }

        await _repository.CloseFinancialPeriodAsync(
            currentPeriod.Id,
            nextPeriod.Id,
            cancellationToken);

        // This save commits the close by itself, so if recording the audit or the second save
        // fails afterwards, the period switch stays in place.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // The audit entry uses the activated period's id as its entity id, while the reference and
        // description name the period that was closed.
        if (_audit is not null)
        {
            await _audit.RecordAsync(
                    action: "Closed",
                    entityName: "FinancialPeriod",
                    entityId: nextPeriod.Id.ToString(),
                    reference: $"FY{currentPeriod.FinancialYear} P{currentPeriod.PeriodNumber}",
                    description: $"Closed FY {currentPeriod.FinancialYear} period {currentPeriod.PeriodNumber}; activated period {nextPeriod.PeriodNumber}.",
                    ct: cancellationToken)
                .ConfigureAwait(false);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        // Built from the next period as it was read before the close. IsClosed is false because of
        // the earlier check, and IsCurrent is set to true here rather than taken from that earlier
        // read.
        return new FinancialPeriodDto
        {
            Id = nextPeriod.Id,
            FinancialYear = nextPeriod.FinancialYear,
            PeriodNumber = nextPeriod.PeriodNumber,
            StartDate = nextPeriod.StartDate,
            EndDate = nextPeriod.EndDate,
            IsClosed = nextPeriod.IsClosed,
            IsCurrent = true
        };
    }
}
