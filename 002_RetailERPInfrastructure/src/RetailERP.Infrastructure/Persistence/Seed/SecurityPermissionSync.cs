/*
 * Brings the stored permission definitions and company system rules into line with
 * SecurityPermissionSeed, then rewrites legacy role names on users. Both catalogue steps work the
 * same way: keys missing from the database are inserted, and rows whose descriptive fields differ
 * are replaced with fresh detached entities carrying the stored Id. Rows absent from the seed are
 * never deleted. Each step saves on its own, and no transaction is opened here.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Security;

namespace RetailERP.Infrastructure.Persistence.Seed;

public static class SecurityPermissionSync
{
    public static async Task SyncAsync(
        RetailErpDbContext dbContext,
        CancellationToken cancellationToken = default)
    {
        if (dbContext == null)
        {
            throw new ArgumentNullException(nameof(dbContext));
        }

        // The three steps run one after another, each with its own SaveChangesAsync. If a later
        // step fails, the earlier ones stay committed, and rerunning is harmless because unchanged
        // rows are skipped.
        await SyncPermissionDefinitionsAsync(dbContext, cancellationToken);
        await SyncCompanySystemRulesAsync(dbContext, cancellationToken);
        await NormalizeLegacyUserRolesAsync(dbContext, cancellationToken);
    }

    private static async Task SyncPermissionDefinitionsAsync(
        RetailErpDbContext dbContext,
        CancellationToken cancellationToken)
    {
        var seededItems = SecurityPermissionSeed.BuildPermissionDefinitions();

        // The rows are read untracked because UpdateRange later attaches new instances with the
        // same Ids. If the loaded rows were tracked, attaching a second instance with the same key
        // would throw.
        var existingItems = await dbContext.PermissionDefinitions
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        // Keys are matched ignoring case, so a stored "Sales.Enter_Order" counts as the seeded
        // "sales.enter_order". ToDictionary throws if two stored rows share a key that differs
        // only by case.
        var existingByKey = existingItems.ToDictionary(
            x => x.PermissionKey,
            x => x,
            StringComparer.OrdinalIgnoreCase);

        var toInsert = new List<Entities.Security.PermissionDefinitionEntity>();
        var toUpdate = new List<Entities.Security.PermissionDefinitionEntity>();

        foreach (var seeded in seededItems)
        {
            if (!existingByKey.TryGetValue(seeded.PermissionKey, out var existing))
            {
                toInsert.Add(seeded);
                continue;
            }

            // Names are compared case-sensitively, so a case-only change to GroupName or
            // DisplayName triggers an update. For example, a stored DisplayOrder of 0 for
            // sales.credit_note differs from the seeded 125, so that row is rewritten with 125.
            var hasChanged =
                !string.Equals(existing.GroupName, seeded.GroupName, StringComparison.Ordinal) ||
                !string.Equals(existing.DisplayName, seeded.DisplayName, StringComparison.Ordinal) ||
                existing.IsActive != seeded.IsActive ||
                existing.IsImplemented != seeded.IsImplemented ||
                existing.DisplayOrder != seeded.DisplayOrder;

            if (!hasChanged)
            {
                continue;
            }

            // The replacement keeps the stored Id, key casing and CreatedUtc, takes every other
            // field from the seed, and stamps UpdatedUtc with the current time.
            toUpdate.Add(new Entities.Security.PermissionDefinitionEntity
            {
                Id = existing.Id,
                PermissionKey = existing.PermissionKey,
                GroupName = seeded.GroupName,
                DisplayName = seeded.DisplayName,
                IsActive = seeded.IsActive,
                IsImplemented = seeded.IsImplemented,
                DisplayOrder = seeded.DisplayOrder,
                CreatedUtc = existing.CreatedUtc,
                UpdatedUtc = DateTime.UtcNow
            });
        }

        if (toInsert.Count > 0)
        {
            await dbContext.PermissionDefinitions.AddRangeAsync(toInsert, cancellationToken);
        }

        if (toUpdate.Count > 0)
        {
            dbContext.PermissionDefinitions.UpdateRange(toUpdate);
        }

        // Nothing is saved when the database already matches the seed, so a repeat run writes
        // nothing.
        if (toInsert.Count > 0 || toUpdate.Count > 0)
        {
            await dbContext.SaveChangesAsync(cancellationToken);
        }
    }

    private static async Task SyncCompanySystemRulesAsync(
        RetailErpDbContext dbContext,
        CancellationToken cancellationToken)
    {
        var seededItems = SecurityPermissionSeed.BuildCompanySystemRules();

        var existingItems = await dbContext.CompanySystemRules
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        var existingByKey = existingItems.ToDictionary(
            x => x.RuleKey,
            x => x,
            StringComparer.OrdinalIgnoreCase);

        var toInsert = new List<Entities.Security.CompanySystemRuleEntity>();
        var toUpdate = new List<Entities.Security.CompanySystemRuleEntity>();

        foreach (var seeded in seededItems)
        {
            if (!existingByKey.TryGetValue(seeded.RuleKey, out var existing))
            {
                toInsert.Add(seeded);
                continue;
            }

            // IsEnabled is deliberately left out of the comparison, so a company's on/off choice
            // never causes an update or gets overwritten.
            var hasChanged =
                !string.Equals(existing.GroupName, seeded.GroupName, StringComparison.Ordinal) ||
                !string.Equals(existing.DisplayName, seeded.DisplayName, StringComparison.Ordinal) ||
                existing.IsActive != seeded.IsActive ||
                existing.DisplayOrder != seeded.DisplayOrder;

            if (!hasChanged)
            {
                continue;
            }

            toUpdate.Add(new Entities.Security.CompanySystemRuleEntity
            {
                Id = existing.Id,
                RuleKey = existing.RuleKey,
                GroupName = seeded.GroupName,
                DisplayName = seeded.DisplayName,
                IsEnabled = existing.IsEnabled,
                IsActive = seeded.IsActive,
                DisplayOrder = seeded.DisplayOrder,
                CreatedUtc = existing.CreatedUtc,
                UpdatedUtc = DateTime.UtcNow
            });
        }

        if (toInsert.Count > 0)
        {
            await dbContext.CompanySystemRules.AddRangeAsync(toInsert, cancellationToken);
        }

        if (toUpdate.Count > 0)
        {
            dbContext.CompanySystemRules.UpdateRange(toUpdate);
        }

        if (toInsert.Count > 0 || toUpdate.Count > 0)
        {
            await dbContext.SaveChangesAsync(cancellationToken);
        }
    }

    private static async Task NormalizeLegacyUserRolesAsync(
        RetailErpDbContext dbContext,
        CancellationToken cancellationToken)
    {
        // This query is tracked, unlike the catalogue reads, so the property changes below are
        // picked up by SaveChangesAsync. Each matched user's role becomes whatever
        // NormalizeRoleName returns.
        var users = await dbContext.AppUsers
            .Where(x => x.Role == "Manager" || x.Role == "Clerk")
            .ToListAsync(cancellationToken);

        if (users.Count == 0)
        {
            return;
        }

        foreach (var user in users)
        {
            user.Role = RoleDefinitions.NormalizeRoleName(user.Role);
            user.UpdatedUtc = DateTime.UtcNow;
        }

        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
