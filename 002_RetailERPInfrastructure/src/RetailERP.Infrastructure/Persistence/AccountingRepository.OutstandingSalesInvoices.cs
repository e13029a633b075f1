/*
 * Finds which of one customer's sales invoices still have a positive balance as of a cutoff date.
 * It loads the customer's invoices up to that date. It then sums receipt allocations (paid and
 * discount) and posted credit notes per invoice up to the same date. It subtracts these from each
 * invoice total in memory and keeps invoices that are still owed, in invoice-date then number
 * order.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Domain.Entities;
using RetailERP.Infrastructure.Persistence.Entities.Sales;

namespace RetailERP.Infrastructure.Persistence;

public sealed partial class AccountingRepository : IAccountingRepository
{
    private async Task<IReadOnlyList<CustomerOutstandingInvoiceDto>> GetCustomerOutstandingSalesInvoicesAsync(Guid customerId, DateTime asOfUtc, CancellationToken cancellationToken)
    {
        // All date filters compare calendar dates only, so anything dated later on the cutoff day
        // still counts.
        var asOfDate = asOfUtc.Date;

        var invoices = await _db.Invoices.AsNoTracking()
            .Where(i => i.CustomerId == customerId && i.InvoiceDate.Date <= asOfDate)
            .OrderBy(i => i.InvoiceDate)
            .ThenBy(i => i.InvoiceNumber)
            .Select(i => new { i.Id, i.InvoiceNumber, i.InvoiceDate, i.Total })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Returning early skips the allocation and credit-note queries, which would otherwise run
        // with an empty id list.
        if (invoices.Count == 0)
            return Array.Empty<CustomerOutstandingInvoiceDto>();

        var invoiceIds = invoices.Select(i => i.Id).ToList();

        var allocations = await _db.CustomerReceiptAllocations.AsNoTracking()
            .Where(a => a.CustomerId == customerId && invoiceIds.Contains(a.InvoiceId) && a.ReceiptDateUtc.Date <= asOfDate)
            .GroupBy(a => a.InvoiceId)
            .Select(g => new { InvoiceId = g.Key, PaidAmount = g.Sum(x => x.PaidAmount), DiscountAmount = g.Sum(x => x.DiscountAmount) })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // The grouping above makes InvoiceId unique, so ToDictionary cannot hit a duplicate key.
        var allocationMap = allocations.ToDictionary(x => x.InvoiceId, x => x);

        var creditNotes = await _db.CustomerCreditNoteHeaders.AsNoTracking()
            .Where(cn => cn.CustomerId == customerId && cn.IsPosted && cn.OriginalInvoiceId.HasValue && invoiceIds.Contains(cn.OriginalInvoiceId.Value) && cn.CreditNoteDate.Date <= asOfDate)
            .GroupBy(cn => cn.OriginalInvoiceId!.Value)
            .Select(g => new { InvoiceId = g.Key, CreditAmount = g.Sum(x => x.TotalAmount) })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var creditMap = creditNotes.ToDictionary(x => x.InvoiceId, x => x.CreditAmount);

        var result = new List<CustomerOutstandingInvoiceDto>();

        foreach (var inv in invoices)
        {
            // A missing entry leaves alloc null and credit at 0m, so unpaid invoices keep their
            // full total.
            allocationMap.TryGetValue(inv.Id, out var alloc);
            creditMap.TryGetValue(inv.Id, out var credit);

            var paid = alloc?.PaidAmount ?? 0m;
            var discount = alloc?.DiscountAmount ?? 0m;
            // For example, total 100.00, paid 60.00, discount 2.00 and credit 37.996 gives 0.004,
            // which rounds to 0.00 and is dropped below.
            var outstanding = Math.Round(inv.Total - paid - discount - credit, 2, MidpointRounding.AwayFromZero);

            // Fully settled or overpaid invoices produce zero or negative values and are left out.
            if (outstanding <= 0m) continue;

            result.Add(new CustomerOutstandingInvoiceDto(
                inv.Id,
                inv.InvoiceNumber ?? string.Empty,
                inv.InvoiceDate,
                Math.Round(inv.Total, 2, MidpointRounding.AwayFromZero),
                Math.Round(paid, 2, MidpointRounding.AwayFromZero),
                Math.Round(discount, 2, MidpointRounding.AwayFromZero),
                outstanding));
        }

        return result;
    }
}
