/*
 * Builds a budget-versus-actual report for a range of periods within one financial year. Budget
 * lines for the chosen periods are summed per account, and the same periods are turned into a date
 * window. Journal debit and credit totals for that window are read, and the lines of any year-end
 * journals inside it are subtracted. Each account returned as profit-and-loss is classed by its
 * code as revenue (4000–4999), drawings or director's loan (3300–3399), or expense. Rows whose
 * budget or actual is nonzero fill three lists, and their sums become the totals in the Result.
 */
using RetailERP.Application.Abstractions.Persistence;

namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// Compares the monthly budget with posted journals (date-filtered) for each P&amp;L and drawings account.
/// Budget columns sum <see cref="BudgetLineAmountDto"/> rows for the selected period range. Actual amounts use
/// <see cref="IAccountingRepository.GetAccountJournalTotalsByDateRangeAsync"/> for the resolved calendar window.
/// </summary>
public sealed class GetBudgetVsActual
{
    private readonly IBudgetRepository _budgets;
    private readonly IAccountingRepository _accounting;
    private readonly ResolveFinancialPeriodDateRange _resolvePeriodRange;

    public GetBudgetVsActual(
        IBudgetRepository budgets,
        IAccountingRepository accounting,
        ResolveFinancialPeriodDateRange resolvePeriodRange)
    {
        _budgets = budgets ?? throw new ArgumentNullException(nameof(budgets));
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _resolvePeriodRange = resolvePeriodRange ?? throw new ArgumentNullException(nameof(resolvePeriodRange));
    }

    public async Task<Result> ExecuteAsync(
        int financialYear,
        int fromPeriod,
        int toPeriod,
        CancellationToken cancellationToken = default)
    {
        if (financialYear <= 0) throw new ArgumentOutOfRangeException(nameof(financialYear));
        if (fromPeriod is < 1 or > 12) throw new ArgumentOutOfRangeException(nameof(fromPeriod));
        if (toPeriod is < 1 or > 12) throw new ArgumentOutOfRangeException(nameof(toPeriod));

        // A reversed range is swapped rather than rejected, so periods 9 to 3 report as 3 to 9,
        // and the Result carries the swapped values.
        if (fromPeriod > toPeriod)
            (fromPeriod, toPeriod) = (toPeriod, fromPeriod);

        var header = await _budgets.GetHeaderByYearAsync(financialYear, cancellationToken).ConfigureAwait(false)
                     ?? throw new InvalidOperationException($"No budget found for FY {financialYear}. Enter a monthly budget first.");

        var lines = await _budgets.GetLinesAsync(header.Id, cancellationToken).ConfigureAwait(false);
        // Lines outside the range are dropped before grouping, so an account's per-period lines
        // add up; 100 in period 1 and 150 in period 2 give 250 for periods 1–2.
        var budgetByAccount = lines
            .Where(x => x.PeriodNumber >= fromPeriod && x.PeriodNumber <= toPeriod)
            .GroupBy(x => x.AccountId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        // The date window comes from the same, possibly swapped, periods, so budget and actual
        // cover one span.
        var range = await _resolvePeriodRange.ExecuteAsync(financialYear, fromPeriod, toPeriod, cancellationToken).ConfigureAwait(false);
        var journalTotals = await _accounting.GetAccountJournalTotalsByDateRangeAsync(
            new DateTime?(range.FromUtc),
            new DateTime?(range.ToUtc),
            cancellationToken).ConfigureAwait(false);

        // The year's own movements, as the income statement reads them: the year-end's journals in the range are left out.
        var yearEndLines = (await AccountingCarryForwardJournal.GetYearEndJournalsAsync(_accounting, range.FromUtc, range.ToUtc, cancellationToken).ConfigureAwait(false))
            .SelectMany(j => j.Lines)
            .ToList();

        var accounts = await _budgets.GetProfitAndLossAccountsAsync(cancellationToken).ConfigureAwait(false);
        var incomeRows = new List<Row>();
        var expenseRows = new List<Row>();
        var drawingsRows = new List<Row>();

        foreach (var acc in accounts.OrderBy(a => a.Code, StringComparer.OrdinalIgnoreCase))
        {
            // An account with no budget lines in the range keeps b at 0.
            budgetByAccount.TryGetValue(acc.Id, out var b);
            journalTotals.TryGetValue(acc.Id, out var dc);
            // Net is debits minus credits with the year-end lines' own net taken back out. For
            // example, with debits of 500 and credits of 500 that include a 300 closing credit,
            // the net is 0 − (0 − 300) = 300.
            var net = dc.TotalDebit - dc.TotalCredit - yearEndLines.Where(l => l.AccountId == acc.Id).Sum(l => l.Debit - l.Credit);
            var revenue = IsRevenueAccount(acc.Code);
            var drawings = IsDrawingsOrDirectorsLoanAccount(acc.Code);
            // Revenue normally nets to a credit, so the sign is flipped: a net of −800 reports as
            // an actual of 800.
            var actual = revenue
                ? -net
                : net; // Expenses / drawings / director's loan: net debits
            // Accounts with neither budget nor activity are skipped, so they add nothing to the
            // lists or totals.
            if (b == 0 && actual == 0)
                continue;
            var variance = actual - b;
            // The percentage is null when the budget is zero, to avoid dividing by it. It is
            // rounded to one decimal, away from zero: a budget of 300 against an actual of 250
            // gives −50 / 300 × 100 = −16.67, reported as −16.7.
            decimal? variancePct = b == 0 ? null : decimal.Round(variance / b * 100m, 1, MidpointRounding.AwayFromZero);
            // Revenue is favourable at or above budget, and costs at or below it, so an exact
            // match counts as favourable.
            var favourable = revenue ? actual >= b : actual <= b;
            var row = new Row(
                AccountCode: acc.Code,
                AccountName: acc.Name,
                IsRevenue: revenue,
                Budget: b,
                Actual: actual,
                Variance: variance,
                VariancePercent: variancePct,
                IsFavourable: favourable);
            if (revenue) incomeRows.Add(row);
            else if (drawings) drawingsRows.Add(row);
            else expenseRows.Add(row);
        }

        return new Result(
            FinancialYear: financialYear,
            FromPeriod: fromPeriod,
            ToPeriod: toPeriod,
            FromLocalDate: range.FromLocalDate,
            ToLocalDate: range.ToLocalDate,
            BudgetName: header.Name,
            TotalBudgetIncome: incomeRows.Sum(x => x.Budget),
            TotalActualIncome: incomeRows.Sum(x => x.Actual),
            TotalBudgetExpense: expenseRows.Sum(x => x.Budget),
            TotalActualExpense: expenseRows.Sum(x => x.Actual),
            TotalBudgetDrawings: drawingsRows.Sum(x => x.Budget),
            TotalActualDrawings: drawingsRows.Sum(x => x.Actual),
            IncomeRows: incomeRows,
            ExpenseRows: expenseRows,
            DrawingsRows: drawingsRows);
    }

    private static bool IsRevenueAccount(string accountCode)
    {
        var n = NormalizeAccountCode(accountCode);
        return n is >= 4000 and <= 4999;
    }

    private static bool IsDrawingsOrDirectorsLoanAccount(string accountCode)
    {
        var n = NormalizeAccountCode(accountCode);
        return n is >= 3300 and <= 3399;
    }

    /// <summary>
    /// Only digits are kept, so "4-100" reads as 4100. A code with no digits, or too many to fit an
    /// int, becomes 0. That value falls in neither range, so the account is treated as an expense.
    /// </summary>
    private static int NormalizeAccountCode(string accountCode)
    {
        var digits = new string((accountCode ?? string.Empty).Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var n) ? n : 0;
    }

    public sealed record Row(
        string AccountCode,
        string AccountName,
        bool IsRevenue,
        decimal Budget,
        decimal Actual,
        decimal Variance,
        decimal? VariancePercent,
        bool IsFavourable);

    public sealed record Result(
        int FinancialYear,
        int FromPeriod,
        int ToPeriod,
        DateTime FromLocalDate,
        DateTime ToLocalDate,
        string BudgetName,
        decimal TotalBudgetIncome,
        decimal TotalActualIncome,
        decimal TotalBudgetExpense,
        decimal TotalActualExpense,
        decimal TotalBudgetDrawings,
        decimal TotalActualDrawings,
        IReadOnlyList<Row> IncomeRows,
        IReadOnlyList<Row> ExpenseRows,
        IReadOnlyList<Row> DrawingsRows);
}
