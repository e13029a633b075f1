/*
 * Checks that switching the session between two companies in a two-company catalog makes the
 * settings and user repositories read and write each company's own books. The first company is
 * saved with a trading name, VAT flag and extra login. The second is read fresh, then saved and
 * read again, and finally the first is read once more. Each pass calls CompanySession.Set before
 * it creates a new DI scope, so repositories resolved in that scope are built after the switch.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Setup;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Tests;

/// <summary>Two companies, each in its own books file: settings and logins follow the company in session.</summary>
[Collection("Books database")]
public sealed class CompanySwitchTests : IDisposable
{
    /// <summary>
    /// One temporary books file per test instance; Dispose releases it.
    /// </summary>
    private readonly TempBooksFile _books = new();

    [Fact]
    public async Task EachCompanyReadsItsOwnSettingsAndUsersAcrossSwitches()
    {
        var services = _books.Services();
        await TempBooksFile.RunStartupAsync(services);

        // A licence allowing two companies, as App.OnStartup prepares them.
        await CompanyCatalog.SyncAsync(2);
        var catalog = await CompanyCatalog.LoadAsync(2);
        // forceReset: true provisions the second company's database from scratch, so the first
        // read of slot 1 sees only its defaults.
        await SecondaryDatabaseProvisioner.EnsureCompanyDatabaseReadyAsync(catalog[1], forceReset: true);

        // Switches to the catalog slot, optionally saves settings and one user, then returns the
        // trading name, the VAT flag (false when no settings row exists) and the active login
        // names sorted without regard to case.
        async Task<(string? Name, bool Vat, string[] Logins)> SwitchAndReadAsync(int slot, string? saveAs = null)
        {
            CompanySession.Set(catalog[slot].Id, catalog[slot].DisplayName, catalog[slot].DatabaseName, catalog[slot].IsPrimary);
            using var scope = services.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ICompanySettingsRepository>();
            var users = scope.ServiceProvider.GetRequiredService<IAppUserRepository>();
            if (saveAs is not null)
            {
                // As CompanySetupWindow.BtnSave_Click.
                await settings.UpsertAsync(new SaveCompanySettingsDto(
                    saveAs, null, null, true, 15m, "DEFAULT", null, null, null, null, null, null, null, null, null, null,
                    null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null));
                // The login is the first four characters of the name: "ACME TRADING" gives ACME
                // and "BETA TRADING" gives BETA.
                await users.UpsertManyAsync(
                    [new SaveAppUserDto(saveAs[..4], "Owner", "Secret-123", "Administrator", true, true, true, true, true, true, false, false)]);
                // The upserts are committed through the scope's unit of work before the reads
                // below.
                await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
            }

            var saved = await settings.GetAsync();
            return (saved?.TradingName, saved?.IsVatRegistered ?? false,
                (await users.GetAllAsync()).Where(x => x.IsActive).Select(x => x.LoginName).Order(StringComparer.OrdinalIgnoreCase).ToArray());
        }

        var first = await SwitchAndReadAsync(0, "ACME TRADING");
        Assert.Equal(("ACME TRADING", true), (first.Name, first.Vat));
        // Sorting ignores case, so ACME comes before ADMIN because C sorts before D.
        Assert.Equal(["ACME", "ADMIN"], first.Logins);

        var second = await SwitchAndReadAsync(1);
        Assert.Equal(("COMPANY 2", false), (second.Name, second.Vat));
        Assert.Equal(["admin"], second.Logins);

        second = await SwitchAndReadAsync(1, "BETA TRADING");
        Assert.Equal(("BETA TRADING", true), (second.Name, second.Vat));
        // Ignoring case, "admin" sorts before "BETA".
        Assert.Equal(["admin", "BETA"], second.Logins);
        // The connection resolves to company 2, which is now active, so the 15m rate saved above
        // should read back as 0.15.
        await GlAccountService.RefreshAsync(CompanyDatabaseConnection.ResolveActiveConnectionString());
        Assert.Equal((true, 0.15m), (GlAccountService.Current.IsVatRegistered, GlAccountService.Current.VatRateDecimal));

        // Company 1 still shows its own values after company 2 has been saved.
        first = await SwitchAndReadAsync(0);
        Assert.Equal(("ACME TRADING", true), (first.Name, first.Vat));
        Assert.Equal(["ACME", "ADMIN"], first.Logins);
    }

    public void Dispose() => _books.Dispose();
}
