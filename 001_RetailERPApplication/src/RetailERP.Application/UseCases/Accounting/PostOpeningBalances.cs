/*
 * Posts one balanced opening-balance journal for a given date from a list of account debits and
 * credits, and hands the entry to AddJournalEntry to create. Zero lines are dropped and the rest
 * must balance within a cent. The audit record and its save happen only when an audit recorder was
 * supplied.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class PostOpeningBalances
{
    private readonly AddJournalEntry _addJournalEntry;
    private readonly IUnitOfWork _uow;
    private readonly AuditRecorder? _audit;

    public PostOpeningBalances(AddJournalEntry addJournalEntry, IUnitOfWork uow, AuditRecorder? audit = null)
    {
        _addJournalEntry = addJournalEntry ?? throw new ArgumentNullException(nameof(addJournalEntry));
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        _audit = audit;
    }

    public async Task<Guid> ExecuteAsync(PostOpeningBalancesCommand cmd, CancellationToken ct = default)
    {
        if (cmd is null) throw new ArgumentNullException(nameof(cmd));

        // Every kept line gets the same description and the "OPENING-BALANCE" marker. A line with
        // both debit and credit set is kept as is.
        var lines = cmd.Lines
            .Where(l => l.Debit != 0m || l.Credit != 0m)
            .Select(l => new JournalEntryLineDto(l.AccountId, l.Debit, l.Credit, "Opening balance", null, "OPENING-BALANCE"))
            .ToList();

        if (lines.Count == 0)
            throw new InvalidOperationException("No non-zero lines to post.");

        var totalDebit = lines.Sum(l => l.Debit);
        var totalCredit = lines.Sum(l => l.Credit);

        // With the 0.01 tolerance, debits of 1000.00 against credits of 999.99 post, and 999.98
        // throws.
        if (Math.Abs(totalDebit - totalCredit) > 0.01m)
            throw new InvalidOperationException($"Journal is not balanced. Debit: {totalDebit:N2}  Credit: {totalCredit:N2}");

        // The time part is dropped and the value is labelled UTC without conversion, so the
        // calendar day given is kept.
        var balanceDateUtc = DateTime.SpecifyKind(cmd.BalanceDate.Date, DateTimeKind.Utc);

        var entry = new JournalEntryDto(
            Guid.NewGuid(),
            "OPENING-BALANCE",
            balanceDateUtc,
            "OPENING-BALANCE",
            lines,
            totalDebit,
            totalCredit);

        // The id and reference of the entry AddJournalEntry returns are the ones used for the
        // audit and the result.
        var created = await _addJournalEntry.ExecuteAsync(entry, ct).ConfigureAwait(false);

        if (_audit != null)
        {
            await _audit.RecordAsync("Posted", "OpeningBalance", created.Id.ToString(), created.Reference, "Opening balances posted", new Dictionary<string, string> { ["lineCount"] = lines.Count.ToString(), ["totalDebit"] = totalDebit.ToString("N2") }, balanceDateUtc, ct).ConfigureAwait(false);
            await _uow.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        return created.Id;
    }
}

/// <summary>
/// Input line; a line whose debit and credit are both zero is skipped when posting.
/// </summary>
public class OpeningBalanceLine
{
    public Guid AccountId { get; init; }
    public decimal Debit { get; init; }
    public decimal Credit { get; init; }
}

public class PostOpeningBalancesCommand
{
    public DateTime BalanceDate { get; init; }
    public string CreatedByUserId { get; init; } = string.Empty;
    public IReadOnlyList<OpeningBalanceLine> Lines { get; init; } = Array.Empty<OpeningBalanceLine>();
}
