/*
 * Carries the data for creating an accepted invoice, with its line items and totals, as an
 * immutable positional record.
 */
namespace RetailERP.Application.Dtos.Sales;

/// <summary>
/// Subtotal, TaxTotal and GrandTotal are taken as given; nothing here derives them or checks them
/// against Lines.
/// </summary>
public sealed record CreateAcceptedInvoiceDto(
    string InvoiceNumber,
    Guid CustomerId,
    DateTime InvoiceDateUtc,
    IReadOnlyList<CreateSaleLineDto> Lines,
    decimal Subtotal,
    decimal TaxTotal,
    decimal GrandTotal,
    string? ReferenceNumber = null,
    string? Notes = null,
    string? RepCode = null,
    string? RepName = null,
    Guid? SourceSalesOrderId = null,
    Guid? SourceProformaInvoiceId = null,
    Guid? CreatedByUserId = null,
    string? CreatedByUserName = null);
