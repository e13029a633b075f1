/*
 * Carries a ready PDF and the starting mail fields that the compose dialog puts in its boxes and
 * then sends.
 */
using RetailERP.Domain.RetailERP.Domain.Entities;

namespace RetailERP.Presentation.BackOffice.Printing;

/// <summary>Customer PDF + mail client fields (To from master / BP).</summary>
public sealed class DocumentEmailPayload
{
    public required byte[] PdfBytes { get; init; }

    public required string FileName { get; init; }

    public required string Subject { get; init; }

    public required string Body { get; init; }

    /// <summary>
    /// Null leaves the To box empty.
    /// </summary>
    public string? DefaultToEmail { get; init; }

    public string? CustomerDisplay { get; init; }
}
