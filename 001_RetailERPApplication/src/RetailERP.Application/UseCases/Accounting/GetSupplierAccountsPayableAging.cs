/*
 * Sums one supplier's outstanding invoice amounts into five overdue-age buckets. It first
 * validates the arguments and loads the current financial period. It then clamps the as-of date to
 * that period's end and requires both the AP control account and the supplier to exist before it
 * loads invoices. Each bucket is rounded to two places, and the total is built from the rounded
 * buckets.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RetailERP.Application.Abstractions.Persistence;

namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// Supplier AP aging based on outstanding supplier invoices.
/// - Not filtered by a date range
/// - allows caller to pass an "asOf" date (defaults to accounting period EndDate)
/// - verifies AP control account + supplier exist
/// </summary>
public sealed class GetSupplierAccountsPayableAging
{
    private readonly IAccountingRepository _accounting;
    private readonly ISupplierRepository _suppliers;
    private readonly IPurchasingRepository _purchasing;

    public GetSupplierAccountsPayableAging(
        IAccountingRepository accounting,
        ISupplierRepository suppliers,
        IPurchasingRepository purchasing)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _suppliers = suppliers ?? throw new ArgumentNullException(nameof(suppliers));
        _purchasing = purchasing ?? throw new ArgumentNullException(nameof(purchasing));
    }

    public async Task<Result> ExecuteAsync(
        string supplierCode,
        string accountsPayableAccountCode = "2100",
        DateTime? asOfUtc = null,
        int bucket1Days = 30,
        int bucket2Days = 60,
        int bucket3Days = 90,
        int bucket4Days = 120,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(supplierCode))
            throw new ArgumentException("supplierCode is required.", nameof(supplierCode));
        if (string.IsNullOrWhiteSpace(accountsPayableAccountCode))
            throw new ArgumentException("accountsPayableAccountCode is required.", nameof(accountsPayableAccountCode));
        // The four boundaries must be strictly increasing and the first must be positive, so that
        // each day count lands in exactly one bucket.
        if (bucket1Days <= 0 || bucket2Days <= bucket1Days || bucket3Days <= bucket2Days || bucket4Days <= bucket3Days)
            throw new ArgumentException("Bucket day boundaries must be increasing (e.g. 30,60,90,120).");

        var sup = supplierCode.Trim();
        var apCode = accountsPayableAccountCode.Trim();

        var currentPeriod = await _accounting.GetCurrentFinancialPeriodAsync(ct).ConfigureAwait(false);
        if (currentPeriod == null)
            throw new InvalidOperationException("No active financial period found. Supplier aging cannot be generated.");

        // The time of day is dropped from both dates. An as-of date later than the period end is
        // pulled back to the period end, and an earlier date is kept as given.
        var endInclusive = currentPeriod.EndDate.Date;
        var asOfDate = (asOfUtc ?? endInclusive).Date;
        if (asOfDate > endInclusive)
            asOfDate = endInclusive.Date;

        // This lookup and the supplier lookup below only check that the records exist. Either one
        // throws InvalidOperationException when nothing is found, and no invoices are read in that
        // case.
        var apAccount = await _accounting.GetAccountByCodeAsync(apCode, ct).ConfigureAwait(false);
        if (apAccount == null)
            throw new InvalidOperationException($"Accounts Payable control account ({apCode}) not found in Chart of Accounts.");

        var supplierEntity = await _suppliers.GetByCodeAsync(sup, ct).ConfigureAwait(false);
        if (supplierEntity == null)
            throw new InvalidOperationException($"Supplier not found by code: '{sup}'.");

        var invoices = await _purchasing
            .GetSupplierOutstandingInvoicesAsync(sup, asOfDate, ct)
            .ConfigureAwait(false);

        decimal b0 = 0m, b31 = 0m, b61 = 0m, b91 = 0m, bOver = 0m;
        foreach (var inv in invoices)
        {
            // Invoices with zero or negative outstanding amounts are skipped, so credits do not
            // reduce any bucket.
            if (inv.OutstandingAmount <= 0m) continue;

            // Days overdue are counted from the due date to the as-of date. An invoice that is not
            // yet due gets a negative count, which is clamped to 0 and placed in the first bucket.
            var daysOverdue = (asOfDate - inv.DueDate.Date).Days;
            if (daysOverdue < 0)
                daysOverdue = 0;

            // Upper bounds are inclusive. With the defaults, 30 days goes to the first bucket, 45
            // days goes to the second, and 121 days goes to the over bucket.
            if (daysOverdue <= bucket1Days)
                b0 += inv.OutstandingAmount;
            else if (daysOverdue <= bucket2Days)
                b31 += inv.OutstandingAmount;
            else if (daysOverdue <= bucket3Days)
                b61 += inv.OutstandingAmount;
            else if (daysOverdue <= bucket4Days)
                b91 += inv.OutstandingAmount;
            else
                bOver += inv.OutstandingAmount;
        }

        b0 = Math.Round(b0, 2, MidpointRounding.AwayFromZero);
        b31 = Math.Round(b31, 2, MidpointRounding.AwayFromZero);
        b61 = Math.Round(b61, 2, MidpointRounding.AwayFromZero);
        b91 = Math.Round(b91, 2, MidpointRounding.AwayFromZero);
        bOver = Math.Round(bOver, 2, MidpointRounding.AwayFromZero);
        // The total adds the already rounded buckets, so it always equals the sum of the five
        // reported values.
        var total = Math.Round(b0 + b31 + b61 + b91 + bOver, 2, MidpointRounding.AwayFromZero);

        return new Result(b0, b31, b61, b91, bOver, total);
    }

    /// <summary>
    /// The property names follow the default 30/60/90/120 boundaries. When other boundaries are
    /// passed, the names stay the same but the ranges they cover change.
    /// </summary>
    public sealed record Result(
        decimal Bucket0To30,
        decimal Bucket31To60,
        decimal Bucket61To90,
        decimal Bucket91To120,
        decimal BucketOver120,
        decimal Total);
}
