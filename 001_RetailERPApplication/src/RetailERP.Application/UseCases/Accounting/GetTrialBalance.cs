using RetailERP.Application.Abstractions.Persistence;

namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// Account activity grouped by GL balance lines in a period: total debits, total credits, and net balance debit / balance credit (not a double-entry “net column” test).
/// </summary>
public sealed class GetTrialBalance
{
    /// <summary>Upper bound for account rows loaded per page for name lookup.</summary>
    private const int AccountPageSize = 5_000;

    private readonly IAccountingRepository _accounting;

    public GetTrialBalance(IAccountingRepository accounting)
        => _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));

    /// <summary>Build the report. If both times are null, uses the active financial period's start up to the end of today UTC (or the period end, whichever comes first).</summary>
    public async Task<Result> ExecuteAsync(DateTime? fromUtc, DateTime? toUtc, CancellationToken ct = default)
    {
        // Anchor to the tenant's active financial period when no dates are given.
        // If no period is active, the caller must provide at least one date.
        var fp = await _accounting.GetCurrentFinancialPeriodAsync(ct).ConfigureAwait(false);
        if (fp is null)
        {
            if (!fromUtc.HasValue && !toUtc.HasValue)
                throw new InvalidOperationException(
                    "No active financial period found. Select a From/To date range, or configure financial periods in Company Setup.");

            // Without a period anchor, require the caller's From/To to be well-ordered and bounded.
            var f = fromUtc?.Date ?? toUtc!.Value.Date;
            var t = toUtc?.Date ?? fromUtc!.Value.Date;
            // Reversed input is swapped rather than rejected.
            if (f > t) (f, t) = (t, f);

            fromUtc = f;
            // The end is made inclusive of the whole last day by stepping to the next midnight and
            // back one tick. For example, a To date of day t becomes 23:59:59.9999999 on day t.
            toUtc = t.AddDays(1).AddTicks(-1);
        }
        else
        {
            var periodStart = fp.StartDate.Date;
            var periodEnd = fp.EndDate.Date;
            var todayDate = DateTime.UtcNow.Date;
            // Cap the default end at "today" (or period end, whichever comes first) so the running
            // period doesn't include any future-dated journal lines.
            var todayCap = todayDate > periodEnd ? periodEnd : todayDate;

            if (!fromUtc.HasValue && !toUtc.HasValue)
            {
                fromUtc = periodStart;
                toUtc = todayCap.AddDays(1).AddTicks(-1);
            }
            else
            {
                // A missing side falls back to the period start or to todayCap. Explicit dates are
                // not clamped to the period.
                var f = fromUtc?.Date ?? periodStart;
                var t = toUtc?.Date ?? todayCap;
                if (f > t) (f, t) = (t, f);

                fromUtc = f;
                toUtc = t.AddDays(1).AddTicks(-1);
            }
        }

        var accounts = await LoadAllAccountsAsync(ct).ConfigureAwait(false);

        var aggregated = await _accounting
            .GetAccountJournalTotalsByDateRangeAsync(fromUtc, toUtc, ct)
            .ConfigureAwait(false);

        // Each row shows Total Debit / Total Credit for the period and the net residual as either a debit
        // balance or a credit balance (exactly one of those two will be positive on each row).
        var rows = BuildActivityRows(accounts, aggregated);

        var totalDebit = Round(rows.Sum(r => r.TotalDebit));
        var totalCredit = Round(rows.Sum(r => r.TotalCredit));
        // This is built from the rounded row totals, so it is zero only when the shown columns
        // agree.
        var imbalance = Round(totalDebit - totalCredit);

        return new Result(rows, totalDebit, totalCredit, imbalance);
    }

    private static List<Row> BuildActivityRows(
        IReadOnlyList<Dtos.Accounting.AccountDto> accounts,
        IReadOnlyDictionary<Guid, (decimal SumDebit, decimal SumCredit)> aggregated)
    {
        // ToDictionary throws if two accounts share an Id.
        var byId = accounts.ToDictionary(a => a.Id, a => a);
        var rows = new List<Row>();
        var matchedIds = new HashSet<Guid>();

        foreach (var a in accounts.OrderBy(x => x.Code, StringComparer.OrdinalIgnoreCase))
        {
            if (!aggregated.TryGetValue(a.Id, out var v))
                continue;
            // Accounts with no activity in the range are left out of the report.
            if (v.SumDebit == 0m && v.SumCredit == 0m)
                continue;
            matchedIds.Add(a.Id);
            rows.Add(ToRow(a.Code, a.Name, v));
        }

        // Aggregated ids that are not among the loaded accounts still get a row, with a
        // placeholder code and name.
        foreach (var kvp in aggregated)
        {
            if (matchedIds.Contains(kvp.Key))
                continue;
            if (kvp.Value.SumDebit == 0m && kvp.Value.SumCredit == 0m)
                continue;

            if (byId.TryGetValue(kvp.Key, out var found))
                rows.Add(ToRow(found.Code, found.Name, kvp.Value));
            else
                rows.Add(ToRow("(missing)", $"Unknown account {kvp.Key}", kvp.Value));
        }

        // The final sort mixes the placeholder rows in among the real codes, using ordinal
        // case-insensitive order.
        rows.Sort(static (a, b) => string.Compare(a.AccountCode, b.AccountCode, StringComparison.OrdinalIgnoreCase));
        return rows;
    }

    private static Row ToRow(string code, string name, (decimal SumDebit, decimal SumCredit) values)
    {
        var totalDebit = Round(values.SumDebit);
        var totalCredit = Round(values.SumCredit);
        // The net is taken from the already rounded totals, so BalanceDebit minus BalanceCredit
        // always equals TotalDebit minus TotalCredit. For example, 100.005 debit and 40 credit
        // give 100.01, 40 and a BalanceDebit of 60.01.
        var net = Round(totalDebit - totalCredit);
        return new Row(
            code ?? string.Empty,
            name ?? string.Empty,
            totalDebit,
            totalCredit,
            net > 0m ? net : 0m,
            net < 0m ? -net : 0m);
    }

    /// <summary>
    /// AwayFromZero makes 2.345 round to 2.35 and -2.345 to -2.35, where the default banker's
    /// rounding would give 2.34.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    private async Task<List<Dtos.Accounting.AccountDto>> LoadAllAccountsAsync(CancellationToken ct)
    {
        var all = new List<Dtos.Accounting.AccountDto>();
        var skip = 0;
        while (true)
        {
            var page = await _accounting.SearchAccountsAsync(null, skip, AccountPageSize, ct).ConfigureAwait(false);
            if (page.Count == 0)
                break;
            all.AddRange(page);
            // A short page ends the loop. When the count is an exact multiple of the page size,
            // one extra empty page is fetched.
            if (page.Count < AccountPageSize)
                break;
            skip += page.Count;
        }

        return all;
    }

    /// <summary>Parse optional date parameters in <c>yyyy-MM-dd</c> (UTC dates).</summary>
    public static bool TryParseUtcDate(string? s, out DateTime utcDate)
    {
        utcDate = default;
        if (string.IsNullOrWhiteSpace(s))
            return false;
        // Only the exact yyyy-MM-dd form is accepted, after trimming. The result has Kind Utc.
        return DateTime.TryParseExact(
            s.Trim(),
            "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out utcDate);
    }

    /// <summary>Account activity in the period: <see cref="TotalDebit"/> and <see cref="TotalCredit"/> sum journal debits and credits; residual is <see cref="BalanceDebit"/> or <see cref="BalanceCredit"/> — not a trial-balance net column.</summary>
    public sealed record Row(
        string AccountCode,
        string AccountName,
        decimal TotalDebit,
        decimal TotalCredit,
        decimal BalanceDebit,
        decimal BalanceCredit);

    public sealed record Result(
        IReadOnlyList<Row> Rows,
        decimal TotalDebit,
        decimal TotalCredit,
        decimal Imbalance);
}
