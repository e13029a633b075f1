using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.UseCases.Audit;
using System.Linq;

namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// C-1.1 ACCOUNTING LINK (POSTING-2 OF 2 — Supplier Return).
///
/// Posts a single double-entry JournalEntryDto (Debit=Credit) for a SUPPLIER
/// RETURN (SRV) from its net cost total and VAT total:
///   • Dr CostAccount           = net cost
///   • Dr VatInputAccount       = VAT amount (only when the VAT amount is non-zero)
///   • Cr AccountsPayable       = TOTAL (net + VAT)
///
/// All three account codes are required and resolved by code. A VAT-free SRV
/// posts two lines without a VAT Input line. The posting is saved before the
/// journal id is returned.
/// </summary>
public sealed class PostSrvJournalEntry
{
    private readonly IUnitOfWork _uow;
    private readonly AuditRecorder? _audit;

    public PostSrvJournalEntry(IUnitOfWork uow, AuditRecorder? audit = null)
    {
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        _audit = audit;
    }

    /// <summary>
    /// Posts a single Supplier-Return (SRV) JournalEntryDto whose gross total
    /// (net cost + VAT) is CREDITED to AccountsPayable and whose net
    /// cost and VAT (when non-zero) are DEBITED to
    /// CostAccount + VatInputAccount — with VAT kept on its SEPARATE Input line.
    /// </summary>
    /// <returns>Id of the posted journal entry.</returns>
    public async Task<Guid> ExecuteAsync(
        string supplierCode, string srvNumber,
        string? supplierReference,
        decimal totalCostNetVatExclusive,
        decimal totalVatAmount,
        DateTime postedUtc,
        string costAccountCode,
        string vatInputAccountCode,
        string accountsPayableAccountCode,
        CancellationToken ct = default,
        bool allowDuplicatePosting = false)
    {
        if (string.IsNullOrWhiteSpace(supplierCode))
            throw new ArgumentException("supplierCode is required.", nameof(supplierCode));

        var sup = supplierCode.Trim();

        if (string.IsNullOrWhiteSpace(srvNumber))
            throw new ArgumentException("srvNumber is required.", nameof(srvNumber));

        var srv = srvNumber.Trim();

        if (string.IsNullOrWhiteSpace(costAccountCode))
            throw new ArgumentException("costAccountCode is required.", nameof(costAccountCode));

        if (string.IsNullOrWhiteSpace(vatInputAccountCode))
            throw new ArgumentException("vatInputAccountCode is required.", nameof(vatInputAccountCode));

        if (string.IsNullOrWhiteSpace(accountsPayableAccountCode))
            throw new ArgumentException("accountsPayableAccountCode is required.", nameof(accountsPayableAccountCode));

        if (totalCostNetVatExclusive < 0m)
            throw new ArgumentException("totalCostNetVatExclusive cannot be negative.", nameof(totalCostNetVatExclusive));

        if (totalVatAmount < 0m)
            throw new ArgumentException("totalVatAmount cannot be negative.", nameof(totalVatAmount));

        var whenUtc = postedUtc == default(DateTime) ? DateTime.UtcNow : postedUtc;

        var postingReferenceKey = BuildReferenceKey(sup, srv);

        // DUPLICATE-POSTING GUARD: one SRV posts exactly once unless the caller
        // explicitly allows a duplicate.
        if (!allowDuplicatePosting)
        {
        var existing = await _uow.Accounting.SearchJournalEntriesAsync(null, null, postingReferenceKey, 0, 5, ct).ConfigureAwait(false);
        if (existing is not null && existing.Count > 0)
        {
            throw new InvalidOperationException(
                "SRV accounting for this voucher has already been posted.\n\n" +
                "SRV: " + srv + "\n" +
                "Supplier: " + sup + "\n\n" +
                "To avoid duplicate cost/VAT/AP postings, posting is blocked.");
        }
        }

        // Required accounts are resolved by code.
        var costAcc = await FindAccountByCodeOrThrow(costAccountCode, ct).ConfigureAwait(false);
        var vatAcc = await FindAccountByCodeOrThrow(vatInputAccountCode, ct).ConfigureAwait(false);

        var apAcc = await FindAccountByCodeOrThrow(accountsPayableAccountCode, ct).ConfigureAwait(false);

        var net = DecimalRound2(totalCostNetVatExclusive);
        var vat = DecimalRound2(totalVatAmount);
        var gross = DecimalRound2(net + vat);

        var journalId = Guid.NewGuid();
        var number = $"SRV-{whenUtc:yyyyMMdd}-{sup}-{srv}";
        var reference = BuildReference(sup, srv, supplierReference);

        var lines = new List<JournalEntryLineDto>
        {
            new(costAcc.Id,
                Debit: net, Credit: 0m,
                Memo: "SRV Cost (net) SUP:" + sup + " SRV:" + srv),
            new(apAcc.Id,
                Debit: 0m, Credit: gross,
                Memo: "SRV Accounts Payable (gross) SUP:" + sup + " SRV:" + srv, TaxAmount: vat)
        };

        // VAT-Free SRV returns post two lines (no VAT Input line).
        if (vat != 0m)
        {
            lines.Insert(1,
                new JournalEntryLineDto(vatAcc.Id,
                    Debit: vat, Credit: 0m,
                    Memo: $"SRV VAT Input ({ComputeVatRate(net, vat):P0}) SUP:{sup} SRV:{srv}"));
        }

        var dto = new JournalEntryDto(
            Id: journalId,
            JournalNumber: number,
            PostedUtc: whenUtc,
            Reference: reference,
            Lines: lines,
            TotalDebit: DecimalRound2(net + vat),
            TotalCredit: gross);

        await _uow.Accounting.AddJournalEntryAsync(dto, ct).ConfigureAwait(false);
        if (_audit is not null)
            await _audit.RecordAsync("Posted", "SRV", journalId.ToString(), reference,
                "SRV journal posted for supplier " + sup,
                new Dictionary<string, string> { ["gross"] = gross.ToString("N2"), ["supplier"] = sup, ["srvNumber"] = srv },
                whenUtc, ct).ConfigureAwait(false);

        // Commit the posting.
        await _uow.SaveChangesAsync(ct).ConfigureAwait(false);
        return journalId;
    }

    private static decimal ComputeVatRate(decimal net, decimal vatAmount)
    {
        if (net == 0m) return 0m;
        return DecimalRound2(vatAmount / net);
    }

    private async Task<AccountDto> FindAccountByCodeOrThrow(string code, CancellationToken ct)
    {
        var needle = code.Trim();
        var candidates = await _uow.Accounting.SearchAccountsAsync(needle, 0, 50, ct).ConfigureAwait(false);
        var match = candidates?.FirstOrDefault(a =>
            string.Equals((a.Code ?? string.Empty).Trim(), needle, StringComparison.OrdinalIgnoreCase));

        if (match is null)
            throw new InvalidOperationException("Account not found in Chart of Accounts: " + needle);
        return match;
    }

    private static string BuildReferenceKey(string supplierCode, string srvNumber)
    {
        var sup = supplierCode.Trim();
        var srv = srvNumber.Trim();
        return "SRV|SUP:" + sup + "|SRV:" + srv;
    }

    private static string BuildReference(string supplierCode, string srvNumber, string? supplierReference)
    {
        var baseRef = BuildReferenceKey(supplierCode, srvNumber);
        var extra = string.IsNullOrWhiteSpace(supplierReference) ? null : supplierReference.Trim();
        return extra == null ? baseRef : baseRef + "|REF:" + extra;
    }

    private static decimal DecimalRound2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
