/*
 * Tests that run the database startup on a new books file. The container is a cut-down set of
 * registrations. The first test checks seeding, writes master data through use cases in one scope
 * and reads it back through repositories in a new scope. The second test checks that a later
 * startup puts back a dropped column and leaves the seed row counts unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Customers;
using RetailERP.Application.Dtos.Products;
using RetailERP.Application.Dtos.Suppliers;
using RetailERP.Application.UseCases.Customers;
using RetailERP.Application.UseCases.Products;
using RetailERP.Application.UseCases.Suppliers;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Tests;

/// <summary>
/// Runs the database start-up of App.OnStartup on a new books file (see <see cref="TempBooksFile"/>).
/// </summary>
[Collection("Books database")]
public sealed class BooksDatabaseStartupTests : IDisposable
{
    private const int MaxCompanies = TempBooksFile.MaxCompanies;

    private readonly TempBooksFile _books = new();

    [Fact]
    public async Task StartupPreparesNewBooksFileAndRepositoriesRoundTripMasterData()
    {
        // Disposing the provider at the end of the test also disposes the scoped services it
        // created.
        using var services = BuildServices();
        await TempBooksFile.RunStartupAsync(services);

        // Writes happen in this scope and reads in the next, so the reads come from a new
        // DbContext and not from entities it already tracks.
        using (var scope = services.CreateScope())
        {
            var sp = scope.ServiceProvider;
            var db = sp.GetRequiredService<RetailErpDbContext>();
            Assert.True(await db.Companies.AnyAsync());
            Assert.True(await db.AppUsers.AnyAsync());
            Assert.True(await db.Accounts.AnyAsync());

            // The product created below needs a category id, so a category for the active company
            // is added first.
            var category = new ProductCategoryEntity
            {
                Id = Guid.NewGuid(),
                CompanyId = CompanySession.ActiveCompanyId,
                Name = "GENERAL",
                CreatedUtc = DateTime.UtcNow
            };
            db.ProductCategories.Add(category);
            await db.SaveChangesAsync();

            await sp.GetRequiredService<CreateCustomerUseCase>().ExecuteAsync(
                new CreateCustomerDto("C001", "Acme Stores", "1 Main Road", null, "Ann", "ann@acme.test", "0123", null, null));
            await sp.GetRequiredService<CreateSupplierUseCase>().ExecuteAsync(
                new CreateSupplierDto("S001", "Bolt Wholesale", "2 Dock Street", null, null, null, null, "Bob", null, "0456", null, null));
            // Created with lower-case SKU "p001" and name "hammer"; the reads below expect "P001"
            // and "HAMMER". The given price pairs 100/115 and 150/172.5 each differ by a factor of
            // 1.15.
            await sp.GetRequiredService<CreateProductUseCase>().ExecuteAsync(
                new CreateProductDto("p001", "hammer", category.Id, null, null, true, 0, true, 100m, 115m, 50m, 150m, 172.5m, false, false, false));
        }

        using (var scope = services.CreateScope())
        {
            var sp = scope.ServiceProvider;

            var customer = await sp.GetRequiredService<ICustomerRepository>().GetByCodeAsync("C001");
            // Both sides are upper-cased, so the test does not depend on how the name is stored.
            Assert.Equal("ACME STORES", customer.DisplayName.ToUpperInvariant());

            var supplier = await sp.GetRequiredService<ISupplierRepository>().GetByCodeAsync("S001");
            Assert.NotNull(supplier);
            Assert.Equal("BOLT WHOLESALE", supplier.DisplayName.ToUpperInvariant());

            var product = await sp.GetRequiredService<IProductRepository>().GetBySkuAsync("P001");
            Assert.Equal("HAMMER", product.Name);
            Assert.Equal(172.5m, product.SellInclVat);
        }
    }

    [Fact]
    public async Task SecondStartupAddsDroppedColumnAndSeedsNothingTwice()
    {
        using var services = BuildServices();
        await TempBooksFile.RunStartupAsync(services);
        // Counts taken after the first startup, to compare with later.
        var before = await CountSeedRowsAsync(services);

        using (var scope = services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();
            // A raw SQL drop, so the next startup finds the table without its Email column.
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE \"Customers\" DROP COLUMN \"Email\"");
        }

        await TempBooksFile.RunStartupAsync(services);

        // The installer's migrate-only run prepares every company, the primary one included.
        foreach (var entry in await CompanyCatalog.LoadAsync(MaxCompanies))
            await SecondaryDatabaseProvisioner.EnsureCompanyDatabaseReadyAsync(entry);

        // Seed row counts must be the same after the second startup and the per-company
        // preparation.
        Assert.Equal(before, await CountSeedRowsAsync(services));

        using (var scope = services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();
            var columns = await db.Database.SqlQueryRaw<string>("SELECT name AS \"Value\" FROM pragma_table_info('Customers')").ToListAsync();
            Assert.Contains("Email", columns);
        }
    }

    private static ServiceProvider BuildServices()
    {
        // The persistence registrations of BackOfficeCompositionRoot that the start-up and these tests use.
        var services = new ServiceCollection();
        services.AddDbContext<RetailErpDbContext>();
        services.AddScoped<ICustomerRepository, CustomerRepository>();
        services.AddScoped<ISupplierRepository, SupplierRepository>();
        services.AddScoped<IProductRepository, ProductRepository>();
        services.AddScoped<IAccountingRepository, AccountingRepository>();
        services.AddScoped<IUnitOfWork, UnitOfWork>();
        services.AddTransient<CreateCustomerUseCase>();
        services.AddTransient<CreateSupplierUseCase>();
        services.AddTransient<CreateProductUseCase>();
        // validateScopes makes resolving a scoped service from the root provider throw, which is
        // why every test resolves through CreateScope.
        return services.BuildServiceProvider(validateScopes: true);
    }

    private static async Task<(int Companies, int Users, int PaymentMethods, int Accounts)> CountSeedRowsAsync(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();
        // Returned as a tuple, so a single Assert.Equal compares all four counts.
        return (await db.Companies.CountAsync(), await db.AppUsers.CountAsync(), await db.PaymentMethods.CountAsync(), await db.Accounts.CountAsync());
    }

    public void Dispose() => _books.Dispose();
}
