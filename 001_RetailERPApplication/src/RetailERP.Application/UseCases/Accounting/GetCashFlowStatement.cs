/*
 * Builds an indirect-method cash flow statement for one financial year from the account movements
 * returned by AccountingCarryForwardJournal.GetOwnMovementsForFinancialYearAsync. Every figure is
 * a sum of credit minus debit over the accounts whose numeric code falls in a fixed range.
 * Accounts 4000–6999 give the profit, and six working-capital ranges become operating adjustments.
 * Accounts 1500–1599 form investing and 3000–3199 form financing. Each subtotal is rounded to two
 * places, and the net change in cash is the sum of the three section totals.
 */
namespace RetailERP.Application.UseCases.Accounting;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;

/// <summary>
///  Use case: GetCashFlowStatement
/// </summary>
public sealed class GetCashFlowStatement
{
    private readonly IAccountingRepository _accounting;

    public GetCashFlowStatement(IAccountingRepository accounting)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
    }

    /// <summary>
    /// Produces a cash flow statement for the given financial year using the indirect method.
    /// Starts from the net profit, adjusts for working capital changes, then adds the
    /// investing and financing movements to derive the net change in cash.
    /// </summary>
    public async Task<Result> ExecuteAsync(int financialYear, CancellationToken cancellationToken = default)
    {
        // A zero or negative year is rejected before the repository is touched.
        if (financialYear <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(financialYear));
        }

        var balances = await AccountingCarryForwardJournal.GetOwnMovementsForFinancialYearAsync(_accounting, financialYear, cancellationToken)
            .ConfigureAwait(false);

        // Profit or Loss = Revenue (4000-4999) - Expenses (5000-6999)
        var netProfitOrLoss = balances
            .Where(x => IsPnlAccount(x.AccountCode))
            .Select(x => x.Credit - x.Debit)
            .Sum();
        // Rounding happens once after summing all accounts, so per-account fractions are not
        // rounded away individually.
        netProfitOrLoss = Math.Round(netProfitOrLoss, 2);

        // Operating activities (Indirect Method)
        var operatingAdjustments = new List<LineItem>();

        // Adjustments use the same credit-minus-debit sign as profit: if debtors are debited 500
        // and credited 200 in the year, the movement is -300, and cash from operations falls by
        // 300.
        var receivablesMovement = balances
            .Where(x => IsInRange(x.AccountCode, 1200, 1299))
            .Select(x => x.Credit - x.Debit)
            .Sum();
        // A range with no net movement adds no line, so the lists hold only lines with a nonzero
        // amount; the zero test uses the unrounded sum.
        if (receivablesMovement != 0) operatingAdjustments.Add(new LineItem("Movement in Trade Debtors", Math.Round(receivablesMovement, 2)));

        var inventoryMovement = balances
            .Where(x => IsInRange(x.AccountCode, 1300, 1399))
            .Select(x => x.Credit - x.Debit)
            .Sum();
        if (inventoryMovement != 0) operatingAdjustments.Add(new LineItem("Movement in Inventory", Math.Round(inventoryMovement, 2)));

        var vatInputMovement = balances
            .Where(x => IsInRange(x.AccountCode, 1400, 1499))
            .Select(x => x.Credit - x.Debit)
            .Sum();
        if (vatInputMovement != 0) operatingAdjustments.Add(new LineItem("Movement in VAT Input", Math.Round(vatInputMovement, 2)));

        var tradeCreditorsMovement = balances
            .Where(x => IsInRange(x.AccountCode, 2100, 2199))
            .Select(x => x.Credit - x.Debit)
            .Sum();
        if (tradeCreditorsMovement != 0) operatingAdjustments.Add(new LineItem("Movement in Trade Creditors", Math.Round(tradeCreditorsMovement, 2)));

        var vatOutputMovement = balances
            .Where(x => IsInRange(x.AccountCode, 2200, 2299))
            .Select(x => x.Credit - x.Debit)
            .Sum();
        if (vatOutputMovement != 0) operatingAdjustments.Add(new LineItem("Movement in VAT Output", Math.Round(vatOutputMovement, 2)));

        var payrollLiabilitiesMovement = balances
            .Where(x => IsInRange(x.AccountCode, 2300, 2399))
            .Select(x => x.Credit - x.Debit)
            .Sum();
        if (payrollLiabilitiesMovement != 0) operatingAdjustments.Add(new LineItem("Movement in Payroll Liabilities", Math.Round(payrollLiabilitiesMovement, 2)));

        // Operating cash is computed from the rounded line amounts: for example, a profit of
        // 1000.00 with adjustments of -300.00 and 150.00 gives 850.00.
        var netCashFromOperations = Math.Round(netProfitOrLoss + operatingAdjustments.Sum(x => x.Amount), 2);

        // Investing activities
        var investingActivities = new List<LineItem>();
        var fixedAssetsMovement = balances
            .Where(x => IsInRange(x.AccountCode, 1500, 1599))
            .Select(x => x.Credit - x.Debit)
            .Sum();
        if (fixedAssetsMovement != 0) investingActivities.Add(new LineItem("Movement in Fixed Assets", Math.Round(fixedAssetsMovement, 2)));

        // With no fixed-asset movement the list stays empty and the total is 0.
        var netCashFromInvesting = Math.Round(investingActivities.Sum(x => x.Amount), 2);

        // Financing activities
        var financingActivities = new List<LineItem>();
        var equityMovement = balances
            .Where(x => IsInRange(x.AccountCode, 3000, 3199))
            .Select(x => x.Credit - x.Debit)
            .Sum();
        if (equityMovement != 0) financingActivities.Add(new LineItem("Movement in Owner's Equity", Math.Round(equityMovement, 2)));

        var netCashFromFinancing = Math.Round(financingActivities.Sum(x => x.Amount), 2);

        // Adding the three already-rounded section totals keeps the statement internally
        // consistent, so the net change always equals the sum of its displayed sections.
        var netChangeInCash = Math.Round(netCashFromOperations + netCashFromInvesting + netCashFromFinancing, 2);

        return new Result(
            financialYear,
            netProfitOrLoss,
            operatingAdjustments,
            netCashFromOperations,
            investingActivities,
            netCashFromInvesting,
            financingActivities,
            netCashFromFinancing,
            netChangeInCash);
    }

    private static bool IsPnlAccount(string code) => IsInRange(code, 4000, 6999);

    /// <summary>
    /// Every non-digit character is stripped before parsing, so "ACC1250" matches 1250, while
    /// "1200-01" becomes 120001 and falls outside 1200–1299.
    /// </summary>
    private static bool IsInRange(string code, int from, int to)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return false;
        }

        var digits = new string(code.Where(char.IsDigit).ToArray());
        // Null or blank codes are treated as outside every range. So are codes with no digits, and
        // codes whose digits overflow an int, because TryParse fails on them.
        return int.TryParse(digits, out var n) && n >= from && n <= to;
    }

    public sealed record LineItem(string Description, decimal Amount);

    public sealed record Result(
        int FinancialYear,
        decimal NetProfitOrLoss,
        IReadOnlyList<LineItem> OperatingAdjustments,
        decimal NetCashFromOperations,
        IReadOnlyList<LineItem> InvestingActivities,
        decimal NetCashFromInvesting,
        IReadOnlyList<LineItem> FinancingActivities,
        decimal NetCashFromFinancing,
        decimal NetChangeInCash);
}
