/*
 * Builds a temporary books file with the registered use cases and posts one of two fixed data
 * sets. The default set is a single standard-rated invoice and a GRV. The other set holds mixed
 * and zero-rated invoices, a credit note, a two-line GRV and a two-line SRV. Each test compares
 * the audit export, VAT201 boxes, reconciliation certificate, VAT schedules, year-end statements
 * or eFiling files with figures traced by hand from those postings. Seeding runs in its own scope
 * and the returned provider is opened again in a new scope for the queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Sales;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Application.UseCases.Compliance;
using RetailERP.Application.UseCases.FixedAssets;
using RetailERP.Application.UseCases.Purchasing;
using RetailERP.Application.UseCases.Sales;
using RetailERP.Infrastructure.Accounting;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Tests;

/// <summary>
/// Year-end audit export and SARS VAT workings on a books file with an accepted invoice (as InvoiceView accepts one)
/// and a GRV (as ReceivePurchaseOrderDialog saves one), the use cases made as BackOfficeCompositionRoot registers them.
/// </summary>
[Collection("Books database")]
public sealed class ComplianceTests : IDisposable
{
    private readonly TempBooksFile _books = new();
    /// <summary>
    /// Set only on the default setup path; the certificate test looks for it in the output schedule
    /// as SALE:{id}.
    /// </summary>
    private Guid _invoiceId;

    public void Dispose() => _books.Dispose();

    /// <summary>
    /// The flag chooses the data set; the zero-rated path returns early and never posts the
    /// 11,500.00 invoice.
    /// </summary>
    private async Task<IServiceProvider> BooksWithInvoiceAndGrvAsync(bool zeroRatedSalesAndCreditNote = false)
    {
        // The root's persistence registrations plus the use cases it registers that these take.
        var services = _books.Services(typeof(AcceptInvoice), typeof(PostSaleJournalEntry), typeof(CreateGrv), typeof(PostGrvJournalEntry), typeof(AuditRecorder),
            typeof(GetYearEndAuditReport), typeof(ExportYearEndAuditReport), typeof(GetVat201Completion), typeof(GetVatOutputSchedule),
            typeof(GetVatInputSchedule), typeof(RunSystemValidationCheck), typeof(GetTrialBalance), typeof(GetVatSummary),
            typeof(GetVatReconciliationCertificate), typeof(GetAdditionalComplianceReports), typeof(GetIncomeStatement), typeof(GetBalanceSheet),
            typeof(GetFixedAssetCapitalAllowancesForYear), typeof(GetAnnualFinancialStatements), typeof(GetTaxComputationWorksheet),
            typeof(GetIrp6ProvisionalTaxEstimate), typeof(ExportVat201Csv), typeof(ExportEfilingCompliancePack), typeof(PostSrvJournalEntry));
        // Startup runs on the empty file before any entity is seeded.
        await TempBooksFile.RunStartupAsync(services);

        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<RetailErpDbContext>();
        var (customerId, supplierId, productId) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // The active company's id is read after startup and stamped on the seeded supplier and
        // products.
        var company = CompanySession.ActiveCompanyId;
        await TempBooksFile.ThisYearsPeriodsAsync(sp);
        db.Customers.Add(TempBooksFile.Customer(customerId));
        db.Suppliers.Add(new SupplierEntity { Id = supplierId, SupplierCode = "SUP001", DisplayName = "TEST SUPPLIER", CompanyId = company, CreatedUtc = DateTime.UtcNow });
        // This VAT-applicable product costs 600.00 ex VAT, so selling one unit gives a cost of
        // sale of 600.00, as the year-end test expects.
        db.Products.Add(new ProductEntity { Id = productId, Sku = "ITEM01", Name = "TEST ITEM", Class = 1, VatApplicable = true, CostExVat = 600m, Price = 11500m, StockQuantity = 10m, StockOnHand = 10m, CompanyId = company, CreatedUtc = DateTime.UtcNow });
        await db.SaveChangesAsync();
        if (zeroRatedSalesAndCreditNote)
        {
            await PostZeroRatedSalesAndCreditNoteAsync(sp, customerId, supplierId, productId);
            return services;
        }

        // 1 x 11,500.00 incl. VAT, as InvoiceView.AcceptDocumentAsync; 2 x 690.00 incl. VAT on a GRV, as the GRV dialog.
        _invoiceId = (await sp.GetRequiredService<AcceptInvoice>().ExecuteAsync(new CreateAcceptedInvoiceDto(
            "INV00000001", customerId, DateTime.UtcNow, [new CreateSaleLineDto(productId, "ITEM01", "TEST ITEM", 1m, 11500m, 11500m, 0m)], 10000m, 1500m, 11500m))).InvoiceId;
        // Two units at 600.00 excl. plus 90.00 VAT give 1,200.00 excl., 180.00 input VAT and
        // 1,380.00 incl.
        await sp.GetRequiredService<CreateGrv>().ExecuteAsync(
            supplierId, DateTime.UtcNow, "GRV-0001", [new CreateGrv.Line(productId, 2m, 600m, 90m, 690m, 1380m)], DateTime.UtcNow.AddDays(30));
        return services;
    }

    /// <summary>
    /// INV1 230.00 standard-rated; INV2 230.00 standard-rated + 100.00 zero-rated; INV3 200.00 zero-rated; INV4 three lines of
    /// 10.00 standard-rated (VAT 1.30 each); INV5 99.99 standard-rated (VAT 13.04) + 10.00 zero-rated (incl. VAT, as
    /// InvoiceView, which rounds VAT line by line); CN-000001 115.00 (VAT 15.00) against INV1, as CustomerCreditNoteWindow posts it; a GRV of 600.00 + 1,000.00
    /// ex VAT (VAT 90.00 + 150.00) and a two-line SRV of 400.00 + 60.00 and 100.00 + 15.00, as ReceiveSrvDialog posts it.
    /// </summary>
    private static async Task PostZeroRatedSalesAndCreditNoteAsync(IServiceProvider sp, Guid customerId, Guid supplierId, Guid productId)
    {
        var db = sp.GetRequiredService<RetailErpDbContext>();
        var zeroRatedId = Guid.NewGuid();
        db.Products.Add(new ProductEntity { Id = zeroRatedId, Sku = "ZERO01", Name = "ZERO-RATED ITEM", Class = 1, VatApplicable = false, CostExVat = 50m, Price = 100m, StockQuantity = 10m, StockOnHand = 10m, CompanyId = CompanySession.ActiveCompanyId, CreatedUtc = DateTime.UtcNow });
        await db.SaveChangesAsync();
        // The SKU follows the product id, and the line total is qty × incl. For example, INV3 is 2
        // × 100.00 = 200.00.
        CreateSaleLineDto Line(Guid id, decimal qty, decimal incl) => new(id, id == productId ? "ITEM01" : "ZERO01", "ITEM", qty, incl, qty * incl);
        var accept = sp.GetRequiredService<AcceptInvoice>();
        // INV1 is kept so the credit note can reference it.
        var inv1 = await accept.ExecuteAsync(new("INV00000001", customerId, DateTime.UtcNow, [Line(productId, 1m, 230m)], 200m, 30m, 230m));
        await accept.ExecuteAsync(new("INV00000002", customerId, DateTime.UtcNow, [Line(productId, 1m, 230m), Line(zeroRatedId, 1m, 100m)], 300m, 30m, 330m));
        await accept.ExecuteAsync(new("INV00000003", customerId, DateTime.UtcNow, [Line(zeroRatedId, 2m, 100m)], 200m, 0m, 200m));
        // Each 10.00 line carries VAT of 10 × 15/115 = 1.304, rounded to 1.30, so the three lines
        // total 3.90 VAT and 26.10 excl.
        await accept.ExecuteAsync(new("INV00000004", customerId, DateTime.UtcNow, [Line(productId, 1m, 10m), Line(productId, 1m, 10m), Line(productId, 1m, 10m)], 26.10m, 3.90m, 30m));
        // 99.99 × 15/115 = 13.042 rounds to 13.04 VAT, giving 86.95 excl. on the standard line
        // plus 10.00 zero-rated, or 96.95 in all.
        await accept.ExecuteAsync(new("INV00000005", customerId, DateTime.UtcNow, [Line(productId, 1m, 99.99m), Line(zeroRatedId, 1m, 10m)], 96.95m, 13.04m, 109.99m));
        // One unit at 100.00 with a 0.15 rate gives 115.00 incl. and 15.00 VAT against INV1.
        await new PostCustomerCreditNoteHandler(db).HandleAsync(new PostCustomerCreditNoteCommand
        {
            CustomerId = customerId, OriginalInvoiceId = inv1.InvoiceId, Reason = "Returned", CreditNoteDate = DateTime.Today,
            Lines = [new CreditNoteLineRequest { ProductId = productId, Description = "ITEM", Quantity = 1m, UnitPrice = 100m, VatRate = 0.15m }]
        });
        // 600.00 + 2 × 500.00 = 1,600.00 excl. with 90.00 + 150.00 = 240.00 input VAT.
        await sp.GetRequiredService<CreateGrv>().ExecuteAsync(supplierId, DateTime.UtcNow, "GRV-0001",
            [new CreateGrv.Line(productId, 1m, 600m, 90m, 690m, 690m), new CreateGrv.Line(productId, 2m, 500m, 75m, 575m, 1150m)], DateTime.UtcNow.AddDays(30));
        // Both lines share the SRV-0001 and INV77 references; only the 6300 line is posted with
        // allowDuplicatePosting set. The two lines add 75.00 input VAT, bringing total input VAT
        // to 315.00.
        foreach (var (account, excl, tax) in new[] { ("6100", 400m, 60m), ("6300", 100m, 15m) })
            await sp.GetRequiredService<PostSrvJournalEntry>().ExecuteAsync("SUP001", "SRV-0001", "INV77", excl, tax, DateTime.UtcNow, account,
                CompanyGlCodes.DefaultVatInput, CompanyGlCodes.DefaultAccountsPayable, allowDuplicatePosting: account != "6100");
    }

    [Fact]
    public async Task YearEndAuditExportKeepsFourFieldsPerRow()
    {
        var services = await BooksWithInvoiceAndGrvAsync();
        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var accounting = sp.GetRequiredService<IAccountingRepository>();
        // The year is computed with 3 as the month argument, as in the year-end test below.
        var year = FinancialYearCalendar.FinancialYearFor(DateTime.Today, 3);
        // Next year's periods are created and the current period is moved to period 1 of that year
        // before the export runs.
        await accounting.EnsureFinancialYearPeriodsAsync(year + 1, 3);
        await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        await accounting.SetCurrentFinancialPeriodAsync(year + 1, 1);
        await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        // An account renamed with a comma in its name.
        var db = sp.GetRequiredService<RetailErpDbContext>();
        (await db.Accounts.SingleAsync(a => a.Code == "6300")).Name = "Rates, Taxes";
        await db.SaveChangesAsync();

        var export = await sp.GetRequiredService<ExportYearEndAuditReport>().ExecuteAsync();

        // Only lines that start with a digit are account rows; headings and totals are dropped.
        var rows = export.Content.Split(Environment.NewLine).Where(l => l.Length > 0 && char.IsDigit(l[0])).ToList();
        Assert.NotEmpty(rows);
        // Each row is an account code, a quoted name, then two decimals. Because the name is
        // quoted, a comma inside it does not add a field.
        Assert.All(rows, r => Assert.Matches("^[0-9]+,\"[^\"]+\",[0-9.]+,[0-9.]+$", r));
        Assert.Contains("6300,\"Rates, Taxes\",0.00,0.00", rows);
        // 1200 carries the 11,500.00 invoice debit, and 4100 carries the 10,000.00 ex-VAT credit.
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
        // The range runs from yesterday to two days ahead, so it includes both postings made
        // today.
        var certificate = await sp.GetRequiredService<GetVatReconciliationCertificate>().ExecuteAsync(from, to);
        var pack = await sp.GetRequiredService<GetAdditionalComplianceReports>().ExecuteAsync(from, to);

        // Output tax is the invoice's 1,500.00, and input tax is the GRV's 2 × 90.00 = 180.00.
        Assert.Equal((1500m, 180m, 1500m, 180m, true), (certificate.OutputTaxPerVat201, certificate.InputTaxPerVat201,
            certificate.OutputScheduleTotal, certificate.InputScheduleTotal, certificate.SchedulesMatchJournals));
        var output = Assert.Single(pack.DocumentRegister, d => d.Source == "VAT Output Schedule");
        var input = Assert.Single(pack.DocumentRegister, d => d.Source == "VAT Input Schedule");
        Assert.Contains($"SALE:{_invoiceId}", output.DocumentNumber);
        Assert.Contains("GRV-0001", input.DocumentNumber);
        // 1,380.00 is the GRV's incl. total, 2 × 690.00.
        Assert.Equal(1380m, input.AmountIncl);
    }

    [Fact]
    public async Task Vat201BoxesTakeTheInvoiceGrvAndAdjustments()
    {
        var services = await BooksWithInvoiceAndGrvAsync();
        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var (from, to) = (DateTime.Today.AddDays(-1), DateTime.Today.AddDays(2));

        // Load with 20.00 in the adjustments box, as SarsComplianceWindow.BtnLoadVat_Click.
        var vat = await sp.GetRequiredService<GetVat201Completion>().ExecuteAsync(from, to, 20m);
        // Box 7 is 180.00 input plus the 20.00 adjustment, giving 200.00.
        Assert.Equal((11500m, 0m, 0m, 1500m, 180m, 20m, 200m), (vat.Box1StandardRatedSuppliesIncl, vat.Box2ZeroRatedSupplies,
            vat.Box3ExemptSupplies, vat.Box4TotalOutputTax, vat.Box5InputTaxCreditable, vat.Box6Adjustments, vat.Box7TotalInputTax));
        // With box 14 at 200.00, box 15 is 1,500.00 − 200.00 = 1,300.00.
        Assert.Equal((0m, 180m, 20m, 0m, 200m, 1300m, true), (vat.Box8CapitalGoodsInput, vat.Box9OtherGoodsInput, vat.Box10AdjustmentsToInputTax,
            vat.Box11ImportedServices, vat.Box14TotalInputTaxForPeriod, vat.Box15NetVatPayableOrRefund, vat.ReconciledToControlAccounts));

        // Input VAT on a line matching the company's capital-goods keywords moves from box 9 to box 8.
        var db = sp.GetRequiredService<RetailErpDbContext>();
        (await db.CompanySettings.SingleAsync()).VatCapitalGoodsKeywords = "payable";
        await db.SaveChangesAsync();
        // This call passes no adjustment, so box 14 is only the 180.00 now in box 8, and box 15
        // becomes 1,500.00 − 180.00 = 1,320.00.
        vat = await sp.GetRequiredService<GetVat201Completion>().ExecuteAsync(from, to);
        Assert.Equal((180m, 0m, 180m, 1320m), (vat.Box8CapitalGoodsInput, vat.Box9OtherGoodsInput, vat.Box14TotalInputTaxForPeriod, vat.Box15NetVatPayableOrRefund));
    }

    [Fact]
    public async Task Vat201CertificateAndEfilingPackSplitZeroRatedSalesAndDeductTheCreditNote()
    {
        var services = await BooksWithInvoiceAndGrvAsync(zeroRatedSalesAndCreditNote: true);
        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var (from, to) = (DateTime.Today.AddDays(-1), DateTime.Today.AddDays(2));
        // The pack is written to a SARS folder beside the SQLite books file.
        var folder = Path.Combine(Path.GetDirectoryName(sp.GetRequiredService<RetailErpDbContext>().Database.GetDbConnection().DataSource)!, "SARS");

        var vat = await sp.GetRequiredService<GetVat201Completion>().ExecuteAsync(from, to);
        var certificate = await sp.GetRequiredService<GetVatReconciliationCertificate>().ExecuteAsync(from, to);
        // The first file written is the VAT201, as the file-order assertion in the eFiling test
        // shows.
        var vat201 = File.ReadAllLines((await sp.GetRequiredService<ExportEfilingCompliancePack>().ExecuteAsync(folder, from, to)).FilesWritten[0]);

        // Box 1 is INV1, INV2, INV4 and INV5 at 230.00 + 230.00 + 30.00 + 99.99 = 589.99, less the
        // 115.00 credit note, giving 474.99. Box 2 is 100.00 + 200.00 + 10.00 = 310.00. Box 4 is
        // 30.00 + 30.00 + 3.90 + 13.04 − 15.00 = 61.94. Input is 240.00 from the GRV plus 75.00
        // from the SRV, 315.00, so box 15 is 61.94 − 315.00 = −253.06.
        Assert.Equal((474.99m, 310m, 61.94m, 315m, 315m, -253.06m, true), (vat.Box1StandardRatedSuppliesIncl, vat.Box2ZeroRatedSupplies, vat.Box4TotalOutputTax,
            vat.Box5InputTaxCreditable, vat.Box14TotalInputTaxForPeriod, vat.Box15NetVatPayableOrRefund, vat.ReconciledToControlAccounts));
        Assert.Equal((61.94m, 315m, -253.06m, 61.94m, 315m, 61.94m, 315m, true), (certificate.OutputTaxPerVat201, certificate.InputTaxPerVat201, certificate.NetVatPerVat201,
            certificate.OutputTaxPerTrialBalance, certificate.InputTaxPerTrialBalance, certificate.OutputScheduleTotal, certificate.InputScheduleTotal, certificate.SchedulesMatchJournals));
        // Subset only requires these lines to appear among the file's lines, whatever other lines
        // it holds.
        Assert.Subset(vat201.ToHashSet(), new HashSet<string> { "Box 1 - Standard rated supplies (incl VAT),474.99", "Box 2 - Zero rated supplies,310.00",
            "Box 4 - Total output tax,61.94", "Box 14 - Total input tax for period,315.00", "Box 15 - Net VAT payable/(refund),-253.06", "Reconciled,True" });
    }

    [Fact]
    public async Task VatInputScheduleCountsAZeroRatedDebitNote()
    {
        var services = await BooksWithInvoiceAndGrvAsync();
        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var db = sp.GetRequiredService<RetailErpDbContext>();
        // Maps account codes to ids so the debit note's lines can be built by code.
        var ids = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Code, a => a.Id);

        // DebitNoteWindow.BtnPost_Click: DN-02 of 250.00 without VAT, Dr payables and Cr cost of sales.
        db.JournalEntries.Add(new JournalEntryEntity
        {
            Id = Guid.NewGuid(), EntryDateUtc = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc), JournalNumber = "DN-DN-02",
            Reference = "DN|SUP:SUP001|REF:DN-02", Memo = "DEBITNOTE|TEST SUPPLIER|Returned", TotalDebit = 250m, TotalCredit = 250m,
            Lines = [new() { Id = Guid.NewGuid(), AccountId = ids["2100"], Debit = 250m, TaxAmount = 0m }, new() { Id = Guid.NewGuid(), AccountId = ids["5100"], Credit = 250m }]
        });
        // The entry balances at 250.00 each side, with 2100 debited and 5100 credited, and no VAT
        // on the payables line.
        await db.SaveChangesAsync();

        var schedule = await sp.GetRequiredService<GetVatInputSchedule>().ExecuteAsync(DateTime.Today.AddDays(-1), DateTime.Today.AddDays(2));

        // 1,200.00 from the GRV less 250.00 from the debit note gives 950.00 excl.; VAT stays at
        // the GRV's 180.00.
        Assert.Equal((950m, 180m), (schedule.Sum(l => l.AmountExcl), schedule.Sum(l => l.VatAmount)));
        Assert.Contains(schedule, l => l.DocumentNumber == "DN|SUP:SUP001|REF:DN-02" && l.AmountExcl == -250m);
    }

    [Fact]
    public async Task YearEndPackShowsStatementsTaxAndIrp6()
    {
        var services = await BooksWithInvoiceAndGrvAsync();
        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var year = FinancialYearCalendar.FinancialYearFor(DateTime.Today, 3);

        // As SarsComplianceWindow.BtnLoadYearEnd_Click.
        var afs = await sp.GetRequiredService<GetAnnualFinancialStatements>().ExecuteAsync(year);
        var tax = await sp.GetRequiredService<GetTaxComputationWorksheet>().ExecuteAsync(year, 0m);
        var irp6 = await sp.GetRequiredService<GetIrp6ProvisionalTaxEstimate>().ExecuteAsync(year);

        // Revenue of 10,000.00 less the 600.00 cost of sale leaves 9,400.00. The totals match
        // 11,500.00 receivable plus 1,200.00 received less 600.00 sold, giving 12,100.00 of
        // assets. They also match 1,380.00 payable plus 1,500.00 output VAT less 180.00 input VAT,
        // giving 2,700.00 of liabilities. Equity is the difference, 9,400.00.
        Assert.Equal((10000m, 600m, 9400m, 12100m, 2700m, 9400m), (afs.TotalRevenue, afs.TotalExpenses, afs.NetProfitOrLoss,
            afs.TotalAssets, afs.TotalLiabilities, afs.TotalEquity));
        // At 27%, 9,400.00 of taxable income gives 2,538.00 of tax.
        Assert.Equal((9400m, 0m, 27m, 2538m), (tax.EstimatedTaxableIncome, tax.CapitalAllowances, tax.CompanyTaxRatePercent, tax.EstimatedIncomeTaxPayable));
        // The two provisional estimates split 2,538.00 evenly, 1,269.00 each.
        Assert.Equal((1269m, 1269m), (irp6.FirstPeriodEstimate, irp6.SecondPeriodEstimate));
    }

    [Fact]
    public async Task EfilingPackWritesVat201ScheduleAndReadme()
    {
        var services = await BooksWithInvoiceAndGrvAsync();
        using var scope = services.CreateScope();
        var sp = scope.ServiceProvider;
        var (from, to) = (DateTime.Today.AddDays(-1), DateTime.Today.AddDays(2));
        var folder = Path.Combine(Path.GetDirectoryName(sp.GetRequiredService<RetailErpDbContext>().Database.GetDbConnection().DataSource)!, "SARS");

        var pack = await sp.GetRequiredService<ExportEfilingCompliancePack>().ExecuteAsync(folder, from, to);

        // Files are checked in the order written, by the prefix before the first underscore; the
        // indexes used below rely on this order.
        Assert.Equal(["VAT201", "DWT001", "IT3b", "IT3c", "IT14SD", "DocumentRegister", "IntercompanySchedule", "README"],
            pack.FilesWritten.Select(f => Path.GetFileName(f).Split('_')[0]));
        Assert.All(pack.FilesWritten, f => Assert.True(File.Exists(f)));
        var vat201 = File.ReadAllLines(pack.FilesWritten[0]);
        Assert.Contains("Box 4 - Total output tax,1500.00", vat201);
        // With no adjustment and 180.00 of input tax, box 15 is 1,500.00 − 180.00 = 1,320.00.
        Assert.Contains("Box 15 - Net VAT payable/(refund),1320.00", vat201);
        var register = File.ReadAllLines(pack.FilesWritten[5]);
        // The register's sixth file lists the GRV at 1,200.00 excl., 180.00 VAT and 1,380.00 incl.
        Assert.Contains(register, l => l.Contains("GRV-0001") && l.Contains(",1200.00,180.00,1380.00,VAT Input Schedule"));
        Assert.Contains("Upload these files manually via SARS eFiling.", File.ReadAllText(pack.FilesWritten[7]));
    }
}
