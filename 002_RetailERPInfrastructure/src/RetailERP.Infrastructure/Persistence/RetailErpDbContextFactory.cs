/*
 * Builds RetailErpDbContext instances by configuring options through UseBooks. The options come
 * either from a connection string resolved against the application base directory, for EF Core
 * design-time tools, or from an explicit file path given by the caller. Each call makes a fresh
 * options builder, so returned contexts share no configuration state.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using RetailERP.Infrastructure.Configuration;

namespace RetailERP.Infrastructure.Persistence;

/// <summary>
/// Design-time factory for EF Core tools.
/// </summary>
public sealed class RetailErpDbContextFactory : IDesignTimeDbContextFactory<RetailErpDbContext>
{
    public RetailErpDbContext CreateDbContext(string[] args)
    {
        // The tool-supplied args are not used, so the resolved string depends only on the base
        // directory.
        var cs = RetailErpConnectionStringResolver.ResolvePrimaryCatalog(null, AppContext.BaseDirectory);
        var optionsBuilder = new DbContextOptionsBuilder<RetailErpDbContext>();
        optionsBuilder.UseBooks(cs);
        return new RetailErpDbContext(optionsBuilder.Options);
    }

    /// <summary>Opens the books in the given SQLite file.</summary>
    public static RetailErpDbContext CreateForMainFile(string path)
    {
        var optionsBuilder = new DbContextOptionsBuilder<RetailErpDbContext>();
        optionsBuilder.UseBooks(path);
        return new RetailErpDbContext(optionsBuilder.Options);
    }
}
