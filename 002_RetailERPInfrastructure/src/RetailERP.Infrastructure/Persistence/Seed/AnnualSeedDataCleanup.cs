/*
 * Removes generated demonstration data for one financial year and reports whether any such data
 * exists, matching records by year-based reference prefixes and fixed seed codes. ExistsAsync only
 * reads, with tracking turned off. ClearAsync loads matching journals, invoices, goods-received
 * headers, stock movements and sales and marks them for removal on the shared context. It also
 * zeroes the seed product's stock and resets period flags. It never calls SaveChangesAsync, so
 * nothing reaches the database until the caller saves the context.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Domain.Entities;
using RetailERP.Infrastructure.Persistence.Entities.Purchasing;
using RetailERP.Infrastructure.Persistence.Entities.Sales;

namespace RetailERP.Infrastructure.Persistence.Seed;

public sealed class AnnualSeedDataCleanup : IAnnualSeedDataCleanup
{
    private readonly RetailErpDbContext _db;

    public AnnualSeedDataCleanup(RetailErpDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Invoices are checked first and return early. Journals are then matched on the GRV prefix
    /// anywhere in the reference, on a supplier seed prefix, or on any YEAR-END: or OPENING: tag.
    /// Those last two match every year, so a closing entry from another year also returns true.
    /// Example: financialYear 2024 gives the prefixes "SEED-SALE-2024" and "SEED-GRV-2024".
    /// </summary>
    public async Task<bool> ExistsAsync(int financialYear, CancellationToken cancellationToken = default)
    {
        var salePrefix = $"SEED-SALE-{financialYear}";
        var grvRefPrefix = $"SEED-GRV-{financialYear}";

        if (await _db.Invoices.AsNoTracking()
            .AnyAsync(i => i.InvoiceNumber.StartsWith(salePrefix), cancellationToken)
            .ConfigureAwait(false))
        {
            return true;
        }

        return await _db.JournalEntries.AsNoTracking()
            .AnyAsync(
                j => j.Reference.Contains(grvRefPrefix)
                     || j.Reference.StartsWith("SRV|SUP:SEED-")
                     || j.Reference.StartsWith("YEAR-END:")
                     || j.Reference.StartsWith("OPENING:"),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Each group removes its lines before its headers. All work stays tracked until the caller
    /// saves, including the period flag changes at the end.
    /// </summary>
    public async Task ClearAsync(int financialYear, CancellationToken cancellationToken = default)
    {
        var salePrefix = $"SEED-SALE-{financialYear}";
        var grvRefPrefix = $"SEED-GRV-{financialYear}";
        // Opening balances for a year are tagged with the following year, so 2024 clears
        // "OPENING:2025" next to "YEAR-END:2024".
        var openingYear = financialYear + 1;

        // Only ids are fetched here, so one list can filter both the journal lines and the journal
        // headers below.
        var seedJournalIds = await _db.JournalEntries
            .Where(j => j.Reference.Contains(grvRefPrefix)
                        || j.Reference.Contains(salePrefix)
                        || j.Reference.StartsWith("SRV|SUP:SEED-")
                        || j.Reference == $"YEAR-END:{financialYear}"
                        || j.Reference == $"OPENING:{openingYear}")
            .Select(j => j.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // An empty id list skips both queries. Lines are removed along with their journals so no
        // line is left pointing at a deleted header.
        if (seedJournalIds.Count > 0)
        {
            var lines = await _db.JournalEntryLines
                .Where(l => seedJournalIds.Contains(l.JournalEntryId))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            _db.JournalEntryLines.RemoveRange(lines);

            var journals = await _db.JournalEntries
                .Where(j => seedJournalIds.Contains(j.Id))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            _db.JournalEntries.RemoveRange(journals);
        }

        // Invoice numbers must start with the prefix, while journal references above only need to
        // contain it.
        var seedInvoiceIds = await _db.Invoices
            .Where(i => i.InvoiceNumber.StartsWith(salePrefix))
            .Select(i => i.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (seedInvoiceIds.Count > 0)
        {
            var lines = await _db.InvoiceLines
                .Where(l => seedInvoiceIds.Contains(l.InvoiceId))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            _db.InvoiceLines.RemoveRange(lines);

            var invoices = await _db.Invoices
                .Where(i => seedInvoiceIds.Contains(i.Id))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            _db.Invoices.RemoveRange(invoices);
        }

        // GRVs with a null reference are never matched.
        var seedGrvIds = await _db.GrvHeaders
            .Where(g => g.Reference != null && g.Reference.StartsWith(grvRefPrefix))
            .Select(g => g.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (seedGrvIds.Count > 0)
        {
            var lines = await _db.GrvLines
                .Where(l => seedGrvIds.Contains(l.GrvHeaderId))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            _db.GrvLines.RemoveRange(lines);

            var grvs = await _db.GrvHeaders
                .Where(g => seedGrvIds.Contains(g.Id))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            _db.GrvHeaders.RemoveRange(grvs);
        }

        // Movements from both sales and receipts are caught, because either prefix may appear
        // anywhere in the reference.
        var seedMovements = await _db.StockMovements
            .Where(m => m.Reference != null
                        && (m.Reference.Contains(salePrefix) || m.Reference.Contains(grvRefPrefix)))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (seedMovements.Count > 0)
        {
            _db.StockMovements.RemoveRange(seedMovements);
        }

        // Sales are chosen by the SEED-CUST customer code and not by year, so that customer's
        // sales from every year are removed. Include loads their lines onto the context as well.
        var sales = await _db.Sales
            .Include(s => s.Lines)
            .Where(s => _db.Customers.Any(c => c.Id == s.CustomerId && c.CustomerCode == "SEED-CUST"))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (sales.Count > 0)
        {
            _db.Sales.RemoveRange(sales);
        }

        // The seed product is kept, and only its stock is reset to zero.
        var seedItem = await _db.Products
            .FirstOrDefaultAsync(p => p.Sku == "SEED-ITEM-01", cancellationToken)
            .ConfigureAwait(false);

        if (seedItem is not null)
        {
            seedItem.StockQuantity = 0m;
        }

        // Periods of both the cleared year and the following opening year are reopened and lose
        // their current flag.
        var periods = await _db.FinancialPeriods
            .Where(p => p.FinancialYear == financialYear || p.FinancialYear == openingYear)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var period in periods)
        {
            period.IsClosed = false;
            period.IsCurrent = false;
        }

        // SingleOrDefault throws if the year has more than one period numbered 1. If there is
        // none, no period is left current.
        var firstPeriod = periods.SingleOrDefault(p => p.FinancialYear == financialYear && p.PeriodNumber == 1);
        if (firstPeriod is not null)
        {
            firstPeriod.IsCurrent = true;
        }
    }
}
