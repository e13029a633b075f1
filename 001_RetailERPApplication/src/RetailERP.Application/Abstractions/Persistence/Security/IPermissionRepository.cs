/*
 * Declares storage for the permission catalogue, per-user grants and company-wide system rules.
 * Each is read as a list, and grants and rules are written back as whole enumerables, with grants
 * scoped to one user id.
 */
using RetailERP.Application.Dtos.Security;

namespace RetailERP.Application.Abstractions.Persistence.Security;

public interface IPermissionRepository
{
    Task<IReadOnlyList<PermissionDefinitionDto>> GetAllPermissionDefinitionsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<UserPermissionGrantDto>> GetUserPermissionGrantsAsync(Guid userId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CompanySystemRuleDto>> GetCompanySystemRulesAsync(CancellationToken cancellationToken = default);
    Task SaveUserPermissionGrantsAsync(Guid userId, IEnumerable<UserPermissionGrantDto> grants, CancellationToken cancellationToken = default);
    Task SaveCompanySystemRulesAsync(IEnumerable<CompanySystemRuleDto> rules, CancellationToken cancellationToken = default);
}
