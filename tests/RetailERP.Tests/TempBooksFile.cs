using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Companies;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Seed;

namespace RetailERP.Tests;

/// <summary>
/// Points the program at a new books file in a temp folder through ConnectionStrings:RetailErp in appsettings.json,
/// the setting the program reads for that, and puts the previous settings back when disposed.
/// </summary>
public sealed class TempBooksFile : IDisposable
{
    public const int MaxCompanies = CompanyBootstrap.InstallerDefaultMaxCompanies;

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "RetailERP.Tests." + Guid.NewGuid().ToString("N"));
    private readonly string _settingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
    private readonly string? _previousSettings;
    private readonly string _programDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RetailERP");
    private readonly bool _programDataFolderExisted;

    public TempBooksFile()
    {
        Directory.CreateDirectory(_folder);
        _previousSettings = File.Exists(_settingsPath) ? File.ReadAllText(_settingsPath) : null;
        _programDataFolderExisted = Directory.Exists(_programDataFolder);

        var connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(_folder, "RetailERP.db") }.ToString();
        File.WriteAllText(_settingsPath, $$"""{ "ConnectionStrings": { "RetailErp": "{{connectionString.Replace(@"\", @"\\")}}" } }""");
        CompanySession.Clear();
    }

    public static async Task RunStartupAsync(IServiceProvider services)
    {
        // As App.OnStartup, between "Preparing the database..." and "Loading GL account configuration...".
        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<RetailErpDbContext>();

        await BooksDatabase.EnsureReadyAsync(db);
        await SecurityPermissionSync.SyncAsync(db);
        await PaymentMethodSeed.SeedAsync(db);
        await SecurityBootstrapUserSeed.EnsureBootstrapAdminAsync(db);

        await CompanyCatalog.SyncAsync(MaxCompanies);
        var companyCatalog = await CompanyCatalog.LoadAsync(MaxCompanies);

        foreach (var entry in companyCatalog.Where(x => !x.IsPrimary))
            await SecondaryDatabaseProvisioner.EnsureCompanyDatabaseReadyAsync(entry);

        await sp.GetRequiredService<IAccountingRepository>().EnsureDefaultChartOfAccountsAsync();
        await db.SaveChangesAsync();
    }

    public void Dispose()
    {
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
