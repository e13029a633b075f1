/*
 * Checks the paging arguments and then passes an account search straight to IAccountingRepository,
 * returning its list unchanged.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// Searches accounts in the chart of accounts.
/// </summary>
public sealed class SearchAccounts
{
    private readonly IAccountingRepository _repository;

    /// <summary>
    /// Creates the use case.
    /// </summary>
    public SearchAccounts(IAccountingRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    /// <summary>
    /// Executes the use case.
    /// </summary>
    public async Task<IReadOnlyList<AccountDto>> ExecuteAsync(
        string? searchTerm,
        int skip,
        int take,
        CancellationToken cancellationToken = default)
    {
        // Zero skip is valid; a negative skip, or a take of zero or less, throws before the
        // repository is called, so take 0 is never passed on.
        if (skip < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(skip), "Skip cannot be negative.");
        }

        if (take <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(take), "Take must be greater than zero.");
        }

        // The search term goes through as given, null or blank included; any filtering on it
        // happens in the repository.
        return await _repository.SearchAccountsAsync(
            searchTerm,
            skip,
            take,
            cancellationToken);
    }
}
