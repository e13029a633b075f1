using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Presentation.BackOffice.Views.Setup;

namespace RetailERP.Presentation.BackOffice.Setup;

/// <summary>
/// Runs first-time company setup only on the mandatory path (initial setup not yet complete).
/// </summary>
internal static class MandatoryCompanySetupRunner
{
    /// <summary>
    /// Result.Success: initial setup is complete. CompletedNow (implies Success): setup was completed during this call.
    /// </summary>
    public static async Task<(bool Success, bool CompletedNow)> RunAsync(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);

        using var scope = services.CreateScope();
        var settingsRepository = scope.ServiceProvider.GetRequiredService<ICompanySettingsRepository>();
        // ConfigureAwait(true) keeps the continuation on the UI thread, which ShowDialog below
        // requires.
        if (await settingsRepository.IsInitialSetupCompleteAsync().ConfigureAwait(true))
            return (true, false);

        var setup = scope.ServiceProvider.GetRequiredService<CompanySetupWindow>();
        setup.IsMandatoryInitialSetup = true;
        // With no owner, the dialog can appear at startup before any main window exists.
        setup.Owner = null;
        var dlg = setup.ShowDialog();
        if (dlg != true)
            return (false, false);

        // The repository is checked again because a true dialog result does not prove setup was
        // stored. Any other outcome returns (false, false).
        var still = await settingsRepository.IsInitialSetupCompleteAsync().ConfigureAwait(true);
        return still ? (true, true) : (false, false);
    }
}
