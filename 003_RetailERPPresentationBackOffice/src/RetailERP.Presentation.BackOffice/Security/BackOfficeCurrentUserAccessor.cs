using RetailERP.Application.Abstractions.Services;

namespace RetailERP.Presentation.BackOffice.Security;

/// <summary>Audit identity reads the current back-office session (matches Application ICurrentUserAccessor).</summary>
public sealed class BackOfficeCurrentUserAccessor : ICurrentUserAccessor
{
    /// <summary>
    /// Reads the process-wide session, so audit identity follows whatever was last set there.
    /// </summary>
    public Guid? UserId => CurrentUserSession.Current?.UserId;
    public string? UserName => CurrentUserSession.Current?.UserName;
    public bool IsAuthenticated => CurrentUserSession.Current is not null;
}
