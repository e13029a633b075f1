/*
 * Prints the supplier age analysis by passing the columns, the rows, the as-of date and per-row
 * selectors to the shared PrintAgeAnalysis helper.
 */
using System;
using System.Collections.Generic;
using static RetailERP.Presentation.BackOffice.Printing.TabularReportPrinter;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>Direct-to-printer output for the supplier (creditor) age analysis.</summary>
public static class SupplierAgingPrinter
{
    public sealed record AgingRow(
        string  Name,
        decimal Current,
        decimal Days30,
        decimal Days60,
        decimal Days90Plus,
        decimal Total);

    /// <summary>
    /// The widths sum to 697.7, as in the other accounting printers.
    /// </summary>
    private static readonly Column[] Columns =
    [
        new("Supplier", 247.7),
        new("Current", 90, RightAligned: true),
        new("30 Days", 90, RightAligned: true),
        new("60 Days", 90, RightAligned: true),
        new("90+ Days", 90, RightAligned: true),
        new("Total", 90, RightAligned: true),
    ];

    /// <summary>
    /// After the name selector and a separate total selector, the last five selectors follow the
    /// column order from Current through Total.
    /// </summary>
    public static void PrintDirect(IReadOnlyList<AgingRow> rows, DateTime? asOfDate) =>
        PrintAgeAnalysis("Supplier Age Analysis", "supplier", Columns, rows, asOfDate,
            r => r.Name, r => r.Total,
            r => r.Current, r => r.Days30, r => r.Days60, r => r.Days90Plus, r => r.Total);
}
