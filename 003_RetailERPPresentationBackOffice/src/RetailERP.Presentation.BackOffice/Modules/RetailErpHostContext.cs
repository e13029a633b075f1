/*
 * Gives companion modules the connection string, the main window, the current licence and the
 * signed-in user. Licence and CurrentUser read the static LicenceFeatureService and
 * CurrentUserSession on each access, so they reflect later changes to either.
 */
using System.Windows;
using RetailERP.Application.Security;
using RetailERP.Presentation.BackOffice.Licence;
using RetailERP.Presentation.BackOffice.Security;

namespace RetailERP.Presentation.BackOffice.Modules;

/// <summary>Runtime context passed when a companion module launches.</summary>
public sealed class RetailErpHostContext : IRetailErpHostContext
{
    public string ConnectionString { get; init; } = string.Empty;

    public Window MainWindow { get; init; } = default!;

    public LicenceInfo Licence => LicenceFeatureService.Current;

    public UserContext? CurrentUser => CurrentUserSession.Current;

    /// <summary>
    /// Runs the caller's gate against Licence, which is LicenceFeatureService.Current at the moment
    /// of the call.
    /// </summary>
    public bool IsFeatureEnabled(Func<LicenceInfo, bool> featureGate) => featureGate(Licence);
}
