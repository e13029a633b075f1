using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Setup;

namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// Customer-scoped view of the Debtors (Accounts Receivable) control-account ledger.
/// Returns only the journal lines that land on the AR account for a single customer,
/// in chronological order, with a running balance the UI can show beside each row.
/// The AR account comes from company settings when no account code is passed,
/// falling back to <see cref="CompanyGlCodes.AccountsReceivable"/>.
/// GL entries are matched by the <c>CUS:{id}|</c> reference prefix (resolved from the customer
/// code via the customer search).
/// </summary>
public sealed class GetCustomerAccountsReceivableLedger
{
    private readonly IAccountingRepository _accounting;
    private readonly ICustomerRepository _customers;
    private readonly ICompanySettingsRepository _companySettings;

    public GetCustomerAccountsReceivableLedger(
        IAccountingRepository accounting,
        ICustomerRepository customers,
        ICompanySettingsRepository companySettings)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _customers = customers ?? throw new ArgumentNullException(nameof(customers));
        _companySettings = companySettings ?? throw new ArgumentNullException(nameof(companySettings));
    }

    /// <summary>
    /// RunningBalance accumulates Debit minus Credit on the AR account, so a positive value is an
    /// amount owed by the customer.
    /// </summary>
    public sealed record Row(
        DateTime PostedUtc,
        string JournalNumber,
        string Reference,
        decimal Debit,
        decimal Credit,
        decimal RunningBalance,
        string? AllocatedInvoiceNumber = null,
        string? ReceiptReference = null);

    /// <summary>
    /// Throws ArgumentException for a blank customer code or an unresolved AR code. Throws
    /// InvalidOperationException when the AR account or the customer is not found.
    /// </summary>
    public async Task<IReadOnlyList<Row>> ExecuteAsync(
        string customerCode,
        string? accountsReceivableAccountCode = null,
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(customerCode))
            throw new ArgumentException("customerCode is required.", nameof(customerCode));

        var settings = await _companySettings.GetAsync(ct).ConfigureAwait(false);

        var custCode = customerCode.Trim();
        var arCode = CompanyGlCodes.ResolveAccount(
            accountsReceivableAccountCode,
            settings,
            CompanyGlCodes.AccountsReceivable);
        if (string.IsNullOrWhiteSpace(arCode))
            throw new ArgumentException("AR account code is required.", nameof(accountsReceivableAccountCode));

        // Resolve the AR account in the chart of accounts.
        var accountMatches = await _accounting.SearchAccountsAsync(arCode, skip: 0, take: 50, ct).ConfigureAwait(false);
        // The account search may return partial matches, so only an exact code match (trimmed,
        // case-insensitive) is accepted.
        var ar = accountMatches.FirstOrDefault(a =>
            string.Equals((a.Code ?? string.Empty).Trim(), arCode, StringComparison.OrdinalIgnoreCase));
        if (ar == null)
            throw new InvalidOperationException(
                $"Accounts Receivable control account ({arCode}) not found in Chart of Accounts.");

        // Resolve the customer by code to get their Id (the canonical marker is `CUS:{id}|`).
        // The customer search is fuzzy, so an exact case-insensitive code match wins over a
        // merely "close" result when one is available.
        var customerMatches = await _customers.SearchAsync(custCode, ct).ConfigureAwait(false);
        var cust = customerMatches.FirstOrDefault(c =>
            string.Equals((c.CustomerCode ?? string.Empty).Trim(), custCode, StringComparison.OrdinalIgnoreCase))
            ?? customerMatches.FirstOrDefault();
        if (cust == null)
            throw new InvalidOperationException($"Customer not found by code: '{custCode}'.");

        var customerId = cust.Id;
        // The trailing pipe keeps customer 1's marker from matching references for customer 12,
        // since "CUS:1|" is not part of "CUS:12|".
        var marker = $"CUS:{customerId}|";

        var entries = await _accounting.SearchJournalEntriesAsync(
            fromUtc,
            toUtc,
            reference: marker,
            skip: 0,
            take: 2000,
            ct).ConfigureAwait(false);

        // Filter each entry's lines down to just the AR-account debits/credits.
        var ordered = entries.OrderBy(e => e.PostedUtc).ThenBy(e => e.JournalNumber ?? string.Empty).ToList();

        var rows = new List<Row>(ordered.Count);
        // Without fromUtc the balance starts at zero, so it covers this customer's whole AR
        // history. Example: opening 100, an invoice debit of 50, then a receipt credit of 30 gives
        // running balances of 150 and 120.
        decimal running = 0m;
        if (fromUtc.HasValue)
        {
            // Opening balance: AR movements for this customer posted before the requested start.
            var priorEntries = await _accounting.SearchJournalEntriesAsync(
                null,
                fromUtc,
                reference: marker,
                skip: 0,
                take: 2000,
                ct).ConfigureAwait(false);
            foreach (var prior in priorEntries)
            {
                // Only entries strictly before fromUtc feed the opening balance, because the range
                // query below already covers entries posted at fromUtc, whatever bound the search
                // applies.
                if (prior.PostedUtc >= fromUtc.Value || prior.Lines == null) continue;
                foreach (var priorLine in prior.Lines)
                {
                    if (priorLine.AccountId != ar.Id) continue;
                    running += priorLine.Debit - priorLine.Credit;
                }
            }
        }
        foreach (var entry in ordered)
        {
            decimal debit = 0m;
            decimal credit = 0m;
            if (entry.Lines != null)
            {
                foreach (var line in entry.Lines)
                {
                    if (line.AccountId != ar.Id) continue;
                    debit += line.Debit;
                    credit += line.Credit;
                }
            }
            // Entries that carry the customer marker but never touch the AR account are dropped
            // without moving the balance.
            if (debit == 0m && credit == 0m) continue;
            running += debit - credit;
            rows.Add(new Row(entry.PostedUtc, entry.JournalNumber ?? string.Empty, entry.Reference ?? string.Empty, debit, credit, running));
        }

        var allocations = await _customers.GetAllCustomerReceiptAllocationsAsync(customerId, ct).ConfigureAwait(false);
        var allocationsByReceiptRef = allocations
            .GroupBy(a => a.ReceiptReference)
            .ToDictionary(g => g.Key, g => g.ToList());

        var enriched = new List<Row>(rows.Count);
        foreach (var row in rows)
        {
            // Rows with a credit on AR are receipt lines.
            // Debit-only rows are invoices and must never be tagged with a receipt's allocation.
            if (row.Credit > 0m)
            {
                var receiptRef = ExtractReceiptReference(row.Reference);
                if (!string.IsNullOrWhiteSpace(receiptRef) &&
                    allocationsByReceiptRef.TryGetValue(receiptRef, out var summaries))
                {
                    // Only the first allocation's invoice number is shown, even when a receipt is
                    // split across several invoices.
                    var allocatedFirst = summaries.FirstOrDefault()?.InvoiceNumber ?? string.Empty;
                    enriched.Add(row with
                    {
                        AllocatedInvoiceNumber = allocatedFirst,
                        ReceiptReference = receiptRef,
                    });
                    continue;
                }
            }

            enriched.Add(row);
        }

        return enriched;
    }

    private static string? ExtractReceiptReference(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
            return null;

        // References are pipe-separated segments. For example, "CUS:12|RCPT:R-100" yields "R-100".
        // A bare "RCPT:" yields an empty string, which the caller's whitespace check skips.
        var parts = reference.Split('|');
        foreach (var segment in parts)
        {
            var trimmed = segment.Trim();
            if (trimmed.StartsWith("RCPT:", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed["RCPT:".Length..].Trim();
            }
        }

        return null;
    }
}
