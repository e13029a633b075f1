/*
 * Computes one financial year's income statement. It loads per-account debit and credit rows for
 * that year and keeps only accounts whose digit-only code falls in the revenue or expense range.
 * Each kept row is netted on its normal side. Each section is sorted by the code text and summed.
 * Net profit is total revenue minus total expenses, and it is negative for a loss.
 */
using System.Linq;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// Builds an income statement from the trial balance for the financial year
/// requested by the caller. Revenue accounts are 4000–4999 and expense accounts
/// are 5000–6999.
/// </summary>
public sealed class GetIncomeStatement
{
    private readonly IAccountingRepository _accounting;

    public GetIncomeStatement(IAccountingRepository accounting)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
    }

    public async Task<Result> ExecuteAsync(int financialYear, CancellationToken cancellationToken = default)
    {
        // A zero or negative year is rejected before any repository call is made.
        if (financialYear <= 0)
            throw new ArgumentOutOfRangeException(nameof(financialYear));

        // Each row carries AccountCode, AccountName, Debit and Credit. Accounts in neither range,
        // including any whose code normalizes to 0, are dropped by the filters below, and both
        // sections sort by the raw code text rather than the parsed number.
        var balances = await AccountingCarryForwardJournal.GetOwnMovementsForFinancialYearAsync(_accounting, financialYear, cancellationToken).ConfigureAwait(false);

        // Revenue section (4000–4999): net = credit − debit
        var revenueRows = balances
            .Where(x => IsRevenueAccount(x.AccountCode))
            .OrderBy(x => x.AccountCode, StringComparer.OrdinalIgnoreCase)
            .Select(x =>
            {
                var net = x.Credit - x.Debit; // Revenue is credit-normal: income = credit − debit
                return new Row(x.AccountCode, x.AccountName, x.Debit, x.Credit, net);
            })
            .ToList();

        // Expense section (5000–6999): debit balance = debit − credit
        var expenseRows = balances
            .Where(x => IsExpenseAccount(x.AccountCode))
            .OrderBy(x => x.AccountCode, StringComparer.OrdinalIgnoreCase)
            .Select(x =>
            {
                var net = x.Debit - x.Credit; // Expense is debit-normal: cost = debit − credit
                return new Row(x.AccountCode, x.AccountName, x.Debit, x.Credit, net);
            })
            .ToList();

        // Example: revenue nets 1,000 and expenses net 1,200, so net profit is −200. A revenue
        // account with more debit than credit adds a negative amount to its total.
        var totalRevenue = revenueRows.Sum(x => x.NetAmount);
        var totalExpenses = expenseRows.Sum(x => x.NetAmount);
        var netProfit = totalRevenue - totalExpenses;

        return new Result(financialYear, totalRevenue, totalExpenses, netProfit, revenueRows, expenseRows);
    }

    private static bool IsRevenueAccount(string accountCode)
    {
        var code = NormalizeAccountCode(accountCode);
        return code >= 4000 && code <= 4999;
    }

    private static bool IsExpenseAccount(string accountCode)
    {
        var code = NormalizeAccountCode(accountCode);
        return code >= 5000 && code <= 6999;
    }

    /// <summary>
    /// The result is 0 for null, blank, digit-free or too-long codes, because TryParse fails on an
    /// empty or overflowing string, and 0 lies outside both ranges.
    /// </summary>
    private static int NormalizeAccountCode(string accountCode)
    {
        if (string.IsNullOrWhiteSpace(accountCode))
            return 0;

        // Non-digit characters are removed before parsing, so "AC-5200" becomes 5200 and counts as
        // an expense, and "4.100" becomes 4100 and counts as revenue.
        var digits = new string(accountCode.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var parsed) ? parsed : 0;
    }

    /// <summary>Represents one account line on the income statement.</summary>
    public sealed record Row(
        string AccountCode,
        string AccountName,
        decimal Debit,
        decimal Credit,
        decimal NetAmount);

    /// <summary>Income statement for a specific financial year.</summary>
    public sealed record Result(
        int FinancialYear,
        decimal TotalRevenue,
        decimal TotalExpenses,
        decimal NetProfitOrLoss,
        IReadOnlyList<Row> RevenueRows,
        IReadOnlyList<Row> ExpenseRows);
}
