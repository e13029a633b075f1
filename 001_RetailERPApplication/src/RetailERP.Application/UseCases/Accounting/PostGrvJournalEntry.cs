/*
 * Posts the journal for goods received against a purchase order: inventory is debited with the net
 * cost, input VAT with the tax, and payables credited with the gross. ExecuteAsync validates the
 * arguments and has the financial-period guard accept the date. Unless told otherwise, it refuses
 * a second posting with the same reference key. It then resolves the three accounts by exact code,
 * rounds the amounts to cents and adds the entry. BuildReferenceKey supplies both the
 * duplicate-search key and the journal's stored reference, which is what lets a later call find
 * this one.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class PostGrvJournalEntry
{
    private readonly IUnitOfWork _uow;
    private readonly EnsurePostingAllowedInCurrentFinancialPeriod _ensurePostingAllowed;
    private readonly AuditRecorder? _audit;

    public PostGrvJournalEntry(IUnitOfWork uow, EnsurePostingAllowedInCurrentFinancialPeriod? ensurePostingAllowed = null, AuditRecorder? audit = null)
    {
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        _ensurePostingAllowed = ensurePostingAllowed ?? new EnsurePostingAllowedInCurrentFinancialPeriod(_uow.Accounting);
        _audit = audit;
    }

    public async Task<Guid> ExecuteAsync(
        Guid purchaseOrderId,
        string supplierCode,
        decimal totalCostNetVatExclusive,
        DateTime postedUtc,
        string reference,
        string inventoryAccountCode,
        string vatInputAccountCode,
        string accountsPayableAccountCode,
        decimal vatRate,
        CancellationToken ct = default,
        bool allowDuplicatePosting = false)
    {
        if (purchaseOrderId == Guid.Empty)
            throw new ArgumentException("purchaseOrderId cannot be empty.", nameof(purchaseOrderId));
        if (string.IsNullOrWhiteSpace(supplierCode))
            throw new ArgumentException("supplierCode is required.", nameof(supplierCode));

        if (string.IsNullOrWhiteSpace(inventoryAccountCode))
            throw new ArgumentException("inventoryAccountCode is required.", nameof(inventoryAccountCode));
        if (string.IsNullOrWhiteSpace(vatInputAccountCode))
            throw new ArgumentException("vatInputAccountCode is required.", nameof(vatInputAccountCode));
        if (string.IsNullOrWhiteSpace(accountsPayableAccountCode))
            throw new ArgumentException("accountsPayableAccountCode is required.", nameof(accountsPayableAccountCode));

        // Zero cost and a zero rate are allowed; a zero VAT amount only drops the VAT line.
        if (totalCostNetVatExclusive < 0)
            throw new ArgumentException("totalCostNetVatExclusive cannot be negative.", nameof(totalCostNetVatExclusive));
        if (vatRate < 0)
            throw new ArgumentException("vatRate cannot be negative.", nameof(vatRate));

        var sup = supplierCode.Trim();
        var invCode = inventoryAccountCode.Trim();
        var vatCode = vatInputAccountCode.Trim();
        var apCode = accountsPayableAccountCode.Trim();

        var whenUtc = postedUtc == default ? DateTime.UtcNow : postedUtc;
        await _ensurePostingAllowed.ExecuteAsync(whenUtc, ct);

        // With a non-blank reference, the key uses supplier and reference instead of the PO id.
        // Duplicates are then detected per supplier reference, not per purchase order.
        var referenceKey = BuildReferenceKey(sup, purchaseOrderId, reference);

        // allowDuplicatePosting skips the search entirely; otherwise any match among the first
        // five blocks the posting.
        if (!allowDuplicatePosting)
        {
            // Duplicate protection by reference key
            var existing = await _uow.Accounting
                .SearchJournalEntriesAsync(null, null, referenceKey, 0, 5, ct)
                .ConfigureAwait(false);

            if (existing is not null && existing.Count > 0)
            {
                throw new InvalidOperationException(
                    "GRV accounting for this Purchase Order has already been posted.\n\n" +
                    $"PO: {purchaseOrderId}\n" +
                    $"Supplier: {sup}\n\n" +
                    "To avoid duplicate inventory/AP/VAT, posting is blocked.");
            }
        }

        // All three accounts must exist even when the VAT amount is zero, because the VAT lookup
        // always runs.
        var inv = await FindAccountByCodeOrThrow(invCode, ct).ConfigureAwait(false);
        var vat = await FindAccountByCodeOrThrow(vatCode, ct).ConfigureAwait(false);
        var ap = await FindAccountByCodeOrThrow(apCode, ct).ConfigureAwait(false);

        // Each step rounds to cents away from zero so the lines balance. Net 100.005 becomes
        // 100.01, VAT at 0.15 is 15.0015 rounded to 15.00, and gross 115.01 equals the two debits.
        var net = DecimalRound2(totalCostNetVatExclusive);
        var vatAmount = DecimalRound2(net * vatRate);
        var gross = DecimalRound2(net + vatAmount);

        var journalId = Guid.NewGuid();
        // The suffix is the full 32-digit journal id, so the entry number is unique per journal.
        var entryNumber = $"GRV-{whenUtc:yyyyMMddHHmmss}-{journalId:N}";
        var refText = BuildReference(sup, purchaseOrderId, reference);

        var lines = new List<JournalEntryLineDto>
        {
            new JournalEntryLineDto(inv.Id, net, 0m, $"GRV Inventory (net) PO:{purchaseOrderId}"),
            new JournalEntryLineDto(ap.Id, 0m, gross, $"GRV Accounts Payable (gross) SUP:{sup} PO:{purchaseOrderId}", TaxAmount: vatAmount)
        };

        if (vatAmount != 0m)
        {
            // Inserting at index 1 gives the order inventory, VAT, payables. vatRate is a
            // fraction, shown as a percentage by the P0 format.
            lines.Insert(1, new JournalEntryLineDto(vat.Id, vatAmount, 0m, $"GRV VAT Input ({vatRate:P0}) PO:{purchaseOrderId}"));
        }

        var journal = new JournalEntryDto(
            journalId,
            entryNumber,
            whenUtc,
            refText,
            lines,
            DecimalRound2(net + vatAmount),
            gross);

        await _uow.Accounting.AddJournalEntryAsync(journal, ct).ConfigureAwait(false);

        if (_audit != null)
            await _audit.RecordAsync("Posted", "GRV", journalId.ToString(), refText, "GRV journal posted for supplier " + supplierCode, new Dictionary<string, string> { ["gross"] = gross.ToString("N2"), ["supplier"] = supplierCode }, whenUtc, ct).ConfigureAwait(false);

        return journalId;
    }

    private async Task<AccountDto> FindAccountByCodeOrThrow(string code, CancellationToken ct)
    {
        var hit = await _uow.Accounting.SearchAccountsAsync(code, 0, 50, ct).ConfigureAwait(false);
        // Results are narrowed to an exact, case-insensitive match on the trimmed code among the
        // first 50 returned, so only that exact code is accepted.
        var acc = hit.FirstOrDefault(a => string.Equals((a.Code ?? string.Empty).Trim(), code, StringComparison.OrdinalIgnoreCase));
        if (acc is null)
            throw new InvalidOperationException($"Account not found in Chart of Accounts: {code}");
        return acc;
    }

    private static string BuildReferenceKey(string supplierCode, Guid poId, string reference)
    {
        var s = supplierCode.Trim();

        if (!string.IsNullOrWhiteSpace(reference))
            return $"GRV|SUP:{s}|REF:{reference.Trim()}";

        return $"GRV|SUP:{s}|PO:{poId}";
    }

    private static string BuildReference(string supplierCode, Guid poId, string reference)
        => BuildReferenceKey(supplierCode, poId, reference);

    /// <summary>
    /// AwayFromZero rounds 2.345 to 2.35, where Math.Round's default to-even rounding gives 2.34.
    /// </summary>
    private static decimal DecimalRound2(decimal v)
        => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
