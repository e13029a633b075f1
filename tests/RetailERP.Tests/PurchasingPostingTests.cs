/*
 * OpenAsync must run first. It registers and starts the services, opens one scope in Sp that every
 * helper and assert then shares, and seeds supplier S001, products P1 and P3, and this year's
 * periods in that scope's context. GrvAsync and PayAsync stand in for the receive and pay dialogs.
 * Tests check results by summing journal lines per account code, or by reading the outstanding
 * invoices, ledger, balance and aging the use cases return. Since the scope is shared, those reads
 * go through the same context that wrote the rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Application.UseCases.Purchasing;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Tests;

/// <summary>
/// Purchasing and creditors through the use cases the windows call (GRV and SRV postings, purchase orders, supplier
/// payments, creditor ledger, AP balance and aging), made as BackOfficeCompositionRoot registers them, on a new books
/// file: journal figures, list rows, balances and aging buckets a user reads.
/// </summary>
[Collection("Books database")]
public sealed class PurchasingPostingTests : IDisposable
{
    private readonly TempBooksFile _books = new();
    /// <summary>
    /// Set by OpenAsync and null until then.
    /// </summary>
    private IServiceProvider Sp { get; set; } = null!;

    public void Dispose() => _books.Dispose();

    // The books file with supplier S001 and products P1 (100 + VAT) and P3 (250, no VAT) in this financial year.
    private async Task<(RetailErpDbContext Db, Guid SupplierId, ProductEntity P1, ProductEntity P3)> OpenAsync()
    {
        await TempBooksFile.RunStartupAsync(_books.Services(typeof(AuditRecorder), typeof(EnsurePostingAllowedInCurrentFinancialPeriod),
            typeof(PostGrvJournalEntry), typeof(PostSrvJournalEntry), typeof(CreateGrv), typeof(GetSupplierAccountsPayableBalance), typeof(CreatePurchaseOrder),
            typeof(SearchPurchaseOrders), typeof(PostSupplierPaymentJournalEntry), typeof(GetSupplierAccountsPayableLedger), typeof(GetSupplierAccountsPayableAging), typeof(AddJournalEntry)));

        // One scope serves the whole test, so the use cases, the repositories and the returned db
        // share a single context and unit of work.
        Sp = _books.Scope();
        var db = Sp.GetRequiredService<RetailErpDbContext>();
        var supplierId = Guid.NewGuid();
        db.Suppliers.Add(new SupplierEntity { Id = supplierId, SupplierCode = "S001", DisplayName = "SUPPLIER ONE", CompanyId = CompanySession.ActiveCompanyId, CreatedUtc = DateTime.UtcNow });
        // Inclusive cost is the ex cost times 1.15 for VAT items and the same figure otherwise, so
        // P1 is 100 ex / 115 incl and P3 is 250 both ways.
        ProductEntity Product(string sku, decimal cost, bool vat) => new()
        {
            Id = Guid.NewGuid(), Sku = sku, Name = sku, Class = 1, VatApplicable = vat, CostExVat = cost, CostInclVat = vat ? cost * 1.15m : cost,
            CompanyId = CompanySession.ActiveCompanyId, CreatedUtc = DateTime.UtcNow
        };
        ProductEntity p1 = Product("P1", 100m, true), p3 = Product("P3", 250m, false);
        db.Products.AddRange(p1, p3);
        // Periods for this year are created before saving, so postings dated today fall in a
        // period.
        await TempBooksFile.ThisYearsPeriodsAsync(Sp);
        await db.SaveChangesAsync();
        return (db, supplierId, p1, p3);
    }

    // ReceivePurchaseOrderDialog.Accept_Click: a GRV of P3 (250 a unit, no VAT) due dueDays from today.
    private Task<Guid> GrvAsync(Guid supplierId, ProductEntity p3, string number, decimal quantity, int dueDays) => Sp.GetRequiredService<CreateGrv>()
        .ExecuteAsync(supplierId, DateTime.Today, number, [new(p3.Id, quantity, 250m, 0m, 250m, 250m * quantity)], DateTime.Today.AddDays(dueDays));

    // PaySupplierDialog: outstanding invoices loaded for S001, paid by EFT from the bank account 1110 to AP 2100.
    private async Task PayAsync(decimal amount, params (string Invoice, decimal Paid)[] paid)
    {
        // Each allocation is found among S001's outstanding invoices by number and pairs that
        // invoice's current outstanding amount with the paid figure at the same position.
        var outstanding = await Sp.GetRequiredService<IPurchasingRepository>().GetSupplierOutstandingInvoicesAsync("S001");
        var bank = await Sp.GetRequiredService<IAccountingRepository>().GetAccountByCodeAsync("1110");
        await Sp.GetRequiredService<PostSupplierPaymentJournalEntry>().ExecuteAsync(new SupplierPaymentDto(Guid.Empty, "S001", DateTime.Today, PaymentMethod.BANK,
            bank.Id, "EFT1", null, amount, paid.Select(p => outstanding.Single(i => i.InvoiceNumber == p.Invoice)).Select((i, n) =>
                new SupplierPaymentAllocationDto(i.InvoiceId, i.InvoiceNumber, i.InvoiceDate, i.OutstandingAmount, paid[n].Paid, 0m)).ToArray()), "2100");
    }

    [Fact]
    public async Task MixedVatGrvCarriesLineVatAndTwoLineSrvPostsBothLines()
    {
        var (db, supplierId, p1, p3) = await OpenAsync();
        var sp = Sp;

        // ReceivePurchaseOrderDialog.Accept_Click: CostExVat, VatAmount (per unit), CostInclVat, LineTotal from each row.
        await sp.GetRequiredService<CreateGrv>().ExecuteAsync(supplierId, DateTime.Today, "GRV0000001",
            [new(p1.Id, 1m, 100m, 15m, 115m, 115m), new(p3.Id, 1m, 250m, 0m, 250m, 250m)], DateTime.Today.AddDays(30));

        // ReceiveSrvDialog.BtnAccept_Click: one posting per line of the voucher.
        var postSrv = sp.GetRequiredService<PostSrvJournalEntry>();
        (string Account, decimal Excl, decimal Tax)[] srvLines = [("6100", 200m, 30m), ("6300", 100m, 15m)];
        // Both SRV lines share supplier S002, number SRV0000001 and invoice INV77. The first line
        // posts with allowDuplicatePosting false and the second with true, and two journals with
        // that reference are expected.
        foreach (var l in srvLines)
            await postSrv.ExecuteAsync("S002", "SRV0000001", "INV77", l.Excl, l.Tax, DateTime.UtcNow, l.Account,
                CompanyGlCodes.DefaultVatInput, CompanyGlCodes.DefaultAccountsPayable, allowDuplicatePosting: l != srvLines[0]);

        // Maps account ids to codes so Sum can total one side of the lines per code, across
        // journals whose reference starts with the given prefix.
        var codes = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Id, a => a.Code);
        var journals = await db.JournalEntries.AsNoTracking().Include(j => j.Lines).ToListAsync();
        decimal Sum(string referenceStart, string code, Func<JournalEntryLineEntity, decimal> side) => journals
            .Where(j => j.Reference.StartsWith(referenceStart)).SelectMany(j => j.Lines).Where(l => codes[l.AccountId] == code).Sum(side);

        Assert.Equal((350m, 15.00m, 365.00m), (Sum("GRV|SUP:S001|", "1300", l => l.Debit), Sum("GRV|SUP:S001|", "2210", l => l.Debit), Sum("GRV|SUP:S001|", "2100", l => l.Credit)));
        Assert.Equal(2, journals.Count(j => j.Reference.StartsWith("SRV|SUP:S002|SRV:SRV0000001")));
        // The SRV totals are 200 to 6100, 100 to 6300, 30 + 15 = 45 to VAT input, and 230 + 115 =
        // 345 credited to AP.
        Assert.Equal((200m, 100m, 45m, 345m), (Sum("SRV|", "6100", l => l.Debit), Sum("SRV|", "6300", l => l.Debit), Sum("SRV|", "2210", l => l.Debit), Sum("SRV|", "2100", l => l.Credit)));

        var balance = sp.GetRequiredService<GetSupplierAccountsPayableBalance>();
        // Each supplier's AP balance equals what its own postings credited: 365 for S001 and 345
        // for S002.
        Assert.Equal((365.00m, 345.00m), (await balance.ExecuteAsync("S001"), await balance.ExecuteAsync("S002")));
    }

    [Fact]
    public async Task PurchaseOrderIsListedOpenWithItsLinesAndIsReceivedOnlyOnce()
    {
        var (_, _, p1, p3) = await OpenAsync();
        var create = Sp.GetRequiredService<CreatePurchaseOrder>();
        var search = Sp.GetRequiredService<SearchPurchaseOrders>();
        var purchasing = Sp.GetRequiredService<IPurchasingRepository>();

        // CreatePurchaseOrderDialog.BtnSave_Click, then PurchaseOrdersWindow.RefreshAsync and the print/import details.
        var orderDate = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc);
        // Order number, supplier code and the first SKU are passed in lower case, and the list
        // reads them back in upper case.
        await create.ExecuteAsync("po1001", "s001", orderDate, "Urgent", [new("p1", 2m, 100m, null), new("P3", 1m, 250m, "Box")]);
        var row = Assert.Single(await search.ExecuteAsync(null, 0, 50));
        Assert.Equal(("PO1001", "SUPPLIER ONE", "Open", "Urgent", "S001"), (row.PurchaseOrderNumber, row.SupplierName, row.Status, row.SupplierReference, row.SupplierCode));
        var details = await purchasing.GetPurchaseOrderDetailsAsync(row.Id);
        // Lines are sorted by SKU. The P1 line, saved without notes, is expected to read back with
        // "P1" as its notes.
        Assert.Equal(new[] { (p1.Id, 2m, 100m, "P1"), (p3.Id, 1m, 250m, "Box") },
            details!.Lines.OrderBy(l => l.ProductSku).Select(l => (l.ProductId, l.Quantity, l.UnitCost, l.Notes)).ToArray());
        // An order number already in use is refused even when passed in another case.
        await Assert.ThrowsAsync<InvalidOperationException>(() => create.ExecuteAsync("PO1001", "S001", orderDate, null, [new("P1", 1m, 100m, null)]));

        // ReceivePurchaseOrderDialog.Accept_Click after the GRV: the PO is marked received through the repository and unit
        // of work of ReceivePurchaseOrder (the scope's own); a second receipt is refused.
        await purchasing.MarkPurchaseOrderReceivedAsync(row.Id);
        // The scope's unit of work commits the change before the list is searched again, and
        // marking the same order a second time throws.
        await Sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        Assert.Equal("Received", Assert.Single(await search.ExecuteAsync(null, 0, 50)).Status);
        await Assert.ThrowsAsync<InvalidOperationException>(() => purchasing.MarkPurchaseOrderReceivedAsync(row.Id));
    }

    [Fact]
    public async Task SupplierPaymentCreditsBankDebitsApAndSettlesTheAllocatedGrvs()
    {
        var (db, supplierId, _, p3) = await OpenAsync();
        // Two GRVs of 250 and 500. The payment of 300 settles the first and takes 50 off the
        // second, leaving 450 outstanding.
        await GrvAsync(supplierId, p3, "GRV0000001", 1m, 30);
        await GrvAsync(supplierId, p3, "GRV0000002", 2m, 30);

        await PayAsync(300m, ("GRV0000001", 250m), ("GRV0000002", 50m));
        var payment = await db.JournalEntries.AsNoTracking().Include(j => j.Lines).SingleAsync(j => j.Reference.StartsWith("SUP:S001|PAY:EFT1|METHOD:BANK|"));
        var codes = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Id, a => a.Code);
        // The payment journal credits bank 1110 with 300 and debits AP 2100 with the same amount.
        Assert.Equal(new[] { ("1110", 0m, 300m), ("2100", 300m, 0m) }, payment.Lines.Select(l => (codes[l.AccountId], l.Debit, l.Credit)).OrderBy(l => l.Item1).ToArray());

        var outstanding = await Sp.GetRequiredService<IPurchasingRepository>().GetSupplierOutstandingInvoicesAsync("S001");
        Assert.Equal(("GRV0000002", 450m), (Assert.Single(outstanding).InvoiceNumber, outstanding[0].OutstandingAmount));
        // An allocation of 20 under a payment of only 10 is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => PayAsync(10m, ("GRV0000002", 20m)));
    }

    [Fact]
    public async Task CreditorLedgerRunsGrvLessPaymentToTheVerifiedApBalance()
    {
        var (_, supplierId, _, p3) = await OpenAsync();
        await GrvAsync(supplierId, p3, "GRV0000001", 1m, 30);
        await PayAsync(100m, ("GRV0000001", 100m));

        // SupplierAccountLookupWindow: From and To as the date pickers give them.
        var ledger = Sp.GetRequiredService<GetSupplierAccountsPayableLedger>();
        var today = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc);
        // The range runs from the start of today to one millisecond before tomorrow. The GRV
        // credits 250 and the payment debits 100, so the running balance goes 250, then 150.
        var rows = await ledger.ExecuteAsync("S001", null, today, today.AddDays(1).AddMilliseconds(-1));
        Assert.Equal(new[] { ("GRV|SUP:S001|REF:GRV0000001", 0m, 250m, 250m), ("PAY", 100m, 0m, 150m) },
            rows.Select(r => (r.Reference.StartsWith("SUP:S001|PAY:EFT1|") ? "PAY" : r.Reference, r.Debit, r.Credit, r.RunningBalance)).ToArray());
        // A range ending just before today holds no entries.
        Assert.Empty(await ledger.ExecuteAsync("S001", null, null, today.AddMilliseconds(-1)));

        // Verify AP: the supplier's balance is the ledger's closing balance.
        Assert.Equal(150m, await Sp.GetRequiredService<GetSupplierAccountsPayableBalance>().ExecuteAsync("S001"));
    }

    [Fact]
    public async Task SupplierAgingPutsOutstandingGrvsInBucketsByDaysPastDue()
    {
        var (_, supplierId, _, p3) = await OpenAsync();
        // These GRVs are due in 30 days and 45, 100 and 200 days past due, for 250, 500, 1000 and
        // 250. The 400 paid against the third leaves 600 on it.
        await GrvAsync(supplierId, p3, "GRV0000001", 1m, 30);
        await GrvAsync(supplierId, p3, "GRV0000002", 2m, -45);
        await GrvAsync(supplierId, p3, "GRV0000003", 4m, -100);
        await GrvAsync(supplierId, p3, "GRV0000004", 1m, -200);
        await PayAsync(400m, ("GRV0000003", 400m));

        // SupplierAgeAnalysisWindow: AP code 2100, as at today's end.
        var asOf = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc).AddDays(1).AddMilliseconds(-1);
        var aging = await Sp.GetRequiredService<GetSupplierAccountsPayableAging>().ExecuteAsync("S001", "2100", asOf);
        // The record's figures, in order, are 250 not yet due, 500, 0, 600, 250, and 1600 in
        // total.
        Assert.Equal(new GetSupplierAccountsPayableAging.Result(250m, 500m, 0m, 600m, 250m, 1600m), aging);
    }

    [Fact]
    public async Task SupplierExpenseIsOwedAndPaidAndFaultyStockCreditNoteLowersWhatIsOwed()
    {
        var (db, supplierId, _, p3) = await OpenAsync();
        await GrvAsync(supplierId, p3, "GRV0000001", 1m, 30);
        var ids = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Code, a => a.Id);

        // SupplierExpensesWindow.BtnPost_Click: INV-77, 200 ex VAT + 30 VAT to 6100.
        db.JournalEntries.Add(new JournalEntryEntity
        {
            Id = Guid.NewGuid(), EntryDateUtc = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc), JournalNumber = "EXP-INV-77",
            Reference = "EXP|SUP:S001|REF:INV-77", Memo = "SUPPLIEREXPENSE|SUPPLIER ONE|Rent|Rent", TotalDebit = 230m, TotalCredit = 230m,
            Lines = [new() { Id = Guid.NewGuid(), AccountId = ids["6100"], Debit = 200m }, new() { Id = Guid.NewGuid(), AccountId = ids["2100"], Credit = 230m, TaxAmount = 30m },
                new() { Id = Guid.NewGuid(), AccountId = ids["2210"], Debit = 30m }]
        });
        await db.SaveChangesAsync();

        // FaultyStockWindow.PostSupplierCreditNoteAsync: CN-55 for one P1 (100 + 15 VAT).
        await Sp.GetRequiredService<AddJournalEntry>().ExecuteAsync(new JournalEntryDto(Guid.NewGuid(), "CRN-1", DateTime.UtcNow, "CRN|SUP:S001|REF:CN-55",
            [new(ids["2100"], 115m, 0m, "CN-55", TaxAmount: -15m), new(ids["1300"], 0m, 100m, "CN-55"), new(ids["2210"], 0m, 15m, "CN-55")], 115m, 115m));

        // PaySupplierDialog's "Total owing" and Verify AP: 250 + 230 - 115; the expense is offered for allocation and paid.
        var purchasing = Sp.GetRequiredService<IPurchasingRepository>();
        var verifyAp = Sp.GetRequiredService<GetSupplierAccountsPayableBalance>();
        // Before payment, the outstanding list and the AP balance agree at 250 + 230 - 115 = 365.
        Assert.Equal((365m, 365m), ((await purchasing.GetSupplierOutstandingInvoicesAsync("S001")).Sum(i => i.OutstandingAmount), await verifyAp.ExecuteAsync("S001")));
        // Paying 115 against EXP-INV-77 leaves only GRV0000001, with the list, the aging total and
        // the AP balance all at 250.
        await PayAsync(115m, ("EXP-INV-77", 115m));

        var outstanding = Assert.Single(await purchasing.GetSupplierOutstandingInvoicesAsync("S001"));
        var asOf = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Utc).AddDays(1).AddMilliseconds(-1);
        var aging = await Sp.GetRequiredService<GetSupplierAccountsPayableAging>().ExecuteAsync("S001", "2100", asOf);
        Assert.Equal(("GRV0000001", 250m, 250m, 250m), (outstanding.InvoiceNumber, outstanding.OutstandingAmount, aging.Total, await verifyAp.ExecuteAsync("S001")));
    }
}
