/*
 * Checks the report use cases against postings made through the posting use cases, on a temporary
 * books file whose financial year starts in March. Each test gets a new instance, and so a new
 * books file and a service provider that registers the listed use cases. SetUpAsync must run
 * first: it runs start-up, creates this year's and last year's periods, and seeds one customer,
 * supplier and product. The helpers post invoices, a GRV, receipts and journals, each through its
 * own InScope call, and the reports are read in further calls. AroundTheYearEnd reads the same
 * figures before and after the year-end closing entries, so the tests can show that the closing
 * entries leave them unchanged.
 */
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

namespace RetailERP.Tests;

/// <summary>
/// Reports read back what the use cases posted, on a books file whose financial year starts in March.
/// </summary>
[Collection("Books database")]
public sealed class ReportTests : IDisposable
{
    /// <summary>
    /// Read once for the class so that every test and helper uses the same date; Fy is numbered by
    /// the calendar year in which its March start falls, as the February dates placed in Fy - 1
    /// below show.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;
    private static readonly int Fy = FinancialYearCalendar.FinancialYearFor(Today, 3);
    /// <summary>
    /// Each test instance makes its own books file, which Dispose removes.
    /// </summary>
    private readonly TempBooksFile _books = new();
    private readonly ServiceProvider _services;
    private readonly Guid _customerId = Guid.NewGuid(), _supplierId = Guid.NewGuid(), _productId = Guid.NewGuid();

    // The root's persistence registrations plus the use cases used here.
    public ReportTests() => _services = _books.Services(typeof(AuditRecorder), typeof(EnsurePostingAllowedInCurrentFinancialPeriod),
        typeof(PostSaleJournalEntry), typeof(AcceptInvoice), typeof(PostGrvJournalEntry), typeof(CreateGrv), typeof(PostCustomerReceiptJournalEntry),
        typeof(PostSupplierPaymentJournalEntry), typeof(GetCashBankBalances), typeof(GetVatSummary), typeof(GetIncomeStatement), typeof(GetTrialBalance),
        typeof(RunSystemValidationCheck), typeof(AddJournalEntry), typeof(GetBalanceSheet), typeof(GetCashFlowStatement), typeof(SaveBudgetWorksheet),
        typeof(GetBudgetVsActual), typeof(ResolveFinancialPeriodDateRange), typeof(GetGeneralLedger), typeof(GetSalesRegister), typeof(CloseFinancialPeriod),
        typeof(GenerateYearEndClosingEntries), typeof(GetYearEndAuditReport));

    public void Dispose() => _books.Dispose();

    /// <summary>
    /// Every post and every read goes through its own Run call on the books file, using the service
    /// provider that Run passes in.
    /// </summary>
    private Task<T> InScope<T>(Func<IServiceProvider, Task<T>> action) => _books.Run(action);

    private async Task SetUpAsync()
    {
        // Start-up must run before any period or seed row is added.
        await TempBooksFile.RunStartupAsync(_services);
        await InScope(async sp =>
        {
            var accounting = sp.GetRequiredService<IAccountingRepository>();
            await accounting.EnsureFinancialYearPeriodsAsync(Fy, 3); // the first year made holds today's period as current
            // Last year's periods are needed for the February dates used in the year-end and
            // income statement tests.
            await accounting.EnsureFinancialYearPeriodsAsync(Fy - 1, 3);
            var db = sp.GetRequiredService<RetailErpDbContext>();
            var companyId = CompanySession.ActiveCompanyId;
            db.Customers.Add(TempBooksFile.Customer(_customerId));
            db.Suppliers.Add(new SupplierEntity { Id = _supplierId, SupplierCode = "SUP001", DisplayName = "TEST SUPPLIER", CompanyId = companyId, CreatedUtc = DateTime.UtcNow });
            // 100 units on hand, so no test runs out of stock; each invoiced unit costs 60, the
            // cost of sales the reports show.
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

    /// <summary>
    /// The receipt uses the BANK method against the default receivable account; the cash and bank
    /// tests show it in account 1110.
    /// </summary>
    private Task<Guid> Receipt(decimal amount, DateTime when) => InScope(sp => sp.GetRequiredService<PostCustomerReceiptJournalEntry>().ExecuteAsync(
        _customerId, "CUS001", amount, when, "RCT1", PaymentMethod.BANK, CompanyGlCodes.DefaultAccountsReceivable));

    // As CreateJournalEntryDialog posts a two-line journal, its description as the reference.
    private Task<JournalEntryDto> Journal(string debitCode, string creditCode, decimal amount, DateTime? date = null, string reference = "JOURNAL") => InScope(async sp =>
    {
        var accounting = sp.GetRequiredService<IAccountingRepository>();
        // Both account ids are looked up by code in the same scope as the posting; the journal
        // number is JNL plus the debit code, and the date defaults to today at 08:00.
        var (dr, cr) = ((await accounting.GetAccountByCodeAsync(debitCode)).Id, (await accounting.GetAccountByCodeAsync(creditCode)).Id);
        return await sp.GetRequiredService<AddJournalEntry>().ExecuteAsync(new JournalEntryDto(Guid.NewGuid(), "JNL" + debitCode, date ?? Today.AddHours(8), reference,
            [new JournalEntryLineDto(dr, amount, 0m, "Journal"), new JournalEntryLineDto(cr, 0m, amount, "Journal")], amount, amount));
    });

    // The dates the report windows put in their pickers: the current period's start up to the end of today.
    private Task<(DateTime From, DateTime To)> WindowDates() => InScope(async sp =>
        (DateTime.SpecifyKind((await sp.GetRequiredService<IAccountingRepository>().GetCurrentFinancialPeriodAsync()).StartDate.Date, DateTimeKind.Utc),
         ResolveFinancialPeriodDateRange.ToEndOfDayUtc(Today)));

    // Last year's February (period 12) current, budgeted at 120.00 sales and 50.00 cost: a sale and its receipt into the bank,
    // and cash journals the user described "Opening balance …" and "Year-end: …"; then this year's period 1, with capital paid
    // into cash on its first day. Reads the figures before and after the year-end closes last year.
    private async Task<(string Before, string After)> AroundTheYearEnd(Func<IServiceProvider, Task<string>> figures)
    {
        // SetUpAsync leaves a period of this year current; the next step moves the current period
        // back to last year's period 12, where the February postings fall.
        await SetUpAsync();
        await InScope(async sp =>
        {
            var accounting = sp.GetRequiredService<IAccountingRepository>();
            await accounting.SetCurrentFinancialPeriodAsync(Fy - 1, 12);
            // Budgets 120 of revenue on 4100 and 50 of cost on 5100 for period 12, committed
            // through IUnitOfWork in the same scope.
            await sp.GetRequiredService<SaveBudgetWorksheet>().ExecuteAsync(Fy - 1, "FY BUDGET", "Draft",
                [new((await accounting.GetAccountByCodeAsync("4100")).Id, 12, 120m), new((await accounting.GetAccountByCodeAsync("5100")).Id, 12, 50m)]);
            return await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        });
        // An invoice of 100 excl posts 115 receivable, 100 revenue, 15 VAT and 60 cost of sales;
        // the receipt then moves the 115 into the bank.
        await Invoice("INV0001", new DateTime(Fy, 2, 15), 100m);
        await Receipt(115m, new DateTime(Fy, 2, 20));
        // Account 1100 ends last year at 200 − 80 + 40 = 160, which becomes its opening balance
        // this year.
        await Journal("1100", "3100", 200m, new DateTime(Fy, 2, 21), "Opening balance petty cash tin");
        await Journal("6300", "1100", 80m, new DateTime(Fy, 2, 22), "Year-end: stock count write-down");
        await Journal("1100", "3100", 40m, new DateTime(Fy, 2, 23), "Year-end: opening float top-up");
        // Closing period 12 returns this year's period 1, which the comment above names as
        // current; its StartDate is the day the 1000 of capital is paid in.
        var march = await InScope(sp => sp.GetRequiredService<CloseFinancialPeriod>().ExecuteAsync());
        await Journal("1100", "3100", 1000m, march.StartDate);

        var before = await InScope(figures);
        await InScope(sp => sp.GetRequiredService<GenerateYearEndClosingEntries>().ExecuteAsync());
        return (before, await InScope(figures));
    }

    /// <summary>
    /// A date in another period of the same financial year: last month, unless today is in period
    /// 1, in which case next month, which is period 2.
    /// </summary>
    private static DateTime OtherPeriod => FinancialYearCalendar.PeriodNumberFor(Today, 3) > 1 ? Today.AddMonths(-1) : Today.AddMonths(1);

    [Fact]
    public async Task TrialBalanceTotalsThePeriodsPostings()
    {
        await SetUpAsync();
        // INV0001 falls outside the current period and must not appear in the trial balance.
        await Invoice("INV0001", OtherPeriod, 200m);
        await Invoice("INV0002", Today.AddHours(10), 100m);
        await Grv();

        var (from, to) = await WindowDates();
        var tb = await InScope(sp => sp.GetRequiredService<GetTrialBalance>().ExecuteAsync(from, to));
        // Only INV0002 and the GRV count: receivable 115, revenue 100, output VAT 15, cost 60,
        // input VAT 90 and payables 690; inventory nets 600 in less 60 out, giving 540.
        Assert.Equal([("1200", 115m, 0m), ("1300", 540m, 0m), ("2100", 0m, 690m), ("2200", 0m, 15m), ("2210", 90m, 0m), ("4100", 0m, 100m), ("5100", 60m, 0m)],
            tb.Rows.Select(r => (r.AccountCode, r.BalanceDebit, r.BalanceCredit)));
        // The totals of 865 are the gross debits 115 + 600 + 90 + 60 and the gross credits 690 +
        // 15 + 100 + 60, not sums of the net balance columns, which come to 805 on each side.
        Assert.Equal((865m, 865m, 0m), (tb.TotalDebit, tb.TotalCredit, tb.Imbalance));
    }

    [Fact]
    public async Task BalanceSheetAndCashFlowAgreeForTheYear()
    {
        await SetUpAsync();
        await Journal("1100", "3100", 1000m); // owner's capital paid into the bank
        await Invoice("INV0001", Today.AddHours(10), 100m);
        await Grv();
        await Receipt(115m, Today.AddHours(11));

        var bs = await InScope(sp => sp.GetRequiredService<GetBalanceSheet>().ExecuteAsync(Fy));
        // Assets are 1000 on 1100, 115 on 1110 and 540 of stock, 1655 in all; liabilities are 690
        // payable + 15 output VAT − 90 input VAT = 615; equity is 1000 + 40 profit (100 − 60) =
        // 1040, so the check is 0.
        Assert.Equal((1655m, 615m, 1040m, 0m), (bs.TotalAssets, bs.TotalLiabilities, bs.TotalEquity, bs.BalanceCheck));
        Assert.Equal(40m, bs.EquityRows.Single(r => r.AccountCode == "P&L").NetAmount);

        var cf = await InScope(sp => sp.GetRequiredService<GetCashFlowStatement>().ExecuteAsync(Fy));
        // VAT output moves by 15 − 90 = −75; operating cash is 40 − 540 + 690 − 75 = 115, and with
        // the 1000 of capital the net change is 1115.
        Assert.Equal([("Movement in Inventory", -540m), ("Movement in Trade Creditors", 690m), ("Movement in VAT Output", -75m)],
            cf.OperatingAdjustments.Select(x => (x.Description, x.Amount)));
        Assert.Equal((40m, 115m, 1000m, 1115m), (cf.NetProfitOrLoss, cf.NetCashFromOperations, cf.NetCashFromFinancing, cf.NetChangeInCash));
    }

    [Fact]
    public async Task BudgetVsActualSetsTheBudgetAgainstPostings()
    {
        await SetUpAsync();
        // The budget lines go into the current period, so the report's range from period 1 up to
        // this period covers them.
        var period = FinancialYearCalendar.PeriodNumberFor(Today, 3);
        await InScope(async sp =>
        {
            var accounting = sp.GetRequiredService<IAccountingRepository>();
            await sp.GetRequiredService<SaveBudgetWorksheet>().ExecuteAsync(Fy, "FY BUDGET", "Draft",
                [new((await accounting.GetAccountByCodeAsync("4100")).Id, period, 150m), new((await accounting.GetAccountByCodeAsync("6100")).Id, period, 50m)]);
            // InScope needs a result; this value is not read.
            return 0;
        });
        await Invoice("INV0001", Today.AddHours(10), 100m);
        await Journal("6100", "1100", 40m); // rent paid

        // As BudgetVsActualWindow loads: period 1 up to the current period.
        var report = await InScope(sp => sp.GetRequiredService<GetBudgetVsActual>().ExecuteAsync(Fy, 1, period));
        // Variance is actual − budget: 100 − 150 = −50, and −50 / 150 is shown as −33.3%; income
        // below budget is unfavourable.
        Assert.Equal([("4100", 150m, 100m, -50m, (decimal?)-33.3m, false)], report.IncomeRows.Select(r => (r.AccountCode, r.Budget, r.Actual, r.Variance, r.VariancePercent, r.IsFavourable)));
        // Cost of sales of 60 has no budget, so its percent is null; rent of 40 against 50 gives
        // −10 and −20%, and spending under budget is favourable. Expense actuals total 60 + 40 =
        // 100.
        Assert.Equal([("5100", 0m, 60m, 60m, null, false), ("6100", 50m, 40m, -10m, -20m, true)],
            report.ExpenseRows.Select(r => (r.AccountCode, r.Budget, r.Actual, r.Variance, r.VariancePercent, r.IsFavourable)));
        Assert.Equal((50m, 100m), (report.TotalBudgetExpense, report.TotalActualExpense));
    }

    [Fact]
    public async Task GeneralLedgerRunsTheAccountsBalance()
    {
        await SetUpAsync();
        await Invoice("INV0001", Today.AddHours(9), 100m);
        await Receipt(100m, Today.AddHours(10));

        var (from, to) = await WindowDates();
        var rows = await InScope(sp => sp.GetRequiredService<GetGeneralLedger>().ExecuteAsync(from, to, "1200"));
        Assert.Equal("Account: 1200 - Accounts Receivable (Debtors) - Control", rows[0].Description);
        // After the account header row, the invoice debits 115 and the partial receipt credits
        // 100, leaving a running balance of 15.
        Assert.Equal([(115m, 0m, 115m), (0m, 100m, 15m)], rows.Skip(1).Select(r => (r.Debit, r.Credit, r.RunningBalance)));
    }

    [Fact]
    public async Task SalesRegisterListsTheInvoicesOfTheChosenPeriods()
    {
        await SetUpAsync();
        await Invoice("INV0001", OtherPeriod, 200m);
        await Invoice("INV0002", Today.AddHours(10), 100m);

        // As SalesRegisterWindow loads the current period, then the whole year summarised per account.
        var period = FinancialYearCalendar.PeriodNumberFor(Today, 3);
        // A single period holds only INV0002; INV0001 lies in another period of the same year.
        var range = await InScope(sp => sp.GetRequiredService<ResolveFinancialPeriodDateRange>().ExecuteAsync(Fy, period, period));
        var row = Assert.Single(await InScope(sp => sp.GetRequiredService<GetSalesRegister>().ExecuteAsync(range.FromUtc, range.ToUtc, null, null, CancellationToken.None)));
        Assert.Equal(("INV0002", "CUS001", 100m, 15m, 115m), (row.InvoiceNumber, row.CustomerCode, row.Subtotal, row.Vat, row.Total));

        var year = await InScope(sp => sp.GetRequiredService<ResolveFinancialPeriodDateRange>().ExecuteAsync(Fy, 1, 12));
        var sum = Assert.Single(await InScope(sp => sp.GetRequiredService<GetSalesRegister>().ExecuteAsync(
            year.FromUtc, year.ToUtc, null, null, GetSalesRegister.ReportMode.Summary, GetSalesRegister.SummaryMode.PerAccount, CancellationToken.None)));
        // Summarised per account over periods 1 to 12, both invoices merge under the customer: 200
        // + 100, 30 + 15 and 230 + 115.
        Assert.Equal(("CUS001", 300m, 45m, 345m), (sum.ReportKey, sum.Subtotal, sum.Vat, sum.Total));
    }

    [Fact]
    public async Task CashAndBankBalancesTakeInTheWholeToDay()
    {
        await SetUpAsync();
        var grvId = await Grv();
        await Receipt(1100m, Today.AddHours(10));
        // Pays 500 of the GRV's 690 from the bank through the default payables account.
        await InScope(sp => sp.GetRequiredService<PostSupplierPaymentJournalEntry>().ExecuteAsync(
            new SupplierPaymentDto(_supplierId, "SUP001", Today.AddHours(11), PaymentMethod.BANK, null, "PAY1", null, 500m,
                [new SupplierPaymentAllocationDto(grvId, "GRV0001", Today, 690m, 500m, 0m)]),
            CompanyGlCodes.DefaultAccountsPayable));

        // The window's default: the current period up to today.
        var bank = (await InScope(sp => sp.GetRequiredService<GetCashBankBalances>().ExecuteAsync(null, null))).Rows.Single(r => r.AccountCode == "1110");
        // The receipt at 10:00 and the payment at 11:00 both count, although they fall after
        // midnight today: 0 + 1100 − 500 = 600.
        Assert.Equal((0m, 1100m, 500m, 600m), (bank.OpeningBalance, bank.MoneyIn, bank.MoneyOut, bank.ClosingBalance));

        var nextDay = await InScope(sp => sp.GetRequiredService<GetCashBankBalances>().ExecuteAsync(Today.AddDays(1), Today.AddDays(1)));
        // From the next day, all of today's movements lie before the range, so they make up its
        // opening balance.
        Assert.Equal(600m, nextDay.Rows.Single(r => r.AccountCode == "1110").OpeningBalance);
    }

    [Fact]
    public async Task CashAndBankReadTheSameAfterTheYearEnd()
    {
        // The window's default (the current period, this year's first), and the year's second day.
        var (before, after) = await AroundTheYearEnd(async sp => string.Join(" ",
            (await sp.GetRequiredService<GetCashBankBalances>().ExecuteAsync(null, null)).Rows
                .Concat((await sp.GetRequiredService<GetCashBankBalances>().ExecuteAsync(new DateTime(Fy, 3, 2), new DateTime(Fy, 3, 2))).Rows)
                .Select(r => $"{r.AccountCode}:{r.OpeningBalance:0}+{r.MoneyIn:0}-{r.MoneyOut:0}={r.ClosingBalance:0}")));

        // In the current period, this year's period 1, account 1100 opens at last year's 160 and
        // takes in the 1000 of capital, while 1110 holds the 115 receipt; on the year's second
        // day, the 1000 paid in on the first day is already part of the opening 1160.
        const string expected = "1100:160+1000-0=1160 1110:115+0-0=115 1100:1160+0-0=1160 1110:115+0-0=115";
        // The closing entries must leave both windows unchanged.
        Assert.Equal((expected, expected), (before, after));
    }

    [Fact]
    public async Task StatementsOfAYearReadTheSameAfterTheYearEnd()
    {
        // Last year's income statement, cash flow and budget vs actual, this year's cash flow, and the year-end audit report's profit.
        var (before, after) = await AroundTheYearEnd(async sp =>
        {
            var income = await sp.GetRequiredService<GetIncomeStatement>().ExecuteAsync(Fy - 1);
            var lastYear = await sp.GetRequiredService<GetCashFlowStatement>().ExecuteAsync(Fy - 1);
            var thisYear = await sp.GetRequiredService<GetCashFlowStatement>().ExecuteAsync(Fy);
            var audit = await sp.GetRequiredService<GetYearEndAuditReport>().ExecuteAsync();
            var budget = await sp.GetRequiredService<GetBudgetVsActual>().ExecuteAsync(Fy - 1, 1, 12);
            return $"{income.TotalRevenue:0}/{income.TotalExpenses:0}/{income.NetProfitOrLoss:0} {lastYear.NetProfitOrLoss:0}/{lastYear.NetChangeInCash:0} " +
                   $"{thisYear.NetChangeInCash:0} {audit.ProfitAndLossNetMovement:0} {budget.TotalActualIncome:0}/{budget.TotalActualExpense:0}";
        });

        // Last year shows revenue 100 and expenses of 60 cost plus the 80 write-down, 140, for a
        // loss of −40; its cash moved 115 + 200 − 80 + 40 = 275; this year's only cash movement is
        // the 1000 of capital; the budget actuals match the income statement.
        const string expected = "100/140/-40 -40/275 1000 -40 100/140";
        Assert.Equal((expected, expected), (before, after));
    }

    [Fact]
    public async Task VatSummaryChecksItsOwnDates()
    {
        await SetUpAsync();
        await Invoice("INV0001", OtherPeriod, 200m);
        await Invoice("INV0002", Today.AddHours(10), 100m);
        await Grv();

        var period = await InScope(sp => sp.GetRequiredService<GetVatSummary>().ExecuteAsync(null, null));
        // With no dates given, the current period is used: output 15 from INV0002 only, input 90
        // from the GRV, and a net payable of 15 − 90 = −75.
        Assert.Equal((15m, 90m, -75m), (period.VatOutputNet, period.VatInputNet, period.VatNetPayable));

        // Today is midnight, yet the 09:00 GRV and the 10:00 invoice are still counted, so the
        // figures match the default.
        var picked = await InScope(sp => sp.GetRequiredService<GetVatSummary>().ExecuteAsync(period.FromDate, Today));
        Assert.Equal((15m, 90m, -75m), (picked.VatOutputNet, picked.VatInputNet, picked.VatNetPayable));
    }

    [Fact]
    public async Task IncomeStatementTakesTheFinancialYearFromItsPeriods()
    {
        await SetUpAsync();
        await Invoice("INV0001", new DateTime(Fy, 3, 1).AddDays(-15), 200m); // February: period 12 of the year before
        await Invoice("INV0002", Today.AddHours(10), 100m);

        // Each year's revenue holds only the invoice dated in its own periods.
        Assert.Equal(100m, (await InScope(sp => sp.GetRequiredService<GetIncomeStatement>().ExecuteAsync(Fy))).TotalRevenue);
        Assert.Equal(200m, (await InScope(sp => sp.GetRequiredService<GetIncomeStatement>().ExecuteAsync(Fy - 1))).TotalRevenue);
    }

    [Fact]
    public async Task PurchaseRegisterShowsLineFigures()
    {
        await SetUpAsync();
        await Grv();

        var row = Assert.Single(await InScope(sp => sp.GetRequiredService<IPurchasingRepository>().GetPurchaseRegisterAsync(null, null, null, null)));
        // 10 units at 60 excl: 600 plus 90 VAT gives 690.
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
        // Sorted, so the check does not depend on the order in which the report returns its rows.
        Assert.Equal(["GRV", "RETURN"], rows.Select(r => r.MovementType).Order().ToArray());
    }
}
