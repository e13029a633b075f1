/*
 * Records a goods-received voucher for a supplier, checking each line and applying it to stock,
 * then posting a journal entry and an optional audit record. ExecuteAsync creates the header first
 * and then handles the lines in order. For each line it validates the amounts, loads the product,
 * writes the line, registers serial numbers where the product needs them, raises stock and logs a
 * movement. After the loop it looks up the supplier, totals net and VAT, and posts the journal
 * when either total is non-zero. SaveChangesAsync on the unit of work is the last call.
 */
using RetailERP.Domain.Entities;

namespace RetailERP.Application.UseCases.Purchasing;

using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Setup;
using RetailERP.Application.Dtos.Products;
using RetailERP.Application.Dtos.SerialNumbers;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Audit;

public sealed class CreateGrv
{
    private readonly IPurchasingRepository _purchasing;
    private readonly IProductRepository _products;
    private readonly ISerialNumberRepository _serials;
    private readonly IUnitOfWork _uow;
    private readonly ICompanySettingsRepository _companySettings;
    private readonly PostGrvJournalEntry _postGrvJournalEntry;
    /// <summary>
    /// Optional; when null, the audit step is skipped and the GRV is still saved.
    /// </summary>
    private readonly AuditRecorder? _audit;

    public CreateGrv(
        IPurchasingRepository purchasing,
        IProductRepository products,
        ISerialNumberRepository serials,
        IUnitOfWork uow,
        ICompanySettingsRepository companySettings,
        PostGrvJournalEntry postGrvJournalEntry,
        AuditRecorder? audit = null)
    {
        _purchasing = purchasing ?? throw new ArgumentNullException(nameof(purchasing));
        _products = products ?? throw new ArgumentNullException(nameof(products));
        _serials = serials ?? throw new ArgumentNullException(nameof(serials));
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        _companySettings = companySettings ?? throw new ArgumentNullException(nameof(companySettings));
        _postGrvJournalEntry = postGrvJournalEntry ?? throw new ArgumentNullException(nameof(postGrvJournalEntry));
        _audit = audit;
    }

    /// <summary>
    /// Amounts are per unit, except LineTotal, which must equal CostInclVat × Quantity to two
    /// decimals. SerialNumbers and ComponentsBySerial are only read for stock products that track
    /// serial numbers.
    /// </summary>
    public sealed record Line(
        Guid ProductId,
        decimal Quantity,
        decimal CostExVat,
        decimal VatAmount,
        decimal CostInclVat,
        decimal LineTotal,
        IReadOnlyList<string>? SerialNumbers = null,
        IReadOnlyDictionary<string, IReadOnlyList<SerialComponentCapture>>? ComponentsBySerial = null);

    public async Task<Guid> ExecuteAsync(
        Guid supplierId,
        DateTime grvDateUtc,
        string? reference,
        IReadOnlyList<Line> lines,
        DateTime? dueDateUtc = null,
        CancellationToken ct = default)
    {
        if (supplierId == Guid.Empty)
        {
            throw new ArgumentException("SupplierId is required.", nameof(supplierId));
        }

        if (lines is null || lines.Count == 0)
        {
            throw new ArgumentException("At least one line is required.", nameof(lines));
        }

        // A default (unset) date is replaced by the current UTC time, and that same value is used
        // for the journal entry and the audit record.
        DateTime effectiveGrvDateUtc = grvDateUtc == default ? DateTime.UtcNow : grvDateUtc;

        // The header is created before any line is validated. A bad line therefore throws partway
        // through the loop, after earlier lines have been written, and the final SaveChangesAsync
        // is not reached.
        Guid grvId = await _purchasing.CreateGrvAsync(supplierId, effectiveGrvDateUtc, reference, dueDateUtc, ct).ConfigureAwait(false);

        foreach (Line line in lines)
        {
            if (line.ProductId == Guid.Empty)
            {
                throw new ArgumentException("Line ProductId is required.", nameof(lines));
            }

            if (line.Quantity <= 0m)
            {
                throw new ArgumentException("Line Quantity must be > 0.", nameof(lines));
            }

            if (line.CostExVat < 0m)
            {
                throw new ArgumentException("Line CostExVat cannot be negative.", nameof(lines));
            }

            if (line.VatAmount < 0m)
            {
                throw new ArgumentException("Line VatAmount cannot be negative.", nameof(lines));
            }

            if (line.CostInclVat < 0m)
            {
                throw new ArgumentException("Line CostInclVat cannot be negative.", nameof(lines));
            }

            if (line.LineTotal < 0m)
            {
                throw new ArgumentException("Line LineTotal cannot be negative.", nameof(lines));
            }

            ProductDto? product = await _products.GetByIdAsync(line.ProductId, ct).ConfigureAwait(false);
            if (product is null)
            {
                throw new InvalidOperationException($"Product not found: {line.ProductId}");
            }

            // Only stock-class products must have a positive cost including VAT. Other classes may
            // be received at zero cost.
            if (product.Class == (int)ProductClass.Stock && line.CostInclVat <= 0m)
            {
                throw new InvalidOperationException("Class 1 items may not have zero cost on a GRV.");
            }

            // Both sides are rounded half away from zero to two decimals. For example, CostInclVat
            // 11.50 × Quantity 3 gives 34.50, so a LineTotal of 34.499 also rounds to 34.50 and
            // passes.
            decimal expectedTotal = DecimalRound2(line.CostInclVat * line.Quantity);
            if (DecimalRound2(line.LineTotal) != expectedTotal)
            {
                throw new InvalidOperationException("Line total does not match quantity × cost.");
            }

            Guid grvLineId = await _purchasing.AddGrvLineAsync(
                    grvId,
                    line.ProductId,
                    line.Quantity,
                    line.CostExVat,
                    line.VatAmount,
                    line.CostInclVat,
                    line.LineTotal,
                    ct)
                .ConfigureAwait(false);

            if (product.Class == (int)ProductClass.Stock && product.TrackSerialNumbers)
            {
                // The cast truncates, so a quantity of 2.5 requires 2 serial numbers. A quantity
                // outside the int range throws OverflowException.
                int unitsPerLine = checked((int)line.Quantity);
                if (line.SerialNumbers is null || line.SerialNumbers.Count != unitsPerLine)
                {
                    throw new InvalidOperationException(
                        $"Product '{product.Sku}' requires {unitsPerLine} serial number(s) on this GRV line.");
                }

                // Serials are tied to both the GRV and the line id returned above, so this must
                // run after AddGrvLineAsync.
                await _serials
                    .RegisterOnGrvAsync(
                        grvId,
                        grvLineId,
                        line.ProductId,
                        line.SerialNumbers,
                        performedBy: null,
                        line.ComponentsBySerial,
                        ct)
                    .ConfigureAwait(false);
            }

            // Stock and costs are updated for every line, whether or not the product is
            // serial-tracked.
            await _products.ApplyGrvStockIncreaseAsync(
                    line.ProductId,
                    line.Quantity,
                    line.CostExVat,
                    line.CostInclVat,
                    ct)
                .ConfigureAwait(false);

            await _purchasing
                .AddGrvStockMovementAsync(
                    grvId,
                    line.ProductId,
                    line.Quantity,
                    line.CostExVat,
                    line.CostInclVat,
                    reference,
                    ct)
                .ConfigureAwait(false);
        }

        // The supplier is only looked up after all lines are processed. An unknown supplier id
        // throws after the lines have been written, and nothing is committed.
        RetailERP.Application.Dtos.Suppliers.SupplierDto? supplier = await _uow.Suppliers.GetByIdAsync(supplierId, ct).ConfigureAwait(false);
        if (supplier is null)
        {
            throw new InvalidOperationException($"Supplier not found: {supplierId}");
        }

        // VatAmount is per unit, so both totals multiply by Quantity before a single rounding at
        // the end. For example, lines of 3 × 10.00 net and 3 × 1.50 VAT give 30.00 and 4.50.
        decimal totalNet = DecimalRound2(lines.Sum(l => l.CostExVat * l.Quantity));
        decimal totalVat = DecimalRound2(lines.Sum(l => l.VatAmount * l.Quantity));
        // A GRV whose lines are all zero-cost posts no journal entry.
        if (totalNet != 0m || totalVat != 0m)
        {
            // The rate is derived from the totals rather than taken from settings. For example,
            // 30.00 net and 4.50 VAT give 0.15. If the net total is zero but VAT is not, the rate
            // passed is 0.
            decimal vatRate = totalNet == 0m ? 0m : totalVat / totalNet;
            CompanySettingsDto settings = await _companySettings.GetAsync(ct).ConfigureAwait(false);
            await _postGrvJournalEntry.ExecuteAsync(
                grvId,
                supplier.SupplierCode,
                totalNet,
                effectiveGrvDateUtc,
                reference,
                CompanyGlCodes.Inventory(settings),
                CompanyGlCodes.VatInput(settings),
                CompanyGlCodes.AccountsPayable(settings),
                vatRate,
                ct).ConfigureAwait(false);
        }

        if (_audit is not null)
        {
            await _audit.RecordAsync(
                    "Created",
                    "GRV",
                    grvId.ToString(),
                    reference,
                    $"GRV created for supplier {supplierId}",
                    new Dictionary<string, string?>
                    {
                        ["supplierId"] = supplierId.ToString(),
                        ["lineCount"] = lines.Count.ToString()
                    },
                    effectiveGrvDateUtc,
                    ct)
                .ConfigureAwait(false);
        }

        // Everything done above is committed here.
        await _uow.SaveChangesAsync(ct).ConfigureAwait(false);

        return grvId;
    }

    /// <summary>
    /// Rounds half away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal DecimalRound2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
