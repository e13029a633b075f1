/*
 * Builds a general ledger report for one account or for all accounts. ExecuteAsync first settles
 * an inclusive day window from the caller's bounds and the current financial period. It then pages
 * through every account and every journal entry in that window and keeps only the lines whose
 * account is selected. The lines are sorted, and a header row and running balances are added per
 * account. LoadAllAccountsAsync and LoadAllJournalEntriesAsync repeat paged repository calls until
 * a page comes back short or empty. TryParseUtcDate is a separate helper for turning user text
 * into a UTC day.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// Deterministic general ledger builder: loads all accounts and all posted journal lines in a
/// UTC date window, optionally filters to one selected account, then returns stable
/// account→date→journal→line ordering with a running balance that resets for each account.
/// Repository access is paged with fixed page sizes.
/// </summary>
public sealed class GetGeneralLedger
{
    /// <summary>
    /// A page that comes back shorter than this size ends the paging loop, so the value has to
    /// match what the repository honours as "take".
    /// </summary>
    private const int AccountPageSize = 5000;
    private const int JournalPageSize = 1000;

    private readonly IAccountingRepository _accounting;

    public GetGeneralLedger(IAccountingRepository accounting)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
    }

    /// <summary>
    /// Builds ledger rows for <paramref name="accountCode"/> (trimmed, case-insensitive match; all
    /// accounts when empty) over the inclusive UTC date window. Defaults to the active financial
    /// period, capped at today, when both bounds are null. Throws when no active period exists and
    /// no explicit range was supplied.
    /// </summary>
    public async Task<IReadOnlyList<Row>> ExecuteAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        string accountCode,
        CancellationToken ct = default)
    {
        // The period is fetched before the bounds are resolved because it supplies the defaults
        // and the cap at today.
        var currentPeriod = await _accounting.GetCurrentFinancialPeriodAsync(ct).ConfigureAwait(false);
        if (currentPeriod is null)
        {
            if (!fromUtc.HasValue && !toUtc.HasValue)
            {
                throw new InvalidOperationException(
                    "No active financial period found. Select a From/To date range, or configure financial periods in Company Setup.");
            }

            // With no period and only one bound given, that bound is used for both ends. A lone
            // from on day D gives the window D 00:00 through the last tick of D.
            var orderedFrom = (fromUtc ?? toUtc!.Value).Date;
            var orderedTo = (toUtc ?? fromUtc!.Value).Date;
            if (orderedFrom > orderedTo)
            {
                (orderedFrom, orderedTo) = (orderedTo, orderedFrom);
            }

            fromUtc = orderedFrom;
            // Adding one day and removing one tick makes the end inclusive of the whole last day,
            // up to 23:59:59.9999999.
            toUtc = orderedTo.AddDays(1).AddTicks(-1);
        }
        else if (!fromUtc.HasValue && !toUtc.HasValue)
        {
            var periodStart = currentPeriod.StartDate.Date;
            var periodEnd = currentPeriod.EndDate.Date;
            var today = DateTime.UtcNow.Date;
            // The default end is whichever comes first, today or the period's last day, so a
            // period that is still running stops at today.
            var to = today <= periodEnd ? today : periodEnd;
            fromUtc = periodStart;
            toUtc = to.AddDays(1).AddTicks(-1);
        }
        else
        {
            var periodEnd = currentPeriod.EndDate.Date;
            var today = DateTime.UtcNow.Date;
            var cappedTo = today <= periodEnd ? today : periodEnd;
            // Only one bound was given. A missing from falls back to the period start, and a
            // missing to falls back to the capped end. Reversed bounds are swapped rather than
            // rejected.
            var orderedFrom = (fromUtc ?? currentPeriod.StartDate.Date).Date;
            var orderedTo = (toUtc ?? cappedTo).Date;
            if (orderedFrom > orderedTo)
            {
                (orderedFrom, orderedTo) = (orderedTo, orderedFrom);
            }

            fromUtc = orderedFrom;
            toUtc = orderedTo.AddDays(1).AddTicks(-1);
        }

        var allAccounts = await LoadAllAccountsAsync(ct).ConfigureAwait(false);

        // The account filter is applied in memory after all accounts are loaded. A null or blank
        // code selects every account.
        var normalizedAccountCode = (accountCode ?? string.Empty).Trim();
        var selectedAccounts = string.IsNullOrWhiteSpace(normalizedAccountCode)
            ? allAccounts
            : allAccounts
                .Where(a => string.Equals((a.Code ?? string.Empty).Trim(), normalizedAccountCode, StringComparison.OrdinalIgnoreCase))
                .ToList();

        // ToDictionary throws if two accounts share an Id. The map also serves as the membership
        // test for journal lines below.
        var accountById = selectedAccounts.ToDictionary(a => a.Id, a => a);
        if (accountById.Count == 0)
        {
            // If no account matches, the method returns before any journal entries are read.
            return Array.Empty<Row>();
        }

        var rawRows = new List<RawRow>();

        // Entries are streamed page by page, but every matching line is held in rawRows so it can
        // be sorted globally.
        await foreach (var entry in LoadAllJournalEntriesAsync(fromUtc, toUtc, ct).ConfigureAwait(false))
        {
            if (entry.Lines is null || entry.Lines.Count == 0)
            {
                continue;
            }

            for (var lineIndex = 0; lineIndex < entry.Lines.Count; lineIndex++)
            {
                var line = entry.Lines[lineIndex];
                // Lines posted to accounts outside the selection are dropped here. This is how a
                // single-account ledger is produced.
                if (!accountById.TryGetValue(line.AccountId, out var account))
                {
                    continue;
                }

                rawRows.Add(new RawRow(
                    AccountId: account.Id,
                    AccountCode: (account.Code ?? string.Empty).Trim(),
                    AccountName: (account.Name ?? string.Empty).Trim(),
                    PostedUtc: entry.PostedUtc,
                    JournalNumber: (entry.JournalNumber ?? string.Empty).Trim(),
                    Reference: (entry.Reference ?? string.Empty).Trim(),
                    Description: (line.Memo ?? string.Empty).Trim(),
                    Debit: line.Debit,
                    Credit: line.Credit,
                    LineOrder: lineIndex));
            }
        }

        // Deterministic account→date→journal→line ordering.
        rawRows = rawRows
            .OrderBy(r => r.AccountCode, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.PostedUtc)
            .ThenBy(r => r.JournalNumber, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.LineOrder)
            .ToList();

        var balanceByAccount = new Dictionary<Guid, decimal>();
        // The capacity is only a size hint, covering the detail rows plus roughly one header per
        // account.
        var outputRows = new List<Row>(rawRows.Count + Math.Max(1, accountById.Count));
        Guid? currentAccountId = null;

        foreach (var raw in rawRows)
        {
            // Rows are grouped by account after the sort, so a change of AccountId marks a new
            // group. Each group gets one header row ahead of its first detail row. Accounts with
            // no lines in the window get no header.
            if (currentAccountId != raw.AccountId)
            {
                currentAccountId = raw.AccountId;
                outputRows.Add(new Row(
                    AccountCode: raw.AccountCode,
                    AccountName: raw.AccountName,
                    PostedUtc: default,
                    JournalNumber: string.Empty,
                    Reference: string.Empty,
                    Description: $"Account: {raw.AccountCode} - {raw.AccountName}",
                    Debit: 0m,
                    Credit: 0m,
                    RunningBalance: 0m,
                    IsHeaderRow: true));
            }

            // The first row of each account starts from zero. For example, a debit of 100 then a
            // credit of 30 give balances of 100 and then 70.
            if (!balanceByAccount.TryGetValue(raw.AccountId, out var runningBalance))
            {
                runningBalance = 0m;
            }

            runningBalance += raw.Debit - raw.Credit;
            balanceByAccount[raw.AccountId] = runningBalance;

            outputRows.Add(new Row(
                AccountCode: raw.AccountCode,
                AccountName: raw.AccountName,
                PostedUtc: raw.PostedUtc,
                JournalNumber: raw.JournalNumber,
                Reference: raw.Reference,
                Description: raw.Description,
                Debit: raw.Debit,
                Credit: raw.Credit,
                RunningBalance: runningBalance,
                IsHeaderRow: false));
        }

        return outputRows;
    }

    /// <summary>
    /// Fetches accounts in fixed pages until a page is short or empty. When the total is an exact
    /// multiple of the page size, one extra request returns nothing and ends the loop.
    /// </summary>
    private async Task<List<AccountDto>> LoadAllAccountsAsync(CancellationToken ct)
    {
        var all = new List<AccountDto>();
        var skip = 0;

        while (true)
        {
            var batch = await _accounting
                .SearchAccountsAsync(searchTerm: null, skip: skip, take: AccountPageSize, ct)
                .ConfigureAwait(false);

            if (batch is null || batch.Count == 0)
            {
                break;
            }

            all.AddRange(batch);
            if (batch.Count < AccountPageSize)
            {
                break;
            }

            // Skip advances by the number of rows actually returned, not by the requested size.
            skip += batch.Count;
        }

        return all;
    }

    /// <summary>
    /// Yields journal entries lazily across pages, using the same short-page stop rule as the
    /// account loader. The EnumeratorCancellation attribute lets a token passed through
    /// WithCancellation reach this method.
    /// </summary>
    private async IAsyncEnumerable<JournalEntryDto> LoadAllJournalEntriesAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var skip = 0;
        while (true)
        {
            var batch = await _accounting.SearchJournalEntriesAsync(fromUtc, toUtc, reference: null, skip, JournalPageSize, ct)
                .ConfigureAwait(false);

            if (batch is null || batch.Count == 0)
            {
                yield break;
            }

            foreach (var entry in batch)
            {
                // Cancellation is checked before each entry is yielded, not only between
                // repository calls.
                ct.ThrowIfCancellationRequested();
                yield return entry;
            }

            if (batch.Count < JournalPageSize)
            {
                yield break;
            }

            skip += batch.Count;
        }
    }

    /// <summary>
    /// Parses a user-supplied UTC date string (expected form yyyy-MM-dd) to UTC midnight. Returns
    /// false for null, empty, or unparsable values.
    /// </summary>
    public static bool TryParseUtcDate(string? s, out DateTime utcDate)
    {
        utcDate = default;
        if (string.IsNullOrWhiteSpace(s))
        {
            return false;
        }

        s = s.Trim();
        // Only the exact yyyy-MM-dd pattern under the invariant culture is accepted. A time part
        // or any other format makes the parse fail.
        if (DateTime.TryParseExact(
                s,
                "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var d))
        {
            // SpecifyKind ensures the result carries the Utc kind with no time of day.
            utcDate = DateTime.SpecifyKind(d, DateTimeKind.Utc);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Header rows reuse this shape with a default PostedUtc, empty journal fields and zero
    /// amounts. IsHeaderRow tells them apart from detail rows.
    /// </summary>
    public sealed record Row(
        string AccountCode,
        string AccountName,
        DateTime PostedUtc,
        string JournalNumber,
        string Reference,
        string Description,
        decimal Debit,
        decimal Credit,
        decimal RunningBalance,
        bool IsHeaderRow);

    /// <summary>
    /// Internal pre-sort row. AccountId drives grouping and balances, and LineOrder preserves the
    /// position of the line within its entry.
    /// </summary>
    private sealed record RawRow(
        Guid AccountId,
        string AccountCode,
        string AccountName,
        DateTime PostedUtc,
        string JournalNumber,
        string Reference,
        string Description,
        decimal Debit,
        decimal Credit,
        int LineOrder);
}
