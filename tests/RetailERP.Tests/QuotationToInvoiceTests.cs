/*
 * Drives a quotation through conversion to a sales order and into an accepted invoice using the
 * same use cases the back-office views call, then checks the posted journal, the product's stock
 * and its stock movement. The first test opens a fresh context over one temporary SQLite books
 * file for each step, so every step reads only what the step before it saved. A second test shows
 * that amending a converted sales order is refused and leaves the order as it was, and a third
 * parses a semicolon-separated supplier quote. The file path belongs to the test instance, and
 * Dispose removes the file.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Accounting;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Sales;
using RetailERP.Application.Pricing;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Sales;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Views.Sales;

namespace RetailERP.Tests;

/// <summary>
/// Quotation → sales order → accepted invoice, through the use cases that QuotationView and InvoiceView call,
/// on a books file made by the start-up code.
/// </summary>
[Collection("Books database")]
public class QuotationToInvoiceTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance, and xUnit builds a new instance for each test, so no two tests
    /// share a books file.
    /// </summary>
    private readonly string _booksFile = Path.Combine(Path.GetTempPath(), $"books-{Guid.NewGuid():N}.db");

    public void Dispose()
    {
        // Pooled SQLite connections can keep the file open after the contexts are disposed;
        // clearing the pools first lets File.Delete remove it.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(_booksFile);
    }

    /// <summary>
    /// Each call gives a new context with nothing tracked, so assertions made through it see saved
    /// rows rather than entities still held in memory.
    /// </summary>
    private RetailErpDbContext OpenBooks()
        => new(new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(_booksFile).Options);

    [Fact]
    public async Task AcceptedInvoiceFromConvertedQuotationPostsJournalAndMovesStock()
    {
        var customerId = Guid.NewGuid();
        var productId = Guid.NewGuid();

        await using (var db = OpenBooks())
        {
            // The schema and the default chart of accounts must exist before seeding, because the
            // journal checks below find the accounts by their default GL codes.
            await BooksDatabase.EnsureReadyAsync(db);
            await new AccountingRepository(db).EnsureDefaultChartOfAccountsAsync();

            db.Customers.Add(new CustomerEntity
            {
                Id = customerId,
                CustomerCode = "CUS001",
                DisplayName = "TEST CUSTOMER",
                IsActive = true,
                CompanyId = CompanySession.ActiveCompanyId,
                CreatedUtc = DateTime.UtcNow
            });
            // The assertions rest on CostExVat 60 and stock 10: selling 2 costs 120 and leaves 8.
            db.Products.Add(new ProductEntity
            {
                Id = productId,
                Sku = "ITEM01",
                Name = "TEST ITEM",
                Class = 1,
                VatApplicable = true,
                CostExVat = 60m,
                Price = 115m,
                StockQuantity = 10m,
                StockOnHand = 10m,
                CompanyId = CompanySession.ActiveCompanyId,
                CreatedUtc = DateTime.UtcNow
            });

            // As QuotationView saves a quotation: 2 x 115.00 incl. VAT.
            db.Quotations.Add(new QuotationEntity
            {
                Id = Guid.NewGuid(),
                QuotationNumber = "QT00000001",
                CustomerId = customerId,
                CustomerCode = "CUS001",
                CustomerName = "TEST CUSTOMER",
                CompanyId = CompanySession.ActiveCompanyId,
                CreatedUtc = DateTime.UtcNow,
                Status = "Open",
                ExchangeRate = 1m,
                Subtotal = 200m,
                TaxTotal = 30m,
                GrandTotal = 230m,
                Lines = { new QuotationLineEntity { ProductId = productId, Sku = "ITEM01", Description = "TEST ITEM", Quantity = 2m, UnitPrice = 115m, LineTotal = 230m } }
            });

            await db.SaveChangesAsync();
        }

        // Convert to Sales Order (QuotationView.OpenQuotationListForConvertToSalesOrderAsync).
        Guid salesOrderId;
        await using (var db = OpenBooks())
        {
            var quotation = await db.Quotations.Include(q => q.Lines).SingleAsync();
            var lines = quotation.Lines
                .Select(l =>
                {
                    // Both price arguments are the VAT-inclusive 115; for 2 units at a 0.15 rate
                    // this gives the 200 excl, 30 tax and 230 incl that the later assertions
                    // expect.
                    var (excl, tax, incl) = SalesTransactionLineTotals.CalculateLine(l.Quantity, l.UnitPrice, l.UnitPrice, 0m, true, true, 0.15m);
                    return new CreateSalesOrderLineDto(l.ProductId, l.Sku!, l.Description!, l.Quantity, l.UnitPrice, 0m, tax, excl, incl);
                })
                .ToList();

            // The status is set on the quotation tracked by the same context that the sales order
            // use case is given.
            quotation.Status = "Converted";

            // The header totals are summed from the calculated lines so that they agree with them:
            // 200, 30 and 230.
            var salesOrder = await new AcceptSalesOrder(new SalesRepository(db), new UnitOfWork(db)).ExecuteAsync(
                new UpsertAcceptedSalesOrderDto(
                    "SO00000001",
                    quotation.CustomerId,
                    DateTime.UtcNow,
                    lines,
                    lines.Sum(l => l.TotalExcl),
                    lines.Sum(l => l.Tax),
                    lines.Sum(l => l.LineTotal)));

            // Only the id leaves this block; the next context reloads the order by it.
            salesOrderId = salesOrder.Id;
            Assert.Equal(230m, salesOrder.GrandTotal);
        }

        // Import the sales order into an invoice and accept it (InvoiceView.AcceptDocumentAsync).
        AcceptInvoice.Result invoice;
        await using (var db = OpenBooks())
        {
            var salesOrder = await db.SalesOrders.Include(s => s.Lines).SingleAsync(s => s.Id == salesOrderId);
            var unitOfWork = new UnitOfWork(db);
            var companySettings = new CompanySettingsRepository(db);
            // The same unit of work and company settings go to both the invoice use case and the
            // journal posting it is given, so both work on this one context.
            var acceptInvoice = new AcceptInvoice(
                new SalesRepository(db),
                unitOfWork,
                companySettings,
                new PostSaleJournalEntry(unitOfWork, new ProductRepository(db), companySettings));

            // SourceSalesOrderId ties the invoice to the order it was imported from; the lines and
            // totals are copied from the order as it was saved.
            invoice = await acceptInvoice.ExecuteAsync(
                new CreateAcceptedInvoiceDto(
                    "INV00000001",
                    salesOrder.CustomerId,
                    DateTime.UtcNow,
                    salesOrder.Lines.Select(l => new CreateSaleLineDto(l.ProductId, l.Sku!, l.Description!, l.Quantity, l.UnitPrice, l.LineTotal, l.Discount)).ToList(),
                    salesOrder.Subtotal,
                    salesOrder.TaxTotal,
                    salesOrder.GrandTotal,
                    SourceSalesOrderId: salesOrder.Id));
        }

        await using (var db = OpenBooks())
        {
            var journal = await db.JournalEntries.Include(j => j.Lines).SingleAsync(j => j.Id == invoice.JournalId);
            // Maps each account id to its code so journal lines can be summed per GL code; a line
            // whose account is not in the table would throw in the lookup.
            var accounts = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Id, a => a.Code);
            decimal Debit(string code) => journal.Lines.Where(l => accounts[l.AccountId] == code).Sum(l => l.Debit);
            decimal Credit(string code) => journal.Lines.Where(l => accounts[l.AccountId] == code).Sum(l => l.Credit);

            // The 230 receivable equals 200 revenue plus 30 output VAT; cost of sales is 2 × 60 =
            // 120, taken out of inventory.
            Assert.Equal(230m, Debit(CompanyGlCodes.DefaultAccountsReceivable));
            Assert.Equal(200m, Credit(CompanyGlCodes.DefaultSalesRevenue));
            Assert.Equal(30m, Credit(CompanyGlCodes.DefaultVatOutput));
            Assert.Equal(120m, Debit(CompanyGlCodes.DefaultCostOfGoodsSold));
            Assert.Equal(120m, Credit(CompanyGlCodes.DefaultInventory));

            var product = await db.Products.AsNoTracking().SingleAsync(p => p.Id == productId);
            // The 10 on hand less the 2 invoiced.
            Assert.Equal(8m, product.StockQuantity);

            // SingleAsync also proves that exactly one movement exists for the product, the one
            // the invoice made.
            var movement = await db.StockMovements.AsNoTracking().SingleAsync(m => m.ProductId == productId);
            Assert.Equal(-2m, movement.QuantityChange);
            Assert.Equal("INV00000001", movement.Reference);
            Assert.Equal("Accepted", (await db.Invoices.AsNoTracking().SingleAsync()).Status);
        }
    }

    [Fact]
    public async Task AmendOfAConvertedSalesOrderIsRefused()
    {
        // Here the books file comes from TempBooksFile, and disposing it at the end of the test
        // removes it.
        using var books = new TempBooksFile();
        await TempBooksFile.RunStartupAsync(books.Services(typeof(AcceptSalesOrder)));
        var customerId = Guid.NewGuid();
        await books.Run<RetailErpDbContext, int>(db => { db.Customers.Add(TempBooksFile.Customer(customerId)); return db.SaveChangesAsync(); });

        // As SalesOrderView.AcceptDocumentAsync accepts SO00000001 (quantity x 115.00 incl. VAT), and again when it is amended.
        Task<SalesOrderDto> AcceptAsync(decimal quantity) => books.Run<AcceptSalesOrder, SalesOrderDto>(u => u.ExecuteAsync(new UpsertAcceptedSalesOrderDto(
            "SO00000001", customerId, DateTime.UtcNow,
            [new CreateSalesOrderLineDto(Guid.NewGuid(), "ITEM01", "TEST ITEM", quantity, 115m, 0m, 15m * quantity, 100m * quantity, 115m * quantity)],
            100m * quantity, 15m * quantity, 115m * quantity)));
        // Quantity 1 gives 100 excl, 15 VAT and 115 incl; using the same number again below makes
        // the second call an amend.
        await AcceptAsync(1m);

        // As InvoiceView.AcceptDocumentAsync marks the sales order it imported once its invoice is accepted.
        await books.Run<RetailErpDbContext, int>(async db => { (await db.SalesOrders.SingleAsync()).Status = "Converted"; return await db.SaveChangesAsync(); });

        // Quantity 2 under the same number, after the status change, is refused with exactly this
        // message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => AcceptAsync(2m));
        Assert.Equal("Sales Order SO00000001 is Converted and cannot be amended.", refused.Message);
        // Reloaded untracked in a new Run: the status, the total of 115 and the quantity of 1 show
        // that nothing of the refused amend was saved.
        var salesOrder = await books.Run<RetailErpDbContext, SalesOrderEntity>(db => db.SalesOrders.AsNoTracking().Include(s => s.Lines).SingleAsync());
        Assert.Equal(("Converted", 115m, 1m), (salesOrder.Status, salesOrder.GrandTotal, salesOrder.Lines.Single().Quantity));
    }

    [Fact]
    public void SemicolonSupplierQuoteKeepsDecimalCommaNumbersWhole()
    {
        var csv = Path.Combine(Path.GetTempPath(), $"quote-{Guid.NewGuid():N}.csv");
        // A header plus one row, with semicolons between fields and commas as decimal marks;
        // splitting on commas would break 2,5 and 12,50 into extra fields.
        File.WriteAllLines(csv, ["Id;Description;QReq;UnitPr", "HAM01;Claw hammer;2,5;12,50"]);
        try
        {
            var result = SupplierQuoteImportService.ParseFile(csv);
            Assert.Null(result.Error);
            var line = Assert.Single(result.Lines);
            // 2,5 must read as 2.5 and 12,50 as 12.50 into Quantity and UnitCostExVat.
            Assert.Equal((2.5m, 12.50m), (line.Quantity, line.UnitCostExVat));
        }
        finally { File.Delete(csv); }
    }
}
