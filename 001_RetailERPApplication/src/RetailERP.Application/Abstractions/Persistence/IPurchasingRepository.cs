/*
 * Covers purchasing: purchase orders with their lines and status changes, and goods received
 * vouchers with lines and stock movements. It also covers a purchase register, supplier
 * outstanding invoices and supplier payment allocations. Orders are created from a number and
 * supplier code, and are then addressed by the returned Guid for lines, cancelling, receiving and
 * details. One member has a default body built on the id search.
 */
using RetailERP.Application.Dtos;

namespace RetailERP.Application.Abstractions.Persistence;

public interface IPurchasingRepository
{
    Task<Guid> CreatePurchaseOrderAsync(string purchaseOrderNumber, string supplierCode, DateTime orderDateUtc, string? notes, CancellationToken ct = default);
    Task<Guid> AddPurchaseOrderLineAsync(Guid purchaseOrderId, string productSku, decimal quantity, decimal unitCost, string? notes, CancellationToken ct = default);
    Task CancelPurchaseOrderAsync(Guid purchaseOrderId, CancellationToken ct = default);
    Task MarkPurchaseOrderReceivedAsync(Guid purchaseOrderId, CancellationToken ct = default);
    Task<IReadOnlyList<Guid>> SearchPurchaseOrdersAsync(string searchText, int skip, int take, CancellationToken ct = default);
    /// <summary>
    /// Pages through SearchPurchaseOrdersAsync and turns each returned id, in order, into a list
    /// item. Number, supplier code and supplier name are the literal "(pending)", the date is
    /// DateTime.MinValue, the status OPEN and the reference null. A public method with this
    /// signature in an implementing class is used instead when called through the interface.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseOrderListItemDto>> SearchPurchaseOrdersListAsync(string searchText, int skip, int take, CancellationToken ct = default)
    {
        // ConfigureAwait(false) lets the continuation run without the captured synchronization
        // context.
        var ids = await SearchPurchaseOrdersAsync(searchText, skip, take, ct).ConfigureAwait(false);
        return ids.Select(id => new PurchaseOrderListItemDto(
                Id: id,
                PurchaseOrderNumber: "(pending)",
                OrderDateUtc: DateTime.MinValue,
                SupplierCode: "(pending)",
                Status: "OPEN",
                SupplierReference: null,
                SupplierName: "(pending)"))
            .ToList();
    }

    Task<PurchaseOrderDetailsDto> GetPurchaseOrderDetailsAsync(Guid purchaseOrderId, CancellationToken ct = default);

    /// <summary>
    /// A GRV must exist before its lines: its returned id is passed to AddGrvLineAsync and
    /// AddGrvStockMovementAsync, each taking the product id, quantity and costs.
    /// </summary>
    Task<Guid> CreateGrvAsync(Guid supplierId, DateTime grvDateUtc, string reference, DateTime? dueDateUtc = null, CancellationToken ct = default);
    Task<Guid> AddGrvLineAsync(Guid grvId, Guid productId, decimal quantity, decimal costExVat, decimal vatAmount, decimal costInclVat, decimal lineTotal, CancellationToken ct = default);
    Task<Guid> AddGrvStockMovementAsync(Guid grvId, Guid productId, decimal quantity, decimal costExVat, decimal costInclVat, string reference, CancellationToken ct = default);

    Task<IReadOnlyList<PurchaseRegisterRowDto>> GetPurchaseRegisterAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        string? supplierCode,
        string? reference,
        CancellationToken ct = default);

    /// <summary>Outstanding CRETHD (Purchases) per GRV with due dates, for Cash Flow Going Out invoices layer.</summary>
    Task<IReadOnlyList<Dtos.Accounting.SupplierOutstandingInvoiceDto>> GetSupplierOutstandingInvoicesAsync(
        string? supplierCode,
        DateTime? asOfUtc = null,
        CancellationToken ct = default);

    /// <summary>Records supplier payment allocations individually for statement visibility.</summary>
    Task RecordSupplierPaymentAllocationAsync(
        string supplierCode,
        DateTime paymentDateUtc,
        string paymentReference,
        Dtos.Accounting.PaymentMethod paymentMethod,
        IReadOnlyList<Dtos.Accounting.SupplierPaymentAllocationDto> allocations,
        CancellationToken ct = default);
}
