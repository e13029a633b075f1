/*
 * Immutable snapshot of one user: id, names, enabled flag and a normalised set of granted keys
 * that PermissionEvaluator reads through HasPermission.
 */
namespace RetailERP.Application.Security;

public sealed class UserContext
{
    private readonly HashSet<string> _grantedPermissions;

    public UserContext(
        Guid userId,
        string userName,
        string roleName,
        bool isEnabled,
        IEnumerable<string>? grantedPermissions = null)
    {
        UserId = userId;
        UserName = userName?.Trim() ?? string.Empty;
        RoleName = roleName?.Trim() ?? string.Empty;
        IsEnabled = isEnabled;
        _grantedPermissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (grantedPermissions is not null)
        {
            foreach (var permissionKey in grantedPermissions)
            {
                // Blank entries are skipped and the rest trimmed; the case-insensitive set stores
                // "Sales.Enter_Order" and " sales.enter_order" once.
                if (!string.IsNullOrWhiteSpace(permissionKey))
                {
                    _grantedPermissions.Add(permissionKey.Trim());
                }
            }
        }
    }

    public Guid UserId { get; }

    public string UserName { get; }

    public string RoleName { get; }

    public bool IsEnabled { get; }

    /// <summary>
    /// Exposes the internal set itself through a read-only interface.
    /// </summary>
    public IReadOnlyCollection<string> GrantedPermissions => _grantedPermissions;

    public bool HasPermission(string permissionKey)
    {
        // A disabled user has no effective permission even when keys are stored.
        if (!IsEnabled)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(permissionKey))
        {
            return false;
        }

        return _grantedPermissions.Contains(permissionKey.Trim());
    }

    /// <summary>
    /// Empty Guid, no keys and disabled, so every HasPermission call returns false.
    /// </summary>
    public static UserContext Disabled()
    {
        return new UserContext(
            userId: Guid.Empty,
            userName: string.Empty,
            roleName: string.Empty,
            isEnabled: false,
            grantedPermissions: Array.Empty<string>());
    }
}
