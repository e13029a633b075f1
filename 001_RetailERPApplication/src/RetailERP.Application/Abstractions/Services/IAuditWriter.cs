/*
 * Records one audit entry from action, entity name and string entity id, with optional details,
 * actor id and occurrence time.
 */
namespace RetailERP.Application.Abstractions.Services;

public interface IAuditWriter
{
    Task WriteAsync(
        string action,
        string entityName,
        string entityId,
        IReadOnlyDictionary<string, string>? details = null,
        Guid? actorUserId = null,
        DateTime? occurredUtc = null,
        CancellationToken ct = default);
}
