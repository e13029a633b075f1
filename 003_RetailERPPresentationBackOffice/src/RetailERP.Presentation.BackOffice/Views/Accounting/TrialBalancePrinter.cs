/*
 * Turns a trial-balance result into printable rows, one per account, then a total line, plus a
 * warning line when the result reports an imbalance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RetailERP.Application.UseCases.Accounting;
using static RetailERP.Presentation.BackOffice.Printing.TabularReportPrinter;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>Direct-to-printer output for the trial balance.</summary>
public static class TrialBalancePrinter
{
    /// <summary>
    /// Widths add up to the content width: 70 + 267.7 + 4 × 90 = 697.7.
    /// </summary>
    private static readonly Column[] Columns =
    [
        new("Code", 70),
        new("Account", 267.7),
        new("Debit", 90, RightAligned: true),
        new("Credit", 90, RightAligned: true),
        new("Bal Dr", 90, RightAligned: true),
        new("Bal Cr", 90, RightAligned: true),
    ];

    public static void PrintDirect(GetTrialBalance.Result result, DateTime? fromDate, DateTime? toDate)
    {
        var items = new List<PrintItem>();
        for (int i = 0; i < result.Rows.Count; i++)
        {
            var r = result.Rows[i];
            items.Add(Row(i,
                r.AccountCode,
                r.AccountName,
                r.TotalDebit.ToString("N2"),
                r.TotalCredit.ToString("N2"),
                r.BalanceDebit.ToString("N2"),
                r.BalanceCredit.ToString("N2")));
        }

        // "TOTAL" runs on over the empty Account cell. The balance columns get no cells, so they
        // stay blank on this line.
        items.Add(Total("TOTAL", "",
            result.TotalDebit.ToString("N2"),
            result.TotalCredit.ToString("N2")));

        // Any non-zero imbalance adds a gap and a one-cell total row; with every later cell
        // missing, its text can span all six columns.
        if (result.Imbalance != 0)
        {
            items.Add(Spacer());
            items.Add(Total($"WARNING: Trial Balance Imbalance = {result.Imbalance:N2}"));
        }

        Print("Trial Balance",
            PeriodText(fromDate, toDate),
            $"Send Trial Balance to printer?  ({result.Rows.Count} account(s))",
            Columns, items);
    }
}
