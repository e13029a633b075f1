/*
 * Creates a purchase order header for a supplier code, then adds its lines and optionally records
 * an audit entry before saving through the unit of work. The order number, supplier code and each
 * SKU are trimmed before use. Lines are checked one at a time as they are added, so an invalid
 * line throws after the header and earlier lines have been written, and the final save is not
 * reached. Products are passed as SKU text, and this class does not look them up itself.
 */
namespace RetailERP.Application.UseCases.Purchasing;

using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.UseCases.Audit;

public sealed class CreatePurchaseOrder
{
    private readonly IPurchasingRepository _purchasing;
    private readonly IUnitOfWork _uow;
    private readonly AuditRecorder? _audit;

    public CreatePurchaseOrder(IPurchasingRepository purchasing, IUnitOfWork uow, AuditRecorder? audit = null)
    {
        _purchasing = purchasing ?? throw new ArgumentNullException(nameof(purchasing));
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        _audit = audit;
    }

    /// <summary>
    /// UnitCost may be zero but not negative. Quantity must be greater than zero.
    /// </summary>
    public sealed record Line(string ProductSku, decimal Quantity, decimal UnitCost, string? Notes);

    public async Task<Guid> ExecuteAsync(
        string purchaseOrderNumber,
        string supplierCode,
        DateTime orderDateUtc,
        string? headerNotes,
        IReadOnlyList<Line> lines,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(purchaseOrderNumber))
        {
            throw new ArgumentException("Purchase order number is required.", nameof(purchaseOrderNumber));
        }

        if (string.IsNullOrWhiteSpace(supplierCode))
        {
            throw new ArgumentException("Supplier code is required.", nameof(supplierCode));
        }

        if (lines is null || lines.Count == 0)
        {
            throw new ArgumentException("At least one line is required.", nameof(lines));
        }

        // An unset order date becomes the current UTC time. The trimmed order number and supplier
        // code are what get stored.
        Guid poId = await _purchasing.CreatePurchaseOrderAsync(
                purchaseOrderNumber.Trim(),
                supplierCode.Trim(),
                orderDateUtc == default ? DateTime.UtcNow : orderDateUtc,
                headerNotes,
                ct)
            .ConfigureAwait(false);

        foreach (Line line in lines)
        {
            if (string.IsNullOrWhiteSpace(line.ProductSku))
            {
                throw new ArgumentException("Line ProductSku is required.", nameof(lines));
            }

            if (line.Quantity <= 0m)
            {
                throw new ArgumentException("Line Quantity must be > 0.", nameof(lines));
            }

            // Zero cost is accepted here, unlike the check on stock products when goods are
            // received.
            if (line.UnitCost < 0m)
            {
                throw new ArgumentException("Line UnitCost cannot be negative.", nameof(lines));
            }

            await _purchasing
                .AddPurchaseOrderLineAsync(poId, line.ProductSku.Trim(), line.Quantity, line.UnitCost, line.Notes, ct)
                .ConfigureAwait(false);
        }

        // The audit record carries the trimmed order number as its reference and the line count as
        // metadata. It runs only when an AuditRecorder was supplied.
        if (_audit is not null)
        {
            await _audit.RecordAsync(
                    "Created",
                    "PurchaseOrder",
                    poId.ToString(),
                    purchaseOrderNumber.Trim(),
                    $"Purchase order {purchaseOrderNumber.Trim()} created for supplier {supplierCode.Trim()}",
                    new Dictionary<string, string?>
                    {
                        ["supplierCode"] = supplierCode.Trim(),
                        ["lineCount"] = lines.Count.ToString()
                    },
                    orderDateUtc == default ? DateTime.UtcNow : orderDateUtc,
                    ct)
                .ConfigureAwait(false);
        }

        // The header, the lines and any audit record are committed here, so an exception before
        // this point leaves the save uncalled.
        await _uow.SaveChangesAsync(ct).ConfigureAwait(false);

        return poId;
    }
}
