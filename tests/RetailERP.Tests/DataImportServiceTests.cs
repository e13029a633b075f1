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
            await BooksDatabase.EnsureReadyAsync(db);
            db.Companies.Add(new CompanyEntity { Id = companyId, Name = "TEST CO", TradingName = "TEST CO", CreatedUtc = DateTime.UtcNow });
            db.Products.AddRange(
                new ProductEntity { Id = Guid.NewGuid(), Sku = "HAM01", Name = "HAMMER", Price = 90m, CompanyId = companyId, CreatedUtc = DateTime.UtcNow },
                new ProductEntity { Id = Guid.NewGuid(), Sku = "SAW01", Name = "SAW", Price = 70m, CompanyId = companyId, CreatedUtc = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }

        var (imported, skipped, summary) = await new DataImportService(_booksFile).CommitAsync(_csvFile, DataImportType.Products);

        Assert.Equal((0, 3), (imported, skipped));
        Assert.Equal("0 products imported, 3 skipped.", summary);
        await using (var db = OpenBooks())
        {
            Assert.Equal(90m, (await db.Products.AsNoTracking().SingleAsync(p => p.Sku == "HAM01")).Price);
            Assert.Equal(2, await db.Products.CountAsync());
            Assert.False(await db.ProductCategories.AnyAsync());
        }
    }
}
