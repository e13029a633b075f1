/*
 * Converts in both directions between a role's defaults plus per-user grant or revoke overrides
 * and the resulting effective set. BuildEffectivePermissions applies overrides on top of the
 * defaults. ComputeOverrideGrants finds the fewest overrides that turn the same role's defaults
 * into a desired set.
 */
namespace RetailERP.Application.Security;

public readonly record struct UserPermissionOverride(
    string PermissionKey,
    bool IsGranted);

public static class UserPermissionMerger
{
    public static HashSet<string> BuildEffectivePermissions(
        string? roleName,
        IEnumerable<UserPermissionOverride> overrides)
    {
        var defaults = RoleDefinitions.GetDefaultPermissions(roleName);

        var result = new HashSet<string>(
            defaults,
            StringComparer.OrdinalIgnoreCase);

        // Overrides apply in sequence, so for a repeated key the last one wins: a grant then a
        // revoke leaves the key removed.
        foreach (var item in overrides)
        {
            if (string.IsNullOrWhiteSpace(item.PermissionKey))
                continue;

            var key = item.PermissionKey.Trim();

            if (item.IsGranted)
                result.Add(key);
            else
                result.Remove(key);
        }

        return result;
    }

    public static IReadOnlyList<UserPermissionOverride> ComputeOverrideGrants(
        string? roleName,
        IReadOnlyCollection<string> desiredEffectivePermissions)
    {
        var defaults = new HashSet<string>(
            RoleDefinitions.GetDefaultPermissions(roleName),
            StringComparer.OrdinalIgnoreCase);

        var desired = new HashSet<string>(
            desiredEffectivePermissions
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim()),
            StringComparer.OrdinalIgnoreCase);

        var allKeys = new HashSet<string>(defaults, StringComparer.OrdinalIgnoreCase);
        allKeys.UnionWith(desired);

        var overrides = new List<UserPermissionOverride>();

        // Visiting keys in case-insensitive order makes the output order repeatable. Example: a
        // Sales Clerk wanting its defaults minus serial.enquiry plus sales.cancel_order gets
        // (sales.cancel_order, granted) then (serial.enquiry, revoked). Keys that match the
        // default produce nothing, and desired keys outside every role still get a grant.
        foreach (var key in allKeys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            var defaultGranted = defaults.Contains(key);
            var desiredGranted = desired.Contains(key);

            if (defaultGranted && !desiredGranted)
            {
                overrides.Add(new UserPermissionOverride(key, false));
                continue;
            }

            if (!defaultGranted && desiredGranted)
            {
                overrides.Add(new UserPermissionOverride(key, true));
            }
        }

        return overrides;
    }
}
