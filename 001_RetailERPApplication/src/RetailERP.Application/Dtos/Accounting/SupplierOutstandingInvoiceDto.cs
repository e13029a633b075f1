/*
 * Carries one supplier invoice's unpaid balance with its invoice and due dates.
 */
namespace RetailERP.Application.Dtos.Accounting;

public sealed record SupplierOutstandingInvoiceDto(
    Guid InvoiceId,
    string InvoiceNumber,
    DateTime InvoiceDate,
    DateTime DueDate,
    decimal OutstandingAmount);
