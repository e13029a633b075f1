/*
 * Returns one journal entry by id from the accounting repository. Guid.Empty is rejected with
 * ArgumentException before the repository is called. The result is whatever the repository
 * returns, which may be null.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class GetJournalEntryById
{
    private readonly IAccountingRepository _repository;

    public GetJournalEntryById(IAccountingRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public async Task<JournalEntryDto?> ExecuteAsync(Guid journalEntryId, CancellationToken cancellationToken = default)
    {
        if (journalEntryId == Guid.Empty)
            throw new ArgumentException("JournalEntryId cannot be empty.", nameof(journalEntryId));

        return await _repository.GetJournalEntryByIdAsync(journalEntryId, cancellationToken);
    }
}
