/*
 * Sends the customer age analysis straight to the printer. It defines the row record and a fixed
 * column layout, then passes both to the shared PrintAgeAnalysis routine with selector delegates
 * for the row values.
 */
using System;
using System.Collections.Generic;
using static RetailERP.Presentation.BackOffice.Printing.TabularReportPrinter;

namespace RetailERP.Presentation.BackOffice.Reports;

/// <summary>Direct-to-printer output for the customer (debtor) age analysis.</summary>
public static class CustomerAgingPrinter
{
    public sealed record AgingRow(
        string  Name,
        decimal Current,
        decimal Days30,
        decimal Days60,
        decimal Days90Plus,
        decimal Total,
        decimal OwedToCustomer);

    private static readonly Column[] Columns =
    [
        new("Customer", 197.7),
        new("Current", 80, RightAligned: true),
        new("30 Days", 80, RightAligned: true),
        new("60 Days", 80, RightAligned: true),
        new("90+ Days", 80, RightAligned: true),
        new("Owed to customer", 100, RightAligned: true),
        new("Total", 80, RightAligned: true),
    ];

    public static void PrintDirect(IReadOnlyList<AgingRow> rows, DateTime? asOfDate) =>
        PrintAgeAnalysis("Debtor Age Analysis", "customer", Columns, rows, asOfDate,
            r => r.Name, r => r.Total,
            r => r.Current, r => r.Days30, r => r.Days60, r => r.Days90Plus, r => r.OwedToCustomer, r => r.Total);
}
