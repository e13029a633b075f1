/*
 * Reverses a posted customer receipt by adding an opposing journal and clearing the receipt's
 * allocations, then commits with a single SaveChangesAsync. ExecuteAsync validates the input and
 * resolves the AR control account from company settings. It then finds the newest non-reversal
 * journal whose reference carries this customer and receipt, and reads the amount still posted
 * from the customer store. Next it debits AR and credits the account that took the original debit.
 * It also checks that the posting period is open, removes allocations and, when an AuditRecorder
 * was supplied, records an audit entry before saving.
 */
namespace RetailERP.Application.UseCases.Accounting;

using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.UseCases.Audit;

public sealed class ReverseCustomerReceiptJournalEntry
{
    private readonly IUnitOfWork _uow;
    private readonly ICompanySettingsRepository _companySettings;
    private readonly EnsurePostingAllowedInCurrentFinancialPeriod _ensurePostingAllowed;
    private readonly AuditRecorder? _audit;

    public ReverseCustomerReceiptJournalEntry(
        IUnitOfWork uow,
        ICompanySettingsRepository companySettings,
        EnsurePostingAllowedInCurrentFinancialPeriod? ensurePostingAllowed = null,
        AuditRecorder? audit = null)
    {
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        _companySettings = companySettings ?? throw new ArgumentNullException(nameof(companySettings));
        // When no period check is injected, one is built over the same unit of work's accounting
        // repository.
        _ensurePostingAllowed = ensurePostingAllowed ?? new EnsurePostingAllowedInCurrentFinancialPeriod(_uow.Accounting);
        _audit = audit;
    }

    public async Task<Guid> ExecuteAsync(
        Guid customerId,
        string customerCode,
        string receiptReference,
        string? accountsReceivableAccountCode = null,
        bool cashOnly = false,
        CancellationToken ct = default)
    {
        if (customerId == Guid.Empty) throw new ArgumentException("Customer id is required.", nameof(customerId));
        if (string.IsNullOrWhiteSpace(customerCode)) throw new ArgumentException("Customer code is required.", nameof(customerCode));
        if (string.IsNullOrWhiteSpace(receiptReference)) throw new ArgumentException("Receipt reference is required.", nameof(receiptReference));

        // The trimmed values are used for every lookup, the new reference and the memos, so
        // surrounding spaces do not affect matching.
        var custCode = customerCode.Trim();
        var receiptRef = receiptReference.Trim();

        var settings = await _companySettings.GetAsync(ct).ConfigureAwait(false);
        var arCode = RetailERP.Application.Accounting.CompanyGlCodes.ResolveAccount(
            accountsReceivableAccountCode,
            settings,
            RetailERP.Application.Accounting.CompanyGlCodes.AccountsReceivable);

        // The key is upper-cased, so a reference " r-12 " becomes "RCPT:R-12", the form searched
        // for inside journal references below.
        var receiptKey = ("RCPT:" + receiptRef).ToUpperInvariant();

        if (cashOnly)
        {
            var paymentMethod = await _uow.Customers.GetCustomerReceiptPaymentMethodAsync(customerId, receiptRef, ct).ConfigureAwait(false);
            // Accepts either the enum's CASH name or the literal CASH, compared
            // case-insensitively. A null method fails both comparisons and is rejected.
            if (!string.Equals(paymentMethod, RetailERP.Application.Dtos.Accounting.PaymentMethod.CASH.ToString(), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(paymentMethod, "CASH", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Only cash receipts can be cancelled from this screen.");
            }
        }

        var recent = await _uow.Accounting.SearchJournalEntriesAsync(
            null,
            null,
            $"CUS:{customerId}|",
            0,
            500,
            ct).ConfigureAwait(false);

        // Wrapping the key in pipes stops RCPT:R-1 from matching RCPT:R-12. References containing
        // |REV are excluded because reversals also carry this segment. The newest remaining
        // journal by PostedUtc is taken.
        var receiptSegment = "|" + receiptKey + "|";
        var original = recent
            .Where(j => (j.Reference ?? string.Empty).Contains(receiptSegment, StringComparison.OrdinalIgnoreCase)
                     && !(j.Reference ?? string.Empty).Contains("|REV", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(j => j.PostedUtc)
            .FirstOrDefault();

        if (original is null)
            throw new InvalidOperationException($"Original receipt journal not found for reference '{receiptRef}'.");

        // The reversal uses this stored posted amount, not the original journal's total. A value
        // of zero or less is treated as already reversed.
        var amount = await _uow.Customers.GetCustomerReceiptPostedAmountAsync(customerId, receiptRef, ct).ConfigureAwait(false);
        if (amount <= 0m)
        {
            throw new InvalidOperationException($"Receipt '{receiptRef}' has already been reversed.");
        }

        var ar = await _uow.Accounting.GetAccountByCodeAsync(arCode, ct).ConfigureAwait(false)
                 ?? throw new InvalidOperationException("AR control account not found: " + arCode);

        // The largest positive debit line is taken as the line that received the money. A null
        // Lines collection yields null here and also throws.
        var receiptLine = original.Lines
            ?.OrderByDescending(l => l.Debit)
            .FirstOrDefault(l => l.Debit > 0m)
            ?? throw new InvalidOperationException("Original receipt journal does not contain a debit receipt line.");

        var receiptAccount = await _uow.Accounting.GetAccountByIdAsync(receiptLine.AccountId, ct).ConfigureAwait(false)
                             ?? throw new InvalidOperationException("Original receipt account could not be resolved.");

        // The method is read again even when cashOnly was false. The original receipt account is
        // then checked against it by ValidateAccountForMethod.
        var receiptMethod = ParsePaymentMethod(await _uow.Customers.GetCustomerReceiptPaymentMethodAsync(customerId, receiptRef, ct).ConfigureAwait(false));
        RetailERP.Application.Dtos.Accounting.PaymentAccountCodes.ValidateAccountForMethod(receiptAccount.Code, receiptMethod, "receipt");

        var whenUtc = DateTime.UtcNow;
        // The period check uses the same timestamp that becomes PostedUtc, so the journal is dated
        // within the period that was checked.
        await _ensurePostingAllowed.ExecuteAsync(whenUtc, ct).ConfigureAwait(false);

        var journalId = Guid.NewGuid();

        // The number combines the UTC time to milliseconds with the first six hex characters of a
        // fresh Guid, which separates reversals posted in the same millisecond.
        var journalNumber = "RCT-REV-" + whenUtc.ToString("yyyyMMdd-HHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..6];
        // Keeps the customer and receipt segments so customer searches still find it. The |REV:
        // marker is what the filter above uses to skip reversals, and a random suffix makes each
        // reference distinct.
        var journalRef = $"CUS:{customerId}|{receiptKey}|REV:{Guid.NewGuid():N}";

        // A balanced two-line entry: AR is debited and the receipt account credited by the same
        // amount, so TotalDebit equals TotalCredit.
        var journal = new RetailERP.Application.Dtos.Accounting.JournalEntryDto(
            Id: journalId,
            JournalNumber: journalNumber,
            PostedUtc: whenUtc,
            Reference: journalRef,
            Lines: new[]
            {
                new RetailERP.Application.Dtos.Accounting.JournalEntryLineDto(
                    AccountId: ar.Id,
                    Debit: amount,
                    Credit: 0m,
                    Memo: "Reverse customer receipt (" + custCode + ") ref " + receiptRef),
                new RetailERP.Application.Dtos.Accounting.JournalEntryLineDto(
                    AccountId: receiptAccount.Id,
                    Debit: 0m,
                    Credit: amount,
                    Memo: "Reverse customer receipt (" + custCode + ") ref " + receiptRef)
            },
            TotalDebit: amount,
            TotalCredit: amount);

        await _uow.Accounting.AddJournalEntryAsync(journal, ct).ConfigureAwait(false);

        // Allocations are removed after the journal is added and before the save, so both changes
        // are persisted by the same SaveChangesAsync call.
        await _uow.Customers.RemoveCustomerReceiptAllocationsByReferenceAsync(customerId, receiptRef, ct).ConfigureAwait(false);

        // The audit entityId is the new reversal journal's id, while the receipt reference goes in
        // reference and extraDetails.
        if (_audit is not null)
        {
            await _audit.RecordAsync(
                action: "Reversed",
                entityName: "CustomerReceipt",
                entityId: journalId.ToString(),
                reference: receiptRef,
                description: $"Reversed customer receipt {amount:N2} from {custCode}",
                extraDetails: new Dictionary<string, string>
                {
                    ["amount"] = amount.ToString("N2"),
                    ["reference"] = receiptRef
                },
                occurredUtc: whenUtc,
                ct: ct).ConfigureAwait(false);
        }

        await _uow.SaveChangesAsync(ct).ConfigureAwait(false);

        return journalId;
    }

    /// <summary>
    /// Tries the enum name case-insensitively first, and Enum.TryParse also accepts numeric
    /// strings. Any other value, including null, is handed to PaymentMethodMapping.FromCode.
    /// </summary>
    private static RetailERP.Application.Dtos.Accounting.PaymentMethod ParsePaymentMethod(string? value)
    {
        if (Enum.TryParse<RetailERP.Application.Dtos.Accounting.PaymentMethod>(value, true, out var method))
        {
            return method;
        }

        return RetailERP.Application.Dtos.Accounting.PaymentMethodMapping.FromCode(value);
    }
}
