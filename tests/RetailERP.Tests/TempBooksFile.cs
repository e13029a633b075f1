using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Companies;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Seed;
using RetailERP.Presentation.BackOffice.Composition;

namespace RetailERP.Tests;

/// <summary>
/// Points the program at a new books file in a temp folder through ConnectionStrings:RetailErp in appsettings.json,
/// the setting the program reads for that, and puts the previous settings back when disposed.
/// </summary>
public sealed class TempBooksFile : IDisposable
{
    /// <summary>
    /// The same company cap the installer uses, so the catalog is synced and loaded as the app does
    /// it.
    /// </summary>
    public const int MaxCompanies = CompanyBootstrap.InstallerDefaultMaxCompanies;

    /// <summary>
    /// A new folder per instance, so no two tests ever share a books file.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "RetailERP.Tests." + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The appsettings.json beside the test binaries, the one the program reads its connection
    /// string from.
    /// </summary>
    private readonly string _settingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
    private readonly string? _previousSettings;
    private readonly string _programDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RetailERP");
    /// <summary>
    /// Recorded so Dispose removes the ProgramData folder only when this run created it.
    /// </summary>
    private readonly bool _programDataFolderExisted;
    private readonly List<IServiceScope> _scopes = [];
    private ServiceProvider? _services;

    public TempBooksFile()
    {
        Directory.CreateDirectory(_folder);
        // null means there was no file, and Dispose then deletes the one written here instead of
        // restoring it.
        _previousSettings = File.Exists(_settingsPath) ? File.ReadAllText(_settingsPath) : null;
        _programDataFolderExisted = Directory.Exists(_programDataFolder);

        var connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(_folder, "RetailERP.db") }.ToString();
        // Backslashes are doubled so a Windows path stays a valid JSON string; the $$ raw string
        // keeps single braces as literal JSON.
        File.WriteAllText(_settingsPath, $$"""{ "ConnectionStrings": { "RetailErp": "{{connectionString.Replace(@"\", @"\\")}}" } }""");
        // A company left active by an earlier test would otherwise carry into this one.
        CompanySession.Clear();
    }

    /// <summary>
    /// BackOfficeCompositionRoot's persistence registrations as it makes them (Build() also registers the windows, whose types
    /// need WPF, which cannot load here), plus the given use cases as it registers them.
    /// </summary>
    public static ServiceCollection Registrations(params Type[] useCases)
    {
        var registrations = new ServiceCollection();
        // RegisterPersistence is private static and reached by name; renaming it makes GetMethod
        // return null and this line throw.
        typeof(BackOfficeCompositionRoot).GetMethod("RegisterPersistence", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [registrations]);
        foreach (var useCase in useCases)
            registrations.AddTransient(useCase);
        return registrations;
    }

    /// <summary>The provider of <see cref="Registrations"/> on this books file; it and its scopes close with the books file.</summary>
    public ServiceProvider Services(params Type[] useCases) => _services = Registrations(useCases).BuildServiceProvider(validateScopes: true);

    /// <summary>A scope of its own, as each window action makes one.</summary>
    public IServiceProvider Scope()
    {
        // Needs Services() first. The scope is kept so Dispose closes it before the provider.
        _scopes.Add(_services!.CreateScope());
        return _scopes[^1].ServiceProvider;
    }

    /// <summary>Resolves <typeparamref name="T"/> in a new scope, as the windows take their use cases from App.Services.</summary>
    public T Get<T>() where T : notnull => Scope().GetRequiredService<T>();

    /// <summary>Runs <paramref name="action"/> on <typeparamref name="TService"/> in a scope of its own, closed when it is done.</summary>
    public async Task<T> Run<TService, T>(Func<TService, Task<T>> action) where TService : notnull
    {
        // The scope closes once the action's task completes, so the service must not be used after
        // it returns.
        using var scope = _services!.CreateScope();
        return await action(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>This financial year's periods (the year starts in March), as the first-run setup makes them; the caller saves.</summary>
    public static Task ThisYearsPeriodsAsync(IServiceProvider sp)
        => sp.GetRequiredService<IAccountingRepository>().EnsureFinancialYearPeriodsAsync(FinancialYearCalendar.FinancialYearFor(DateTime.Today, 3), 3);

    /// <summary>Customer CUS001, TEST CUSTOMER, of the company in session.</summary>
    public static CustomerEntity Customer(Guid id)
        => new() { Id = id, CustomerCode = "CUS001", DisplayName = "TEST CUSTOMER", IsActive = true, CompanyId = CompanySession.ActiveCompanyId, CreatedUtc = DateTime.UtcNow };

    public static async Task RunStartupAsync(IServiceProvider services)
    {
        // As App.OnStartup, between "Preparing the database..." and "Loading GL account configuration...".
        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<RetailErpDbContext>();

        // Same order as App.OnStartup: the database is made ready before anything is seeded into
        // it.
        await BooksDatabase.EnsureReadyAsync(db);
        await SecurityPermissionSync.SyncAsync(db);
        await PaymentMethodSeed.SeedAsync(db);
        await SecurityBootstrapUserSeed.EnsureBootstrapAdminAsync(db);

        await CompanyCatalog.SyncAsync(MaxCompanies);
        var companyCatalog = await CompanyCatalog.LoadAsync(MaxCompanies);

        // Only non-primary catalog entries get a database provisioned here.
        foreach (var entry in companyCatalog.Where(x => !x.IsPrimary))
            await SecondaryDatabaseProvisioner.EnsureCompanyDatabaseReadyAsync(entry);

        await sp.GetRequiredService<IAccountingRepository>().EnsureDefaultChartOfAccountsAsync();
        // The chart of accounts added above is stored only by this save.
        await db.SaveChangesAsync();
    }

    public void Dispose()
    {
        // Scopes and provider close before the pools are cleared; pooled connections keep the .db
        // file open and the folder delete would fail.
        _scopes.ForEach(s => s.Dispose());
        _services?.Dispose();
        CompanySession.Clear();
        SqliteConnection.ClearAllPools();

        if (_previousSettings is null)
            File.Delete(_settingsPath);
        else
            File.WriteAllText(_settingsPath, _previousSettings);

        Directory.Delete(_folder, recursive: true);

        if (!_programDataFolderExisted && Directory.Exists(_programDataFolder))
            Directory.Delete(_programDataFolder, recursive: true);
    }
}
