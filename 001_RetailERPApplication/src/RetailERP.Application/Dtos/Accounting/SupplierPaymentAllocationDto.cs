/*
 * Immutable record linking one supplier invoice's outstanding amount with the paid and discount
 * amounts allocated to it.
 */
namespace RetailERP.Application.Dtos.Accounting;

public sealed record SupplierPaymentAllocationDto(
    Guid InvoiceId,
    string InvoiceNumber,
    DateTime InvoiceDate,
    decimal OutstandingAmount,
    decimal PaidAmount,
    decimal DiscountAmount);
