/*
 * Runs the import service against SQLite books files in three ways. A preview parses a product CSV
 * by its header names and grades each row. A product commit skips codes already in the books.
 * Balance imports post journals whose totals are then summed by reference and by account. The
 * constructor writes the product CSV that the first two tests read; the balance test overwrites
 * that same path for each import type. Dispose clears the SQLite connection pools before deleting
 * the files, so no pooled connection is still holding the books file open.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Tests;

/// <summary>DataImportWizardWindow's preview and import of a STOCK csv file into a books file.</summary>
[Collection("Books database")]
public sealed class DataImportServiceTests : IDisposable
{
    /// <summary>
    /// Unique names keep each test instance on its own files.
    /// </summary>
    private readonly string _booksFile = Path.Combine(Path.GetTempPath(), $"books-{Guid.NewGuid():N}.db");
    private readonly string _csvFile = Path.Combine(Path.GetTempPath(), $"stock-{Guid.NewGuid():N}.csv");

    public DataImportServiceTests()
    {
        // Columns are read by header name, so they stand in another order than the export writes them.
        File.WriteAllLines(_csvFile,
        [
            "DESCRIP,STOCKNO,COST,RETAILA,CATEGORY,TAXCODE,INSTOCK 0",
            "Claw hammer,HAM01,60,100,Tools,1,5",
            "Wood saw,SAW01,80,,Tools,0,2",
            ",BAD01,1,2,Tools,1,0",
        ]);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(_booksFile);
        File.Delete(_csvFile);
    }

    /// <summary>
    /// Opens a new context on the temporary file each time, so reads after the commit see only what
    /// was saved.
    /// </summary>
    private RetailErpDbContext OpenBooks()
        => new(new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(_booksFile).Options);

    [Fact]
    public void PreviewReadsProductRowsByHeaderName()
    {
        var rows = new DataImportService(_booksFile).Preview(_csvFile, DataImportType.Products);

        Assert.Equal(["HAM01", "SAW01", "BAD01"], rows.Select(r => r.Code));
        Assert.Equal(ImportRowStatus.OK, rows[0].Status);
        Assert.Equal("Claw hammer", rows[0].Name);
        Assert.Equal(ImportRowStatus.Warning, rows[1].Status);
        Assert.Equal(ImportRowStatus.Error, rows[2].Status);
    }

    [Fact]
    public async Task CommitOnBooksFileSkipsProductsAlreadyThere()
    {
        // A commit that adds rows ends in AuditSideEffects, which needs the running App (WPF); this one adds none.
        var companyId = Guid.NewGuid();
        await using (var db = OpenBooks())
        {
            // The schema is made ready before the company and products are added.
            await BooksDatabase.EnsureReadyAsync(db);
            db.Companies.Add(new CompanyEntity { Id = companyId, Name = "TEST CO", TradingName = "TEST CO", CreatedUtc = DateTime.UtcNow });
            db.Products.AddRange(
                new ProductEntity { Id = Guid.NewGuid(), Sku = "HAM01", Name = "HAMMER", Price = 90m, CompanyId = companyId, CreatedUtc = DateTime.UtcNow },
                new ProductEntity { Id = Guid.NewGuid(), Sku = "SAW01", Name = "SAW", Price = 70m, CompanyId = companyId, CreatedUtc = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }

        // HAM01 and SAW01 already exist and BAD01 fails validation, so all three rows are skipped
        // and nothing reaches the audit step.
        var (imported, skipped, summary) = await new DataImportService(_booksFile).CommitAsync(_csvFile, DataImportType.Products);

        Assert.Equal((0, 3), (imported, skipped));
        Assert.Equal("0 products imported, 3 skipped.", summary);
        await using (var db = OpenBooks())
        {
            // HAM01 keeps its stored 90.00 rather than the CSV's 100, and the Tools category is
            // not created.
            Assert.Equal(90m, (await db.Products.AsNoTracking().SingleAsync(p => p.Sku == "HAM01")).Price);
            Assert.Equal(2, await db.Products.CountAsync());
            Assert.False(await db.ProductCategories.AnyAsync());
        }
    }

    [Fact]
    public async Task DebtorAndCreditorBalancesPostAgainstTheSuspenseAccount()
    {
        // This test uses its own books file from TempBooksFile; only the CSV path is shared with
        // the class.
        using var books = new TempBooksFile();
        await TempBooksFile.RunStartupAsync(books.Services());
        // As DataImportWizardWindow: the active company's books, AR 1200 and AP 2100 picked for the balances.
        var connectionString = CompanyDatabaseConnection.ResolveActiveConnectionString(AppContext.BaseDirectory);
        var service = new DataImportService(connectionString);
        await using var db = new RetailErpDbContext(new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(connectionString).Options);
        var accounts = await db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Code, a => a.Id);

        // The opening trial balance moves the control balances to 3900; debtor and creditor balances then post the controls.
        // Each commit ends in AuditSideEffects, which needs the running App (WPF); its journal is saved before that.
        foreach (var (type, rows, account) in new[]
        {
            (DataImportType.OpeningBalances, new[] { "ACCNO,NAME,ACTYPE,OPENBAL", "1200,DEBTORS,L,12500", "2100,CREDITORS,L,-8000", "3100,CAPITAL,L,-4500" }, (Guid?)null),
            (DataImportType.DebtorBalances, ["ACCNO,NAME,AMOUNT", "C100,FIRST,7500", "C200,SECOND,5000"], accounts["1200"]),
            (DataImportType.CreditorBalances, ["CRNO,NAME,AMOUNT", "S100,FIRST,-5000", "S200,SECOND,-3000"], accounts["2100"]),
        })
        {
            File.WriteAllLines(_csvFile, rows);
            // The throw is expected, and because the journal is saved before the audit step, each
            // posting still remains in the books.
            await Assert.ThrowsAnyAsync<Exception>(() => service.CommitAsync(_csvFile, type, new DateTime(2026, 3, 1), glAccountId: account));
        }

        // The same debtor balances committed again post nothing more.
        File.WriteAllLines(_csvFile, ["ACCNO,NAME,AMOUNT", "C100,FIRST,7500", "C200,SECOND,5000"]);
        // Committing the same debtor balances again returns zero imported with a message instead
        // of throwing.
        var (imported, _, summary) = await service.CommitAsync(_csvFile, DataImportType.DebtorBalances, new DateTime(2026, 3, 1), glAccountId: accounts["1200"]);
        Assert.Equal(0, imported);
        Assert.StartsWith("Not posted: debtor balances were already imported", summary);

        var lines = await db.JournalEntryLines.AsNoTracking().Select(l => new { l.JournalEntry.Reference, l.Account.Code, l.Debit, l.Credit }).ToListAsync();
        // The opening journal balances at 12,500.00, the debtors journal is 7,500.00 + 5,000.00 =
        // 12,500.00, and the creditors journal is 5,000.00 + 3,000.00 = 8,000.00.
        Assert.Equal([("MIGRATION-CREDITORS", 8000m, 8000m), ("MIGRATION-DEBTORS", 12500m, 12500m), ("MIGRATION-OPENBAL", 12500m, 12500m)],
            lines.GroupBy(l => l.Reference).OrderBy(j => j.Key).Select(j => (j.Key, j.Sum(l => l.Debit), j.Sum(l => l.Credit))));
        // 3900 nets to zero once the debtor and creditor journals have cleared what the opening
        // balance put there. That leaves 1200 and 2100 at their opening figures and 3100 at
        // −4,500.00.
        Assert.Equal([("1200", 12500m), ("2100", -8000m), ("3100", -4500m), ("3900", 0m)],
            lines.GroupBy(l => l.Code).OrderBy(a => a.Key).Select(a => (a.Key, a.Sum(l => l.Debit - l.Credit))));
    }
}
