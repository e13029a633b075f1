/*
 * Checks paging and the date range, then passes a journal entry search to IAccountingRepository
 * and returns its list unchanged, with the same paging rules as SearchAccounts.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// Searches journal entries.
/// </summary>
public sealed class SearchJournalEntries
{
    private readonly IAccountingRepository _repository;

    /// <summary>
    /// Creates the use case.
    /// </summary>
    public SearchJournalEntries(IAccountingRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    /// <summary>
    /// Executes the use case.
    /// </summary>
    public async Task<IReadOnlyList<JournalEntryDto>> ExecuteAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        string? reference,
        int skip,
        int take,
        CancellationToken cancellationToken = default)
    {
        if (skip < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(skip), "Skip cannot be negative.");
        }

        if (take <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(take), "Take must be greater than zero.");
        }

        // The range is only checked when both ends are given: equal values pass, either end may be
        // null for an open range, and a from value later than to throws.
        if (fromUtc.HasValue && toUtc.HasValue && fromUtc > toUtc)
        {
            throw new ArgumentException("From date cannot be greater than To date.");
        }

        // The reference and both dates go through untouched; the DateTime kind is not checked
        // here.
        return await _repository.SearchJournalEntriesAsync(
            fromUtc,
            toUtc,
            reference,
            skip,
            take,
            cancellationToken);
    }
}
