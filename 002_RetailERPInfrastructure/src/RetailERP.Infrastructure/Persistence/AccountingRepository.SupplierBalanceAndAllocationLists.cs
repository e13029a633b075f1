/*
 * Works out a supplier's accounts-payable balance from general-ledger journal lines, and lists
 * customer receipt and supplier payment allocations up to a given day. The balance resolves the
 * payable control account code from the earliest-created company settings row, then looks up that
 * account's id. Journal lines on that account whose entry reference mentions "SUP:" plus the
 * trimmed supplier code are fetched, then re-checked in memory for an exact code boundary. The two
 * allocation lists share one shape: filter by date, sort, then round amounts.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Domain.Entities;
using RetailERP.Infrastructure.Persistence.Entities;
using RetailERP.Infrastructure.Persistence.Entities.Purchasing;
namespace RetailERP.Infrastructure.Persistence;
public sealed partial class AccountingRepository : IAccountingRepository
{
    /// <summary>
    /// The result is the sum of Credit minus Debit over matching lines, so a positive value means
    /// net credit. A blank code throws before any query runs.
    /// </summary>
    public async Task<decimal> GetSupplierBalanceAsync(string supplierCode, CancellationToken cancellationToken = default)
    {
        // CRITICAL: reconcile with GL (JournalEntryLines). Do NOT use stored SupplierBalanceEntity as authoritative AP.
        if (string.IsNullOrWhiteSpace(supplierCode))
            throw new ArgumentException("supplierCode is required.", nameof(supplierCode));
        var sc = supplierCode.Trim();
        var key = "SUP:" + sc;
        var comp = await _db.CompanySettings.AsNoTracking().OrderBy(x => x.CreatedUtc).FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        var apCode = CompanyGlCodes.AccountsPayableFromMapping(comp?.GlAccountsPayable);
        var apAccountId = await _db.Accounts.AsNoTracking()
            .Where(a => a.Code == apCode)
            .Select(a => a.Id)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        // An empty Guid is the default that FirstOrDefaultAsync returns when no account row has
        // the code.
        if (apAccountId == Guid.Empty)
            throw new InvalidOperationException($"Accounts Payable control account ({apCode}) not found in Chart of Accounts.");
        var apLines = await _db.JournalEntryLines.AsNoTracking()
            .Where(l => l.AccountId == apAccountId && l.JournalEntry.Reference!.Contains(key))
            .Select(l => new { l.JournalEntry.Reference, Amount = l.Credit - l.Debit })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // For example, a line with credit 100 and debit 0 plus a line with credit 0 and debit 40
        // gives 60.
        return apLines.Where(l => ReferenceHasSupplierKey(l.Reference, key)).Sum(l => l.Amount);
    }

    /// <summary>
    /// True when the key appears and the next character is the end of the string or anything other
    /// than a letter, digit, '-' or '_'. For key "SUP:AB": "PAY SUP:AB/1" is true, while "SUP:ABC"
    /// and "SUP:AB-2" are false.
    /// </summary>
    private static bool ReferenceHasSupplierKey(string? reference, string key)
    {
        if (string.IsNullOrEmpty(reference)) return false;
        var idx = reference.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        while (idx >= 0)
        {
            var end = idx + key.Length;
            if (end >= reference.Length) return true;
            var next = reference[end];
            if (!char.IsLetterOrDigit(next) && next != '-' && next != '_') return true;
            // The search restarts one character past the last hit, so a later clean occurrence can
            // still match.
            idx = reference.IndexOf(key, idx + 1, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    public async Task<IReadOnlyList<CustomerReceiptAllocationDto>> GetCustomerReceiptAllocationsAsync(DateTime asOfUtc, CancellationToken cancellationToken = default)
    {
        // Both sides are compared by date only, so every row from the whole as-of day is included
        // whatever its time.
        var asOfDate = asOfUtc.Date;
        var rows = await _db.CustomerReceiptAllocations.AsNoTracking()
            .Where(a => a.ReceiptDateUtc.Date <= asOfDate)
            .OrderBy(a => a.ReceiptDateUtc)
            .ThenBy(a => a.InvoiceNumber)
            .Select(a => new { a.InvoiceId, a.InvoiceNumber, a.ReceiptDateUtc, a.PaidAmount, a.DiscountAmount })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // The fourth value is always 0m. Amounts round to two places away from zero, so 10.005
        // becomes 10.01, and a null invoice number becomes an empty string.
        return rows.Select(a => new CustomerReceiptAllocationDto(
                a.InvoiceId,
                a.InvoiceNumber ?? string.Empty,
                a.ReceiptDateUtc,
                0m,
                decimal.Round(a.PaidAmount, 2, MidpointRounding.AwayFromZero),
                decimal.Round(a.DiscountAmount, 2, MidpointRounding.AwayFromZero)))
            .ToList();
    }

    /// <summary>
    /// Same filtering, ordering and rounding as the receipt list, applied to supplier payment
    /// allocations by payment date.
    /// </summary>
    public async Task<IReadOnlyList<SupplierPaymentAllocationDto>> GetSupplierPaymentAllocationsAsync(DateTime asOfUtc, CancellationToken cancellationToken = default)
    {
        var asOfDate = asOfUtc.Date;
        var rows = await _db.Set<SupplierPaymentAllocationEntity>().AsNoTracking()
            .Where(a => a.PaymentDateUtc.Date <= asOfDate)
            .OrderBy(a => a.PaymentDateUtc)
            .ThenBy(a => a.InvoiceNumber)
            .Select(a => new { a.InvoiceId, a.InvoiceNumber, a.PaymentDateUtc, a.PaidAmount, a.DiscountAmount })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return rows.Select(a => new SupplierPaymentAllocationDto(
                a.InvoiceId,
                a.InvoiceNumber ?? string.Empty,
                a.PaymentDateUtc,
                0m,
                decimal.Round(a.PaidAmount, 2, MidpointRounding.AwayFromZero),
                decimal.Round(a.DiscountAmount, 2, MidpointRounding.AwayFromZero)))
            .ToList();
    }
}
