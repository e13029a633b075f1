/*
 * Posts a supplier payment as a balanced two-line journal entry and records how it is allocated to
 * supplier invoices. ExecuteAsync validates the payment and each allocation, then resolves the
 * supplier, the AP control account and the payment account, which is either the selected account
 * or the default for the payment method. It checks that the posting period allows the date, then
 * queues the journal entry, the purchasing allocation and an optional audit record. All of this
 * goes through one unit of work, which is saved once at the end. Account-code rules come from
 * PaymentAccountCodes.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Suppliers;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class PostSupplierPaymentJournalEntry
{
    private const string CashAccountCode = "1100";
    private const string BankAccountCode = "1110";

    /// <summary>
    /// The only SaveChangesAsync call is the last step of ExecuteAsync, so every earlier repository
    /// call shares this one unit of work.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly EnsurePostingAllowedInCurrentFinancialPeriod _ensurePostingAllowed;
    private readonly global::RetailERP.Application.UseCases.Audit.AuditRecorder? _audit;

    public PostSupplierPaymentJournalEntry(IUnitOfWork uow, EnsurePostingAllowedInCurrentFinancialPeriod? ensurePostingAllowed = null, global::RetailERP.Application.UseCases.Audit.AuditRecorder? audit = null)
    {
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        // When no period guard is injected, one is built over the same accounting repository, so
        // callers may pass only the unit of work.
        _ensurePostingAllowed = ensurePostingAllowed ?? new EnsurePostingAllowedInCurrentFinancialPeriod(_uow.Accounting);
        // May be null; ExecuteAsync then skips the audit step.
        _audit = audit;
    }

    /// <summary>
    /// Returns the new journal entry's Id. Every validation and lookup runs before the first write,
    /// so bad input throws before anything is added to the unit of work.
    /// </summary>
    public async Task<Guid> ExecuteAsync(
        SupplierPaymentDto payment,
        string accountsPayableAccountCode,
        CancellationToken ct = default)
    {
        if (payment is null) throw new ArgumentNullException(nameof(payment));
        if (string.IsNullOrWhiteSpace(payment.SupplierCode)) throw new ArgumentException("SupplierCode is required.", nameof(payment));
        if (payment.TotalAmount <= 0m) throw new ArgumentException("TotalAmount must be > 0.", nameof(payment));
        if (string.IsNullOrWhiteSpace(accountsPayableAccountCode)) throw new ArgumentException("Accounts payable account code is required.", nameof(accountsPayableAccountCode));
        if (payment.Allocations is null || payment.Allocations.Count == 0)
            throw new ArgumentException("At least one allocation is required.", nameof(payment));

        var sup = payment.SupplierCode.Trim();
        var apCode = accountsPayableAccountCode.Trim();

        // A missing reference becomes a 32-character hex Guid. The same value is used in the
        // journal tag, the invoice allocation and the audit record.
        var payRef = string.IsNullOrWhiteSpace(payment.Reference) ? Guid.NewGuid().ToString("N") : payment.Reference.Trim();
        var noteText = string.IsNullOrWhiteSpace(payment.Notes) ? string.Empty : payment.Notes.Trim();

        // Allocated total counts both paid and discount amounts.
        var totalAllocated = payment.Allocations.Sum(a => a.PaidAmount + a.DiscountAmount);
        if (totalAllocated <= 0m)
            throw new ArgumentException("Allocation total must be > 0.", nameof(payment));

        // A tolerance of 0.01 absorbs rounding. With TotalAmount 100.00, allocations summing to
        // 100.01 pass and 100.02 throws. Allocating less than the total is allowed, and the
        // journal still posts the full TotalAmount.
        if (totalAllocated > payment.TotalAmount + 0.01m)
            throw new InvalidOperationException(
                $"Allocation total ({totalAllocated:0.00}) exceeds payment total ({payment.TotalAmount:0.00}). Cannot allocate more than was paid.");

        // Guard: required invoice fields and no negative amounts.
        foreach (var alloc in payment.Allocations)
        {
            if (alloc.InvoiceId == Guid.Empty)
                throw new InvalidOperationException("Allocation InvoiceId is required.");
            if (string.IsNullOrWhiteSpace(alloc.InvoiceNumber))
                throw new InvalidOperationException("Allocation InvoiceNumber is required.");
            if (alloc.OutstandingAmount < 0m)
                throw new InvalidOperationException($"OutstandingAmount cannot be negative for invoice {alloc.InvoiceNumber}.");
            if (alloc.PaidAmount < 0m)
                throw new InvalidOperationException($"PaidAmount cannot be negative for invoice {alloc.InvoiceNumber}.");
            if (alloc.DiscountAmount < 0m)
                throw new InvalidOperationException($"DiscountAmount cannot be negative for invoice {alloc.InvoiceNumber}.");
            // Each allocation must carry value on its own. A line with 0 paid and 0 discount
            // throws even when the overall total is positive.
            if (alloc.PaidAmount + alloc.DiscountAmount <= 0m)
                throw new InvalidOperationException($"Allocation must contain a PaidAmount and/or DiscountAmount for invoice {alloc.InvoiceNumber}.");
        }

        // Validate supplier exists.
        var supDto = await _uow.Suppliers.GetByCodeAsync(sup, ct).ConfigureAwait(false);
        if (supDto is null) throw new InvalidOperationException($"Supplier not found: {sup}");

        // Computed on every call, but only used when no account was selected.
        var fallbackPaymentAccountCode = GetPaymentAccountCode(payment.PaymentMethod);

        var ap = await _uow.Accounting.GetAccountByCodeAsync(apCode, ct).ConfigureAwait(false)
                 ?? throw new InvalidOperationException($"AP control account not found: {apCode}");

        // A BankAccountId equal to Guid.Empty counts as no selection.
        var useSelectedAccount = payment.BankAccountId.HasValue && payment.BankAccountId.Value != Guid.Empty;

        // The selected account is found by scanning the result of SearchAccountsAsync(null, 0,
        // 500) for a matching Id. No further page is fetched, so an account missing from that
        // result gives the not-found error.
        var pay = useSelectedAccount
            ? (await _uow.Accounting.SearchAccountsAsync(null, 0, 500, ct).ConfigureAwait(false)).FirstOrDefault(a => a.Id == payment.BankAccountId!.Value)
              ?? throw new InvalidOperationException($"Selected payment account not found: {payment.BankAccountId!.Value}")
            : await _uow.Accounting.GetAccountByCodeAsync(fallbackPaymentAccountCode, ct).ConfigureAwait(false)
              ?? throw new InvalidOperationException($"Fallback payment account not found: {fallbackPaymentAccountCode}");

        if (!pay.IsActive)
            throw new InvalidOperationException(useSelectedAccount
                ? $"Selected payment account is inactive: {pay.Code}"
                : $"Fallback payment account is inactive: {pay.Code}");

        // Applies to both the selected and the fallback account, so a chosen account whose code
        // does not suit the method is rejected.
        ValidatePostingAccountAgainstMethod(pay, payment.PaymentMethod, "payment");

        var id = Guid.NewGuid();

        // An unset PaymentDate means now in UTC. This one date drives the period check, the entry
        // number, the reference tag, the allocation and the audit time.
        DateTime effectivePostedUtc = payment.PaymentDate == default ? DateTime.UtcNow : payment.PaymentDate;
        await _ensurePostingAllowed.ExecuteAsync(effectivePostedUtc, ct);
        // The number combines the timestamp to milliseconds with the first 6 hex characters of a
        // fresh Guid, so payments in the same millisecond still get different numbers.
        var entryNo = $"PAY-{effectivePostedUtc:yyyyMMdd-HHmmssfff}-{Guid.NewGuid().ToString("N").Substring(0, 6)}";

        // A pipe-separated tag that identifies the supplier, the payment reference, the method and
        // the day.
        var supplierTag = $"SUP:{sup}|PAY:{payRef}|METHOD:{payment.PaymentMethod}|DATE:{effectivePostedUtc:yyyy-MM-dd}";
        var noteSuffix = string.IsNullOrWhiteSpace(noteText) ? string.Empty : " | " + noteText;

        // The entry balances by construction: AP is debited and the payment account credited by
        // the same TotalAmount.
        var entry = new JournalEntryDto(
            Id: id,
            JournalNumber: entryNo,
            PostedUtc: effectivePostedUtc,
            Reference: supplierTag,
            Lines: new[]
            {
                // Debit AP Control to reduce liability.
                new JournalEntryLineDto(
                    ap.Id,
                    Debit: payment.TotalAmount,
                    Credit: 0m,
                    Memo: $"Supplier payment ({sup}) via {payment.PaymentMethod}{noteSuffix}"),

                // Credit the cash/bank account.
                new JournalEntryLineDto(
                    pay.Id,
                    Debit: 0m,
                    Credit: payment.TotalAmount,
                    Memo: $"Paid supplier ({sup}) via {payment.PaymentMethod} [{pay.Code} {pay.Name}]{noteSuffix}")
            },
            TotalDebit: payment.TotalAmount,
            TotalCredit: payment.TotalAmount);

        await _uow.Accounting.AddJournalEntryAsync(entry, ct).ConfigureAwait(false);

        // Allocate payment to supplier invoices.
        await _uow.Purchasing.RecordSupplierPaymentAllocationAsync(
            sup,
            effectivePostedUtc,
            payRef,
            payment.PaymentMethod,
            payment.Allocations,
            ct).ConfigureAwait(false);

        if (_audit is not null)
            await _audit.RecordAsync(
                action: "Paid", entityName: "SupplierPayment",
                entityId: id.ToString(), reference: payRef,
                description: $"Supplier payment {payment.TotalAmount:N2} to {sup}",
                extraDetails: new Dictionary<string, string>
                {
                    ["amount"] = payment.TotalAmount.ToString("N2"),
                    ["method"] = payment.PaymentMethod.ToString()
                },
                occurredUtc: effectivePostedUtc,
                ct: ct).ConfigureAwait(false);

        // The journal entry, the allocation and the audit record are all queued before this single
        // save.
        await _uow.SaveChangesAsync(ct).ConfigureAwait(false);
        return id;
    }

    /// <summary>
    /// The label is passed through to PaymentAccountCodes along with the account code.
    /// </summary>
    private static void ValidatePostingAccountAgainstMethod(AccountDto account, PaymentMethod paymentMethod, string label)
        => PaymentAccountCodes.ValidateAccountForMethod(account.Code, paymentMethod, label);

    private static bool IsCashPostingAccount(string code)
        => PaymentAccountCodes.IsCashAccount(code);

    private static bool IsBankPostingAccount(string code)
        => PaymentAccountCodes.IsBankAccount(code);

    /// <summary>
    /// Supplies the account code used when the payment names no account.
    /// </summary>
    private static string GetPaymentAccountCode(PaymentMethod paymentMethod)
        => PaymentAccountCodes.GetDefaultAccountCode(paymentMethod);
}
