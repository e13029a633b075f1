/*
 * Bundles a PDF's bytes with its file name, email subject, body, default recipient and customer
 * label.
 */
namespace RetailERP.Presentation.BackOffice.Printing;

/// <summary>
/// Record equality compares PdfBytes by array reference, not by content.
/// </summary>
public sealed record DocumentEmailPayload(
    byte[] PdfBytes,
    string FileName,
    string Subject,
    string Body,
    string DefaultToEmail,
    string CustomerDisplay);
