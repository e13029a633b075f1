/*
 * Drives start-up reset and the master data jobs through the same use cases and repositories the
 * back-office windows resolve, each test on a new temporary books file. These jobs are customers,
 * suppliers, products, the audit trail, SMTP settings, backup and restore, and Excel export.
 * StartAsync must run first: it registers the persistence services plus the listed use cases and
 * runs start-up. After that, Run resolves a service in a new scope per call, so every step commits
 * before the next reads. Switching company changes the static CompanySession, and the audit test
 * sets the static CurrentUserSession, which Dispose clears before the books file goes.
 */
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Customers;
using RetailERP.Application.Dtos.Products;
using RetailERP.Application.Dtos.Suppliers;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Application.UseCases.Customers;
using RetailERP.Application.UseCases.Products;
using RetailERP.Application.UseCases.Suppliers;
using RetailERP.Infrastructure.Backup;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Tests;

/// <summary>Start-up reset and the master data jobs, through the classes their windows call, on a new books file.</summary>
[Collection("Books database")]
public sealed class MasterDataTests : IDisposable
{
    private readonly TempBooksFile _books = new();

    public void Dispose()
    {
        // CurrentUserSession is static, so a user set by one test would otherwise carry over into
        // the next.
        CurrentUserSession.Clear();
        _books.Dispose();
    }

    /// <summary>The composition root's persistence registrations plus the use cases the windows take, as it registers them.</summary>
    private Task StartAsync() => TempBooksFile.RunStartupAsync(_books.Services(typeof(AuditRecorder), typeof(GetAuditTrail), typeof(CreateCustomerUseCase),
        typeof(UpdateCustomerUseCase), typeof(CreateSupplierUseCase), typeof(CreateProductUseCase), typeof(UpdateProductUseCase), typeof(DeleteProductUseCase)));

    /// <summary>Resolves <typeparamref name="TService"/> in a scope of its own, as each window action does.</summary>
    private Task<T> Run<TService, T>(Func<TService, Task<T>> action) where TService : notnull => _books.Run(action);

    private Task<CustomerDto> AddCustomerAsync(string code, string name) => Run<CreateCustomerUseCase, CustomerDto>(u =>
        u.ExecuteAsync(new CreateCustomerDto(code, name, "1 MAIN ROAD", "0001", null, null, null, null, null)));

    private Task<string[]> CustomerCodesAsync() => Run<ICustomerRepository, string[]>(async r =>
        (await r.GetAllAsync()).Select(c => c.CustomerCode).Order().ToArray());

    /// <summary>A licence allowing two companies, prepared as App.OnStartup prepares them.</summary>
    private static async Task<IReadOnlyList<CompanyCatalogEntry>> TwoCompaniesAsync()
    {
        // Builds a catalog of two companies. Only catalog[1] is provisioned, with forceReset so
        // its books start empty, and the tests switch to it to work in the second company.
        await CompanyCatalog.SyncAsync(2);
        var catalog = await CompanyCatalog.LoadAsync(2);
        await SecondaryDatabaseProvisioner.EnsureCompanyDatabaseReadyAsync(catalog[1], forceReset: true);
        return catalog;
    }

    /// <summary>
    /// Sets the static active company, so each later scope reads and writes this entry's database,
    /// as the separate customer lists show.
    /// </summary>
    private static void Switch(CompanyCatalogEntry e) => CompanySession.Set(e.Id, e.DisplayName, e.DatabaseName, e.IsPrimary);

    [Fact]
    public async Task ResetSecondaryDatabasesEmptiesOnlyTheSecondaryBooks()
    {
        await StartAsync();
        var catalog = await TwoCompaniesAsync();
        await AddCustomerAsync("ACME01", "ACME");
        Switch(catalog[1]);
        await AddCustomerAsync("BETA01", "BETA");
        // The second company sees only its own customer, so the two sets of books are separate
        // before the reset.
        Assert.Equal(["BETA01"], await CustomerCodesAsync());

        // App.RunResetSecondaryDatabasesAsync runs in a process of its own (--reset-secondary-databases): no connection is open.
        SqliteConnection.ClearAllPools();
        // Reset is given the whole catalog, yet the asserts expect only the secondary books
        // emptied: no customers, a single admin login and setup not complete. Meanwhile catalog[0]
        // keeps the customer it had.
        await SecondaryDatabaseProvisioner.ResetSecondaryDatabasesAsync(catalog);

        Assert.Empty(await CustomerCodesAsync());
        Assert.Equal(["admin"], await Run<IAppUserRepository, string[]>(async r => (await r.GetAllAsync()).Select(u => u.LoginName).ToArray()));
        Assert.False(await Run<ICompanySettingsRepository, bool>(s => s.IsInitialSetupCompleteAsync()));
        Switch(catalog[0]);
        Assert.Equal(["ACME01"], await CustomerCodesAsync());
    }

    [Fact]
    public async Task CustomersCreatedAndUpdatedAreFoundBySearchInAnyCase()
    {
        await StartAsync();
        var created = await AddCustomerAsync("CUS001", "Acme Hardware");
        await AddCustomerAsync("CUS002", "Beta Stores");

        // As EditCustomerDialog returns it to CustomersView.
        await Run<UpdateCustomerUseCase, CustomerDto?>(u => u.ExecuteAsync(created.Id, new UpdateCustomerDto(
            "CUS001", "Acme Hardware (Pty) Ltd", "1 MAIN ROAD", "0001", "JOHN", "john@acme.test", "011 555 0101", "4123456789", null, false)));

        // Search matches a fragment of the updated name in any case, and still returns the
        // customer after the update made it inactive.
        var found = Assert.Single(await Run<ICustomerRepository, IReadOnlyList<CustomerDto>>(r => r.SearchAsync("acme HARD")));
        Assert.Equal(("CUS001", "Acme Hardware (Pty) Ltd", "john@acme.test", "4123456789", false),
            (found.CustomerCode, found.DisplayName, found.Email, found.VatNumber, found.IsActive));
        Assert.Equal(["CUS002"], (await Run<ICustomerRepository, IReadOnlyList<CustomerDto>>(r => r.SearchAsync("beta"))).Select(c => c.CustomerCode));
        // Order() sorts the codes, so this assert does not depend on stored order.
        Assert.Equal(["CUS001", "CUS002"], await CustomerCodesAsync());

        // Found still when 250 customers stand before it in the stored order.
        await Run<RetailErpDbContext, int>(db =>
        {
            // The fixed GUIDs place these rows ahead of CUS002 in stored order. Their codes run
            // C001 to C250 and none matches "beta", so a search that filtered only a leading batch
            // of rows would miss CUS002.
            for (var i = 1; i <= 250; i++)
                db.Customers.Add(new CustomerEntity { Id = Guid.Parse($"00000000-0000-0000-0000-{i:D12}"), CustomerCode = $"C{i:D3}",
                    DisplayName = "OTHER STORES", IsActive = true, CompanyId = CompanySession.ActiveCompanyId, CreatedUtc = DateTime.UtcNow });
            return db.SaveChangesAsync();
        });
        Assert.Equal(["CUS002"], (await Run<ICustomerRepository, IReadOnlyList<CustomerDto>>(r => r.SearchAsync("beta"))).Select(c => c.CustomerCode));
    }

    [Fact]
    public async Task SuppliersCreatedAndUpdatedAreReadBackByCode()
    {
        await StartAsync();
        // The code is passed padded with spaces and with payment terms of 0. The asserts expect
        // the code trimmed, the terms read back as 30 and the supplier active.
        var created = await Run<CreateSupplierUseCase, SupplierDto>(u => u.ExecuteAsync(new CreateSupplierDto(
            " SUP001 ", "Tool Wholesalers", "2 DEPOT ROAD", null, null, null, "0002", null, null, null, null, null, 0)));
        Assert.Equal(("SUP001", 30, true), (created.SupplierCode, created.PaymentTermsDays, created.IsActive));

        // As SuppliersView.UpdateSupplierAsync saves EditSupplierDialog's result.
        await Run<IServiceProvider, SupplierDto?>(async sp =>
        {
            // The update goes through the repository rather than a use case, and the scope's unit
            // of work then commits it. Both come from the same scope, so they share one context.
            var updated = await sp.GetRequiredService<ISupplierRepository>().UpdateAsync(created.Id, new UpdateSupplierDto(
                "Tool Wholesalers CC", "orders@tools.test", null, false, "2 DEPOT ROAD", null, null, null, "0002", "MARY", null, null, 60));
            await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
            return updated;
        });

        // A lower-case code finds the supplier stored as SUP001, and search matches the new name
        // regardless of case.
        var read = await Run<ISupplierRepository, SupplierDto?>(r => r.GetByCodeAsync("sup001"));
        Assert.Equal(("Tool Wholesalers CC", "orders@tools.test", 60, false),
            (read!.DisplayName, read.Email, read.PaymentTermsDays, read.IsActive));
        Assert.Single(await Run<ISupplierRepository, IReadOnlyList<SupplierDto>>(r => r.SearchAsync("wholesalers cc")));
    }

    [Fact]
    public async Task ProductsUpdatedAndDeleted()
    {
        await StartAsync();
        // SKU and name are passed in lower case and expected back in upper case. The figures 100,
        // 115, 50, 149.57 and 172 are the ones ProductPricingTests derives for a 50% markup on 100
        // ex VAT.
        var product = await Run<CreateProductUseCase, ProductDto>(u => u.ExecuteAsync(new CreateProductDto(
            "ham01", "claw hammer", Guid.Empty, null, null, true, 1, true, 100m, 115m, 50m, 149.57m, 172m, false, false, false)));
        Assert.Equal(("HAM01", "CLAW HAMMER", 172m), (product.Sku, product.Name, product.SellInclVat));

        // As ProductsView saves EditProductDialog's result: a new cost and selling price.
        var updated = await Run<UpdateProductUseCase, ProductDto>(u => u.ExecuteAsync(product.Id, new UpdateProductDto(
            "ham01", "claw hammer 16oz", Guid.Empty, "6001234567890", null, true, 1, true, 120m, 138m, 50m, 179.13m, 206m, false, false, false)));
        Assert.Equal(("CLAW HAMMER 16OZ", "6001234567890", 120m, 206m), (updated.Name, updated.Barcode, updated.CostExVat, updated.SellInclVat));
        var read = await Run<IProductRepository, ProductDto?>(r => r.GetBySkuAsync("ham01"));
        Assert.Equal(("CLAW HAMMER 16OZ", 206m), (read!.Name, read.SellInclVat));

        // Deleting an existing product reports true and the product can no longer be read. A
        // second delete of the same id reports false rather than throwing.
        Assert.True(await Run<DeleteProductUseCase, bool>(u => u.ExecuteAsync(product.Id)));
        Assert.Null(await Run<IProductRepository, ProductDto?>(r => r.GetByIdAsync(product.Id)));
        Assert.False(await Run<DeleteProductUseCase, bool>(u => u.ExecuteAsync(product.Id)));
    }

    [Fact]
    public async Task AuditTrailListsRecordedEntriesByEntityActionUserAndPeriod()
    {
        await StartAsync();
        var admin = await Run<IServiceProvider, RetailERP.Application.Dtos.Setup.AppUserDto>(async sp =>
        {
            // This year's financial periods are created first so that entries recorded now fall
            // into a period. The single user left after start-up is made current, and its login
            // appears as the actor on each row.
            await TempBooksFile.ThisYearsPeriodsAsync(sp);
            await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
            return (await sp.GetRequiredService<IAppUserRepository>().GetAllAsync()).Single();
        });
        CurrentUserSession.Set(new UserContext(admin.Id, admin.LoginName, admin.Role, true));

        var period = await Run<IServiceProvider, RetailERP.Application.Dtos.Accounting.FinancialPeriodDto?>(async sp =>
        {
            var audit = sp.GetRequiredService<AuditRecorder>();
            await audit.RecordAsync("Created", "Customer", "1", "CUS001", "Customer ACME created");
            await audit.RecordAsync("Deleted", "Product", "2", "HAM01", "Product CLAW HAMMER deleted");
            // This entry is back-dated two years, outside the periods just created, so it reads
            // with a blank year and period.
            await audit.RecordAsync("Updated", "Customer", "1", "CUS001", "Customer ACME updated", occurredUtc: DateTime.UtcNow.AddYears(-2));
            await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
            return await sp.GetRequiredService<IAccountingRepository>().GetCurrentFinancialPeriodAsync();
        });

        // As AuditTrailWindow.LoadAsync asks for them.
        Task<string[]> Rows(int? year, int? number, Guid? user, string? entity, string? action) =>
            Run<GetAuditTrail, string[]>(async q => (await q.ExecuteAsync(new GetAuditTrail.Request(null, null, year, number, user, entity, action)))
                .Rows.Select(r => $"{r.Action} {r.EntityName} {r.Reference} {r.FinancialYear}/{r.PeriodNumber} {r.ActorLoginName}").ToArray());

        var now = $"{period!.FinancialYear}/{period.PeriodNumber} ADMIN";
        // The entity filter returns both Customer entries, one in the current period and the
        // back-dated one. The actor login shows as ADMIN.
        Assert.Equal([$"Created Customer CUS001 {now}", "Updated Customer CUS001 / ADMIN"], await Rows(null, null, null, "Customer", null));
        Assert.Equal([$"Deleted Product HAM01 {now}"], await Rows(null, null, null, null, "Deleted"));
        // This period plus the admin's id gives two rows, the created customer and the deleted
        // product, and leaves out the back-dated one. An unknown user id gives none.
        Assert.Equal(2, (await Rows(period.FinancialYear, period.PeriodNumber, admin.Id, null, null)).Length);
        Assert.Empty(await Rows(null, null, Guid.NewGuid(), null, null));
    }

    [Fact]
    public async Task SmtpSettingsSavedAreLoadedBack()
    {
        // The settings file sits in machine-wide application data, outside the books file, so any
        // existing copy is kept in memory and put back in finally.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RetailERP", "smtp-settings.json");
        var previous = File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
        try
        {
            if (previous is not null) File.Delete(path);
            // With no file present, load returns defaults: disabled, no host, port 587 and SSL on.
            var unset = await SmtpSettingsStore.LoadAsync();
            Assert.Equal((false, "", 587, true), (unset.IsEnabled, unset.Host, unset.Port, unset.EnableSsl));

            // As EmailSettingsWindow.BtnSave_Click, then its load.
            await SmtpSettingsStore.SaveAsync(new SmtpSettings
            {
                IsEnabled = true, Host = "smtp.acme.test", Port = 465, EnableSsl = false, Username = "books",
                Password = "Secret-123", FromEmail = "books@acme.test", FromName = "ACME Books", DefaultCc = "owner@acme.test"
            });
            // Every saved field, the password included, reads back unchanged.
            var s = await SmtpSettingsStore.LoadAsync();
            Assert.Equal((true, "smtp.acme.test", 465, false, "books", "Secret-123", "books@acme.test", "ACME Books", "owner@acme.test"),
                (s.IsEnabled, s.Host, s.Port, s.EnableSsl, s.Username, s.Password, s.FromEmail, s.FromName, s.DefaultCc));
        }
        finally
        {
            if (previous is null) File.Delete(path);
            else await File.WriteAllBytesAsync(path, previous);
        }
    }

    [Fact]
    public async Task RestoreBringsBackEachCompanysBooksAsBackedUp()
    {
        await StartAsync();
        var catalog = await TwoCompaniesAsync();
        await AddCustomerAsync("ACME01", "ACME");
        Switch(catalog[1]);
        await AddCustomerAsync("BETA01", "BETA");
        var folder = Directory.CreateTempSubdirectory("RetailERP.Tests.Backup.").FullName;
        try
        {
            // As DatabaseBackupRestoreWindow: back up every company, work on, then restore the set.
            var set = await SqlDatabaseBackupService.BackupAsync(catalog, folder, new Progress<string>(), CancellationToken.None);
            await AddCustomerAsync("BETA02", "BETA TWO");
            Switch(catalog[0]);
            await AddCustomerAsync("ACME02", "ACME TWO");

            // The manifest lists each company's primary flag, database name and display name in
            // catalog order.
            var manifest = await SqlDatabaseBackupService.ReadManifestAsync(set);
            Assert.Equal(catalog.Select(c => (c.IsPrimary, c.DatabaseName, c.DisplayName)),
                manifest.Databases.Select(d => (d.IsPrimary, d.DatabaseName, d.DisplayName)));

            // A single restore call covers the whole set, and each company is then checked to hold
            // only its pre-backup customer.
            await SqlDatabaseBackupService.RestoreAsync(set, new Progress<string>(), CancellationToken.None);

            Assert.Equal(["ACME01"], await CustomerCodesAsync());
            Switch(catalog[1]);
            Assert.Equal(["BETA01"], await CustomerCodesAsync());
        }
        finally
        {
            // Pooled connections are cleared before the backup folder is deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task ExportWritesCustomersToAnExcelSheet()
    {
        await StartAsync();
        // Customers are added out of code order, yet the sheet is expected to list CUS001 before
        // CUS002.
        await AddCustomerAsync("CUS002", "Beta Stores");
        await AddCustomerAsync("CUS001", "Acme Hardware");
        var file = Path.Combine(Path.GetTempPath(), $"customers-{Guid.NewGuid():N}.xlsx");
        try
        {
            // As DataImportWizardWindow exports, on the active company's books.
            await new DataImportService(CompanyDatabaseConnection.ResolveActiveConnectionString()).ExportToExcelAsync(file, DataImportType.Customers);

            using var workbook = new XLWorkbook(file);
            var sheet = workbook.Worksheet("Customers");
            // Reads the first nine cells of row r as text.
            string[] Row(int r) => Enumerable.Range(1, 9).Select(c => sheet.Cell(r, c).GetString()).ToArray();
            Assert.Equal(["Code", "Name", "Address", "City Code", "Phone", "Email", "VAT Number", "Contact", "Active"], Row(1));
            // Optional fields left unset come out as empty cells, and an active customer comes out
            // as Y.
            Assert.Equal(["CUS001", "Acme Hardware", "1 MAIN ROAD", "0001", "", "", "", "", "Y"], Row(2));
            Assert.Equal("CUS002", Row(3)[0]);
            // Row 4 is empty, so only the two customers were written.
            Assert.True(sheet.Row(4).IsEmpty());
        }
        finally
        {
            File.Delete(file);
        }
    }
}
