using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Companies;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Application.UseCases.Purchasing;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Composition;

namespace RetailERP.Tests;

/// <summary>
/// GRV and SRV postings through CreateGrv (the GRV windows) and PostSrvJournalEntry (ReceiveSrvDialog), made as
/// BackOfficeCompositionRoot registers them, on a new books file: journal figures and the supplier's payables balance.
/// </summary>
[Collection("Books database")]
public sealed class PurchasingPostingTests : IDisposable
{
    private readonly TempBooksFile _books = new();

    public void Dispose() => _books.Dispose();

    [Fact]
    public async Task MixedVatGrvCarriesLineVatAndTwoLineSrvPostsBothLines()
    {
        var services = new ServiceCollection();
        typeof(BackOfficeCompositionRoot).GetMethod("RegisterPersistence", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [services]);
        services.AddTransient<AuditRecorder>().AddTransient<EnsurePostingAllowedInCurrentFinancialPeriod>().AddTransient<PostGrvJournalEntry>()
            .AddTransient<PostSrvJournalEntry>().AddTransient<CreateGrv>().AddTransient<GetSupplierAccountsPayableBalance>();
        using var provider = services.BuildServiceProvider(validateScopes: true);
        await TempBooksFile.RunStartupAsync(provider);

        using var scope = provider.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<RetailErpDbContext>();
        var supplierId = Guid.NewGuid();
        db.Suppliers.Add(new SupplierEntity { Id = supplierId, SupplierCode = "S001", DisplayName = "SUPPLIER ONE", CompanyId = CompanySession.ActiveCompanyId, CreatedUtc = DateTime.UtcNow });
        ProductEntity Product(string sku, decimal cost, bool vat) => new()
        {
            Id = Guid.NewGuid(), Sku = sku, Name = sku, Class = 1, VatApplicable = vat, CostExVat = cost, CostInclVat = vat ? cost * 1.15m : cost,
            CompanyId = CompanySession.ActiveCompanyId, CreatedUtc = DateTime.UtcNow
        };
        ProductEntity p1 = Product("P1", 100m, true), p3 = Product("P3", 250m, false);
        db.Products.AddRange(p1, p3);
        await sp.GetRequiredService<IAccountingRepository>().EnsureFinancialYearPeriodsAsync(FinancialYearCalendar.FinancialYearFor(DateTime.Today, 3), 3);
        await db.SaveChangesAsync();

        // ReceivePurchaseOrderDialog.Accept_Click: CostExVat, VatAmount (per unit), CostInclVat, LineTotal from each row.
        await sp.GetRequiredService<CreateGrv>().ExecuteAsync(supplierId, DateTime.Today, "GRV0000001",
            [new(p1.Id, 1m, 100m, 15m, 115m, 115m), new(p3.Id, 1m, 250m, 0m, 250m, 250m)], DateTime.Today.AddDays(30));

        // ReceiveSrvDialog.BtnAccept_Click: one posting per line of the voucher.
        var postSrv = sp.GetRequiredService<PostSrvJournalEntry>();
        (string Account, decimal Excl, decimal Tax)[] srvLines = [("6100", 200m, 30m), ("6300", 100m, 15m)];
        foreach (var l in srvLines)
            await postSrv.ExecuteAsync("S002", "SRV0000001", "INV77", l.Excl, l.Tax, DateTime.UtcNow, l.Account,
                CompanyGlCodes.DefaultVatInput, CompanyGlCodes.DefaultAccountsPayable, allowDuplicatePosting: l != srvLines[0]);

        var codes = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Id, a => a.Code);
        var journals = await db.JournalEntries.AsNoTracking().Include(j => j.Lines).ToListAsync();
        decimal Sum(string referenceStart, string code, Func<JournalEntryLineEntity, decimal> side) => journals
            .Where(j => j.Reference.StartsWith(referenceStart)).SelectMany(j => j.Lines).Where(l => codes[l.AccountId] == code).Sum(side);

        Assert.Equal((350m, 15.00m, 365.00m), (Sum("GRV|SUP:S001|", "1300", l => l.Debit), Sum("GRV|SUP:S001|", "2210", l => l.Debit), Sum("GRV|SUP:S001|", "2100", l => l.Credit)));
        Assert.Equal(2, journals.Count(j => j.Reference.StartsWith("SRV|SUP:S002|SRV:SRV0000001")));
        Assert.Equal((200m, 100m, 45m, 345m), (Sum("SRV|", "6100", l => l.Debit), Sum("SRV|", "6300", l => l.Debit), Sum("SRV|", "2210", l => l.Debit), Sum("SRV|", "2100", l => l.Credit)));

        var balance = sp.GetRequiredService<GetSupplierAccountsPayableBalance>();
        Assert.Equal((365.00m, 345.00m), (await balance.ExecuteAsync("S001"), await balance.ExecuteAsync("S002")));
    }
}
