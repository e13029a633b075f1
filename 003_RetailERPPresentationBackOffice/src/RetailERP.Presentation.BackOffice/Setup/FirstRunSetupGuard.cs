using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Views.Setup;

namespace RetailERP.Presentation.BackOffice.Setup;

internal static class FirstRunSetupGuard
{
    /// <summary>
    /// Ensures the company database has at least one active user. If not, runs Company setup.
    /// </summary>
    public static bool EnsureReady(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);

        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();

        // With an active user present, setup is skipped entirely.
        if (db.AppUsers.Any(x => x.IsActive))
            return true;

        var setup = scope.ServiceProvider.GetRequiredService<CompanySetupWindow>();
        var result = setup.ShowDialog();
        // Both the dialog result and a fresh database check are required. A true result alone does
        // not prove an active user was saved.
        return result == true && db.AppUsers.Any(x => x.IsActive);
    }
}
