/*
 * Tests that drive the accounting use cases against a new temporary books file whose financial
 * year starts in month 3. Most tests first run SetUpAsync, which does the startup and then creates
 * three years of periods and a map from account code to id. They then post through the Journal
 * helper or a use case and check balances through Tb. Each instance owns its TempBooksFile and
 * disposes it. The xUnit collection attribute keeps these tests from running in parallel with
 * other "Books database" tests.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Domain.Enums;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Entities;

namespace RetailERP.Tests;

/// <summary>
/// The Accounting menu's jobs through the use cases its windows call, on a books file whose financial year starts in March;
/// balances are read as the trial balance shows them (debit less credit, by account code).
/// </summary>
[Collection("Books database")]
public sealed class AccountingTests : IDisposable
{
    private static readonly DateTime Today = DateTime.Today;
    /// <summary>
    /// The tests treat year Y as running from March of Y to February of Y+1; for example, period 12
    /// of Fy-1 is dated February of Fy.
    /// </summary>
    private static readonly int Fy = FinancialYearCalendar.FinancialYearFor(Today, 3);
    private readonly TempBooksFile _books = new();
    private readonly ServiceProvider _services;
    /// <summary>
    /// Stays empty until MakePeriodsAsync runs, so any helper that looks up a code before then
    /// throws KeyNotFoundException.
    /// </summary>
    private Dictionary<string, Guid> _ids = new();

    // The root's persistence registrations plus the use cases used here.
    public AccountingTests() => _services = _books.Services(typeof(AuditRecorder), typeof(EnsurePostingAllowedInCurrentFinancialPeriod),
        typeof(GetTrialBalance), typeof(GetVatSummary), typeof(RunSystemValidationCheck), typeof(AddJournalEntry), typeof(PostOpeningBalances),
        typeof(PostTakeOnDocument), typeof(ReverseTakeOnDocument), typeof(CreateAccountUseCase), typeof(GetCurrentFinancialPeriod), typeof(CloseFinancialPeriod),
        typeof(GetBudgetWorksheet), typeof(SaveBudgetWorksheet), typeof(GenerateYearEndClosingEntries), typeof(ReclassifyMispostedPaymentJournals),
        typeof(PostBankTransferJournalEntry));

    public void Dispose() => _books.Dispose();

    private T New<T>() where T : notnull => _books.Get<T>();

    // Last year's, this year's (today's period current, as the first year made) and next year's periods.
    private async Task MakePeriodsAsync()
    {
        var sp = _books.Scope();
        var accounting = sp.GetRequiredService<IAccountingRepository>();
        foreach (var year in new[] { Fy, Fy - 1, Fy + 1 })
            await accounting.EnsureFinancialYearPeriodsAsync(year, 3);
        await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        // Reads up to 5000 accounts; ToDictionary would throw on a duplicate code.
        _ids = (await accounting.SearchAccountsAsync(null, 0, 5000)).ToDictionary(a => a.Code, a => a.Id);
    }

    private async Task SetUpAsync()
    {
        // Startup has to come first, because the periods and the account lookup need the prepared
        // books file and its seeded chart.
        await TempBooksFile.RunStartupAsync(_services);
        await MakePeriodsAsync();
    }

    // As CreateJournalEntryDialog posts: (code, debit, credit) lines.
    private Task<JournalEntryDto> Journal(string number, DateTime date, params (string Code, decimal Debit, decimal Credit)[] lines)
        => New<AddJournalEntry>().ExecuteAsync(new JournalEntryDto(Guid.NewGuid(), number, date, "Journal " + number,
            lines.Select(l => new JournalEntryLineDto(_ids[l.Code], l.Debit, l.Credit, number, null, null, null)).ToList(), lines.Sum(l => l.Debit), lines.Sum(l => l.Credit)));

    // The trial balance; the window's default is the current period up to today.
    private async Task<Dictionary<string, decimal>> Tb(DateTime? from = null, DateTime? to = null)
        => (await New<GetTrialBalance>().ExecuteAsync(from, to)).Rows.ToDictionary(r => r.AccountCode, r => r.TotalDebit - r.TotalCredit);

    [Fact]
    public async Task OpeningBalancesPostOnlyWhenBalanced()
    {
        await SetUpAsync();
        // As OpeningBalancesWindow: every row of the grid, blank ones too.
        PostOpeningBalancesCommand Command(params (string Code, decimal Debit, decimal Credit)[] rows) => new()
        {
            BalanceDate = Today,
            Lines = rows.Select(r => new OpeningBalanceLine { AccountId = _ids[r.Code], Debit = r.Debit, Credit = r.Credit }).ToList()
        };

        // A debit of 100 against a credit of 90 does not balance and must be rejected.
        await Assert.ThrowsAsync<InvalidOperationException>(() => New<PostOpeningBalances>().ExecuteAsync(Command(("1110", 100m, 0m), ("3100", 0m, 90m))));
        // This batch balances, with 5000 + 2000 debit against 7000 credit. It also includes an
        // all-zero 6100 row, as the grid would send.
        await New<PostOpeningBalances>().ExecuteAsync(Command(("1110", 5000m, 0m), ("1300", 2000m, 0m), ("6100", 0m, 0m), ("3100", 0m, 7000m)));

        var tb = await Tb();
        // A count of 3 shows the zero 6100 row made no trial balance row.
        Assert.Equal((5000m, 2000m, -7000m, 3), (tb["1110"], tb["1300"], tb["3100"], tb.Count));
    }

    [Fact]
    public async Task TakeOnInvoiceIsOutstandingUntilReversed()
    {
        await SetUpAsync();
        var customerId = Guid.NewGuid();
        var db = New<RetailErpDbContext>();
        db.Customers.Add(TempBooksFile.Customer(customerId));
        await db.SaveChangesAsync();
        // As TakeOnBalancesWindow posts a captured line, and reverses a posted one.
        var request = new TakeOnDocumentRequest(TakeOnPartyKind.Customer, customerId, "CUS001", "TEST CUSTOMER", "inv 77", Today.AddDays(-40), 460m, Today);
        Task<IReadOnlyList<CustomerOutstandingInvoiceDto>> Outstanding() => New<IAccountingRepository>().GetCustomerOutstandingInvoicesAsync(customerId, DateTime.UtcNow);

        var posted = await New<PostTakeOnDocument>().ExecuteAsync(request);
        // Posting the same take-on document a second time must fail.
        await Assert.ThrowsAsync<InvalidOperationException>(() => New<PostTakeOnDocument>().ExecuteAsync(request));
        var invoice = Assert.Single(await Outstanding());
        var tb = await Tb();
        // The invoice number comes back upper-cased with a "TAKE-ON " prefix. The 460 is debited
        // to 1200 against a credit to 3900.
        Assert.Equal(("TO000001", "TAKE-ON INV 77", 460m, 460m, -460m), (posted.JournalNumber, invoice.InvoiceNumber, invoice.OutstandingAmount, tb["1200"], tb["3900"]));

        await New<ReverseTakeOnDocument>().ExecuteAsync(posted.Id, Today);
        // A second reversal of the same document is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => New<ReverseTakeOnDocument>().ExecuteAsync(posted.Id, Today));
        Assert.Empty(await Outstanding());
        tb = await Tb();
        // After the reversal both accounts net to zero and nothing is left outstanding.
        Assert.Equal((0m, 0m), (tb["1200"], tb["3900"]));
    }

    [Fact]
    public async Task JournalEntryPostsOnlyWhenBalanced()
    {
        await SetUpAsync();
        // 500 debit against 400 credit fails with ArgumentException, not
        // InvalidOperationException.
        await Assert.ThrowsAsync<ArgumentException>(() => Journal("J000001", Today, ("6100", 500m, 0m), ("1110", 0m, 400m)));
        // Balances because the 1000 debit is split into credits of 600 and 400.
        await Journal("J000001", Today, ("6100", 1000m, 0m), ("1110", 0m, 600m), ("1100", 0m, 400m));

        var tb = await Tb();
        Assert.Equal((1000m, -600m, -400m, 3), (tb["6100"], tb["1110"], tb["1100"], tb.Count));
    }

    [Fact]
    public async Task NewAccountJoinsTheChartUnderItsParent()
    {
        await SetUpAsync();
        // As CreateAccountDialog fills it for an expense account under 6000.
        await New<CreateAccountUseCase>().ExecuteAsync(new CreateAccountDto("6500", "Courier Fees", AccountType.Expense, NormalBalance.Debit, false, _ids["6000"], true, true));

        var account = Assert.Single(await New<IAccountingRepository>().SearchAccountsAsync("6500", 0, 1000));
        Assert.Equal(("6500", "Courier Fees", _ids["6000"], true, true), (account.Code, account.Name, account.ParentAccountId, account.AllowPosting, account.IsActive));
    }

    [Fact]
    public async Task ClosingThePeriodMovesPostingToTheNextPeriod()
    {
        await SetUpAsync();
        var current = (await New<GetCurrentFinancialPeriod>().ExecuteAsync())!;
        var next = await New<CloseFinancialPeriod>().ExecuteAsync();

        // The next period starts the day after the closed one ends.
        Assert.Equal(current.EndDate.Date.AddDays(1), next.StartDate.Date);
        Assert.Equal((next.Id, true), ((await New<GetCurrentFinancialPeriod>().ExecuteAsync())!.Id,
            (await New<IAccountingRepository>().GetFinancialPeriodAsync(current.FinancialYear, current.PeriodNumber))!.IsClosed));
        // Today lies in the period just closed, so posting on it is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => New<EnsurePostingAllowedInCurrentFinancialPeriod>().ExecuteAsync(Today));
        var allowed = await New<EnsurePostingAllowedInCurrentFinancialPeriod>().ExecuteAsync(next.StartDate);
        Assert.Equal((true, next.PeriodNumber), (allowed.IsAllowed, allowed.CurrentPeriod.PeriodNumber));
    }

    [Fact]
    public async Task BudgetWorksheetSavesAndReloadsPeriodAmounts()
    {
        await SetUpAsync();
        var empty = await New<GetBudgetWorksheet>().ExecuteAsync(Fy);
        // Before any save, the sheet has the default name and Draft status and sums to zero.
        Assert.Equal(($"FY{Fy} Operating Budget", "Draft", 0m), (empty.Name, empty.Status, empty.Rows.Sum(r => r.YearTotal)));
        // Accounts 4000 and 1110 never appear among the worksheet rows.
        Assert.DoesNotContain(empty.Rows, r => r.AccountCode is "4000" or "1110");

        // As BudgetWorksheetWindow saves: twelve periods for every row.
        Task Save(string status, decimal sales, decimal rent) => New<SaveBudgetWorksheet>().ExecuteAsync(Fy, "Plan", status, empty.Rows.SelectMany(r => Enumerable.Range(1, 12).Select(p =>
            new SaveBudgetWorksheet.LineInput(r.AccountId, p, r.AccountCode == "4100" && p <= 2 ? sales : r.AccountCode == "6100" ? rent : 0m))).ToList());
        await Save("Draft", 10000m, 5000m);
        // The second save replaces the first: the worksheet returns Active, with 9000 × 2 = 18000
        // for 4100 and 4000 × 12 = 48000 for 6100.
        await Save("Active", 9000m, 4000m);

        var saved = await New<GetBudgetWorksheet>().ExecuteAsync(Fy);
        var sales = saved.Rows.Single(r => r.AccountCode == "4100");
        Assert.Equal(("Plan", "Active", 18000m, 9000m, true, 48000m),
            (saved.Name, saved.Status, sales.YearTotal, sales.Periods[1].Amount, sales.IsRevenue, saved.Rows.Single(r => r.AccountCode == "6100").YearTotal));
    }

    [Fact]
    public async Task SystemValidationListsMissingPeriodAndDebtorsMismatch()
    {
        // Only startup runs, so no financial period exists yet.
        await TempBooksFile.RunStartupAsync(_services);
        var noPeriod = await New<RunSystemValidationCheck>().ExecuteAsync();
        Assert.Equal((false, "NO_CURRENT_PERIOD"), (noPeriod.IsReady, Assert.Single(noPeriod.Errors).Code));

        await MakePeriodsAsync();
        // Debiting 1200 directly, with no invoice behind it, makes the control balance 250 while
        // the outstanding amount stays 0.
        await Journal("J000001", Today, ("1200", 250m, 0m), ("4100", 0m, 250m));
        var result = await New<RunSystemValidationCheck>().ExecuteAsync();
        // The mismatch is only a warning, so the books still report ready.
        Assert.True(result.IsReady);
        Assert.Contains(result.Warnings, w => w.Code == "AR_MISMATCH" && w.Message.Contains("Control=250.00, Outstanding=0.00"));
    }

    [Fact]
    public async Task YearEndClosesLastYearsProfitIntoRetainedEarnings()
    {
        await SetUpAsync();
        // Period 12 of last year (February) is current: a sale and the rent, then the period is closed.
        var sp = _books.Scope();
        // Puts last year's February period in place as current, so the journals below can post
        // into it.
        await sp.GetRequiredService<IAccountingRepository>().SetCurrentFinancialPeriodAsync(Fy - 1, 12);
        await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        var february = new DateTime(Fy, 2, 15);
        await Journal("J000001", february, ("1110", 1000m, 0m), ("4100", 0m, 1000m));
        await Journal("J000002", february, ("6100", 300m, 0m), ("1110", 0m, 300m));
        // Closing period 12 makes March of Fy current; the 50 sale after it belongs to the new
        // year.
        var march = await New<CloseFinancialPeriod>().ExecuteAsync();
        await Journal("J000003", march.StartDate, ("1110", 50m, 0m), ("4100", 0m, 50m));

        // As YearEndControlWindow opens: the preview shows the figures Execute posts, and posts nothing.
        var preview = await New<GenerateYearEndClosingEntries>().PreviewAsync();
        // Checks that PreviewAsync left no YE journal behind.
        Assert.DoesNotContain(await New<IAccountingRepository>().SearchJournalEntriesAsync(null, null, null, 0, 100), j => j.JournalNumber.StartsWith("YE"));
        var result = await New<GenerateYearEndClosingEntries>().ExecuteAsync();
        // The preview must match the executed result in every field except Message and
        // CurrentPeriod.
        Assert.Equal(result, preview with { Message = result.Message, CurrentPeriod = result.CurrentPeriod });
        // Profit is 1000 - 300 = 700. The closing journal has three lines: 4100 debited 1000
        // against 6100 credited 300 and 3200 credited 700. The opening journal carries 700 on two
        // lines.
        Assert.Equal((Fy - 1, 700m, $"YEC-{Fy - 1}", 3, 1000m, 1000m, $"YEO-{Fy}", 2, 700m, 700m),
            (result.ClosingFinancialYear, result.ProfitAndLossNetMovement, result.ClosingJournalNumber, result.ClosingLineCount, result.ClosingJournalTotalDebit,
             result.ClosingJournalTotalCredit, result.OpeningJournalNumber, result.OpeningLineCount, result.OpeningJournalTotalDebit, result.OpeningJournalTotalCredit));
        // Running the year end a second time for the same year is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => New<GenerateYearEndClosingEntries>().ExecuteAsync());

        var lastYear = await Tb(new DateTime(Fy - 1, 3, 1), march.StartDate.AddDays(-1));
        Assert.Equal((0m, 0m, -700m), (lastYear["4100"], lastYear["6100"], lastYear["3200"]));
        var thisMarch = await Tb();
        // The default period is March onwards, so 1110's 750 is the 700 brought forward by the
        // opening journal plus the 50 March sale.
        Assert.Equal((750m, -50m, -700m), (thisMarch["1110"], thisMarch["4100"], thisMarch["3200"]));
    }

    [Fact]
    public async Task EveryYearEndCarriesRetainedEarningsForward()
    {
        await SetUpAsync();
        // Last year and this year closed in turn, each with a sale banked in its February (period 12).
        GenerateYearEndClosingEntries.Result result = null!;
        // Each pass makes period 12 of that year current, posts that year's February sale, closes
        // the period and then runs the year end.
        foreach (var (year, sale) in new[] { (Fy - 1, 1000m), (Fy, 400m) })
        {
            var sp = _books.Scope();
            await sp.GetRequiredService<IAccountingRepository>().SetCurrentFinancialPeriodAsync(year, 12);
            await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
            await Journal($"J{year}", new DateTime(year + 1, 2, 15), ("1110", sale, 0m), ("4100", 0m, sale));
            await New<CloseFinancialPeriod>().ExecuteAsync();
            result = await New<GenerateYearEndClosingEntries>().ExecuteAsync();
        }

        // The second opening credit of 1400 is last year's carried 1000 plus this year's 400.
        Assert.Equal((Fy, 400m, $"YEO-{Fy + 1}", 1400m), (result.ClosingFinancialYear, result.ProfitAndLossNetMovement, result.OpeningJournalNumber, result.OpeningJournalTotalCredit));
        // Restricted to March 1 of Fy+1, so only the opening journal's balances count.
        var nextMarch = await Tb(new DateTime(Fy + 1, 3, 1), new DateTime(Fy + 1, 3, 1));
        Assert.Equal((1400m, -1400m), (nextMarch["1110"], nextMarch["3200"]));
    }

    [Fact]
    public async Task MispostedPaymentsMoveToTheirMethodsAccount()
    {
        await SetUpAsync();
        // As earlier versions left them: a cash receipt banked in 1110, a legacy supplier payment (by bank) paid from cash 1100.
        Task<JournalEntryDto> Posted(string number, string reference, string debit, string credit, decimal amount) => New<AddJournalEntry>().ExecuteAsync(
            new JournalEntryDto(Guid.NewGuid(), number, Today, reference, [new(_ids[debit], amount, 0m, number), new(_ids[credit], 0m, amount, number)], amount, amount));
        // A receipt whose reference says METHOD:CASH but which was banked in 1110; the expected
        // account is 1100.
        await Posted("RCT-0001", "CUS:CUS001|RCPT:R1|METHOD:CASH", "1110", "1200", 100m);
        // A legacy supplier payment credited to 1100; the expected account is 1110.
        await Posted("LEG-0001", "LEG-SUP-PAY:SUP001|P1", "2100", "1100", 250m);

        var preview = await New<ReclassifyMispostedPaymentJournals>().PreviewAsync();
        // The entries are sorted, so their order in the preview does not matter. Neither one is
        // marked as already reclassified yet.
        Assert.Equal(["Customer Receipt 1110>1100 100 False", "Supplier Payment 1100>1110 250 False"],
            preview.Candidates.Select(c => $"{c.EntryType} {c.ActualAccountCode}>{c.ExpectedAccountCode} {c.Amount:0} {c.AlreadyReclassified}").Order().ToArray());

        var applied = await New<ReclassifyMispostedPaymentJournals>().ExecuteAsync();
        Assert.Equal((2, 350m, 350m), (applied.ReclassifiedCount, applied.TotalAmount, preview.TotalAmount));
        Assert.All(applied.Candidates, c => Assert.True(c.AlreadyReclassified));
        // Once applied, nothing is left to reclassify, so a fresh preview totals 0.
        Assert.Equal(0m, (await New<ReclassifyMispostedPaymentJournals>().PreviewAsync()).TotalAmount);
        var tb = await Tb();
        // 1100 ends at +100 after the receipt moves in and the payment credit moves out; 1110
        // carries the -250 payment credit.
        Assert.Equal((100m, -250m, -100m, 250m), (tb["1100"], tb["1110"], tb["1200"], tb["2100"]));
    }

    [Fact]
    public async Task BankTransferMovesMoneyBetweenBankAccounts()
    {
        await SetUpAsync();
        // Bank account rows for 1100 and 1110 as BankTransferDialog stores them, loaded as it loads them.
        var db = New<RetailErpDbContext>();
        foreach (var code in new[] { "1100", "1110" })
        {
            var gl = await db.Accounts.SingleAsync(a => a.Code == code);
            db.BankAccounts.Add(new BankAccountEntity { Id = Guid.NewGuid(), Name = gl.Name, AccountNumber = code, BankName = "Default", GLAccountId = gl.Id, IsDefault = code == "1100", IsActive = true, CreatedUtc = DateTime.UtcNow });
        }
        await db.SaveChangesAsync();
        // Sorted by AccountNumber, so index 0 is 1100 and index 1 is 1110.
        IReadOnlyList<PostBankTransferJournalEntry.BankAccountInfo> rows = await db.BankAccounts.AsNoTracking().Where(a => a.IsActive).OrderBy(a => a.AccountNumber)
            .Select(a => new PostBankTransferJournalEntry.BankAccountInfo(a.Id, a.Name, a.AccountNumber, a.BankName, a.GLAccountId)).ToListAsync();
        Task<Guid> Transfer(int from, int to) => New<PostBankTransferJournalEntry>().ExecuteAsync(rows[from].Id, rows[to].Id, 300m,
            DateTime.SpecifyKind(Today, DateTimeKind.Utc), "XF1", null, _ => Task.FromResult(rows));

        // A transfer from an account to itself is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Transfer(1, 1));
        // Moves 300 from 1110 into 1100.
        await Transfer(1, 0);

        var tb = await Tb();
        Assert.Equal((300m, -300m), (tb["1100"], tb["1110"]));
    }

    [Fact]
    public void BankCsvWithATrailingCommaReadsItsDebitAndCreditColumns()
    {
        // The header and each row end with a comma, so every row has an empty trailing field.
        var result = new ParseBankStatementCsv().Execute("Date,Description,Debit,Credit,\n2025-03-03,Coffee,10.00,,\n2025-03-04,Deposit,,250.00,\n");
        // A Debit value reads as a negative amount and a Credit value as a positive one.
        Assert.Equal([-10.00m, 250.00m], result.Lines.Select(l => l.Amount));
    }
}
