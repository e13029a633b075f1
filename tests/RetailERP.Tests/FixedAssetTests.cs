/*
 * Integration checks of the fixed asset use cases against a temporary books file. Each check calls
 * StartAsync first. It registers persistence with the listed use cases, runs start-up, saves this
 * year's financial periods and adds four fixed asset accounts. It then caches every account id by
 * code in _accounts, which RegisterAsync and the disposal requests read. Outcomes are compared
 * through JournalAsync and through the register query's rows, which come in asset number order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.FixedAssets;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Application.UseCases.FixedAssets;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Tests;

/// <summary>
/// Fixed asset register, edit, depreciation run and disposal through the use cases FixedAssetEditDialog,
/// DepreciationRunWindow, DisposeFixedAssetDialog and FixedAssetsWindow take from the composition root.
/// </summary>
[Collection("Books database")]
public sealed class FixedAssetTests : IDisposable
{
    private readonly TempBooksFile _books = new();
    private Dictionary<string, Guid> _accounts = null!;

    public void Dispose() => _books.Dispose();

    private T Get<T>() where T : notnull => _books.Get<T>();

    private async Task StartAsync()
    {
        var services = _books.Services(typeof(AuditRecorder), typeof(EnsurePostingAllowedInCurrentFinancialPeriod), typeof(CreateAccountUseCase),
            typeof(RegisterFixedAsset), typeof(UpdateFixedAsset), typeof(RunFixedAssetDepreciation), typeof(DisposeFixedAsset), typeof(GetFixedAssetRegister));
        await TempBooksFile.RunStartupAsync(services);

        using (var scope = services.CreateScope())
        {
            // Periods for the current year are saved before anything posts, because every journal
            // here is dated Today.
            await TempBooksFile.ThisYearsPeriodsAsync(scope.ServiceProvider);
            await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        }

        // The default chart has no fixed asset accounts: added as the Chart of Accounts window adds them.
        foreach (var (code, name, type) in new[] { ("1510", "Furniture & Fittings", AccountType.Asset),
                     ("1590", "Accumulated Depreciation", AccountType.Asset), ("6505", "Gain/Loss on Disposal", AccountType.Expense),
                     ("6510", "Depreciation", AccountType.Expense) })
            await Get<CreateAccountUseCase>().ExecuteAsync(new CreateAccountDto(code, name, type, NormalBalance.Debit, false, null, true, true));
        // The map is read after the four creations, so it holds those codes and also codes already
        // in the chart, such as 1110 and 3100, which RegisterAsync and disposals use.
        _accounts = await Get<RetailErpDbContext>().Accounts.ToDictionaryAsync(a => a.Code, a => a.Id);
    }

    /// <summary>
    /// This is local midnight converted to UTC. The expected depreciation journal number is
    /// formatted from its year and month.
    /// </summary>
    private static DateTime Today => DateTime.Today.ToUniversalTime();

    // As FixedAssetEditDialog.SaveNewAsync with the Furniture category defaults and "post journal" ticked.
    private Task<RegisterFixedAssetResult> RegisterAsync(string description, decimal cost, decimal openingAccumulated = 0m, bool openingBalance = false) =>
        Get<RegisterFixedAsset>().ExecuteAsync(new RegisterFixedAssetRequest(description, FixedAssetCategory.Furniture, _accounts["1510"],
            _accounts["1590"], _accounts["6510"], Today, cost, openingAccumulated, 0m, 60, _accounts[openingBalance ? "3100" : "1110"], true, openingBalance));

    private async Task<string[]> JournalAsync(string number)
    {
        var db = Get<RetailErpDbContext>();
        var codes = await db.Accounts.ToDictionaryAsync(a => a.Id, a => a.Code);
        // SingleAsync fails when the number matches no journal or more than one. Sorting removes
        // any dependence on line order, and invariant formatting keeps '.' as the decimal
        // separator.
        return (await db.JournalEntries.Include(j => j.Lines).SingleAsync(j => j.JournalNumber == number)).Lines
            .Select(l => FormattableString.Invariant($"{codes[l.AccountId]} {l.Debit:0.00} {l.Credit:0.00}")).Order().ToArray();
    }

    private async Task<IEnumerable<(string, decimal, decimal, FixedAssetStatus)>> RegisterRowsAsync() =>
        (await Get<GetFixedAssetRegister>().ExecuteAsync()).Select(a => (a.AssetNumber, a.TotalAccumulatedDepreciation, a.NetBookValue, a.Status));

    [Fact]
    public async Task RegisteringPostsTheAcquisitionJournalAndListsTheAsset()
    {
        await StartAsync();

        // A purchase credits 1110 for the cost. A take-on with openingBalance credits 3100
        // instead.
        var bought = await RegisterAsync("Shop counter", 12000m);
        var takenOn = await RegisterAsync("Shelving", 5000m, 2000m, openingBalance: true);

        Assert.Equal(["1110 0.00 12000.00", "1510 12000.00 0.00"], await JournalAsync(bought.JournalNumber!));
        // The 5000 cost debit is balanced by 2000 of accumulated depreciation plus 5000 - 2000 =
        // 3000 against 3100. The register also shows 3000 as net book value.
        Assert.Equal(["1510 5000.00 0.00", "1590 0.00 2000.00", "3100 0.00 3000.00"], await JournalAsync(takenOn.JournalNumber!));
        Assert.Equal([("FA-00001", 0m, 12000m, FixedAssetStatus.Active), ("FA-00002", 2000m, 3000m, FixedAssetStatus.Active)], await RegisterRowsAsync());
    }

    [Fact]
    public async Task EditChangesDetailsButNotLifeOnceDepreciationIsPosted()
    {
        await StartAsync();
        var asset = await RegisterAsync("Shop counter", 12000m);
        UpdateFixedAssetRequest Edit(int life) => new(asset.AssetId, "Front counter", FixedAssetCategory.ShopEquipment, "SN-1", "Front", null, "GRV-7", life, 0m);

        // With nothing posted yet, life may move from 60 to 48.
        var edited = await Get<UpdateFixedAsset>().ExecuteAsync(Edit(48));

        Assert.Equal(("Front counter", FixedAssetCategory.ShopEquipment, "SN-1", "Front", "GRV-7", 48),
            (edited.Description, edited.Category, edited.SerialNumber, edited.Location, edited.SupplierReference, edited.UsefulLifeMonths));
        await Get<RunFixedAssetDepreciation>().ExecuteAsync(new RunFixedAssetDepreciationRequest(Today));
        // Once a run has posted, a life change from 48 to 60 is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Get<UpdateFixedAsset>().ExecuteAsync(Edit(60)));
    }

    [Fact]
    public async Task DepreciationRunPostsOncePerPeriodAndLowersNetBookValue()
    {
        await StartAsync();
        await RegisterAsync("Shop counter", 12000m);
        var request = new RunFixedAssetDepreciationRequest(Today);

        // Preview posts nothing, since otherwise the Execute that follows would report zero lines.
        var preview = Assert.Single(await Get<RunFixedAssetDepreciation>().PreviewAsync(request));
        var run = await Get<RunFixedAssetDepreciation>().ExecuteAsync(request);

        // RegisterAsync sets a zero residual and 60 months, so 12000 / 60 = 200 a month, and net
        // book value falls to 11800.
        Assert.Equal(("FA-00001", 200m, 1, 200m), (preview.AssetNumber, preview.Amount, run.LinesPosted, run.TotalDepreciation));
        // Depreciation debits 6510 and credits 1590, under a number made of the year-month and the
        // asset number.
        Assert.Equal(["1590 0.00 200.00", "6510 200.00 0.00"], await JournalAsync($"FA-DEP-{Today:yyyyMM}-FA-00001"));
        Assert.Equal([("FA-00001", 200m, 11800m, FixedAssetStatus.Active)], await RegisterRowsAsync());
        // A second run for the same date posts nothing.
        Assert.Equal(0, (await Get<RunFixedAssetDepreciation>().ExecuteAsync(request)).LinesPosted);
    }

    [Fact]
    public async Task DisposalRemovesCostAndDepreciationAndBooksTheGainOrLoss()
    {
        await StartAsync();
        // Cost 12000 less opening 3000 gives a net book value of 9000, so proceeds of 10000 make a
        // gain of 1000.
        var sold = await RegisterAsync("Shop counter", 12000m, 3000m);
        var scrapped = await RegisterAsync("Shelving", 5000m);
        DisposeFixedAssetRequest Disposal(Guid id, decimal proceeds) => new(id, Today, proceeds, _accounts["1110"], _accounts["6505"]);

        var gain = await Get<DisposeFixedAsset>().ExecuteAsync(Disposal(sold.AssetId, 10000m));
        // Net book value 5000 against proceeds of 0 gives a loss of -5000.
        var loss = await Get<DisposeFixedAsset>().ExecuteAsync(Disposal(scrapped.AssetId, 0m));

        Assert.Equal([(9000m, 1000m), (5000m, -5000m)], new[] { (gain.NetBookValue, gain.GainOrLoss), (loss.NetBookValue, loss.GainOrLoss) });
        // The cost leaves 1510, accumulated depreciation is reversed out of 1590, cash is debited
        // and the gain is credited to 6505.
        Assert.Equal(["1110 10000.00 0.00", "1510 0.00 12000.00", "1590 3000.00 0.00", "6505 0.00 1000.00"], await JournalAsync(gain.JournalNumber));
        // With no proceeds and no accumulated depreciation, only the cost credit and the loss
        // debit appear, because zero lines are left out.
        Assert.Equal(["1510 0.00 5000.00", "6505 5000.00 0.00"], await JournalAsync(loss.JournalNumber));
        Assert.Equal([("FA-00001", FixedAssetStatus.Disposed, 10000m), ("FA-00002", FixedAssetStatus.Disposed, 0m)],
            (await Get<GetFixedAssetRegister>().ExecuteAsync()).Select(a => (a.AssetNumber, a.Status, a.DisposalProceeds)));
        // An asset that is already disposed cannot be disposed again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Get<DisposeFixedAsset>().ExecuteAsync(Disposal(sold.AssetId, 1m)));
    }
}
