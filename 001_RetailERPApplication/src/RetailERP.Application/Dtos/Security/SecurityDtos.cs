/*
 * Records for permission definitions, per-user permission grants and company system rules; each
 * carries the fields of the matching security entity without its Id or timestamps.
 */
namespace RetailERP.Application.Dtos.Security;

public sealed record PermissionDefinitionDto(
    string PermissionKey,
    string GroupName,
    string DisplayName,
    int DisplayOrder,
    bool IsImplemented,
    bool IsActive);

public sealed record UserPermissionGrantDto(Guid UserId, string PermissionKey, bool IsGranted);

public sealed record CompanySystemRuleDto(
    string RuleKey,
    string GroupName,
    string DisplayName,
    int DisplayOrder,
    bool IsEnabled,
    bool IsActive);
