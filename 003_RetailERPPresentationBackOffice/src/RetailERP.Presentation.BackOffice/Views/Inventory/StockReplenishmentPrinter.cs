/*
 * Prints stock replenishment rows through TabularReportPrinter with a total of suggested order
 * quantities. Unlike the ledger reports, both period dates are required here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static RetailERP.Presentation.BackOffice.Printing.TabularReportPrinter;

namespace RetailERP.Presentation.BackOffice.Views.Inventory
{
    /// <summary>Direct-to-printer output for the stock replenishment report.</summary>
    public static class StockReplenishmentPrinter
    {
        public sealed record PrintRow(
            string  Sku,
            string  ProductName,
            decimal CurrentStock,
            decimal SoldInPeriod,
            int     SuggestedOrder);

        /// <summary>
        /// Widths add up to the content width: 100 + 297.7 + 3 × 100 = 697.7.
        /// </summary>
        private static readonly Column[] Columns =
        [
            new("SKU", 100),
            new("Product", 297.7),
            new("Current Stock", 100, RightAligned: true),
            new("Sold in Period", 100, RightAligned: true),
            new("Suggested Order", 100, RightAligned: true),
        ];

        public static void PrintDirect(IReadOnlyList<PrintRow> rows, DateTime fromDate, DateTime toDate)
        {
            var items = new List<PrintItem>();
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // A suggestion of zero or below prints as a dash instead of a number.
                items.Add(Row(i,
                    r.Sku,
                    r.ProductName,
                    r.CurrentStock.ToString("N2"),
                    r.SoldInPeriod.ToString("N2"),
                    r.SuggestedOrder > 0 ? r.SuggestedOrder.ToString("N0") : "-"));
            }

            // Sums SuggestedOrder over every row as whole numbers. The label runs on across the
            // three empty cells, 597.7 units wide, up to the last column.
            items.Add(Total($"TOTAL: {rows.Count} item(s)", "", "", "",
                rows.Sum(r => r.SuggestedOrder).ToString("N0")));

            Print("Stock Replenishment",
                $"Sales period {fromDate:dd MMM yyyy} to {toDate:dd MMM yyyy}",
                $"Send Stock Replenishment to printer?  ({rows.Count} item(s))",
                Columns, items);
        }
    }
}
