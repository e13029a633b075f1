/*
 * Holds the companion modules and launches one by id after checking its licence. TryLaunch returns
 * false for an unknown id. For an unlicensed module it shows LicenceFeatureService.UpgradeMessage
 * and returns false. Otherwise it returns whatever the module's own TryLaunch returns.
 */
using System.Windows;
using RetailERP.Presentation.BackOffice.Licence;
using RetailERP.Presentation.BackOffice.Modules.Companion;

namespace RetailERP.Presentation.BackOffice.Modules;

/// <summary>
/// Registry of companion modules. Launch only when licence tier allows.
/// </summary>
public sealed class ModuleRegistry
{
    private readonly IReadOnlyList<ICompanionModule> _modules;

    /// <summary>
    /// With no list given, the defaults are workshop, payroll and backup, in that order. ToList
    /// enumerates the sequence once, so the yield-based defaults are not rebuilt on each lookup.
    /// </summary>
    public ModuleRegistry(IEnumerable<ICompanionModule>? modules = null)
    {
        _modules = (modules ?? CreateDefaultModules()).ToList();
    }

    public IReadOnlyList<ICompanionModule> All => _modules;

    public ICompanionModule? Find(string moduleId)
    {
        // Ids match ignoring case, so "payroll" finds "Payroll". If two modules share an id, the
        // first registered wins.
        return _modules.FirstOrDefault(m =>
            string.Equals(m.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase));
    }

    public bool TryLaunch(string moduleId, Window owner, IRetailErpHostContext host)
    {
        var module = Find(moduleId);
        if (module == null)
            return false;

        if (!module.IsLicensed(host))
        {
            MessageBox.Show(owner,
                LicenceFeatureService.UpgradeMessage(module.DisplayName, module.RequiredTierLabel),
                module.DisplayName,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        return module.TryLaunch(owner, host);
    }

    private static IEnumerable<ICompanionModule> CreateDefaultModules()
    {
        yield return new WorkshopCompanionModule();
        yield return new PayrollCompanionModule();
        yield return new BackupCompanionModule();
    }
}
