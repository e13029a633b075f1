using System.Text.RegularExpressions;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// Recognises posted journals that carry year-end trial-balance balances into the next financial year.
/// </summary>
public static class AccountingCarryForwardJournal
{
    /// <summary>
    /// Identifies a compound journal posted at financial year start (opening / carry-forward batch).
    /// </summary>
    public static bool IsOpeningBalanceReference(string? reference)
    {
        return reference is not null
               && (reference.StartsWith("OPENING:", StringComparison.OrdinalIgnoreCase)
                   || reference.StartsWith("OPENING BALANCE", StringComparison.OrdinalIgnoreCase)
                   || reference.StartsWith("OPENING BALANCES", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Identifies the journals the year-end posts itself (<see cref="GenerateYearEndClosingEntries"/>): the closing journal
    /// YEAR-END:{year}, which moves the year's profit or loss to retained earnings, and the carry-forward batch OPENING:{year}.
    /// A journal the user describes "Opening balance …" or "Year-end: …" is not one of them.
    /// </summary>
    public static bool IsYearEndJournalReference(string? reference)
    {
        return reference is not null && Regex.IsMatch(reference, @"^(YEAR-END|OPENING):\d+$");
    }

    /// <summary>
    /// The year-end's journals (<see cref="IsYearEndJournalReference"/>) posted from <paramref name="fromUtc"/> up to
    /// <paramref name="toUtc"/> (inclusive), each once, which reports of the ledger's own movements leave out.
    /// </summary>
    public static async Task<IReadOnlyList<JournalEntryDto>> GetYearEndJournalsAsync(
        IAccountingRepository accounting,
        DateTime? fromUtc,
        DateTime? toUtc,
        CancellationToken ct = default)
    {
        var journals = new List<JournalEntryDto>();
        foreach (var reference in new[] { "OPENING:", "YEAR-END:" })
        {
            journals.AddRange((await accounting.SearchJournalEntriesAsync(fromUtc, toUtc, reference, 0, int.MaxValue, ct).ConfigureAwait(false))
                .Where(j => IsYearEndJournalReference(j.Reference)));
        }

        return journals;
    }

    /// <summary>
    /// The financial year's trial balance less its year-end journals: the year's own movements, the same before and after
    /// the year-end (the balance sheet and the year-end itself read the whole trial balance).
    /// </summary>
    public static async Task<IReadOnlyList<AccountBalanceDto>> GetOwnMovementsForFinancialYearAsync(
        IAccountingRepository accounting,
        int financialYear,
        CancellationToken ct = default)
    {
        var balances = await accounting.GetTrialBalanceForFinancialYearAsync(financialYear, ct).ConfigureAwait(false);
        var first = await accounting.GetFinancialPeriodAsync(financialYear, 1, ct).ConfigureAwait(false);
        var last = await accounting.GetFinancialPeriodAsync(financialYear, 12, ct).ConfigureAwait(false);
        var lines = (await GetYearEndJournalsAsync(accounting, first.StartDate.Date, last.EndDate.Date.AddDays(1).AddTicks(-1), ct).ConfigureAwait(false))
            .SelectMany(j => j.Lines)
            .ToList();

        return balances
            .Select(b => b with
            {
                Debit = b.Debit - lines.Where(l => l.AccountId == b.AccountId).Sum(l => l.Debit),
                Credit = b.Credit - lines.Where(l => l.AccountId == b.AccountId).Sum(l => l.Credit)
            })
            .ToList();
    }
}
