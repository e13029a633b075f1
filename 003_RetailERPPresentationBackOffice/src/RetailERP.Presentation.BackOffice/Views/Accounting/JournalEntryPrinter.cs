/*
 * Turns a list of journal entry rows into print items and hands them to the shared tabular report
 * printer. PrintDirect adds one row item per entry and then one total item, and passes them to
 * Print with the column layout, a title, the period text and a prompt string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static RetailERP.Presentation.BackOffice.Printing.TabularReportPrinter;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>Direct-to-printer output for the journal entries list.</summary>
public static class JournalEntryPrinter
{
    public sealed record JePrintRow(
        DateTime EntryDate,
        string   JournalNumber,
        string   Reference,
        decimal  TotalDebit,
        decimal  TotalCredit,
        int      LineCount);

    /// <summary>
    /// Six columns whose widths sum to 697.7, the same total as the owner drawings and supplier
    /// aging layouts. Each row and the total supply six cell texts in this order.
    /// </summary>
    private static readonly Column[] Columns =
    [
        new("Date", 80),
        new("Journal", 120),
        new("Reference", 237.7),
        new("Debit", 100, RightAligned: true),
        new("Credit", 100, RightAligned: true),
        new("Lines", 60, RightAligned: true),
    ];

    public static void PrintDirect(IReadOnlyList<JePrintRow> rows, DateTime? fromDate, DateTime? toDate)
    {
        var items = new List<PrintItem>();
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // ToLocalTime treats a date whose Kind is Unspecified as UTC. N2 formatting turns
            // 1234.5 into 1,234.50 under an en-US culture.
            items.Add(Row(i,
                r.EntryDate.ToLocalTime().ToString("yyyy-MM-dd"),
                r.JournalNumber,
                r.Reference,
                r.TotalDebit.ToString("N2"),
                r.TotalCredit.ToString("N2"),
                r.LineCount.ToString()));
        }

        // The sums cover every row. With no rows the label reads TOTAL: 0 journal(s), and the sums
        // print as 0.00, 0.00 and 0. The two empty strings leave the Journal and Reference cells
        // blank, so the sums sit under Debit, Credit and Lines.
        items.Add(Total(
            $"TOTAL: {rows.Count} journal(s)", "", "",
            rows.Sum(r => r.TotalDebit).ToString("N2"),
            rows.Sum(r => r.TotalCredit).ToString("N2"),
            rows.Sum(r => r.LineCount).ToString()));

        Print("Journal Entries",
            PeriodText(fromDate, toDate),
            $"Send Journal Entries to printer?  ({rows.Count} journal(s))",
            Columns, items);
    }
}
