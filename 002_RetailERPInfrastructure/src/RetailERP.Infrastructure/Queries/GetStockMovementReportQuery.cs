/*
 * Builds a read-only report of recent stock movements. It loads up to 1000 movements, newest
 * first, then fetches only the products those movements reference in a second query and joins them
 * in memory through a dictionary. Each movement becomes a Row of display strings: quantities and
 * costs are rounded to two places, the date is shifted to local time, and a movement type is
 * resolved from the stored type, then the reference prefix, then the reason, then the sign of the
 * quantity. A movement whose product is missing still appears, with empty SKU and name.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Infrastructure.Queries;

public sealed class GetStockMovementReportQuery
{
    private readonly RetailErpDbContext _db;

    public GetStockMovementReportQuery(RetailErpDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public async Task<Result> ExecuteAsync(CancellationToken ct = default)
    {
        // Ordering is applied before Take, so the 1000 rows kept are the latest by MovementDate
        // and older movements are left out of the report.
        var movements = await _db.StockMovements
            .AsNoTracking()
            .OrderByDescending(m => m.MovementDate)
            .Take(1000)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Distinct keeps the IN list of the product query to one entry per product, even when many
        // movements share that product.
        var productIds = movements.Select(m => m.ProductId).Distinct().ToList();
        var products = await _db.Products
            .AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // ToDictionary throws if two loaded products share an Id.
        var productLookup = products.ToDictionary(p => p.Id, p => p);

        var rows = movements
            .Select(m =>
            {
                // If the product was not found, prod stays null, the null-conditional reads below
                // yield null, and NormalizeText turns that into an empty string.
                productLookup.TryGetValue(m.ProductId, out var prod);

                // AwayFromZero rounds 2.345 to 2.35 and -2.345 to -2.35, where the default to-even
                // rounding would give 2.34.
                var qty = decimal.Round(m.QuantityChange, 2, MidpointRounding.AwayFromZero);
                var unitCost = decimal.Round(m.UnitCost, 2, MidpointRounding.AwayFromZero);
                var total = decimal.Round(m.TotalCost, 2, MidpointRounding.AwayFromZero);
                // ToLocalTime treats an Unspecified-kind value as UTC and converts it, and returns
                // a Local-kind value unchanged, so the text depends on the server's time zone.
                var occurredLocal = m.MovementDate.ToLocalTime();

                return new Row
                {
                    MovementDate = occurredLocal,
                    MovementDateText = occurredLocal.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    MovementType = NormalizeMovementType(m.MovementType, m.Reference, m.Reason, qty),
                    Sku = NormalizeText(prod?.Sku),
                    ProductName = NormalizeText(prod?.Name),
                    QuantityText = qty.ToString("0.00", CultureInfo.InvariantCulture),
                    UnitCostText = unitCost.ToString("0.00", CultureInfo.InvariantCulture),
                    TotalCostText = total.ToString("0.00", CultureInfo.InvariantCulture),
                    Reference = NormalizeText(m.Reference),
                    Notes = NormalizeNotes(m.Notes, m.Reason)
                };
            })
            .ToList();

        return new Result { Rows = rows };
    }

    /// <summary>
    /// Checks run in a fixed order: recognised stored types come first, then the INV- and SUP:
    /// reference prefixes, then recognised reasons, then the quantity sign. An unrecognised stored
    /// type is never shown as-is; it falls through to the later checks.
    /// </summary>
    private static string NormalizeMovementType(string movementType, string reference, string reason, decimal quantity)
    {
        var raw = (movementType ?? string.Empty).Trim();
        var refText = (reference ?? string.Empty).Trim();
        var reasonText = (reason ?? string.Empty).Trim();

        if (raw.Length > 0)
        {
            // Underscores, hyphens and spaces are removed before uppercasing, so
            // 'purchase_receipt', 'Purchase-Receipt' and 'Purchase Receipt' all match
            // PURCHASERECEIPT. Slashes are kept, so 'Damaged / Write-off' becomes
            // DAMAGED/WRITEOFF.
            var upper = raw.Replace("_", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).Trim().ToUpperInvariant();
            if (upper == "GRV" || upper == "PURCHASERECEIPT" || upper == "RECEIPT" || upper == "GOODSRECEIPT" || upper == "PURCHASE")
                return "GRV";
            if (upper == "SALE" || upper == "SALES")
                return "SALE";
            if (upper == "ADJUSTMENT" || upper == "ADJUST")
                return "ADJUST";
            if (upper == "RETURN" || upper == "RETURNS" || upper == "SALERETURN")
                return "RETURN";
            if (upper == "OPENINGBALANCE" || upper == "OPENING" || upper == "OPENINGSTOCKENTRY")
                return "OPENING";
            // The other reasons Stock Adjustments posts, which AddStockMovementAsync stores as the movement type.
            if (upper is "STOCKCOUNTCORRECTION" or "DAMAGED/WRITEOFF" or "THEFT/SHRINKAGE" or "FOUNDSTOCK" or "SYSTEMERRORCORRECTION" or "OTHER")
                return "ADJUST";
            // These three values match the method's own fallback results, so a stored INCREASE,
            // DECREASE or NOCHANGE comes back unchanged.
            if (upper == "INCREASE")
                return "INCREASE";
            if (upper == "DECREASE")
                return "DECREASE";
            if (upper == "NOCHANGE")
                return "NOCHANGE";
        }

        // The prefix checks ignore case, so 'inv-1001' counts as a sale. They run only when the
        // stored type is empty or unrecognised.
        if (refText.StartsWith("INV-", StringComparison.OrdinalIgnoreCase))
            return "SALE";
        if (refText.StartsWith("SUP:", StringComparison.OrdinalIgnoreCase))
            return "GRV";

        if (reasonText.Length > 0)
        {
            // The reason list is narrower than the type list: GRV, SALERETURN, OPENINGSTOCKENTRY
            // and the adjustment reasons are not matched here, so those reasons fall through to
            // the quantity sign.
            var upper = reasonText.Replace("_", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).Trim().ToUpperInvariant();
            if (upper == "SALE" || upper == "SALES")
                return "SALE";
            if (upper == "PURCHASE" || upper == "RECEIPT" || upper == "GOODSRECEIPT" || upper == "PURCHASERECEIPT")
                return "GRV";
            if (upper == "ADJUSTMENT" || upper == "ADJUST")
                return "ADJUST";
            if (upper == "RETURN" || upper == "RETURNS")
                return "RETURN";
            if (upper == "OPENINGBALANCE" || upper == "OPENING")
                return "OPENING";
        }

        // A quantity of 5.00 gives INCREASE, -3.00 gives DECREASE and 0.00 gives NOCHANGE.
        if (quantity > 0m)
            return "INCREASE";
        if (quantity < 0m)
            return "DECREASE";
        return "NOCHANGE";
    }

    private static string NormalizeText(string value)
    {
        return (value ?? string.Empty).Trim();
    }

    /// <summary>
    /// Notes take priority, and the reason is used only when the notes are null or whitespace. For
    /// example, notes '' with reason ' Theft ' shows 'Theft'.
    /// </summary>
    private static string NormalizeNotes(string notes, string reason)
    {
        var n = (notes ?? string.Empty).Trim();
        if (n.Length > 0)
            return n;
        return (reason ?? string.Empty).Trim();
    }

    public sealed class Result
    {
        /// <summary>
        /// The default empty array keeps Rows non-null when an initializer does not set it.
        /// </summary>
        public IReadOnlyList<Row> Rows { get; init; } = Array.Empty<Row>();
    }

    public sealed class Row
    {
        public DateTime MovementDate { get; init; }
        public string MovementDateText { get; init; } = string.Empty;
        public string MovementType { get; init; } = string.Empty;
        public string Sku { get; init; } = string.Empty;
        public string ProductName { get; init; } = string.Empty;
        public string QuantityText { get; init; } = "0.00";
        public string UnitCostText { get; init; } = "0.00";
        public string TotalCostText { get; init; } = "0.00";
        public string Reference { get; init; } = string.Empty;
        public string Notes { get; init; } = string.Empty;
    }
}
