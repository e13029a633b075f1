/*
 * Builds a balance sheet for one financial year from a single fetch of that year's trial balance.
 * Each line is sorted into the asset, liability or equity group by the numeric value of its
 * account code, and each group is ordered by code and given a signed net amount. Revenue and
 * expense lines are netted into a current-year profit or loss, which joins equity as an extra row
 * when it is nonzero. Group totals and a balance check are returned in a Result.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class GetBalanceSheet
{
    private readonly IAccountingRepository _accounting;

    public GetBalanceSheet(IAccountingRepository accounting)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
    }

    public async Task<Result> ExecuteAsync(
        int financialYear,
        CancellationToken cancellationToken = default)
    {
        if (financialYear <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(financialYear));
        }

        // Pull the FY-bounded trial balance once and slice it three ways.
        var lines = await _accounting
            .GetTrialBalanceForFinancialYearAsync(financialYear, cancellationToken)
            .ConfigureAwait(false);

        // Assets are debit-normal, so net is debit minus credit: debit 500 and credit 200 give a
        // net of 300.
        var assetRows = lines
            .Where(x => IsAssetAccount(x.AccountCode))
            .OrderBy(x => x.AccountCode, StringComparer.OrdinalIgnoreCase)
            .Select(x =>
            {
                var net = x.Debit - x.Credit;
                return new Row(x.AccountCode, x.AccountName, x.Debit, x.Credit, net);
            })
            .ToList();

        // Liabilities and equity are credit-normal, so their net is credit minus debit and is
        // positive when credits exceed debits.
        var liabilityRows = lines
            .Where(x => IsLiabilityAccount(x.AccountCode))
            .OrderBy(x => x.AccountCode, StringComparer.OrdinalIgnoreCase)
            .Select(x =>
            {
                var net = x.Credit - x.Debit;
                return new Row(x.AccountCode, x.AccountName, x.Debit, x.Credit, net);
            })
            .ToList();

        var equityRows = lines
            .Where(x => IsEquityAccount(x.AccountCode))
            .OrderBy(x => x.AccountCode, StringComparer.OrdinalIgnoreCase)
            .Select(x =>
            {
                var net = x.Credit - x.Debit;
                return new Row(x.AccountCode, x.AccountName, x.Debit, x.Credit, net);
            })
            .ToList();

        // Revenue and expense codes (4000-6999) fall outside all three groups. Their net therefore
        // enters equity through this figure, which lets assets equal liabilities plus equity.
        var currentYearProfitOrLoss = CalculateCurrentYearProfitOrLoss(lines);

        // A zero result adds no row. A loss of -150 becomes Debit 150, Credit 0 and NetAmount
        // -150, which lowers total equity. A profit of 150 becomes Credit 150 instead.
        if (currentYearProfitOrLoss != 0m)
        {
            equityRows.Add(new Row(
                AccountCode: "P&L",
                AccountName: "Current Year Profit / (Loss)",
                Debit: currentYearProfitOrLoss < 0m ? Math.Abs(currentYearProfitOrLoss) : 0m,
                Credit: currentYearProfitOrLoss > 0m ? currentYearProfitOrLoss : 0m,
                NetAmount: currentYearProfitOrLoss));
        }

        var totalAssets = assetRows.Sum(x => x.NetAmount);
        var totalLiabilities = liabilityRows.Sum(x => x.NetAmount);
        var totalEquity = equityRows.Sum(x => x.NetAmount);
        // Zero when the sheet balances. A positive value is the amount by which assets exceed
        // liabilities plus equity.
        var check = totalAssets - (totalLiabilities + totalEquity);

        return new Result(
            FinancialYear: financialYear,
            TotalAssets: totalAssets,
            TotalLiabilities: totalLiabilities,
            TotalEquity: totalEquity,
            BalanceCheck: check,
            AssetRows: assetRows,
            LiabilityRows: liabilityRows,
            EquityRows: equityRows);
    }

    /// <summary>
    /// All range checks work on the digit-only code. A code normalized to 0, or one at 7000 or
    /// above, matches no range and is left out of both the sheet and the profit.
    /// </summary>
    private static bool IsAssetAccount(string accountCode)
    {
        var numeric = NormalizeAccountCode(accountCode);
        return numeric >= 1000 && numeric <= 1999;
    }

    private static bool IsLiabilityAccount(string accountCode)
    {
        var numeric = NormalizeAccountCode(accountCode);
        return numeric >= 2000 && numeric <= 2999;
    }

    private static bool IsEquityAccount(string accountCode)
    {
        var numeric = NormalizeAccountCode(accountCode);
        return numeric >= 3000 && numeric <= 3999;
    }

    /// <summary>
    /// Revenue is credit minus debit and expenses are debit minus credit. Revenue of 1000 and
    /// expenses of 800 therefore give a profit of 200.
    /// </summary>
    private static decimal CalculateCurrentYearProfitOrLoss(
        IReadOnlyList<AccountBalanceDto> trialBalance)
    {
        var revenue = trialBalance
            .Where(x => IsRevenueAccount(x.AccountCode))
            .Sum(x => x.Credit - x.Debit);

        var expenses = trialBalance
            .Where(x => IsExpenseAccount(x.AccountCode))
            .Sum(x => x.Debit - x.Credit);

        return revenue - expenses;
    }

    private static bool IsRevenueAccount(string accountCode)
    {
        var numeric = NormalizeAccountCode(accountCode);
        return numeric >= 4000 && numeric <= 4999;
    }

    /// <summary>
    /// The expense range covers two thousand-blocks, 5000 through 6999.
    /// </summary>
    private static bool IsExpenseAccount(string accountCode)
    {
        var numeric = NormalizeAccountCode(accountCode);
        return numeric >= 5000 && numeric <= 6999;
    }

    /// <summary>
    /// Removes every non-digit character and parses what is left, so "AC-1100" gives 1100. Null,
    /// blank or digit-free input returns 0, as does a digit run too long for int.
    /// </summary>
    private static int NormalizeAccountCode(string accountCode)
    {
        if (string.IsNullOrWhiteSpace(accountCode))
        {
            return 0;
        }

        var digits = new string(accountCode.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var value) ? value : 0;
    }

    /// <summary>
    /// Keeps the raw debit and credit next to the net amount, which is signed by the group's normal
    /// side.
    /// </summary>
    public sealed record Row(
        string AccountCode,
        string AccountName,
        decimal Debit,
        decimal Credit,
        decimal NetAmount);

    /// <summary>
    /// BalanceCheck is assets minus the sum of liabilities and equity, with equity including any
    /// profit-or-loss row.
    /// </summary>
    public sealed record Result(
        int FinancialYear,
        decimal TotalAssets,
        decimal TotalLiabilities,
        decimal TotalEquity,
        decimal BalanceCheck,
        IReadOnlyList<Row> AssetRows,
        IReadOnlyList<Row> LiabilityRows,
        IReadOnlyList<Row> EquityRows);
}
