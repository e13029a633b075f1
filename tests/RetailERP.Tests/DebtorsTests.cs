/*
 * Drives the debtors use cases on a temporary books file. StartAsync registers them, runs startup,
 * prepares this year's periods and adds one customer. The helpers accept invoices, post receipts
 * with allocations built from the customer's outstanding invoices, and read back outstanding
 * amounts and journal lines. The tests check the receipt journal, later allocation of unallocated
 * credit, amend and cancel, the ledger enquiry and aging. Each test must call StartAsync first,
 * because it sets the customer id and registers the services that Get resolves.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Sales;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Application.UseCases.Sales;
using RetailERP.Infrastructure.Accounting;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Tests;

/// <summary>
/// Debtors jobs (receipts, allocation, amend/cancel, account enquiry, aging) through the use cases the debtors windows
/// take from the composition root, on invoices accepted through AcceptInvoice.
/// </summary>
[Collection("Books database")]
public sealed class DebtorsTests : IDisposable
{
    private readonly TempBooksFile _books = new();
    /// <summary>
    /// Assigned in StartAsync; every helper below uses it.
    /// </summary>
    private Guid _customerId;

    public void Dispose() => _books.Dispose();

    private T Get<T>() where T : notnull => _books.Get<T>();

    private async Task StartAsync()
    {
        // Only these use cases are registered on top of the books file's persistence services.
        var services = _books.Services(typeof(AuditRecorder), typeof(EnsurePostingAllowedInCurrentFinancialPeriod), typeof(PostSaleJournalEntry),
            typeof(AcceptInvoice), typeof(PostCustomerReceiptJournalEntry), typeof(ReverseCustomerReceiptJournalEntry),
            typeof(AmendCustomerReceiptJournalEntry), typeof(AllocateCustomerReceiptToInvoices),
            typeof(GetCustomerAccountsReceivableLedger), typeof(GetCustomerAccountsReceivableAging));
        await TempBooksFile.RunStartupAsync(services);

        using var scope = services.CreateScope();
        await TempBooksFile.ThisYearsPeriodsAsync(scope.ServiceProvider);
        var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();
        db.Customers.Add(TempBooksFile.Customer(_customerId = Guid.NewGuid()));
        await db.SaveChangesAsync();
    }

    // An accepted invoice of one non-stock line, excl. amount plus 15% VAT, as InvoiceView accepts it.
    private Task InvoiceAsync(string number, decimal excl, int daysAgo) =>
        Get<AcceptInvoice>().ExecuteAsync(new CreateAcceptedInvoiceDto(number, _customerId, DateTime.Today.AddDays(-daysAgo),
            [new CreateSaleLineDto(Guid.Empty, "SERVICE", "Service", 1m, excl * 1.15m, excl * 1.15m)], excl, excl * 0.15m, excl * 1.15m));

    // As ReceiveCustomerPaymentDialog builds allocation rows from the customer's outstanding invoices.
    private async Task<CustomerReceiptAllocationDto[]> AllocationsAsync(params (string Invoice, decimal Paid)[] lines)
    {
        // Each requested invoice must appear among the outstanding invoices; Single throws when
        // one is already settled or absent. Zip pairs every match with its requested amount in the
        // same order.
        var open = await Get<ICustomerRepository>().GetCustomerOutstandingInvoicesAsync(_customerId);
        return lines.Select(l => open.Single(i => i.InvoiceNumber == l.Invoice))
            .Zip(lines, (i, l) => new CustomerReceiptAllocationDto(i.InvoiceId, i.InvoiceNumber, i.InvoiceDate, i.OutstandingAmount, l.Paid, 0m))
            .ToArray();
    }

    /// <summary>
    /// The settlement account comes from the payment method's default code; the first receipt test
    /// shows BANK posting to 1110. The debtors control code is fixed at 1200.
    /// </summary>
    private async Task<Guid> ReceiptAsync(string reference, decimal amount, PaymentMethod method, params (string Invoice, decimal Paid)[] lines) =>
        await Get<PostCustomerReceiptJournalEntry>().ExecuteAsync(_customerId, "CUS001", amount, DateTime.Today, reference, method, "1200",
            (await Get<IAccountingRepository>().GetAccountByCodeAsync(PaymentAccountCodes.GetDefaultAccountCode(method)))!.Id,
            await AllocationsAsync(lines));

    /// <summary>
    /// Settled invoices drop out of the outstanding list, so an empty dictionary means nothing is
    /// owed.
    /// </summary>
    private async Task<Dictionary<string, decimal>> OutstandingAsync() =>
        (await Get<ICustomerRepository>().GetCustomerOutstandingInvoicesAsync(_customerId)).ToDictionary(i => i.InvoiceNumber, i => i.OutstandingAmount);

    /// <summary>
    /// Each journal line is rendered as "code debit credit" with invariant formatting and then
    /// sorted, so the assertions do not depend on line order.
    /// </summary>
    private async Task<string[]> JournalAsync(Guid id)
    {
        var db = Get<RetailErpDbContext>();
        var codes = await db.Accounts.ToDictionaryAsync(a => a.Id, a => a.Code);
        return (await db.JournalEntries.Include(j => j.Lines).SingleAsync(j => j.Id == id)).Lines
            .Select(l => FormattableString.Invariant($"{codes[l.AccountId]} {l.Debit:0.00} {l.Credit:0.00}")).Order().ToArray();
    }

    [Fact]
    public async Task ReceiptDebitsBankCreditsDebtorsAndItsCreditIsAllocatedLater()
    {
        await StartAsync();
        await InvoiceAsync("INV001", 100m, 3);
        await InvoiceAsync("INV002", 200m, 2);

        // INV001 is 115.00 incl. and INV002 is 230.00. The 200.00 receipt allocates 115.00 to
        // INV001, leaving 85.00 unallocated.
        var journal = await ReceiptAsync("R001", 200m, PaymentMethod.BANK, ("INV001", 115m));

        Assert.Equal(["1110 200.00 0.00", "1200 0.00 200.00"], await JournalAsync(journal));
        Assert.Equal(new Dictionary<string, decimal> { ["INV002"] = 230m }, await OutstandingAsync());
        var credit = Assert.Single(await Get<AllocateCustomerReceiptToInvoices>().GetUnallocatedReceiptsAsync(_customerId));
        Assert.Equal(("R001", 200m, 115m, 85m), (credit.ReceiptReference, credit.ReceiptAmount, credit.AllocatedAmount, credit.UnallocatedAmount));

        // As AllocateCustomerPaymentsWindow: the 85.00 left on the receipt goes to INV002; more than is left is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(async () =>
            await Get<AllocateCustomerReceiptToInvoices>().ExecuteAsync(_customerId, "R001", await AllocationsAsync(("INV002", 100m))));
        await Get<AllocateCustomerReceiptToInvoices>().ExecuteAsync(_customerId, "R001", await AllocationsAsync(("INV002", 85m)));

        // 230.00 less the 85.00 allocated leaves 145.00 on INV002.
        Assert.Equal(new Dictionary<string, decimal> { ["INV002"] = 145m }, await OutstandingAsync());
        Assert.Empty(await Get<AllocateCustomerReceiptToInvoices>().GetUnallocatedReceiptsAsync(_customerId));
    }

    [Fact]
    public async Task AmendedReceiptReplacesTheOriginalAndCancelledReceiptReopensTheInvoice()
    {
        await StartAsync();
        await InvoiceAsync("INV001", 100m, 3);
        await ReceiptAsync("R001", 100m, PaymentMethod.BANK, ("INV001", 100m));

        // As ReceiveCustomerPaymentDialog in amend mode: the allocation's outstanding adds back what R001 allocated.
        var amended = await Get<AmendCustomerReceiptJournalEntry>().ExecuteAsync(_customerId, "CUS001", "R001", 115m, DateTime.Today, "R002",
            PaymentMethod.CASH, "1200", (await Get<IAccountingRepository>().GetAccountByCodeAsync("1100"))!.Id,
            (await AllocationsAsync(("INV001", 115m))).Select(a => a with { OutstandingAmount = 115m }).ToArray());

        // The amended receipt is posted as R002 for 115.00 CASH to account 1100.
        Assert.Equal(["1100 115.00 0.00", "1200 0.00 115.00"], await JournalAsync(amended));
        var receipt = Assert.Single(await Get<ICustomerRepository>().SearchCustomerReceiptsAsync("CUS001", false, null));
        Assert.Equal(("R002", 115m, "CASH"), (receipt.ReceiptReference, receipt.TotalAmount, receipt.PaymentMethod));
        // R002 covers INV001's full 115.00, so nothing stays outstanding.
        Assert.Empty(await OutstandingAsync());
        // After the amend, nothing remains posted under R001.
        Assert.Equal(0m, await Get<ICustomerRepository>().GetCustomerReceiptPostedAmountAsync(_customerId, "R001"));

        // As CancelCustomerCashPaymentWindow.BtnCancel_Click.
        var reversal = await Get<ReverseCustomerReceiptJournalEntry>().ExecuteAsync(_customerId, "CUS001", "R002", null, false);

        // The reversal swaps the receipt's sides.
        Assert.Equal(["1100 0.00 115.00", "1200 115.00 0.00"], await JournalAsync(reversal));
        Assert.Empty(await Get<ICustomerRepository>().SearchCustomerReceiptsAsync("CUS001", false, null));
        Assert.Equal(new Dictionary<string, decimal> { ["INV001"] = 115m }, await OutstandingAsync());
        // A second cancellation of the same receipt is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Get<ReverseCustomerReceiptJournalEntry>().ExecuteAsync(_customerId, "CUS001", "R002", null, false));
    }

    [Fact]
    public async Task AccountEnquiryListsDebtorsLinesWithRunningBalanceAndAllocatedInvoice()
    {
        await StartAsync();
        await InvoiceAsync("INV001", 100m, 5);
        await InvoiceAsync("INV002", 200m, 4);
        await ReceiptAsync("R001", 100m, PaymentMethod.BANK, ("INV002", 100m));

        var rows = await Get<GetCustomerAccountsReceivableLedger>().ExecuteAsync("CUS001", null, null, null);

        // The invoices of 115.00 and 230.00 bring the balance to 345.00. The 100.00 receipt,
        // allocated to INV002, brings it down to 245.00.
        Assert.Equal(
            [(115m, 0m, 115m, null), (230m, 0m, 345m, null), (0m, 100m, 245m, "INV002")],
            rows.Select(x => (x.Debit, x.Credit, x.RunningBalance, x.AllocatedInvoiceNumber)));

        // From a date between the invoices, the balance brought forward opens the running balance.
        var from = DateTime.SpecifyKind(DateTime.Today.AddDays(-5).AddHours(12), DateTimeKind.Utc);
        rows = await Get<GetCustomerAccountsReceivableLedger>().ExecuteAsync("CUS001", null, from, null);
        Assert.Equal([345m, 245m], rows.Select(x => x.RunningBalance));
    }

    [Fact]
    public async Task AccountEnquiryListsCreditNotesAgainstTheDebtor()
    {
        await StartAsync();
        await InvoiceAsync("INV001", 600m, 5);
        // As CustomerCreditNoteWindow posts a credit note of 100.00 plus 15% VAT.
        await new PostCustomerCreditNoteHandler(Get<RetailErpDbContext>()).HandleAsync(new PostCustomerCreditNoteCommand
        {
            CustomerId = _customerId, Reason = "Returned", CreditNoteDate = DateTime.Today,
            Lines = [new CreditNoteLineRequest { Description = "Service", Quantity = 1m, UnitPrice = 100m, VatRate = 0.15m }]
        });

        var rows = await Get<GetCustomerAccountsReceivableLedger>().ExecuteAsync("CUS001", null, null, null);

        // 600.00 excl. gives 690.00 incl.; the 115.00 credit note leaves 575.00.
        Assert.Equal([(690m, 0m, 690m), (0m, 115m, 575m)], rows.Select(x => (x.Debit, x.Credit, x.RunningBalance)));
    }

    [Fact]
    public async Task AgingPutsOutstandingInvoicesInDayBucketsLessUnallocatedCredit()
    {
        await StartAsync();
        await InvoiceAsync("INV001", 100m, 10);
        await InvoiceAsync("INV002", 200m, 45);
        await InvoiceAsync("INV003", 300m, 75);
        await InvoiceAsync("INV004", 400m, 200);
        // The receipt allocates 230.00 to INV002 and fully settles it, leaving 70.00 of
        // unallocated credit.
        await ReceiptAsync("R001", 300m, PaymentMethod.BANK, ("INV002", 230m));

        var aging = await Get<GetCustomerAccountsReceivableAging>().ExecuteAsync("CUS001", "1200", DateTime.Today);

        // The buckets hold INV001 at 115.00, nothing for the settled INV002, INV003 at 345.00 and
        // INV004 at 460.00. The total is 115.00 + 345.00 + 460.00 − 70.00 unallocated = 850.00.
        Assert.Equal(new GetCustomerAccountsReceivableAging.Result(115m, 0m, 345m, 0m, 460m, 850m, 70m), aging);
    }
}
