using System;
using System.Collections.Generic;
using System.Linq;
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
                r.OwedToCustomer.ToString("N2"),
                r.Total.ToString("N2")));
        }

        items.Add(Total(
            $"TOTAL: {rows.Count} customer(s)",
            rows.Sum(r => r.Current).ToString("N2"),
            rows.Sum(r => r.Days30).ToString("N2"),
            rows.Sum(r => r.Days60).ToString("N2"),
            rows.Sum(r => r.Days90Plus).ToString("N2"),
            rows.Sum(r => r.OwedToCustomer).ToString("N2"),
            rows.Sum(r => r.Total).ToString("N2")));

        Print("Debtor Age Analysis",
            $"As at {asOfDate ?? DateTime.Today:dd MMMM yyyy}",
            $"Send Debtor Age Analysis to printer?  ({rows.Count} customer(s))",
            Columns, items);
    }
}
