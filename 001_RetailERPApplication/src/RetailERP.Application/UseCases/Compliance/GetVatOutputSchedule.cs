/*
 * Passes a date range straight to the accounting repository and returns its VAT output schedule
 * lines unchanged, with no filtering or totalling of its own.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Compliance;

namespace RetailERP.Application.UseCases.Compliance;

public sealed class GetVatOutputSchedule
{
    private readonly IAccountingRepository _accounting;

    public GetVatOutputSchedule(IAccountingRepository accounting)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
    }

    public Task<IReadOnlyList<VatOutputScheduleLineDto>> ExecuteAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken ct = default) =>
        _accounting.GetVatOutputScheduleAsync(fromUtc, toUtc, ct);
}
