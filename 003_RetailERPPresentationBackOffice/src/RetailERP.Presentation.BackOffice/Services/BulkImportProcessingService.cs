namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>
/// Indicates whether an import row can be committed safely, carries warnings, or contains a hard error.
/// </summary>
public enum ImportRowStatus
{
    /// <summary>Valid row with no blocking or cautionary issues.</summary>
    OK,

    /// <summary>Valid row with advisory issues that do not block commit.</summary>
    Warning,

    /// <summary>Invalid row that must not be committed.</summary>
    Error
}
