/*
 * Declares storage operations for individually tracked serial units across their life:
 * registration against a GRV line, allocation to an invoice line, return against a credit note,
 * and moving one unit to and from the workshop by its id. The read methods list the serials sold
 * on an invoice for one product, run a paged search, list available units per product, return one
 * unit's movement history, and check whether a serial text exists.
 */
using RetailERP.Application.Dtos.SerialNumbers;

namespace RetailERP.Application.Abstractions.Persistence;

public interface ISerialNumberRepository
{
    Task RegisterOnGrvAsync(
        Guid grvHeaderId,
        Guid grvLineId,
        Guid productId,
        IReadOnlyList<string> serialNumbers,
        string performedBy,
        IReadOnlyDictionary<string, IReadOnlyList<SerialComponentCapture>>? componentsBySerial = null,
        CancellationToken ct = default);

    Task AllocateOnSaleAsync(
        Guid invoiceId,
        Guid invoiceLineId,
        Guid productId,
        Guid customerId,
        IReadOnlyList<string> serialNumbers,
        string referenceNumber,
        string performedBy,
        CancellationToken ct = default);

    Task ReturnOnCreditNoteAsync(
        Guid creditNoteId,
        Guid? originalInvoiceId,
        Guid productId,
        IReadOnlyList<string> serialNumbers,
        string referenceNumber,
        string performedBy,
        CancellationToken ct = default);

    Task MoveToWorkshopAsync(
        Guid serialNumberId,
        string referenceNumber,
        string performedBy,
        CancellationToken ct = default);

    Task ReturnFromWorkshopAsync(
        Guid serialNumberId,
        string referenceNumber,
        string performedBy,
        CancellationToken ct = default);

    Task<IReadOnlyList<SerialNumberDto>> GetSoldForInvoiceProductAsync(
        Guid invoiceId,
        Guid productId,
        CancellationToken ct = default);

    Task<IReadOnlyList<SerialNumberDto>> SearchAsync(
        string? serialNumber,
        string? productSku,
        string? status,
        int skip,
        int take,
        CancellationToken ct = default);

    Task<IReadOnlyList<SerialNumberDto>> GetAvailableForProductAsync(
        Guid productId,
        CancellationToken ct = default);

    Task<IReadOnlyList<SerialMovementDto>> GetMovementsForSerialAsync(
        Guid serialNumberId,
        CancellationToken ct = default);

    Task<bool> SerialExistsAsync(string serialNumber, CancellationToken ct = default);
}
