/*
 * Lists, batch-saves and renames application user logins; none of its members accepts a
 * cancellation token.
 */
using RetailERP.Application.Dtos.Setup;

namespace RetailERP.Application.Abstractions.Persistence;

public interface IAppUserRepository
{
    Task<IReadOnlyList<AppUserDto>> GetAllAsync();
    Task UpsertManyAsync(IReadOnlyList<SaveAppUserDto> users);
    Task RenameLoginAsync(string currentLoginName, string newLoginName);
}
