/*
 * Builds a budget worksheet for one financial year. It loads the profit-and-loss accounts and that
 * year's budget header, indexes the header's lines by account and period, then emits one row per
 * account, ordered by code ignoring case, with twelve period amounts and a year total. With no
 * header, every amount is zero and the result carries a null header id, a generated name and
 * "Draft" status.
 */
using RetailERP.Application.Abstractions.Persistence;
using System.Linq;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class GetBudgetWorksheet
{
    private readonly IBudgetRepository _budgets;

    public GetBudgetWorksheet(IBudgetRepository budgets)
    {
        _budgets = budgets ?? throw new ArgumentNullException(nameof(budgets));
    }

    public async Task<Result> ExecuteAsync(int financialYear, CancellationToken cancellationToken = default)
    {
        if (financialYear <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(financialYear));
        }

        var accounts = await _budgets.GetProfitAndLossAccountsAsync(cancellationToken).ConfigureAwait(false);
        var header = await _budgets.GetHeaderByYearAsync(financialYear, cancellationToken).ConfigureAwait(false);

        // If two lines share an account and period, the later one overwrites the earlier.
        var amounts = new Dictionary<(Guid AccountId, int Period), decimal>();
        if (header is not null)
        {
            foreach (var line in await _budgets.GetLinesAsync(header.Id, cancellationToken).ConfigureAwait(false))
            {
                amounts[(line.AccountId, line.PeriodNumber)] = line.Amount;
            }
        }

        var rows = new List<Row>();
        foreach (var account in accounts.OrderBy(a => a.Code, StringComparer.OrdinalIgnoreCase))
        {
            var cells = new List<PeriodCell>(12);
            decimal yearTotal = 0m;
            // Only periods 1 to 12 are read, so lines with any other period number never reach a
            // row.
            for (var period = 1; period <= 12; period++)
            {
                // A missing key leaves amount at decimal zero, so empty periods show 0 and add
                // nothing to the total.
                amounts.TryGetValue((account.Id, period), out var amount);
                cells.Add(new PeriodCell(period, amount));
                yearTotal += amount;
            }

            rows.Add(new Row(
                AccountId: account.Id,
                AccountCode: account.Code,
                AccountName: account.Name,
                IsRevenue: IsRevenueAccount(account.Code),
                Periods: cells,
                YearTotal: yearTotal));
        }

        return new Result(
            FinancialYear: financialYear,
            BudgetHeaderId: header?.Id,
            Name: header?.Name ?? $"FY{financialYear} Operating Budget",
            Status: header?.Status ?? "Draft",
            Rows: rows);
    }

    private static bool IsRevenueAccount(string accountCode)
    {
        // Non-digits are stripped, so "4-100" becomes 4100 and counts as revenue. An empty result
        // or a value too large for int fails TryParse and gives false.
        var digits = new string((accountCode ?? string.Empty).Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var n) && n >= 4000 && n <= 4999;
    }

    public sealed record PeriodCell(int PeriodNumber, decimal Amount);

    public sealed record Row(
        Guid AccountId,
        string AccountCode,
        string AccountName,
        bool IsRevenue,
        IReadOnlyList<PeriodCell> Periods,
        decimal YearTotal);

    public sealed record Result(
        int FinancialYear,
        Guid? BudgetHeaderId,
        string Name,
        string Status,
        IReadOnlyList<Row> Rows);
}
