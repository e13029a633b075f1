/*
 * Builds the back office's UserContext from the database: it reads one active user row, then that
 * user's permission grant rows, and merges them with the role's defaults. The two LoadAsync
 * overloads differ only in how the user is chosen, either by id or as the earliest-created active
 * user. Both return UserContext.Disabled() when no active user matches. All queries are
 * no-tracking reads.
 */
using RetailERP.Application.Security;
using RetailERP.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence.Entities.Security;

namespace RetailERP.Presentation.BackOffice.Security;

internal static class CurrentUserContextLoader
{
    public static async Task<UserContext> LoadAsync(
        RetailErpDbContext dbContext,
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        if (dbContext is null)
        {
            throw new ArgumentNullException(nameof(dbContext));
        }

        var user = await dbContext.AppUsers
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == userId && x.IsActive, cancellationToken)
            .ConfigureAwait(false);

        if (user is null)
        {
            return UserContext.Disabled();
        }

        return await BuildUserContextAsync(dbContext, user.Id, user.DisplayName, user.Role, user.IsActive, cancellationToken)
            .ConfigureAwait(false);
    }

    public static async Task<UserContext> LoadAsync(
        RetailErpDbContext dbContext,
        CancellationToken cancellationToken = default)
    {
        if (dbContext is null)
        {
            throw new ArgumentNullException(nameof(dbContext));
        }

        // Without an id, the oldest active account by CreatedUtc is used.
        var user = await dbContext.AppUsers
            .AsNoTracking()
            .Where(x => x.IsActive)
            .OrderBy(x => x.CreatedUtc)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        if (user is null)
        {
            return UserContext.Disabled();
        }

        return await BuildUserContextAsync(dbContext, user.Id, user.DisplayName, user.Role, user.IsActive, cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task<UserContext> BuildUserContextAsync(
        RetailErpDbContext dbContext,
        Guid userId,
        string displayName,
        string role,
        bool isActive,
        CancellationToken cancellationToken)
    {
        // Each grant row grants or denies one key. Sorting by key hands the merger the overrides
        // in the same order every time.
        var overrideRows = await dbContext.UserPermissionGrants
            .AsNoTracking()
            .Where(x => x.UserId == userId)
            .OrderBy(x => x.PermissionKey)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var overrides = overrideRows
            .Select(x => new UserPermissionOverride(x.PermissionKey, x.IsGranted))
            .ToList();

        // The merger receives the raw role name, while the context stores the normalized name.
        var effectivePermissions = UserPermissionMerger.BuildEffectivePermissions(role, overrides);
        var normalizedRoleName = RoleDefinitions.NormalizeRoleName(role);
        return new UserContext(userId, displayName, normalizedRoleName, isActive, effectivePermissions);
    }
}
