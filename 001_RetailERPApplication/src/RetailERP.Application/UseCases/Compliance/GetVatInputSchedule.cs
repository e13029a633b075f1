/*
 * Passes a date range straight to the accounting repository and returns its VAT input schedule
 * lines unchanged, with no filtering or totalling of its own.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Compliance;

namespace RetailERP.Application.UseCases.Compliance;

public sealed class GetVatInputSchedule
{
    private readonly IAccountingRepository _accounting;

    public GetVatInputSchedule(IAccountingRepository accounting)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
    }

    public Task<IReadOnlyList<VatInputScheduleLineDto>> ExecuteAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken ct = default) =>
        _accounting.GetVatInputScheduleAsync(fromUtc, toUtc, ct);
}
