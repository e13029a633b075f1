/*
 * Sales order data that carries its line items alongside subtotal, tax and grand totals, none of
 * which the record computes.
 */
namespace RetailERP.Application.Dtos.Sales;

public sealed record UpsertAcceptedSalesOrderDto(
    string SalesOrderNumber,
    Guid CustomerId,
    DateTime OrderDateUtc,
    IReadOnlyList<CreateSalesOrderLineDto> Lines,
    decimal Subtotal,
    decimal TaxTotal,
    decimal GrandTotal,
    string? Reference = null,
    string? Notes = null,
    string? RepCode = null,
    string? RepName = null);
