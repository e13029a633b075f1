/*
 * Sales documents: fetch all, fetch register documents, by id, per customer and by search. It also
 * creates sales, accepted invoices and accepted sales orders, and checks invoice and order numbers
 * for existence.
 */
using RetailERP.Application.Dtos.Sales;

namespace RetailERP.Application.Abstractions.Persistence;

public interface ISalesRepository
{
    Task<IReadOnlyList<SaleDto>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SaleDto>> GetSalesRegisterDocumentsAsync(CancellationToken cancellationToken = default);
    Task<SaleDto> GetByIdAsync(Guid saleId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SaleDto>> GetSalesForCustomerAsync(Guid customerId, int skip, int take, CancellationToken cancellationToken = default);
    /// <summary>
    /// Adds optional date bounds to the per-customer overload above; both page by skip and take.
    /// </summary>
    Task<IReadOnlyList<SaleDto>> GetSalesForCustomerAsync(Guid customerId, DateTime? fromUtc, DateTime? toUtc, int skip, int take, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SaleDto>> SearchAsync(string searchText, int skip, int take, CancellationToken cancellationToken = default);
    Task<SaleDto> CreateAsync(CreateSaleDto dto, CancellationToken cancellationToken = default);
    Task<SaleDto> CreateAcceptedInvoiceAsync(CreateAcceptedInvoiceDto dto, CancellationToken cancellationToken = default);
    Task<SalesOrderDto> UpsertAcceptedSalesOrderAsync(UpsertAcceptedSalesOrderDto dto, CancellationToken cancellationToken = default);
    Task<bool> SalesOrderNumberExistsExactAsync(string salesOrderNumber, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a prefix, unlike InvoiceNumberExistsExactAsync, which takes a full number;
    /// GetInvoiceNumbersWithPrefixAsync returns the matching numbers themselves.
    /// </summary>
    Task<bool> InvoiceNumberExistsAsync(string invoiceNumberPrefix, CancellationToken cancellationToken = default);
    Task<bool> InvoiceNumberExistsExactAsync(string invoiceNumber, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> GetInvoiceNumbersWithPrefixAsync(string prefix, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a bool telling whether a sale was deleted.
    /// </summary>
    Task<bool> DeleteAsync(Guid saleId, CancellationToken cancellationToken = default);
}
