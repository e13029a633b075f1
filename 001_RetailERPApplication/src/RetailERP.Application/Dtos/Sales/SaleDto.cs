/*
 * Immutable records describing a sale and its lines: a SaleDto holds its SaleLineDto items in a
 * read-only list alongside its totals and status.
 */
using System;
using System.Collections.Generic;

namespace RetailERP.Application.Dtos.Sales;

/// <summary>
/// The last five text fields are optional parameters, so callers can build a sale without customer,
/// rep or reference details.
/// </summary>
public sealed record SaleDto(
    Guid                       Id,
    string                     SaleNumber,
    Guid                       CustomerId,
    DateTime                   SaleUtc,
    IReadOnlyList<SaleLineDto> Lines,
    decimal                    Subtotal,
    decimal                    TaxTotal,
    decimal                    GrandTotal,
    string                     Status,
    string                     CustomerCode  = "",
    string                     CustomerName  = "",
    string                     RepCode       = "",
    string                     RepName       = "",
    string                     Reference     = "");

/// <summary>
/// Unlike CreateSalesOrderLineDto, it has no discount, tax or tax-exclusive fields, only quantity,
/// unit price and line total.
/// </summary>
public sealed record SaleLineDto(
    Guid    ProductId,
    string  Sku,
    string  Description,
    decimal Quantity,
    decimal UnitPrice,
    decimal LineTotal);
