/*
 * Builds a provider from the persistence registrations and checks that each one resolves in a
 * scope. It then runs the startup steps and does the first-run company save in a second scope. A
 * third scope confirms that setup is complete, the OWNER user exists and financial periods exist.
 * Finally, GlAccountService is loaded from the active connection string and must report the seven
 * GL codes that were saved, VAT registration and a 0.15 rate.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Setup;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Tests;

/// <summary>
/// The non-UI start chain of App.OnStartup and the first-run CompanySetupWindow save, in order, on a new books file.
/// </summary>
[Collection("Books database")]
public sealed class StartupChainTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a new temp books file, and Dispose puts the previous settings back;
    /// the collection keeps tests on the books database from running at the same time.
    /// </summary>
    private readonly TempBooksFile _books = new();

    [Fact]
    public async Task StartupAndFirstRunSetupFeedGlAccountService()
    {
        // The root's persistence registrations as it makes them, plus the AuditRecorder CompanySetupWindow takes.
        var registrations = TempBooksFile.Registrations(typeof(AuditRecorder));
        // With validateScopes, resolving scoped services from the root throws, so every step below
        // resolves inside a scope of its own.
        using var services = registrations.BuildServiceProvider(validateScopes: true);

        using (var scope = services.CreateScope())
        {
            // Resolving every registered service type up front exposes a registration whose
            // dependencies cannot be built before any data is touched.
            foreach (var registration in registrations)
                Assert.NotNull(scope.ServiceProvider.GetRequiredService(registration.ServiceType));
        }

        // Prepares the books database in its own scope before the first-run save reads from it.
        await TempBooksFile.RunStartupAsync(services);

        // Declared outside the scope so the saved GL codes can be compared with GlAccountService
        // at the end.
        CompanySettingsDto saved;
        using (var scope = services.CreateScope())
        {
            // As CompanySetupWindow.BtnSave_Click.
            var sp = scope.ServiceProvider;
            var settingsRepository = sp.GetRequiredService<ICompanySettingsRepository>();
            var userRepository = sp.GetRequiredService<IAppUserRepository>();
            var accountingRepository = sp.GetRequiredService<IAccountingRepository>();
            // A new books file has not finished setup, so this save is the first.
            Assert.False(await settingsRepository.IsInitialSetupCompleteAsync());

            // VAT Registered ticked, keeping the VAT Percentage the form offers from the fresh company's settings.
            var offeredVatPercent = (await settingsRepository.GetAsync())!.StandardVatRate;
            // Only the seven GL codes are passed by name; they are the values GlAccountService
            // must return at the end.
            saved = await settingsRepository.UpsertAsync(new SaveCompanySettingsDto(
                "ACME TRADING", null, "4123456789", true, offeredVatPercent, "DEFAULT",
                null, null, null, null, null, null, null, null, null, null,
                GlAccountsReceivable: "1200",
                GlSalesRevenue: "4100",
                GlVatOutput: "2200",
                GlVatInput: "2210",
                GlAccountsPayable: "2100",
                GlInventory: "1300",
                GlCostOfGoodsSold: "5100",
                null, null, null, null, null, null, null, null, null, null, null));
            // The true matches the VAT Registered argument passed above.
            await settingsRepository.SyncProductVatFlagsAsync(true);
            await userRepository.UpsertManyAsync(
                [new SaveAppUserDto("OWNER", "Owner", "Secret-123", "Administrator", true, true, true, true, true, true, false, false)]);
            await accountingRepository.EnsureDefaultChartOfAccountsAsync();
            // 3 is the March start month, so periods are made for the financial year that contains
            // today.
            await accountingRepository.EnsureFinancialYearPeriodsAsync(FinancialYearCalendar.FinancialYearFor(DateTime.Today, 3), 3);
            await sp.GetRequiredService<AuditRecorder>().RecordAsync("Saved", "Company", saved.Id.ToString(), saved.TradingName,
                $"Company settings saved for {saved.TradingName}");
            // Commits this scope's changes; the checks below read them back from a new scope.
            await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        }

        using (var scope = services.CreateScope())
        {
            var sp = scope.ServiceProvider;
            Assert.True(await sp.GetRequiredService<ICompanySettingsRepository>().IsInitialSetupCompleteAsync());
            Assert.Contains(await sp.GetRequiredService<IAppUserRepository>().GetAllAsync(), x => x.LoginName == "OWNER");
            Assert.True(await sp.GetRequiredService<IAccountingRepository>().FinancialPeriodsExistAsync());
        }

        // Loads from the active connection string rather than through the provider, so it sees
        // what the scopes above committed.
        await GlAccountService.InitialiseAsync(CompanyDatabaseConnection.ResolveActiveConnectionString());

        var gl = GlAccountService.Current;
        Assert.Equal(
            [saved.GlAccountsReceivable, saved.GlSalesRevenue, saved.GlVatOutput, saved.GlVatInput, saved.GlAccountsPayable, saved.GlInventory, saved.GlCostOfGoodsSold],
            [gl.AccountsReceivable, gl.SalesRevenue, gl.VatOutput, gl.VatInput, gl.AccountsPayable, gl.Inventory, gl.CostOfGoodsSold]);
        Assert.True(gl.IsVatRegistered);
        // The rate kept from the fresh settings on save must come out here as 0.15.
        Assert.Equal(0.15m, gl.VatRateDecimal);
    }

    public void Dispose() => _books.Dispose();
}
