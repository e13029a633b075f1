/*
 * Declares the persistence contract for accounts, financial years and periods, journal entries,
 * customer and supplier allocations, trial balances and VAT schedules. Every member is
 * asynchronous, takes an optional cancellation token and exchanges DTOs rather than entities.
 * Periods are addressed by id in some members and by the pair of financial year and period number
 * in others. Callers moving between periods therefore look up periods by that pair before passing
 * their ids on.
 */
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.Abstractions.Persistence;

public interface IAccountingRepository
{
    Task<AccountDto> GetAccountByIdAsync(Guid accountId, CancellationToken cancellationToken = default);
    Task<AccountDto> GetAccountByCodeAsync(string accountCode, CancellationToken cancellationToken = default);
    /// <summary>
    /// Results are paged by skip and take, so a caller wanting every match pages until a short page
    /// comes back.
    /// </summary>
    Task<IReadOnlyList<AccountDto>> SearchAccountsAsync(string searchTerm, int skip, int take, CancellationToken cancellationToken = default);
    Task<AccountDto> CreateAccountAsync(CreateAccountDto dto, CancellationToken cancellationToken = default);
    Task<int> EnsureDefaultChartOfAccountsAsync(CancellationToken cancellationToken = default);
    Task<bool> FinancialPeriodsExistAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Two overloads: one takes only the year, the other also a start month, for which
    /// GetFinancialYearStartMonthAsync supplies an int of the matching type.
    /// </summary>
    Task<int> EnsureFinancialYearPeriodsAsync(int financialYear, CancellationToken cancellationToken = default);
    Task<int> EnsureFinancialYearPeriodsAsync(int financialYear, int startMonth, CancellationToken cancellationToken = default);
    Task<int> GetFinancialYearStartMonthAsync(CancellationToken cancellationToken = default);
    Task<bool> AnyJournalEntriesAsync(CancellationToken cancellationToken = default);
    Task<bool> HasDocumentAllocationsAsync(Guid documentId, CancellationToken cancellationToken = default);
    Task<int> ClearFinancialPeriodsAsync(CancellationToken cancellationToken = default);
    Task<bool> FinancialYearPeriodsExistAsync(int financialYear, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CustomerOutstandingInvoiceDto>> GetCustomerOutstandingInvoicesAsync(Guid customerId, DateTime asOfUtc, CancellationToken cancellationToken = default);
    Task<decimal> GetCustomerTakeOnCreditRemainingAsync(Guid customerId, DateTime asOfUtc, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CustomerReceiptAllocationDto>> GetCustomerReceiptAllocationsAsync(DateTime asOfUtc, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SupplierPaymentAllocationDto>> GetSupplierPaymentAllocationsAsync(DateTime asOfUtc, CancellationToken cancellationToken = default);
    Task<JournalEntryDto> GetJournalEntryByIdAsync(Guid journalEntryId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both date bounds and the reference may be null in the signature; skip and take page the
    /// result.
    /// </summary>
    Task<IReadOnlyList<JournalEntryDto>> SearchJournalEntriesAsync(DateTime? fromUtc, DateTime? toUtc, string? reference, int skip, int take, CancellationToken cancellationToken = default);
    Task<JournalEntryDto> AddJournalEntryAsync(JournalEntryDto dto, CancellationToken cancellationToken = default);
    Task<decimal> GetSupplierBalanceAsync(string supplierCode, CancellationToken cancellationToken = default);
    Task<FinancialPeriodDto> GetCurrentFinancialPeriodAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the current period's year and number, so its result supplies the nextPeriodId that
    /// CloseFinancialPeriodAsync needs.
    /// </summary>
    Task<FinancialPeriodDto> GetNextFinancialPeriodAsync(int financialYear, int periodNumber, CancellationToken cancellationToken = default);
    /// <summary>
    /// Needs both period ids, so callers first fetch the current period and then the next one
    /// before closing.
    /// </summary>
    Task CloseFinancialPeriodAsync(Guid currentPeriodId, Guid nextPeriodId, CancellationToken cancellationToken = default);
    Task<FinancialPeriodDto> GetFinancialPeriodAsync(int financialYear, int periodNumber, CancellationToken cancellationToken = default);
    Task PrepareFinancialYearForSeedingAsync(int financialYear, CancellationToken cancellationToken = default);
    Task SetCurrentFinancialPeriodAsync(int financialYear, int periodNumber, CancellationToken cancellationToken = default);
    Task CloseFinancialYearAsync(int closingFinancialYear, int nextFinancialYear, CancellationToken cancellationToken = default);
    /// <summary>
    /// Either bound may be null; the result is keyed by account id, and each value is a named tuple
    /// of debit and credit totals.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, (decimal TotalDebit, decimal TotalCredit)>> GetAccountJournalTotalsByDateRangeAsync(DateTime? fromUtc, DateTime? toUtc, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AccountBalanceDto>> GetTrialBalanceForFinancialYearAsync(int financialYear, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the journal totals above, both range bounds are required here.
    /// </summary>
    Task<IReadOnlyList<VatSalesCategoryTotalDto>> GetVatSalesByCategoryAsync(DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken = default);

    /// <summary>
    /// The return type is fully qualified because only the Accounting DTO namespace is imported.
    /// </summary>
    Task<IReadOnlyList<RetailERP.Application.Dtos.Compliance.VatOutputScheduleLineDto>> GetVatOutputScheduleAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<RetailERP.Application.Dtos.Compliance.VatInputScheduleLineDto>> GetVatInputScheduleAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default);
}
