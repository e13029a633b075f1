/*
 * Lays out a budget-vs-actual result as printable items and sends them to the shared tabular
 * printer. There are three sections (income, expenses, drawings), each with its account rows, a
 * total and a spacer, followed by a net line. The header line shows the financial year, the period
 * range, the local dates and the budget name, and a confirmation question goes with the print.
 */
using System.Collections.Generic;
using RetailERP.Application.UseCases.Accounting;
using static RetailERP.Presentation.BackOffice.Printing.TabularReportPrinter;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>Direct-to-printer output for the budget vs actual report.</summary>
public static class BudgetVsActualPrinter
{
    private static readonly Column[] Columns =
    [
        new("Code", 70),
        new("Account", 247.7),
        new("Budget", 95, RightAligned: true),
        new("Actual", 95, RightAligned: true),
        new("Variance", 95, RightAligned: true),
        new("Var %", 95, RightAligned: true),
    ];

    public static void PrintDirect(GetBudgetVsActual.Result result)
    {
        var items = new List<PrintItem>();

        // This local function appends to the shared items list, so the sections print in the order
        // they are called. Section totals carry only the budget and actual figures, with no
        // variance.
        void AddSection(string label, IReadOnlyList<GetBudgetVsActual.Row> rows,
            string totalLabel, decimal totalBudget, decimal totalActual)
        {
            items.Add(Section(label));
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                items.Add(Row(i,
                    r.AccountCode,
                    r.AccountName,
                    r.Budget.ToString("N2"),
                    r.Actual.ToString("N2"),
                    r.Variance.ToString("N2"),
                    r.VariancePercent?.ToString("N1") ?? ""));
            }
            items.Add(Total(totalLabel, "", totalBudget.ToString("N2"), totalActual.ToString("N2")));
            items.Add(Spacer());
        }

        AddSection("INCOME", result.IncomeRows, "Total Income",
            result.TotalBudgetIncome, result.TotalActualIncome);
        AddSection("EXPENSES", result.ExpenseRows, "Total Expenses",
            result.TotalBudgetExpense, result.TotalActualExpense);
        AddSection("DRAWINGS", result.DrawingsRows, "Total Drawings",
            result.TotalBudgetDrawings, result.TotalActualDrawings);

        // The net line leaves drawings out. For example, a budget income of 1000 and a budget
        // expense of 600 give a budget net of 400, whatever the drawings are.
        items.Add(Total("NET (Income − Expenses)", "",
            (result.TotalBudgetIncome - result.TotalBudgetExpense).ToString("N2"),
            (result.TotalActualIncome - result.TotalActualExpense).ToString("N2")));

        Print("Budget vs Actual",
            $"FY {result.FinancialYear} · P{result.FromPeriod:00}–P{result.ToPeriod:00} · " +
            $"{result.FromLocalDate:dd MMM yyyy} – {result.ToLocalDate:dd MMM yyyy} · {result.BudgetName}",
            $"Send Budget vs Actual (FY {result.FinancialYear}) to printer?",
            Columns, items);
    }
}
