/*
 * Amends a customer receipt by reversing the original receipt journal and then posting a
 * replacement through the receipt-posting use case. It returns the id that the posting step
 * yields. The reversal runs first and must finish before the new receipt is posted. The original
 * reference is validated and trimmed before either call.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class AmendCustomerReceiptJournalEntry
{
    private readonly ReverseCustomerReceiptJournalEntry _reverse;
    private readonly PostCustomerReceiptJournalEntry _post;

    public AmendCustomerReceiptJournalEntry(
        ReverseCustomerReceiptJournalEntry reverse,
        PostCustomerReceiptJournalEntry post)
    {
        _reverse = reverse ?? throw new ArgumentNullException(nameof(reverse));
        _post = post ?? throw new ArgumentNullException(nameof(post));
    }

    public async Task<Guid> ExecuteAsync(
        Guid customerId,
        string customerCode,
        string originalReceiptReference,
        decimal amount,
        DateTime postedUtc,
        string receiptReference,
        PaymentMethod paymentMethod,
        string? accountsReceivableAccountCode,
        Guid? postingAccountId,
        IReadOnlyList<CustomerReceiptAllocationDto>? allocations,
        CancellationToken ct = default)
    {
        // Checked here so that nothing is reversed when the original reference is missing. The new
        // receiptReference is passed on untrimmed and left to the posting use case.
        if (string.IsNullOrWhiteSpace(originalReceiptReference))
            throw new ArgumentException("Original receipt reference is required.", nameof(originalReceiptReference));

        await _reverse.ExecuteAsync(
            customerId,
            customerCode,
            originalReceiptReference.Trim(),
            accountsReceivableAccountCode,
            false,
            ct).ConfigureAwait(false);

        // Amount, date, allocations and the other new details go only to the posting step. The
        // reversal needs just the customer, the original reference and the receivables account
        // code.
        return await _post.ExecuteAsync(
                customerId,
                customerCode,
                amount,
                postedUtc,
                receiptReference,
                paymentMethod,
                accountsReceivableAccountCode,
                postingAccountId,
                allocations,
                ct)
            .ConfigureAwait(false);
    }
}
