/*
 * Decides whether an invoice has been posted by checking two signals in order. The first is a
 * stock movement with reason SALE whose Reference equals the trimmed, upper-cased invoice number.
 * The second is any journal entry whose upper-cased Reference contains the sale journal key built
 * from the customer and invoice ids.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Sales;

namespace RetailERP.Infrastructure.Persistence;

public static class InvoicePostingHelper
{
    public static async Task<bool> IsPostedAsync(
        RetailErpDbContext db,
        Guid invoiceId,
        Guid customerId,
        string invoiceNumber,
        CancellationToken ct = default)
    {
        var docNo = (invoiceNumber ?? string.Empty).Trim().ToUpperInvariant();

        // 1) Prefer stock movement signal
        if (docNo.Length > 0)
        {
            var hasStockSale = await db.StockMovements
                .AsNoTracking()
                .AnyAsync(
                    m => m.Reference == docNo &&
                         m.Reason != null &&
                         m.Reason.ToUpper() == "SALE",
                    ct)
                .ConfigureAwait(false);

            if (hasStockSale)
            {
                return true;
            }
        }

        // 2) Fallback to sale journal key
        var saleKey = InvoicePostingQueries.BuildSaleJournalKey(customerId, invoiceId);

        // Contains matches the key anywhere inside the reference, not only as the whole value.
        return await db.JournalEntries
            .AsNoTracking()
            .AnyAsync(j => j.Reference.ToUpper().Contains(saleKey), ct)
            .ConfigureAwait(false);
    }
}
