/*
 * Builds one full financial year of test ledger activity and returns the totals it posted.
 * ExecuteAsync first forces non-VAT company settings and makes sure the default chart and seven
 * expense accounts exist. It then clears any earlier seed data for the year, ensures periods for
 * that year and the next, and creates or reuses a seed customer, three suppliers and one product.
 * Next it walks periods 1 to 12 in order. Each period gets a GRV, a sale with its journal, one
 * service SRV and seven expense SRVs, and is then closed. Finally it runs year-end closing when
 * the following year's first period is open.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Customers;
using RetailERP.Application.Dtos.Products;
using RetailERP.Application.Dtos.Sales;
using RetailERP.Application.Dtos.Setup;
using RetailERP.Application.Dtos.Suppliers;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Customers;
using RetailERP.Application.UseCases.Products;
using RetailERP.Application.UseCases.Purchasing;
using RetailERP.Application.UseCases.Suppliers;

namespace RetailERP.Application.UseCases.Seeding;

/// <summary>
/// Seeds a full financial year (12 monthly periods) with sales, stock purchases, direct operating expenses,
/// period closes and year-end closing — for end-to-end GL testing.
/// </summary>
public sealed class SeedComprehensiveAnnualTestData
{
    /// <summary>
    /// A null FinancialYear makes ExecuteAsync fall back to ResolveDefaultSeedFinancialYear.
    /// </summary>
    public sealed record Options(
        int? FinancialYear = null,
        bool Force = false);

    /// <summary>
    /// Totals are the amounts the helper methods report back, summed over the twelve periods, not
    /// figures read from the ledger afterwards.
    /// </summary>
    public sealed record Result(
        int FinancialYear,
        decimal TotalSalesPosted,
        decimal TotalPurchasesPosted,
        decimal TotalOperatingExpensesPosted,
        int PeriodsClosed,
        bool YearEndClosingPosted,
        string Message);

    /// <summary>
    /// Ids and codes resolved once by EnsureMasterDataAsync and reused by every period's postings.
    /// Suppliers are referenced by id for GRVs but by code for SRVs.
    /// </summary>
    private sealed record MasterData(
        Guid CustomerId,
        Guid StockSupplierId,
        string ServiceSupplierCode,
        string OpexSupplierCode,
        Guid ProductId);

    private readonly ICompanySettingsRepository _companySettings;
    private readonly IAccountingRepository _accounting;
    private readonly IProductRepository _products;
    private readonly ISalesRepository _sales;
    private readonly CreateCustomerUseCase _createCustomer;
    private readonly CreateSupplierUseCase _createSupplier;
    private readonly CreateProductUseCase _createProduct;
    private readonly CreateGrv _createGrv;
    private readonly PostSaleJournalEntry _postSaleJournal;
    private readonly PostSrvJournalEntry _postSrv;
    private readonly CloseFinancialPeriod _closePeriod;
    private readonly GenerateYearEndClosingEntries _yearEndClosing;
    private readonly IUnitOfWork _uow;
    private readonly IAnnualSeedDataCleanup _seedCleanup;

    /// <summary>
    /// Prefix for sale invoice numbers, which take the form SEED-SALE-{year}-P{period:00}.
    /// </summary>
    private const string SeedSalePrefix = "SEED-SALE";

    /// <summary>
    /// AnnualTurnover equals the year's sales: eleven months at 66,667.00 plus a final month at
    /// 66,663.00 gives 733,337 + 66,663 = 800,000.
    /// </summary>
    private static readonly decimal AnnualTurnover = 800_000m;
    private static readonly decimal MonthlySalesStandard = 6_666_700m / 100m;
    private static readonly decimal MonthlySalesFinal = 6_666_300m / 100m;
    private const int MonthlySaleQuantity = 100;
    /// <summary>
    /// Period 1 receives 150 units and later periods receive 100, while every period sells 100.
    /// Stock is therefore on hand before each sale, and 50 units remain after period 12. At 560.00
    /// a unit, purchases total 84,000 + 11 × 56,000 = 700,000.
    /// </summary>
    private const int OpeningGrvQuantity = 150;
    /// <summary>
    /// Each unit price is its month's sales total divided by MonthlySaleQuantity: 666.67 × 100 =
    /// 66,667.00 and 666.63 × 100 = 66,663.00. Quantity times price therefore matches every sale
    /// line total.
    /// </summary>
    private static readonly decimal FinalMonthUnitPrice = 66_663m / 100m;
    private static readonly decimal UnitSellPrice = 66_667m / 100m;
    private static readonly decimal UnitCostPrice = 56_000m / 100m;

    /// <summary>
    /// These seven SRVs are posted every period: 4,500 + 5,000 + 17,500 + 2,900 + 2,000 + 2,500 +
    /// 1,500 = 35,900 a month, or 430,800 over twelve periods. Each CostAccount is one of the codes
    /// in ExpenseAccounts.
    /// </summary>
    private static readonly IReadOnlyList<(string Description, decimal Amount, string CostAccount)> MonthlyExpenses =
    [
        ("Consumables", 4_500m, "6410"),
        ("Salaries", 5_000m, "6210"),
        ("Rent", 17_500m, "6110"),
        ("Telephone / Internet", 2_900m, "6310"),
        ("Electricity", 2_000m, "6320"),
        ("Travel & Fuel", 2_500m, "6420"),
        ("Maintenance", 1_500m, "6430"),
    ];

    /// <summary>
    /// Created only when the code is absent. Each is placed under the account with code 6000 when
    /// that account exists, and is left without a parent otherwise.
    /// </summary>
    private static readonly IReadOnlyList<(string Code, string Name, string ParentCode)> ExpenseAccounts =
    [
        ("6110", "Rent Expense", "6000"),
        ("6210", "Salaries & Wages", "6000"),
        ("6310", "Telephone & Internet", "6000"),
        ("6320", "Electricity", "6000"),
        ("6410", "Consumables", "6000"),
        ("6420", "Travel & Fuel", "6000"),
        ("6430", "Maintenance", "6000"),
    ];

    /// <summary>
    /// Every dependency is required; a null argument throws ArgumentNullException naming it.
    /// </summary>
    public SeedComprehensiveAnnualTestData(
        ICompanySettingsRepository companySettings,
        IAccountingRepository accounting,
        IProductRepository products,
        ISalesRepository sales,
        CreateCustomerUseCase createCustomer,
        CreateSupplierUseCase createSupplier,
        CreateProductUseCase createProduct,
        CreateGrv createGrv,
        PostSaleJournalEntry postSaleJournal,
        PostSrvJournalEntry postSrv,
        CloseFinancialPeriod closePeriod,
        GenerateYearEndClosingEntries yearEndClosing,
        IUnitOfWork uow,
        IAnnualSeedDataCleanup seedCleanup)
    {
        _companySettings = companySettings ?? throw new ArgumentNullException(nameof(companySettings));
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _products = products ?? throw new ArgumentNullException(nameof(products));
        _sales = sales ?? throw new ArgumentNullException(nameof(sales));
        _createCustomer = createCustomer ?? throw new ArgumentNullException(nameof(createCustomer));
        _createSupplier = createSupplier ?? throw new ArgumentNullException(nameof(createSupplier));
        _createProduct = createProduct ?? throw new ArgumentNullException(nameof(createProduct));
        _createGrv = createGrv ?? throw new ArgumentNullException(nameof(createGrv));
        _postSaleJournal = postSaleJournal ?? throw new ArgumentNullException(nameof(postSaleJournal));
        _postSrv = postSrv ?? throw new ArgumentNullException(nameof(postSrv));
        _closePeriod = closePeriod ?? throw new ArgumentNullException(nameof(closePeriod));
        _yearEndClosing = yearEndClosing ?? throw new ArgumentNullException(nameof(yearEndClosing));
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        _seedCleanup = seedCleanup ?? throw new ArgumentNullException(nameof(seedCleanup));
    }

    /// <summary>
    /// Steps run strictly in sequence, with SaveChangesAsync between stages. This stores settings,
    /// accounts, cleanup and periods before later steps look them up.
    /// </summary>
    public async Task<Result> ExecuteAsync(Options? options = null, CancellationToken cancellationToken = default)
    {
        options ??= new Options();
        // With no year given, the default comes from today's date.
        var financialYear = options.FinancialYear ?? ResolveDefaultSeedFinancialYear();

        // Settings and accounts are set up before the cleanup check, so the seven expense accounts
        // exist before any SRV charges them.
        await EnsureCompanyIsNonVatAsync(cancellationToken).ConfigureAwait(false);
        await _accounting.EnsureDefaultChartOfAccountsAsync(cancellationToken).ConfigureAwait(false);
        await EnsureExpenseAccountsAsync(cancellationToken).ConfigureAwait(false);
        await _uow.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Seed data for the chosen year is removed only when some is found. The removal is saved
        // before periods are ensured and prepared again.
        if (await _seedCleanup.ExistsAsync(financialYear, cancellationToken).ConfigureAwait(false))
        {
            await _seedCleanup.ClearAsync(financialYear, cancellationToken).ConfigureAwait(false);
            await _uow.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        await _accounting.EnsureFinancialYearPeriodsAsync(financialYear, cancellationToken).ConfigureAwait(false);
        // The next year's periods are ensured too, because the year-end check after the loop looks
        // for that year's period 1 to be current and open.
        await _accounting.EnsureFinancialYearPeriodsAsync(financialYear + 1, cancellationToken).ConfigureAwait(false);
        await _uow.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        await _accounting.PrepareFinancialYearForSeedingAsync(financialYear, cancellationToken).ConfigureAwait(false);
        await _uow.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        var masterData = await EnsureMasterDataAsync(cancellationToken).ConfigureAwait(false);

        decimal totalSales = 0m;
        decimal totalPurchases = 0m;
        decimal totalOpex = 0m;
        var periodsClosed = 0;

        // Each iteration expects the current period to be exactly this year and period number. The
        // loop therefore relies on the close at its end making the next period current; otherwise
        // the next iteration throws.
        for (var periodNumber = 1; periodNumber <= 12; periodNumber++)
        {
            var current = await _accounting.GetCurrentFinancialPeriodAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("No active financial period during seeding.");

            if (current.FinancialYear != financialYear || current.PeriodNumber != periodNumber)
            {
                throw new InvalidOperationException(
                    $"Expected FY {financialYear} Period {periodNumber} but current is FY {current.FinancialYear} Period {current.PeriodNumber}.");
            }

            // All postings for a period are dated from its start date. The GRV falls on day +7,
            // the sale on +14, the service SRV on +16 and the expense SRVs on +19.
            var postingDate = current.StartDate.AddDays(14);
            // Only period 12 uses the smaller total and unit price, which brings the year to
            // exactly AnnualTurnover.
            var monthlySales = periodNumber < 12 ? MonthlySalesStandard : MonthlySalesFinal;
            var unitPrice = periodNumber < 12 ? UnitSellPrice : FinalMonthUnitPrice;
            // The larger first receipt builds opening stock; after that each receipt replaces the
            // 100 units sold.
            var purchaseQty = periodNumber == 1 ? OpeningGrvQuantity : MonthlySaleQuantity;

            // The GRV is dated a week before the sale, so the units are received before they are
            // sold in the same period.
            totalPurchases += await PostGrvAsync(
                masterData.StockSupplierId,
                masterData.ProductId,
                postingDate.AddDays(-7),
                financialYear,
                periodNumber,
                purchaseQty,
                cancellationToken).ConfigureAwait(false);

            totalSales += await PostSaleAsync(
                masterData.CustomerId,
                masterData.ProductId,
                postingDate,
                financialYear,
                periodNumber,
                monthlySales,
                unitPrice,
                cancellationToken).ConfigureAwait(false);

            // Adds a fixed 3,500 per period, making operating expenses 3,500 + 35,900 = 39,400 a
            // period and 472,800 for the year.
            totalOpex += await PostServiceSrvAsync(
                masterData.ServiceSupplierCode,
                postingDate.AddDays(2),
                financialYear,
                periodNumber,
                3_500m,
                "6202",
                cancellationToken).ConfigureAwait(false);

            totalOpex += await PostMonthlyOperatingExpensesAsync(
                masterData.OpexSupplierCode,
                postingDate.AddDays(5),
                financialYear,
                periodNumber,
                cancellationToken).ConfigureAwait(false);

            // Closing runs only after all four postings, so each period's activity is complete
            // before the next one starts.
            await _closePeriod.ExecuteAsync(cancellationToken).ConfigureAwait(false);
            periodsClosed++;
        }

        var yearEndPosted = false;
        GenerateYearEndClosingEntries.Result? yearEndResult = null;
        var afterSeeding = await _accounting.GetCurrentFinancialPeriodAsync(cancellationToken).ConfigureAwait(false);
        // Year-end closing runs only when the current period after the loop is period 1 of the
        // next year and still open. Otherwise yearEndPosted stays false and no year-end text is
        // added.
        if (afterSeeding is not null
            && afterSeeding.FinancialYear == financialYear + 1
            && afterSeeding.PeriodNumber == 1
            && !afterSeeding.IsClosed)
        {
            yearEndResult = await _yearEndClosing.ExecuteAsync(cancellationToken).ConfigureAwait(false);
            // Whether year-end counts as posted is taken from the result's
            // CanGenerateClosingEntries flag, not merely from the call returning.
            yearEndPosted = yearEndResult.CanGenerateClosingEntries;
        }

        // Amounts use the N2 format, giving two decimals with group separators, for example
        // R800,000.00 for a full year of sales.
        var message =
            $"Seeded FY {financialYear}: sales R{totalSales:N2}, purchases R{totalPurchases:N2}, " +
            $"operating expenses R{totalOpex:N2}, {periodsClosed} period closes.";

        if (yearEndPosted && yearEndResult is not null)
        {
            message += $" Year-end posted for {yearEndResult.ClosingFinancialYear} " +
                       $"(P&L net R{yearEndResult.ProfitAndLossNetMovement:N2}).";
        }

        return new Result(
            financialYear,
            totalSales,
            totalPurchases,
            totalOpex,
            periodsClosed,
            yearEndPosted,
            message);
    }

    private async Task EnsureCompanyIsNonVatAsync(CancellationToken ct)
    {
        // Existing settings are kept field by field. When no settings exist, or a field is null,
        // the fallback literal is used instead.
        var existing = await _companySettings.GetAsync(ct).ConfigureAwait(false);

        var dto = new SaveCompanySettingsDto(
            TradingName: existing?.TradingName ?? "Seed Test Company (Non-VAT)",
            CompanyRegistrationNumber: existing?.CompanyRegistrationNumber,
            VatNumber: null,
            IsVatRegistered: false,
            StandardVatRate: 0m,
            ChartTemplateKey: existing?.ChartTemplateKey ?? "DEFAULT",
            Telephone: existing?.Telephone,
            Email: existing?.Email,
            AddressLine1: existing?.AddressLine1,
            AddressLine2: existing?.AddressLine2,
            Area: existing?.Area,
            City: existing?.City,
            Province: existing?.Province,
            PostalCode: existing?.PostalCode,
            BranchName: existing?.BranchName,
            Notes: existing?.Notes,
            GlAccountsReceivable: existing?.GlAccountsReceivable ?? "1200",
            GlSalesRevenue: existing?.GlSalesRevenue ?? "4100",
            GlVatOutput: existing?.GlVatOutput ?? "2200",
            GlVatInput: existing?.GlVatInput ?? "2210",
            GlAccountsPayable: existing?.GlAccountsPayable ?? "2100",
            GlInventory: existing?.GlInventory ?? "1300",
            GlCostOfGoodsSold: existing?.GlCostOfGoodsSold ?? "5100",
            BankName: existing?.BankName,
            BankAccountNumber: existing?.BankAccountNumber,
            BankReference: existing?.BankReference,
            InvoicePaymentTerms: existing?.InvoicePaymentTerms,
            InvoiceFooterText: existing?.InvoiceFooterText,
            VatCapitalGoodsKeywords: existing?.VatCapitalGoodsKeywords,
            VatImportedServicesKeywords: existing?.VatImportedServicesKeywords,
            DwtDividendAccountCodes: existing?.DwtDividendAccountCodes,
            It3bInterestAccountCodes: existing?.It3bInterestAccountCodes,
            It3cRoyaltyAccountCodes: existing?.It3cRoyaltyAccountCodes,
            IntercompanyAccountCodes: existing?.IntercompanyAccountCodes);

        await _companySettings.UpsertAsync(dto, ct).ConfigureAwait(false);
        await _uow.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    private async Task EnsureExpenseAccountsAsync(CancellationToken ct)
    {
        foreach (var (code, name, parentCode) in ExpenseAccounts)
        {
            // An account already present with this code is left untouched, so repeated runs create
            // nothing twice.
            if (await _accounting.GetAccountByCodeAsync(code, ct).ConfigureAwait(false) is not null)
            {
                continue;
            }

            // A blank parent code, or a parent code with no matching account, results in
            // parent?.Id being null, and the account is created without a parent.
            var parent = string.IsNullOrWhiteSpace(parentCode)
                ? null
                : await _accounting.GetAccountByCodeAsync(parentCode, ct).ConfigureAwait(false);

            await _accounting.CreateAccountAsync(
                new CreateAccountDto(
                    code,
                    name,
                    RetailERP.Application.Dtos.Accounting.AccountType.Expense,
                    RetailERP.Application.Dtos.Accounting.NormalBalance.Debit,
                    false,
                    parent?.Id,
                    true,
                    true),
                ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The customer, suppliers and product are each looked up first and created only when missing,
    /// so repeated runs reuse the same records.
    /// </summary>
    private async Task<MasterData> EnsureMasterDataAsync(CancellationToken ct)
    {
        var customer = await EnsureCustomerAsync(ct).ConfigureAwait(false);
        var stockSupplier = await EnsureSupplierAsync("SEED-STOCK", "Seed Stock Supplier", ct).ConfigureAwait(false);
        var serviceSupplier = await EnsureSupplierAsync("SEED-SRV", "Seed Service Supplier", ct).ConfigureAwait(false);
        var opexSupplier = await EnsureSupplierAsync("SEED-OPEX", "Seed Operating Expenses Supplier", ct).ConfigureAwait(false);
        var product = await EnsureProductAsync(ct).ConfigureAwait(false);

        return new MasterData(
            customer.Id,
            stockSupplier.Id,
            serviceSupplier.SupplierCode,
            opexSupplier.SupplierCode,
            product.Id);
    }

    private async Task<CustomerDto> EnsureCustomerAsync(CancellationToken ct)
    {
        // The search results are filtered for a case-insensitive exact code match. Another
        // customer whose code merely contains the term is not taken.
        var existing = (await _uow.Customers.SearchAsync("SEED-CUST", 0, 5, ct).ConfigureAwait(false))
            .FirstOrDefault(x => string.Equals(x.CustomerCode, "SEED-CUST", StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
        {
            return existing;
        }

        return await _createCustomer.ExecuteAsync(
            new CreateCustomerDto(
                "SEED-CUST",
                "Seed Test Customer",
                "1 Test Street",
                "JHB",
                "Test Buyer",
                "buyer@seed.test",
                "0110000000",
                null,
                null),
            ct).ConfigureAwait(false);
    }

    private async Task<SupplierDto> EnsureSupplierAsync(string supplierCode, string displayName, CancellationToken ct)
    {
        // Uses the same exact, case-insensitive code match as the customer lookup. The new
        // supplier is created with 30 as its final argument.
        var existing = (await _uow.Suppliers.SearchAsync(supplierCode, ct).ConfigureAwait(false))
            .FirstOrDefault(x => string.Equals(x.SupplierCode, supplierCode, StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
        {
            return existing;
        }

        return await _createSupplier.ExecuteAsync(
            new CreateSupplierDto(
                supplierCode,
                displayName,
                "99 Supplier Road",
                null,
                null,
                null,
                "JHB",
                "Accounts",
                "accounts@seed.test",
                "0110000001",
                null,
                null,
                30),
            ct).ConfigureAwait(false);
    }

    private async Task<ProductDto> EnsureProductAsync(CancellationToken ct)
    {
        // The SKU lookup decides reuse. An existing product is returned with whatever prices it
        // already holds, not the constants below.
        var existing = await _products.GetBySkuAsync("SEED-ITEM-01", ct).ConfigureAwait(false);
        if (existing is not null)
        {
            return existing;
        }

        // The category is saved before the product is created with its id.
        var categoryId = await _products.EnsureCategoryAsync("SEED GENERAL", ct).ConfigureAwait(false);
        await _uow.SaveChangesAsync(ct).ConfigureAwait(false);

        return await _createProduct.ExecuteAsync(
            new CreateProductDto(
                "SEED-ITEM-01",
                "Seed Test Product",
                categoryId,
                null,
                "Annual seed data product",
                true,
                1,
                false,
                UnitCostPrice,
                UnitCostPrice,
                1_905m / 100m,
                UnitSellPrice,
                UnitSellPrice,
                true,
                false,
                false),
            ct).ConfigureAwait(false);
    }

    private async Task<decimal> PostGrvAsync(
        Guid supplierId,
        Guid productId,
        DateTime grvDate,
        int financialYear,
        int periodNumber,
        int quantity,
        CancellationToken ct)
    {
        // Round2 keeps two decimals; at 560.00 a unit the product is already exact, for example
        // 150 × 560.00 = 84,000.00.
        var lineTotal = Round2(UnitCostPrice * quantity);

        await _createGrv.ExecuteAsync(
            supplierId,
            grvDate,
            $"SEED-GRV-{financialYear}-P{periodNumber:00}",
            [
                new CreateGrv.Line(
                    productId,
                    quantity,
                    UnitCostPrice,
                    0m,
                    UnitCostPrice,
                    lineTotal,
                    null,
                    null),
            ],
            null,
            ct).ConfigureAwait(false);

        return lineTotal;
    }

    private async Task<decimal> PostSaleAsync(
        Guid customerId,
        Guid productId,
        DateTime saleDate,
        int financialYear,
        int periodNumber,
        decimal monthlySales,
        decimal unitPrice,
        CancellationToken ct)
    {
        // The line total is the month's sales amount, not quantity times price. The constants are
        // chosen so both agree.
        var lineTotal = Round2(monthlySales);
        var invoiceNumber = $"{SeedSalePrefix}-{financialYear}-P{periodNumber:00}";

        var lines = new List<CreateSaleLineDto>
        {
            new(
                productId,
                "SEED-ITEM-01",
                "Seed Test Product",
                MonthlySaleQuantity,
                unitPrice,
                lineTotal,
                0m),
        };

        // Subtotal and total are both the line total, with zero VAT between them, matching the
        // non-VAT settings.
        var sale = await _sales.CreateAcceptedInvoiceAsync(
            new CreateAcceptedInvoiceDto(
                invoiceNumber,
                customerId,
                saleDate,
                lines,
                lineTotal,
                0m,
                lineTotal,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null),
            ct).ConfigureAwait(false);

        // The journal is posted against the invoice just created, and the sale and its journal are
        // saved together before the next step.
        await _postSaleJournal.ExecuteAsync(
            sale,
            "1200",
            "4100",
            "2200",
            saleDate,
            invoiceNumber,
            ct,
            false).ConfigureAwait(false);

        await _uow.SaveChangesAsync(ct).ConfigureAwait(false);

        return lineTotal;
    }

    private async Task<decimal> PostServiceSrvAsync(
        string supplierCode,
        DateTime postedDate,
        int financialYear,
        int periodNumber,
        decimal amount,
        string costAccountCode,
        CancellationToken ct)
    {
        // The amount is posted with zero VAT and returned unchanged for the caller's running
        // total.
        await _postSrv.ExecuteAsync(
            supplierCode,
            $"SEED-SRV-{financialYear}-P{periodNumber:00}",
            $"Monthly service costs period {periodNumber}",
            amount,
            0m,
            postedDate,
            costAccountCode,
            "2210",
            "2100",
            ct,
            false).ConfigureAwait(false);

        return amount;
    }

    private async Task<decimal> PostMonthlyOperatingExpensesAsync(
        string supplierCode,
        DateTime postedDate,
        int financialYear,
        int periodNumber,
        CancellationToken ct)
    {
        decimal total = 0m;
        var index = 0;

        // The counter runs 1 to 7 and is appended to the reference, for example -P04-05. This
        // keeps all seven SRVs in a period distinct.
        foreach (var expense in MonthlyExpenses)
        {
            index++;
            await _postSrv.ExecuteAsync(
                supplierCode,
                $"SEED-OPEX-{financialYear}-P{periodNumber:00}-{index:00}",
                $"{expense.Description} {postedDate:MMM yyyy}",
                expense.Amount,
                0m,
                postedDate,
                expense.CostAccount,
                "2210",
                "2100",
                ct,
                false).ConfigureAwait(false);

            total += expense.Amount;
        }

        // Returns the sum of the seven amounts, 35,900 each period.
        return total;
    }

    /// <summary>
    /// Month 3 or later counts as the start year of the current financial year, and earlier months
    /// count the previous year. The result is one year before that. For example, a run in January
    /// of year Y gives Y − 2, and in March of Y gives Y − 1.
    /// </summary>
    private static int ResolveDefaultSeedFinancialYear()
    {
        var now = DateTime.Today;
        var fyStart = now.Month >= 3 ? now.Year : now.Year - 1;
        return fyStart - 1;
    }

    /// <summary>
    /// Midpoint values round away from zero, so 0.125 becomes 0.13 instead of the banker's 0.12.
    /// </summary>
    private static decimal Round2(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
