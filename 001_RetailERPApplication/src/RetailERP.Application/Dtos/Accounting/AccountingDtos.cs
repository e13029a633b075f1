/*
 * Immutable records carry customer receipts, each with a total and per-invoice allocations of paid
 * and discount amounts, and flattened receipt summaries; a mutable class holds a financial
 * period's year, number, date range and closed and current flags.
 */
namespace RetailERP.Application.Dtos.Accounting;

/// <summary>
/// BankAccountId, Reference and Notes are nullable, so consumers must handle receipts without them.
/// </summary>
public sealed record CustomerReceiptDto(
    Guid CustomerId,
    string CustomerCode,
    DateTime ReceiptDate,
    PaymentMethod PaymentMethod,
    Guid? BankAccountId,
    string? Reference,
    string? Notes,
    decimal TotalAmount,
    IReadOnlyList<CustomerReceiptAllocationDto> Allocations);

public sealed record CustomerReceiptAllocationDto(
    Guid InvoiceId,
    string InvoiceNumber,
    DateTime InvoiceDate,
    decimal OutstandingAmount,
    decimal PaidAmount,
    decimal DiscountAmount);

/// <summary>
/// Unlike CustomerReceiptDto, this record holds the payment method as a string, and its date is
/// named as UTC.
/// </summary>
public sealed record CustomerReceiptSummaryDto(
    Guid CustomerId,
    string CustomerCode,
    string CustomerName,
    string ReceiptReference,
    DateTime ReceiptDateUtc,
    string PaymentMethod,
    decimal TotalAmount,
    int AllocationCount,
    bool IsReversed);

public sealed record CustomerReceiptAllocationSummaryDto(
    Guid InvoiceId,
    string InvoiceNumber,
    string ReceiptReference);

public sealed class FinancialPeriodDto
{
    public Guid Id { get; set; }
    public int FinancialYear { get; set; }
    public int PeriodNumber { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public bool IsClosed { get; set; }
    public bool IsCurrent { get; set; }
}
