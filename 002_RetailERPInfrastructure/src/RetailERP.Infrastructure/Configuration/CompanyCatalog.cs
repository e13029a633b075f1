using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Companies;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Seed;

namespace RetailERP.Infrastructure.Configuration;

/// <summary>
/// The companies are listed in the primary books file; each company keeps its books in its own file.
/// </summary>
public static class CompanyCatalog
{
    public const string PrimaryDatabaseName = "RetailERP";

    /// <summary>Registers the companies the licence allows (see <see cref="CompanyBootstrap"/>).</summary>
    public static async Task SyncAsync(int maxCompanies, CancellationToken cancellationToken = default)
    {
        await using var db = CreatePrimaryDbContext();
        await BooksDatabase.EnsureReadyAsync(db, cancellationToken).ConfigureAwait(false);
        await CompanyBootstrap.EnsureAsync(db, maxCompanies, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The first <paramref name="maxCompanies"/> companies; the first one is the primary company.</summary>
    public static async Task<IReadOnlyList<CompanyCatalogEntry>> LoadAsync(int maxCompanies, CancellationToken cancellationToken = default)
    {
        await using var db = CreatePrimaryDbContext();

        var companies = await db.Companies
            .AsNoTracking()
            .OrderBy(c => c.CreatedUtc)
            .Take(Math.Clamp(maxCompanies, 1, 10))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return companies
            .Select((c, slot) => new CompanyCatalogEntry(
                c.Id,
                string.IsNullOrWhiteSpace(c.TradingName) ? c.Name : c.TradingName,
                slot == 0 ? PrimaryDatabaseName : $"{PrimaryDatabaseName}_{c.Id:N}",
                slot == 0))
            .ToList();
    }

    private static RetailErpDbContext CreatePrimaryDbContext()
    {
        var optionsBuilder = new DbContextOptionsBuilder<RetailErpDbContext>();
        optionsBuilder.UseBooks(RetailErpConnectionStringResolver.ResolvePrimaryCatalog());
        return new RetailErpDbContext(optionsBuilder.Options);
    }
}
