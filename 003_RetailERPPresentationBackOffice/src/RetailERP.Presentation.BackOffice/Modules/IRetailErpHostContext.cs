using System.Windows;
using RetailERP.Application.Security;
using RetailERP.Presentation.BackOffice.Licence;

namespace RetailERP.Presentation.BackOffice.Modules;

/// <summary>
/// Host-owned services and state exposed to companion modules.
///
/// Class guide:
/// - Purpose: give companions the minimum context and licence checks they need without coupling to menus or login UI.
/// - Add here: stable host capabilities shared by every companion module.
/// - Keep out: UI event handling and feature-specific command logic.
/// </summary>
public interface IRetailErpHostContext
{
    /// <summary>Main host window used as the owner for companion dialogs.</summary>
    Window MainWindow { get; }

    /// <summary>The single tenant connection string used for this desktop session.</summary>
    string ConnectionString { get; }

    /// <summary>Verified licence state for the active tenant.</summary>
    LicenceInfo Licence { get; }

    /// <summary>Authenticated user context if login has completed.</summary>
    UserContext CurrentUser { get; }

    /// <summary>Evaluates whether the current licence grants a specific feature.</summary>
    bool IsFeatureEnabled(Func<LicenceInfo, bool> featureGate);
}
