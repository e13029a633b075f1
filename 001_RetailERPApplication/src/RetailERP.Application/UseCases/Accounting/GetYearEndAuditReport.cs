/*
 * Builds a year-end audit summary for the financial year just closed, and only while the system
 * sits in Period 1 of the next year. It reads the current period from the repository, takes the
 * closing year as one less, and checks that account 3200 exists. Profit-and-loss figures come from
 * the closing year's own movements through AccountingCarryForwardJournal, and balance-sheet
 * figures come from that year's trial balance. Each group is filtered by account-code range,
 * sorted by code, totalled and returned in a Result with a summary message.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class GetYearEndAuditReport
{
    /// <summary>
    /// Only this account's name is read from the chart of accounts; the code itself is echoed back
    /// in the Result.
    /// </summary>
    private const string RetainedEarningsAccountCode = "3200";

    private readonly IAccountingRepository _accounting;

    public GetYearEndAuditReport(IAccountingRepository accounting)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
    }

    public async Task<Result> ExecuteAsync(
        CancellationToken cancellationToken = default)
    {
        var currentPeriod = await _accounting.GetCurrentFinancialPeriodAsync(cancellationToken);
        if (currentPeriod is null)
        {
            throw new InvalidOperationException(
                "No active financial period was found. Year-end audit report cannot be produced.");
        }

        if (!currentPeriod.IsCurrent)
        {
            throw new InvalidOperationException(
                "The resolved financial period is not marked as current. Year-end audit report cannot be produced.");
        }

        // The closing year is inferred as FinancialYear minus one, so any period other than 1 is
        // rejected; for example, FinancialYear 8, Period 1 gives closing year 7.
        if (currentPeriod.PeriodNumber != 1)
        {
            throw new InvalidOperationException(
                $"Year-end audit report can only be prepared when the system is in Period 1 of the opening year. Current period is Period {currentPeriod.PeriodNumber}.");
        }

        var openingFinancialYear =
            currentPeriod.FinancialYear;

        var closingFinancialYear =
            openingFinancialYear - 1;

        // Catches an opening year of 1 or lower, which would infer a closing year of 0 or less.
        if (closingFinancialYear <= 0)
        {
            throw new InvalidOperationException(
                "The inferred closing financial year is invalid. Year-end audit report cannot be produced.");
        }

        var retainedEarningsAccount = await _accounting.GetAccountByCodeAsync(
            RetainedEarningsAccountCode,
            cancellationToken);

        if (retainedEarningsAccount is null)
        {
            throw new InvalidOperationException(
                "Retained earnings account 3200 was not found in the Chart of Accounts.");
        }

        // The trial balance feeds only the balance-sheet list; P&L lines are taken from the
        // movement query below.
        var trialBalance = await _accounting.GetTrialBalanceForFinancialYearAsync(
            closingFinancialYear,
            cancellationToken);

        // The year's own profit and loss, whether or not its closing journal is posted.
        var profitAndLossAccounts = (await AccountingCarryForwardJournal.GetOwnMovementsForFinancialYearAsync(
                _accounting,
                closingFinancialYear,
                cancellationToken))
            .Where(IsProfitAndLossAccount)
            .OrderBy(
                x => x.AccountCode,
                StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Account 3200 falls within 1000–3999, so retained earnings appears here when the trial
        // balance has a line for it.
        var balanceSheetAccounts = trialBalance
            .Where(IsBalanceSheetAccount)
            .OrderBy(
                x => x.AccountCode,
                StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Credit minus debit, so a positive total means credits exceed debits; for example, Credit
        // 500 and Debit 300 give 200.
        var profitAndLossNetMovement = profitAndLossAccounts
            .Sum(x => x.Credit - x.Debit);

        var profitAndLossTotalDebit = profitAndLossAccounts
            .Sum(x => x.Debit);

        var profitAndLossTotalCredit = profitAndLossAccounts
            .Sum(x => x.Credit);

        var balanceSheetTotalDebit = balanceSheetAccounts
            .Sum(x => x.Debit);

        var balanceSheetTotalCredit = balanceSheetAccounts
            .Sum(x => x.Credit);

        return new Result(
            ClosingFinancialYear: closingFinancialYear,
            OpeningFinancialYear: openingFinancialYear,
            RetainedEarningsAccountCode: RetainedEarningsAccountCode,
            RetainedEarningsAccountName: retainedEarningsAccount.Name,
            ProfitAndLossNetMovement: profitAndLossNetMovement,
            ProfitAndLossAccountCount: profitAndLossAccounts.Count,
            BalanceSheetAccountCount: balanceSheetAccounts.Count,
            ProfitAndLossTotalDebit: profitAndLossTotalDebit,
            ProfitAndLossTotalCredit: profitAndLossTotalCredit,
            BalanceSheetTotalDebit: balanceSheetTotalDebit,
            BalanceSheetTotalCredit: balanceSheetTotalCredit,
            ProfitAndLossAccounts: profitAndLossAccounts,
            BalanceSheetAccounts: balanceSheetAccounts,
            CurrentPeriod: currentPeriod,
            Message:
                $"Year-end audit report prepared for closing financial year {closingFinancialYear}. " +
                $"Opening financial year is {openingFinancialYear}. " +
                $"P&L accounts: {profitAndLossAccounts.Count}. " +
                $"Balance sheet accounts: {balanceSheetAccounts.Count}. " +
                $"Net profit/loss movement to retained earnings: {profitAndLossNetMovement:N2}.");
    }

    /// <summary>
    /// Codes outside 4000–6999 and 1000–3999, including 0 and anything from 7000 up, fall into
    /// neither list and are left out of every total.
    /// </summary>
    private static bool IsProfitAndLossAccount(
        AccountBalanceDto balance)
    {
        var code = NormalizeAccountCode(balance.AccountCode);

        return code >= 4000 && code <= 6999;
    }

    private static bool IsBalanceSheetAccount(
        AccountBalanceDto balance)
    {
        var code = NormalizeAccountCode(balance.AccountCode);

        return code >= 1000 && code <= 3999;
    }

    /// <summary>
    /// Strips every non-digit and parses what is left, so "4-100" becomes 4100 and "A12" becomes
    /// 12. Null, blank or digit-free codes, and digit strings too large for int, give 0.
    /// </summary>
    private static int NormalizeAccountCode(
        string accountCode)
    {
        if (string.IsNullOrWhiteSpace(accountCode))
        {
            return 0;
        }

        var digitsOnly = new string(
            accountCode
                .Where(char.IsDigit)
                .ToArray());

        return !int.TryParse(
                digitsOnly,
                out var parsed)
            ? 0
            : parsed;
    }

    /// <summary>
    /// The two counts equal the lengths of the two lists, and each debit or credit total is the sum
    /// over its list. ProfitAndLossNetMovement equals ProfitAndLossTotalCredit minus
    /// ProfitAndLossTotalDebit.
    /// </summary>
    public sealed record Result(
        int ClosingFinancialYear,
        int OpeningFinancialYear,
        string RetainedEarningsAccountCode,
        string RetainedEarningsAccountName,
        decimal ProfitAndLossNetMovement,
        int ProfitAndLossAccountCount,
        int BalanceSheetAccountCount,
        decimal ProfitAndLossTotalDebit,
        decimal ProfitAndLossTotalCredit,
        decimal BalanceSheetTotalDebit,
        decimal BalanceSheetTotalCredit,
        IReadOnlyList<AccountBalanceDto> ProfitAndLossAccounts,
        IReadOnlyList<AccountBalanceDto> BalanceSheetAccounts,
        FinancialPeriodDto CurrentPeriod,
        string Message);
}
