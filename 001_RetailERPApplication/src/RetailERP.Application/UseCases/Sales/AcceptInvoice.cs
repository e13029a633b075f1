/*
 * Validates an accepted-invoice request, writes it through the sales repository, and posts its
 * sale journal entry against the company's receivable, revenue and VAT output accounts. Every
 * check throws before any repository write. The checks run in this order: a null DTO, a blank
 * invoice number, an empty customer id, no lines, and then an existing invoice number. The created
 * sale DTO feeds the journal posting. One unit-of-work save follows both steps, and only then are
 * the ids returned.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Sales;
using RetailERP.Application.UseCases.Accounting;

namespace RetailERP.Application.UseCases.Sales;

/// <summary>Backoffice invoicing only: writes the accepted invoice, posts journal. No POS till logic.</summary>
public sealed class AcceptInvoice
{
    private readonly ISalesRepository _sales;
    private readonly IUnitOfWork _uow;
    private readonly ICompanySettingsRepository _companySettings;
    private readonly PostSaleJournalEntry _postSaleJournal;

    public AcceptInvoice(
        ISalesRepository sales,
        IUnitOfWork unitOfWork,
        ICompanySettingsRepository companySettings,
        PostSaleJournalEntry postSaleJournal)
    {
        _sales = sales ?? throw new ArgumentNullException(nameof(sales));
        _uow = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
        _companySettings = companySettings ?? throw new ArgumentNullException(nameof(companySettings));
        _postSaleJournal = postSaleJournal ?? throw new ArgumentNullException(nameof(postSaleJournal));
    }

    /// <summary>
    /// InvoiceNumber is filled from the created record's SaleNumber, not from the request DTO.
    /// </summary>
    public sealed record Result(Guid InvoiceId, Guid JournalId, string InvoiceNumber);

    public async Task<Result> ExecuteAsync(
        CreateAcceptedInvoiceDto dto,
        string? orderReference = null,
        CancellationToken cancellationToken = default)
    {
        if (dto is null)
            throw new ArgumentNullException(nameof(dto));

        if (string.IsNullOrWhiteSpace(dto.InvoiceNumber))
            throw new ArgumentException("Invoice number is required.", nameof(dto));

        if (dto.CustomerId == Guid.Empty)
            throw new ArgumentException("Customer is required.", nameof(dto));

        if (dto.Lines is null || dto.Lines.Count == 0)
            throw new ArgumentException("At least one invoice line is required.", nameof(dto));

        // An exact-number match aborts before anything is created, and the message points the
        // caller to amending or crediting instead.
        if (await _sales.InvoiceNumberExistsExactAsync(dto.InvoiceNumber, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException(
                $"Invoice {dto.InvoiceNumber.Trim()} already exists. Use Amend for unposted documents or Credit Note to reverse posted invoices.");
        }

        var created = await _sales
            .CreateAcceptedInvoiceAsync(dto, cancellationToken)
            .ConfigureAwait(false);

        var settings = await _companySettings.GetAsync(cancellationToken).ConfigureAwait(false);
        // A SaleUtc equal to default(DateTime) falls back to the current UTC time, so the journal
        // is never dated with the zero DateTime value.
        var when = created.SaleUtc == default ? DateTime.UtcNow : created.SaleUtc;
        // Account codes come from the settings loaded just above. allowDuplicatePosting is passed
        // as false, and orderReference is forwarded unchanged, possibly null.
        var journalId = await _postSaleJournal.ExecuteAsync(
            created,
            CompanyGlCodes.AccountsReceivable(settings),
            CompanyGlCodes.SalesRevenue(settings),
            CompanyGlCodes.VatOutput(settings),
            when,
            orderReference,
            cancellationToken,
            allowDuplicatePosting: false).ConfigureAwait(false);

        // This save is reached only after both the invoice write and the posting return. An
        // exception in either step skips it.
        await _uow.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return new Result(created.Id, journalId, created.SaleNumber);
    }
}
