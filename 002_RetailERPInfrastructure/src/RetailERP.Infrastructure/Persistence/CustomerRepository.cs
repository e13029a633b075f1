/*
 * Reads and writes customers through an Entity Framework Core context, computes each customer's
 * outstanding invoices, and reports customer receipts. Writes are staged on the shared context: no
 * method here calls SaveChanges, so the caller must save. The one exception is
 * RemoveCustomerReceiptAllocationsByReferenceAsync, which deletes in the database at once. An
 * invoice's outstanding balance is its total less summed receipt allocations (paid plus discount)
 * and posted credit notes. Take-on balances and customer-level credits from
 * TakeOnOutstandingCalculator are then merged in. Posted receipt totals come from parsing journal
 * entry references of the form "CUS:<guid>|...RCPT:<ref>|...", where "|REV" marks a reversal.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Customers;
using RetailERP.Application.Dtos.Accounting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RetailERP.Infrastructure.Persistence;

/// <summary>
/// Read methods use AsNoTracking. UpdateAsync and DeleteAsync load tracked entities, so the context
/// can detect their changes when the caller saves.
/// </summary>
public sealed class CustomerRepository : ICustomerRepository
{
    /// <summary>
    /// The one context every method reads from and stages writes on; its lifetime and saving belong
    /// to the caller.
    /// </summary>
    private readonly RetailErpDbContext _db;

    public CustomerRepository(RetailErpDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Rows are materialised first and then mapped in memory, because MapToDto uses reflection,
    /// which the database query cannot translate.
    /// </summary>
    public async Task<IReadOnlyList<CustomerDto>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var entities = await _db.Customers
            .AsNoTracking()
            .OrderBy(c => c.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return entities.Select(MapToDto).ToList();
    }

    public async Task<CustomerDto?> GetByIdAsync(Guid customerId, CancellationToken cancellationToken = default)
    {
        var entity = await _db.Customers
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == customerId, cancellationToken)
            .ConfigureAwait(false);

        return entity is null ? null : MapToDto(entity);
    }

    /// <summary>
    /// A null, empty or whitespace code returns null without a query. Otherwise the trimmed code
    /// must equal the stored code, using the database's own comparison.
    /// </summary>
    public async Task<CustomerDto?> GetByCodeAsync(string customerCode, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(customerCode))
            return null;

        var code = customerCode.Trim();

        var entity = await _db.Customers
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.CustomerCode != null && c.CustomerCode == code, cancellationToken)
            .ConfigureAwait(false);

        return entity is null ? null : MapToDto(entity);
    }

    /// <summary>
    /// Returns the first page of up to 50 matches in Id order.
    /// </summary>
    public Task<IReadOnlyList<CustomerDto>> SearchAsync(string searchText, CancellationToken cancellationToken = default)
    {
        return SearchAsync(searchText, 0, 50, cancellationToken);
    }

    public async Task<IReadOnlyList<CustomerDto>> SearchAsync(string searchText, int skip, int take, CancellationToken cancellationToken = default)
    {
        // A negative skip becomes 0 and a take of zero or less becomes 50. For example, skip -5
        // with take 0 runs as skip 0, take 50.
        if (skip < 0) skip = 0;
        if (take <= 0) take = 50;

        var query = _db.Customers
            .AsNoTracking()
            .OrderBy(c => c.Id);

        // With no search text, paging runs in the database over all customers.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            var pageAll = await query.Skip(skip).Take(take).ToListAsync(cancellationToken).ConfigureAwait(false);
            return pageAll.Select(MapToDto).ToList();
        }

        var term = searchText.Trim();

        // With a term, every customer is loaded and MatchesTerm filters in memory, since it
        // reflects over all string properties. Skip and take then count matches, not rows: skip
        // 10, take 5 returns matches 11 to 15 in Id order.
        var candidates = await query
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var filtered = candidates.Where(e => MatchesTerm(e, term)).Skip(skip).Take(take);

        return filtered.Select(MapToDto).ToList();
    }

    public async Task<CustomerDto> CreateAsync(CreateCustomerDto dto, CancellationToken cancellationToken = default)
    {
        if (dto is null) throw new ArgumentNullException(nameof(dto));

        var entity = new CustomerEntity();

        // The Id is generated before the copy. If the DTO has a readable property named Id,
        // CopyByName overwrites this value.
        TrySet(entity, "Id", Guid.NewGuid());

        CopyByName(dto, entity);

        // Set after the copy, so a new customer is active whatever the DTO held.
        entity.IsActive = true;

        // TrySet quietly does nothing if the entity has no writable CreatedUtc property.
        TrySet(entity, "CreatedUtc", DateTime.UtcNow);

        // Only marks the entity as Added. The returned DTO is built from the in-memory entity
        // before anything is saved.
        await _db.Customers.AddAsync(entity, cancellationToken).ConfigureAwait(false);

        return MapToDto(entity);
    }

    public async Task<CustomerDto?> UpdateAsync(Guid customerId, UpdateCustomerDto dto, CancellationToken cancellationToken = default)
    {
        if (dto is null) throw new ArgumentNullException(nameof(dto));

        // Loaded with tracking so that the copied values are saved as updates.
        var existing = await _db.Customers.FirstOrDefaultAsync(c => c.Id == customerId, cancellationToken).ConfigureAwait(false);
        if (existing is null) return null;

        // The key is excluded so it is never overwritten. The exclusion set ignores case, matching
        // CopyByName's case-insensitive name matching.
        CopyByName(dto, existing, excludedTargetPropertyNames: new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Id" });

        // Assigned explicitly, so the active flag follows the DTO even if the copy skipped it.
        existing.IsActive = dto.IsActive;

        TrySet(existing, "UpdatedUtc", DateTime.UtcNow);

        return MapToDto(existing);
    }

    public async Task<bool> DeleteAsync(Guid customerId, CancellationToken cancellationToken = default)
    {
        // Returns false when no such customer exists. Otherwise Remove only marks the entity, and
        // the row goes when the caller saves.
        var existing = await _db.Customers.FirstOrDefaultAsync(c => c.Id == customerId, cancellationToken).ConfigureAwait(false);
        if (existing is null) return false;

        _db.Customers.Remove(existing);
        return true;
    }

    public async Task<IReadOnlyList<CustomerOutstandingInvoiceDto>> GetCustomerOutstandingInvoicesAsync(Guid customerId, CancellationToken cancellationToken = default)
    {
        // Sales invoice candidates are resolved here so customer statements can apply customer
        // credit notes as a second settlement layer after receipts/allocations.
        var invoices = await GetCustomerOutstandingSalesInvoicesAsync(customerId, cancellationToken).ConfigureAwait(false);

        // Each take-on item is a pair; only its second element, the outstanding DTO, is used here.
        var takeOns = await TakeOnOutstandingCalculator
            .GetCustomerAsync(_db, customerId, null, cancellationToken)
            .ConfigureAwait(false);

        // The result is looked up by customer id below, so each entry holds one customer's credit
        // total.
        var creditByInvoice = await TakeOnOutstandingCalculator
            .GetCustomerCreditsAsync(_db, customerId, null, cancellationToken)
            .ConfigureAwait(false);

        // A customer with no take-on credit gets 0.
        var takeOnCredit = creditByInvoice.TryGetValue(customerId, out var taxOnCreditValue)
            ? taxOnCreditValue
            : 0m;

        // Sales invoices and take-on items are merged and sorted by date, then number, before
        // ApplyCredit sees them.
        var combined = invoices
            .Concat(takeOns.Select(t => t.Item2))
            .OrderBy(x => x.InvoiceDate)
            .ThenBy(x => x.InvoiceNumber)
            .ToList();

        // Sorted again after ApplyCredit, so the returned order does not depend on the order
        // ApplyCredit yields.
        return TakeOnOutstandingCalculator
            .ApplyCredit(combined, takeOnCredit)
            .OrderBy(x => x.InvoiceDate)
            .ThenBy(x => x.InvoiceNumber)
            .ToList();
    }

    /// <summary>
    /// Same calculation as the single-customer version, across all customers. Each customer's
    /// credit is applied only to that customer's items.
    /// </summary>
    public async Task<IReadOnlyList<CustomerOutstandingInvoiceDto>> GetAllCustomerOutstandingInvoicesAsync(
        CancellationToken cancellationToken = default)
    {
        var invoices = await GetAllCustomerOutstandingSalesInvoicesAsync(cancellationToken).ConfigureAwait(false);

        var takeOns = await TakeOnOutstandingCalculator
            .GetCustomerAsync(_db, null, null, cancellationToken)
            .ConfigureAwait(false);

        var creditByInvoice = await TakeOnOutstandingCalculator
            .GetCustomerCreditsAsync(_db, null, null, cancellationToken)
            .ConfigureAwait(false);

        // With no credits at all, nothing needs grouping by customer, so the lists are merged and
        // sorted directly.
        if (creditByInvoice.Count == 0)
        {
            return invoices.Concat(takeOns.Select(t => t.Item2))
                .OrderBy(x => x.InvoiceDate)
                .ThenBy(x => x.InvoiceNumber)
                .ToList();
        }

        // Split combined outstanding by customer when credits exist
        var salesInvoiceIds = invoices
            .Select(i => i.InvoiceId)
            .ToList();

        // The sales invoice DTOs carry no customer id, so each invoice's customer is read back
        // from Invoices by id.
        var customerBySalesInvoice = await _db.Invoices
            .AsNoTracking()
            .Where(i => salesInvoiceIds.Contains(i.Id))
            .Select(i => new { i.Id, i.CustomerId })
            .ToDictionaryAsync(x => x.Id, x => x.CustomerId, cancellationToken)
            .ConfigureAwait(false);

        // A sales invoice whose id is not found maps to Guid.Empty, and all such invoices fall
        // into one group. Take-on pairs already carry their customer id as the first element.
        var all = invoices.Select(i => (customerBySalesInvoice.TryGetValue(i.InvoiceId, out var cid) ? cid : Guid.Empty, i))
            .Concat(takeOns.Select(t => (t.Item1, t.Item2)));

        var result = new List<CustomerOutstandingInvoiceDto>();

        foreach (var grp in all.GroupBy(x => x.Item1))
        {
            // When a customer has no entry, TryGetValue leaves credit at 0.
            creditByInvoice.TryGetValue(grp.Key, out var credit);
            result.AddRange(TakeOnOutstandingCalculator.ApplyCredit(grp.Select(x => x.Item2), credit));
        }

        // Groups are appended customer by customer, so the combined list is sorted back into date
        // and number order.
        return result
            .OrderBy(x => x.InvoiceDate)
            .ThenBy(x => x.InvoiceNumber)
            .ToList();
    }

    /// <summary>
    /// Only invoices whose status upper-cases to "ACCEPTED" count, so "accepted" and "Accepted"
    /// match too.
    /// </summary>
    private async Task<IReadOnlyList<CustomerOutstandingInvoiceDto>> GetCustomerOutstandingSalesInvoicesAsync(Guid customerId, CancellationToken cancellationToken)
    {
        var invoices = await _db.Invoices
            .AsNoTracking()
            .Where(i => i.CustomerId == customerId && i.Status != null && i.Status.ToUpper() == "ACCEPTED")
            .Select(i => new
            {
                i.Id,
                i.InvoiceNumber,
                i.InvoiceDate,
                Amount = i.Total
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // No accepted invoices means no allocation or credit-note queries are run.
        if (invoices.Count == 0)
            return [];

        var invoiceIds = invoices.Select(i => i.Id).ToList();

        // Allocations are restricted to both this customer and these invoice ids; the id list
        // becomes an IN clause.
        var allocations = await _db.CustomerReceiptAllocations
            .AsNoTracking()
            .Where(a => a.CustomerId == customerId && invoiceIds.Contains(a.InvoiceId))
            .Select(a => new
            {
                a.InvoiceId,
                a.PaidAmount,
                a.DiscountAmount
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Grouped in memory, so one entry holds the summed paid and discount for all receipts
        // against an invoice.
        var allocByInvoice = allocations
            .GroupBy(a => a.InvoiceId)
            .ToDictionary(
                g => g.Key,
                g => new
                {
                    Paid = g.Sum(x => x.PaidAmount),
                    Discount = g.Sum(x => x.DiscountAmount)
                });

        // Only posted credit notes linked to one of these invoices through OriginalInvoiceId
        // count. They are summed per invoice in the database.
        var creditByInvoice = await _db.CustomerCreditNoteHeaders
            .AsNoTracking()
            .Where(cn => cn.CustomerId == customerId && cn.IsPosted && cn.OriginalInvoiceId.HasValue && invoiceIds.Contains(cn.OriginalInvoiceId.Value))
            .GroupBy(cn => cn.OriginalInvoiceId!.Value)
            .Select(g => new
            {
                InvoiceId = g.Key,
                CreditAmount = g.Sum(x => x.TotalAmount)
            })
            .ToDictionaryAsync(x => x.InvoiceId, x => x.CreditAmount, cancellationToken)
            .ConfigureAwait(false);

        var result = new List<CustomerOutstandingInvoiceDto>();

        foreach (var invoice in invoices)
        {
            decimal paid = 0m;
            decimal discount = 0m;

            if (allocByInvoice.TryGetValue(invoice.Id, out var alloc))
            {
                paid = alloc.Paid;
                discount = alloc.Discount;
            }

            // An invoice with no credit notes leaves creditAmount at 0.
            creditByInvoice.TryGetValue(invoice.Id, out var creditAmount);

            // Example: total 1000, paid 600, discount 20 and credit 100 give 280.
            var outstanding = invoice.Amount - paid - discount - creditAmount;
            // Rounds to cents with halves away from zero, so 0.005 becomes 0.01 and -0.005 becomes
            // -0.01.
            outstanding = decimal.Round(outstanding, 2, MidpointRounding.AwayFromZero);

            // Fully settled or overpaid invoices, at zero or below after rounding, are left out.
            if (outstanding <= 0m)
                continue;

            result.Add(new CustomerOutstandingInvoiceDto(
                invoice.Id,
                invoice.InvoiceNumber ?? string.Empty,
                invoice.InvoiceDate,
                invoice.Amount,
                paid,
                discount,
                outstanding));
        }

        return result
            .OrderBy(x => x.InvoiceDate)
            .ThenBy(x => x.InvoiceNumber)
            .ToList();
    }

    /// <summary>
    /// Same steps as the single-customer version, but no query here filters by customer.
    /// </summary>
    private async Task<IReadOnlyList<CustomerOutstandingInvoiceDto>> GetAllCustomerOutstandingSalesInvoicesAsync(
        CancellationToken cancellationToken)
    {
        var invoices = await _db.Invoices
            .AsNoTracking()
            .Where(i => i.Status != null && i.Status.ToUpper() == "ACCEPTED")
            .Select(i => new
            {
                i.Id,
                i.InvoiceNumber,
                i.InvoiceDate,
                Amount = i.Total
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (invoices.Count == 0)
            return [];

        var invoiceIds = invoices.Select(i => i.Id).ToList();

        var allocations = await _db.CustomerReceiptAllocations
            .AsNoTracking()
            .Where(a => invoiceIds.Contains(a.InvoiceId))
            .Select(a => new
            {
                a.InvoiceId,
                a.PaidAmount,
                a.DiscountAmount
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var allocByInvoice = allocations
            .GroupBy(a => a.InvoiceId)
            .ToDictionary(
                g => g.Key,
                g => new
                {
                    Paid = g.Sum(x => x.PaidAmount),
                    Discount = g.Sum(x => x.DiscountAmount)
                });

        var creditByInvoice = await _db.CustomerCreditNoteHeaders
            .AsNoTracking()
            .Where(cn => cn.IsPosted && cn.OriginalInvoiceId.HasValue && invoiceIds.Contains(cn.OriginalInvoiceId.Value))
            .GroupBy(cn => cn.OriginalInvoiceId!.Value)
            .Select(g => new
            {
                InvoiceId = g.Key,
                CreditAmount = g.Sum(x => x.TotalAmount)
            })
            .ToDictionaryAsync(x => x.InvoiceId, x => x.CreditAmount, cancellationToken)
            .ConfigureAwait(false);

        var result = new List<CustomerOutstandingInvoiceDto>();

        foreach (var invoice in invoices)
        {
            decimal paid = 0m;
            decimal discount = 0m;

            if (allocByInvoice.TryGetValue(invoice.Id, out var alloc))
            {
                paid = alloc.Paid;
                discount = alloc.Discount;
            }

            creditByInvoice.TryGetValue(invoice.Id, out var creditAmount);

            var outstanding = invoice.Amount - paid - discount - creditAmount;
            outstanding = decimal.Round(outstanding, 2, MidpointRounding.AwayFromZero);

            if (outstanding <= 0m)
                continue;

            result.Add(new CustomerOutstandingInvoiceDto(
                invoice.Id,
                invoice.InvoiceNumber ?? string.Empty,
                invoice.InvoiceDate,
                invoice.Amount,
                paid,
                discount,
                outstanding));
        }

        return result
            .OrderBy(x => x.InvoiceDate)
            .ThenBy(x => x.InvoiceNumber)
            .ToList();
    }

    /// <summary>
    /// Records a durable customer receipt allocation at posting time.
    /// </summary>
    public async Task RecordCustomerReceiptAllocationAsync(
        Guid customerId,
        Guid invoiceId,
        string invoiceNumber,
        DateTime receiptDateUtc,
        string receiptReference,
        string paymentMethod,
        decimal paidAmount,
        decimal discountAmount,
        CancellationToken cancellationToken = default)
    {
        // Null text arguments are stored as empty strings. The reference is stored as passed,
        // neither trimmed nor case-changed, and the entity is only staged until the caller saves.
        var entity = new RetailERP.Infrastructure.Persistence.Entities.Sales.CustomerReceiptAllocationEntity
        {
            Id = Guid.NewGuid(),
            CustomerId = customerId,
            InvoiceId = invoiceId,
            InvoiceNumber = invoiceNumber ?? string.Empty,
            ReceiptDateUtc = receiptDateUtc,
            ReceiptReference = receiptReference ?? string.Empty,
            PaymentMethod = paymentMethod ?? string.Empty,
            PaidAmount = paidAmount,
            DiscountAmount = discountAmount,
            CreatedUtc = DateTime.UtcNow
        };

        await _db.Set<RetailERP.Infrastructure.Persistence.Entities.Sales.CustomerReceiptAllocationEntity>()
            .AddAsync(entity, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Builds one summary per receipt from two sources. Receipts posted to the journal give net
    /// posted amounts. Allocation groups with no posted journal entry give the sum of their
    /// allocations. The result is then filtered by amount, date and payment method.
    /// </summary>
    public async Task<IReadOnlyList<CustomerReceiptSummaryDto>> SearchCustomerReceiptsAsync(
        string? customerCode,
        bool cashOnly,
        DateTime? fromUtc,
        CancellationToken cancellationToken = default)
    {
        Guid? customerIdFilter = null;
        if (!string.IsNullOrWhiteSpace(customerCode))
        {
            var code = customerCode.Trim();
            var customer = await _db.Customers
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.CustomerCode != null && c.CustomerCode == code, cancellationToken)
                .ConfigureAwait(false);

            // A customer code that matches no customer returns an empty list at once.
            if (customer is null)
                return Array.Empty<CustomerReceiptSummaryDto>();

            customerIdFilter = customer.Id;
        }

        var query = _db.Set<RetailERP.Infrastructure.Persistence.Entities.Sales.CustomerReceiptAllocationEntity>()
            .AsNoTracking();

        if (customerIdFilter.HasValue)
            query = query.Where(x => x.CustomerId == customerIdFilter.Value);

        // Every allocation is loaded (all customers unless a code was given) and grouped in
        // memory.
        var dto = await query.ToListAsync(cancellationToken).ConfigureAwait(false);

        // The key is customer id plus trimmed, upper-cased reference, the same shape as the keys
        // from LoadPostedReceiptsAsync, so the two sources can be matched.
        var allocByKey = dto
            .GroupBy(x => (x.CustomerId, Ref: (x.ReceiptReference ?? string.Empty).Trim().ToUpperInvariant()))
            .ToDictionary(g => g.Key, g => g.ToList());

        var posted = await LoadPostedReceiptsAsync(customerIdFilter, cancellationToken).ConfigureAwait(false);
        // Reversed references are loaded for all customers, whatever the code filter.
        var reversals = await LoadReversedReceiptReferencesAsync(cancellationToken).ConfigureAwait(false);
        var receipts = new List<(Guid CustomerId, string ReceiptReference, DateTime LatestAllocationDateUtc, string PaymentMethod, decimal TotalAmount, int AllocationCount, bool HasReversal)>();

        foreach (var posting in posted.Values)
        {
            allocByKey.TryGetValue((posting.CustomerId, posting.Reference.ToUpperInvariant()), out var allocations);
            // Receipts whose net posted amount is 0.005 or less are skipped. For example, 500
            // posted and then reversed for 500 nets to 0 and is dropped.
            if (posting.NetAmount <= 0.005m)
                continue;

            // The journal's METHOD segment wins; if it is blank, the first allocation's method is
            // used.
            var method = string.IsNullOrWhiteSpace(posting.Method)
                ? allocations?.FirstOrDefault()?.PaymentMethod ?? string.Empty
                : posting.Method;

            receipts.Add((
                posting.CustomerId,
                posting.Reference,
                posting.LatestPostedUtc,
                method,
                Math.Round(posting.NetAmount, 2, MidpointRounding.AwayFromZero),
                allocations?.Count ?? 0,
                false));
        }

        // Allocation groups already represented by a posted receipt are skipped. Tuple equality
        // ignores element names, so the Ref and Reference keys compare equal.
        foreach (var entry in allocByKey)
        {
            if (posted.ContainsKey(entry.Key))
                continue;

            // The earliest allocation supplies the reference, date and payment method for the
            // group.
            var first = entry.Value.OrderBy(x => x.ReceiptDateUtc).First();
            var receiptReference = (first.ReceiptReference ?? string.Empty).Trim();

            receipts.Add((
                entry.Key.CustomerId,
                receiptReference,
                first.ReceiptDateUtc,
                first.PaymentMethod ?? string.Empty,
                Math.Round(entry.Value.Sum(x => x.PaidAmount + x.DiscountAmount), 2, MidpointRounding.AwayFromZero),
                entry.Value.Count,
                reversals.Contains(entry.Key.Ref)));
        }

        // For posted receipts the date tested is the latest posting date; for allocation-only
        // groups it is the earliest allocation date. Cash filtering compares against the CASH enum
        // name, ignoring case.
        var filtered = receipts
            .Where(s => s.TotalAmount > 0m)
            .Where(s => !fromUtc.HasValue || s.LatestAllocationDateUtc >= fromUtc.Value)
            .Where(s => !cashOnly || string.Equals(s.PaymentMethod, PaymentMethod.CASH.ToString(), StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Customers are fetched once for all summaries. A missing customer leaves empty code and
        // name in the summary.
        var customerIds = filtered.Select(x => x.CustomerId).Distinct().ToList();
        var customers = await _db.Customers
            .AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, cancellationToken)
            .ConfigureAwait(false);

        return filtered
            .Select(s =>
            {
                customers.TryGetValue(s.CustomerId, out var customer);

                return new CustomerReceiptSummaryDto(
                    s.CustomerId,
                    customer?.CustomerCode ?? string.Empty,
                    customer?.DisplayName ?? string.Empty,
                    s.ReceiptReference,
                    s.LatestAllocationDateUtc,
                    s.PaymentMethod ?? string.Empty,
                    s.TotalAmount,
                    s.AllocationCount,
                    s.HasReversal);
            })
            .OrderByDescending(x => x.ReceiptDateUtc)
            .ThenBy(x => x.ReceiptReference)
            .ToList();
    }

    public async Task<decimal> GetCustomerReceiptPostedAmountAsync(
        Guid customerId,
        string receiptReference,
        CancellationToken cancellationToken = default)
    {
        // Normalised the same way as the posted-receipt keys, so the lookup ignores case and
        // surrounding spaces.
        var reference = (receiptReference ?? string.Empty).Trim().ToUpperInvariant();
        var postedReceipts = await LoadPostedReceiptsAsync(customerId, cancellationToken).ConfigureAwait(false);

        if (!postedReceipts.TryGetValue((customerId, reference), out var posted))
            return 0m;

        // A reference with no posting returns 0, and a negative net is clamped to 0. A net of
        // 99.995 returns 100.00.
        return Math.Round(Math.Max(0m, posted.NetAmount), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Accumulates one customer's journal postings for one receipt reference. NetAmount adds normal
    /// debits and subtracts reversal debits. LatestPostedUtc and Method come from the latest
    /// non-reversal entry; with only reversals they stay at DateTime.MinValue and empty.
    /// </summary>
    private sealed class PostedReceipt
    {
        public Guid CustomerId { get; init; }
        public string Reference { get; init; } = string.Empty;
        public decimal NetAmount { get; set; }
        public DateTime LatestPostedUtc { get; set; }
        public string Method { get; set; } = string.Empty;
    }

    private async Task<Dictionary<(Guid CustomerId, string Reference), PostedReceipt>> LoadPostedReceiptsAsync(
        Guid? customerId,
        CancellationToken cancellationToken)
    {
        // Interpolating a Guid gives its lowercase hyphenated form, so this prefix matches only
        // references written in that form.
        var prefix = customerId.HasValue ? $"CUS:{customerId.Value}|" : null;
        // The database keeps only references starting "CUS:" and containing "|RCPT:"; parsing
        // happens in memory below.
        var query = _db.JournalEntries
            .AsNoTracking()
            .Where(j => j.Reference.StartsWith("CUS:") && j.Reference.Contains("|RCPT:"));
        if (prefix is not null)
            query = query.Where(j => j.Reference.StartsWith(prefix));

        var entries = await query
            .Select(j => new { j.Reference, j.EntryDateUtc, j.TotalDebit })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var result = new Dictionary<(Guid CustomerId, string Reference), PostedReceipt>();
        foreach (var entry in entries)
        {
            var reference = entry.Reference ?? string.Empty;
            var rawCustomerId = ReadSegment(reference, "CUS:");
            var receiptReference = ReadSegment(reference, "RCPT:");
            // Entries whose customer segment is not a Guid, or whose receipt segment is blank, are
            // ignored.
            if (!Guid.TryParse(rawCustomerId, out var parsedCustomerId) || string.IsNullOrWhiteSpace(receiptReference))
                continue;

            // The key is upper-cased so the same receipt in different case accumulates together.
            // Reference keeps the case of the first entry seen.
            var key = (parsedCustomerId, receiptReference.ToUpperInvariant());
            if (!result.TryGetValue(key, out var posted))
            {
                posted = new PostedReceipt { CustomerId = parsedCustomerId, Reference = receiptReference };
                result[key] = posted;
            }

            // "|REV" anywhere in the reference, in any case, marks a reversal. For example,
            // "CUS:<id>|RCPT:R1|METHOD:CASH" debit 500 and "CUS:<id>|RCPT:R1|REV" debit 500 net to
            // 0.
            if (reference.Contains("|REV", StringComparison.OrdinalIgnoreCase))
            {
                posted.NetAmount -= entry.TotalDebit;
            }
            else
            {
                posted.NetAmount += entry.TotalDebit;
                // The first non-reversal entry always wins against MinValue. Using >= means a
                // later entry with the same date replaces the method.
                if (entry.EntryDateUtc >= posted.LatestPostedUtc)
                {
                    posted.LatestPostedUtc = entry.EntryDateUtc;
                    posted.Method = ReadSegment(reference, "METHOD:");
                }
            }
        }

        return result;
    }

    private static string ReadSegment(string reference, string marker)
    {
        // Finds the first occurrence of the marker, ignoring case, and returns the text up to the
        // next '|' or the end, trimmed. For example, "CUS:x|RCPT: R-1 |METHOD:CASH" with "RCPT:"
        // gives "R-1". A missing marker gives an empty string.
        var start = reference.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return string.Empty;
        start += marker.Length;
        var end = reference.IndexOf('|', start);
        return (end < 0 ? reference[start..] : reference[start..end]).Trim();
    }

    public async Task<IReadOnlyList<CustomerReceiptAllocationDto>> GetCustomerReceiptAllocationsByReferenceAsync(
        Guid customerId,
        string receiptReference,
        CancellationToken cancellationToken = default)
    {
        var reference = (receiptReference ?? string.Empty).Trim();

        // Matches the trimmed reference exactly against the stored value, ordered by invoice
        // number.
        var allocations = await _db.Set<RetailERP.Infrastructure.Persistence.Entities.Sales.CustomerReceiptAllocationEntity>()
            .AsNoTracking()
            .Where(x => x.CustomerId == customerId && x.ReceiptReference == reference)
            .OrderBy(x => x.InvoiceNumber)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return allocations
            .Select(x => new CustomerReceiptAllocationDto(
                x.InvoiceId,
                x.InvoiceNumber,
                x.ReceiptDateUtc,
                OutstandingAmount: 0m,
                x.PaidAmount,
                x.DiscountAmount))
            .ToList();
    }

    public async Task<string?> GetCustomerReceiptPaymentMethodAsync(
        Guid customerId,
        string receiptReference,
        CancellationToken cancellationToken = default)
    {
        var reference = (receiptReference ?? string.Empty).Trim();

        // Takes the method of one matching allocation, with no ordering, so when several exist the
        // provider picks which.
        var method = await _db.Set<RetailERP.Infrastructure.Persistence.Entities.Sales.CustomerReceiptAllocationEntity>()
            .AsNoTracking()
            .Where(x => x.CustomerId == customerId && x.ReceiptReference == reference)
            .Select(x => x.PaymentMethod)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        if (!string.IsNullOrWhiteSpace(method))
            return method;

        // With no allocation method, it falls back to the METHOD segment of the latest posted
        // journal entry. Null means neither source has one.
        var postedReceipts = await LoadPostedReceiptsAsync(customerId, cancellationToken).ConfigureAwait(false);
        return postedReceipts.TryGetValue((customerId, reference.ToUpperInvariant()), out var posted) && !string.IsNullOrWhiteSpace(posted.Method)
            ? posted.Method
            : null;
    }

    public async Task RemoveCustomerReceiptAllocationsByReferenceAsync(
        Guid customerId,
        string receiptReference,
        CancellationToken cancellationToken = default)
    {
        var reference = (receiptReference ?? string.Empty).Trim();

        // ExecuteDeleteAsync sends one DELETE straight to the database, without SaveChanges.
        // Entities already tracked in this context are not updated by it.
        await _db.Set<RetailERP.Infrastructure.Persistence.Entities.Sales.CustomerReceiptAllocationEntity>()
            .Where(x => x.CustomerId == customerId && x.ReceiptReference == reference)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<HashSet<string>> GetExistingReceiptAllocationReferencesAsync(
        CancellationToken cancellationToken = default)
    {
        var references = await _db.Set<RetailERP.Infrastructure.Persistence.Entities.Sales.CustomerReceiptAllocationEntity>()
            .AsNoTracking()
            .Select(x => x.ReceiptReference)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Blank references are dropped, and the set ignores case, so "r1" and "R1" count once.
        return references
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public async Task<IReadOnlyList<CustomerReceiptAllocationSummaryDto>> GetAllCustomerReceiptAllocationsAsync(
        Guid customerId,
        CancellationToken cancellationToken = default)
    {
        // Returns every allocation of the customer, oldest receipt first.
        var allocations = await _db.Set<RetailERP.Infrastructure.Persistence.Entities.Sales.CustomerReceiptAllocationEntity>()
            .AsNoTracking()
            .Where(x => x.CustomerId == customerId)
            .OrderBy(x => x.ReceiptDateUtc)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return allocations
            .Select(x => new CustomerReceiptAllocationSummaryDto(
                x.InvoiceId,
                x.InvoiceNumber,
                x.ReceiptReference))
            .ToList();
    }

    private async Task<HashSet<string>> LoadReversedReceiptReferencesAsync(
        CancellationToken cancellationToken)
    {
        // Loads every reversal reference for all customers. The customer part is not kept, so the
        // set holds receipt references only.
        var journalReferences = await _db.JournalEntries
            .AsNoTracking()
            .Where(j => j.Reference.Contains("RCPT:") && j.Reference.Contains("|REV"))
            .Select(j => j.Reference)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var references = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var reference in journalReferences)
        {
            const string marker = "RCPT:";
            var markerIndex = reference.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (markerIndex < 0)
                continue;

            // Takes the text after "RCPT:" up to the next '|' or the end, as ReadSegment does, but
            // skips blank results.
            var start = markerIndex + marker.Length;
            var end = reference.IndexOf('|', start);
            var parsed = end < 0 ? reference[start..] : reference[start..end];
            if (!string.IsNullOrWhiteSpace(parsed))
                references.Add(parsed.Trim());
        }

        return references;
    }

    public async Task<bool> ExistsAsync(Guid customerId, CancellationToken cancellationToken = default)
    {
        // AnyAsync only tests existence and loads no entity.
        return await _db.Customers.AsNoTracking().AnyAsync(c => c.Id == customerId, cancellationToken).ConfigureAwait(false);
    }

    // -------------------------
    // Mapping helpers
    // -------------------------
    private static CustomerDto MapToDto(CustomerEntity e)
    {
        // Every field except Id is read by property name through reflection. The first non-null
        // candidate wins: code tries CustomerCode, then CustomerNumber, then Code, and falls back
        // to empty. A non-null empty string also stops the chain.
        var id = e.Id;

        var code =
            GetString(e, "CustomerCode") ??
            GetString(e, "CustomerNumber") ??
            GetString(e, "Code") ??
            string.Empty;

        var name =
            GetString(e, "DisplayName") ??
            GetString(e, "Name") ??
            string.Empty;

        var address = GetString(e, "Address");
        var cityCode = GetString(e, "CityCode");
        var contactName = GetString(e, "ContactName");

        var email = GetString(e, "Email");
        var phone =
            GetString(e, "Phone") ??
            GetString(e, "PhoneNumber"); // safety fallback

        var vatNumber = GetString(e, "VatNumber");
        var registrationNumber = GetString(e, "RegistrationNumber");

        // A missing or non-boolean IsActive maps to true. A missing or null CreatedUtc maps to the
        // current time, so such DTOs differ from call to call.
        var isActive = GetBool(e, "IsActive", true);
        var createdUtc = GetDateTime(e, "CreatedUtc", DateTime.UtcNow);

        return new CustomerDto(
            Id: id,
            CustomerCode: code,
            DisplayName: name,
            Address: address,
            CityCode: cityCode,
            ContactName: contactName,
            Email: email,
            Phone: phone,
            VatNumber: vatNumber,
            RegistrationNumber: registrationNumber,
            IsActive: isActive,
            CreatedUtc: createdUtc);
    }

    private static bool MatchesTerm(CustomerEntity entity, string term)
    {
        // Checks every public string property of the runtime type for the term as a substring,
        // ignoring case. Null or blank values never match.
        return entity.GetType().GetProperties()
            .Where(p => p.PropertyType == typeof(string))
            .Select(p => p.GetValue(entity) as string)
            .Any(v => !string.IsNullOrWhiteSpace(v) && v.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static void CopyByName(object source, object target, ISet<string>? excludedTargetPropertyNames = null)
    {
        // Pairs readable source properties with writable target properties by name, ignoring case.
        // Source properties with no target, and excluded names, are skipped.
        var srcProps = source.GetType().GetProperties()
            .Where(p => p.CanRead);

        var dstProps = target.GetType().GetProperties()
            .Where(p => p.CanWrite)
            .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

        foreach (var p in srcProps)
        {
            if (!dstProps.TryGetValue(p.Name, out var dp))
                continue;

            if (excludedTargetPropertyNames is not null && excludedTargetPropertyNames.Contains(dp.Name))
                continue;

            var val = p.GetValue(source);

            // A failed set, such as a string value onto a Guid property, is swallowed. That
            // property keeps its old value and copying goes on.
            try
            {
                dp.SetValue(target, val);
            }
            catch
            {
                // ignore mismatch
            }
        }
    }

    private static bool TrySet(object target, string propertyName, object? value)
    {
        // Finds the property ignoring case. It returns false when the property is missing or
        // read-only, or when setting it throws.
        var prop = target.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
        if (prop is null || !prop.CanWrite) return false;

        try
        {
            prop.SetValue(target, value);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string? GetString(object obj, string name)
    {
        var p = obj.GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
        // Null when the property is missing, null, or not a string.
        return p?.GetValue(obj) as string;
    }

    private static bool GetBool(object obj, string name, bool defaultValue)
    {
        var p = obj.GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
        // A boxed bool unboxes through "as bool?". A missing, null or non-bool value gives the
        // default.
        return (p?.GetValue(obj) as bool?) ?? defaultValue;
    }

    private static DateTime GetDateTime(object obj, string name, DateTime defaultValue)
    {
        var p = obj.GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
        // A missing, null or non-DateTime value gives the default.
        return (p?.GetValue(obj) as DateTime?) ?? defaultValue;
    }
}
