/*
 * Reads journal entry lines to build account totals, trial balances by account code and balances
 * under a code prefix. It also produces VAT output schedules, VAT input schedules and
 * sales-by-category totals for a date window. Debtors lines from sales invoice and credit note
 * journals pass through SplitDebtorsLineByVatCategory, which both VAT sales methods share, and
 * invoice lines are read instead when no such journal line exists. Per-document outstanding
 * balances come from control-account lines whose journal Reference is the document's Guid. The two
 * allocation methods spend an amount on those balances oldest first, stage a posted journal entry
 * and allocation rows on the shared _db context, and commit them with one SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Compliance;
using RetailERP.Domain.Common;
using RetailERP.Domain.Entities;
using RetailERP.Domain.Enums;
using RetailERP.Infrastructure.Persistence.Entities.Purchasing;
using RetailERP.Infrastructure.Persistence.Entities.Sales;

namespace RetailERP.Infrastructure.Persistence;

public sealed partial class AccountingRepository : IAccountingRepository
{
    /// <summary>
    /// Returns debit and credit sums per account id over all journal lines, optionally bounded by
    /// entry date; accounts with no lines in the window are absent from the result rather than
    /// present with zeros.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, (decimal Debit, decimal Credit)>> GetAccountTotalsAsync(
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        CancellationToken cancellationToken = default)
    {
        // AsNoTracking keeps this read-only query out of the change tracker; AsQueryable types the
        // variable so the optional Where clauses below can be reassigned onto it.
        var lines = _db.JournalEntryLines
            .AsNoTracking()
            .AsQueryable();

        if (fromUtc.HasValue)
        {
            // The lower bound is truncated to midnight, so a fromUtc at 14:30 still includes
            // entries from earlier that same day.
            var from = fromUtc.Value.Date;
            lines = lines.Where(x => x.JournalEntry.EntryDateUtc >= from);
        }

        if (toUtc.HasValue)
        {
            // The upper bound covers the whole of toUtc's day: a toUtc at 15:00 becomes an
            // exclusive bound at 00:00 of the next day, so an entry stamped 23:59 on the first day
            // is kept.
            var toExclusive = toUtc.Value.Date.AddDays(1);
            lines = lines.Where(x => x.JournalEntry.EntryDateUtc < toExclusive);
        }

        // Grouping and both sums run in the database, so only one row per account comes back.
        var grouped = await lines
            .GroupBy(x => x.AccountId)
            .Select(g => new
            {
                AccountId = g.Key,
                Debit = g.Sum(x => x.Debit),
                Credit = g.Sum(x => x.Credit)
            })
            .ToListAsync(cancellationToken);

        return grouped
            .ToDictionary(
                x => x.AccountId,
                x => (x.Debit, x.Credit));
    }

    /// <summary>
    /// Uses the same date window as GetAccountTotalsAsync but keys the result by account code.
    /// Accounts that share a code are merged under one key, and all accounts with a null code are
    /// merged under the empty string.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, (decimal Debit, decimal Credit)>?> GetTrialBalanceByCodesAsync(
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        CancellationToken cancellationToken = default)
    {
        var lines = _db.JournalEntryLines
            .AsNoTracking()
            .AsQueryable();

        if (fromUtc.HasValue)
        {
            var from = fromUtc.Value.Date;
            lines = lines.Where(x => x.JournalEntry.EntryDateUtc >= from);
        }

        if (toUtc.HasValue)
        {
            var toExclusive = toUtc.Value.Date.AddDays(1);
            lines = lines.Where(x => x.JournalEntry.EntryDateUtc < toExclusive);
        }

        // The grouping key already maps null codes to the empty string, so each key is unique and
        // ToDictionaryAsync never meets a duplicate.
        var grouped = await lines
            .GroupBy(x => x.Account.Code ?? string.Empty)
            .Select(g => new
            {
                Code = g.Key,
                Debit = g.Sum(x => x.Debit),
                Credit = g.Sum(x => x.Credit)
            })
            .ToDictionaryAsync(
                x => x.Code ?? string.Empty,
                x => (x.Debit, x.Credit),
                cancellationToken);

        return grouped;
    }

    /// <summary>
    /// Returns the net balance of every active account whose code starts with the trimmed prefix. A
    /// naturalSign of zero or above gives debit minus credit; a negative one, the default, gives
    /// credit minus debit.
    /// </summary>
    public async Task<decimal> GetBalanceByCodePrefixAsync(
        string accountCodePrefix,
        DateTime? fromUtc = null,
        DateTime? toUtc = null,
        int naturalSign = -1,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace prefix throws instead of matching every account.
        if (string.IsNullOrWhiteSpace(accountCodePrefix))
        {
            throw new ArgumentException("Account code prefix is required.", nameof(accountCodePrefix));
        }

        // Trimming makes a prefix with surrounding spaces match the same accounts as the bare
        // prefix.
        var prefix = accountCodePrefix.Trim();
        var lines = _db.JournalEntryLines
            .AsNoTracking()
            .Where(x => x.Account.IsActive && x.Account.Code != null && x.Account.Code.StartsWith(prefix))
            .AsQueryable();

        if (fromUtc.HasValue)
        {
            var from = fromUtc.Value.Date;
            lines = lines.Where(x => x.JournalEntry.EntryDateUtc >= from);
        }

        if (toUtc.HasValue)
        {
            var toExclusive = toUtc.Value.Date.AddDays(1);
            lines = lines.Where(x => x.JournalEntry.EntryDateUtc < toExclusive);
        }

        // Totals come back per account and are added in memory; the net result is the same as one
        // ungrouped sum over all matching lines.
        var totals = await lines
            .GroupBy(x => x.AccountId)
            .Select(g => new
            {
                Debit = g.Sum(x => x.Debit),
                Credit = g.Sum(x => x.Credit)
            })
            .ToListAsync(cancellationToken);

        // Example: debits of 1,000 and credits of 1,500 give a sum of -500. The default
        // naturalSign of -1 returns 500, and a naturalSign of 1 returns -500.
        var sum = totals.Sum(t => t.Debit - t.Credit);
        return naturalSign >= 0 ? sum : -sum;
    }

    /// <summary>
    /// Totals output, VAT and gross per VAT category for sales and customer credit notes in the
    /// window. Unlike the account-total methods, fromUtc and toUtc are compared as given, with no
    /// truncation to whole days.
    /// </summary>
    public async Task<IReadOnlyList<VatSalesCategoryTotalDto>> GetVatSalesByCategoryAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        // All tax rates are loaded once, so each line's category and rate can be looked up in
        // memory.
        var taxRates = await _db.TaxRates
            .AsNoTracking()
            .Select(t => new { t.Id, t.RatePercent, t.SarsVatCategory })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var taxRateById = taxRates.ToDictionary(t => t.Id);

        // Only journals whose Reference starts with the sales invoice or customer credit note
        // prefix count, and only their lines on accounts whose SubLedgerType is Customer. Gross is
        // debit minus credit, so a sale is positive and a credit note negative.
        var lineSnapshotsFromJournals = await _db.JournalEntries
            .AsNoTracking()
            .Where(e =>
                e.EntryDateUtc >= fromUtc &&
                e.EntryDateUtc <= toUtc &&
                !string.IsNullOrWhiteSpace(e.Reference) &&
                (e.Reference!.StartsWith(ExternalJournalLedgerPrefixes.SalesInvoicePrefix) ||
                 e.Reference!.StartsWith(ExternalJournalLedgerPrefixes.CustomerCreditNotePrefix)) &&
                e.Lines.Any(l => l.Account.SubLedgerType == "Customer"))
            .SelectMany(e => e.Lines
                .Where(l => l.Account.SubLedgerType == "Customer")
                .Select(l => new
                {
                    l.LineTotal,
                    Gross = l.Debit - l.Credit,
                    TaxAmount = (decimal?)l.TaxAmount,
                    VatCodeId = l.TaxCategory != null ? (Guid?)l.TaxCategory.Id : null
                }))
            .ToListAsync(cancellationToken);

        var lineSnapshots = lineSnapshotsFromJournals;

        // Invoice lines are read only when no qualifying journal line exists in the whole window.
        // They carry no tax amount or tax category, so each becomes StandardRated with the rate
        // backed out of LineTotal.
        if (lineSnapshots.Count == 0)
        {
            var legacyPosted = await _db.Invoices
                .AsNoTracking()
                .Where(i => i.InvoiceDate >= fromUtc && i.InvoiceDate <= toUtc)
                .SelectMany(i => i.Lines.Select(l => new
                {
                    l.LineTotal,
                    Gross = l.LineTotal,
                    TaxAmount = (decimal?)null,
                    VatCodeId = (Guid?)null
                }))
                .ToListAsync(cancellationToken);

            lineSnapshots = legacyPosted;
        }

        // When neither source yields lines, an empty list is returned.
        if (lineSnapshots.Count == 0)
        {
            return Array.Empty<VatSalesCategoryTotalDto>();
        }

        var grouped = lineSnapshots
            .SelectMany(line =>
            {
                // A line without a tax category, or with one not among the loaded rates, is
                // treated as StandardRated.
                var category = "StandardRated";
                if (line.VatCodeId.HasValue && taxRateById.TryGetValue(line.VatCodeId.Value, out var tax))
                {
                    category = tax.SarsVatCategory.ToString();
                }

                var defaultRate = 15m;
                // The rate is the first loaded tax rate whose category matches, not the line's own
                // rate, and 15 percent applies when none matches. GetVatOutputScheduleAsync takes
                // the line's own rate instead.
                var taxRate = taxRates.FirstOrDefault(t => t.SarsVatCategory.ToString() == category)?.RatePercent;
                if (taxRate.HasValue) defaultRate = taxRate.Value;

                // One line can yield two entries, a standard-rated part and a zero-rated part, so
                // SelectMany flattens them before grouping.
                return SplitDebtorsLineByVatCategory(category, defaultRate, line.Gross, line.LineTotal, line.TaxAmount);
            })
            .GroupBy(x => x.Category)
            .Select(g =>
            {
                // Sums are built from unrounded parts and rounded once per category, half away
                // from zero. Category totals can therefore differ by a cent from adding the
                // rounded rows of the output schedule.
                var category = g.Key;
                var grossTotal = g.Sum(x => x.Gross);
                var output = g.Sum(x => x.Output);
                var vat = g.Sum(x => x.Vat);

                return new VatSalesCategoryTotalDto(
                    category,
                    Math.Round(output, 2, MidpointRounding.AwayFromZero),
                    Math.Round(vat, 2, MidpointRounding.AwayFromZero),
                    Math.Round(grossTotal, 2, MidpointRounding.AwayFromZero));
            })
            .ToList();

        return grouped;
    }

    /// <summary>
    /// A debtors line's gross by SARS category. A sale or credit note carries its own VAT (TaxAmount) and the gross of its
    /// lines that VAT is on (LineTotal), both negative on a credit note: that gross is standard-rated and the rest of the
    /// line's gross zero-rated. A line of another category, or one without its VAT (invoices read without journals), has
    /// the category's rate backed out of its gross.
    /// </summary>
    private static IEnumerable<(string Category, decimal Output, decimal Vat, decimal Gross)> SplitDebtorsLineByVatCategory(
        string category,
        decimal ratePercent,
        decimal gross,
        decimal standardIncl,
        decimal? taxAmount)
    {
        // Examples of this branch: ZeroRated at 0 percent with gross 200 gives (200, 0, 200), and
        // a category at 15 percent with gross 115 gives output 115 / 1.15 = 100 and VAT 15. A
        // StandardRated line also lands here when its TaxAmount is null or its rate is zero.
        if (category != "StandardRated" || taxAmount is not decimal vat || ratePercent == 0m)
        {
            var output = ratePercent == 0m ? gross : gross / (1m + ratePercent / 100m);
            yield return (category, output, gross - output, gross);
            yield break;
        }

        // Example: gross 150, LineTotal 115 and TaxAmount 15 yield StandardRated (100, 15, 115). A
        // credit note with gross -115, LineTotal -115 and TaxAmount -15 yields only (-100, -15,
        // -115). A zero LineTotal skips this part.
        if (standardIncl != 0m)
            yield return (category, standardIncl - vat, vat, standardIncl);
        // Continuing the first example, the remaining 35 of gross becomes a ZeroRated part (35, 0,
        // 35). When gross equals LineTotal, no zero-rated part is produced.
        if (gross != standardIncl)
            yield return ("ZeroRated", gross - standardIncl, 0m, gross - standardIncl);
    }

    /// <summary>
    /// Picks the financial period for a posting date and returns its id, code and retained earnings
    /// account id, or null when no period is open at all.
    /// </summary>
    public async Task<(Guid Id, string Code, Guid AccountId)?> ResolveFinancialPeriodAsync(
        DateTime? postingDateUtc,
        CancellationToken cancellationToken = default)
    {
        // A null date means today in UTC. The time part is dropped so that a period ending on that
        // day still matches.
        var date = postingDateUtc?.Date ?? DateTime.UtcNow.Date;

        // An open period containing the date wins, and the earliest-starting one is chosen if
        // several overlap.
        var period = await _db.FinancialPeriods
            .Where(p => !p.IsClosed && p.StartDate <= date && p.EndDate >= date)
            .OrderBy(p => p.StartDate)
            .FirstOrDefaultAsync(cancellationToken);
        if (period is not null)
        {
            return (period.Id, period.Code, period.RetainedEarningsAccountId);
        }

        // Otherwise the open period with the latest start is returned, even though it does not
        // contain the date.
        period = await _db.FinancialPeriods
            .Where(p => !p.IsClosed)
            .OrderByDescending(p => p.StartDate)
            .FirstOrDefaultAsync(cancellationToken);

        return period is null
            ? null
            : (period.Id, period.Code, period.RetainedEarningsAccountId);
    }

    /// <summary>
    /// Builds one row per debtors journal line part in the window, with date, document reference,
    /// customer account name, product code and description. A single line produces two rows when it
    /// splits into standard-rated and zero-rated parts.
    /// </summary>
    public async Task<IReadOnlyList<VatOutputScheduleLineDto>> GetVatOutputScheduleAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        var taxRates = await _db.TaxRates
            .AsNoTracking()
            .Select(t => new { t.Id, t.RatePercent, t.SarsVatCategory })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var taxRateById = taxRates.ToDictionary(t => t.Id);

        // The filter matches GetVatSalesByCategoryAsync. The reference falls back to 'JE-' plus
        // the entry id, and an empty line description falls back to the entry memo. Rows are
        // ordered by date, reference, customer and product code.
        var rows = await _db.JournalEntries
            .AsNoTracking()
            .Where(e =>
                e.EntryDateUtc >= fromUtc &&
                e.EntryDateUtc <= toUtc &&
                !string.IsNullOrWhiteSpace(e.Reference) &&
                (e.Reference!.StartsWith(ExternalJournalLedgerPrefixes.SalesInvoicePrefix) ||
                 e.Reference!.StartsWith(ExternalJournalLedgerPrefixes.CustomerCreditNotePrefix)) &&
                e.Lines.Any(l => l.Account.SubLedgerType == "Customer"))
            .SelectMany(e => e.Lines
                .Where(l => l.Account.SubLedgerType == "Customer"), (e, l) => new
                {
                    InvoiceDate = e.EntryDateUtc,
                    InvoiceNumber = (e.Reference ?? "JE-" + e.Id),
                    CustomerName = l.Account.Name,
                    l.ProductCode,
                    Description = string.IsNullOrWhiteSpace(l.Description)
                        ? (e.Memo ?? string.Empty)
                        : l.Description,
                    VatCodeId = l.TaxCategory != null ? (Guid?)l.TaxCategory.Id : null,
                    l.LineTotal,
                    Gross = l.Debit - l.Credit,
                    TaxAmount = (decimal?)l.TaxAmount
                })
                .Select(x => new
                {
                    x.InvoiceDate,
                    x.InvoiceNumber,
                    x.CustomerName,
                    ProductCode = x.ProductCode ?? string.Empty,
                    x.Description,
                    x.VatCodeId,
                    x.LineTotal,
                    x.Gross,
                    x.TaxAmount
                })
            .OrderBy(x => x.InvoiceDate)
            .ThenBy(x => x.InvoiceNumber)
            .ThenBy(x => x.CustomerName)
            .ThenBy(x => x.ProductCode)
            .ToListAsync(cancellationToken);

        if (rows.Count == 0)
        {
            // Used only when no journal row qualifies. The customer name comes from a correlated
            // subquery, and so does the product SKU and name for a line without a description. A
            // missing invoice number becomes the invoice id.
            var legacyInvoiceRows = await _db.Invoices
                .AsNoTracking()
                .Where(i => i.InvoiceDate >= fromUtc && i.InvoiceDate <= toUtc)
                .SelectMany(i => i.Lines, (i, l) => new
                {
                    InvoiceDate = i.InvoiceDate,
                    InvoiceNumber = i.InvoiceNumber ?? (i.Id.ToString()),
                    CustomerName = _db.Customers.Where(c => c.Id == i.CustomerId).Select(c => c.DisplayName).FirstOrDefault() ?? string.Empty,
                    ProductCode = l.ProductCode ?? string.Empty,
                    Description = string.IsNullOrWhiteSpace(l.Description) ? (_db.Products.Where(p => p.Id == l.ProductId).Select(p => p.Sku + " - " + p.Name).FirstOrDefault() ?? string.Empty) : l.Description,
                    VatCodeId = (Guid?)null,
                    LineTotal = l.LineTotal,
                    Gross = l.LineTotal,
                    TaxAmount = (decimal?)null
                })
                .OrderBy(x => x.InvoiceDate)
                .ThenBy(x => x.InvoiceNumber)
                .ThenBy(x => x.CustomerName)
                .ThenBy(x => x.ProductCode)
                .ToListAsync(cancellationToken);

            rows = legacyInvoiceRows;
        }

        return rows
            .SelectMany(row =>
            {
                // These StandardRated and 15 percent defaults apply whenever the row has no known
                // tax category, which is the case for every invoice-sourced row.
                var category = "StandardRated";
                var ratePercent = 15m;

                if (row.VatCodeId.HasValue && taxRateById.TryGetValue(row.VatCodeId.Value, out var tax))
                {
                    category = tax.SarsVatCategory.ToString();
                    ratePercent = tax.RatePercent;
                }

                // Each split part becomes its own row sharing the source line's date, number,
                // customer, product and description. Amounts are rounded to cents, half away from
                // zero.
                return SplitDebtorsLineByVatCategory(category, ratePercent, row.Gross, row.LineTotal, row.TaxAmount)
                    .Select(part => new VatOutputScheduleLineDto(
                        row.InvoiceDate,
                        row.InvoiceNumber,
                        row.CustomerName,
                        row.ProductCode,
                        row.Description,
                        part.Category,
                        Math.Round(part.Output, 2, MidpointRounding.AwayFromZero),
                        Math.Round(part.Vat, 2, MidpointRounding.AwayFromZero),
                        Math.Round(part.Gross, 2, MidpointRounding.AwayFromZero)));
            })
            .ToList();
    }

    /// <summary>
    /// Builds one row per supplier sub-ledger journal line in the window. There is no
    /// reference-prefix filter and no invoice fallback, so a window without matching lines gives an
    /// empty list.
    /// </summary>
    public async Task<IReadOnlyList<VatInputScheduleLineDto>> GetVatInputScheduleAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        // Only the category is needed here, because the VAT comes straight from each line's
        // TaxAmount.
        var taxRates = await _db.TaxRates
            .AsNoTracking()
            .Select(t => new { t.Id, t.SarsVatCategory })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var taxRateById = taxRates.ToDictionary(t => t.Id);

        // Supplier payments stay out; debit notes and GRV/expense reversals count whatever their VAT.
        var rows = await _db.JournalEntries
            .AsNoTracking()
            .Where(e =>
                e.EntryDateUtc >= fromUtc &&
                e.EntryDateUtc <= toUtc)
            .SelectMany(e => e.Lines
                .Where(l => l.Account.SubLedgerType == "Supplier" && (l.Credit > 0 || l.TaxAmount < 0 ||
                    l.JournalEntry.Reference!.StartsWith("DN|") || l.JournalEntry.Reference!.StartsWith("CRN|") || l.JournalEntry.Reference!.EndsWith("|REV"))), (e, l) => new
                {
                    Date = e.EntryDateUtc,
                    GrvNumber = e.Reference ?? "JE-" + e.Id,
                    SupplierName = l.Account.Name,
                    ProductCode = l.ProductCode ?? string.Empty,
                    Description = string.IsNullOrWhiteSpace(l.Description)
                        ? (e.Memo ?? string.Empty)
                        : l.Description,
                    VatCodeId = l.TaxCategory != null ? (Guid?)l.TaxCategory.Id : null,
                    CostExVat = l.Credit - l.Debit - l.TaxAmount,
                    VatAmount = l.TaxAmount,
                    CostInclVat = l.Credit - l.Debit
                })
            .OrderBy(x => x.Date)
            .ThenBy(x => x.GrvNumber)
            .ThenBy(x => x.SupplierName)
            .ThenBy(x => x.ProductCode)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Amounts are signed from the supplier's side. Credit 115, debit 0 and TaxAmount 15 give
        // cost incl. 115, ex VAT 100 and VAT 15, while a reversal debiting the supplier gives
        // negative figures.
        return rows
            .Select(row =>
            {
                // A line without a known tax category is reported as StandardRated.
                var category = "StandardRated";
                if (row.VatCodeId.HasValue && taxRateById.TryGetValue(row.VatCodeId.Value, out var tax))
                {
                    category = tax.SarsVatCategory.ToString();
                }

                return new VatInputScheduleLineDto(
                    row.Date,
                    row.GrvNumber,
                    row.SupplierName,
                    row.ProductCode,
                    row.Description,
                    category,
                    Math.Round(row.CostExVat, 2, MidpointRounding.AwayFromZero),
                    Math.Round(row.VatAmount, 2, MidpointRounding.AwayFromZero),
                    Math.Round(row.CostInclVat, 2, MidpointRounding.AwayFromZero));
            })
            .ToList();
    }

    /// <summary>
    /// Returns the open balance per invoice of one customer, for invoices dated up to asOfUtc or
    /// now. Balances come from receivable control lines whose journal Reference equals the invoice
    /// id as a string.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, decimal>> GetCustomerOutstandingByInvoiceAsync(
        Guid customerId,
        DateTime? asOfUtc = null,
        CancellationToken cancellationToken = default)
    {
        // The cut-off compares the full timestamp, so invoices later on the asOfUtc day than its
        // time part are excluded.
        var invoiceIds = await _db.Invoices
            .Where(x => x.CustomerId == customerId && x.InvoiceDate <= (asOfUtc ?? DateTime.UtcNow))
            .Select(x => x.Id)
            .ToListAsync(cancellationToken);

        // No invoices means an empty map, and the journal query is skipped.
        if (invoiceIds.Count == 0)
        {
            return new Dictionary<Guid, decimal>();
        }

        // Ids are compared in their default string form, since Reference is stored as text.
        var invoiceIdStrings = invoiceIds.Select(id => id.ToString()).ToHashSet();

        // Lines must sit on accounts with no sub-ledger type or the Customer type, and with a code
        // under either receivable prefix. The Guid is parsed back in memory after the query, and
        // unparsable references are dropped.
        var lines = (await _db.JournalEntryLines
            .AsNoTracking()
            .Where(x => x.JournalEntry.Reference != null
                && invoiceIdStrings.Contains(x.JournalEntry.Reference))
            .Where(x => (x.Account.SubLedgerType == null || x.Account.SubLedgerType == "Customer")
                && (x.Account.Code != null
                    && (x.Account.Code.StartsWith(ExternalJournalLedgerPrefixes.AccountsReceivablePrefix)
                        || x.Account.Code.StartsWith(ExternalJournalLedgerPrefixes.ControlAccountArPrefix))))
            .Select(x => new
            {
                x.JournalEntry.Reference,
                x.Debit,
                x.Credit
            })
            .ToListAsync(cancellationToken))
            .Select(x => new
            {
                InvoiceId = Guid.TryParse(x.Reference, out var invoiceId) ? invoiceId : Guid.Empty,
                x.Debit,
                x.Credit
            })
            .Where(x => x.InvoiceId != Guid.Empty)
            .ToList();

        // Each invoice's balance is debit minus credit, floored at zero: an invoice debit of 1,000
        // with receipts credited at 1,200 gives 0, not -200. Invoices with no matching lines are
        // absent, not zero.
        return lines
            .GroupBy(x => x.InvoiceId)
            .Select(g => new
            {
                InvoiceId = g.Key,
                Debit = g.Sum(x => x.Debit),
                Credit = g.Sum(x => x.Credit)
            })
            .ToDictionary(
                x => x.InvoiceId,
                x => Math.Max(x.Debit - x.Credit, 0m));
    }

    /// <summary>
    /// Supplier counterpart of GetCustomerOutstandingByInvoiceAsync, keyed by GRV header id and
    /// dated by the GRV Date.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, decimal>> GetSupplierOutstandingByInvoiceAsync(
        Guid supplierId,
        DateTime? asOfUtc = null,
        CancellationToken cancellationToken = default)
    {
        var invoiceIds = await _db.GrvHeaders
            .Where(x => x.SupplierId == supplierId && x.Date <= (asOfUtc ?? DateTime.UtcNow))
            .Select(x => x.Id)
            .ToListAsync(cancellationToken);

        if (invoiceIds.Count == 0)
        {
            return new Dictionary<Guid, decimal>();
        }

        var invoiceIdStrings = invoiceIds.Select(id => id.ToString()).ToHashSet();

        // Only the payable prefix is used, and accounts with no sub-ledger type or the Supplier
        // type qualify.
        var lines = (await _db.JournalEntryLines
            .AsNoTracking()
            .Where(x => x.JournalEntry.Reference != null
                && invoiceIdStrings.Contains(x.JournalEntry.Reference))
            .Where(x => (x.Account.SubLedgerType == null || x.Account.SubLedgerType == "Supplier")
                && (x.Account.Code != null
                    && x.Account.Code.StartsWith(ExternalJournalLedgerPrefixes.AccountsPayablePrefix)))
            .Select(x => new
            {
                x.JournalEntry.Reference,
                x.Debit,
                x.Credit
            })
            .ToListAsync(cancellationToken))
            .Select(x => new
            {
                InvoiceId = Guid.TryParse(x.Reference, out var invoiceId) ? invoiceId : Guid.Empty,
                x.Debit,
                x.Credit
            })
            .Where(x => x.InvoiceId != Guid.Empty)
            .ToList();

        // Payables are credit-normal, so the balance is credit minus debit, floored at zero: a GRV
        // credit of 800 with payments debited at 300 leaves 500.
        return lines
            .GroupBy(x => x.InvoiceId)
            .Select(g => new
            {
                InvoiceId = g.Key,
                Debit = g.Sum(x => x.Debit),
                Credit = g.Sum(x => x.Credit)
            })
            .ToDictionary(
                x => x.InvoiceId,
                x => Math.Max(x.Credit - x.Debit, 0m));
    }

    /// <summary>
    /// Spends a receipt on a customer's open invoices oldest first, stages a posted journal entry
    /// and per-invoice allocation rows, and saves them in one SaveChangesAsync call. When there is
    /// nothing to allocate, it returns an empty list and saves nothing.
    /// </summary>
    public async Task<IReadOnlyList<CustomerReceiptAllocationDto>> AllocateCustomerReceiptAsync(
        Guid customerId,
        decimal amount,
        Guid actorUserId,
        DateTime? asOfUtc = null,
        Guid? receiptId = null,
        CancellationToken cancellationToken = default)
    {
        // A zero or negative amount and an empty actor id both throw before any database work.
        if (amount <= 0)
        {
            throw new ArgumentException("Amount must be positive.", nameof(amount));
        }

        if (actorUserId == Guid.Empty)
        {
            throw new ArgumentException("Actor user is required.", nameof(actorUserId));
        }

        // Balances come from GetCustomerOutstandingByInvoiceAsync with the same cut-off, so only
        // invoices with matching journal lines can receive money.
        var openInvoices = await GetCustomerOutstandingByInvoiceAsync(customerId, asOfUtc, cancellationToken);
        if (openInvoices.Count == 0)
        {
            return Array.Empty<CustomerReceiptAllocationDto>();
        }

        var remaining = amount;
        var allocations = new List<CustomerReceiptAllocationDto>();

        var invoiceNumbers = await _db.Invoices
            .Where(i => openInvoices.Keys.Contains(i.Id))
            .Select(i => new { i.Id, i.InvoiceNumber })
            .ToListAsync(cancellationToken);

        // An invoice with a blank number is shown by the first eight hex characters of its id.
        var invoiceNumberById = invoiceNumbers.ToDictionary(i => i.Id, i => string.IsNullOrWhiteSpace(i.InvoiceNumber) ? i.Id.ToString("N")[..8] : i.InvoiceNumber!);

        // Allocate to oldest outstanding invoices first (chronological).
        var invoiceIdsOrdered = await _db.Invoices
            .Where(i => openInvoices.Keys.Contains(i.Id))
            .OrderBy(i => i.InvoiceDate)
            .Select(i => i.Id)
            .ToListAsync(cancellationToken);

        // Example: an amount of 500 against an older invoice owing 300 and a newer one owing 400
        // gives 300, then 200. An amount above the total outstanding leaves the excess in
        // remaining, unallocated.
        foreach (var invoiceId in invoiceIdsOrdered)
        {
            if (remaining <= 0)
            {
                break;
            }

            if (!openInvoices.TryGetValue(invoiceId, out var outstanding))
            {
                continue;
            }

            // An invoice with a zero balance gives a toApply of 0 and is skipped.
            var toApply = Math.Min(outstanding, remaining);
            if (toApply <= 0)
            {
                continue;
            }

            // The date passed here is asOfUtc or the current UTC time, not the invoice's own date,
            // and the first and last amount fields are zero.
            allocations.Add(new CustomerReceiptAllocationDto(
                invoiceId,
                invoiceNumberById.TryGetValue(invoiceId, out var invNum) ? invNum : invoiceId.ToString("N")[..8],
                asOfUtc ?? DateTime.UtcNow,
                0m,
                Math.Round(toApply, 2, MidpointRounding.AwayFromZero),
                0m));

            remaining -= toApply;
        }

        // When every open balance is zero, no journal entry or allocation row is staged.
        if (allocations.Count == 0)
        {
            return allocations;
        }

        // When asOfUtc is given, the entry date is its midnight; without it, the current UTC time
        // is used with its time part. Both totals carry the amount argument, and the reference is
        // CR- plus the receipt id in N format, or plus a new Guid.
        var usageEntry = new JournalEntryEntity
        {
            EntryDateUtc = asOfUtc?.Date ?? DateTime.UtcNow,
            Reference = receiptId.HasValue ? $"CR-{receiptId.Value:N}" : $"CR-{Guid.NewGuid():N}",
            Memo = "Customer receipt allocation",
            TotalDebit = amount,
            TotalCredit = amount,
            CreatedByUserId = actorUserId,
            Status = DocumentStatus.Posted,
            ApprovedByUserId = actorUserId,
            ApprovedAtUtc = asOfUtc ?? DateTime.UtcNow,
            Source = "System"
        };

        // An open period containing the entry date is preferred, otherwise the latest-starting
        // open period. With no open period at all, the method throws.
        var period = await _db.FinancialPeriods
            .Where(x => !x.IsClosed && x.StartDate <= usageEntry.EntryDateUtc.Date && x.EndDate >= usageEntry.EntryDateUtc.Date)
            .OrderBy(x => x.StartDate)
            .FirstOrDefaultAsync(cancellationToken);

        var fallbackPeriod = period ?? await _db.FinancialPeriods
            .Where(x => !x.IsClosed)
            .OrderByDescending(x => x.StartDate)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new DomainRuleException("No open financial period is available for receipt allocation.");

        // For a known receipt id, the period comes from the allocation row with that id and the
        // first period, open or closed, containing its receipt date. A missing row or period gives
        // Guid.Empty.
        var workingPeriodId = receiptId.HasValue
            ? await _db.CustomerReceiptAllocations.Where(r => r.Id == receiptId.Value).Select(r => _db.FinancialPeriods.Where(fp => fp.StartDate <= r.ReceiptDateUtc && fp.EndDate >= r.ReceiptDateUtc).Select(fp => fp.Id).FirstOrDefault()).FirstOrDefaultAsync(cancellationToken)
            : (Guid?)null;

        // Without such a period, the most recently created open working day supplies the period
        // id, and an empty id there counts as none.
        if (!workingPeriodId.HasValue || workingPeriodId == Guid.Empty)
        {
            var openPeriodId = await _db.OpenWorkingDays
                .OrderByDescending(x => x.CreatedAtUtc)
                .Select(x => x.FinancialPeriodId)
                .FirstOrDefaultAsync(cancellationToken);
            workingPeriodId = openPeriodId == Guid.Empty ? null : openPeriodId;
        }

        // The working period, when one was found, takes precedence over the fallback period.
        usageEntry.FinancialPeriodId = workingPeriodId ?? fallbackPeriod.Id;

        // An active control account with the code AR-CTRL-1000 must exist, or the method throws
        // before anything is staged.
        var arControlId = await _db.Accounts
            .Where(a => a.IsActive && a.Code == "AR-CTRL-1000" && a.IsControlAccount)
            .Select(a => (Guid?)a.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (arControlId is null)
        {
            throw new DomainRuleException("AR control account is not configured for customer receipt allocation.");
        }

        usageEntry.PostedAtUtc = usageEntry.EntryDateUtc;
        // When no stock movement falls within the fallback period's date range, the entry is moved
        // to the fallback period, overriding the working period chosen above.
        var hasTxn = await _db.StockMovements
            .AnyAsync(transaction => transaction.CreatedUtc >= fallbackPeriod.StartDate && transaction.CreatedUtc <= fallbackPeriod.EndDate, cancellationToken);
        if (!hasTxn)
        {
            usageEntry.FinancialPeriodId = fallbackPeriod.Id;
        }

        // Adding only stages the entry; nothing is written until SaveChangesAsync below.
        _db.JournalEntries.Add(usageEntry);

        // Amounts are summed per invoice, so a repeated invoice id still gets one combined value.
        var paidByInvoice = new Dictionary<Guid, decimal>();

        foreach (var allocation in allocations)
        {
            var amountToApply = decimal.Round(allocation.PaidAmount, 2, MidpointRounding.AwayFromZero);
            paidByInvoice[allocation.InvoiceId] = paidByInvoice.TryGetValue(allocation.InvoiceId, out var current)
                ? current + amountToApply
                : amountToApply;
        }

        // Stages one allocation row per invoice. It must run before SaveChangesAsync so that the
        // entry and the rows are committed together.
        await ApplyInvoiceSettlementAmountsAsync(customerId, paidByInvoice, cancellationToken);

        await _db.SaveChangesAsync(cancellationToken);

        // The returned DTOs repeat the rounding and keep the first amount field at zero.
        return allocations
            .Select(a => new CustomerReceiptAllocationDto(
                a.InvoiceId,
                a.InvoiceNumber ?? string.Empty,
                a.InvoiceDate,
                0m,
                Math.Round(a.PaidAmount, 2, MidpointRounding.AwayFromZero),
                Math.Round(a.DiscountAmount, 2, MidpointRounding.AwayFromZero)))
            .ToList();
    }

    /// <summary>
    /// Supplier counterpart of AllocateCustomerReceiptAsync, working over GRV headers ordered by
    /// Date. It uses SP- references, the AP-CTRL-2000 control account and
    /// SupplierPaymentAllocations rows.
    /// </summary>
    public async Task<IReadOnlyList<SupplierPaymentAllocationDto>> AllocateSupplierPaymentAsync(
        Guid supplierId,
        decimal amount,
        Guid actorUserId,
        DateTime? asOfUtc = null,
        Guid? paymentId = null,
        CancellationToken cancellationToken = default)
    {
        if (amount <= 0)
        {
            throw new ArgumentException("Amount must be positive.", nameof(amount));
        }

        if (actorUserId == Guid.Empty)
        {
            throw new ArgumentException("Actor user is required.", nameof(actorUserId));
        }

        // Balances come from GetSupplierOutstandingByInvoiceAsync, so only GRVs with matching
        // payable lines can be paid.
        var openInvoices = await GetSupplierOutstandingByInvoiceAsync(supplierId, asOfUtc, cancellationToken);
        if (openInvoices.Count == 0)
        {
            return Array.Empty<SupplierPaymentAllocationDto>();
        }

        var remaining = amount;
        var allocations = new List<SupplierPaymentAllocationDto>();

        var invoiceNumbers = await _db.GrvHeaders
            .Where(i => openInvoices.Keys.Contains(i.Id))
            .Select(i => new { i.Id, InvoiceNumber = i.GrvNumber })
            .ToListAsync(cancellationToken);

        var invoiceNumberById = invoiceNumbers.ToDictionary(i => i.Id, i => string.IsNullOrWhiteSpace(i.InvoiceNumber) ? i.Id.ToString("N")[..8] : i.InvoiceNumber!);

        var orderedInvoiceIds = await _db.GrvHeaders
            .Where(i => openInvoices.Keys.Contains(i.Id))
            .OrderBy(i => i.Date)
            .Select(i => i.Id)
            .ToListAsync(cancellationToken);

        // Same oldest-first spending as for customers: 1,000 paid against GRVs owing 600 and 700
        // gives 600, then 400.
        foreach (var invoiceId in orderedInvoiceIds)
        {
            if (remaining <= 0)
            {
                break;
            }

            if (!openInvoices.TryGetValue(invoiceId, out var outstanding))
            {
                continue;
            }

            var toApply = Math.Min(outstanding, remaining);
            if (toApply <= 0)
            {
                continue;
            }

            allocations.Add(new SupplierPaymentAllocationDto(
                invoiceId,
                invoiceNumberById.TryGetValue(invoiceId, out var invNum) ? invNum : invoiceId.ToString("N")[..8],
                asOfUtc ?? DateTime.UtcNow,
                0m,
                Math.Round(toApply, 2, MidpointRounding.AwayFromZero),
                0m));

            remaining -= toApply;
        }

        if (allocations.Count == 0)
        {
            return allocations;
        }

        // p is true when paymentId is null or Guid.Empty, and then an open working day with a
        // non-empty period id is required. Otherwise the payment allocation row with that id must
        // map to a financial period. Either failure throws before anything is staged.
        var p = paymentId is not Guid paymentPeriodKnown || paymentPeriodKnown == Guid.Empty;
        if (p)
        {
            var openWorkingDayPeriodId = await _db.OpenWorkingDays
                .OrderByDescending(x => x.CreatedAtUtc ?? DateTime.MinValue)
                .Select(x => (Guid?)x.FinancialPeriodId)
                .FirstOrDefaultAsync(cancellationToken);
            if (!openWorkingDayPeriodId.HasValue || openWorkingDayPeriodId.Value == Guid.Empty)
            {
                throw new DomainRuleException("Supplier remittance requires an open working day.");
            }
        }
        else
        {
            var paymentPeriodId = await _db.SupplierPaymentAllocations
                .Where(x => x.Id == paymentId!.Value)
                .Select(x => _db.FinancialPeriods.Where(fp => fp.StartDate <= x.PaymentDateUtc && fp.EndDate >= x.PaymentDateUtc).Select(fp => (Guid?)fp.Id).FirstOrDefault())
                .FirstOrDefaultAsync(cancellationToken);
            if (!paymentPeriodId.HasValue || paymentPeriodId == Guid.Empty)
            {
                throw new DomainRuleException("Supplier remittance record is missing a financial period.");
            }
        }

        // Entry dating, totals and reference follow the customer method, with SP- in place of CR-.
        var usageEntry = new JournalEntryEntity
        {
            EntryDateUtc = asOfUtc?.Date ?? DateTime.UtcNow,
            Reference = paymentId.HasValue ? $"SP-{paymentId.Value:N}" : $"SP-{Guid.NewGuid():N}",
            Memo = "Supplier payment allocation",
            TotalDebit = amount,
            TotalCredit = amount,
            CreatedByUserId = actorUserId,
            Status = DocumentStatus.Posted,
            ApprovedByUserId = actorUserId,
            ApprovedAtUtc = asOfUtc ?? DateTime.UtcNow,
            Source = "System"
        };

        // The period is the open one containing the entry date, else the latest-starting open
        // period; with no open period, the method throws.
        var period = await _db.FinancialPeriods
            .Where(x => !x.IsClosed && x.StartDate <= usageEntry.EntryDateUtc.Date && x.EndDate >= usageEntry.EntryDateUtc.Date)
            .OrderBy(x => x.StartDate)
            .FirstOrDefaultAsync(cancellationToken);

        var fallbackPeriod = period ?? await _db.FinancialPeriods
            .Where(x => !x.IsClosed)
            .OrderByDescending(x => x.StartDate)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new DomainRuleException("No open financial period is available for payment allocation.");

        // This lookup mirrors the customer method, but the projection is nullable, so a missing
        // row gives null rather than Guid.Empty. Both cases are handled below.
        var workingPeriodId = paymentId.HasValue
            ? await _db.SupplierPaymentAllocations
                .Where(p => p.Id == paymentId.Value)
                .Select(p => _db.FinancialPeriods.Where(fp => fp.StartDate <= p.PaymentDateUtc && fp.EndDate >= p.PaymentDateUtc).Select(fp => (Guid?)fp.Id).FirstOrDefault())
                .FirstOrDefaultAsync(cancellationToken)
            : null;

        if (!workingPeriodId.HasValue || workingPeriodId == Guid.Empty)
        {
            var openPeriodId = await _db.OpenWorkingDays
                .OrderByDescending(x => x.CreatedAtUtc ?? DateTime.MinValue)
                .Select(x => (Guid?)x.FinancialPeriodId)
                .FirstOrDefaultAsync(cancellationToken);

            workingPeriodId = openPeriodId is null || openPeriodId == Guid.Empty
                ? null
                : openPeriodId;
        }

        usageEntry.FinancialPeriodId = workingPeriodId ?? fallbackPeriod.Id;

        var apControlId = await _db.Accounts
            .Where(a => a.IsActive && a.Code == "AP-CTRL-2000" && a.IsControlAccount)
            .Select(a => (Guid?)a.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (apControlId is null)
        {
            throw new DomainRuleException("AP control account is not configured for supplier payment allocation.");
        }

        // The same stock-movement check can override the chosen period with the fallback period.
        usageEntry.PostedAtUtc = usageEntry.EntryDateUtc;
        var hasTxn = await _db.StockMovements
            .AnyAsync(transaction => transaction.CreatedUtc >= fallbackPeriod.StartDate && transaction.CreatedUtc <= fallbackPeriod.EndDate, cancellationToken);
        if (!hasTxn)
        {
            usageEntry.FinancialPeriodId = fallbackPeriod.Id;
        }

        _db.JournalEntries.Add(usageEntry);

        var paidBySupplierInvoice = new Dictionary<Guid, decimal>();
        foreach (var allocation in allocations)
        {
            var amountToApply = decimal.Round(allocation.PaidAmount, 2, MidpointRounding.AwayFromZero);
            paidBySupplierInvoice[allocation.InvoiceId] = paidBySupplierInvoice.TryGetValue(allocation.InvoiceId, out var current)
                ? current + amountToApply
                : amountToApply;
        }

        // Stages one SupplierPaymentAllocations row per GRV ahead of the single save.
        await ApplySupplierInvoiceSettlementAsync(supplierId, paidBySupplierInvoice, cancellationToken);

        await _db.SaveChangesAsync(cancellationToken);

        return allocations
            .Select(a => new SupplierPaymentAllocationDto(
                a.InvoiceId,
                a.InvoiceNumber ?? string.Empty,
                a.InvoiceDate,
                0m,
                Math.Round(a.PaidAmount, 2, MidpointRounding.AwayFromZero),
                Math.Round(a.DiscountAmount, 2, MidpointRounding.AwayFromZero)))
            .ToList();
    }

    /// <summary>Records the allocated amounts per invoice so outstanding balances and ageing see them.</summary>
    private async Task ApplyInvoiceSettlementAmountsAsync(
        Guid customerId,
        IReadOnlyDictionary<Guid, decimal> paidByInvoice,
        CancellationToken cancellationToken)
    {
        // Only invoices of this customer whose ids are keys in paidByInvoice get a row, so a key
        // for another customer's invoice is skipped without error.
        var invoices = await _db.Invoices
            .Where(i => i.CustomerId == customerId && paidByInvoice.Keys.Contains(i.Id))
            .Select(i => new { i.Id, i.InvoiceNumber })
            .ToListAsync(cancellationToken);

        // All rows share one timestamp. The receipt date is this current UTC time, not the asOfUtc
        // used for the journal entry.
        var now = DateTime.UtcNow;
        foreach (var invoice in invoices)
        {
            // Each row gets a fresh id and is only staged; the caller's SaveChangesAsync writes
            // it.
            _db.CustomerReceiptAllocations.Add(new CustomerReceiptAllocationEntity
            {
                Id = Guid.NewGuid(),
                CustomerId = customerId,
                InvoiceId = invoice.Id,
                InvoiceNumber = invoice.InvoiceNumber ?? string.Empty,
                ReceiptDateUtc = now,
                PaidAmount = paidByInvoice[invoice.Id],
                CreatedUtc = now
            });
        }
    }

    /// <summary>Records the allocated amounts per GRV so supplier outstanding balances and ageing see them.</summary>
    private async Task ApplySupplierInvoiceSettlementAsync(
        Guid supplierId,
        IReadOnlyDictionary<Guid, decimal> paidByInvoice,
        CancellationToken cancellationToken)
    {
        // The supplier side uses the same filter: only this supplier's GRVs whose ids are keys in
        // paidByInvoice are recorded.
        var invoices = await _db.GrvHeaders
            .Where(i => i.SupplierId == supplierId && paidByInvoice.Keys.Contains(i.Id))
            .Select(i => new { i.Id, i.GrvNumber })
            .ToListAsync(cancellationToken);

        // The payment date is this current UTC time, shared by all rows, not asOfUtc.
        var now = DateTime.UtcNow;
        foreach (var invoice in invoices)
        {
            _db.SupplierPaymentAllocations.Add(new SupplierPaymentAllocationEntity
            {
                Id = Guid.NewGuid(),
                SupplierId = supplierId,
                InvoiceId = invoice.Id,
                InvoiceNumber = invoice.GrvNumber ?? string.Empty,
                PaymentDateUtc = now,
                PaidAmount = paidByInvoice[invoice.Id],
                CreatedUtc = now
            });
        }
    }
}
