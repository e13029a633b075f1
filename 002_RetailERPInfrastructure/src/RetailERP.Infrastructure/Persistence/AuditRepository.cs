/*
 * Records audit entries under the active company and returns them as filtered pages, newest first.
 * AddAsync stamps each entry with CompanySession's company id and only stages it in the shared
 * context, so a caller must save changes afterwards. SearchAsync builds a no-tracking query from
 * the optional filters, pages it and converts each row with Map.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Audit;

namespace RetailERP.Infrastructure.Persistence;

public sealed class AuditRepository : IAuditRepository
{
    private readonly RetailErpDbContext _db;

    public AuditRepository(RetailErpDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public async Task AddAsync(AuditEntryDto entry, CancellationToken cancellationToken = default)
    {
        // An empty Id gets a fresh Guid; the company id comes from the session, not the DTO.
        var entity = new AuditEntryEntity
        {
            Id = entry.Id == Guid.Empty ? Guid.NewGuid() : entry.Id,
            CompanyId = CompanySession.ActiveCompanyId,
            OccurredUtc = entry.OccurredUtc,
            FinancialYear = entry.FinancialYear,
            PeriodNumber = entry.PeriodNumber,
            Action = entry.Action,
            EntityName = entry.EntityName,
            EntityId = entry.EntityId,
            Reference = entry.Reference,
            Description = entry.Description,
            DetailsJson = entry.DetailsJson,
            ActorUserId = entry.ActorUserId,
            ActorLoginName = entry.ActorLoginName
        };

        // This only tracks the entity; nothing is written until SaveChanges runs on this same
        // context.
        await _db.AuditEntries.AddAsync(entity, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AuditEntryDto>> SearchAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        int? financialYear,
        int? periodNumber,
        Guid? actorUserId,
        string? entityName,
        string? action,
        int skip,
        int take,
        CancellationToken cancellationToken = default)
    {
        // Clamps paging input: skip -3 becomes 0, take 0 becomes 200, take 9000 becomes 5000.
        if (skip < 0) skip = 0;
        if (take <= 0) take = 200;
        if (take > 5000) take = 5000;

        // Copied to a local so the query filters on the company active when the search starts.
        var companyId = CompanySession.ActiveCompanyId;
        var query = _db.AuditEntries
            .AsNoTracking()
            .Where(x => x.CompanyId == companyId)
            .AsQueryable();

        // Both date bounds are inclusive, so fromUtc and toUtc equal to an entry's OccurredUtc
        // still return it.
        if (fromUtc.HasValue)
            query = query.Where(x => x.OccurredUtc >= fromUtc.Value);

        if (toUtc.HasValue)
            query = query.Where(x => x.OccurredUtc <= toUtc.Value);

        if (financialYear.HasValue)
            query = query.Where(x => x.FinancialYear == financialYear.Value);

        if (periodNumber.HasValue)
            query = query.Where(x => x.PeriodNumber == periodNumber.Value);

        if (actorUserId.HasValue)
            query = query.Where(x => x.ActorUserId == actorUserId.Value);

        // Null or whitespace-only names add no filter; any other value is trimmed and must match
        // exactly.
        if (!string.IsNullOrWhiteSpace(entityName))
        {
            var entity = entityName.Trim();
            query = query.Where(x => x.EntityName == entity);
        }

        if (!string.IsNullOrWhiteSpace(action))
        {
            var act = action.Trim();
            query = query.Where(x => x.Action == act);
        }

        // Ordering comes before Skip and Take, so each page is a slice of the newest-first list.
        var page = await query
            .OrderByDescending(x => x.OccurredUtc)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return page.Select(Map).ToList();
    }

    /// <summary>
    /// Copies every stored field except CompanyId.
    /// </summary>
    private static AuditEntryDto Map(AuditEntryEntity entity)
    {
        return new AuditEntryDto(
            entity.Id,
            entity.OccurredUtc,
            entity.FinancialYear,
            entity.PeriodNumber,
            entity.Action,
            entity.EntityName,
            entity.EntityId,
            entity.Reference,
            entity.Description,
            entity.DetailsJson,
            entity.ActorUserId,
            entity.ActorLoginName);
    }
}
