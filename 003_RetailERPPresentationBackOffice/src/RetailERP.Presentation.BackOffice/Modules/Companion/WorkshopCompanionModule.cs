/*
 * Companion entry for workshop, gated on HasWorkshop, which needs a valid RepoStd or RepoPlus
 * licence. Launching only shows an information message box owned by the given window.
 */
using System.Windows;
using RetailERP.Presentation.BackOffice.Licence;

namespace RetailERP.Presentation.BackOffice.Modules.Companion;

public sealed class WorkshopCompanionModule : ICompanionModule
{
    public string ModuleId => "Workshop";
    public string DisplayName => "Workshop";
    public string Description => "Repair jobs, quotes, and time tracking.";
    public string RequiredTierLabel => "RepoSTD (Shop Plus)";

    public bool IsLicensed(IRetailErpHostContext host) =>
        host.IsFeatureEnabled(_ => LicenceFeatureService.HasWorkshop);

    public bool TryLaunch(Window owner, IRetailErpHostContext host)
    {
        MessageBox.Show(owner,
            "Workshop screens are in the next release build. Database and permissions are ready.",
            DisplayName,
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        // Returns true, so ModuleRegistry.TryLaunch reports the launch as handled once the message
        // is dismissed.
        return true;
    }
}
