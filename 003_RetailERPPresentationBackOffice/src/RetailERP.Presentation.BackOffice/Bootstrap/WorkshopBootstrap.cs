/*
 * Builds the Workshop command handlers by hand, each backed by a WorkshopRepository over its own
 * new RetailErpDbContext. Every factory call rereads configuration, resolves the connection string
 * and creates a fresh context, so two handlers never share one.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.UseCases.Workshop;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Workshop.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace RetailERP.Presentation.BackOffice.Bootstrap;

/// <summary>
/// Manual composition of the Workshop command handlers.
/// </summary>
public static class WorkshopBootstrap
{
    /// <summary>
    /// Creates the Workshop create-job command handler.
    /// </summary>
    public static CreateWorkshopJobHandler CreateCreateWorkshopJobHandler()
    {
        return new CreateWorkshopJobHandler(CreateWorkshopRepository());
    }

    /// <summary>
    /// Creates the Workshop add-time-entry command handler.
    /// </summary>
    public static AddTimeEntryHandler CreateAddTimeEntryHandler()
    {
        return new AddTimeEntryHandler(CreateWorkshopRepository());
    }

    private static IWorkshopRepository CreateWorkshopRepository()
    {
        var dbContext = CreateDbContext();
        return new WorkshopRepository(dbContext);
    }

    private static RetailErpDbContext CreateDbContext()
    {
        var configuration = BuildConfiguration();

        // RetailErp wins; DefaultConnection is read only when RetailErp is missing (null), not
        // when it is empty.
        var connectionString = configuration.GetConnectionString("RetailErp")
            ?? configuration.GetConnectionString("DefaultConnection");

        // An empty or whitespace value from either key fails here, before any context is built.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException(
                "No connection string found. Expected ConnectionStrings:RetailErp or ConnectionStrings:DefaultConnection.");
        }

        var optionsBuilder = new DbContextOptionsBuilder<RetailErpDbContext>();
        optionsBuilder.UseBooks(connectionString);

        return new RetailErpDbContext(optionsBuilder.Options);
    }

    private static IConfiguration BuildConfiguration()
    {
        // Later sources override earlier ones, so environment variables beat
        // appsettings.Development.json, which beats appsettings.json. Either JSON file may be
        // absent.
        return new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
            .AddJsonFile("appsettings.Development.json", optional: true, reloadOnChange: false)
            .AddEnvironmentVariables()
            .Build();
    }
}
