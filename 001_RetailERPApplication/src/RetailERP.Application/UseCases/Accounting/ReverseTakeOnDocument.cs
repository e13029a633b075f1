/*
 * Loads a journal by id and uses TakeOnDocuments to confirm its reference marks a take-on document
 * and not a reversal. It refuses if a reversal is already posted or if the document has
 * allocations. Otherwise it builds a mirrored journal with debits and credits swapped, dated to
 * the supplied posting date. That journal is passed to AddJournalEntry, and AddJournalEntry's
 * result is returned.
 */
namespace RetailERP.Application.UseCases.Accounting;

using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Accounting;

/// <summary>
/// Reverses a take-on opening invoice or opening credit note that has not yet
/// been used in any allocation, returning the AR control balance to the level
/// it had before the document was captured.
///
/// Refused once the document has allocations against it, because reversing the
/// journal alone would leave those allocations dangling on a deleted invoice.
/// </summary>
public sealed class ReverseTakeOnDocument
{
    private readonly IAccountingRepository _accounting;
    private readonly IUnitOfWork _uow;
    private readonly AddJournalEntry _addJournalEntry;

    public ReverseTakeOnDocument(
        IAccountingRepository accounting,
        IUnitOfWork uow,
        AddJournalEntry addJournalEntry)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        _addJournalEntry = addJournalEntry ?? throw new ArgumentNullException(nameof(addJournalEntry));
    }

    public async Task<JournalEntryDto> ExecuteAsync(Guid takeOnJournalId, DateTime postingDate, CancellationToken ct = default)
    {
        var original = await _accounting.GetJournalEntryByIdAsync(takeOnJournalId, ct).ConfigureAwait(false)
                       ?? throw new InvalidOperationException("Take-on journal not found.");

        var reference = original.Reference ?? string.Empty;

        var isReversal = TakeOnDocuments.IsReversal(reference);
        var isTakeOn = TakeOnDocuments.TryParse(reference, out _, out var documentNumber, out _, out var isCredit);

        if (isReversal || !isTakeOn)
            throw new InvalidOperationException("The selected journal is not a take-on document.");

        // Only chooses the wording of error messages.
        var kind = isCredit ? "credit" : "invoice";

        // Everything before |DT: identifies the document, and a trailing pipe is appended so the
        // reversal filter matches a whole segment. For example, "A|DT:B" yields "A|", and a
        // reference without |DT: is used whole plus "|".
        var separatorIndex = reference.IndexOf("|DT:", StringComparison.OrdinalIgnoreCase);
        var documentReference = (separatorIndex >= 0 ? reference[..separatorIndex] : reference) + "|";

        var existingReversal = await _accounting.SearchJournalEntriesAsync(
            null,
            null,
            TakeOnDocuments.ToReversalFilter(documentReference),
            0,
            1,
            ct).ConfigureAwait(false);

        // Any result at all means a reversal for this document is already posted.
        if (existingReversal.Count > 0)
            throw new InvalidOperationException($"Take-on {kind} {documentNumber} has already been reversed.");

        var documentId = TakeOnDocuments.DocumentId(reference);

        // Checked after the reversal search, so an already-reversed document reports that message
        // rather than this one.
        if (await _accounting.HasDocumentAllocationsAsync(documentId, ct).ConfigureAwait(false))
        {
            throw new InvalidOperationException(
                "Take-on " + kind + " " + documentNumber + " already has receipts, payments or credit notes allocated to it, " +
                "so it cannot be reversed. Reverse those first, or correct the difference with a journal agreed with " +
                "your accountant.");
        }

        // The with-expression keeps each line's account and other fields but swaps Debit and
        // Credit and replaces the memo. The reversal therefore nets the original to zero.
        var reversalLines = original.Lines
            .Select(l => l with
            {
                Debit = l.Credit,
                Credit = l.Debit,
                Memo = "Reversal of take-on " + (isCredit ? "credit " : string.Empty) + documentNumber
            })
            .ToList();

        // Totals are swapped in the same way. The posting date is truncated to midnight and keeps
        // its Kind, and the journal number gains a -REV suffix.
        var reversal = new JournalEntryDto(
            Guid.NewGuid(),
            original.JournalNumber + "-REV",
            postingDate.Date,
            TakeOnDocuments.ReversalReference(reference),
            reversalLines,
            TotalDebit: original.TotalCredit,
            TotalCredit: original.TotalDebit);

        // Posting is delegated to AddJournalEntry, and the journal it returns is passed back to
        // the caller.
        return await _addJournalEntry.ExecuteAsync(reversal, ct).ConfigureAwait(false);
    }
}
