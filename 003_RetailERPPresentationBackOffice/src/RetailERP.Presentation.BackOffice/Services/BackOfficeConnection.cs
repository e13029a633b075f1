using RetailERP.Infrastructure.Configuration;

namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>
/// Resolves the single active company database connection string.
/// </summary>
internal static class BackOfficeConnection
{
    public static string Resolve(string? applicationBaseDirectory = null)
    {
        // With no directory given, the running app's base directory is used.
        return CompanyDatabaseConnection.ResolveActiveConnectionString(applicationBaseDirectory ?? AppContext.BaseDirectory);
    }
}
