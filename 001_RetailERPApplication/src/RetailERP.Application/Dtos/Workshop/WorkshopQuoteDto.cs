namespace RetailERP.Application.Dtos.Workshop;

/// <summary>Workshop quote shape.</summary>
public sealed record WorkshopQuoteDto(
    Guid Id,
    Guid JobId,
    string QuoteNumber,
    DateTime CreatedUtc,
    DateTime? ValidUntilUtc,
    decimal Subtotal,
    decimal Tax,
    decimal Total,
    string? Notes);
