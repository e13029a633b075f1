/*
 * Books a single product receipt from a supplier as one positive stock movement, without any
 * purchase order, journal entry or save. It validates the inputs, builds a reference string from
 * the supplier code, optional reference and optional notes, and hands the movement to
 * AddStockMovement.
 */
using RetailERP.Application.Dtos.Inventory;
using RetailERP.Application.UseCases.Inventory;

namespace RetailERP.Application.UseCases.Purchasing;

public sealed class ReceiveStockFromSupplier
{
    private readonly AddStockMovement _addStockMovement;

    public ReceiveStockFromSupplier(AddStockMovement addStockMovement)
    {
        _addStockMovement = addStockMovement ?? throw new ArgumentNullException(nameof(addStockMovement));
    }

    public async Task ExecuteAsync(
        Guid productId,
        decimal quantityReceived,
        DateTime movedUtc,
        string supplierCode,
        string? reference,
        string? notes,
        CancellationToken ct = default)
    {
        if (productId == Guid.Empty)
            throw new ArgumentException("ProductId cannot be empty.", nameof(productId));

        // Zero and negative quantities are both rejected, so the movement delta is always
        // positive.
        if (quantityReceived <= 0)
            throw new ArgumentException("quantityReceived must be > 0.", nameof(quantityReceived));

        if (string.IsNullOrWhiteSpace(supplierCode))
            throw new ArgumentException("supplierCode is required.", nameof(supplierCode));

        var reason = "PurchaseReceipt";

        var movementReference = BuildReference(supplierCode, reference, notes);

        // A default movedUtc is replaced by the current UTC time. Each call creates a fresh
        // movement id.
        var dto = new StockMovementDto(
            Id: Guid.NewGuid(),
            ProductId: productId,
            QuantityDelta: quantityReceived,
            MovedUtc: movedUtc == default ? DateTime.UtcNow : movedUtc,
            Reason: reason,
            Reference: movementReference);

        await _addStockMovement.ExecuteAsync(dto, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Trims each part and drops blank optional ones. For example, supplier " S01 ", reference null
    /// and notes " late " give "SUP:S01|NOTE:late", and adding reference "INV7" gives
    /// "SUP:S01|REF:INV7|NOTE:late".
    /// </summary>
    private static string BuildReference(string supplierCode, string? reference, string? notes)
    {
        var sup = supplierCode.Trim();
        var r = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        var n = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();

        if (r is null && n is null)
            return $"SUP:{sup}";

        if (r is not null && n is null)
            return $"SUP:{sup}|REF:{r}";

        if (r is null && n is not null)
            return $"SUP:{sup}|NOTE:{n}";

        return $"SUP:{sup}|REF:{r}|NOTE:{n}";
    }
}
