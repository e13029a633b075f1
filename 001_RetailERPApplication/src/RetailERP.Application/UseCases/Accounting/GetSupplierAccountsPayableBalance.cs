/*
 * Computes how much is owed to one supplier. It reads the AP control account code from company
 * settings and finds that account. It then pages through journal entries found by the supplier's
 * reference text and sums debits and credits of the lines posted to that account. The result is
 * credits minus debits, and a missing account throws before any paging.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// Outstanding payable to one supplier: sum(credits) − sum(debits) on the configured AP control account.
/// Journal lines do not store supplier columns on Line; we search SUP:{code}|… references.
/// </summary>
public sealed class GetSupplierAccountsPayableBalance
{
    private readonly IAccountingRepository _accounting;
    private readonly ICompanySettingsRepository _companySettings;

    public GetSupplierAccountsPayableBalance(IAccountingRepository accounting, ICompanySettingsRepository companySettings)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _companySettings = companySettings ?? throw new ArgumentNullException(nameof(companySettings));
    }

    /// <summary>Credit balance owed (positive = we owe).</summary>
    public async Task<decimal> ExecuteAsync(string supplierCode, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(supplierCode))
        {
            throw new ArgumentException("Supplier code is required.", nameof(supplierCode));
        }

        // Trimmed once and reused in the reference text, so " ACME " and "ACME" search the same
        // entries.
        var sup = supplierCode.Trim();
        var b = await _companySettings.GetAsync(ct).ConfigureAwait(false);
        var apCode = CompanyGlCodes.AccountsPayable(b);
        var accounts = await _accounting.SearchAccountsAsync(apCode, 0, 50, ct).ConfigureAwait(false);
        // Only the returned account whose trimmed code equals apCode, ignoring case, is used;
        // other search hits are ignored, and no match throws below.
        var ap = accounts.FirstOrDefault(a =>
            string.Equals((a.Code ?? string.Empty).Trim(), apCode, StringComparison.OrdinalIgnoreCase));
        if (ap is null)
        {
            throw new InvalidOperationException(
                $"Accounts Payable control account ({apCode}) not found in Chart of Accounts.");
        }

        var reference = $"SUP:{sup}|";
        const int pageSize = 500;
        var skip = 0;

        decimal totalCredit = 0m;
        decimal totalDebit = 0m;
        // Pages of 500 are read until a page comes back short: 1,200 matching entries are read as
        // 500, 500, 200, while exactly 1,000 costs a third, empty call.
        while (true)
        {
            var list = await _accounting
                .SearchJournalEntriesAsync(null, null, reference, skip: skip, take: pageSize, ct)
                .ConfigureAwait(false);

            foreach (var e in list)
            {
                if (e.Lines is null)
                {
                    continue;
                }

                foreach (var line in e.Lines)
                {
                    // An entry can post to several accounts; only lines on the AP account count
                    // toward this supplier's balance.
                    if (line.AccountId != ap.Id)
                    {
                        continue;
                    }

                    totalDebit += line.Debit;
                    totalCredit += line.Credit;
                }
            }

            if (list.Count < pageSize)
            {
                break;
            }

            skip += pageSize;
        }

        // Example: receipts crediting AP 300 and a payment debiting 100 give 200 owed; overpayment
        // yields a negative value.
        return totalCredit - totalDebit;
    }
}
