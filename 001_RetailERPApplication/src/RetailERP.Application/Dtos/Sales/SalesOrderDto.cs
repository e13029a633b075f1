/*
 * Sales order header with its three money totals and status held as text, without any line items.
 */
namespace RetailERP.Application.Dtos.Sales;

public sealed record SalesOrderDto(
    Guid Id,
    string SalesOrderNumber,
    Guid CustomerId,
    DateTime OrderDateUtc,
    decimal Subtotal,
    decimal TaxTotal,
    decimal GrandTotal,
    string Status);
