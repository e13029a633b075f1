/*
 * Row shape of a workshop quote as stored, holding its job link, validity window, money amounts
 * and notes; QuoteNumber defaults to an empty string.
 */
using System;

namespace RetailERP.Infrastructure.Workshop.Persistence;

public sealed class WorkshopQuoteEntity
{
    public Guid Id { get; set; }
    public Guid JobId { get; set; }
    public string QuoteNumber { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public DateTime? ValidUntilUtc { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Tax { get; set; }
    public decimal Total { get; set; }
    public string? Notes { get; set; }
}
