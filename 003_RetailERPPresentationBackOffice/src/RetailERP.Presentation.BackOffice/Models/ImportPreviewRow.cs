namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>
/// A single row of a preview-before-commit import. Carries the row's original
/// number, its validation status and, when valid, the code and display name of
/// the entity that would be created.
/// </summary>
public sealed class ImportPreviewRow
{
    public int LineNumber { get; init; }
    public ImportRowStatus Status { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Extra { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}
