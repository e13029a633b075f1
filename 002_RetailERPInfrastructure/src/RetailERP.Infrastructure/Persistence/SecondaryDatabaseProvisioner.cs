/*
 * Builds a context for one company's books database, makes the database ready, syncs security
 * permissions and payment methods, then seeds the bootstrap admin for the primary company or fresh
 * company data for any other. A reset deletes the books file and its companion files before
 * provisioning, and is never applied to the primary entry. Bulk reset walks the catalog's
 * non-primary entries one at a time.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Companies;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence.Seed;

namespace RetailERP.Infrastructure.Persistence;

/// <summary>
/// Prepares a company books database: the primary company gets the bootstrap admin, other companies get fresh company seed data.
/// </summary>
public static class SecondaryDatabaseProvisioner
{
    public static async Task EnsureCompanyDatabaseReadyAsync(
        CompanyCatalogEntry entry,
        string? applicationBaseDirectory = null,
        bool forceReset = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // forceReset is ignored for the primary entry, so its books file is never deleted here.
        if (forceReset && !entry.IsPrimary)
            DeleteBooksFile(entry.DatabaseName);

        var cs = CompanyDatabaseConnection.ResolveConnectionStringForDatabase(entry.DatabaseName, applicationBaseDirectory);
        var optionsBuilder = new DbContextOptionsBuilder<RetailErpDbContext>();
        optionsBuilder.UseBooks(cs);

        await using var db = new RetailErpDbContext(optionsBuilder.Options);
        // Readiness runs first because the permission sync and seeding steps below all work
        // through this same context.
        await BooksDatabase.EnsureReadyAsync(db, cancellationToken).ConfigureAwait(false);
        await SecurityPermissionSync.SyncAsync(db, cancellationToken).ConfigureAwait(false);
        await PaymentMethodSeed.SeedAsync(db, cancellationToken).ConfigureAwait(false);

        if (entry.IsPrimary)
        {
            await SecurityBootstrapUserSeed.EnsureBootstrapAdminAsync(db, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await FreshCompanyDatabaseSeed.EnsureAsync(db, entry, cancellationToken).ConfigureAwait(false);
        }
    }

    public static async Task ResetSecondaryDatabasesAsync(
        IReadOnlyList<CompanyCatalogEntry> catalog,
        string? applicationBaseDirectory = null,
        CancellationToken cancellationToken = default)
    {
        foreach (var e in catalog.Where(x => !x.IsPrimary))
        {
            DeleteBooksFile(e.DatabaseName);
            // forceReset is false because the file was just deleted above; an exception stops the
            // loop, leaving later entries unreset.
            await EnsureCompanyDatabaseReadyAsync(e, applicationBaseDirectory, forceReset: false, cancellationToken).ConfigureAwait(false);
        }
    }

    private static void DeleteBooksFile(string databaseName)
    {
        var path = BooksDatabase.FilePathFor(databaseName);
        // The files with -wal and -shm suffixes are deleted with the main file; any that do not
        // exist are skipped.
        var candidates = new[]
        {
            path,
            path + "-wal",
            path + "-shm"
        };
        foreach (var p in candidates)
        {
            if (File.Exists(p))
                File.Delete(p);
        }
    }
}
