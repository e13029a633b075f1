using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Sales;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Application.UseCases.Purchasing;
using RetailERP.Application.UseCases.Sales;
using RetailERP.Infrastructure.Accounting;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Queries;
using RetailERP.Presentation.BackOffice.Composition;

namespace RetailERP.Tests;

/// <summary>
/// Reports read back what the use cases posted, on a books file whose financial year starts in March.
/// </summary>
[Collection("Books database")]
public sealed class ReportTests : IDisposable
{
    private static readonly DateTime Today = DateTime.Today;
    private static readonly int Fy = FinancialYearCalendar.FinancialYearFor(Today, 3);
    private readonly TempBooksFile _books = new();
    private readonly ServiceProvider _services;
    private readonly Guid _customerId = Guid.NewGuid(), _supplierId = Guid.NewGuid(), _productId = Guid.NewGuid();

    public ReportTests()
    {
        // The root's persistence registrations as it makes them (its windows need WPF), plus the use cases used here.
        var registrations = new ServiceCollection();
        typeof(BackOfficeCompositionRoot).GetMethod("RegisterPersistence", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [registrations]);
        registrations.AddTransient<AuditRecorder>().AddTransient<EnsurePostingAllowedInCurrentFinancialPeriod>()
            .AddTransient<PostSaleJournalEntry>().AddTransient<AcceptInvoice>().AddTransient<PostGrvJournalEntry>().AddTransient<CreateGrv>()
            .AddTransient<PostCustomerReceiptJournalEntry>().AddTransient<PostSupplierPaymentJournalEntry>()
            .AddTransient<GetCashBankBalances>().AddTransient<GetVatSummary>().AddTransient<GetIncomeStatement>();
        _services = registrations.BuildServiceProvider(validateScopes: true);
    }

    public void Dispose()
    {
        _services.Dispose();
        _books.Dispose();
    }

    private async Task<T> InScope<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = _services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    private async Task SetUpAsync()
    {
        await TempBooksFile.RunStartupAsync(_services);
        await InScope(async sp =>
        {
            var accounting = sp.GetRequiredService<IAccountingRepository>();
            await accounting.EnsureFinancialYearPeriodsAsync(Fy, 3); // the first year made holds today's period as current
            await accounting.EnsureFinancialYearPeriodsAsync(Fy - 1, 3);
            var db = sp.GetRequiredService<RetailErpDbContext>();
            var companyId = CompanySession.ActiveCompanyId;
            db.Customers.Add(new CustomerEntity { Id = _customerId, CustomerCode = "CUS001", DisplayName = "TEST CUSTOMER", IsActive = true, CompanyId = companyId, CreatedUtc = DateTime.UtcNow });
            db.Suppliers.Add(new SupplierEntity { Id = _supplierId, SupplierCode = "SUP001", DisplayName = "TEST SUPPLIER", CompanyId = companyId, CreatedUtc = DateTime.UtcNow });
            db.Products.Add(new ProductEntity
            {
                Id = _productId, Sku = "ITEM01", Name = "TEST ITEM", Class = 1, VatApplicable = true, CostExVat = 60m, Price = 115m,
                StockQuantity = 100m, StockOnHand = 100m, CompanyId = companyId, CreatedUtc = DateTime.UtcNow
            });
            return await db.SaveChangesAsync();
        });
    }

    // As InvoiceView accepts an invoice: one unit at excl + 15% VAT.
    private Task<AcceptInvoice.Result> Invoice(string number, DateTime date, decimal excl) => InScope(sp => sp.GetRequiredService<AcceptInvoice>().ExecuteAsync(
        new CreateAcceptedInvoiceDto(number, _customerId, date, [new CreateSaleLineDto(_productId, "ITEM01", "TEST ITEM", 1m, excl * 1.15m, excl * 1.15m)], excl, excl * 0.15m, excl * 1.15m)));

    // 10 units at 60.00 excl + 9.00 VAT = 690.00.
    private Task<Guid> Grv() => InScope(sp => sp.GetRequiredService<CreateGrv>().ExecuteAsync(
        _supplierId, Today.AddHours(9), "GRV0001", [new CreateGrv.Line(_productId, 10m, 60m, 9m, 69m, 690m)]));

    [Fact]
    public async Task CashAndBankBalancesTakeInTheWholeToDay()
    {
        await SetUpAsync();
        var grvId = await Grv();
        await InScope(sp => sp.GetRequiredService<PostCustomerReceiptJournalEntry>().ExecuteAsync(
            _customerId, "CUS001", 1100m, Today.AddHours(10), "RCT1", PaymentMethod.BANK, CompanyGlCodes.DefaultAccountsReceivable));
        await InScope(sp => sp.GetRequiredService<PostSupplierPaymentJournalEntry>().ExecuteAsync(
            new SupplierPaymentDto(_supplierId, "SUP001", Today.AddHours(11), PaymentMethod.BANK, null, "PAY1", null, 500m,
                [new SupplierPaymentAllocationDto(grvId, "GRV0001", Today, 690m, 500m, 0m)]),
            CompanyGlCodes.DefaultAccountsPayable));

        // The window's default: the current period up to today.
        var bank = (await InScope(sp => sp.GetRequiredService<GetCashBankBalances>().ExecuteAsync(null, null))).Rows.Single(r => r.AccountCode == "1110");
        Assert.Equal((0m, 1100m, 500m, 600m), (bank.OpeningBalance, bank.MoneyIn, bank.MoneyOut, bank.ClosingBalance));

        var nextDay = await InScope(sp => sp.GetRequiredService<GetCashBankBalances>().ExecuteAsync(Today.AddDays(1), Today.AddDays(1)));
        Assert.Equal(600m, nextDay.Rows.Single(r => r.AccountCode == "1110").OpeningBalance);
    }

    [Fact]
    public async Task VatSummaryChecksItsOwnDates()
    {
        await SetUpAsync();
        await Invoice("INV0001", FinancialYearCalendar.PeriodNumberFor(Today, 3) > 1 ? Today.AddMonths(-1) : Today.AddMonths(1), 200m);
        await Invoice("INV0002", Today.AddHours(10), 100m);
        await Grv();

        var period = await InScope(sp => sp.GetRequiredService<GetVatSummary>().ExecuteAsync(null, null));
        Assert.Equal((15m, 90m, -75m), (period.VatOutputNet, period.VatInputNet, period.VatNetPayable));

        var picked = await InScope(sp => sp.GetRequiredService<GetVatSummary>().ExecuteAsync(period.FromDate, Today));
        Assert.Equal((15m, 90m, -75m), (picked.VatOutputNet, picked.VatInputNet, picked.VatNetPayable));
    }

    [Fact]
    public async Task IncomeStatementTakesTheFinancialYearFromItsPeriods()
    {
        await SetUpAsync();
        await Invoice("INV0001", new DateTime(Fy, 3, 1).AddDays(-15), 200m); // February: period 12 of the year before
        await Invoice("INV0002", Today.AddHours(10), 100m);

        Assert.Equal(100m, (await InScope(sp => sp.GetRequiredService<GetIncomeStatement>().ExecuteAsync(Fy))).TotalRevenue);
        Assert.Equal(200m, (await InScope(sp => sp.GetRequiredService<GetIncomeStatement>().ExecuteAsync(Fy - 1))).TotalRevenue);
    }

    [Fact]
    public async Task PurchaseRegisterShowsLineFigures()
    {
        await SetUpAsync();
        await Grv();

        var row = Assert.Single(await InScope(sp => sp.GetRequiredService<IPurchasingRepository>().GetPurchaseRegisterAsync(null, null, null, null)));
        Assert.Equal((600m, 90m, 690m), (row.Subtotal, row.Vat, row.Total));
    }

    [Fact]
    public async Task StockMovementReportNamesGrvsAndCustomerReturns()
    {
        await SetUpAsync();
        await Grv();
        // As CustomerCreditNoteWindow posts a credit note that returns one unit to stock.
        await InScope(sp => new PostCustomerCreditNoteHandler(sp.GetRequiredService<RetailErpDbContext>()).HandleAsync(new PostCustomerCreditNoteCommand
        {
            CustomerId = _customerId, Reason = "Returned", CreditNoteDate = Today,
            Lines = [new CreditNoteLineRequest { ProductId = _productId, Description = "TEST ITEM", Quantity = 1m, UnitPrice = 100m, VatRate = 0.15m }]
        }));

        var rows = (await InScope(sp => sp.GetRequiredService<GetStockMovementReportQuery>().ExecuteAsync())).Rows;
        Assert.Equal(["GRV", "RETURN"], rows.Select(r => r.MovementType).Order().ToArray());
    }
}
