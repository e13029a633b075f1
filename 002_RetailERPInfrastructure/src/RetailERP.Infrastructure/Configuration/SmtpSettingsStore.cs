/*
 * Loads and saves SmtpSettings as indented JSON in one machine-wide file; a missing file, or one
 * holding JSON null, yields default settings.
 */
using System.Text.Json;

namespace RetailERP.Infrastructure.Configuration;

/// <summary>
/// Keeps the SMTP settings in %ProgramData%\RetailERP\smtp-settings.json.
/// </summary>
public static class SmtpSettingsStore
{
    /// <summary>
    /// Built on each use from the common application data folder.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "RetailERP",
        "smtp-settings.json");

    public static async Task<SmtpSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(FilePath))
            return new SmtpSettings();

        await using var stream = File.OpenRead(FilePath);
        // With default serializer options, property names in the file must match the C# property
        // names exactly, including case.
        return await JsonSerializer.DeserializeAsync<SmtpSettings>(stream, cancellationToken: cancellationToken).ConfigureAwait(false)
               ?? new SmtpSettings();
    }

    public static async Task SaveAsync(SmtpSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // The folder is created on first save, and File.Create replaces any earlier file in full.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        await using var stream = File.Create(FilePath);
        await JsonSerializer.SerializeAsync(stream, settings, new JsonSerializerOptions { WriteIndented = true }, cancellationToken)
            .ConfigureAwait(false);
    }
}
