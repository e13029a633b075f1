/*
 * Creates a ledger account through the repository, optionally records an audit entry for it, and
 * commits both with one SaveChangesAsync that follows the two calls.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class CreateAccountUseCase
{
    private readonly IAccountingRepository _accounting;
    private readonly IUnitOfWork _uow;
    private readonly AuditRecorder? _audit;

    public CreateAccountUseCase(IAccountingRepository accounting, IUnitOfWork uow, AuditRecorder? audit = null)
    {
        _accounting = accounting;
        _uow = uow;
        _audit = audit;
    }

    public async Task<AccountDto> ExecuteAsync(CreateAccountDto dto, CancellationToken cancellationToken = default)
    {
        var created = await _accounting.CreateAccountAsync(dto, cancellationToken)
            .ConfigureAwait(false);

        // Unlike the period close, the audit is recorded before saving, so the single save below
        // comes after both the account creation and its audit record.
        if (_audit is not null)
            await _audit.RecordAsync("Created", "Account", created.Id.ToString(),
                    created.Code, $"Account {created.Code} — {created.Name} created",
                    ct: cancellationToken)
                .ConfigureAwait(false);

        await _uow.SaveChangesAsync(cancellationToken)
            .ConfigureAwait(false);

        return created;
    }
}
