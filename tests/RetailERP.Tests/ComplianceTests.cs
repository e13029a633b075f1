using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Sales;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Application.UseCases.Compliance;
using RetailERP.Application.UseCases.Purchasing;
using RetailERP.Application.UseCases.Sales;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Composition;

namespace RetailERP.Tests;

/// <summary>
/// Year-end audit export and SARS VAT workings on a books file with an accepted invoice (as InvoiceView accepts one)
/// and a GRV (as ReceivePurchaseOrderDialog saves one), the use cases made as BackOfficeCompositionRoot registers them.
/// </summary>
[Collection("Books database")]
public sealed class ComplianceTests : IDisposable
{
    private readonly TempBooksFile _books = new();
    private ServiceProvider? _services;
    private Guid _invoiceId;

    public void Dispose()
    {
        _services?.Dispose();
        _books.Dispose();
    }

    private async Task<IServiceProvider> BooksWithInvoiceAndGrvAsync()
    {
        // The root's persistence registrations (its windows need WPF) plus the use cases it registers that these take.
        var services = new ServiceCollection();
        typeof(BackOfficeCompositionRoot).GetMethod("RegisterPersistence", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [services]);
        foreach (var useCase in new[]
                 {
                     typeof(AcceptInvoice), typeof(PostSaleJournalEntry), typeof(CreateGrv), typeof(PostGrvJournalEntry), typeof(AuditRecorder),
                     typeof(GetYearEndAuditReport), typeof(ExportYearEndAuditReport), typeof(GetVat201Completion), typeof(GetVatOutputSchedule),
                     typeof(GetVatInputSchedule), typeof(RunSystemValidationCheck), typeof(GetTrialBalance), typeof(GetVatSummary),
                     typeof(GetVatReconciliationCertificate), typeof(GetAdditionalComplianceReports)
                 })
            services.AddTransient(useCase);
        _services = services.BuildServiceProvider(validateScopes: true);
        await TempBooksFile.RunStartupAsync(_services);

        using var scope = _services.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<RetailErpDbContext>();
        var (customerId, supplierId, productId) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var company = CompanySession.ActiveCompanyId;
        await sp.GetRequiredService<IAccountingRepository>().EnsureFinancialYearPeriodsAsync(FinancialYearCalendar.FinancialYearFor(DateTime.Today, 3), 3);
        db.Customers.Add(new CustomerEntity { Id = customerId, CustomerCode = "CUS001", DisplayName = "TEST CUSTOMER", IsActive = true, CompanyId = company, CreatedUtc = DateTime.UtcNow });
        db.Suppliers.Add(new SupplierEntity { Id = supplierId, SupplierCode = "SUP001", DisplayName = "TEST SUPPLIER", CompanyId = company, CreatedUtc = DateTime.UtcNow });
        db.Products.Add(new ProductEntity { Id = productId, Sku = "ITEM01", Name = "TEST ITEM", Class = 1, VatApplicable = true, CostExVat = 600m, Price = 11500m, StockQuantity = 10m, StockOnHand = 10m, CompanyId = company, CreatedUtc = DateTime.UtcNow });
        await db.SaveChangesAsync();

        // 1 x 11,500.00 incl. VAT, as InvoiceView.AcceptDocumentAsync; 2 x 690.00 incl. VAT on a GRV, as the GRV dialog.
        _invoiceId = (await sp.GetRequiredService<AcceptInvoice>().ExecuteAsync(new CreateAcceptedInvoiceDto(
            "INV00000001", customerId, DateTime.UtcNow, [new CreateSaleLineDto(productId, "ITEM01", "TEST ITEM", 1m, 11500m, 11500m, 0m)], 10000m, 1500m, 11500m))).InvoiceId;
        await sp.GetRequiredService<CreateGrv>().ExecuteAsync(
            supplierId, DateTime.UtcNow, "GRV-0001", [new CreateGrv.Line(productId, 2m, 600m, 90m, 690m, 1380m)], DateTime.UtcNow.AddDays(30));
        return _services;
    }

    [Fact]
    public async Task YearEndAuditExportKeepsFourFieldsPerRow()
    {
        var services = await BooksWithInvoiceAndGrvAsync();
        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var accounting = sp.GetRequiredService<IAccountingRepository>();
        var year = FinancialYearCalendar.FinancialYearFor(DateTime.Today, 3);
        await accounting.EnsureFinancialYearPeriodsAsync(year + 1, 3);
        await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        await accounting.SetCurrentFinancialPeriodAsync(year + 1, 1);
        await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();

        var export = await sp.GetRequiredService<ExportYearEndAuditReport>().ExecuteAsync();

        var rows = export.Content.Split(Environment.NewLine).Where(l => l.Length > 0 && char.IsDigit(l[0])).ToList();
        Assert.NotEmpty(rows);
        Assert.All(rows, r => Assert.Equal(4, r.Split(',').Length));
        Assert.Contains(rows, r => r.StartsWith("1200,") && r.EndsWith(",11500.00,0.00"));
        Assert.Contains(rows, r => r.StartsWith("4100,") && r.EndsWith(",0.00,10000.00"));
    }

    [Fact]
    public async Task VatCertificateAndCompliancePackListTheInvoiceAndGrv()
    {
        var services = await BooksWithInvoiceAndGrvAsync();
        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var (from, to) = (DateTime.Today.AddDays(-1), DateTime.Today.AddDays(2));

        // A period without postings takes the schedule's invoice fallback.
        await sp.GetRequiredService<GetVatReconciliationCertificate>().ExecuteAsync(from.AddYears(-1), to.AddYears(-1));
        var certificate = await sp.GetRequiredService<GetVatReconciliationCertificate>().ExecuteAsync(from, to);
        var pack = await sp.GetRequiredService<GetAdditionalComplianceReports>().ExecuteAsync(from, to);

        Assert.Equal((1500m, 180m, 1500m, 180m, true), (certificate.OutputTaxPerVat201, certificate.InputTaxPerVat201,
            certificate.OutputScheduleTotal, certificate.InputScheduleTotal, certificate.SchedulesMatchJournals));
        var output = Assert.Single(pack.DocumentRegister, d => d.Source == "VAT Output Schedule");
        var input = Assert.Single(pack.DocumentRegister, d => d.Source == "VAT Input Schedule");
        Assert.Contains($"SALE:{_invoiceId}", output.DocumentNumber);
        Assert.Contains("GRV-0001", input.DocumentNumber);
        Assert.Equal(1380m, input.AmountIncl);
    }
}
