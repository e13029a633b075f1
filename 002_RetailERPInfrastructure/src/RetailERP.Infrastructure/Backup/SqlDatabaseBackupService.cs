/*
 * Backs up the SQLite books of each listed company into a new timestamped folder, and restores
 * them from such a folder. Backup copies each database with SQLite's online backup into
 * DatabaseName.db, then writes a JSON manifest naming every copied file. Restore reads that
 * manifest and copies each file back over the live database its name resolves to. Both work
 * through companies in order, report progress for each and check for cancellation before each one.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RetailERP.Application.Companies;
using RetailERP.Infrastructure.Configuration;

namespace RetailERP.Infrastructure.Backup;

/// <summary>
/// Written as indented JSON; CreatedUtc is in UTC and MachineName is the machine that ran the
/// backup.
/// </summary>
public sealed record BackupManifest(DateTime CreatedUtc, string? MachineName, IReadOnlyList<BackupManifestDatabase> Databases);

/// <summary>
/// FileName is relative to the backup folder, so a folder that has been moved still restores.
/// </summary>
public sealed record BackupManifestDatabase(bool IsPrimary, string DatabaseName, string DisplayName, string FileName);

/// <summary>
/// Copies the company books files to a RetailERP_Backup_… folder with a manifest, and back.
/// </summary>
public static class SqlDatabaseBackupService
{
    private const string ManifestFileName = "backup-manifest.json";

    public static async Task<string> BackupAsync(
        IReadOnlyList<CompanyCatalogEntry> companies,
        string destinationFolder,
        IProgress<string> progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(companies);
        if (companies.Count == 0)
            throw new InvalidOperationException("There are no company databases to back up.");

        // The folder name uses local time, so a backup started at 14:05:09 gets a name ending in
        // _140509.
        var root = Path.Combine(destinationFolder, $"RetailERP_Backup_{DateTime.Now:yyyyMMdd_HHmmss}");
        Directory.CreateDirectory(root);

        var databases = new List<BackupManifestDatabase>();
        foreach (var company in companies)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report($"Backing up {company.DisplayName}...");

            var fileName = company.DatabaseName + ".db";
            await CopyAsync(
                CompanyDatabaseConnection.ResolveConnectionStringForDatabase(company.DatabaseName),
                BooksDatabase.Normalize(Path.Combine(root, fileName)),
                ct).ConfigureAwait(false);

            databases.Add(new BackupManifestDatabase(company.IsPrimary, company.DatabaseName, company.DisplayName, fileName));
        }

        // The manifest is written only after every copy finishes, so a cancelled or failed run
        // leaves a folder with no manifest, and ReadManifestAsync rejects such a folder.
        var manifest = new BackupManifest(DateTime.UtcNow, Environment.MachineName, databases);
        await File.WriteAllTextAsync(
            Path.Combine(root, ManifestFileName),
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }),
            ct).ConfigureAwait(false);

        progress.Report("Backup completed.");
        return root;
    }

    /// <summary>Overwrites the live books of every company in the backup set.</summary>
    public static async Task RestoreAsync(string folder, IProgress<string> progress, CancellationToken ct)
    {
        // Nothing is overwritten until the manifest has been read; a missing backup file stops the
        // loop, but databases listed before it have already been restored.
        var manifest = await ReadManifestAsync(folder).ConfigureAwait(false);

        foreach (var database in manifest.Databases)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report($"Restoring {database.DisplayName}...");

            var source = Path.Combine(folder, database.FileName);
            if (!File.Exists(source))
                throw new FileNotFoundException($"The backup file {database.FileName} is missing.", source);

            // The primary database name resolves to the primary catalog, which appsettings.json
            // can redirect; every other name resolves to its file in the books folder.
            await CopyAsync(
                BooksDatabase.Normalize(source),
                CompanyDatabaseConnection.ResolveConnectionStringForDatabase(database.DatabaseName),
                ct).ConfigureAwait(false);
        }

        progress.Report("Restore completed.");
    }

    public static async Task<BackupManifest> ReadManifestAsync(string folder)
    {
        var path = Path.Combine(folder, ManifestFileName);
        if (!File.Exists(path))
            throw new FileNotFoundException("The folder is not a backup set: " + ManifestFileName + " is missing.", path);

        await using var stream = File.OpenRead(path);
        // A manifest that deserializes to null, such as the JSON literal null, is rejected.
        return await JsonSerializer.DeserializeAsync<BackupManifest>(stream).ConfigureAwait(false)
               ?? throw new InvalidDataException(ManifestFileName + " is empty.");
    }

    /// <summary>SQLite online backup: a consistent copy even while the file is in use.</summary>
    private static async Task CopyAsync(string sourceConnectionString, string targetConnectionString, CancellationToken ct)
    {
        await using var source = new SqliteConnection(sourceConnectionString);
        await using var target = new SqliteConnection(targetConnectionString);
        await source.OpenAsync(ct).ConfigureAwait(false);
        await target.OpenAsync(ct).ConfigureAwait(false);
        // Replaces the whole content of the target database with the source database.
        source.BackupDatabase(target);
        // Drops pooled connections to the target so the copied file is not left held open.
        SqliteConnection.ClearPool(target);
    }
}
