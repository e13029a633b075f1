/*
 * Turns audit events into writer calls, packing an optional reference, description and extra
 * key/value pairs into one case-insensitive details map that is null when empty. RecordAsync
 * credits the entry to the user reported by the injected accessor and may pass an explicit time,
 * while RecordForUserAsync takes the user id from the caller and passes no time.
 */
using RetailERP.Application.Abstractions.Services;

namespace RetailERP.Application.UseCases.Audit;

public sealed class AuditRecorder
{
    private readonly IAuditWriter _writer;
    private readonly ICurrentUserAccessor _currentUser;

    public AuditRecorder(IAuditWriter writer, ICurrentUserAccessor currentUser)
    {
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
    }

    /// <summary>
    /// Reads the current user id from the accessor at the moment of the call, not at construction.
    /// </summary>
    public Task RecordAsync(
        string action,
        string entityName,
        string entityId,
        string? reference = null,
        string? description = null,
        IReadOnlyDictionary<string, string>? extraDetails = null,
        DateTime? occurredUtc = null,
        CancellationToken ct = default)
    {
        var details = BuildDetails(reference, description, extraDetails);
        return _writer.WriteAsync(action, entityName, entityId, details, _currentUser.UserId, occurredUtc, ct);
    }

    public Task RecordForUserAsync(
        Guid userId,
        string loginName,
        string action,
        string entityName,
        string entityId,
        string? reference = null,
        string? description = null,
        CancellationToken ct = default)
    {
        var details = BuildDetails(reference, description, null);
        return _writer.WriteAsync(action, entityName, entityId, details, userId, null, ct);
    }

    /// <summary>
    /// Keys compare ignoring case and extra pairs are copied last, so an extra "Reference" entry
    /// replaces a given reference. Blank or whitespace strings are skipped, and if nothing is left
    /// the method returns null rather than an empty map.
    /// </summary>
    private static Dictionary<string, string>? BuildDetails(
        string? reference,
        string? description,
        IReadOnlyDictionary<string, string>? extraDetails)
    {
        var details = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(reference))
            details["reference"] = reference!;
        if (!string.IsNullOrWhiteSpace(description))
            details["description"] = description!;
        if (extraDetails is not null)
        {
            foreach (var pair in extraDetails)
                details[pair.Key] = pair.Value;
        }

        return details.Count > 0 ? details : null;
    }
}
