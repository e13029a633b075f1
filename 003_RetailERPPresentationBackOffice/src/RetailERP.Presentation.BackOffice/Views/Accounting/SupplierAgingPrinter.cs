using System;
using System.Collections.Generic;
using System.Linq;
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

    private static readonly Column[] Columns =
    [
        new("Supplier", 247.7),
        new("Current", 90, RightAligned: true),
        new("30 Days", 90, RightAligned: true),
        new("60 Days", 90, RightAligned: true),
        new("90+ Days", 90, RightAligned: true),
        new("Total", 90, RightAligned: true),
    ];

    public static void PrintDirect(IReadOnlyList<AgingRow> rows, DateTime? asOfDate)
    {
        var sorted = rows.OrderByDescending(r => r.Total).ToList();
        var items = new List<PrintItem>();
        for (int i = 0; i < sorted.Count; i++)
        {
            var r = sorted[i];
            items.Add(Row(i,
                r.Name,
                r.Current.ToString("N2"),
                r.Days30.ToString("N2"),
                r.Days60.ToString("N2"),
                r.Days90Plus.ToString("N2"),
                r.Total.ToString("N2")));
        }

        items.Add(Total(
            $"TOTAL: {rows.Count} supplier(s)",
            rows.Sum(r => r.Current).ToString("N2"),
            rows.Sum(r => r.Days30).ToString("N2"),
            rows.Sum(r => r.Days60).ToString("N2"),
            rows.Sum(r => r.Days90Plus).ToString("N2"),
            rows.Sum(r => r.Total).ToString("N2")));

        Print("Supplier Age Analysis",
            $"As at {asOfDate ?? DateTime.Today:dd MMMM yyyy}",
            $"Send Supplier Age Analysis to printer?  ({rows.Count} supplier(s))",
            Columns, items);
    }
}
