/*
 * Defines a reconciliation use case and the request DTOs it accepts. ExecuteAsync checks only that
 * a request was supplied and then throws InvalidOperationException on every call, so callers must
 * treat manual reconciliation as unavailable and handle that exception.
 */
namespace RetailERP.Application.UseCases.Accounting;

public sealed class ReconcileTransactionUseCase
{
    private readonly RetailERP.Application.Abstractions.Persistence.IUnitOfWork _uow;

    public ReconcileTransactionUseCase(RetailERP.Application.Abstractions.Persistence.IUnitOfWork uow)
    {
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
    }

    public Task ExecuteAsync(ReconciliationRequestDto request, CancellationToken ct = default)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));

        // The method is not async, so this throw happens at the call site before any Task is
        // returned. An awaiting caller sees it as a direct exception rather than as a faulted
        // task.
        throw new InvalidOperationException(
            "Manual Reconciliation is not active yet. Complete Customer Receipts stabilisation first, then enable reconciliation in a controlled phase.");
    }
}

public sealed class ReconciliationRequestDto
{
    public ReconciliationTargetType TargetType { get; set; }
    public Guid? PartyId { get; set; }
    public string? PartyCode { get; set; }
    public string? Reference { get; set; }
    public RetailERP.Application.Dtos.Accounting.PaymentMethod Method { get; set; }
    public DateTime ReconciliationDateUtc { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// Items defaults to an empty list, so consumers can enumerate it without a null check.
    /// NewAllocations has no default and may be null.
    /// </summary>
    public IReadOnlyList<ReconciliationItemDto> Items { get; set; } = Array.Empty<ReconciliationItemDto>();
    public IReadOnlyList<ReconciliationAllocationDto>? NewAllocations { get; set; }
}

public sealed class ReconciliationItemDto
{
    public Guid AllocationId { get; set; }
}

public sealed class ReconciliationAllocationDto
{
    public Guid InvoiceId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public decimal PaidAmount { get; set; }
    public decimal DiscountAmount { get; set; }
}
