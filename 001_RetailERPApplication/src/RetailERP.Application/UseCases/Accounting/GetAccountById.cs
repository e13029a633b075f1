/*
 * Looks up a single account through the injected accounting repository. An empty identifier is
 * rejected before the repository is called, and the repository's nullable result is returned
 * unchanged.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class GetAccountById
{
    private readonly IAccountingRepository _repository;

    public GetAccountById(IAccountingRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public async Task<AccountDto?> ExecuteAsync(
        Guid accountId,
        CancellationToken cancellationToken = default)
    {
        // Guid.Empty is refused here, so the repository never receives a blank key.
        if (accountId == Guid.Empty)
        {
            throw new ArgumentException("AccountId cannot be empty.", nameof(accountId));
        }

        return await _repository.GetAccountByIdAsync(accountId,cancellationToken);
    }
}
