/*
 * Loads the earliest-created company settings row and exposes the general-ledger account codes and
 * VAT settings derived from it as one process-wide instance. InitialiseAsync, or RefreshAsync
 * which just reruns it, must finish before Current is read, or Current throws. Each run replaces
 * the shared instance. A database schema that lacks a mapped column gives an instance built from
 * no settings instead of a failure.
 */
using RetailERP.Application.Accounting;
using RetailERP.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace RetailERP.Presentation.BackOffice.Services;

public sealed class GlAccountService
{
    private static GlAccountService? _current;

    public static GlAccountService Current =>
        _current ?? throw new InvalidOperationException(
            "GlAccountService has not been initialised. Call InitialiseAsync() at startup.");

    public static async Task InitialiseAsync(string connectionString)
    {
        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(connectionString)
            .Options;

        // The context lives only for this one query; the service keeps just the values its
        // constructor reads.
        await using var db = new RetailErpDbContext(options);
        // Only SQLite error code 1 with a "no such column" message is absorbed. Any other failure
        // propagates and leaves the previous instance, or none, in place.
        try
        {
            var settings = await db.CompanySettings.AsNoTracking()
                .OrderBy(x => x.CreatedUtc)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);

            _current = new GlAccountService(settings);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 1 && ex.Message.Contains("no such column", StringComparison.OrdinalIgnoreCase))
        {
            // Invalid column name — schema lags behind the application's EF model.
            _current = new GlAccountService(settings: null);
        }
    }

    public string AccountsReceivable { get; }
    public string SalesRevenue { get; }
    public string VatOutput { get; }
    public string VatInput { get; }
    public string AccountsPayable { get; }
    public string Inventory { get; }
    public string CostOfGoodsSold { get; }
    public bool IsVatRegistered { get; }
    public decimal StandardVatRate { get; }

    public decimal VatRateDecimal =>
        IsVatRegistered && StandardVatRate > 0 ? StandardVatRate / 100m : 0m;

    private GlAccountService(CompanySettingsEntity? settings)
    {
        AccountsReceivable = CompanyGlCodes.AccountsReceivableFromMapping(settings?.GlAccountsReceivable);
        SalesRevenue       = CompanyGlCodes.SalesRevenueFromMapping(settings?.GlSalesRevenue);
        VatOutput          = CompanyGlCodes.VatOutputFromMapping(settings?.GlVatOutput);
        VatInput           = CompanyGlCodes.Resolve(settings?.GlVatInput, "2210");
        AccountsPayable    = CompanyGlCodes.AccountsPayableFromMapping(settings?.GlAccountsPayable);
        Inventory          = CompanyGlCodes.InventoryFromMapping(settings?.GlInventory);
        CostOfGoodsSold    = CompanyGlCodes.CostOfGoodsSoldFromMapping(settings?.GlCostOfGoodsSold);
        IsVatRegistered    = settings?.IsVatRegistered ?? false;
        var vatRate        = settings?.StandardVatRate ?? 0m;
        // A registered company whose stored rate is not positive falls back to 15. For example, a
        // rate of 0 gives StandardVatRate 15 and VatRateDecimal 0.15. An unregistered company
        // always gets 0.
        StandardVatRate    = IsVatRegistered ? (vatRate > 0 ? vatRate : 15m) : 0m;
    }

    public static Task RefreshAsync(string connectionString) =>
        InitialiseAsync(connectionString);
}
