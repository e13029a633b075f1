/*
 * Carries the number, dates, amounts and notes for a quote on a workshop job.
 */
using System;

namespace RetailERP.Application.UseCases.Workshop;

public sealed record CreateWorkshopQuoteCommand(
    Guid JobId,
    string QuoteNumber,
    DateTime CreatedUtc,
    DateTime? ValidUntilUtc,
    decimal Subtotal,
    decimal Tax,
    decimal Total,
    string? Notes);
