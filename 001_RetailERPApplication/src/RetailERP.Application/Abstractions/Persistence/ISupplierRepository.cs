/*
 * Declares supplier storage: list all suppliers, look one up by id or supplier code, search by
 * free text, create and update from separate DTOs, delete, and list outstanding supplier invoices
 * across all suppliers using an accounting DTO.
 */
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Suppliers;

namespace RetailERP.Application.Abstractions.Persistence;

public interface ISupplierRepository
{
    Task<IReadOnlyList<SupplierDto>> GetAllAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Both single lookups have nullable results, so callers must handle a missing supplier.
    /// </summary>
    Task<SupplierDto?> GetByIdAsync(Guid supplierId, CancellationToken cancellationToken = default);
    Task<SupplierDto?> GetByCodeAsync(string supplierCode, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SupplierDto>> SearchAsync(string searchText, CancellationToken cancellationToken = default);
    Task<SupplierDto> CreateAsync(CreateSupplierDto dto, CancellationToken cancellationToken = default);
    Task<SupplierDto> UpdateAsync(Guid supplierId, UpdateSupplierDto dto, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(Guid supplierId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SupplierOutstandingInvoiceDto>> GetAllSupplierOutstandingInvoicesAsync(CancellationToken cancellationToken = default);
}
