/*
 * Records one audit entry inside its own DI scope. The scoped AuditRecorder call runs first, then
 * SaveChangesAsync runs on the DbContext taken from that same scope.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Services;

internal static class AuditSideEffects
{
    public static async Task RecordAsync(
        string action,
        string entityName,
        string entityId,
        string? reference = null,
        string? description = null,
        IReadOnlyDictionary<string, string>? extraDetails = null,
        DateTime? occurredUtc = null,
        CancellationToken ct = default)
    {
        // A new scope is created on each call and disposed when the method returns. The recorder
        // and the DbContext are resolved from that one scope.
        using var scope = App.Services.CreateScope();
        var auditRecorder = scope.ServiceProvider.GetRequiredService<AuditRecorder>();
        var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();

        await auditRecorder.RecordAsync(action, entityName, entityId, reference, description, extraDetails, occurredUtc, ct).ConfigureAwait(false);
        // The save runs only after RecordAsync completes. If recording throws, SaveChangesAsync is
        // never reached.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }
}
