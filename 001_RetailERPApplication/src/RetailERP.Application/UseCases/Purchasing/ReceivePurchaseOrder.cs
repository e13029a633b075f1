/*
 * Records goods received from a supplier, either creating a new purchase order with its lines or
 * using an existing one. Both public entry points validate input, then run a shared loop that
 * checks each line against its product and issues one positive stock movement per line. They then
 * post one journal entry built from the rounded net and VAT totals of the same lines, and only
 * then call SaveChangesAsync once. A throw at any step means that final save is never reached.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Inventory;
using RetailERP.Application.UseCases.Accounting;

using RetailERP.Application.UseCases.Inventory;

namespace RetailERP.Application.UseCases.Purchasing;

public sealed class ReceivePurchaseOrder
{
    private readonly IPurchasingRepository _purchasing;
    private readonly IProductRepository _products;
    private readonly IUnitOfWork _uow;
    private readonly ICompanySettingsRepository _companySettings;
    /// <summary>
    /// Posts the goods-received journal entry, using account codes read from company settings.
    /// </summary>
    private readonly PostGrvJournalEntry _postGrvJournalEntry;

    /// <summary>
    /// Writes each received quantity as a stock movement. There is one call per line.
    /// </summary>
    private readonly AddStockMovement _addStockMovement;

    public ReceivePurchaseOrder(
        IPurchasingRepository purchasing,
        IProductRepository products,
        IUnitOfWork uow,
        RetailERP.Application.Abstractions.Persistence.ICompanySettingsRepository companySettings,
        RetailERP.Application.UseCases.Accounting.PostGrvJournalEntry postGrvJournalEntry,
        AddStockMovement addStockMovement)
    {
        _purchasing = purchasing ?? throw new ArgumentNullException(nameof(purchasing));
        _products = products ?? throw new ArgumentNullException(nameof(products));

        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        _companySettings = companySettings ?? throw new ArgumentNullException(nameof(companySettings));
        _postGrvJournalEntry = postGrvJournalEntry ?? throw new ArgumentNullException(nameof(postGrvJournalEntry));
        _addStockMovement = addStockMovement ?? throw new ArgumentNullException(nameof(addStockMovement));
    }

    /// <summary>
    /// Creates a new order, adds its lines and stock movements, marks it received, posts the
    /// journal, then saves once. An orderDateUtc left at default is replaced by the current UTC
    /// time.
    /// </summary>
    public async Task<Guid> ExecuteAsync(
        string supplierCode,
        DateTime orderDateUtc,
        string? headerNotes,
        IReadOnlyList<Line> lines,
        DateTime movedUtc,
        string? reference,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(supplierCode))
            throw new ArgumentException("Supplier code is required.", nameof(supplierCode));

        // Null and empty line lists are both rejected here, before any order is created.
        if (lines is null || lines.Count == 0)
            throw new ArgumentException("At least one line is required.", nameof(lines));

        // 1) Create PO
        var utc = orderDateUtc == default ? DateTime.UtcNow : orderDateUtc;
        // The order number is the order timestamp formatted to the second, as "PO-" followed by
        // yyyyMMdd-HHmmss.
        var poNumber = "PO-" + utc.ToString("yyyyMMdd-HHmmss");

        // The supplier code is trimmed for the order header. The untrimmed code is passed on
        // below, and the helpers trim it themselves.
        var poId = await _purchasing.CreatePurchaseOrderAsync(poNumber, supplierCode.Trim(), utc, headerNotes, ct).ConfigureAwait(false);

        // 2) Add PO lines + receive stock
        await AddLinesAndStockMovementsAsync(
            poId,
            supplierCode,
            lines,
            movedUtc,
            reference,
            appendPurchaseOrderLines: true,
            ct).ConfigureAwait(false);

        // 3) Mark received
        await _purchasing.MarkPurchaseOrderReceivedAsync(poId, ct).ConfigureAwait(false);

        // The journal posts after the order is marked received but before the save, so both are
        // persisted by the same SaveChangesAsync call.
        await PostGrvJournalAsync(supplierCode, poId, lines, movedUtc, reference, ct).ConfigureAwait(false);

        // 4) Persist once
        await _uow.SaveChangesAsync(ct).ConfigureAwait(false);

        return poId;
    }

    /// <summary>
    /// Receives stock against an order that already exists. No order lines are appended and the
    /// order is not marked received here; only stock movements and the journal entry are produced
    /// before the save.
    /// </summary>
    public async Task ExecuteAgainstExistingAsync(
        Guid purchaseOrderId,
        string supplierCode,
        IReadOnlyList<Line> lines,
        DateTime movedUtc,
        string? reference,
        CancellationToken ct = default)
    {
        if (purchaseOrderId == Guid.Empty)
            throw new ArgumentException("PurchaseOrderId cannot be empty.", nameof(purchaseOrderId));

        if (string.IsNullOrWhiteSpace(supplierCode))
            throw new ArgumentException("Supplier code is required.", nameof(supplierCode));

        if (lines is null || lines.Count == 0)
            throw new ArgumentException("At least one line is required.", nameof(lines));

        // appendPurchaseOrderLines is false, so the existing order's lines are left untouched and
        // only stock movements are added.
        await AddLinesAndStockMovementsAsync(
            purchaseOrderId,
            supplierCode,
            lines,
            movedUtc,
            reference,
            appendPurchaseOrderLines: false,
            ct).ConfigureAwait(false);

        await PostGrvJournalAsync(supplierCode, purchaseOrderId, lines, movedUtc, reference, ct).ConfigureAwait(false);

        // This is the only save in this path, and it runs after the journal post.
        await _uow.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Validates each line as it is reached and then acts on it. A bad third line therefore throws
    /// after movements for the first two were already issued, and the caller's save never runs.
    /// </summary>
    private async Task AddLinesAndStockMovementsAsync(
        Guid purchaseOrderId,
        string supplierCode,
        IReadOnlyList<Line> lines,
        DateTime movedUtc,
        string? reference,
        bool appendPurchaseOrderLines,
        CancellationToken ct)
    {
        // Resolved once before the loop, so every line's movement carries the same timestamp even
        // when the default falls back to the current time.
        var moveUtc = movedUtc == default ? DateTime.UtcNow : movedUtc;

        foreach (var line in lines)
        {
            if (line.ProductId == Guid.Empty)
                throw new ArgumentException("Line ProductId cannot be empty.", nameof(lines));

            if (string.IsNullOrWhiteSpace(line.ProductSku))
                throw new ArgumentException("Line ProductSku is required.", nameof(lines));

            if (line.Quantity <= 0)
                throw new ArgumentException("Line Quantity must be > 0.", nameof(lines));

            if (line.UnitCostExclVat < 0)
                throw new ArgumentException("Line UnitCostExclVat cannot be negative.", nameof(lines));

            if (line.UnitVatAmount < 0)
                throw new ArgumentException("Line UnitVatAmount cannot be negative.", nameof(lines));

            if (line.UnitCostInclVat < 0)
                throw new ArgumentException("Line UnitCostInclVat cannot be negative.", nameof(lines));

            // Each line must reference an existing product. Its Class is needed for the zero-cost
            // rule below.
            var product = await _products.GetByIdAsync(line.ProductId, ct).ConfigureAwait(false);
            if (product is null)
                throw new InvalidOperationException($"Product not found: {line.ProductId}");

            // Zero or negative inclusive cost is refused only for products whose Class equals 1.
            // Other classes may be received at zero cost.
            if (product.Class == 1 && line.UnitCostInclVat <= 0m)
                throw new InvalidOperationException("Class 1 items may not have zero cost on a GRV.");
            if (appendPurchaseOrderLines)
            {
                // The order line stores the trimmed SKU and the VAT-inclusive unit cost. The
                // exclusive and VAT amounts are used only by the journal.
                await _purchasing.AddPurchaseOrderLineAsync(
                    purchaseOrderId: purchaseOrderId,
                    productSku: line.ProductSku.Trim(),
                    quantity: line.Quantity,
                    unitCost: line.UnitCostInclVat,
                    notes: line.Notes,
                    ct).ConfigureAwait(false);
            }

            // 1) Stock movement
            var dto = new StockMovementDto(
                Id: Guid.NewGuid(),
                ProductId: line.ProductId,
                QuantityDelta: line.Quantity,
                MovedUtc: moveUtc,
                Reason: "PurchaseReceipt",
                Reference: BuildReference(supplierCode, purchaseOrderId, line.ProductSku, reference)
            );

            // The movement delta is the line quantity, always positive here. Its reference is
            // built from supplier, order and SKU: for example, supplier " S01 ", SKU "ABC-1" and a
            // blank reference give "SUP:S01|PO:<order id>|SKU:ABC-1".
            await _addStockMovement.ExecuteAsync(dto, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Trims supplier and SKU. A null or whitespace reference is dropped, so the REF segment
    /// appears only when a non-blank reference was given.
    /// </summary>
    private static string BuildReference(
        string supplierCode,
        Guid poId,
        string sku,
        string? reference)
    {
        var sup = supplierCode.Trim();
        var s = sku.Trim();
        var r = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();

        return r is null
            ? $"SUP:{sup}|PO:{poId}|SKU:{s}"
            : $"SUP:{sup}|PO:{poId}|SKU:{s}|REF:{r}";
    }

    /// <summary>
    /// Sums net and VAT over all lines, rounds each total to cents, derives a VAT rate from the
    /// rounded totals, and posts one journal entry with account codes from company settings.
    /// </summary>
    private async Task PostGrvJournalAsync(
        string supplierCode,
        Guid purchaseOrderId,
        IReadOnlyList<Line> lines,
        DateTime postedUtc,
        string? reference,
        CancellationToken ct)
    {
        if (purchaseOrderId == Guid.Empty)
            throw new ArgumentException("purchaseOrderId cannot be empty.", nameof(purchaseOrderId));

        if (lines is null || lines.Count == 0)
            return;

            // For example, 2 units at 10.00 net plus 1 unit at 5.125 give 25.125, which rounds to
            // 25.13. Rounding happens on the totals, not per line.
            var totalNet = lines.Sum(l => l.UnitCostExclVat * l.Quantity);
            var totalVat = lines.Sum(l => l.UnitVatAmount * l.Quantity);

            // Round totals to cents before posting.
            var totalNetRounded = DecimalRound2(totalNet);
            var totalVatRounded = DecimalRound2(totalVat);

            // A receipt whose rounded totals are both zero, such as all zero-cost lines, posts no
            // journal entry at all.
            if (totalNetRounded == 0 && totalVatRounded == 0)
                return;

            // Computed from the rounded totals: net 100.00 with VAT 15.00 gives 0.15. A zero net
            // gives 0 even when VAT is non-zero. Only the net total and this rate are passed on,
            // not the VAT total.
            var vatRate = totalNetRounded == 0 ? 0m : totalVatRounded / totalNetRounded;

            var company = await _companySettings.GetAsync(ct).ConfigureAwait(false);

            // When postedUtc is default, this reads the current time separately from the movement
            // loop, so the two timestamps can differ slightly.
            await _postGrvJournalEntry.ExecuteAsync(
                purchaseOrderId: purchaseOrderId,
                supplierCode: supplierCode.Trim(),
                totalCostNetVatExclusive: totalNetRounded,
                postedUtc: postedUtc == default ? DateTime.UtcNow : postedUtc,
                reference: reference,

                inventoryAccountCode: CompanyGlCodes.Inventory(company),
                vatInputAccountCode: CompanyGlCodes.VatInput(company),
                accountsPayableAccountCode: CompanyGlCodes.AccountsPayable(company),
                vatRate: vatRate,

                ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Midpoint values round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35, where
    /// decimal.Round's default would give 2.34 and -2.34.
    /// </summary>
    private static decimal DecimalRound2(decimal value)
        => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// One received line. UnitCostInclVat feeds the order line and the Class 1 check, while
    /// UnitCostExclVat and UnitVatAmount feed the journal totals. Each is checked for negatives
    /// separately.
    /// </summary>
    public sealed record Line(
        Guid ProductId,
        string ProductSku,
        decimal Quantity,
        decimal UnitCostInclVat,
        decimal UnitCostExclVat,
        decimal UnitVatAmount,
        string? Notes);

}
