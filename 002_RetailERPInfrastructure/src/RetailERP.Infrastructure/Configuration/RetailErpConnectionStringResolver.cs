/*
 * Resolves books connection strings from an explicit value, the active company or
 * appsettings.json, and passes each result through BooksDatabase.Normalize.
 */
using System.Text.Json;

namespace RetailERP.Infrastructure.Configuration;

/// <summary>
/// Resolves the books connection string: an explicit one, else the company in use.
/// The primary company may be pointed elsewhere by ConnectionStrings:RetailErp / DefaultConnection in appsettings.json.
/// </summary>
public static class RetailErpConnectionStringResolver
{
    public static string Resolve(string? configuredConnectionString = null, string? baseDirectory = null)
    {
        // A blank value falls through to the active company, never to appsettings.json.
        return string.IsNullOrWhiteSpace(configuredConnectionString)
            ? CompanyDatabaseConnection.ResolveActiveConnectionString(baseDirectory)
            : BooksDatabase.Normalize(configuredConnectionString);
    }

    public static string ResolvePrimaryCatalog(string? configuredConnectionString = null, string? baseDirectory = null)
    {
        // The order of choice is the explicit value, then the file's setting, then RetailERP.db in
        // the books folder; the file is read from the application base directory unless another
        // directory is given.
        var configured = string.IsNullOrWhiteSpace(configuredConnectionString)
            ? ReadAppSettingsConnectionString(baseDirectory ?? AppContext.BaseDirectory)
            : configuredConnectionString;

        return BooksDatabase.Normalize(string.IsNullOrWhiteSpace(configured)
            ? BooksDatabase.FilePathFor(CompanyCatalog.PrimaryDatabaseName)
            : configured);
    }

    private static string? ReadAppSettingsConnectionString(string baseDirectory)
    {
        var path = Path.Combine(baseDirectory, "appsettings.json");
        if (!File.Exists(path))
            return null;

        // Comments and trailing commas are accepted, but malformed JSON still throws.
        using var document = JsonDocument.Parse(
            File.ReadAllText(path),
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });

        if (!document.RootElement.TryGetProperty("ConnectionStrings", out var connectionStrings))
            return null;

        foreach (var name in new[] { "RetailErp", "DefaultConnection" })
        {
            // A key that is missing, not a string or blank is skipped, so a blank RetailErp entry
            // lets DefaultConnection apply.
            if (connectionStrings.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(value.GetString()))
            {
                return value.GetString();
            }
        }

        return null;
    }
}
