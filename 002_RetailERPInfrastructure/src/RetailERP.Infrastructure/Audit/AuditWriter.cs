/*
 * Builds an audit entry and passes it to the audit repository. It fills in the time (now when none
 * is given), the financial year and period covering that time, and the actor's login name when an
 * actor id is given.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Abstractions.Services;
using RetailERP.Application.Dtos.Audit;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Infrastructure.Audit;

/// <summary>
/// Adds an audit entry through <see cref="IAuditRepository"/>; the caller saves the unit of work.
/// </summary>
public sealed class AuditWriter : IAuditWriter
{
    private readonly IAuditRepository _audit;
    private readonly RetailErpDbContext _db;

    public AuditWriter(IAuditRepository audit, RetailErpDbContext db)
    {
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public async Task WriteAsync(
        string action,
        string entityName,
        string entityId,
        IReadOnlyDictionary<string, string>? details = null,
        Guid? actorUserId = null,
        DateTime? occurredUtc = null,
        CancellationToken ct = default)
    {
        var whenUtc = occurredUtc ?? DateTime.UtcNow;
        // Periods are matched on the local calendar date, so in a UTC+2 zone an event at 23:30 UTC
        // counts toward the next local day.
        var day = whenUtc.ToLocalTime().Date;

        // When no period covers the day, the year and period number are null; if periods overlap,
        // whichever row comes back first is used.
        var period = await _db.FinancialPeriods
            .AsNoTracking()
            .Where(x => x.StartDate <= day && x.EndDate >= day)
            .Select(x => new { x.FinancialYear, x.PeriodNumber })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // Query filters are bypassed so any stored user's login name is found; an unknown id
        // leaves the name null.
        var actorLoginName = actorUserId is null
            ? null
            : await _db.AppUsers
                .AsNoTracking()
                .IgnoreQueryFilters()
                .Where(x => x.Id == actorUserId.Value)
                .Select(x => x.LoginName)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

        // The "reference" and "description" values are lifted from the details into their own
        // fields, and the whole map is stored as JSON; with no details all three are null.
        await _audit.AddAsync(
            new AuditEntryDto(
                Guid.NewGuid(),
                whenUtc,
                period?.FinancialYear,
                period?.PeriodNumber,
                action,
                entityName,
                entityId,
                details?.GetValueOrDefault("reference"),
                details?.GetValueOrDefault("description"),
                details is null ? null : JsonSerializer.Serialize(details),
                actorUserId,
                actorLoginName),
            ct).ConfigureAwait(false);
    }
}
