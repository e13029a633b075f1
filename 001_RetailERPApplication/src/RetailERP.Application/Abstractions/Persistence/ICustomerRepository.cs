/*
 * Defines customer storage plus the receipt side of customer accounts: customer CRUD by id or
 * code, outstanding invoices and receipt allocations against invoices. Receipts are identified by
 * the pair of customer id and receipt reference. The lookup, posted-amount, payment-method and
 * removal members all take that pair, so a receipt is re-read or removed as a unit by it.
 */
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Customers;

namespace RetailERP.Application.Abstractions.Persistence;

public interface ICustomerRepository
{
    Task<IReadOnlyList<CustomerDto>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<CustomerDto> GetByIdAsync(
        Guid customerId,
        CancellationToken cancellationToken = default);

    Task<CustomerDto> GetByCodeAsync(
        string customerCode,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Two overloads: one without paging, one taking skip and take; in both the search text may be
    /// null.
    /// </summary>
    Task<IReadOnlyList<CustomerDto>> SearchAsync(
        string? searchText,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CustomerDto>> SearchAsync(
        string? searchText,
        int skip,
        int take,
        CancellationToken cancellationToken = default);

    Task<CustomerDto> CreateAsync(
        CreateCustomerDto dto,
        CancellationToken cancellationToken = default);

    Task<CustomerDto> UpdateAsync(
        Guid customerId,
        UpdateCustomerDto dto,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a bool that callers check to learn whether a customer was deleted.
    /// </summary>
    Task<bool> DeleteAsync(
        Guid customerId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CustomerOutstandingInvoiceDto>> GetCustomerOutstandingInvoicesAsync(Guid customerId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CustomerOutstandingInvoiceDto>> GetAllCustomerOutstandingInvoicesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Records one invoice allocation per call, with paid and discount amounts passed separately;
    /// the payment method is a plain string here.
    /// </summary>
    Task RecordCustomerReceiptAllocationAsync(Guid customerId, Guid invoiceId, string invoiceNumber, DateTime receiptDateUtc, string receiptReference, string paymentMethod, decimal paidAmount, decimal discountAmount, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CustomerReceiptSummaryDto>> SearchCustomerReceiptsAsync(string? customerCode, bool cashOnly, DateTime? fromUtc, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CustomerReceiptAllocationDto>> GetCustomerReceiptAllocationsByReferenceAsync(Guid customerId, string receiptReference, CancellationToken cancellationToken = default);
    Task<decimal> GetCustomerReceiptPostedAmountAsync(Guid customerId, string receiptReference, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable, so callers must handle a reference that yields no payment method.
    /// </summary>
    Task<string?> GetCustomerReceiptPaymentMethodAsync(Guid customerId, string receiptReference, CancellationToken cancellationToken = default);
    Task RemoveCustomerReceiptAllocationsByReferenceAsync(Guid customerId, string receiptReference, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a HashSet, so callers can test whether a reference already exists without scanning a
    /// list.
    /// </summary>
    Task<HashSet<string>> GetExistingReceiptAllocationReferencesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CustomerReceiptAllocationSummaryDto>> GetAllCustomerReceiptAllocationsAsync(Guid customerId, CancellationToken cancellationToken = default);
}
