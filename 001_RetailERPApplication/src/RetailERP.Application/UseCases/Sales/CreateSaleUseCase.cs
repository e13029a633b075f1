/*
 * Creates a sale through the repository's CreateAsync. It then posts the sale's journal entry to
 * the company's receivable, revenue and VAT output accounts and saves the unit of work. Only a
 * null DTO is rejected before the repository call.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Sales;
using RetailERP.Application.UseCases.Accounting;

namespace RetailERP.Application.UseCases.Sales;

[Obsolete("Use AcceptInvoice for BackOffice invoicing. CreateSaleUseCase writes legacy Sales rows.")]
public sealed class CreateSaleUseCase
{
    private readonly ISalesRepository _sales;
    private readonly IUnitOfWork _uow;
    private readonly ICompanySettingsRepository _companySettings;
    private readonly PostSaleJournalEntry _postSaleJournal;

    public CreateSaleUseCase(ISalesRepository sales, IUnitOfWork uow, ICompanySettingsRepository companySettings, PostSaleJournalEntry postSaleJournal)
    {
        _sales = sales ?? throw new ArgumentNullException(nameof(sales));
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        _companySettings = companySettings ?? throw new ArgumentNullException(nameof(companySettings));
        _postSaleJournal = postSaleJournal ?? throw new ArgumentNullException(nameof(postSaleJournal));
    }

    public async Task<SaleDto> ExecuteAsync(CreateSaleDto dto, CancellationToken cancellationToken = default)
    {
        if (dto is null)
            throw new ArgumentNullException(nameof(dto));

        var created = await _sales.CreateAsync(dto, cancellationToken).ConfigureAwait(false);

        // This uses the same fallback as invoicing: a default(DateTime) SaleUtc becomes the
        // current UTC time for the posting date.
        var postedUtc = created.SaleUtc == default ? DateTime.UtcNow : created.SaleUtc;
        var settings = await _companySettings.GetAsync(cancellationToken).ConfigureAwait(false);
        // The arguments are positional: null is the order reference and the final false is
        // allowDuplicatePosting. The returned journal id is discarded, and only the sale DTO goes
        // back.
        await _postSaleJournal
            .ExecuteAsync(created, CompanyGlCodes.AccountsReceivable(settings), CompanyGlCodes.SalesRevenue(settings), CompanyGlCodes.VatOutput(settings), postedUtc, null, cancellationToken, false)
            .ConfigureAwait(false);
        await _uow.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return created;
    }
}
