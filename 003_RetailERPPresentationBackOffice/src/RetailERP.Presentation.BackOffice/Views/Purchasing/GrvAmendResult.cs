using System;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

/// <summary>
/// Per-line amendment of a posted GRV line: product, quantity and cost columns.
/// </summary>
public sealed record GrvAmendLine(
    Guid ProductId,
    decimal Quantity,
    decimal CostInclVat,
    decimal CostExVat,
    decimal VatAmount);
