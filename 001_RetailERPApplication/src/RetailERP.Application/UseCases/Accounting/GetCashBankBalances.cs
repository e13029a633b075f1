using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// Builds the Cash + Bank Balance Report for the 1100 Cash on Hand and 1110 Bank Account GL rows:
/// opening balance (net journal position before the period), total Money In (debit side of lines),
/// total Money Out (credit side), closing balance, and a sign label based on the closing balance.
/// </summary>
public sealed class GetCashBankBalances
{
    /// <summary>Account codes shown on this report (Cash + Bank), in display order.</summary>
    private static readonly string[] TargetCodes = new[] { "1100", "1110" };

    private readonly IAccountingRepository _accounting;

    public GetCashBankBalances(IAccountingRepository accounting)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
    }

    /// <param name="fromDate">Period start (inclusive calendar day). When null, defaults to the
    /// current financial period start, or one month before today.</param>
    /// <param name="toDate">Period end (inclusive calendar day). When null, defaults to the current
    /// financial period end, or today.</param>
    public async Task<Result> ExecuteAsync(
        DateTime? fromDate,
        DateTime? toDate,
        CancellationToken ct = default)
    {
        var currentPeriod = await _accounting.GetCurrentFinancialPeriodAsync(ct).ConfigureAwait(false);

        DateTime from;
        DateTime to;

        if (currentPeriod is not null && fromDate is null && toDate is null)
        {
            from = currentPeriod.StartDate.Date;
            to = (DateTime.Today <= currentPeriod.EndDate.Date) ? DateTime.Today : currentPeriod.EndDate.Date;
        }
        else
        {
            from = (fromDate?.Date) ?? DateTime.Today.AddMonths(-1);
            to = (toDate?.Date) ?? DateTime.Today;
            if (from > to)
            {
                (from, to) = (to, from);
            }
        }

        var accounts = await LoadTargetAccountsAsync(ct).ConfigureAwait(false);

        // Opening = everything strictly before the period start.
        var openingBefore = from.AddDays(-1);
        var openingTotals = await _accounting.GetAccountJournalTotalsByDateRangeAsync(
            fromUtc: null,
            toUtc: openingBefore,
            ct).ConfigureAwait(false);

        var periodTotals = await _accounting.GetAccountJournalTotalsByDateRangeAsync(
            fromUtc: from,
            toUtc: to,
            ct).ConfigureAwait(false);

        // Carry-forward journals repeat balances the ledger already holds: leave them out of both.
        var carried = (await AccountingCarryForwardJournal.GetYearEndJournalsAsync(_accounting, null, to.AddDays(1).AddTicks(-1), ct).ConfigureAwait(false))
            .SelectMany(j => j.Lines.Select(l => (Before: j.PostedUtc < from, l.AccountId, l.Debit, l.Credit)))
            .ToList();

        var rows = new List<Row>(accounts.Count);
        foreach (var account in accounts.OrderBy(a => a.Code, StringComparer.OrdinalIgnoreCase))
        {
            openingTotals.TryGetValue(account.Id, out var opening);
            periodTotals.TryGetValue(account.Id, out var movement);

            var accountCarried = carried.Where(c => c.AccountId == account.Id).ToList();

            var opBal = opening.TotalDebit - opening.TotalCredit - accountCarried.Where(c => c.Before).Sum(c => c.Debit - c.Credit);
            var moneyIn = movement.TotalDebit - accountCarried.Where(c => !c.Before).Sum(c => c.Debit);
            var moneyOut = movement.TotalCredit - accountCarried.Where(c => !c.Before).Sum(c => c.Credit);
            var closing = opBal + moneyIn - moneyOut;

            rows.Add(new Row(
                AccountCode: (account.Code ?? string.Empty).Trim(),
                AccountName: (account.Name ?? string.Empty).Trim(),
                OpeningBalance: opBal,
                MoneyIn: moneyIn,
                MoneyOut: moneyOut,
                ClosingBalance: closing,
                SignLabel: DescribeSign(closing)));
        }

        string periodLabel;
        if (currentPeriod is not null && from == currentPeriod.StartDate.Date)
        {
            periodLabel = $"Current period {currentPeriod.PeriodNumber} ({from:yyyy-MM-dd} to {to:yyyy-MM-dd})";
        }
        else
        {
            periodLabel = $"{from:yyyy-MM-dd} to {to:yyyy-MM-dd}";
        }

        return new Result(
            FromDate: from,
            ToDate: to,
            PeriodLabel: periodLabel,
            Rows: rows,
            TotalOpening: rows.Sum(r => r.OpeningBalance),
            TotalMoneyIn: rows.Sum(r => r.MoneyIn),
            TotalMoneyOut: rows.Sum(r => r.MoneyOut),
            TotalClosing: rows.Sum(r => r.ClosingBalance));
    }

    private async Task<List<AccountDto>> LoadTargetAccountsAsync(CancellationToken ct)
    {
        // Page through all accounts so no target account is missed.
        var wanted = new HashSet<string>(TargetCodes, StringComparer.OrdinalIgnoreCase);
        var found = new List<AccountDto>();
        var skip = 0;
        const int pageSize = 5000;

        while (true)
        {
            var page = await _accounting.SearchAccountsAsync(searchTerm: null, skip: skip, take: pageSize, ct).ConfigureAwait(false);
            if (page is null || page.Count == 0)
            {
                break;
            }

            foreach (var a in page)
            {
                var code = (a.Code ?? string.Empty).Trim();
                if (wanted.Contains(code))
                {
                    found.Add(a);
                }
            }

            if (found.Count >= wanted.Count || page.Count < pageSize)
            {
                break;
            }

            skip += page.Count;
        }

        // Synthesise any missing targets so the report always shows Cash + Bank rows (zeros if GL rows absent).
        foreach (var code in TargetCodes)
        {
            if (!found.Any(a => string.Equals(a.Code?.Trim(), code, StringComparison.OrdinalIgnoreCase)))
            {
                found.Add(new AccountDto(
                    Guid.Empty,
                    code,
                    code == "1100" ? "Cash on Hand" : "Bank Account",
                    null,
                    true,
                    true,
                    DateTime.UtcNow));
            }
        }

        return found;
    }

    /// <summary>
    /// Positive balance = asset commonly carries a DEBIT balance (funds on hand/at bank).
    /// Negative balance = CREDIT balance (e.g. bank overdraft / cash short position).
    /// </summary>
    private static string DescribeSign(decimal balance)
    {
        if (balance > 0)
        {
            return "Positive";
        }

        if (balance < 0)
        {
            return "Negative";
        }

        return "Zero";
    }

    public sealed record Row(
        string AccountCode,
        string AccountName,
        decimal OpeningBalance,
        decimal MoneyIn,
        decimal MoneyOut,
        decimal ClosingBalance,
        string SignLabel);

    public sealed record Result(
        DateTime FromDate,
        DateTime ToDate,
        string PeriodLabel,
        IReadOnlyList<Row> Rows,
        decimal TotalOpening,
        decimal TotalMoneyIn,
        decimal TotalMoneyOut,
        decimal TotalClosing);
}
