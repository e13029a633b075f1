/*
 * Posts opening balances as one journal entry: zero lines are dropped, at least one must remain,
 * the rest must net to within a cent, and the entry is saved under the fixed number and reference
 * "OPENING-BALANCE".
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Infrastructure.Accounting;

public class PostOpeningBalancesHandler
{
    private readonly RetailErpDbContext _db;

    public PostOpeningBalancesHandler(RetailErpDbContext db) => _db = db;

    public async Task<Guid> HandleAsync(PostOpeningBalancesCommand cmd, CancellationToken ct = default)
    {
        // Build journal lines — only include lines with non-zero amounts
        var lines = cmd.Lines
            .Where(l => l.Debit != 0m || l.Credit != 0m)
            .Select(l => new JournalEntryLineEntity
            {
                Id = Guid.NewGuid(),
                AccountId = l.AccountId,
                Description = "Opening balance",
                Debit = l.Debit,
                Credit = l.Credit,
                TargetCode = "OPENING-BALANCE",
            })
            .ToList();

        if (!lines.Any()) throw new InvalidOperationException("No non-zero lines to post.");

        var totalDebit = lines.Sum(l => l.Debit);
        var totalCredit = lines.Sum(l => l.Credit);

        // A difference of exactly 0.01 still passes, e.g. debits 1000.00 against credits 999.99,
        // and the unequal totals are stored as computed.
        if (Math.Abs(totalDebit - totalCredit) > 0.01m)
            throw new InvalidOperationException(
                $"Journal is not balanced. Debit: {totalDebit:N2}  Credit: {totalCredit:N2}");

        // ToUniversalTime treats a date of unspecified kind as local time, so the stored date can
        // shift by the machine's offset.
        var journal = new JournalEntryEntity
        {
            Id = Guid.NewGuid(),
            JournalNumber = $"OPENING-BALANCE",
            Reference = $"OPENING-BALANCE",
            Memo = $"Opening balances",
            EntryDateUtc = cmd.BalanceDate.ToUniversalTime(),
            TotalDebit = totalDebit,
            TotalCredit = totalCredit,
            Lines = lines
        };

        _db.JournalEntries.Add(journal);
        await _db.SaveChangesAsync(ct);

        return journal.Id;
    }
}
