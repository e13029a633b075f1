/*
 * Searches audit entries by the request's filters and returns the page found with its row count.
 * When both a financial year and period number are given, that period's dates, looked up through
 * the accounting repository, replace the request's date range. All filters then go to the audit
 * search, along with Skip and Take.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Audit;

namespace RetailERP.Application.UseCases.Audit;

public sealed class GetAuditTrail
{
    public sealed record Request(
        DateTime? FromUtc,
        DateTime? ToUtc,
        int? FinancialYear,
        int? PeriodNumber,
        Guid? ActorUserId,
        string? EntityName,
        string? Action,
        int Skip = 0,
        int Take = 2000);

    public sealed record Result(IReadOnlyList<AuditEntryDto> Rows, int Count);

    private readonly IAuditRepository _audit;
    private readonly IAccountingRepository _accounting;

    public GetAuditTrail(IAuditRepository audit, IAccountingRepository accounting)
    {
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
    }

    public async Task<Result> ExecuteAsync(Request request, CancellationToken ct = default)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));

        var fromUtc = request.FromUtc;
        var toUtc = request.ToUtc;

        // If the period is not found, the request's own FromUtc and ToUtc stay in effect.
        if (request.FinancialYear.HasValue && request.PeriodNumber.HasValue)
        {
            var period = await _accounting
                .GetFinancialPeriodAsync(request.FinancialYear.Value, request.PeriodNumber.Value, ct)
                .ConfigureAwait(false);
            if (period is not null)
            {
                // The start date is read as local midnight and then converted to UTC.
                fromUtc = DateTime.SpecifyKind(period.StartDate.Date, DateTimeKind.Local).ToUniversalTime();
                // An EndDate of 31 March becomes 1 April 00:00 local, converted to UTC, minus one
                // tick.
                toUtc = DateTime.SpecifyKind(period.EndDate.Date.AddDays(1), DateTimeKind.Local).ToUniversalTime().AddTicks(-1);
            }
        }

        var rows = await _audit.SearchAsync(
                fromUtc,
                toUtc,
                request.FinancialYear,
                request.PeriodNumber,
                request.ActorUserId,
                request.EntityName,
                request.Action,
                request.Skip,
                request.Take,
                ct)
            .ConfigureAwait(false);

        // Count is the size of this page, not the total of all matches.
        return new Result(rows, rows.Count);
    }
}
