/*
 * Records money received from a customer as a two-line journal entry and, when invoice allocations
 * are passed, stores each allocation against that customer. ExecuteAsync validates the inputs and
 * checks that the customer id and code agree. It then resolves the receivables account and the
 * receiving cash or bank account, and confirms through PaymentAccountCodes that the receiving
 * account fits the payment method. The financial-period guard must accept the posting date before
 * the entry is built. The journal, allocation and audit calls all go through one unit of work, and
 * SaveChangesAsync is called once at the end.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// Posts a customer receipt (payment in) as a journal entry.
/// Debit: Cash or Bank, Credit: Accounts Receivable. Optionally allocates the receipt to specific invoice(s) for audit.
/// </summary>
public sealed class PostCustomerReceiptJournalEntry
{
    private const string CashAccountCode = "1100";
    private const string BankAccountCode = "1110";
    private readonly IUnitOfWork _uow;
    private readonly EnsurePostingAllowedInCurrentFinancialPeriod _ensurePostingAllowed;
    private readonly AuditRecorder? _audit;

    public PostCustomerReceiptJournalEntry(IUnitOfWork uow, EnsurePostingAllowedInCurrentFinancialPeriod? ensurePostingAllowed = null, AuditRecorder? audit = null)
    {
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        // When no guard is injected, one is built over this unit of work's accounting store.
        _ensurePostingAllowed = ensurePostingAllowed ?? new EnsurePostingAllowedInCurrentFinancialPeriod(_uow.Accounting);
        _audit = audit;
    }

    /// <summary>
    /// Creates a balanced receipt entry and persists it.
    /// Credits: Accounts Receivable. Debits: Cash or Bank (by PaymentMethod).
    /// </summary>
    /// <param name="allocations">Optional. When provided, the receipt is allocated to these invoices; the allocation total cannot exceed the receipt amount.</param>
    public async Task<Guid> ExecuteAsync(
        Guid customerId,
        string customerCode,
        decimal amount,
        DateTime postedUtc,
        string receiptReference,
        PaymentMethod paymentMethod,
        string accountsReceivableAccountCode,
        Guid? postingAccountId = null,
        IReadOnlyList<CustomerReceiptAllocationDto>? allocations = null,
        CancellationToken ct = default)
    {
        // Arguments are checked before any store access. The amount must be positive because it is
        // posted as both the debit and the credit.
        if (customerId == Guid.Empty) throw new ArgumentException("Customer id is required.", nameof(customerId));
        if (string.IsNullOrWhiteSpace(customerCode)) throw new ArgumentException("Customer code is required.", nameof(customerCode));
        if (amount <= 0) throw new ArgumentException("Amount must be > 0.", nameof(amount));
        if (string.IsNullOrWhiteSpace(accountsReceivableAccountCode))
            throw new ArgumentException("Accounts receivable account code is required.", nameof(accountsReceivableAccountCode));

        var custId = customerId;
        var custCode = customerCode.Trim();
        var arCode = accountsReceivableAccountCode.Trim();

        var customer = await _uow.Customers.GetByIdAsync(custId, ct).ConfigureAwait(false);
        if (customer is null)
            throw new InvalidOperationException($"Customer not found: {custId}");

        // A customer with no stored code compares as an empty string, so any non-blank supplied
        // code fails. The match ignores case and surrounding spaces, so " c001 " matches "C001".
        var resolvedCustomerCode = (customer.CustomerCode ?? string.Empty).Trim();
        if (!string.Equals(resolvedCustomerCode, custCode, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Customer code mismatch. Expected {resolvedCustomerCode}, received {custCode}.");

        // The default code for the method is only used when no explicit posting account is chosen.
        var fallbackReceiptAccountCode = GetReceiptAccountCode(paymentMethod);

        var ar = await _uow.Accounting.GetAccountByCodeAsync(arCode, ct).ConfigureAwait(false);
        if (ar is null)
            throw new InvalidOperationException("AR control account not found: " + arCode);

        AccountDto receipt;
        // A non-empty account id wins over the method's default. It is matched by Id against the
        // accounts returned by a search with no filter text and a size argument of 500, rather
        // than fetched directly.
        if (postingAccountId.HasValue && postingAccountId.Value != Guid.Empty)
        {
            var allAccounts = await _uow.Accounting.SearchAccountsAsync(null, 0, 500, ct).ConfigureAwait(false);
            receipt = allAccounts.FirstOrDefault(a => a.Id == postingAccountId.Value)
                ?? throw new InvalidOperationException("Selected receipt account not found.");
        }
        else
        {
            receipt = await _uow.Accounting.GetAccountByCodeAsync(fallbackReceiptAccountCode, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Fallback receipt account not found: " + fallbackReceiptAccountCode);
        }

        // This check runs whichever way the account was resolved, so an account that doesn't suit
        // the payment method is refused before anything is written.
        ValidatePostingAccountAgainstMethod(receipt, paymentMethod, "receipt");

        // Cannot allocate more than was actually received
        if (allocations is { Count: > 0 })
        {
            // Each allocation counts its paid amount plus its discount. The 0.01 tolerance absorbs
            // rounding: for a 100.00 receipt, allocations totalling 100.01 pass and 100.02 throws.
            var totalAllocated = allocations.Sum(x => x.PaidAmount + x.DiscountAmount);
            if (totalAllocated > amount + 0.01m)
                throw new InvalidOperationException($"Allocation total ({totalAllocated:0.00}) exceeds receipt amount ({amount:0.00}). Cannot allocate more than was received.");
        }

        var id = Guid.NewGuid();
        var effectivePostedUtc = postedUtc == default ? DateTime.UtcNow : postedUtc;
        // The guard sees the effective date, so a default postedUtc is checked as the current UTC
        // time. It runs before any write.
        await _ensurePostingAllowed.ExecuteAsync(effectivePostedUtc, ct);
        // A blank reference becomes a fresh GUID, which makes the reference key unique to this
        // call.
        var receiptRefForJournal = string.IsNullOrWhiteSpace(receiptReference) ? Guid.NewGuid().ToString("N") : receiptReference.Trim();
        // The entry number is "RCT-", the posting time to the millisecond, and six hex characters
        // of a new GUID, so receipts in the same millisecond still differ.
        var entryNumber = $"RCT-{effectivePostedUtc:yyyyMMdd-HHmmssfff}-{Guid.NewGuid().ToString("N").Substring(0, 6)}";
        var referenceKey = $"CUS:{custId}|RCPT:{receiptRefForJournal}|METHOD:{paymentMethod}";

        // The receiving account is debited and receivables credited by the same amount, so both
        // totals equal amount.
        var journal = new JournalEntryDto(id, entryNumber, effectivePostedUtc, referenceKey,
            new[]
            {
                new JournalEntryLineDto(receipt.Id, amount, 0m, $"Customer receipt ({custCode}) via {paymentMethod}"),
                new JournalEntryLineDto(ar.Id, 0m, amount, $"Received from customer ({custCode}) via {paymentMethod}")
            },
            amount,
            amount);

        await _uow.Accounting.AddJournalEntryAsync(journal, ct).ConfigureAwait(false);

        // Record receipt allocation against invoice(s) for audit
        if (allocations is { Count: > 0 })
        {
            // Each allocation is stored with the journal's date, reference and method so it traces
            // back to this receipt. Allocations are not checked against the invoices here.
            foreach (var alloc in allocations)
            {
                await _uow.Customers.RecordCustomerReceiptAllocationAsync(custId, alloc.InvoiceId, alloc.InvoiceNumber,
                    effectivePostedUtc, receiptRefForJournal, paymentMethod.ToString(), alloc.PaidAmount, alloc.DiscountAmount, ct).ConfigureAwait(false);
            }
        }

        if (_audit != null)
            await _audit.RecordAsync("Received", "CustomerReceipt", id.ToString(), receiptRefForJournal, $"Customer receipt {amount:N2} from {custCode}", new Dictionary<string, string> { ["amount"] = amount.ToString("N2"), ["method"] = paymentMethod.ToString() }, effectivePostedUtc, ct).ConfigureAwait(false);

        // Saving comes last, reached only after every earlier call has succeeded.
        await _uow.SaveChangesAsync(ct).ConfigureAwait(false);
        return id;
    }

    private static AccountDto ResolvePostingAccount(
        IReadOnlyList<AccountDto> accounts,
        Guid? postingAccountId,
        string fallbackAccountCode,
        string label)
    {
        if (postingAccountId.HasValue && postingAccountId.Value != Guid.Empty)
        {
            var selected = accounts.FirstOrDefault(a => a.Id == postingAccountId.Value);
            if (selected is null)
                throw new InvalidOperationException($"Selected {label} account not found.");
            return selected;
        }

        var fallback = accounts.FirstOrDefault(a => string.Equals((a.Code ?? string.Empty).Trim(), fallbackAccountCode, StringComparison.OrdinalIgnoreCase));
        if (fallback is null)
            throw new InvalidOperationException($"Fallback {label} account not found: {fallbackAccountCode}");

        return fallback;
    }

    private static void ValidatePostingAccountAgainstMethod(AccountDto account, PaymentMethod paymentMethod, string label)
    {
        Dtos.Accounting.PaymentAccountCodes.ValidateAccountForMethod(account.Code, paymentMethod, label);
    }

    private static bool IsCashPostingAccount(string code) => PaymentAccountCodes.IsCashAccount(code);

    private static bool IsBankPostingAccount(string code) => PaymentAccountCodes.IsBankAccount(code);

    private static string GetReceiptAccountCode(PaymentMethod paymentMethod) => PaymentAccountCodes.GetDefaultAccountCode(paymentMethod);
}
