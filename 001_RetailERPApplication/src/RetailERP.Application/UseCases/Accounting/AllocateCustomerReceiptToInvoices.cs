/*
 * Finds a customer's receipts that still carry credit not yet applied, and applies that credit to
 * the customer's outstanding invoices. GetUnallocatedReceiptsAsync works out each receipt's
 * remaining credit from its recorded allocations. ExecuteAsync calls it to find the target
 * receipt, checks every requested line against the outstanding invoices and that remaining credit,
 * writes one allocation record per line, optionally records an audit entry, and commits through
 * the unit of work. All validation runs before the first allocation is written, so a rejected line
 * stops the request before any record is made.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Customers;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Domain.Entities;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class AllocateCustomerReceiptToInvoices
{
    /// <summary>
    /// ExecuteAsync reads and writes through this unit of work's Customers repository. It calls
    /// SaveChangesAsync only after every allocation and the audit entry have been issued.
    /// </summary>
    private readonly IUnitOfWork _uow;
    /// <summary>
    /// Optional; when it is null, allocations are saved without an audit entry.
    /// </summary>
    private readonly AuditRecorder _audit;

    public AllocateCustomerReceiptToInvoices(IUnitOfWork uow, AuditRecorder? audit = null)
    {
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        _audit = audit;
    }

    /// <summary>
    /// One receipt with credit left to apply. UnallocatedAmount is ReceiptAmount minus
    /// AllocatedAmount, each rounded to cents.
    /// </summary>
    public sealed record UnallocatedReceipt(
        Guid CustomerId,
        string CustomerCode,
        string CustomerName,
        string ReceiptReference,
        DateTime ReceiptDateUtc,
        string PaymentMethod,
        decimal ReceiptAmount,
        decimal AllocatedAmount,
        decimal UnallocatedAmount);

    /// <summary>
    /// Loads the customer to get its code, searches receipts by that code, and recomputes each
    /// receipt's allocated total from its allocation records.
    /// </summary>
    public async Task<IReadOnlyList<UnallocatedReceipt>> GetUnallocatedReceiptsAsync(Guid customerId, CancellationToken ct = default)
    {
        if (customerId == Guid.Empty) throw new ArgumentException("Customer is required.", nameof(customerId));

        var customer = await _uow.Customers.GetByIdAsync(customerId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Customer not found.");

        var receipts = await _uow.Customers.SearchCustomerReceiptsAsync(customer.CustomerCode, false, null, ct).ConfigureAwait(false);
        var result = new List<UnallocatedReceipt>();

        // Reversed receipts carry no usable credit. The customer id is checked again because the
        // search is keyed by customer code.
        foreach (var receipt in receipts.Where(r => !r.IsReversed && r.CustomerId == customerId))
        {
            var allocations = await _uow.Customers
                .GetCustomerReceiptAllocationsByReferenceAsync(customerId, receipt.ReceiptReference, ct)
                .ConfigureAwait(false);

            // Discount amounts count as applied credit, the same as cash.
            var allocated = Math.Round(allocations.Sum(a => a.PaidAmount + a.DiscountAmount), 2, MidpointRounding.AwayFromZero);
            var unallocated = Math.Round(receipt.TotalAmount - allocated, 2, MidpointRounding.AwayFromZero);

            // A residue of one cent or less counts as fully allocated: a 500.00 receipt with
            // 499.99 allocated leaves 0.01 and is skipped.
            if (unallocated <= 0.01m)
            {
                continue;
            }

            result.Add(new UnallocatedReceipt(
                customerId,
                receipt.CustomerCode,
                receipt.CustomerName,
                receipt.ReceiptReference,
                receipt.ReceiptDateUtc,
                receipt.PaymentMethod,
                receipt.TotalAmount,
                allocated,
                unallocated));
        }

        // Newest receipts come first; receipts with the same date-time are ordered by reference.
        return result.OrderByDescending(r => r.ReceiptDateUtc).ThenBy(r => r.ReceiptReference).ToList();
    }

    public async Task ExecuteAsync(
        Guid customerId,
        string receiptReference,
        IReadOnlyList<CustomerReceiptAllocationDto> allocations,
        CancellationToken ct = default)
    {
        if (customerId == Guid.Empty) throw new ArgumentException("Customer is required.", nameof(customerId));
        if (string.IsNullOrWhiteSpace(receiptReference)) throw new ArgumentException("Receipt reference is required.", nameof(receiptReference));
        if (allocations is null || allocations.Count == 0) throw new ArgumentException("At least one allocation line is required.", nameof(allocations));

        var customer = await _uow.Customers.GetByIdAsync(customerId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Customer not found.");

        // The target comes from the freshly computed unallocated list, so a reversed, unknown or
        // fully allocated receipt fails here. The reference match is trimmed and ignores case.
        var unallocatedList = await GetUnallocatedReceiptsAsync(customerId, ct).ConfigureAwait(false);
        var target = unallocatedList.FirstOrDefault(r =>
                         string.Equals(r.ReceiptReference, receiptReference.Trim(), StringComparison.OrdinalIgnoreCase))
                     ?? throw new InvalidOperationException(
                         $"No unallocated credit found for receipt '{receiptReference}'.");

        var outstanding = await _uow.Customers.GetCustomerOutstandingInvoicesAsync(customerId, ct).ConfigureAwait(false);
        // Keyed by invoice id for the per-line lookup; a line whose invoice is missing here is
        // rejected as not outstanding.
        var outstandingById = outstanding.ToDictionary(x => x.InvoiceId);

        decimal totalNew = 0;
        foreach (var line in allocations)
        {
            if (line.InvoiceId == Guid.Empty) throw new InvalidOperationException("Allocation invoice is required.");
            if (line.PaidAmount < 0 || line.DiscountAmount < 0) throw new InvalidOperationException("Allocation amounts cannot be negative.");
            // Any discount above 0.0005 is rejected, so only cash amounts can be allocated, though
            // the discount value is still passed on to the record.
            if (line.DiscountAmount > 0.0005m)
            {
                throw new InvalidOperationException(
                    "A settlement discount is not entered on a receipt. Issue a customer credit note so output VAT is reduced, then allocate only the cash received.");
            }

            if (line.PaidAmount + line.DiscountAmount <= 0) throw new InvalidOperationException($"Allocation for {line.InvoiceNumber} must have a positive paid and/or discount amount.");

            if (!outstandingById.TryGetValue(line.InvoiceId, out var inv))
                throw new InvalidOperationException($"Invoice {line.InvoiceNumber} is not outstanding.");

            // A line may exceed the invoice's outstanding amount by at most one cent: 100.00
            // outstanding accepts 100.01 but not 100.02.
            var applied = Math.Round(line.PaidAmount + line.DiscountAmount, 2, MidpointRounding.AwayFromZero);
            if (applied > inv.OutstandingAmount + 0.01m)
                throw new InvalidOperationException(
                    $"Allocation for {line.InvoiceNumber} ({applied:N2}) exceeds outstanding ({inv.OutstandingAmount:N2}).");

            totalNew += applied;
        }

        totalNew = Math.Round(totalNew, 2, MidpointRounding.AwayFromZero);
        // The total gets the same one-cent tolerance: with 100.00 unallocated, lines of 60.00 and
        // 40.01 pass, while 60.00 and 40.02 do not.
        if (totalNew > target.UnallocatedAmount + 0.01m)
            throw new InvalidOperationException(
                $"Allocation total ({totalNew:N2}) exceeds unallocated credit ({target.UnallocatedAmount:N2}).");

        // The receipt's own stored payment method is preferred; the method from the unallocated
        // summary is used when the lookup returns null.
        var paymentMethod = await _uow.Customers
            .GetCustomerReceiptPaymentMethodAsync(customerId, target.ReceiptReference, ct)
            .ConfigureAwait(false) ?? target.PaymentMethod;

        // One timestamp serves all lines and the audit entry, so they share the same allocation
        // time.
        var now = DateTime.UtcNow;
        foreach (var line in allocations)
        {
            // PaidAmount and DiscountAmount are recorded as entered; the rounding above only
            // affected validation and the audit total.
            await _uow.Customers.RecordCustomerReceiptAllocationAsync(
                    customerId,
                    line.InvoiceId,
                    line.InvoiceNumber,
                    now,
                    target.ReceiptReference,
                    paymentMethod,
                    line.PaidAmount,
                    line.DiscountAmount,
                    ct)
                .ConfigureAwait(false);
        }

        if (_audit is not null)
        {
            await _audit.RecordAsync(
                    "Adjusted",
                    "CustomerReceipt",
                    target.ReceiptReference,
                    target.ReceiptReference,
                    $"Allocated {totalNew:N2} from receipt credit to invoices for {customer.CustomerCode}",
                    new Dictionary<string, string?>
                    {
                        ["amount"] = totalNew.ToString("N2"),
                        ["receipt"] = target.ReceiptReference,
                        ["lines"] = allocations.Count.ToString(),
                    },
                    now,
                    ct)
                .ConfigureAwait(false);
        }

        // A single commit, made after all allocation records and the optional audit entry have
        // been issued.
        await _uow.SaveChangesAsync(ct).ConfigureAwait(false);
    }
}
