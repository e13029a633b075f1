/*
 * Companion entry for payroll. It is available only when HasPayroll holds, meaning a valid
 * RepoPlus licence, and launching hands off to SilicaPlusProductLauncher.TryLaunchPayrollSystem
 * with the owner window.
 */
using System.Windows;
using RetailERP.Presentation.BackOffice.Licence;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Modules.Companion;

public sealed class PayrollCompanionModule : ICompanionModule
{
    public string ModuleId => "Payroll";
    public string DisplayName => "Payroll";
    public string Description => "Run payroll, payslips, and SARS EMP/IRP5 reports.";
    public string RequiredTierLabel => "RepoSTD (Shop Plus)";

    /// <summary>
    /// Like the other companions, the lambda ignores its LicenceInfo argument and reads the static
    /// LicenceFeatureService state.
    /// </summary>
    public bool IsLicensed(IRetailErpHostContext host) => host.IsFeatureEnabled(_ => LicenceFeatureService.HasPayroll);

    public bool TryLaunch(Window owner, IRetailErpHostContext host) => SilicaPlusProductLauncher.TryLaunchPayrollSystem(owner);
}
