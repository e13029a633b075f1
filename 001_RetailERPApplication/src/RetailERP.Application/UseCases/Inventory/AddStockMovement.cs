/*
 * Checks a stock movement, passes it to the inventory repository, optionally writes an audit entry
 * for it, and then commits through the unit of work. The repository add, the audit call and
 * SaveChangesAsync run in that order, so the save comes after both writes. The audit action type
 * is chosen from the movement's reason text: "StockAdjustment" when the reason contains "adjust",
 * otherwise "StockMovement".
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Inventory;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.Inventory;

public sealed class AddStockMovement
{
    private readonly IInventoryRepository _repository;
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Optional recorder; when it is null, movements are stored without any audit entry.
    /// </summary>
    private readonly AuditRecorder? _audit;

    public AddStockMovement(
        IInventoryRepository repository,
        IUnitOfWork unitOfWork,
        AuditRecorder? audit = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
        _audit = audit;
    }

    public async Task ExecuteAsync(StockMovementDto stockMovement, CancellationToken cancellationToken = default)
    {
        if (stockMovement is null)
            throw new ArgumentNullException(nameof(stockMovement));

        if (stockMovement.Id == Guid.Empty)
            throw new ArgumentException("Movement Id cannot be empty.", nameof(stockMovement));

        if (stockMovement.ProductId == Guid.Empty)
            throw new ArgumentException("ProductId cannot be empty.", nameof(stockMovement));

        // Only zero is rejected, so negative deltas pass; IssueStockToExpenseAccount relies on
        // this by sending the negated quantity for stock leaving.
        if (stockMovement.QuantityDelta == 0m)
            throw new ArgumentException("QuantityDelta cannot be zero.", nameof(stockMovement));

        await _repository.AddStockMovementAsync(stockMovement, cancellationToken);

        if (_audit is not null)
        {
            // The audit verb is always "Adjusted"; only the action type changes with the reason.
            var actionType = IsAdjustment(stockMovement.Reason) ? "StockAdjustment" : "StockMovement";
            await _audit.RecordAsync(
                    "Adjusted",
                    actionType,
                    stockMovement.Id.ToString(),
                    stockMovement.Reference,
                    BuildDescription(stockMovement),
                    new Dictionary<string, string?>
                    {
                        ["productId"] = stockMovement.ProductId.ToString(),
                        ["quantityDelta"] = stockMovement.QuantityDelta.ToString("N3"),
                        ["reason"] = stockMovement.Reason
                    },
                    stockMovement.MovedUtc,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Runs last, so if the audit call throws, SaveChangesAsync is never reached.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Plain substring match, ignoring case: "Stock ADJUSTMENT" and "readjusted" both match, while
    /// a null, empty or whitespace reason gives false.
    /// </summary>
    private static bool IsAdjustment(string? reason) =>
        !string.IsNullOrWhiteSpace(reason) &&
        reason.Contains("adjust", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank reasons become "Stock movement" and other reasons are trimmed, e.g. reason " Damaged "
    /// with delta -2 gives "Damaged: -2.000 units"; N3 uses the current culture's separators.
    /// </summary>
    private static string BuildDescription(StockMovementDto movement)
    {
        var reason = string.IsNullOrWhiteSpace(movement.Reason) ? "Stock movement" : movement.Reason.Trim();
        var qty = movement.QuantityDelta.ToString("N3");
        return $"{reason}: {qty} units";
    }
}
