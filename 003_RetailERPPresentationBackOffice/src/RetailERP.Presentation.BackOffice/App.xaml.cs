/*
 * Starts the WPF back-office application. It first hooks the crash handlers, then checks for three
 * command-line maintenance modes; each of these runs without any UI, logs its outcome and exits
 * with a code. Otherwise it checks the licence, prepares the primary and secondary company
 * databases behind a splash screen, builds the per-window factories and enters a session loop.
 * Each pass of the loop selects a company, prepares that company's data, signs in a user, runs the
 * mandatory setup and shows the main window. The static Services container, CompanySession and
 * CurrentUserSession are shared by every step, and Services must be built before any factory or
 * session step runs. Startup failures are written under the common application data folder, and
 * crashes go to a file in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Companies;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Domain.Enums;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Seed;
using RetailERP.Presentation.BackOffice.Composition;
using RetailERP.Presentation.BackOffice.Licence;
using RetailERP.Presentation.BackOffice.Modules;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;
using RetailERP.Presentation.BackOffice.Setup;
using RetailERP.Presentation.BackOffice.Views;
using RetailERP.Presentation.BackOffice.Views.Accounting;
using RetailERP.Presentation.BackOffice.Views.Purchasing;
using RetailERP.Presentation.BackOffice.Views.Sales;
using RetailERP.Presentation.BackOffice.Views.Security;

namespace RetailERP.Presentation.BackOffice;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Root container. Normal startup and the reset and migrate modes assign it through
    /// BackOfficeCompositionRoot.Build. It is null until then, so the factories and session steps
    /// that dereference it with ! must only run after OnStartup has built it.
    /// </summary>
    public static IServiceProvider? Services { get; private set; }

    /// <summary>
    /// Created once at type initialisation with a null argument and never reassigned in this class.
    /// </summary>
    public static ModuleRegistry CompanionModules { get; } = new(null);

    /// <summary>
    /// Factory properties are assigned only by InitializeWindowFactories after startup succeeds, so
    /// they are null before that point. Each call creates its own DI scope, so the scoped services
    /// resolved for one window are not shared with another open window.
    /// </summary>
    public static Func<PurchaseOrdersWindow>? PurchaseOrdersWindowFactory { get; private set; }
    /// <summary>
    /// The Window argument is the owner for the new dialog; most of these factories assign it to
    /// the dialog's Owner before returning it.
    /// </summary>
    public static Func<Window, ReceivePurchaseOrderDialog>? ReceiveGrvDialogFactory { get; private set; }
    public static Func<Window, ReceiveSrvDialog>? ReceiveSrvDialogFactory { get; private set; }
    public static Func<Window, PaySupplierDialog>? PaySupplierDialogFactory { get; private set; }
    public static Func<Window, ReceiveCustomerPaymentDialog>? ReceiveCustomerPaymentDialogFactory { get; private set; }
    public static Func<Window, QuotationWindow>? QuotationWindowFactory { get; private set; }
    public static Func<Window, SalesOrderWindow>? SalesOrderWindowFactory { get; private set; }
    public static Func<Window, InvoiceWindow>? InvoiceWindowFactory { get; private set; }
    public static Func<Window, AmendGrvWindow>? AmendGrvWindowFactory { get; private set; }

    /// <summary>
    /// The order matters here: crash handlers go first, then the maintenance modes, then the
    /// interactive path. The modes are checked as migrate, then reset, then activate, and only the
    /// first one that matches runs. The method is async, so the UI thread stays responsive while
    /// database work runs under the splash screen.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Hooking all three exception sources before anything else means that a failure in any
        // later step is still logged and reported.
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

        WriteStartupLog("Application starting.");

        // Falls back to an empty array so that the mode checks below can enumerate the arguments
        // safely.
        var args = e.Args ?? [];

        // If several mode switches are passed together, --migrate-only wins over the reset and
        // activate switches.
        if (IsMigrateOnlyMode(args))
        {
            // Each maintenance mode sets OnExplicitShutdown itself and ends with an explicit
            // Shutdown call carrying its exit code, so the return after it skips all interactive
            // startup.
            base.OnStartup(e);
            await RunMigrateOnlyAsync().ConfigureAwait(true);
            return;
        }

        if (IsResetSecondaryDatabasesMode(args))
        {
            base.OnStartup(e);
            await RunResetSecondaryDatabasesAsync().ConfigureAwait(true);
            return;
        }

        if (TryGetActivateLicenceFilePath(args, out var licenceFilePath))
        {
            base.OnStartup(e);
            await RunActivateLicenceAsync(licenceFilePath).ConfigureAwait(true);
            return;
        }

        base.OnStartup(e);

        // These global UI behaviours are enabled only on the interactive path; the headless modes
        // never reach this point.
        UppercaseTextBoxBehavior.EnableGlobally();
        WindowSizeGuard.EnableGlobally();
        DataGridColumnLayoutPersistence.EnableGlobally();

        // Keep the app alive while splash, login, setup, and company data refresh run —
        // the main window is not shown until setup completes.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Any user session left over is cleared before the container is built and before anyone
        // can sign in.
        CurrentUserSession.Clear();
        Services = BackOfficeCompositionRoot.Build();

        // If the licence is invalid, the activation dialog is shown. Any result other than true,
        // which includes cancelling or closing the dialog, ends the application. A true result
        // lets startup continue without validating the licence again here.
        var license = LicenceValidator.Validate();
        if (!license.IsValid)
        {
            WriteStartupLog($"Licence not valid: {license.Message}");

            var dialog = new Licence.LicenceActivationDialog
            {
                Topmost = true,
            };

            var result = dialog.ShowDialog();

            if (result != true)
            {
                MessageBox.Show(
                    "Brightledger Books did not start because no licence was activated." + Environment.NewLine + Environment.NewLine +
                    "Enter the licence key from your approval email. Registered companies can apply free at www.brightledger.example/books-lite.html",
                    "Brightledger Books Licence Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Shutdown with no argument uses exit code 0, and the return stops the rest of
                // startup from running.
                Shutdown();
                return;
            }
        }

        // The licence features must be loaded before the company catalog calls below, because
        // MaxCompanies caps the size of the catalog.
        LicenceFeatureService.LoadFromFile();

        var splash = new SplashScreenWindow();

        try
        {
            splash.Show();
            splash.SetStatus("Starting Brightledger Books...", 5);
            // Short pauses keep each splash status readable. The three delays add up to about 500
            // ms (150 + 150 + 200) of a successful start.
            await Task.Delay(150).ConfigureAwait(true);

            splash.SetStatus("Preparing the database...", 15);

            // One scope serves the whole startup sequence, so db and the repositories resolved
            // from sp share its lifetime; the scope is disposed when the try block ends.
            using var scope = Services.CreateScope();
            var sp = scope.ServiceProvider;
            var db = sp.GetRequiredService<RetailErpDbContext>();

            // The database must be ready before the permission sync and the seeds below, because
            // those steps read and write through db.
            await BooksDatabase
                .EnsureReadyAsync(db)
                .ConfigureAwait(true);

            splash.SetStatus("Synchronising security permissions...", 30);
            await SecurityPermissionSync.SyncAsync(db).ConfigureAwait(true);

            await PaymentMethodSeed.SeedAsync(db).ConfigureAwait(true);
            await SecurityBootstrapUserSeed.EnsureBootstrapAdminAsync(db).ConfigureAwait(true);

            // The catalog is synced against the licence limit and then loaded with the same limit.
            // For example, if MaxCompanies is 3, both calls receive 3.
            await CompanyCatalog.SyncAsync(LicenceFeatureService.MaxCompanies).ConfigureAwait(true);
            var companyCatalog = await CompanyCatalog.LoadAsync(LicenceFeatureService.MaxCompanies).ConfigureAwait(true);

            // Entries flagged as primary are skipped in this loop; only the secondary company
            // databases are provisioned here.
            foreach (var entry in companyCatalog.Where(x => !x.IsPrimary))
            {
                await SecondaryDatabaseProvisioner
                    .EnsureCompanyDatabaseReadyAsync(entry)
                    .ConfigureAwait(true);
            }

            // The default chart of accounts is ensured first, and SaveChangesAsync then persists
            // the changes tracked on the context from this same scope.
            await sp.GetRequiredService<IAccountingRepository>().EnsureDefaultChartOfAccountsAsync().ConfigureAwait(true);
            await db.SaveChangesAsync().ConfigureAwait(true);

            splash.SetStatus("Loading GL account configuration...", 65);
            // The GL configuration is loaded once here for the active connection;
            // EnsureCompanyStartupDataAsync refreshes it later for each company that is selected.
            await GlAccountService
                .InitialiseAsync(CompanyDatabaseConnection.ResolveActiveConnectionString())
                .ConfigureAwait(true);

            splash.SetStatus("Finalising startup...", 90);
            await Task.Delay(150).ConfigureAwait(true);

            splash.SetStatus("Ready", 100);
            await Task.Delay(200).ConfigureAwait(true);

            splash.Close();

        }
        catch (Exception ex)
        {
            // Closing the splash is guarded so that a failure while closing it cannot stop the
            // error log or the error message below.
            try
            {
                if (splash.IsVisible)
                    splash.Close();
            }
            catch
            {
            }

            // The full technical details go to startup-error.log and the user sees a shorter
            // message. The application then exits with code -1 and never reaches the session loop.
            WriteStartupErrorLog(BuildStartupFailureDetails(ex));

            MessageBox.Show(
                BuildUserFriendlyStartupMessage(ex),
                "Brightledger Books - Startup Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            Shutdown(-1);
            return;
        }

        // The factories are built only after startup has succeeded, because each one dereferences
        // Services.
        InitializeWindowFactories();

        // OnStartup stays suspended here until the session loop ends the application.
        await RunSessionLoopAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Every factory follows the same pattern: create a scope, resolve or construct the window from
    /// it, and dispose the scope from the window's Closed event. If construction throws, the scope
    /// is disposed at once and the exception is rethrown, because no window exists yet to own that
    /// scope.
    /// </summary>
    private static void InitializeWindowFactories()
    {
        PurchaseOrdersWindowFactory =
            () =>
            {
                // The ! relies on OnStartup having assigned Services before
                // InitializeWindowFactories runs.
                var scope = Services!.CreateScope();
                try
                {
                    var w = scope.ServiceProvider.GetRequiredService<PurchaseOrdersWindow>();
                    // The scope lives exactly as long as the window does, so its services stay
                    // usable for every action taken while the window is open.
                    w.Closed += (_, _) => scope.Dispose();
                    return w;
                }
                catch
                {
                    // Construction failed, so there is no Closed event to release the scope; it is
                    // disposed here before the exception is rethrown.
                    scope.Dispose();
                    throw;
                }
            };

        ReceiveGrvDialogFactory =
            owner =>
            {
                var scope = Services!.CreateScope();
                try
                {
                    var sp = scope.ServiceProvider;

                    // This dialog is built by hand from services resolved out of this scope, and
                    // the two existing-document arguments are null for this entry point.
                    var dialog = new ReceivePurchaseOrderDialog(
                        productsRepo: sp.GetRequiredService<RetailERP.Application.Abstractions.Persistence.IProductRepository>(),
                        receive: sp.GetRequiredService<RetailERP.Application.UseCases.Purchasing.ReceivePurchaseOrder>(),
                        createGrv: sp.GetRequiredService<RetailERP.Application.UseCases.Purchasing.CreateGrv>(),
                        registerFixedAsset: sp.GetRequiredService<RetailERP.Application.UseCases.FixedAssets.RegisterFixedAsset>(),
                        existingPurchaseOrderId: null,
                        existingSupplierCode: null)
                    {
                        Owner = owner
                    };

                    dialog.Closed += (_, _) => scope.Dispose();
                    return dialog;
                }
                catch
                {
                    scope.Dispose();
                    throw;
                }
            };

        ReceiveSrvDialogFactory =
            owner =>
            {
                var scope = Services!.CreateScope();
                try
                {
                    // This dialog is also built by hand; both of its dependencies come from the
                    // same scope, so they share the dialog's lifetime.
                    var dialog = new ReceiveSrvDialog(
                        productsRepo: scope.ServiceProvider.GetRequiredService<RetailERP.Application.Abstractions.Persistence.IProductRepository>(),
                        postSrv: scope.ServiceProvider.GetRequiredService<RetailERP.Application.UseCases.Accounting.PostSrvJournalEntry>())
                    {
                        Owner = owner
                    };

                    dialog.Closed += (_, _) => scope.Dispose();
                    return dialog;
                }
                catch
                {
                    scope.Dispose();
                    throw;
                }
            };

        PaySupplierDialogFactory =
            owner =>
            {
                var scope = Services!.CreateScope();
                try
                {
                    // This dialog is resolved whole from the scope, and its owner is set after
                    // resolution.
                    var dialog = scope.ServiceProvider.GetRequiredService<PaySupplierDialog>();
                    dialog.Owner = owner;

                    dialog.Closed += (_, _) => scope.Dispose();
                    return dialog;
                }
                catch
                {
                    scope.Dispose();
                    throw;
                }
            };

        ReceiveCustomerPaymentDialogFactory =
            owner =>
            {
                var scope = Services!.CreateScope();
                try
                {
                    // The dialog is built with customerCode set to null, and all five services
                    // come from one scope so they are disposed together when the dialog closes.
                    var dialog =
                        new ReceiveCustomerPaymentDialog(
                            scope.ServiceProvider.GetRequiredService<RetailERP.Application.UseCases.Accounting.PostCustomerReceiptJournalEntry>(),
                            scope.ServiceProvider.GetRequiredService<RetailERP.Application.Abstractions.Persistence.IAccountingRepository>(),
                            scope.ServiceProvider.GetRequiredService<RetailERP.Application.UseCases.Accounting.GetCustomerAccountsReceivableAging>(),
                            scope.ServiceProvider.GetRequiredService<RetailERP.Application.Abstractions.Persistence.ICustomerRepository>(),
                            customerCode: null,
                            amendReceipt: scope.ServiceProvider.GetRequiredService<RetailERP.Application.UseCases.Accounting.AmendCustomerReceiptJournalEntry>())
                        {
                            Owner = owner,
                        };

                    dialog.Closed += (_, _) => scope.Dispose();
                    return dialog;
                }
                catch
                {
                    scope.Dispose();
                    throw;
                }
            };

        QuotationWindowFactory =
            owner =>
            {
                var scope = Services!.CreateScope();
                try
                {
                    // The window is resolved from the scope, so its constructor dependencies
                    // belong to this window's own scope.
                    var w = scope.ServiceProvider.GetRequiredService<QuotationWindow>();
                    w.Owner = owner;
                    w.Closed += (_, _) => scope.Dispose();
                    return w;
                }
                catch
                {
                    scope.Dispose();
                    throw;
                }
            };

        SalesOrderWindowFactory =
            owner =>
            {
                var scope = Services!.CreateScope();
                try
                {
                    var w = scope.ServiceProvider.GetRequiredService<SalesOrderWindow>();
                    w.Owner = owner;
                    w.Closed += (_, _) => scope.Dispose();
                    return w;
                }
                catch
                {
                    scope.Dispose();
                    throw;
                }
            };

        InvoiceWindowFactory =
            owner =>
            {
                var scope = Services!.CreateScope();
                try
                {
                    var w = scope.ServiceProvider.GetRequiredService<InvoiceWindow>();
                    w.Owner = owner;
                    w.Closed += (_, _) => scope.Dispose();
                    return w;
                }
                catch
                {
                    scope.Dispose();
                    throw;
                }
            };

        AmendGrvWindowFactory =
            owner =>
            {
                var scope = Services!.CreateScope();
                try
                {
                    // AmendGrvWindow is constructed directly with a single stock-movement use case
                    // taken from the scope.
                    var w = new AmendGrvWindow(scope.ServiceProvider.GetRequiredService<RetailERP.Application.UseCases.Inventory.AddStockMovement>());
                    w.Closed += (_, _) => scope.Dispose();
                    return w;
                }
                catch
                {
                    scope.Dispose();
                    throw;
                }
            };
    }

    /// <summary>
    /// The loop repeats company selection, data preparation, login, mandatory setup and the main
    /// window. A data failure, a failed login or a failed setup clears the sessions and starts the
    /// loop again. The application ends only when no company is chosen, or when the main window
    /// closes without a company switch being requested.
    /// </summary>
    private async Task RunSessionLoopAsync()
    {
        while (true)
        {
            // This is set again on every pass so that closing a login window or the main window
            // never ends the application on its own.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // When a relogin after setup is pending, the company selection is kept so that the
            // user goes straight back to sign-in for the same company. The flag is reset at once,
            // so it applies to one pass only.
            if (CompanySession.PendingReloginAfterSetup)
                CompanySession.PendingReloginAfterSetup = false;
            else
                CompanySession.Clear();

            if (!CompanySession.HasSelection)
            {
                // If an earlier company id is returned, the loop tries to switch to a different
                // company from the catalog. When none exists, it falls back to the picker, and
                // cancelling the picker shuts the application down.
                var switchFrom = CompanySession.ConsumeSwitchFromCompanyId();
                if (switchFrom.HasValue)
                {
                    if (!await SelectOtherCompanyAsync(switchFrom.Value).ConfigureAwait(true))
                    {
                        if (!await ShowCompanySelectAsync().ConfigureAwait(true))
                        {
                            Shutdown();
                            return;
                        }
                    }
                }
                else if (!await ShowCompanySelectAsync().ConfigureAwait(true))
                {
                    Shutdown();
                    return;
                }
            }

            // If the company's data cannot be prepared, the selection is cleared and the loop
            // starts again at company selection.
            if (!await EnsureCompanyStartupDataAsync().ConfigureAwait(true))
            {
                CompanySession.Clear();
                continue;
            }

            var loginResult = await ShowLoginAsync().ConfigureAwait(true);

            if (!loginResult)
            {
                CompanySession.Clear();
                continue;
            }

            // A failed setup clears both sessions and restarts the loop. A setup that ran just now
            // forces a new sign-in, because the user account and password were created during that
            // setup.
            var setupResult = await MandatoryCompanySetupRunner.RunAsync(Services!).ConfigureAwait(true);
            var continueToMain = setupResult.Success;
            var setupWasRun = setupResult.CompletedNow;

            if (!continueToMain)
            {
                CurrentUserSession.Clear();
                CompanySession.Clear();
                continue;
            }

            // Example: on first use, setup completes and CompletedNow is true. The user session is
            // cleared, the company is kept through PendingReloginAfterSetup, and the next pass
            // shows the login window for that same company.
            if (setupWasRun)
            {
                CurrentUserSession.Clear();
                CompanySession.PendingReloginAfterSetup = true;
                MessageBox.Show(
                    "Company setup is complete." + Environment.NewLine + Environment.NewLine +
                    "Please sign in again with the user account and password you created.",
                    "Brightledger Books",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                continue;
            }

            var main = new MainWindow();

            // Assigning MainWindow makes WPF treat this window as the main window. ShutdownMode
            // stays explicit, so the loop decides what happens after the window closes.
            MainWindow = main;
            main.Show();

            // The result is WasSwitchCompanyRequested, read at the moment the main window closes.
            var switchRequested = await WaitForMainWindowCloseAsync(main).ConfigureAwait(true);

            // A LoggedOut audit entry is recorded on this path only when the application exits;
            // for a company switch, the sessions are cleared without recording one here.
            var exitApp = !switchRequested;
            if (exitApp)
                RecordLogoutIfNeeded();

            CurrentUserSession.Clear();
            CompanySession.Clear();

            if (exitApp)
                break;
        }

        // Reached only through the break above, so a normal exit uses code 0.
        Shutdown(0);
    }

    /// <summary>
    /// A TaskCompletionSource turns the window's Closed event into an awaitable task. The handler
    /// removes itself, and TrySetResult ignores any later completion attempt.
    /// </summary>
    private static Task<bool> WaitForMainWindowCloseAsync(MainWindow main)
    {
        var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();

        void OnClosed(object? sender, EventArgs e)
        {
            main.Closed -= OnClosed;
            tcs.TrySetResult(main.WasSwitchCompanyRequested);
        }

        main.Closed += OnClosed;
        return tcs.Task;
    }

    /// <summary>
    /// The catalog is synced before it is read, and the first entry whose id differs is chosen, so
    /// catalog order decides the target. For example, with a catalog of [A, B, C], switching from A
    /// picks B and switching from B picks A.
    /// </summary>
    private static async Task<bool> SelectOtherCompanyAsync(Guid switchFromCompanyId)
    {
        await CompanyCatalog.SyncAsync(LicenceFeatureService.MaxCompanies).ConfigureAwait(true);
        var catalog = await CompanyCatalog.LoadAsync(LicenceFeatureService.MaxCompanies).ConfigureAwait(true);
        var target = catalog.FirstOrDefault(x => x.Id != switchFromCompanyId);

        if (target is null)
        {
            MessageBox.Show(
                "No other company is available to switch to. Choose a company from the list.",
                "Brightledger Books",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        await ApplyCompanySelectionAsync(target).ConfigureAwait(true);
        return true;
    }

    /// <summary>
    /// With no companies it warns and returns false; with exactly one company it selects it without
    /// asking; with two or more it shows the picker. Unlike SelectOtherCompanyAsync, it loads the
    /// catalog without syncing it first.
    /// </summary>
    private static async Task<bool> ShowCompanySelectAsync()
    {
        var catalog = await CompanyCatalog.LoadAsync(LicenceFeatureService.MaxCompanies).ConfigureAwait(true);

        if (catalog.Count == 0)
        {
            MessageBox.Show(
                "No companies are available. Contact Brightledger Software support.",
                "Brightledger Books",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        if (catalog.Count == 1)
        {
            await ApplyCompanySelectionAsync(catalog[0]).ConfigureAwait(true);
            return true;
        }

        var displayNames = new Dictionary<Guid, string>();
        // Each entry's display name is resolved by opening that company's own database, so this
        // loop runs one query per company.
        foreach (var entry in catalog)
            displayNames[entry.Id] = await ResolveCatalogDisplayNameAsync(entry).ConfigureAwait(true);

        // These entities exist only to feed the picker. Name and TradingName both hold the
        // resolved display name, and CreatedUtc is set to the current time.
        var companies = catalog
            .Select(entry => new RetailERP.Infrastructure.Persistence.CompanyEntity
            {
                Id = entry.Id,
                Name = displayNames[entry.Id],
                TradingName = displayNames[entry.Id],
                IsActive = true,
                CreatedUtc = DateTime.UtcNow,
            })
            .ToList();

        var picker = new RetailERP.Presentation.BackOffice.Views.Security.CompanySelectWindow(companies, displayNames);

        // Cancelling the picker or leaving nothing selected returns false, and the session loop
        // treats that as a request to shut down.
        if (picker.ShowDialog() != true || picker.SelectedCompanyId is null)
            return false;

        // The picker's list was built from this same catalog, so the id chosen in the picker is
        // expected to be found by First.
        var selected = catalog.First(x => x.Id == picker.SelectedCompanyId.Value);
        // The resolved display name is used when one exists, and the catalog's own DisplayName
        // otherwise.
        var name = displayNames.TryGetValue(selected.Id, out var display) ? display : selected.DisplayName;
        CompanySession.Set(selected.Id, name, selected.DatabaseName, selected.IsPrimary);

        return true;
    }

    /// <summary>
    /// Resolves the display name from the company's own database and then stores the selection in
    /// CompanySession.
    /// </summary>
    private static async Task ApplyCompanySelectionAsync(CompanyCatalogEntry entry)
    {
        var name = await ResolveCatalogDisplayNameAsync(entry).ConfigureAwait(true);
        CompanySession.Set(entry.Id, name, entry.DatabaseName, entry.IsPrimary);
    }

    /// <summary>
    /// Opens a short-lived context on the entry's database and reads the trading name from the
    /// earliest-created CompanySettings row for that company. Any exception, missing row or blank
    /// name falls back to the catalog DisplayName. For example, "  North Shop " is returned as
    /// "North Shop", while an empty name returns DisplayName.
    /// </summary>
    private static async Task<string> ResolveCatalogDisplayNameAsync(CompanyCatalogEntry entry)
    {
        try
        {
            var connectionString = CompanyDatabaseConnection.ResolveConnectionStringForDatabase(entry.DatabaseName);
            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            await using var db = new RetailErpDbContext(options);

            // IgnoreQueryFilters keeps global filters from hiding the row, so the explicit
            // CompanyId condition is what selects it.
            var tradingName = await db.CompanySettings
                .AsNoTracking()
                .IgnoreQueryFilters()
                .Where(x => x.CompanyId == entry.Id)
                .OrderBy(x => x.CreatedUtc)
                .Select(x => x.TradingName)
                .FirstOrDefaultAsync()
                .ConfigureAwait(true);

            if (!string.IsNullOrWhiteSpace(tradingName))
                return tradingName.Trim();
        }
        catch
        {
        }

        return entry.DisplayName;
    }

    /// <summary>
    /// Returns null when no company is selected or when the selected id is no longer in the
    /// catalog, and EnsureCompanyStartupDataAsync treats null as a failure.
    /// </summary>
    private static async Task<CompanyCatalogEntry?> GetCurrentCatalogEntryAsync()
    {
        if (!CompanySession.HasSelection)
            return null;

        var catalog = await CompanyCatalog.LoadAsync(LicenceFeatureService.MaxCompanies).ConfigureAwait(true);
        return catalog.FirstOrDefault(x => x.Id == CompanySession.CurrentCompanyId);
    }

    /// <summary>
    /// Provisions the database and financial periods for the selected company and refreshes the GL account configuration.
    /// </summary>
    private static async Task<bool> EnsureCompanyStartupDataAsync()
    {
        // Any exception here shows the innermost message to the user and returns false, which
        // sends the session loop back to company selection.
        try
        {
            var entry = await GetCurrentCatalogEntryAsync().ConfigureAwait(true);
            if (entry is null)
                return false;

            // The selected company's database is provisioned again on every selection, including
            // the primary company, before any repository reads from it.
            await SecondaryDatabaseProvisioner
                .EnsureCompanyDatabaseReadyAsync(entry)
                .ConfigureAwait(true);

            // A fresh scope keeps these repositories and the unit of work apart from any window
            // scope; all three come from this scope.
            using (var scope = Services!.CreateScope())
            {
                var sp = scope.ServiceProvider;

                var accountingRepo = sp.GetRequiredService<IAccountingRepository>();
                var companySettingsRepo = sp.GetRequiredService<ICompanySettingsRepository>();
                var unitOfWork = sp.GetRequiredService<IUnitOfWork>();

                var setupComplete = await companySettingsRepo.IsInitialSetupCompleteAsync().ConfigureAwait(true);

                // Until the initial setup is complete, any existing financial periods are removed.
                // Changes are saved only when at least one period was removed.
                if (!setupComplete)
                {
                    var removedPeriods = await accountingRepo.ClearFinancialPeriodsAsync().ConfigureAwait(true);
                    if (removedPeriods > 0)
                        await unitOfWork.SaveChangesAsync().ConfigureAwait(true);
                }
                else
                {
                    // Once setup is complete, the periods for the financial year containing today
                    // are ensured using the configured start month. Changes are saved only when
                    // new periods were created.
                    var startMonth = await accountingRepo.GetFinancialYearStartMonthAsync().ConfigureAwait(true);
                    var currentFy = FinancialYearCalendar.FinancialYearFor(DateTime.Today, startMonth);
                    var createdPeriods = await accountingRepo.EnsureFinancialYearPeriodsAsync(currentFy).ConfigureAwait(true);
                    if (createdPeriods > 0)
                        await unitOfWork.SaveChangesAsync().ConfigureAwait(true);
                }

                // The GL configuration is refreshed for the active connection, which is the
                // company database that was just selected.
                await GlAccountService
                    .RefreshAsync(CompanyDatabaseConnection.ResolveActiveConnectionString())
                    .ConfigureAwait(true);

                return true;
            }
        }
        catch (Exception inner)
        {
            // This walks to the innermost exception so that the message box shows the root cause
            // and not a wrapper.
            for (; inner.InnerException != null; inner = inner.InnerException)
            {
            }

            MessageBox.Show(
                "Brightledger Books could not prepare data for the selected company." + Environment.NewLine + Environment.NewLine +
                inner.Message,
                "Brightledger Books - Startup",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            return false;
        }
    }

    /// <summary>
    /// Matches the whole argument exactly, ignoring case. For example, "--MIGRATE-ONLY" matches but
    /// "--migrate-only=1" does not.
    /// </summary>
    private static bool IsMigrateOnlyMode(string[] args)
    {
        return args.Any(arg =>
            string.Equals(arg, "--migrate-only", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsResetSecondaryDatabasesMode(string[] args)
    {
        return args.Any(arg =>
            string.Equals(arg, "--reset-secondary-databases", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts either "--activate-licence-file &lt;path&gt;" or
    /// "--activate-licence-file=&lt;path&gt;", and the first occurrence of either form decides the
    /// result. Whitespace is trimmed first, then quotes, so the two arguments
    /// "--activate-licence-file" and "\"C:\\k.txt\"" yield C:\k.txt. A missing or empty value
    /// returns false, and startup then continues as a normal interactive run.
    /// </summary>
    private static bool TryGetActivateLicenceFilePath(string[] args, out string licenceFilePath)
    {
        licenceFilePath = string.Empty;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];

            if (string.Equals(arg, "--activate-licence-file", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 >= args.Length)
                    return false;

                licenceFilePath = (args[i + 1] ?? string.Empty).Trim().Trim('"');
                return licenceFilePath.Length > 0;
            }

            if (arg.StartsWith("--activate-licence-file=", StringComparison.OrdinalIgnoreCase))
            {
                licenceFilePath = arg["--activate-licence-file=".Length..]
                    .Trim()
                    .Trim('"');

                return licenceFilePath.Length > 0;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs without any UI. Every outcome is written to install-migrate.log, and the exit code is 0
    /// on success and 1 on any failure, including exceptions.
    /// </summary>
    private async Task RunActivateLicenceAsync(string licenceFilePath)
    {
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        try
        {
            if (!File.Exists(licenceFilePath))
            {
                WriteInstallerLog($"Licence activation failed: file not found ({licenceFilePath}).");
                Shutdown(1);
                return;
            }

            var raw = (await File.ReadAllTextAsync(licenceFilePath).ConfigureAwait(true)).Trim();
            if (raw.Length == 0)
            {
                WriteInstallerLog("Licence activation failed: licence key file is empty.");
                Shutdown(1);
                return;
            }

            // The key is the first non-empty line after trimming. For example, the file text "\r\n
            // KEY  \r\nextra" yields "KEY", and any later lines are ignored.
            var key = raw
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .FirstOrDefault(x => x.Length > 0);

            if (string.IsNullOrWhiteSpace(key))
            {
                WriteInstallerLog("Licence activation failed: no licence key found in file.");
                Shutdown(1);
                return;
            }

            var result = LicenceValidator.Activate(key);

            if (!result.IsValid)
            {
                WriteInstallerLog($"Licence activation failed: {result.Message}");
                Shutdown(1);
                return;
            }

            // The licence features are reloaded and the catalog is synced again, so the company
            // count follows the newly activated licence straight away.
            LicenceFeatureService.LoadFromFile();
            await CompanyCatalog
                .SyncAsync(LicenceFeatureService.MaxCompanies)
                .ConfigureAwait(true);

            WriteInstallerLog(
                $"Licence activated for {result.CustomerName} ({result.Tier}, " +
                $"companies={result.MaxCompanies}, users={result.MaxUsers}).");

            Shutdown(0);
        }
        catch (Exception ex)
        {
            WriteInstallerLog(ex.ToString());
            Shutdown(1);
        }
    }

    /// <summary>
    /// Runs without any UI. The container is built first, because the reset and reprovisioning use
    /// the catalog; the exit code is 0 on success and 1 on any exception.
    /// </summary>
    private async Task RunResetSecondaryDatabasesAsync()
    {
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        try
        {
            Services = BackOfficeCompositionRoot.Build();
            LicenceFeatureService.LoadFromFile();

            // When the licence is invalid or missing, the catalog is capped at one company. For
            // example, a valid licence with MaxCompanies set to 5 passes 5, and an invalid one
            // passes 1.
            var maxCompanies = LicenceFeatureService.Current.IsValid
                ? LicenceFeatureService.MaxCompanies
                : 1;

            await CompanyCatalog.SyncAsync(maxCompanies).ConfigureAwait(true);
            var catalog = await CompanyCatalog.LoadAsync(maxCompanies).ConfigureAwait(true);

            await SecondaryDatabaseProvisioner
                .ResetSecondaryDatabasesAsync(catalog)
                .ConfigureAwait(true);

            WriteInstallerLog("Secondary company databases were reset and reprovisioned.");
            Shutdown(0);
        }
        catch (Exception ex)
        {
            WriteInstallerLog(ex.ToString());
            Shutdown(1);
        }
    }

    /// <summary>
    /// Performs the same database preparation as interactive startup, but shows no licence dialog
    /// and no splash. Unlike the interactive path, it provisions every catalog entry, including the
    /// primary one. The exit codes are 0 and 1.
    /// </summary>
    private async Task RunMigrateOnlyAsync()
    {
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        try
        {
            Services = BackOfficeCompositionRoot.Build();

            using var scope = Services.CreateScope();
            var sp = scope.ServiceProvider;
            var db = sp.GetRequiredService<RetailErpDbContext>();

            await BooksDatabase.EnsureReadyAsync(db).ConfigureAwait(true);
            await SecurityPermissionSync.SyncAsync(db).ConfigureAwait(true);
            await PaymentMethodSeed.SeedAsync(db).ConfigureAwait(true);
            await SecurityBootstrapUserSeed.EnsureBootstrapAdminAsync(db).ConfigureAwait(true);

            LicenceFeatureService.LoadFromFile();

            var maxCompanies = LicenceFeatureService.Current.IsValid
                ? LicenceFeatureService.MaxCompanies
                : 1;

            await CompanyCatalog.SyncAsync(maxCompanies).ConfigureAwait(true);
            var companyCatalog = await CompanyCatalog.LoadAsync(maxCompanies).ConfigureAwait(true);

            foreach (var entry in companyCatalog)
            {
                await SecondaryDatabaseProvisioner
                    .EnsureCompanyDatabaseReadyAsync(entry)
                    .ConfigureAwait(true);
            }

            WriteInstallerLog("Database migration completed successfully.");
            Shutdown(0);
        }
        catch (Exception ex)
        {
            WriteInstallerLog(ex.ToString());
            Shutdown(1);
        }
    }

    /// <summary>
    /// Appends to startup.log, which is used only by the interactive path.
    /// </summary>
    private static void WriteStartupLog(string message)
    {
        WriteDiagnosticLog("startup.log", message);
    }

    /// <summary>
    /// Appends to install-migrate.log, which records the outcomes of the three command-line modes.
    /// </summary>
    private static void WriteInstallerLog(string message)
    {
        WriteDiagnosticLog("install-migrate.log", message);
    }

    /// <summary>
    /// Builds a headline, then the outer message, then each inner message with a number, then the
    /// full ToString. For example, an exception with two nested inner exceptions produces the
    /// sections "Inner Exception 1" and "Inner Exception 2" before the stack trace.
    /// </summary>
    private static string BuildStartupFailureDetails(Exception ex)
    {
        var sb = new StringBuilder();

        sb.AppendLine("Database initialization failed.");
        sb.AppendLine();
        sb.AppendLine("=== Exception ===");
        sb.AppendLine(ex.Message);

        var inner = ex.InnerException;
        var level = 1;

        while (inner != null)
        {
            sb.AppendLine();
            sb.AppendLine($"=== Inner Exception {level} ===");
            sb.AppendLine(inner.Message);
            inner = inner.InnerException;
            level++;
        }

        sb.AppendLine();
        sb.AppendLine("=== Full Stack Trace ===");
        sb.AppendLine(ex.ToString());

        return sb.ToString();
    }

    /// <summary>
    /// Chooses one of three messages, and each of them ends with the path of the error log.
    /// Installation phrases are searched for in the full exception text, which includes inner
    /// exceptions and stack traces; if one matches, the base exception's message is shown.
    /// Otherwise the root exception's message is checked for connection and schema phrases, and if
    /// one matches, connectivity advice is shown. Any other failure gets the generic restart
    /// message.
    /// </summary>
    private static string BuildUserFriendlyStartupMessage(Exception ex)
    {
        var root = ex;
        while (root.InnerException != null)
        {
            root = root.InnerException;
        }

        var fullText = ex.ToString();

        if (fullText.Contains("The database is not installed", StringComparison.OrdinalIgnoreCase) ||
            fullText.Contains("The database could not be installed", StringComparison.OrdinalIgnoreCase) ||
            fullText.Contains("did not start", StringComparison.OrdinalIgnoreCase) ||
            fullText.Contains("could not install the database", StringComparison.OrdinalIgnoreCase))
        {
            return
                ex.GetBaseException().Message +
                Environment.NewLine +
                Environment.NewLine +
                "Technical details have been saved to:" +
                Environment.NewLine +
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "RetailERP",
                    "startup-error.log");
        }

        var message = root.Message ?? ex.Message;

        if (message.Contains("Invalid column name", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Cannot open database", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Login failed", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("A network-related", StringComparison.OrdinalIgnoreCase))
        {
            return
                "Brightledger Books could not complete its automatic database setup." +
                Environment.NewLine +
                Environment.NewLine +
                "Please check that Microsoft SQL Server Express LocalDB is installed and that Brightledger Books can connect to the database, then start the application again." +
                Environment.NewLine +
                Environment.NewLine +
                "If the problem continues, contact Brightledger Software support. Technical details have been saved to:" +
                Environment.NewLine +
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "RetailERP",
                    "startup-error.log");
        }

        return
            "Brightledger Books could not start because database initialization failed." +
            Environment.NewLine +
            Environment.NewLine +
            "Please restart the application. If the problem continues, contact Brightledger Software support." +
            Environment.NewLine +
            Environment.NewLine +
            "Technical details have been saved to:" +
            Environment.NewLine +
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "RetailERP",
                "startup-error.log");
    }

    /// <summary>
    /// WriteAllText replaces the file each time, so startup-error.log holds only the most recent
    /// failure. Any IO error is swallowed so that logging can never hide the error dialog.
    /// </summary>
    private static void WriteStartupErrorLog(string fullMessage)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "RetailERP");

            Directory.CreateDirectory(folder);

            var path = Path.Combine(folder, "startup-error.log");

            File.WriteAllText(
                path,
                $"=== Brightledger Books Startup Error ==={Environment.NewLine}" +
                $"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}" +
                fullMessage);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Appends one timestamped line per call and creates the folder when needed. Any error is
    /// swallowed, so a failure to write a diagnostic can never interrupt startup or a mode run.
    /// </summary>
    private static void WriteDiagnosticLog(string fileName, string message)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "RetailERP");

            Directory.CreateDirectory(folder);

            var path = Path.Combine(folder, fileName);

            File.AppendAllText(
                path,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// The login window, the user context loader and the audit recorder all use this one scope and
    /// its context. Cancelling returns false; a success with no user id shows an error; a disabled
    /// account returns false. Only a successful login records a LoggedIn audit entry and saves it.
    /// </summary>
    private static async Task<bool> ShowLoginAsync()
    {
        using var scope = Services!.CreateScope();

        var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();
        var loginWindow = new LoginWindow(db);

        var loginResult = loginWindow.ShowDialog();

        if (loginResult != true)
        {
            CurrentUserSession.Clear();
            return false;
        }

        if (loginWindow.AuthenticatedUserId is null)
        {
            CurrentUserSession.Clear();

            MessageBox.Show(
                "Login succeeded but no user session could be established.",
                "Brightledger Books - Sign In",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            return false;
        }

        var loadedUserContext =
            await CurrentUserContextLoader.LoadAsync(db, loginWindow.AuthenticatedUserId.Value);

        // The session is set before the enabled check, because that check reads
        // CurrentUserSession.Current; it is cleared again if the account is disabled.
        CurrentUserSession.Set(loadedUserContext);

        if (!CurrentUserSession.Current.IsEnabled)
        {
            MessageBox.Show(
                "The selected user account is not active.",
                "Brightledger Books - Sign In",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            CurrentUserSession.Clear();
            return false;
        }

        var auditRecorder = scope.ServiceProvider.GetRequiredService<AuditRecorder>();

        await auditRecorder.RecordForUserAsync(
            loadedUserContext.UserId,
            loadedUserContext.UserName,
            action: "LoggedIn",
            entityName: "UserSession",
            entityId: loadedUserContext.UserId.ToString(),
            loadedUserContext.UserName,
            description: $"User {loadedUserContext.UserName} logged in");

        await db.SaveChangesAsync();

        return true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Records a logout for any user session that is still active before WPF finishes exiting.
        RecordLogoutIfNeeded();
        base.OnExit(e);
    }

    /// <summary>
    /// Writes a LoggedOut entry only when the session user is enabled, the user id is not
    /// Guid.Empty, and the container exists. It waits synchronously because OnExit cannot await,
    /// and any failure is swallowed so that exiting is never blocked.
    /// </summary>
    private static void RecordLogoutIfNeeded()
    {
        try
        {
            var session = CurrentUserSession.Current;

            if (!session.IsEnabled || session.UserId == Guid.Empty)
                return;

            if (Services is null)
                return;

            using var scope = Services.CreateScope();

            var auditRecorder = scope.ServiceProvider.GetRequiredService<AuditRecorder>();
            var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();

            auditRecorder.RecordForUserAsync(
                session.UserId,
                session.UserName,
                action: "LoggedOut",
                entityName: "UserSession",
                entityId: session.UserId.ToString(),
                session.UserName,
                description: $"User {session.UserName} logged out")
                .GetAwaiter()
                .GetResult();

            db.SaveChangesAsync().GetAwaiter().GetResult();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Crash reports go to the user's temp folder, separately from the startup and installer logs
    /// kept under the common application data folder.
    /// </summary>
    private static string CrashLogPath =>
        Path.Combine(
            Path.GetTempPath(),
            "RetailERP.BackOffice.crash.log");

    /// <summary>
    /// The exception is reported first, and then it is marked handled and the application is shut
    /// down with code -1. The finally block makes the shutdown happen even if reporting throws.
    /// </summary>
    private void App_DispatcherUnhandledException(
        object sender,
        System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            ReportCrash("DispatcherUnhandledException", e.Exception);
        }
        finally
        {
            e.Handled = true;
            Shutdown(-1);
        }
    }

    private void CurrentDomain_UnhandledException(
        object sender,
        UnhandledExceptionEventArgs e)
    {
        try
        {
            // ExceptionObject is typed as object and may not be an Exception, so a placeholder
            // exception is reported in that case.
            var ex = e.ExceptionObject as Exception;

            ReportCrash(
                "AppDomain.UnhandledException",
                ex ?? new Exception("Unknown unhandled exception."));
        }
        finally
        {
            Shutdown(-1);
        }
    }

    private void TaskScheduler_UnobservedTaskException(
        object? sender,
        UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            ReportCrash(
                "TaskScheduler.UnobservedTaskException",
                e.Exception);
        }
        finally
        {
            // Marking the exception as observed before the shutdown with -1 keeps it from
            // propagating any further.
            e.SetObserved();
            Shutdown(-1);
        }
    }

    /// <summary>
    /// Appends the report to the crash log and then shows the same text in a message box. Each step
    /// is guarded on its own, so a failed file write does not stop the dialog from appearing.
    /// </summary>
    private static void ReportCrash(string source, Exception ex)
    {
        var report = new System.Text.StringBuilder();

        report.AppendLine("Brightledger Books - Unexpected Error");
        report.AppendLine("========================================");
        report.AppendLine($"Time (Local): {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        report.AppendLine($"Source: {source}");
        report.AppendLine("========================================");
        report.AppendLine(ex.ToString());
        report.AppendLine();

        try
        {
            File.AppendAllText(
                CrashLogPath,
                report.ToString());
        }
        catch
        {
        }

        try
        {
            MessageBox.Show(
                report.ToString(),
                "Brightledger Books - Unexpected Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch
        {
        }
    }
}
