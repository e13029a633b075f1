/*
 * Stored permission definitions, company system rules and per-user permission grants; grants point
 * to users by user id and to definitions by permission key.
 */
namespace RetailERP.Infrastructure.Persistence.Entities.Security;

public sealed class PermissionDefinitionEntity
{
    public Guid Id { get; set; }
    public string PermissionKey { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// New definitions start active but not implemented.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool IsImplemented { get; set; }
    public int DisplayOrder { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
}

public sealed class CompanySystemRuleEntity
{
    public Guid Id { get; set; }
    public string RuleKey { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// New rules start active but disabled.
    /// </summary>
    public bool IsEnabled { get; set; }
    public bool IsActive { get; set; } = true;
    public int DisplayOrder { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
}

public sealed class UserPermissionGrantEntity
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string PermissionKey { get; set; } = string.Empty;
    /// <summary>
    /// Each grant row holds an explicit yes or no for one user and one permission key.
    /// </summary>
    public bool IsGranted { get; set; }
}
