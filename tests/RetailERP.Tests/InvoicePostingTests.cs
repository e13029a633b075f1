/*
 * Seeds a temporary books file with the default chart of accounts, one customer and one product,
 * accepts an invoice for that product through AcceptInvoice wired with PostSaleJournalEntry, then
 * checks what was stored. Each stage opens its own RetailErpDbContext on the same file. As a
 * result, the final asserts read saved rows rather than entities still tracked by the context that
 * wrote them.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Sales;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Sales;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Tests;

/// <summary>An accepted invoice of non-stock lines is seen as posted by the check Amend, Credit Note and Clean Invoice use.</summary>
[Collection("Books database")]
public class InvoicePostingTests : IDisposable
{
    /// <summary>
    /// A new file name for each test instance means no two tests share books, because xUnit builds
    /// a fresh instance for every test.
    /// </summary>
    private readonly string _booksFile = Path.Combine(Path.GetTempPath(), $"books-{Guid.NewGuid():N}.db");

    public void Dispose()
    {
        // Pooled SQLite connections can keep the file open, so the pools are cleared first to let
        // the delete succeed.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(_booksFile);
    }

    private RetailErpDbContext OpenBooks()
        => new(new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(_booksFile).Options);

    [Fact]
    public async Task AcceptedNonStockInvoiceIsPosted()
    {
        var customerId = Guid.NewGuid();
        var productId = Guid.NewGuid();
        await using (var db = OpenBooks())
        {
            await BooksDatabase.EnsureReadyAsync(db);
            await new AccountingRepository(db).EnsureDefaultChartOfAccountsAsync();
            db.Customers.Add(new CustomerEntity { Id = customerId, CustomerCode = "C001", DisplayName = "C001", IsActive = true, CompanyId = CompanySession.ActiveCompanyId, CreatedUtc = DateTime.UtcNow });
            db.Products.Add(new ProductEntity { Id = productId, Sku = "LABOUR", Name = "LABOUR", Class = 0, VatApplicable = true, Price = 115m, CompanyId = CompanySession.ActiveCompanyId, CreatedUtc = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }

        // As InvoiceView.AcceptDocumentAsync accepts it: 2 x LABOUR 115.00 incl. VAT.
        AcceptInvoice.Result invoice;
        await using (var db = OpenBooks())
        {
            var unitOfWork = new UnitOfWork(db);
            var companySettings = new CompanySettingsRepository(db);
            // 2 x 115.00 incl. VAT is 230.00, which splits as 200.00 ex VAT plus 30.00 VAT at 15%.
            // These are the three totals passed after the line.
            invoice = await new AcceptInvoice(new SalesRepository(db), unitOfWork, companySettings, new PostSaleJournalEntry(unitOfWork, new ProductRepository(db), companySettings))
                .ExecuteAsync(new CreateAcceptedInvoiceDto("INV00000001", customerId, DateTime.UtcNow,
                    [new CreateSaleLineDto(productId, "LABOUR", "LABOUR", 2m, 115m, 230m, 0m)], 200m, 30m, 230m));
        }

        await using (var db = OpenBooks())
        {
            // The product is non-stock, so acceptance must write no stock movement, and the
            // journal's debits must total the gross 230.00.
            Assert.False(await db.StockMovements.AnyAsync());
            Assert.Equal(230m, (await db.JournalEntries.Include(j => j.Lines).SingleAsync(j => j.Id == invoice.JournalId)).Lines.Sum(l => l.Debit));
            Assert.True(await InvoicePostingHelper.IsPostedAsync(db, invoice.InvoiceId, customerId, "INV00000001"));
        }
    }
}
