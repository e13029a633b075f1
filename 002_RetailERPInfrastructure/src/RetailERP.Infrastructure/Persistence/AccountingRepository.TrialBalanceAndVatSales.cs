/*
 * Builds three accounting reports from the shared `_db` context, all read without change tracking:
 * a per-account trial balance for a financial year, sales totals grouped by SARS VAT category, and
 * a line-by-line VAT output schedule. The two VAT methods follow the same steps. They filter
 * invoices and cash sales by date range, load the matching customers, and resolve each customer's
 * optional SARS category through the `TaxRates` table. Where no category resolves, they apply a
 * 16% rate. VAT-inclusive totals are split as total*100/(100+rate) for the exclusive part and
 * total*rate/(100+rate) for VAT.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Compliance;
using RetailERP.Infrastructure.Persistence.Entities;

namespace RetailERP.Infrastructure.Persistence;

public sealed partial class AccountingRepository : IAccountingRepository
{
    /// <summary>
    /// Sums debits and credits per account over every journal line dated inside the financial
    /// year's periods, sorted by account code.
    /// </summary>
    public async Task<IReadOnlyList<AccountBalanceDto>> GetTrialBalanceAsync(int financialYear, CancellationToken cancellationToken)
    {
        // Years of zero or below are rejected before any query runs.
        if (financialYear <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(financialYear));
        }

        var periods = await _db.FinancialPeriods
            .AsNoTracking()
            .Where(x => x.FinancialYear == financialYear)
            .OrderBy(x => x.PeriodNumber)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // A year with no periods defined yields an empty balance rather than an error.
        if (periods.Count == 0) return Array.Empty<AccountBalanceDto>();

        // The date window runs from the earliest period start to the latest period end, so any gap
        // between periods still falls inside it.
        var fromDate = periods.Min(x => x.StartDate);
        var toDate = periods.Max(x => x.EndDate);

        // Only the date parts are compared, so entries anywhere on the last day count. Accounts
        // with no lines in range do not appear. Debit and credit are summed separately, not
        // netted.
        return await (from line in _db.JournalEntryLines.AsNoTracking()
            join account in _db.Accounts.AsNoTracking() on line.AccountId equals account.Id
            where line.JournalEntry!.EntryDateUtc.Date >= fromDate.Date
                  && line.JournalEntry.EntryDateUtc.Date <= toDate.Date
            group new { line, account } by new { line.AccountId, account.Code, account.Name }
            into g
            orderby g.Key.Code
            select new AccountBalanceDto(
                g.Key.AccountId,
                g.Key.Code,
                g.Key.Name,
                g.Sum(x => x.line.Debit),
                g.Sum(x => x.line.Credit)))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Total returned for each category is VAT-inclusive; exclusive and VAT amounts are derived
    /// from it at the end using the category rate.
    /// </summary>
    public async Task<IReadOnlyList<VatSalesCategoryTotalDto>> GetVatSalesTotalsByCategoryAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken)
    {
        // Total sales (incl. VAT) per SARS category using BOTH invoices and cash sales.

        var invTotals = await (
                from inv in _db.Invoices.AsNoTracking()
                where inv.InvoiceDate >= fromUtc
                      && inv.InvoiceDate <= toUtc
                      && inv.Status == "Issued"
                      && (inv.DocumentType == "SalesInvoice" || inv.DocumentType == "CreditNote")
                      && inv.CustomerId != Guid.Empty
                group inv by inv.CustomerId into g
                select new
                {
                    // In the sum below, credit notes count negative, e.g. an invoice of 1150 and a
                    // credit note of 115 for one customer give 1035. Invoices without a customer
                    // are excluded here.
                    CustomerId = g.Key,
                    TotalSales = g.Sum(x => x.DocumentType == "CreditNote" ? -x.Total : x.Total)
                })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Unlike invoices, cash sales are not filtered on `CustomerId`, so sales with `Guid.Empty`
        // form their own group.
        var cashTotals = await (
                from cs in _db.Sales.AsNoTracking()
                where cs.CreatedUtc >= fromUtc
                      && cs.CreatedUtc <= toUtc
                group cs by cs.CustomerId into g
                select new
                {
                    CustomerId = g.Key,
                    TotalSales = g.Sum(x => x.Total)
                })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Customers present in both sources get one combined total.
        var merged = invTotals
            .Concat(cashTotals.Select(x => new { x.CustomerId, x.TotalSales }))
            .GroupBy(x => x.CustomerId)
            .Select(g => new { CustomerId = g.Key, TotalSales = g.Sum(x => x.TotalSales) })
            .ToList();

        if (merged.Count == 0) return Array.Empty<VatSalesCategoryTotalDto>();

        // An id with no customer row, such as `Guid.Empty`, finds no match and later falls into
        // the 16% Standard bucket.
        var customers = await _db.Customers.AsNoTracking()
            .Where(c => merged.Select(x => x.CustomerId).Contains(c.Id))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var catIds = customers.Select(c => c.SarsVatCategoryId).Where(id => id != null).Select(id => id!.Value).Distinct().ToList();

        // Skips the round trip when no customer has a category.
        var cats = catIds.Count == 0
            ? new List<TaxRateEntity>()
            : await _db.TaxRates.AsNoTracking().Where(c => catIds.Contains(c.Id)).ToListAsync(cancellationToken).ConfigureAwait(false);

        var catById = cats.ToDictionary(c => c.Id, c => c);

        // Maps single-letter SARS codes to readable labels; any other code is shown as-is.
        static string DisplayLabel(string code)
        {
            return code switch
            {
                "0" => "Zero",
                "O" => "Exempt",
                "A" => "Standard",
                "X" => "Zero (export)",
                _ => code
            };
        }

        // Keyed on rate and label together, so categories sharing a label but differing in rate
        // stay separate rows.
        var byCategory = new Dictionary<(decimal Rate, string Label), (decimal Total, string Label)>();

        foreach (var x in merged)
        {
            var customer = customers.FirstOrDefault(c => c.Id == x.CustomerId);
            TaxRateEntity? cat = null;
            if (customer?.SarsVatCategoryId is Guid cid && catById.TryGetValue(cid, out var found))
            {
                cat = found;
            }

            // No SARS category linked (common: cash sales without customer pick, or unmapped AR) — include as Standard so
            // aggregate VAT matches invoices; otherwise documents disappear from the five-category table and VAT (16% of a
            // total that excludes them) looks wrong vs. reality.
            var rate = cat?.RatePercent ?? 16m;
            // A missing or empty category code is labelled Standard, matching the 16% fallback
            // above.
            var label = cat?.Code is { Length: > 0 } code ? DisplayLabel(code) : "Standard";

            // When the key is missing, `existing` is default with `Total` 0, so the assignment
            // below starts from zero either way.
            if (!byCategory.TryGetValue((rate, label), out var existing))
            {
                byCategory[(rate, label)] = (0m, label);
            }

            byCategory[(rate, label)] = (existing.Total + x.TotalSales, label);
        }

        // Rows are ordered highest rate first. For example, 1160 at 16% gives 1000 exclusive and
        // 160 VAT, while an exempt 0% row keeps its full total as exclusive and 0 VAT.
        return byCategory
            .OrderByDescending(kvp => kvp.Key.Rate)
            .Select(kvp => new VatSalesCategoryTotalDto(
                kvp.Value.Label,
                kvp.Value.Total * 100m / (100m + kvp.Key.Rate),
                kvp.Value.Total * kvp.Key.Rate / (100m + kvp.Key.Rate),
                kvp.Value.Total))
            .ToArray();
    }

    /// <summary>
    /// Returns one schedule line per cash sale with a customer, followed by one per taxed sales
    /// invoice whose customer has a resolvable category.
    /// </summary>
    public async Task<IReadOnlyList<VatOutputScheduleLineDto>> GetVatOutputScheduleUsingCreditNoteAwareAllocationAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken)
    {
        // Credit-note-aware supplement: use ToBePaid nominal amounts per customer
        var customerToBePaid = await _db.Invoices.AsNoTracking()
            .Where(inv => inv.InvoiceDate >= fromUtc
                          && inv.InvoiceDate <= toUtc
                          && inv.Status == "Issued"
                          && (inv.DocumentType == "SalesInvoice" || inv.DocumentType == "CreditNote")
                          && inv.CustomerId != Guid.Empty
                          && inv.ArAllocationPreset != null
                          && inv.ArAllocationPreset != "")
            .Select(inv => new
            {
                CustomerId = inv.CustomerId,
                ArPreset = inv.ArAllocationPreset!.Trim(),
                inv.Total,
                inv.DocumentType
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Nets a per-customer amount from invoice presets: 10% of the total for 10_in_30, 5% for
        // 5_in_90, and the full total for the 90:20 preset; any other preset adds nothing. For
        // example, a 1000 invoice and a 200 credit note, both 10_in_30, net 100 - 20 = 80. Only
        // positive results are kept.
        var customerAgg = customerToBePaid
            .GroupBy(x => x.CustomerId)
            .Select(g =>
            {
                decimal toBePaid = 0m;
                foreach (var inv in g)
                {
                    if (inv.DocumentType == "CreditNote")
                    {
                        // Credit notes remove amount from ToBePaid
                        if (inv.ArPreset == "10_in_30")
                        {
                            toBePaid -= inv.Total * 0.10m;
                        }
                        else if (inv.ArPreset == "5_in_90")
                        {
                            toBePaid -= inv.Total * 0.05m;
                        }
                        else if (inv.ArPreset == "remaining_plus_5_after_90:20")
                        {
                            toBePaid -= inv.Total;
                        }
                    }
                    else
                    {
                        // regular invoice adds to ToBePaid
                        if (inv.ArPreset == "10_in_30")
                        {
                            toBePaid += inv.Total * 0.10m;
                        }
                        else if (inv.ArPreset == "5_in_90")
                        {
                            toBePaid += inv.Total * 0.05m;
                        }
                        else if (inv.ArPreset == "remaining_plus_5_after_90:20")
                        {
                            toBePaid += inv.Total;
                        }
                    }
                }

                return new
                {
                    CustomerId = g.Key,
                    ToBePaid = toBePaid
                };
            })
            .Where(x => x.ToBePaid > 0m)
            .ToList();

        // These ids serve only to widen the customer lookup below; the `ToBePaid` amounts
        // themselves do not reach the returned lines.
        var customerIds = customerAgg.Select(x => x.CustomerId).ToList();
        // Loads every customer that has a positive amount, a taxed sales invoice in range, or any
        // cash sale in range. This covers each customer that the two loops below look up.
        var customers = await _db.Customers.AsNoTracking()
            .Where(c => customerIds.Contains(c.Id)
                        || _db.Invoices.Any(inv => inv.CustomerId == c.Id
                                                   && inv.InvoiceDate >= fromUtc
                                                   && inv.InvoiceDate <= toUtc
                                                   && inv.Status == "Issued"
                                                   && inv.DocumentType == "SalesInvoice"
                                                   && inv.TaxTotal > 0m)
                        || _db.Sales.Any(cs => cs.CustomerId == c.Id
                                               && cs.CreatedUtc >= fromUtc
                                               && cs.CreatedUtc <= toUtc))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var catIds = customers.Select(c => c.SarsVatCategoryId).Where(id => id != null).Select(id => id!.Value).Distinct().ToList();
        var cats = catIds.Count == 0
            ? new List<TaxRateEntity>()
            : await _db.TaxRates.AsNoTracking().Where(c => catIds.Contains(c.Id)).ToListAsync(cancellationToken).ConfigureAwait(false);
        var catById = cats.ToDictionary(c => c.Id, c => c);

        var lines = new List<VatOutputScheduleLineDto>();
        // Cash sales without a customer are left out of the schedule entirely.
        var cashSaleRows = await _db.Sales.AsNoTracking()
            .Where(cs => cs.CreatedUtc >= fromUtc && cs.CreatedUtc <= toUtc && cs.CustomerId != Guid.Empty)
            .Select(cs => new { cs.Id, cs.CustomerId, cs.Total, cs.CreatedUtc })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var cs in cashSaleRows)
        {
            var customer = customers.FirstOrDefault(c => c.Id == cs.CustomerId);

            TaxRateEntity? cat = null;
            if (customer?.SarsVatCategoryId is Guid cid && catById.TryGetValue(cid, out var found))
            {
                cat = found;
            }

            // Customers with no SARS category still get lines at 16% taxable supply % so total VAT matches cash sale TaxTotal.
            var vatPct = cat?.RatePercent ?? 16m;
            lines.Add(new VatOutputScheduleLineDto(
                cs.CreatedUtc,
                cs.Id.ToString("N"),
                customer?.DisplayName,
                null,
                string.Empty,
                cat?.Code,
                cs.Total * 100m / (100m + vatPct),
                cs.Total * vatPct / (100m + vatPct),
                cs.Total));
        }

        // Only sales invoices with positive tax are listed; credit notes and zero-tax invoices do
        // not appear here.
        var invoiceRows = await _db.Invoices.AsNoTracking()
            .Where(inv => inv.InvoiceDate >= fromUtc
                          && inv.InvoiceDate <= toUtc
                          && inv.Status == "Issued"
                          && inv.DocumentType == "SalesInvoice"
                          && inv.CustomerId != Guid.Empty
                          && inv.TaxTotal > 0m)
            .OrderBy(inv => inv.InvoiceDate)
            .Select(inv => new { inv.Id, inv.CustomerId, inv.InvoiceNumber, inv.InternalReference, inv.InvoiceDate, inv.Subtotal, inv.TaxTotal, inv.Total })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var inv in invoiceRows)
        {
            var customer = customers.FirstOrDefault(c => c.Id == inv.CustomerId);
            // Unlike cash sales, invoices whose customer has no category, or an unknown one, are
            // skipped rather than defaulted to 16%.
            if (customer?.SarsVatCategoryId is not Guid catId) continue;
            if (!catById.TryGetValue(catId, out var cat)) continue;

            // Invoice lines carry the stored subtotal, tax and total as recorded, not amounts
            // derived from a rate.
            lines.Add(new VatOutputScheduleLineDto(
                inv.InvoiceDate,
                inv.InvoiceNumber ?? string.Empty,
                customer?.DisplayName,
                null,
                inv.InternalReference ?? string.Empty,
                cat.Code,
                inv.Subtotal,
                inv.TaxTotal,
                inv.Total));
        }

        // Cash-sale lines come first, in query order, then invoice lines by date; the two groups
        // are not merged into one date order.
        return lines;
    }
}
