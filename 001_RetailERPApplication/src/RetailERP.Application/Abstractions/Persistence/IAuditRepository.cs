/*
 * Stores audit entries and searches them by optional nullable filters such as dates, period,
 * actor, entity and action, paged by skip and take.
 */
using RetailERP.Application.Dtos.Audit;

namespace RetailERP.Application.Abstractions.Persistence;

public interface IAuditRepository
{
    Task AddAsync(AuditEntryDto entry, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AuditEntryDto>> SearchAsync(DateTime? fromUtc, DateTime? toUtc, int? financialYear, int? periodNumber, Guid? actorUserId, string? entityName, string? action, int skip, int take, CancellationToken cancellationToken = default);
}
