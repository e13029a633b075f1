/*
 * Picks the connection string for a company's books, either by database name or for the company
 * chosen in the session.
 */
using RetailERP.Application.Companies;

namespace RetailERP.Infrastructure.Configuration;

/// <summary>
/// Connection strings of the company books files.
/// </summary>
public static class CompanyDatabaseConnection
{
    /// <summary>The books of the company selected in <see cref="CompanySession"/>, else of the primary company.</summary>
    public static string ResolveActiveConnectionString(string? applicationBaseDirectory = null)
    {
        return CompanySession.HasDatabase
            ? ResolveConnectionStringForDatabase(CompanySession.DatabaseName, applicationBaseDirectory)
            : RetailErpConnectionStringResolver.ResolvePrimaryCatalog(null, applicationBaseDirectory);
    }

    public static string ResolveConnectionStringForDatabase(string databaseName, string? applicationBaseDirectory = null)
    {
        if (string.IsNullOrWhiteSpace(databaseName))
            throw new ArgumentException("Database name is required.", nameof(databaseName));

        // The name is trimmed and compared to "RetailERP" ignoring case; a match goes to the
        // primary catalog, which appsettings.json may redirect. Any other name is a file in the
        // books folder, so "RetailERP_x" opens RetailERP_x.db there.
        return string.Equals(databaseName.Trim(), CompanyCatalog.PrimaryDatabaseName, StringComparison.OrdinalIgnoreCase)
            ? RetailErpConnectionStringResolver.ResolvePrimaryCatalog(null, applicationBaseDirectory)
            : BooksDatabase.Normalize(BooksDatabase.FilePathFor(databaseName));
    }
}
