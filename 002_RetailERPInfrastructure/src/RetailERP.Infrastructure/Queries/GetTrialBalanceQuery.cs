/*
 * Builds a trial balance by filtering journal lines on their entry's date, summing debit and
 * credit per account in the database, then laying those sums over every account in code and name
 * order. Accounts with no matching lines still get a row of zeros. Each row is rounded to two
 * decimals, and the overall totals are added from those rounded rows.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Infrastructure.Queries;

/// <summary>Builds the trial balance report (debit / credit per account).</summary>
public sealed class GetTrialBalanceQuery
{
    private readonly RetailErpDbContext _db;

    public GetTrialBalanceQuery(RetailErpDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Sums journal lines per account. If both dates are null, all lines are included.
    /// </summary>
    public async Task<Result> ExecuteAsync(DateTime? fromUtc = null, DateTime? toUtc = null, CancellationToken cancellationToken = default)
    {
        var lines = _db.JournalEntryLines
            .AsNoTracking()
            .Include(x => x.JournalEntry)
            .AsQueryable();

        if (fromUtc.HasValue)
        {
            // Truncating to the date widens the lower bound to midnight, so a from value at midday
            // still includes that day's earlier entries.
            var from = fromUtc.Value.Date;
            lines = lines.Where(x => x.JournalEntry.EntryDateUtc >= from);
        }

        if (toUtc.HasValue)
        {
            // Truncating and adding one day gives an exclusive bound at the next midnight, so
            // every entry on the to-day counts whatever its time.
            var toExclusive = toUtc.Value.Date.AddDays(1);
            lines = lines.Where(x => x.JournalEntry.EntryDateUtc < toExclusive);
        }

        // Grouping and summing run in the database, so only accounts that have matching lines come
        // back.
        var aggregates = await lines
            .GroupBy(x => x.AccountId)
            .Select(g => new
            {
                AccountId = g.Key,
                Debit = g.Sum(x => x.Debit),
                Credit = g.Sum(x => x.Credit),
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var byAccount = aggregates.ToDictionary(
            x => x.AccountId,
            x => new Totals(x.Debit, x.Credit));

        var accounts = await _db.Accounts
            .AsNoTracking()
            .OrderBy(x => x.Code)
            .ThenBy(x => x.Name)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var rows = new List<ResultRow>(accounts.Count);
        foreach (var a in accounts)
        {
            // When an account has no lines, t stays null and the null-coalescing below yields
            // zero.
            byAccount.TryGetValue(a.Id, out var t);
            var debit = Round(t?.Debit ?? 0m);
            var credit = Round(t?.Credit ?? 0m);
            // A debit of 150.005 rounds to 150.01, so against a credit of 100 the balance is
            // 50.01.
            var balance = Round(debit - credit);
            rows.Add(new ResultRow(
                a.Id,
                (a.Code ?? string.Empty).Trim(),
                (a.Name ?? string.Empty).Trim(),
                debit,
                credit,
                balance));
        }

        // Totals add the already rounded row values, so they agree with the rows shown.
        var totalDebit = Round(rows.Sum(x => x.Debit));
        var totalCredit = Round(rows.Sum(x => x.Credit));
        var totalBalance = Round(rows.Sum(x => x.Balance));

        return new Result(rows, totalDebit, totalCredit, totalBalance);
    }

    /// <summary>
    /// Midpoints round away from zero: 2.345 becomes 2.35, where the default banker's rounding
    /// would give 2.34.
    /// </summary>
    private static decimal Round(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    private sealed record Totals(decimal Debit, decimal Credit);

    /// <summary>Trial balance rows with overall debit, credit, and balance totals.</summary>
    public sealed record Result(
        IReadOnlyList<ResultRow> Rows,
        decimal TotalDebit,
        decimal TotalCredit,
        decimal TotalBalance);

    /// <summary>One account line on the trial balance.</summary>
    public sealed record ResultRow(
        Guid AccountId,
        string AccountCode,
        string AccountName,
        decimal Debit,
        decimal Credit,
        decimal Balance);
}
