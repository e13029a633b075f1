/*
 * Pure string helpers with no shared state: one tests whether an invoice status is final, the
 * other builds the journal key for a sale.
 */
namespace RetailERP.Application.Sales;

public static class InvoicePostingQueries
{
    public static bool IsTerminalStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
            return false;

        var t = status.Trim();
        // Letter case and outer spaces are ignored, so " credited " counts as terminal; a null or
        // blank status never does.
        return t.Equals("Cancelled", StringComparison.OrdinalIgnoreCase)
               || t.Equals("Credited", StringComparison.OrdinalIgnoreCase)
               || t.Equals("Cleaned", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The whole key is upper-cased, including the Guid hex letters, so the same pair of ids always
    /// gives the identical key.
    /// </summary>
    public static string BuildSaleJournalKey(Guid customerId, Guid invoiceId)
        => $"SALE|CUS:{customerId}|SALE:{invoiceId}".ToUpperInvariant();
}
