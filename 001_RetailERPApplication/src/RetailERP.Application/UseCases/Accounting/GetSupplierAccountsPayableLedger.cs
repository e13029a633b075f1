/*
 * Builds a supplier's AP statement. It resolves the AP account code from the optional argument and
 * company settings, finds that account, and loads up to 5,000 journal entries matching the
 * supplier reference. Each entry that touches the account becomes a Row with its debit, credit and
 * running balance. The opening balance comes from entries before the start date in the same loaded
 * set, and rows follow posting-time order so the running balance accumulates chronologically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// Chronological receipt (credit) and payment (debit) lines on AP for one supplier, with running balance (credit minus debit).
/// </summary>
public sealed class GetSupplierAccountsPayableLedger
{
    private readonly IAccountingRepository _accounting;
    private readonly ICompanySettingsRepository _companySettings;

    public GetSupplierAccountsPayableLedger(IAccountingRepository accounting, ICompanySettingsRepository companySettings)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _companySettings = companySettings ?? throw new ArgumentNullException(nameof(companySettings));
    }

    public async Task<IReadOnlyList<Row>> ExecuteAsync(
        string supplierCode,
        string? accountsPayableAccountCode = null,
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(supplierCode))
        {
            throw new ArgumentException("Supplier code is required.", nameof(supplierCode));
        }

        var b = await _companySettings.GetAsync(ct).ConfigureAwait(false);
        var sup = supplierCode.Trim();
        var apCode = CompanyGlCodes.ResolveAccount(accountsPayableAccountCode, b, CompanyGlCodes.AccountsPayable);
        if (string.IsNullOrWhiteSpace(apCode))
        {
            throw new ArgumentException("AP account code is required.", nameof(accountsPayableAccountCode));
        }

        var accounts = await _accounting.SearchAccountsAsync(apCode, 0, 50, ct).ConfigureAwait(false);
        var ap = accounts.FirstOrDefault(a =>
            string.Equals((a.Code ?? string.Empty).Trim(), apCode, StringComparison.OrdinalIgnoreCase));
        if (ap is null)
        {
            throw new InvalidOperationException(
                $"Accounts Payable control account ({apCode}) not found in Chart of Accounts.");
        }

        var reference = $"SUP:{sup}|";
        var list = await _accounting
            .SearchJournalEntriesAsync(null, null, reference, skip: 0, take: 5000, ct)
            .ConfigureAwait(false);

        // Sorted by posting time, then by journal number ignoring case, so entries posted at the
        // same instant keep a repeatable order and running balances are stable.
        var filtered = list.Where(e => MatchesDateRange(e.PostedUtc, fromUtc, toUtc))
            .OrderBy(e => e.PostedUtc)
            .ThenBy(e => e.JournalNumber ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Capacity matches the filtered entry count, which is an upper bound because entries
        // without AP amounts are dropped below.
        var rows = new List<Row>(filtered.Count);
        // Opening balance: this supplier's AP movements posted before the requested start.
        decimal running = fromUtc is null
            ? 0m
            : list.Where(e => e.PostedUtc < fromUtc.Value && e.Lines is not null)
                .SelectMany(e => e.Lines)
                .Where(l => l.AccountId == ap.Id)
                .Sum(l => l.Credit - l.Debit);
        foreach (var e in filtered)
        {
            decimal debit = 0;
            decimal credit = 0;
            if (e.Lines is not null)
            {
                foreach (var line in e.Lines)
                {
                    if (line.AccountId != ap.Id)
                    {
                        continue;
                    }

                    debit += line.Debit;
                    credit += line.Credit;
                }
            }

            // Entries found by the reference but with no amounts on the AP account produce no row
            // and leave the balance unchanged.
            if (debit == 0m && credit == 0m)
            {
                continue;
            }

            // Balance rises with credits and falls with debits: from an opening 50, a 200 credit
            // gives 250, then a 100 debit gives 150.
            running += credit - debit;
            rows.Add(new Row(
                PostedUtc: e.PostedUtc,
                JournalNumber: e.JournalNumber ?? string.Empty,
                Reference: e.Reference ?? string.Empty,
                Debit: debit,
                Credit: credit,
                RunningBalance: running));
        }

        return rows;
    }

    /// <summary>
    /// Both bounds are inclusive, and either may be null to leave that side open; an entry posted
    /// exactly at toUtc is kept.
    /// </summary>
    private static bool MatchesDateRange(DateTime postedUtc, DateTime? fromUtc, DateTime? toUtc)
    {
        if (fromUtc is not null && postedUtc < fromUtc.Value)
        {
            return false;
        }

        if (toUtc is not null && postedUtc > toUtc.Value)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// One row per journal entry that touched the AP account; Debit and Credit sum that entry's AP
    /// lines, and RunningBalance is the balance after it.
    /// </summary>
    public sealed record Row(
        DateTime PostedUtc,
        string JournalNumber,
        string Reference,
        decimal Debit,
        decimal Credit,
        decimal RunningBalance);
}
