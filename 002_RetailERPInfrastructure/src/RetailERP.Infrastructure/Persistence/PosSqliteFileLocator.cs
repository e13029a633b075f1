using Microsoft.Data.Sqlite;
using RetailERP.Infrastructure.Configuration;

namespace RetailERP.Infrastructure.Persistence;

/// <summary>
/// Finds the SQLite books file of the company in use.
/// </summary>
public static class PosSqliteFileLocator
{
    public static string GetPreferredMainDbPath()
    {
        return new SqliteConnectionStringBuilder(CompanyDatabaseConnection.ResolveActiveConnectionString()).DataSource;
    }
}
