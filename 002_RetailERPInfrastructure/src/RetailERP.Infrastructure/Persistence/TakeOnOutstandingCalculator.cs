/*
 * Works out what is still owed on opening-balance documents that are stored as journal entries and
 * identified by a reference prefix. LoadAsync reads the matching entries and parses each reference
 * into a TakeOnDoc. It drops any document that has a reversal entry and splits the rest into
 * invoices and credits. Customer invoices are reduced by receipt allocations and posted credit
 * notes. Supplier invoices are reduced by a settled-amount lookup that the caller supplies. An
 * optional asOfDate limits every query by calendar date. The methods are stateless, and each
 * public loader calls LoadAsync first.
 */
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Infrastructure.Persistence.Entities.Sales;
using Microsoft.EntityFrameworkCore;
using RetailERP.Domain.Entities;

namespace RetailERP.Infrastructure.Persistence;

internal static class TakeOnOutstandingCalculator
{
    public static async Task<IReadOnlyList<(Guid CustomerId, CustomerOutstandingInvoiceDto Invoice)>> GetCustomerAsync(
        RetailErpDbContext db,
        Guid? customerId,
        DateTime? asOfDate,
        CancellationToken ct)
    {
        // With a customer id the filter narrows to that customer; otherwise the shared customer
        // prefix matches every customer's documents.
        var referencePrefix = customerId.HasValue
            ? TakeOnDocuments.CustomerFilter(customerId.Value)
            : "TAKEON|CUS:";
        // Credit documents are left out here because GetCustomerCreditsAsync totals them
        // separately. With no invoices the method returns before running the allocation and
        // credit-note queries.
        var docs = (await LoadAsync(db, referencePrefix, asOfDate, ct).ConfigureAwait(false)).Where(d => !d.IsCredit).ToList();
        if (docs.Count == 0)
            return [];

        var docIds = docs.Select(d => d.DocumentId).ToList();

        var allocQ = db.CustomerReceiptAllocations.AsNoTracking()
            .Where(a => docIds.Contains(a.InvoiceId));
        if (asOfDate.HasValue)
            allocQ = allocQ.Where(a => a.ReceiptDateUtc.Date <= asOfDate.Value.Date);

        var paidByDoc = await allocQ
            .GroupBy(a => a.InvoiceId)
            .Select(g => new
            {
                InvoiceId = g.Key,
                Paid = g.Sum(x => x.PaidAmount),
                Discount = g.Sum(x => x.DiscountAmount),
            })
            .ToDictionaryAsync(x => x.InvoiceId, ct).ConfigureAwait(false);

        var creditQ = db.CustomerCreditNoteHeaders.AsNoTracking()
            .Where(cn => cn.IsPosted && cn.OriginalInvoiceId.HasValue && docIds.Contains(cn.OriginalInvoiceId.Value));
        if (asOfDate.HasValue)
            creditQ = creditQ.Where(cn => cn.CreditNoteDate.Date <= asOfDate.Value.Date);

        var creditByDoc = await creditQ
            .GroupBy(cn => cn.OriginalInvoiceId!.Value)
            .Select(g => new
            {
                InvoiceId = g.Key,
                Amount = g.Sum(x => x.TotalAmount),
            })
            .ToDictionaryAsync(x => x.InvoiceId, x => x.Amount, ct).ConfigureAwait(false);

        var invoices = new List<(Guid CustomerId, CustomerOutstandingInvoiceDto Invoice)>();
        foreach (var doc in docs)
        {
            // A missing key leaves alloc null and credit zero, which is why paid and discount fall
            // back to 0m.
            paidByDoc.TryGetValue(doc.DocumentId, out var alloc);
            creditByDoc.TryGetValue(doc.DocumentId, out var credit);
            decimal paid = alloc?.Paid ?? 0m;
            decimal discount = alloc?.Discount ?? 0m;
            // For example, amount 100, paid 60, discount 5 and credit 40 gives -5. The invoice is
            // skipped, so an overpaid invoice never produces a negative balance.
            var outstanding = Math.Round(doc.Amount - paid - discount - credit, 2, MidpointRounding.AwayFromZero);
            if (outstanding <= 0) continue;

            // PartyKeyId is Guid.Empty when the party part of the reference did not parse as a
            // Guid.
            invoices.Add((doc.PartyKeyId, new CustomerOutstandingInvoiceDto(
                doc.DocumentId,
                TakeOnDocuments.DisplayNumber(doc.DocumentNumber),
                doc.DocumentDate,
                doc.Amount,
                Math.Round(paid, 2, MidpointRounding.AwayFromZero),
                Math.Round(discount, 2, MidpointRounding.AwayFromZero),
                outstanding)));
        }

        return invoices;
    }

    /// <summary>
    /// Sums credit documents per customer, keyed by PartyKeyId, so any party keys that are not
    /// Guids all fall under Guid.Empty.
    /// </summary>
    public static async Task<Dictionary<Guid, decimal>> GetCustomerCreditsAsync(
        RetailErpDbContext db,
        Guid? customerId,
        DateTime? asOfDate,
        CancellationToken ct)
    {
        var referencePrefix = customerId.HasValue
            ? TakeOnDocuments.CustomerFilter(customerId.Value)
            : "TAKEON|CUS:";
        var docs = (await LoadAsync(db, referencePrefix, asOfDate, ct).ConfigureAwait(false)).Where(d => d.IsCredit);
        return docs
            .GroupBy(d => d.PartyKeyId)
            .ToDictionary(g => g.Key, g => Math.Round(g.Sum(d => d.Amount), 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Spends a credit oldest first, ordered by date and then by invoice number ignoring case. For
    /// example, invoices owing 50 then 30 with a credit of 60 drops the first, leaves 10, and cuts
    /// the second to 20. Credit left over after every invoice is not returned.
    /// </summary>
    public static List<CustomerOutstandingInvoiceDto> ApplyCredit(
        IEnumerable<CustomerOutstandingInvoiceDto> invoices,
        decimal credit)
    {
        var remaining = credit;
        var allocated = new List<CustomerOutstandingInvoiceDto>();
        foreach (var inv in invoices.OrderBy(x => x.InvoiceDate).ThenBy(x => x.InvoiceNumber, StringComparer.OrdinalIgnoreCase))
        {
            // Once the credit is used up, the remaining invoices pass through unchanged. A zero or
            // negative credit returns every invoice, sorted.
            if (remaining <= 0)
            {
                allocated.Add(inv);
                continue;
            }

            var apply = Math.Min(inv.OutstandingAmount, remaining);
            remaining = Math.Round(remaining - apply, 2, MidpointRounding.AwayFromZero);
            var outstanding = Math.Round(inv.OutstandingAmount - apply, 2, MidpointRounding.AwayFromZero);
            // Invoices that the credit fully covers are left out of the result.
            if (outstanding > 0)
            {
                allocated.Add(inv with { OutstandingAmount = outstanding });
            }
        }

        return allocated;
    }

    /// <summary>
    /// settledLookup maps document ids to amounts already settled, and a missing id counts as zero.
    /// The due date is the document date plus the payment terms.
    /// </summary>
    public static async Task<IReadOnlyList<SupplierOutstandingInvoiceDto>> GetSupplierAsync(
        RetailErpDbContext db,
        string normalizedSupplierCode,
        int paymentTermsDays,
        IReadOnlyDictionary<Guid, decimal> settledLookup,
        DateTime? asOfDate,
        CancellationToken ct)
    {
        var entries = await LoadAsync(
            db,
            TakeOnDocuments.SupplierFilter(normalizedSupplierCode),
            asOfDate,
            ct).ConfigureAwait(false);

        var invoices = new List<SupplierOutstandingInvoiceDto>();
        foreach (var doc in entries.Where(d => !d.IsCredit))
        {
            settledLookup.TryGetValue(doc.DocumentId, out var settled);
            var outstanding = Math.Round(doc.Amount - settled, 2, MidpointRounding.AwayFromZero);
            if (outstanding <= 0) continue;

            invoices.Add(new SupplierOutstandingInvoiceDto(
                doc.DocumentId,
                TakeOnDocuments.DisplayNumber(doc.DocumentNumber),
                doc.DocumentDate,
                SupplierPaymentTerms.ComputeDueDate(doc.DocumentDate, null, paymentTermsDays),
                outstanding));
        }

        return invoices;
    }

    /// <summary>
    /// Totals credit documents only, rounded once after summing.
    /// </summary>
    public static async Task<decimal> GetSupplierCreditTotalAsync(
        RetailErpDbContext db,
        string normalizedSupplierCode,
        DateTime? asOfDate,
        CancellationToken ct)
    {
        var entries = await LoadAsync(
            db,
            TakeOnDocuments.SupplierFilter(normalizedSupplierCode),
            asOfDate,
            ct).ConfigureAwait(false);

        return Math.Round(entries.Where(d => d.IsCredit).Sum(d => d.Amount), 2, MidpointRounding.AwayFromZero);
    }

    internal static async Task<List<TakeOnDoc>> LoadAsync(
        RetailErpDbContext db,
        string referencePrefix,
        DateTime? asOfDate,
        CancellationToken ct)
    {
        var docsQuery = db.JournalEntries.AsNoTracking()
            .Where(j => j.Reference.StartsWith(referencePrefix));
        if (asOfDate.HasValue)
            docsQuery = docsQuery.Where(j => j.EntryDateUtc.Date <= asOfDate.Value.Date);

        var rawDocs = await docsQuery
            .Select(j => new { j.Reference, j.EntryDateUtc, j.TotalDebit })
            .ToListAsync(ct).ConfigureAwait(false);

        // With no documents, the reversal query is skipped.
        if (rawDocs.Count == 0)
            return [];

        // Reversal references are matched to originals through DocumentId. A reversal dated after
        // asOfDate is ignored, so the document still shows as of earlier dates.
        var reversalPrefix = TakeOnDocuments.ToReversalFilter(referencePrefix);
        var reversalQ = db.JournalEntries.AsNoTracking()
            .Where(j => j.Reference.StartsWith(reversalPrefix));
        if (asOfDate.HasValue)
            reversalQ = reversalQ.Where(j => j.EntryDateUtc.Date <= asOfDate.Value.Date);
        var reversalRefs = await reversalQ.Select(j => j.Reference).ToListAsync(ct).ConfigureAwait(false);

        var reversedDocIds = reversalRefs
            .Select(TakeOnDocuments.DocumentId)
            .ToHashSet();

        var entries = new List<TakeOnDoc>(rawDocs.Count);
        foreach (var doc in rawDocs)
        {
            // References that fail to parse are skipped without any error.
            if (!TakeOnDocuments.TryParse(doc.Reference, out var party, out var number, out var parsedDate, out var isCredit))
                continue;

            if (reversedDocIds.Contains(TakeOnDocuments.DocumentId(doc.Reference)))
                continue;

            // The result of TryParse is ignored, so a party key that is not a Guid yields
            // Guid.Empty while PartyKey keeps the raw text.
            Guid.TryParse(party, out var partyId);
            entries.Add(new TakeOnDoc(
                partyId,
                party,
                TakeOnDocuments.DocumentId(doc.Reference),
                number,
                (parsedDate ?? doc.EntryDateUtc).Date,
                Math.Round(doc.TotalDebit, 2, MidpointRounding.AwayFromZero),
                isCredit));
        }

        return entries;
    }

    /// <summary>
    /// One parsed, unreversed document. IsCredit separates credits from invoices for the callers.
    /// </summary>
    internal sealed record TakeOnDoc(
        Guid PartyKeyId,
        string PartyKey,
        Guid DocumentId,
        string DocumentNumber,
        DateTime DocumentDate,
        decimal Amount,
        bool IsCredit);
}
