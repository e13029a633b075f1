/*
 * Each check opens a context on its own temporary file through UseBooks and lets
 * BooksDatabase.EnsureReadyAsync prepare it. It then calls the Infrastructure code that runs raw
 * SQLite: the product repository's category look-up, the named number sequences and the
 * operational cleaner.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Products;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Setup;

namespace RetailERP.Tests;

/// <summary>The raw SQLite statements of the Infrastructure, run on a books file made by the start-up code.</summary>
[Collection("Books database")]
public sealed class InfrastructureSqliteStatementTests : IDisposable
{
    /// <summary>
    /// A new file per instance keeps checks from seeing each other's rows or sequence values.
    /// </summary>
    private readonly string _booksFile = Path.Combine(Path.GetTempPath(), $"books-{Guid.NewGuid():N}.db");

    public void Dispose()
    {
        // Pooled Microsoft.Data.Sqlite connections keep the file open, so the pools are cleared
        // first to let the delete succeed.
        SqliteConnection.ClearAllPools();
        File.Delete(_booksFile);
    }

    private async Task<RetailErpDbContext> OpenReadyBooksAsync()
    {
        var db = new RetailErpDbContext(new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(_booksFile).Options);
        await BooksDatabase.EnsureReadyAsync(db);
        return db;
    }

    [Fact]
    public async Task ProductCreateLooksUpCategoryNameByIdAsStoredByEf()
    {
        await using var db = await OpenReadyBooksAsync();
        var category = new ProductCategoryEntity { Id = Guid.NewGuid(), CompanyId = CompanySession.ActiveCompanyId, Name = "HAND TOOLS", CreatedUtc = DateTime.UtcNow };
        db.ProductCategories.Add(category);
        await db.SaveChangesAsync();

        // As CreateProductUseCase: the repository resolves the category name while building the product.
        var repository = new ProductRepository(db);
        await repository.CreateAsync(new CreateProductDto("p001", "hammer", category.Id, null, null, true, 1, true, 100m, 115m, 50m, 150m, 172.5m, false, false, false));
        await db.SaveChangesAsync();

        Assert.Equal(category.Id, (await db.Products.AsNoTracking().SingleAsync()).CategoryId);
        // The repository leaves the connection closed after creating the product.
        Assert.Equal(System.Data.ConnectionState.Closed, db.Database.GetDbConnection().State);

        // The name only feeds a "Category" column the entity does not map, so it is read back from the look-up itself.
        var lookUp = typeof(ProductRepository).GetMethod("ResolveCategoryNameAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.Equal("HAND TOOLS", await (Task<string?>)lookUp.Invoke(repository, [category.Id, CancellationToken.None])!);
        Assert.Null(await (Task<string?>)lookUp.Invoke(repository, [Guid.NewGuid(), CancellationToken.None])!);
    }

    private static async Task<long> NextAsync(RetailErpDbContext db, string sequenceName)
    {
        // As ProformaInvoiceWindow.GetNextProformaNumberAsync.
        await db.Database.OpenConnectionAsync();
        try
        {
            // NextNumberAsync works on the raw connection, so the connection is opened first. It
            // is closed in finally even when the call throws.
            return await BooksDatabase.NextNumberAsync(db.Database.GetDbConnection(), sequenceName);
        }
        finally
        {
            await db.Database.CloseConnectionAsync();
        }
    }

    [Fact]
    public async Task NumberSequencesCountOnPerNameAcrossConnections()
    {
        await using (var db = await OpenReadyBooksAsync())
        {
            // Each name counts from 0 and goes up by one per call, independently of the other
            // names.
            Assert.Equal(0, await NextAsync(db, "ProformaInvoiceNumberSeq"));
            Assert.Equal(1, await NextAsync(db, "ProformaInvoiceNumberSeq"));
            Assert.Equal(0, await NextAsync(db, "OtherSeq"));
        }

        // Clearing the pools forces a fresh physical connection, so the values 2 and 1 show that
        // the counters are stored in the file.
        SqliteConnection.ClearAllPools();
        await using (var db = await OpenReadyBooksAsync())
        {
            Assert.Equal(2, await NextAsync(db, "ProformaInvoiceNumberSeq"));
            Assert.Equal(1, await NextAsync(db, "OtherSeq"));
        }
    }

    [Fact]
    public async Task OperationalCleanerEmptiesDocumentsAndMasterDataAndRestartsNumbering()
    {
        await using var db = await OpenReadyBooksAsync();
        db.Customers.Add(new CustomerEntity { Id = Guid.NewGuid(), CustomerCode = "CUS001", DisplayName = "TEST", CompanyId = CompanySession.ActiveCompanyId, CreatedUtc = DateTime.UtcNow });
        await db.SaveChangesAsync();
        await NextAsync(db, "ProformaInvoiceNumberSeq");
        await NextAsync(db, "OtherSeq");

        // The cleaner removes customers even past query filters and restarts
        // ProformaInvoiceNumberSeq at 0, while OtherSeq carries on at 1.
        await RetailErpOperationalDatabaseCleaner.ExecuteAsync(db);

        Assert.Equal(0, await db.Customers.IgnoreQueryFilters().CountAsync());
        Assert.Equal(0, await NextAsync(db, "ProformaInvoiceNumberSeq"));
        Assert.Equal(1, await NextAsync(db, "OtherSeq"));
    }
}
