/*
 * Prints the owner drawings profiles through the shared tabular report printer. It adds one row
 * item per profile, flagged Inactive when the profile is not active, and then one total item. It
 * passes these to Print with the columns, a title, an as-at line and a prompt string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static RetailERP.Presentation.BackOffice.Printing.TabularReportPrinter;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>Direct-to-printer output for the owner drawings profiles.</summary>
public static class OwnerDrawingsPrinter
{
    public sealed record DrawingProfile(
        string  OwnerLabel,
        decimal MonthlyAmount,
        string  DebitAccountCode,
        string  CreditAccountCode,
        bool    IsActive);

    private static readonly Column[] Columns =
    [
        new("Owner", 247.7),
        new("Monthly Amount", 120, RightAligned: true),
        new("Debit Account", 130),
        new("Credit Account", 130),
        new("Active", 70),
    ];

    public static void PrintDirect(IReadOnlyList<DrawingProfile> profiles)
    {
        var items = new List<PrintItem>();
        for (int i = 0; i < profiles.Count; i++)
        {
            var p = profiles[i];
            items.Add(Row(i,
                p.OwnerLabel,
                p.MonthlyAmount.ToString("N2"),
                p.DebitAccountCode,
                p.CreditAccountCode,
                p.IsActive ? "Yes" : "No") with { Inactive = !p.IsActive });
        }

        // Only active profiles add to the monthly sum, while the count covers all profiles. For
        // example, three profiles with two active at 1000 and 500 give the label TOTAL: 3
        // profile(s) — 2 active and the sum 1,500.00.
        var active = profiles.Where(p => p.IsActive).ToList();
        items.Add(Total(
            $"TOTAL: {profiles.Count} profile(s)  —  {active.Count} active",
            active.Sum(p => p.MonthlyAmount).ToString("N2")));

        // The as-at line shows the local current date as the day, the full month name and the
        // year.
        Print("Owner Drawings Profiles",
            $"As at {DateTime.Today:dd MMMM yyyy}",
            $"Send Owner Drawings Profiles to printer?  ({profiles.Count} profile(s))",
            Columns, items);
    }
}
