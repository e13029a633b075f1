/*
 * Exposes the current user's nullable id and name, and whether the user is authenticated.
 */
namespace RetailERP.Application.Abstractions.Services;

public interface ICurrentUserAccessor
{
    Guid? UserId { get; }
    string? UserName { get; }
    bool IsAuthenticated { get; }
}
