using System;
using System.Collections.Generic;
using System.Linq;
using static RetailERP.Presentation.BackOffice.Printing.TabularReportPrinter;

namespace RetailERP.Presentation.BackOffice.Views.MasterData;

/// <summary>Direct-to-printer output for the Masters → Suppliers list.</summary>
public static class SupplierListPrinter
{
    public sealed record SupplierPrintRow(
        string Code,
        string DisplayName,
        string Email,
        string Phone,
        bool   IsActive);

    private static readonly Column[] Columns =
    [
        new("Code", 90),
        new("Name", 230),
        new("Email", 190),
        new("Phone", 117.7),
        new("Active", 70),
    ];

    public static void PrintDirect(IReadOnlyList<SupplierPrintRow> rows)
    {
        var items = new List<PrintItem>();
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            items.Add(Row(i, r.Code, r.DisplayName, r.Email, r.Phone, r.IsActive ? "Yes" : "No")
                with { Inactive = !r.IsActive });
        }

        items.Add(Total($"TOTAL: {rows.Count} supplier(s)  —  {rows.Count(r => r.IsActive)} active"));

        Print("Supplier List",
            $"As at {DateTime.Today:dd MMMM yyyy}",
            $"Send Supplier List to printer?  ({rows.Count} supplier(s))",
            Columns, items);
    }
}
