/*
 * Integration checks of inventory and serial number use cases on a temporary books file.
 * StartAsync must run first. It registers the listed use cases and runs start-up. Then, in one
 * scope, it saves company settings, this year's periods, a supplier and the products passed in.
 * After that, each call goes through Run. Stock is read back through IInventoryRepository, and
 * journal lines through the context, joined to account codes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Inventory;
using RetailERP.Application.Dtos.Setup;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Application.UseCases.Inventory;
using RetailERP.Application.UseCases.Purchasing;
using RetailERP.Application.UseCases.SerialNumbers;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Queries;

namespace RetailERP.Tests;

/// <summary>Inventory and serial number jobs, through the use cases their windows call, on a new books file.</summary>
[Collection("Books database")]
public sealed class InventoryTests : IDisposable
{
    private readonly TempBooksFile _books = new();

    public void Dispose() => _books.Dispose();

    /// <summary>
    /// Either cost may be null, and both stock fields get the same starting value.
    /// </summary>
    private static ProductEntity Product(string sku, decimal? costEx, decimal? costIncl, decimal stock, bool serials = false) => new()
    {
        Id = Guid.NewGuid(), Sku = sku, Name = sku + " ITEM", Class = 1, VatApplicable = true, CostExVat = costEx, CostInclVat = costIncl,
        StockQuantity = stock, StockOnHand = stock, TrackSerialNumbers = serials, CreatedUtc = DateTime.UtcNow
    };

    /// <summary>
    /// The composition root's persistence registrations plus the use cases the windows take, as it registers them; start-up, then
    /// the first-run setup (VAT registered at 15%, this financial year's periods), one supplier and the given products.
    /// </summary>
    private async Task StartAsync(params ProductEntity[] products)
    {
        await TempBooksFile.RunStartupAsync(_books.Services(typeof(AuditRecorder), typeof(EnsurePostingAllowedInCurrentFinancialPeriod),
            typeof(GetStockValuationReport), typeof(AddStockMovement), typeof(IssueStockToExpenseAccount), typeof(PostGrvJournalEntry), typeof(CreateGrv),
            typeof(SearchSerialNumbers), typeof(GetSerialMovements)));

        // All setup runs in a single scope and is saved by one SaveChangesAsync. The int returned
        // only fits Run's signature.
        await Run<IServiceProvider, int>(async sp =>
        {
            // Only the company name, VAT registration and the 15% rate are supplied.
            await sp.GetRequiredService<ICompanySettingsRepository>().UpsertAsync(new SaveCompanySettingsDto(
                "ACME TRADING", null, null, true, 15m, "DEFAULT", null, null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null));
            await TempBooksFile.ThisYearsPeriodsAsync(sp);
            var db = sp.GetRequiredService<RetailErpDbContext>();
            db.Suppliers.Add(new SupplierEntity { Id = Guid.NewGuid(), SupplierCode = "SUP001", DisplayName = "TOOL WHOLESALERS", IsActive = true, CreatedUtc = DateTime.UtcNow });
            db.Products.AddRange(products);
            return await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        });
    }

    /// <summary>Resolves <typeparamref name="TService"/> in a scope of its own, as each window action does.</summary>
    private Task<T> Run<TService, T>(Func<TService, Task<T>> action) where TService : notnull => _books.Run(action);

    /// <summary>
    /// Single() expects exactly one stock row for the product and throws otherwise.
    /// </summary>
    private Task<decimal> StockAsync(Guid productId) =>
        Run<IInventoryRepository, decimal>(async r => (await r.GetStockForProductAsync(productId)).Single().QuantityOnHand);

    // As StockAdjustmentsWindow posts them.
    private Task<int> AdjustAsync(Guid productId, decimal delta, string reason) => Run<AddStockMovement, int>(async u =>
    {
        await u.ExecuteAsync(new StockMovementDto(Guid.NewGuid(), productId, delta, DateTime.UtcNow, reason, "ADJ-1") { CreatedBy = "ADMIN" });
        // The value is unused and only gives Run a result type.
        return 0;
    });

    [Fact]
    public async Task StockValuationValuesEachItemAtItsCostExVat()
    {
        // B-INCL has no ex-VAT cost, so its unit cost comes from 115 / 1.15 = 100 at the 15% rate.
        // C-NONE holds no stock and is worth 0.
        await StartAsync(Product("B-INCL", null, 115m, 2m), Product("A-EX", 100m, 115m, 3m), Product("C-NONE", 50m, null, 0m));

        var report = await Run<GetStockValuationReport, GetStockValuationReport.Result>(u => u.ExecuteAsync());

        // Rows come back by SKU, and 3 × 100 + 2 × 100 + 0 = 500.
        Assert.Equal([("A-EX", 3m, 100m, 300m), ("B-INCL", 2m, 100m, 200m), ("C-NONE", 0m, 50m, 0m)],
            report.Rows.Select(r => (r.Sku, r.StockOnHand, r.UnitCost, r.TotalValue)));
        Assert.Equal(500m, report.TotalStockValue);
    }

    [Fact]
    public async Task StockAdjustmentsMoveStockOnHandAndRefuseStockBelowZero()
    {
        var product = Product("HAM01", 100m, 115m, 10m);
        await StartAsync(product);

        Task<int> Adjust(decimal delta, string reason) => AdjustAsync(product.Id, delta, reason);
        // 10 - 3 + 2 leaves 9 on hand, and the movements are listed newest first.
        await Adjust(-3m, "Damaged / Write-Off");
        await Adjust(2m, "Found Stock");

        Assert.Equal(9m, await StockAsync(product.Id));
        var movements = await Run<IInventoryRepository, IReadOnlyList<StockMovementDto>>(r => r.GetStockMovementsAsync(product.Id));
        Assert.Equal([(2m, "Found Stock"), (-3m, "Damaged / Write-Off")], movements.Select(m => (m.QuantityDelta, m.Reason)));

        // Taking 20 from 9 is refused with an "Insufficient stock" message, and stock stays at 9.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Adjust(-20m, "Theft / Shrinkage"));
        Assert.Contains("Insufficient stock", refused.Message);
        Assert.Equal(9m, await StockAsync(product.Id));
    }

    [Fact]
    public async Task StockCorrectionsListStockAdjustmentsUnderOpeningOrAdjust()
    {
        var product = Product("HAM01", 100m, 115m, 0m);
        await StartAsync(product);
        // "Opening Stock Entry" lands as OPENING and every other reason here as ADJUST. Order
        // sorts the pairs, so save order doesn't matter.
        await AdjustAsync(product.Id, 20m, "Opening Stock Entry");
        await AdjustAsync(product.Id, -2m, "Damaged / Write-Off");
        await AdjustAsync(product.Id, 1m, "Found Stock");

        // As StockMovementsView loads the rows its Opening and Adjust filters pick from.
        var rows = (await Run<GetStockMovementReportQuery, GetStockMovementReportQuery.Result>(q => q.ExecuteAsync())).Rows;

        Assert.Equal([("ADJUST", "Damaged / Write-Off"), ("ADJUST", "Found Stock"), ("OPENING", "Opening Stock Entry")],
            rows.Select(r => (r.MovementType, r.Notes)).Order());
    }

    [Fact]
    public async Task IssueToExpenseAccountTakesStockOutAtCostAndPostsItsJournal()
    {
        var product = Product("PAPER", 40m, 46m, 5m);
        await StartAsync(product);
        // The first expense account ItemTransfersWindow lists.
        var expense = await Run<RetailErpDbContext, AccountEntity>(db => db.Accounts.AsNoTracking()
            .Where(a => a.IsActive && a.AllowPosting && a.AccountType == AccountType.Expense).OrderBy(a => a.Code).FirstAsync());

        var result = await Run<IssueStockToExpenseAccount, IssueStockToExpenseResult>(u => u.ExecuteAsync(
            new IssueStockToExpenseRequest(product.Id, 2m, expense.Id, CompanyGlCodes.DefaultInventory, "OFFICE USE", "ADMIN")));

        // The unit cost is the ex-VAT 40, not 46, so 2 × 40 = 80, and stock drops from 5 to 3.
        Assert.Equal((80m, 40m, expense.Code), (result.AmountPosted, result.UnitCostUsed, result.ExpenseAccountCode));
        Assert.Equal(3m, await StockAsync(product.Id));
        // Lines are joined to account codes and sorted by debit descending, so the expense debit
        // comes before the inventory credit.
        var lines = await Run<RetailErpDbContext, (string, decimal, decimal)[]>(async db =>
            (await db.JournalEntries.AsNoTracking().Include(j => j.Lines).SingleAsync(j => j.Id == result.JournalEntryId)).Lines
            .Join(db.Accounts.AsNoTracking(), l => l.AccountId, a => a.Id, (l, a) => (a.Code, l.Debit, l.Credit)).OrderByDescending(l => l.Debit).ToArray());
        Assert.Equal([(expense.Code, 80m, 0m), (CompanyGlCodes.DefaultInventory, 0m, 80m)], lines);
    }

    [Fact]
    public async Task SerialsCapturedOnGrvAreFoundByEnquiryWithTheirMovement()
    {
        var product = Product("SER01", 100m, 115m, 0m, serials: true);
        await StartAsync(product);
        var supplierId = await Run<RetailErpDbContext, Guid>(db => db.Suppliers.Select(s => s.Id).SingleAsync());

        // As ReceivePurchaseOrderDialog passes SerialCaptureDialog's serials: one standard-rated line of 2 x 115.00.
        Task<Guid> Receive(string reference, params string[] serials) => Run<CreateGrv, Guid>(u => u.ExecuteAsync(
            supplierId, DateTime.UtcNow, reference, [new CreateGrv.Line(product.Id, 2m, 100m, 15m, 115m, 230m, serials)]));
        // " sn-001" and "sn-002" are stored trimmed and upper-cased, as the expected SN-001 and
        // SN-002 show.
        var grvId = await Receive("GRV0001", " sn-001", "sn-002");

        Assert.Equal(2m, await StockAsync(product.Id));
        // As SerialEnquiryWindow searches and lists a selected serial's movements.
        Task<IReadOnlyList<RetailERP.Application.Dtos.SerialNumbers.SerialNumberDto>> Search(string? serial, string? sku, string? status) =>
            Run<SearchSerialNumbers, IReadOnlyList<RetailERP.Application.Dtos.SerialNumbers.SerialNumberDto>>(u => u.ExecuteAsync(serial, sku, status));
        // The partial, lower-case "sn-00" finds both serials.
        var found = await Search("sn-00", null, null);
        Assert.Equal([("SN-001", "SER01", "IN_STOCK", (Guid?)grvId), ("SN-002", "SER01", "IN_STOCK", grvId)],
            found.Select(s => (s.SerialNumber, s.Sku, s.Status, s.GrvHeaderId)).OrderBy(s => s.SerialNumber));
        // The SKU and status filters also ignore case.
        Assert.Equal(2, (await Search(null, "ser01", "In_Stock")).Count);
        // No serial has been sold yet.
        Assert.Empty(await Search(null, null, "SOLD"));

        var movement = Assert.Single(await Run<GetSerialMovements, IReadOnlyList<RetailERP.Application.Dtos.SerialNumbers.SerialMovementDto>>(
            u => u.ExecuteAsync(found[0].Id)));
        // The GRV receipt is the serial's only movement, with no previous status, IN_STOCK after,
        // and the GRV id as reference.
        Assert.Equal(("GRV", null, "IN_STOCK", grvId.ToString()), (movement.MovementType, movement.PreviousStatus, movement.NewStatus, movement.ReferenceNumber));

        // One serial for two units is refused.
        Assert.Equal("Product 'SER01' requires 2 serial number(s) on this GRV line.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => Receive("GRV0002", "SN-003"))).Message);
        // "sn-001" collides with the stored SN-001, so duplicates are found after case is
        // normalised, and the whole GRV is refused.
        Assert.Equal("Serial number 'SN-001' already exists.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => Receive("GRV0003", "sn-001", "SN-004"))).Message);
        // Neither refused GRV changed stock, which stays at 2.
        Assert.Equal(2m, await StockAsync(product.Id));
    }
}
