/*
 * Companion entry for backup. It counts as licensed when LicenceFeatureService.HasBackup holds,
 * that is, only on a valid RepoPlus licence, and it launches through
 * SilicaPlusProductLauncher.TryLaunchSystemBackup with the owner window.
 */
using System.Windows;
using RetailERP.Presentation.BackOffice.Licence;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Modules.Companion;

public sealed class BackupCompanionModule : ICompanionModule
{
    public string ModuleId => "Backup";
    public string DisplayName => "Backup";
    public string Description => "Schedule backups, restore files, and protect shop data.";
    public string RequiredTierLabel => "RepoSTD (Shop Plus)";

    /// <summary>
    /// The gate ignores the LicenceInfo the host passes in and reads the static
    /// LicenceFeatureService state instead.
    /// </summary>
    public bool IsLicensed(IRetailErpHostContext host) => host.IsFeatureEnabled(_ => LicenceFeatureService.HasBackup);

    public bool TryLaunch(Window owner, IRetailErpHostContext host) => SilicaPlusProductLauncher.TryLaunchSystemBackup(owner);
}
