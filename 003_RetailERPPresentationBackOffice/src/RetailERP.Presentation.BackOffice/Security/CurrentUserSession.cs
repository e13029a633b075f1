/*
 * Holds the signed-in back-office user in one process-wide static property. Set replaces null with
 * a disabled context and Clear resets to it, so Current is never null.
 */
using RetailERP.Application.Security;

namespace RetailERP.Presentation.BackOffice.Security;

public static class CurrentUserSession
{
    public static UserContext Current { get; private set; } = UserContext.Disabled();

    public static void Set(UserContext userContext)
    {
        Current = userContext ?? UserContext.Disabled();
    }

    public static void Clear()
    {
        Current = UserContext.Disabled();
    }
}
