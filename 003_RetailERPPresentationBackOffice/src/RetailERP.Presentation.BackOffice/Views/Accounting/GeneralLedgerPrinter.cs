/*
 * Prints general-ledger lines through TabularReportPrinter: one striped row per GlRow, then a
 * total line, with a subtitle naming the account filter and period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static RetailERP.Presentation.BackOffice.Printing.TabularReportPrinter;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>Direct-to-printer output for the general ledger report.</summary>
public static class GeneralLedgerPrinter
{
    public sealed record GlRow(
        DateTime PostedUtc,
        string   AccountCode,
        string   Description,
        string   Reference,
        decimal  Debit,
        decimal  Credit,
        decimal  RunningBalance);

    /// <summary>
    /// Widths add up to the content width: 70 + 60 + 207.7 + 100 + 85 + 85 + 90 = 697.7.
    /// </summary>
    private static readonly Column[] Columns =
    [
        new("Date", 70),
        new("Account", 60),
        new("Description", 207.7),
        new("Reference", 100),
        new("Debit", 85, RightAligned: true),
        new("Credit", 85, RightAligned: true),
        new("Balance", 90, RightAligned: true),
    ];

    public static void PrintDirect(IReadOnlyList<GlRow> rows, string? accountCode, DateTime? fromDate, DateTime? toDate)
    {
        var items = new List<PrintItem>();
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // Posted times are converted to local time before only the date is printed, so a
            // late-evening UTC posting can show the next local day.
            items.Add(Row(i,
                r.PostedUtc.ToLocalTime().ToString("yyyy-MM-dd"),
                r.AccountCode,
                r.Description,
                r.Reference,
                r.Debit.ToString("N2"),
                r.Credit.ToString("N2"),
                r.RunningBalance.ToString("N2")));
        }

        // Only six cells are given, so the Balance column stays blank on the total line. The label
        // runs on across the three empty cells after it.
        items.Add(Total(
            $"TOTAL: {rows.Count} line(s)", "", "", "",
            rows.Sum(r => r.Debit).ToString("N2"),
            rows.Sum(r => r.Credit).ToString("N2")));

        // A blank or whitespace account code is reported as "All accounts".
        var account = string.IsNullOrWhiteSpace(accountCode) ? "All accounts" : "Account " + accountCode;
        Print("General Ledger",
            $"{account}  ·  {PeriodText(fromDate, toDate)}",
            $"Send General Ledger to printer?  ({rows.Count} line(s))",
            Columns, items);
    }
}
