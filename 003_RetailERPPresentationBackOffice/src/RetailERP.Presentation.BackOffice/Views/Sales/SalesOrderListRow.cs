namespace RetailERP.Presentation.BackOffice.Views.Sales;

/// <summary>Sales order search result row (see SalesOrderView.SalesOrderResultsDialog).</summary>
public sealed record SalesOrderListRow(
    string SalesOrderNumber,
    DateTime CreatedUtc,
    string CustomerCode,
    string CustomerName,
    string Status,
    decimal GrandTotal,
    string Reference);
