/*
 * Immutable record describing one customer invoice with its total, paid, discount and outstanding
 * amounts.
 */
namespace RetailERP.Application.Dtos.Accounting;

public sealed record CustomerOutstandingInvoiceDto(
    Guid InvoiceId,
    string InvoiceNumber,
    DateTime InvoiceDate,
    decimal InvoiceTotal,
    decimal PaidAmount,
    decimal DiscountAmount,
    decimal OutstandingAmount
);
