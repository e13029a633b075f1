/*
 * Reads comma-separated export files and either previews them or writes them to the database as
 * products, customers, suppliers, GL accounts or balance journals; it also writes existing
 * products, customers, suppliers or GL accounts to an Excel workbook. Preview only parses the file
 * and returns status rows per line, while CommitAsync opens its own database context, checks that
 * a company row exists and hands off to one Commit method per import type. Every path shares the
 * same helpers: ReadCsvLines drops blank lines, ParseCsvLine splits a line, Idx finds a column by
 * its header and Safe reads a cell with an empty fallback. The master-data commits add entities in
 * batches of 200 and skip codes that already exist. The balance commits build one journal, refuse
 * it when it is unbalanced or already posted, and number it from the highest stored journal
 * number.
 */
using System.Text;
using System.Globalization;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Pricing;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Services;

// Each import TYPE expects a FIXED set of header names.
// Import reads columns BY HEADER NAME — never by position. ACC / CRTRA / DETRA / STOCK files
// of the same type always parse identically, regardless of their column order or extra columns.

public sealed class DataImportService
{
    /// <summary>
    /// Used only to build a fresh RetailErpDbContext inside CommitAsync and ExportToExcelAsync;
    /// Preview never opens the database.
    /// </summary>
    private readonly string _connectionString;
    public DataImportService(string connectionString) { _connectionString = connectionString; }

    /// <summary>
    /// Checks the file and the one key column each type needs, then passes the lines to that type's
    /// Preview method without writing anything. Problems come back as a single Error row with
    /// LineNumber 0 rather than as an exception, because the final catch flattens any exception
    /// into such a row. cutoverDate and periodNo are only passed on to the opening-balance and
    /// period-balance previews.
    /// </summary>
    public List<ImportPreviewRow> Preview(string filePath, DataImportType importType,
        DateTime? cutoverDate = null, int periodNo = 1)
    {
        try
        {
            // ReadCsvLines returns an empty list for a missing file, so without this check a
            // missing file would be reported as empty.
            if (!File.Exists(filePath)) return Error(0, $"File not found: {filePath}");
            var lines = ReadCsvLines(filePath);
            if (lines.Count == 0) return Error(0, "File is empty.");
            // Because ReadCsvLines drops blank lines, a header followed only by blank lines also
            // ends up here.
            if (lines.Count < 2) return Error(0, "File contains only a header row — no data rows found.");

            var headers = ParseCsvLine(lines[0]);
            if (headers.Count == 0) return Error(0, "Could not parse header row. Check the file format.");

            // Up to the first eight headers are echoed in the messages below, so the user can see
            // which columns were actually loaded.
            var firstCols = string.Join(", ", headers.Take(8));

            // Each case checks only the column that identifies the expected source file; every
            // other column is optional and reads as empty when absent. Customers, GlAccounts,
            // OpeningBalances and GlPeriodBalances all read the same ACTYPE-bearing file and
            // differ only in the rows and columns they use.
            switch (importType)
            {
                case DataImportType.Products:
                    if (Idx(headers, "STOCKNO") < 0) return Error(0, $"Expected STOCKNO column. Headers: {firstCols}");
                    return PreviewProducts(lines, headers);

                case DataImportType.Customers:
                    if (Idx(headers, "ACTYPE") < 0) return Error(0, $"Expected ACTYPE column. Use ACC file. Headers: {firstCols}");
                    return PreviewCustomers(lines, headers);

                case DataImportType.GlAccounts:
                    if (Idx(headers, "ACTYPE") < 0) return Error(0, $"Expected ACTYPE column. Use ACC file. Headers: {firstCols}");
                    return PreviewGlAccounts(lines, headers);

                case DataImportType.OpeningBalances:
                    if (Idx(headers, "ACTYPE") < 0) return Error(0, $"Expected ACTYPE column. Use ACC file. Headers: {firstCols}");
                    // Preview falls back to today's date, while CommitAsync falls back to the
                    // first day of the current month.
                    return PreviewOpeningBalances(lines, headers, cutoverDate ?? DateTime.Today);

                case DataImportType.GlPeriodBalances:
                    if (Idx(headers, "ACTYPE") < 0) return Error(0, $"Expected ACTYPE column. Use ACC file. Headers: {firstCols}");
                    return PreviewGlPeriodBalances(lines, headers, periodNo);

                case DataImportType.Suppliers:
                    if (Idx(headers, "CRNO") < 0) return Error(0, $"Expected CRNO column. Use CRTRA file. Headers: {firstCols}");
                    return PreviewSuppliers(lines, headers);

                case DataImportType.DebtorBalances:
                    // The balance imports need both the account column and AMOUNT, because amounts
                    // are summed per account before display.
                    if (Idx(headers, "ACCNO") < 0 || Idx(headers, "AMOUNT") < 0)
                        return Error(0, $"Expected ACCNO and AMOUNT columns. Use DETRA file. Headers: {firstCols}");
                    return PreviewDebtorBalances(lines, headers);

                case DataImportType.CreditorBalances:
                    if (Idx(headers, "CRNO") < 0 || Idx(headers, "AMOUNT") < 0)
                        return Error(0, $"Expected CRNO and AMOUNT columns. Use CRTRA file. Headers: {firstCols}");
                    return PreviewCreditorBalances(lines, headers);

                default: return Error(0, $"Unknown import type: {importType}");
            }
        }
        catch (Exception ex) { return Error(0, FlattenException(ex)); }
    }

    /// <summary>
    /// Returns counts and a summary for the UI. Unlike Preview, any failure is rethrown as an
    /// InvalidOperationException whose message is the flattened exception chain, with the original
    /// kept as the inner exception. A preview is not required first: the file is parsed again here,
    /// and rows that the master-data previews mark as errors are simply counted as skipped.
    /// </summary>
    public async Task<(int Imported, int Skipped, string Summary)> CommitAsync(string filePath, DataImportType importType,
        DateTime? cutoverDate = null, int periodNo = 1, Guid? glAccountId = null)
    {
        try
        {
            var lines = ReadCsvLines(filePath);
            // There is no separate File.Exists check here; a missing file arrives as an empty list
            // from ReadCsvLines and is reported as "File is empty.".
            if (lines.Count < 2) return (0, 0, "File is empty.");

            var headers = ParseCsvLine(lines[0]);

            // A context is created for each call and disposed when the method ends, so each commit
            // starts with an empty change tracker.
            var opts = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(_connectionString).Options;
            await using var db = new RetailErpDbContext(opts);

            // Only the master-data imports use companyId, but every import type needs this row to
            // exist before it runs.
            var company = await db.Companies.FirstOrDefaultAsync();
            if (company is null) throw new InvalidOperationException("No company record found. Complete Company Setup before importing.");
            var companyId = company.Id;

            // When no date is given, journals are dated the first day of the current month, e.g. a
            // commit made on the 17th posts on the 1st of that month.
            var cutover = cutoverDate ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

            // Exactly one Commit method is awaited. GL accounts and the balance journals receive
            // no companyId, and only the debtor and creditor imports receive glAccountId.
            return importType switch
            {
                DataImportType.Products => await CommitProductsAsync(db, lines, headers, companyId),
                DataImportType.Customers => await CommitCustomersAsync(db, lines, headers, companyId),
                DataImportType.Suppliers => await CommitSuppliersAsync(db, lines, headers, companyId),
                DataImportType.GlAccounts => await CommitGlAccountsAsync(db, lines, headers),
                DataImportType.OpeningBalances => await CommitOpeningBalancesAsync(db, lines, headers, cutover),
                DataImportType.GlPeriodBalances => await CommitGlPeriodBalancesAsync(db, lines, headers, cutover, periodNo),
                DataImportType.DebtorBalances => await CommitDebtorBalancesAsync(db, lines, headers, cutover, glAccountId),
                DataImportType.CreditorBalances => await CommitCreditorBalancesAsync(db, lines, headers, cutover, glAccountId),
                _ => throw new ArgumentOutOfRangeException(nameof(importType)),
            };
        }
        catch (Exception ex) { throw new InvalidOperationException(FlattenException(ex), ex); }
    }

    /// <summary>
    /// Builds preview rows without touching the database, so SKUs that already exist are not
    /// flagged here. Rows with no STOCKNO are dropped silently, rows without DESCRIP become errors,
    /// and rows without a positive RETAILA become warnings.
    /// </summary>
    private static List<ImportPreviewRow> PreviewProducts(List<string> lines, List<string> headers)
    {
        var rows = new List<ImportPreviewRow>();
        var codeIdx = Idx(headers, "STOCKNO"); var nameIdx = Idx(headers, "DESCRIP");
        var retailIdx = Idx(headers, "RETAILA");

        for (int i = 1; i < lines.Count; i++)
        {
            var cols = ParseCsvLine(lines[i]); if (cols.Count == 0) continue;
            var code = Safe(cols, codeIdx).Trim();
            if (string.IsNullOrWhiteSpace(code)) continue;
            var name = Safe(cols, nameIdx).Trim();

            if (string.IsNullOrWhiteSpace(name))
            {
                rows.Add(new ImportPreviewRow { LineNumber = i + 1, Code = code, Status = ImportRowStatus.Error, Message = "Product description (DESCRIP) is required." });
                continue;
            }

            var retail = ParseDecimal(Safe(cols, retailIdx));
            var warns = new List<string>();
            // A negative or unreadable RETAILA also lands here, since ParseDecimal returns 0 for
            // text it cannot parse.
            if (retail <= 0) warns.Add("No retail price — will default to 0.");

            rows.Add(new ImportPreviewRow
            {
                LineNumber = i + 1, Code = code, Name = name,
                Extra = retail > 0 ? $"R {retail:N2}" : "No price",
                Status = warns.Count > 0 ? ImportRowStatus.Warning : ImportRowStatus.OK,
                Message = string.Join(" | ", warns),
            });
        }
        return rows;
    }

    /// <summary>
    /// Inserts new products for the company, skipping rows without a SKU or name and SKUs that are
    /// already stored or that appeared earlier in the file. Categories are matched by name,
    /// ignoring case, and created on first use. Prices are stored both excluding and including VAT,
    /// depending on company settings and the row's TAXCODE. Changes are saved every 200 inserts and
    /// once at the end; a failed save moves that batch's unsaved products into the skipped count.
    /// </summary>
    private static async Task<(int Imported, int Skipped, string Summary)> CommitProductsAsync(RetailErpDbContext db, List<string> lines, List<string> headers, Guid companyId)
    {
        // Index by header NAME (never assume column order).
        int skuIdx = Idx(headers, "STOCKNO");
        int nameIdx = Idx(headers, "DESCRIP");
        int costIdx = Idx(headers, "COST");
        int retailIdx = Idx(headers, "RETAILA");
        int catIdx = Idx(headers, "CATEGORY");
        int taxIdx = Idx(headers, "TAXCODE");
        int activeIdx = Idx(headers, "ACTIVE");
        // The header contains a space, so the file needs a column titled "INSTOCK 0", matched
        // after trimming and ignoring case.
        int stockIdx = Idx(headers, "INSTOCK 0");
        int barcodeIdx = Idx(headers, "STOCKBAR");

        // The default string comparer is used, so SKU duplicates are case-sensitive, e.g. "ab1"
        // and "AB1" are treated as different products.
        var existingSkus = (await db.Products.Where(p => p.CompanyId == companyId).Select(p => p.Sku).ToListAsync()).ToHashSet();
        // Loaded as tracked entities into a list that grows as categories are created, so a new
        // category named on many rows is added only once.
        var existingCats = await db.ProductCategories.Where(c => c.CompanyId == companyId).ToListAsync();

        // The oldest settings row is used; without one, the company counts as not VAT-registered
        // and no VAT is added.
        var settings = await db.CompanySettings.AsNoTracking().OrderBy(x => x.CreatedUtc).FirstOrDefaultAsync().ConfigureAwait(false);
        var companyVatRegistered = settings?.IsVatRegistered ?? false;
        // StandardVatRate is a percentage converted to a fraction, with 15 used when it is not
        // positive; e.g. a stored 15 gives 0.15, and a non-registered company gets 0.
        var vatRate = companyVatRegistered ? ((settings?.StandardVatRate > 0 ? settings!.StandardVatRate : 15m) / 100m) : 0m;

        int imported = 0, skipped = 0;
        var now = DateTime.UtcNow;

        for (int i = 1; i < lines.Count; i++)
        {
            var cols = ParseCsvLine(lines[i]);
            if (cols.Count == 0) continue;

            var sku = Safe(cols, skuIdx).Trim();
            var name = Safe(cols, nameIdx).Trim();
            // Missing fields and duplicates both increment skipped, so the total does not show
            // which reason applied.
            if (string.IsNullOrWhiteSpace(sku) || string.IsNullOrWhiteSpace(name)) { skipped++; continue; }
            if (existingSkus.Contains(sku)) { skipped++; continue; }

            // Resolve or create category
            var catName = Safe(cols, catIdx).Trim();
            // CategoryId stays Guid.Empty when the CATEGORY cell is blank or the column is absent.
            Guid catId = Guid.Empty;
            if (!string.IsNullOrWhiteSpace(catName))
            {
                var cat = existingCats.FirstOrDefault(c => string.Equals(c.Name, catName, StringComparison.OrdinalIgnoreCase));
                if (cat is null)
                {
                    // The category is added to the context now but written only by the next
                    // SaveChangesAsync, together with that batch's products.
                    cat = new ProductCategoryEntity { Id = Guid.NewGuid(), Name = catName, CompanyId = companyId, CreatedUtc = now };
                    db.ProductCategories.Add(cat);
                    existingCats.Add(cat);
                }
                catId = cat.Id;
            }

            var cost = ParseDecimal(Safe(cols, costIdx));
            var retail = ParseDecimal(Safe(cols, retailIdx));
            var taxCode = Safe(cols, taxIdx).Trim();
            // Only a TAXCODE of exactly "0" marks a product as not VAT-applicable; a blank cell or
            // a missing column leaves it applicable.
            var vatApplicable = taxCode != "0";
            // Only "N", in any case, makes the product inactive; blank or any other value keeps it
            // active.
            var isActive = Safe(cols, activeIdx).Trim().ToUpperInvariant() != "N";
            var stockQty = ParseDecimal(Safe(cols, stockIdx));
            var barcode = Safe(cols, barcodeIdx).Trim();

            // Derive incl-VAT prices (VAT-registered company only)
            var addVat = vatApplicable && companyVatRegistered;
            // Incl-VAT prices equal the ex-VAT price when no VAT is added, and are 0 when the
            // ex-VAT price is not positive. E.g. retail 100 on a taxable row of a registered
            // company goes through VatMath.InclFromExcl with rate 0.15, while the same row on a
            // non-registered company stores 100.
            var sellIncl = retail > 0 ? (addVat && vatRate > 0 ? VatMath.InclFromExcl(retail, vatRate) : retail) : 0m;
            var costIncl = cost > 0 ? (addVat && vatRate > 0 ? VatMath.InclFromExcl(cost, vatRate) : cost) : 0m;
            // Markup is the percentage over cost, rounded to two places, e.g. cost 80 and retail
            // 100 give (100 - 80) / 80 * 100 = 25.00. It is null unless both prices are positive,
            // which also keeps the division off a zero cost.
            var markup = retail > 0 && cost > 0
                ? (decimal?)Math.Round((retail - cost) / cost * 100, 2) : null;

            // Zero prices are stored as null rather than 0, and ProductPriceResolver derives the
            // Price value from the four nullable prices. The stock figure goes into both
            // StockQuantity and StockOnHand.
            var product = new ProductEntity
            {
                Id = Guid.NewGuid(),
                Sku = sku,
                Name = name,
                Barcode = string.IsNullOrWhiteSpace(barcode) ? null : barcode,
                CategoryId = catId,
                CostExVat = cost > 0 ? cost : null,
                CostInclVat = costIncl > 0 ? costIncl : null,
                SellExVat = retail > 0 ? retail : null,
                SellInclVat = sellIncl > 0 ? sellIncl : null,
                Price = ProductPriceResolver.SyncLegacyPrice(
                    sellIncl > 0 ? sellIncl : null,
                    retail > 0 ? retail : null,
                    costIncl > 0 ? costIncl : null,
                    cost > 0 ? cost : null),
                MarkupPercent = markup,
                VatApplicable = vatApplicable,
                StockQuantity = stockQty,
                StockOnHand = stockQty,
                IsActive = isActive,
                Class = 1,
                CompanyId = companyId,
                CreatedUtc = now,
            };

            db.Products.Add(product);
            // Recording the SKU at once makes a later row in the file with the same SKU count as
            // skipped instead of being inserted twice.
            existingSkus.Add(sku);
            imported++;

            // Saving every 200 products keeps the change tracker small; e.g. 450 valid rows are
            // saved at 200 and 400, and the last 50 are saved after the loop.
            if (imported % 200 == 0)
            {
                try { await db.SaveChangesAsync(); }
                catch (DbUpdateException)
                {
                    // Only products from the failed batch are still in Added state, because
                    // earlier batches are already saved. Each one is detached so the final save
                    // does not send it again, and is moved from imported to skipped.
                    foreach (var entry in db.ChangeTracker.Entries<ProductEntity>().Where(e => e.State == EntityState.Added).ToList())
                    {
                        entry.State = EntityState.Detached;
                        skipped++; imported--;
                    }
                }
            }
        }

        // Writes the last partial batch and any categories not yet saved; a failure here is
        // handled the same way as a batch failure.
        try { await db.SaveChangesAsync(); }
        catch (DbUpdateException)
        {
            foreach (var entry in db.ChangeTracker.Entries<ProductEntity>().Where(e => e.State == EntityState.Added).ToList())
            {
                entry.State = EntityState.Detached;
                skipped++; imported--;
            }
        }

        var summary = $"{imported} products imported, {skipped} skipped.";
        // The audit entry is written only when at least one product was kept.
        if (imported > 0) await RecordDataImportAuditAsync("Products", imported, summary).ConfigureAwait(false);
        return (imported, skipped, summary);
    }

    // ── Customers ─────────────────────────────────────────────────────────────

    private static List<ImportPreviewRow> PreviewCustomers(List<string> lines, List<string> headers)
    {
        // Previews only rows whose ACTYPE, trimmed and upper-cased, is D; rows of other account
        // types in the same file are ignored silently.
        var rows = new List<ImportPreviewRow>();
        var accnoIdx = Idx(headers, "ACCNO"); var nameIdx = Idx(headers, "NAME");
        var actypeIdx = Idx(headers, "ACTYPE");
        int debtorCount = 0;

        for (int i = 1; i < lines.Count; i++)
        {
            var cols = ParseCsvLine(lines[i]); if (cols.Count == 0) continue;
            var actype = Safe(cols, actypeIdx).Trim().ToUpperInvariant();
            if (actype != "D") continue; // debtors only
            debtorCount++;

            var code = Safe(cols, accnoIdx).Trim();
            var name = Safe(cols, nameIdx).Trim();

            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
            {
                rows.Add(new ImportPreviewRow { LineNumber = i + 1, Code = code, Status = ImportRowStatus.Error, Message = "Account number and name are required." });
                continue;
            }
            rows.Add(new ImportPreviewRow { LineNumber = i + 1, Code = code, Name = name, Status = ImportRowStatus.OK });
        }

        // Each D row adds a row of its own, so this message appears only when the file has no D
        // rows at all.
        if (rows.Count == 0 && debtorCount == 0)
            rows.Add(new ImportPreviewRow { LineNumber = 0, Status = ImportRowStatus.Error, Message = "No debtor rows found (ACTYPE=D). Use the ACC file." });

        return rows;
    }

    /// <summary>
    /// Inserts customers from the D rows of the account file. Codes are matched ignoring case
    /// against this company's customers and against earlier rows in the file. Batching and
    /// failed-save handling follow the product import.
    /// </summary>
    private static async Task<(int Imported, int Skipped, string Summary)> CommitCustomersAsync(RetailErpDbContext db, List<string> lines, List<string> headers, Guid companyId)
    {
        int accnoIdx = Idx(headers, "ACCNO");
        int nameIdx = Idx(headers, "NAME");
        int addr1Idx = Idx(headers, "ADDR1");
        int codeIdx = Idx(headers, "CODE");
        int telIdx = Idx(headers, "TEL");
        int emailIdx = Idx(headers, "EMAIL");
        int taxnoIdx = Idx(headers, "TAXNO");
        int contactIdx = Idx(headers, "CONTACT");
        int activeIdx = Idx(headers, "ACTIVE");
        int actypeIdx = Idx(headers, "ACTYPE");

        var existingCodes = (await db.Customers.Where(c => c.CompanyId == companyId).Select(c => c.CustomerCode).ToListAsync())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        int imported = 0, skipped = 0;
        var now = DateTime.UtcNow;

        for (int i = 1; i < lines.Count; i++)
        {
            var cols = ParseCsvLine(lines[i]); if (cols.Count == 0) continue;
            if (Safe(cols, actypeIdx).Trim().ToUpperInvariant() != "D") continue;

            var code = Safe(cols, accnoIdx).Trim();
            var name = Safe(cols, nameIdx).Trim();
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name)) { skipped++; continue; }
            // Because existingCodes ignores case, "c001" in the file is skipped when "C001"
            // already exists.
            if (existingCodes.Contains(code)) { skipped++; continue; }

            var isActive = Safe(cols, activeIdx).Trim().ToUpperInvariant() != "N";

            // Address and CityCode are stored as trimmed strings, possibly empty, while the
            // contact fields become null when blank and keep their surrounding spaces otherwise,
            // since NullIfEmpty does not trim.
            var cust = new CustomerEntity
            {
                Id = Guid.NewGuid(),
                CustomerCode = code,
                DisplayName = name,
                Address = Safe(cols, addr1Idx).Trim(),
                CityCode = Safe(cols, codeIdx).Trim(),
                Phone = NullIfEmpty(Safe(cols, telIdx)),
                Email = NullIfEmpty(Safe(cols, emailIdx)),
                VatNumber = NullIfEmpty(Safe(cols, taxnoIdx)),
                ContactName = NullIfEmpty(Safe(cols, contactIdx)),
                IsActive = isActive,
                CompanyId = companyId,
                CreatedUtc = now,
            };

            db.Customers.Add(cust);
            existingCodes.Add(code);
            imported++;

            if (imported % 200 == 0)
            {
                try { await db.SaveChangesAsync(); }
                catch (DbUpdateException)
                {
                    foreach (var entry in db.ChangeTracker.Entries<CustomerEntity>().Where(e => e.State == EntityState.Added).ToList())
                    {
                        entry.State = EntityState.Detached;
                        skipped++; imported--;
                    }
                }
            }
        }

        try { await db.SaveChangesAsync(); }
        catch (DbUpdateException)
        {
            foreach (var entry in db.ChangeTracker.Entries<CustomerEntity>().Where(e => e.State == EntityState.Added).ToList())
            {
                entry.State = EntityState.Detached;
                skipped++; imported--;
            }
        }

        var summary = $"{imported} customers imported, {skipped} skipped.";
        if (imported > 0) await RecordDataImportAuditAsync("Customers", imported, summary).ConfigureAwait(false);
        return (imported, skipped, summary);
    }

    // ── Suppliers (from CRTRA CRNO/NAME) ─────────────────────────────────────

    private static List<ImportPreviewRow> PreviewSuppliers(List<string> lines, List<string> headers)
    {
        var rows = new List<ImportPreviewRow>();
        int crnoIdx = Idx(headers, "CRNO");
        int nameIdx = Idx(headers, "NAME");

        // A supplier can appear on many rows, so only the first row of each code, ignoring case,
        // is shown. The code is marked seen before its name is checked, so a blank name on that
        // first row gives an error even if a later row for the same code has a name.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (int i = 1; i < lines.Count; i++)
        {
            var cols = ParseCsvLine(lines[i]); if (cols.Count == 0) continue;
            var code = Safe(cols, crnoIdx).Trim();
            var name = Safe(cols, nameIdx).Trim();
            if (string.IsNullOrWhiteSpace(code) || seen.Contains(code)) continue;
            seen.Add(code);

            if (string.IsNullOrWhiteSpace(name))
            {
                rows.Add(new ImportPreviewRow { LineNumber = i + 1, Code = code, Status = ImportRowStatus.Error, Message = "Supplier name is required." });
                continue;
            }

            rows.Add(new ImportPreviewRow { LineNumber = i + 1, Code = code, Name = name, Status = ImportRowStatus.OK });
        }

        return rows;
    }

    /// <summary>
    /// Creates one active supplier per distinct CRNO with its NAME, comparing codes ignoring case
    /// against the database and within the file. Each repeated row of a code already seen adds to
    /// skipped, so skipped can far exceed the number of distinct suppliers left out.
    /// </summary>
    private static async Task<(int Imported, int Skipped, string Summary)> CommitSuppliersAsync(RetailErpDbContext db, List<string> lines, List<string> headers, Guid companyId)
    {
        // Index by header NAME (never assume column order).
        int crnoIdx = Idx(headers, "CRNO");
        int nameIdx = Idx(headers, "NAME");

        var existingCodes = (await db.Suppliers.Where(s => s.CompanyId == companyId).Select(s => s.SupplierCode).ToListAsync())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        int imported = 0, skipped = 0;
        var now = DateTime.UtcNow;

        for (int i = 1; i < lines.Count; i++)
        {
            var cols = ParseCsvLine(lines[i]); if (cols.Count == 0) continue;
            var code = Safe(cols, crnoIdx).Trim();
            var name = Safe(cols, nameIdx).Trim();

            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name)) { skipped++; continue; }
            // A row with a blank name returns before this point without marking its code, so a
            // later row for the same code that has a name can still import it.
            if (seen.Contains(code) || existingCodes.Contains(code)) { skipped++; continue; }
            seen.Add(code);

            var supplier = new SupplierEntity
            {
                Id = Guid.NewGuid(),
                SupplierCode = code,
                DisplayName = name,
                IsActive = true,
                CompanyId = companyId,
                CreatedUtc = now,
            };

            db.Suppliers.Add(supplier);
            existingCodes.Add(code);
            imported++;

            if (imported % 200 == 0)
            {
                try { await db.SaveChangesAsync(); }
                catch (DbUpdateException)
                {
                    foreach (var entry in db.ChangeTracker.Entries<SupplierEntity>().Where(e => e.State == EntityState.Added).ToList())
                    {
                        entry.State = EntityState.Detached;
                        skipped++; imported--;
                    }
                }
            }
        }

        try { await db.SaveChangesAsync(); }
        catch (DbUpdateException)
        {
            foreach (var entry in db.ChangeTracker.Entries<SupplierEntity>().Where(e => e.State == EntityState.Added).ToList())
            {
                entry.State = EntityState.Detached;
                skipped++; imported--;
            }
        }

        var summary = $"{imported} suppliers imported, {skipped} skipped.";
        if (imported > 0) await RecordDataImportAuditAsync("Suppliers", imported, summary).ConfigureAwait(false);
        return (imported, skipped, summary);
    }

    /// <summary>
    /// Shows ledger rows (ACTYPE L) with the account type that GLGROUP maps to in Extra; codes are
    /// not checked against the database.
    /// </summary>
    private static List<ImportPreviewRow> PreviewGlAccounts(List<string> lines, List<string> headers)
    {
        var rows = new List<ImportPreviewRow>();
        var accnoIdx = Idx(headers, "ACCNO"); var nameIdx = Idx(headers, "NAME");
        var actypeIdx = Idx(headers, "ACTYPE");
        var glgroupIdx = Idx(headers, "GLGROUP");
        int ledgerCount = 0;

        for (int i = 1; i < lines.Count; i++)
        {
            var cols = ParseCsvLine(lines[i]); if (cols.Count == 0) continue;
            var actype = Safe(cols, actypeIdx).Trim().ToUpperInvariant();
            if (actype != "L") continue;
            ledgerCount++;

            var code = Safe(cols, accnoIdx).Trim();
            var name = Safe(cols, nameIdx).Trim();

            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
            {
                rows.Add(new ImportPreviewRow { LineNumber = i + 1, Code = code, Status = ImportRowStatus.Error, Message = "Account code and name are required." });
                continue;
            }

            var glGroup = Safe(cols, glgroupIdx).Trim();
            // The commit uses the same mapping, so the type shown here is the type that will be
            // stored.
            var type = MapGlGroupToAccountType(glGroup);

            rows.Add(new ImportPreviewRow { LineNumber = i + 1, Code = code, Name = name, Extra = type.ToString(), Status = ImportRowStatus.OK });
        }

        // The error row appears only when the file has no L rows at all, since each L row adds a
        // row of its own.
        if (rows.Count == 0 && ledgerCount == 0)
            rows.Add(new ImportPreviewRow { LineNumber = 0, Status = ImportRowStatus.Error, Message = "No GL account rows found (ACTYPE=L). Use the ACC file." });

        return rows;
    }

    /// <summary>
    /// Inserts ledger accounts whose code is not yet present. The lookup covers the whole Accounts
    /// table, not one company, and ignores case. Each account takes its type from GLGROUP and a
    /// normal balance derived from that type, and is created active and open for posting.
    /// </summary>
    private static async Task<(int Imported, int Skipped, string Summary)> CommitGlAccountsAsync(RetailErpDbContext db, List<string> lines, List<string> headers)
    {
        var accnoIdx = Idx(headers, "ACCNO");
        var nameIdx = Idx(headers, "NAME");
        var actypeIdx = Idx(headers, "ACTYPE");
        var glgroupIdx = Idx(headers, "GLGROUP");

        var existing = await db.Accounts.Select(a => a.Code).ToListAsync();
        var existingCodes = existing.ToHashSet(StringComparer.OrdinalIgnoreCase);

        int imported = 0, skipped = 0;
        var now = DateTime.UtcNow;

        for (int i = 1; i < lines.Count; i++)
        {
            var cols = ParseCsvLine(lines[i]); if (cols.Count == 0) continue;
            if (Safe(cols, actypeIdx).Trim().ToUpperInvariant() != "L") continue;

            var code = Safe(cols, accnoIdx).Trim();
            var name = Safe(cols, nameIdx).Trim();
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name)) { skipped++; continue; }
            if (existingCodes.Contains(code)) { skipped++; continue; }

            var glGroup = Safe(cols, glgroupIdx).Trim();
            var acctType = MapGlGroupToAccountType(glGroup);
            // Assets and expenses are debit-normal and every other type is credit-normal, e.g.
            // GLGROUP 150 maps to Asset and so Debit, and 250 maps to Liability and so Credit.
            var normalBal = acctType is AccountType.Asset or AccountType.Expense ? NormalBalance.Debit : NormalBalance.Credit;

            var account = new AccountEntity
            {
                Id = Guid.NewGuid(),
                Code = code,
                Name = name,
                AccountType = acctType,
                NormalBalance = normalBal,
                AllowPosting = true,
                IsActive = true,
                CreatedUtc = now,
            };

            db.Accounts.Add(account);
            existingCodes.Add(code);
            imported++;

            if (imported % 200 == 0)
            {
                try { await db.SaveChangesAsync(); }
                catch (DbUpdateException)
                {
                    foreach (var entry in db.ChangeTracker.Entries<AccountEntity>().Where(e => e.State == EntityState.Added).ToList())
                    {
                        entry.State = EntityState.Detached;
                        skipped++; imported--;
                    }
                }
            }
        }

        try { await db.SaveChangesAsync(); }
        catch (DbUpdateException)
        {
            foreach (var entry in db.ChangeTracker.Entries<AccountEntity>().Where(e => e.State == EntityState.Added).ToList())
            {
                entry.State = EntityState.Detached;
                skipped++; imported--;
            }
        }

        var summary = $"{imported} GL accounts imported, {skipped} skipped.";
        if (imported > 0) await RecordDataImportAuditAsync("GLAccounts", imported, summary).ConfigureAwait(false);
        return (imported, skipped, summary);
    }

    /// <summary>
    /// Lists ledger rows with a non-zero OPENBAL and hides zero balances. Codes are not looked up,
    /// so rows the commit would skip as unknown accounts still appear here.
    /// </summary>
    private static List<ImportPreviewRow> PreviewOpeningBalances(List<string> lines, List<string> headers, DateTime cutoverDate)
    {
        var rows = new List<ImportPreviewRow>();
        var accnoIdx = Idx(headers, "ACCNO"); var nameIdx = Idx(headers, "NAME");
        var actypeIdx = Idx(headers, "ACTYPE");
        var openbalIdx = Idx(headers, "OPENBAL");

        // Only this import type needs OPENBAL; Preview's ACTYPE check does not cover it.
        if (openbalIdx < 0)
            return Error(0, "OPENBAL column not found. Use the ACC file.");

        for (int i = 1; i < lines.Count; i++)
        {
            var cols = ParseCsvLine(lines[i]); if (cols.Count == 0) continue;
            if (Safe(cols, actypeIdx).Trim().ToUpperInvariant() != "L") continue;
            var bal = ParseDecimal(Safe(cols, openbalIdx));
            if (bal == 0) continue;

            rows.Add(new ImportPreviewRow { LineNumber = i + 1, Code = Safe(cols, accnoIdx).Trim(), Name = Safe(cols, nameIdx).Trim(), Extra = $"R {bal:N2}", Status = ImportRowStatus.OK });
        }

        // A warning rather than an error, pointing to period balances when every OPENBAL value is
        // zero.
        if (rows.Count == 0)
            rows.Add(new ImportPreviewRow { LineNumber = 0, Status = ImportRowStatus.Warning, Message = "No non-zero OPENBAL values found. Try GL Period Balances instead." });

        return rows;
    }

    /// <summary>
    /// Posts every non-zero ledger OPENBAL as one journal on the cutover date, debiting positive
    /// values and crediting negative ones as their absolute value. Balances of the receivable and
    /// payable control accounts go to the suspense account instead. The journal is refused when
    /// opening balances were already posted, when no lines remain, or when debits and credits
    /// differ by more than a cent.
    /// </summary>
    private static async Task<(int Imported, int Skipped, string Summary)> CommitOpeningBalancesAsync(RetailErpDbContext db, List<string> lines, List<string> headers, DateTime cutoverDate)
    {
        var accnoIdx = Idx(headers, "ACCNO");
        var actypeIdx = Idx(headers, "ACTYPE");
        var openbalIdx = Idx(headers, "OPENBAL");

        // Check if opening balances have already been posted
        var existing = await db.JournalEntries.AsNoTracking()
            .Where(j => j.JournalNumber == "OPENING-BALANCE" || j.Reference == "OPENING-BALANCE" || j.Reference == "MIGRATION-OPENBAL")
            .Select(j => j.JournalNumber)
            .FirstOrDefaultAsync();

        // Any of three markers blocks a second post, whether a journal posted by this import or
        // one numbered or referenced OPENING-BALANCE; zero counts are returned instead of an
        // error.
        if (existing != null)
            return (0, 0, $"Not posted: opening balances already exist (journal {existing}). Correct them with a journal in Accounting → New Journal Entry.");

        // The dictionary uses the default comparer, so codes in the file must match stored codes
        // exactly, including case.
        var accountLookup = await db.Accounts.ToDictionaryAsync(a => a.Code, a => a.Id);
        // This may add a new suspense account to the context. It is saved only with the journal
        // below, so the early returns that follow write nothing.
        var (controlCodes, suspenseId) = await ResolveTakeOnAccountsAsync(db, accountLookup);
        var journalLines = new List<JournalEntryLineEntity>();
        int posted = 0, skipped = 0;

        for (int i = 1; i < lines.Count; i++)
        {
            var cols = ParseCsvLine(lines[i]); if (cols.Count == 0) continue;
            if (Safe(cols, actypeIdx).Trim().ToUpperInvariant() != "L") continue;
            var accno = Safe(cols, accnoIdx).Trim();
            var bal = ParseDecimal(Safe(cols, openbalIdx));
            // Zero balances and codes with no matching account both count as skipped.
            if (bal == 0) { skipped++; continue; }

            if (!accountLookup.TryGetValue(accno, out var acctId)) { skipped++; continue; }

            // Control account balances go to the suspense account; take-on invoices post the control.
            var isControl = controlCodes.Contains(accno);
            // E.g. an OPENBAL of 1200 on the receivables control posts Debit 1200 to suspense,
            // while -300 on an ordinary account posts Credit 300 to that account.
            journalLines.Add(new JournalEntryLineEntity
            {
                Id = Guid.NewGuid(),
                AccountId = isControl ? suspenseId : acctId,
                Debit = bal > 0 ? bal : 0,
                Credit = bal < 0 ? Math.Abs(bal) : 0,
                Description = isControl
                    ? $"Migration opening balance {accno} control → {TakeOnDocuments.SuspenseAccountCode} (capture take-on invoices)"
                    : "Migration opening balance",
            });
            posted++;
        }

        if (journalLines.Count == 0)
            return (0, skipped, "No non-zero balances found to post.");

        // The property pattern binds the message when it is non-null; a null result means the
        // lines balance to within one cent.
        if (UnbalancedMessage(journalLines) is { } unbalanced)
            return (0, skipped, unbalanced);

        // The number is derived just before posting, from the highest journal number stored at
        // that moment.
        var opJnl = await NextJournalNumberAsync(db);
        // The cutover's time is dropped and the date is marked UTC without shifting, so midnight
        // of the cutover day is stored as midnight UTC of the same calendar day. Totals are summed
        // from the lines, so they can differ by up to the cent UnbalancedMessage allows.
        var entry = new JournalEntryEntity
        {
            Id = Guid.NewGuid(),
            JournalNumber = opJnl,
            EntryDateUtc = DateTime.SpecifyKind(cutoverDate.Date, DateTimeKind.Utc),
            Reference = "MIGRATION-OPENBAL",
            Memo = $"Migration opening balances — cutover {cutoverDate:yyyy-MM-dd}",
            TotalDebit = journalLines.Sum(l => l.Debit),
            TotalCredit = journalLines.Sum(l => l.Credit),
            Lines = journalLines,
        };

        db.JournalEntries.Add(entry);
        await db.SaveChangesAsync();
        var summary = $"{posted} balances posted as journal {entry.JournalNumber}. {skipped} skipped.";
        // Opening balances also write a "Posted" audit for the journal, in addition to the import
        // audit.
        if (posted > 0)
        {
            await RecordDataImportAuditAsync("OpeningBalances", posted, summary).ConfigureAwait(false);
            await AuditSideEffects.RecordAsync("Posted", "OpeningBalance",
                entry.Id.ToString(), entry.Reference, summary).ConfigureAwait(false);
        }
        return (posted, skipped, summary);
    }

    /// <summary>
    /// Reads the column PERIODnn for the chosen period, e.g. periodNo 3 reads PERIOD03 and periodNo
    /// 12 reads PERIOD12, and lists ledger rows with a non-zero value.
    /// </summary>
    private static List<ImportPreviewRow> PreviewGlPeriodBalances(List<string> lines, List<string> headers, int periodNo)
    {
        var rows = new List<ImportPreviewRow>();
        var accnoIdx = Idx(headers, "ACCNO"); var nameIdx = Idx(headers, "NAME");
        var actypeIdx = Idx(headers, "ACTYPE");
        var periodCol = $"PERIOD{periodNo:D2}";

        int pIdx = Idx(headers, periodCol);
        // A periodNo with no matching column, such as 0 or 13 in a twelve-period file, ends here
        // with an error row.
        if (pIdx < 0)
            return Error(0, $"Column {periodCol} not found. Use the ACC file and check the period number (1–12).");

        for (int i = 1; i < lines.Count; i++)
        {
            var cols = ParseCsvLine(lines[i]); if (cols.Count == 0) continue;
            if (Safe(cols, actypeIdx).Trim().ToUpperInvariant() != "L") continue;
            var code = Safe(cols, accnoIdx).Trim();
            var name = Safe(cols, nameIdx).Trim();
            var bal = ParseDecimal(Safe(cols, pIdx));
            if (bal == 0) continue;

            rows.Add(new ImportPreviewRow { LineNumber = i + 1, Code = code, Name = name, Extra = $"R {bal:N2}", Status = ImportRowStatus.OK });
        }

        if (rows.Count == 0)
            rows.Add(new ImportPreviewRow { LineNumber = 0, Status = ImportRowStatus.Warning, Message = $"No non-zero {periodCol} values found in this file." });

        return rows;
    }

    /// <summary>
    /// Posts one journal of ledger balances from a single PERIODnn column, using the same
    /// control-account redirect and balance check as the opening-balance import. The memo starts
    /// with "GL PERIODnn balances"; that prefix is how a second import of the same period is
    /// detected, while other periods can still be posted.
    /// </summary>
    private static async Task<(int Imported, int Skipped, string Summary)> CommitGlPeriodBalancesAsync(RetailErpDbContext db, List<string> lines, List<string> headers, DateTime cutoverDate, int periodNo)
    {
        var accnoIdx = Idx(headers, "ACCNO");
        var actypeIdx = Idx(headers, "ACTYPE");
        var periodCol = $"PERIOD{periodNo:D2}";

        int pIdx = Idx(headers, periodCol);
        // Unlike the preview, a missing column throws here; CommitAsync turns this into an
        // InvalidOperationException carrying the flattened message.
        if (pIdx < 0) throw new InvalidOperationException($"Column {periodCol} not found in file. Check the period number.");

        var periodMemoPrefix = $"GL {periodCol} balances";

        // Matches Reference MIGRATION-PERIOD together with the memo prefix written below, so an
        // earlier "GL PERIOD03 balances — cutover …" journal blocks only period 3.
        var existing = await db.JournalEntries.AsNoTracking()
            .Where(j => j.Reference == "MIGRATION-PERIOD" && j.Memo != null && j.Memo.StartsWith(periodMemoPrefix))
            .Select(j => j.JournalNumber)
            .FirstOrDefaultAsync();

        if (existing != null)
            return (0, 0, $"Not posted: {periodCol} balances were already imported (journal {existing}).");

        // The type and normal balance are kept for each code. The suspense lookup needs only ids,
        // so a second code-to-id dictionary is built from this one.
        var accountLookup = await db.Accounts.ToDictionaryAsync(a => a.Code, a => new { a.Id, a.AccountType, a.NormalBalance });
        var (controlCodes, suspenseId) = await ResolveTakeOnAccountsAsync(db, accountLookup.ToDictionary(k => k.Key, v => v.Value.Id));
        var journalLines = new List<JournalEntryLineEntity>();
        int posted = 0, skipped = 0;

        for (int i = 1; i < lines.Count; i++)
        {
            var cols = ParseCsvLine(lines[i]); if (cols.Count == 0) continue;
            if (Safe(cols, actypeIdx).Trim().ToUpperInvariant() != "L") continue;
            var accno = Safe(cols, accnoIdx).Trim();
            var bal = ParseDecimal(Safe(cols, pIdx));
            if (bal == 0) { skipped++; continue; }

            if (!accountLookup.TryGetValue(accno, out var acct)) { skipped++; continue; }

            decimal debit = 0, credit = 0;
            if (acct.NormalBalance == NormalBalance.Debit)
            {
                if (bal > 0) debit = bal; else credit = Math.Abs(bal);
            }
            else
            {
                if (bal < 0) credit = Math.Abs(bal); else debit = bal;
            }

            // Control accounts go to suspense exactly as in the opening-balance import, with the
            // period named in the line description.
            var isControl = controlCodes.Contains(accno);
            journalLines.Add(new JournalEntryLineEntity
            {
                Id = Guid.NewGuid(),
                AccountId = isControl ? suspenseId : acct.Id,
                Debit = debit,
                Credit = credit,
                Description = isControl
                    ? $"Migration {periodCol} {accno} control → {TakeOnDocuments.SuspenseAccountCode} (capture take-on invoices)"
                    : $"Migration {periodCol} balance",
            });
            posted++;
        }

        if (journalLines.Count == 0)
            return (0, skipped, $"No non-zero period balances found to post.");

        if (UnbalancedMessage(journalLines) is { } unbalanced)
            return (0, skipped, unbalanced);

        var nextNo = await NextJournalNumberAsync(db);

        var entry = new JournalEntryEntity
        {
            Id = Guid.NewGuid(),
            JournalNumber = nextNo,
            EntryDateUtc = DateTime.SpecifyKind(cutoverDate.Date, DateTimeKind.Utc),
            Reference = "MIGRATION-PERIOD",
            Memo = $"GL {periodCol} balances — cutover {cutoverDate:yyyy-MM-dd}",
            TotalDebit = journalLines.Sum(l => l.Debit),
            TotalCredit = journalLines.Sum(l => l.Credit),
            Lines = journalLines,
        };

        db.JournalEntries.Add(entry);
        await db.SaveChangesAsync();
        var summary = $"{posted} GL balances posted as journal {entry.JournalNumber}. {skipped} skipped.";
        if (posted > 0) await RecordDataImportAuditAsync("GLPeriodBalances", posted, summary).ConfigureAwait(false);
        return (posted, skipped, summary);
    }

    // Balances that hit a *control* account are redirected to the opening-balance
    // suspense account (3900); the take-on invoices captured later post the control
    // account themselves. The suspense account is created when it does not exist.
    private static async Task<(HashSet<string> ControlCodes, Guid SuspenseId)> ResolveTakeOnAccountsAsync(RetailErpDbContext db, IReadOnlyDictionary<string, Guid> accountLookup)
    {
        // Control accounts come from the company's configured mapping — not hard-coded.
        var settings = await db.CompanySettings.AsNoTracking()
            .OrderBy(x => x.CreatedUtc).FirstOrDefaultAsync();
        // Holds the receivable and payable control codes taken from the oldest settings row,
        // compared ignoring case. When there are no settings, null mappings are passed and
        // CompanyGlCodes decides which code comes back.
        var controlCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            CompanyGlCodes.AccountsReceivableFromMapping(settings?.GlAccountsReceivable),
            CompanyGlCodes.AccountsPayableFromMapping(settings?.GlAccountsPayable),
        };

        // An existing account with this code is queried from the database and reused.
        var suspense = await db.Accounts
            .FirstOrDefaultAsync(a => a.Code == TakeOnDocuments.SuspenseAccountCode);

        // The existing account is accepted only when its name contains SUSPENSE, ignoring case;
        // any other name stops the import with an exception rather than posting balances to that
        // account.
        if (suspense is not null)
        {
            if (!suspense.Name.Contains("SUSPENSE", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Account {TakeOnDocuments.SuspenseAccountCode} is already used for \"{suspense.Name}\". " +
                    $"The import needs {TakeOnDocuments.SuspenseAccountCode} to be the opening balance suspense account.");

            return (controlCodes, suspense.Id);
        }

        // When no account has code 3000, TryGetValue leaves equityId as Guid.Empty and the new
        // account gets no parent.
        accountLookup.TryGetValue("3000", out var equityId);
        // Only added to the context: the caller's SaveChangesAsync writes it together with the
        // journal, and its Id is set now so journal lines can refer to it before saving.
        var account = new AccountEntity
        {
            Id = Guid.NewGuid(),
            Code = TakeOnDocuments.SuspenseAccountCode,
            Name = "OPENING BALANCE SUSPENSE",
            AccountType = AccountType.Equity,
            NormalBalance = NormalBalance.Credit,
            ParentAccountId = equityId == Guid.Empty ? null : equityId,
            AllowPosting = true,
            IsActive = true,
            CreatedUtc = DateTime.UtcNow,
        };

        db.Accounts.Add(account);
        return (controlCodes, account.Id);
    }

    // Debtor and creditor balances post the control account against the opening balance suspense account (3900),
    // where the trial-balance imports moved the control balances.
    private static async Task AddSuspenseLineAsync(RetailErpDbContext db, List<JournalEntryLineEntity> journalLines, string description)
    {
        // Builds its own code-to-id lookup because its callers have none; only the suspense id is
        // used.
        var (_, suspenseId) = await ResolveTakeOnAccountsAsync(db, await db.Accounts.ToDictionaryAsync(a => a.Code, a => a.Id));
        // The suspense line takes the opposite side of the net, so the journal balances exactly.
        // E.g. lines with Debit 500 and Credit 200 give a net of 300 and a suspense Credit of 300;
        // a net of 0 adds a line with both sides 0.
        var net = journalLines.Sum(l => l.Debit - l.Credit);
        journalLines.Add(new JournalEntryLineEntity
        {
            Id = Guid.NewGuid(),
            AccountId = suspenseId,
            Debit = net < 0 ? -net : 0,
            Credit = net > 0 ? net : 0,
            Description = description,
        });
    }

    // A journal whose debits and credits differ by more than one cent is not posted.
    private static string? UnbalancedMessage(IReadOnlyCollection<JournalEntryLineEntity> lines)
    {
        var debit = lines.Sum(l => l.Debit);
        var credit = lines.Sum(l => l.Credit);
        // The difference is rounded to cents before the tolerance is applied. E.g. Debit 1000.004
        // and Credit 999.995 differ by 0.009, which rounds to 0.01 and passes, while a difference
        // of 0.02 is rejected.
        var difference = Math.Round(debit - credit, 2, MidpointRounding.AwayFromZero);
        if (Math.Abs(difference) <= 0.01m) return null;

        return $"Not posted: the balances in this file do not balance (Debit {debit:N2}, Credit {credit:N2}, difference {difference:N2}). " +
               "Check that every ledger account from the trial balance is in the file and that it matches your accountant's trial balance.";
    }

    /// <summary>
    /// Sums AMOUNT per ACCNO, ignoring case and keeping the first name seen, then lists accounts in
    /// code order. Positive totals are OK and negative totals are warnings; rows with a blank ACCNO
    /// are ignored.
    /// </summary>
    private static List<ImportPreviewRow> PreviewDebtorBalances(List<string> lines, List<string> headers)
    {
        var accnoIdx = Idx(headers, "ACCNO"); var nameIdx = Idx(headers, "NAME");
        var amountIdx = Idx(headers, "AMOUNT");

        var aggregated = new Dictionary<string, (string Name, decimal Amount)>(StringComparer.OrdinalIgnoreCase);

        for (int i = 1; i < lines.Count; i++)
        {
            var cols = ParseCsvLine(lines[i]); if (cols.Count == 0) continue;
            var accno = Safe(cols, accnoIdx).Trim();
            var name = Safe(cols, nameIdx).Trim();
            var amount = ParseDecimal(Safe(cols, amountIdx));
            if (string.IsNullOrWhiteSpace(accno)) continue;

            // E.g. "A1" with 100 and then "a1" with -40 merge into one entry of 60, kept under the
            // key first stored.
            if (aggregated.TryGetValue(accno, out var existing))
                aggregated[accno] = (existing.Name, existing.Amount + amount);
            else
                aggregated[accno] = (name, amount);
        }

        var rows = new List<ImportPreviewRow>();
        // Numbering starts at 1 and counts only non-zero accounts, so LineNumber here is a display
        // index, not a file line.
        int lineNo = 1;

        foreach (var kvp in aggregated.OrderBy(k => k.Key))
        {
            var amount = kvp.Value.Amount;
            if (amount == 0) continue;

            rows.Add(new ImportPreviewRow
            {
                LineNumber = lineNo++,
                Code = kvp.Key,
                Name = kvp.Value.Name,
                Extra = $"R {amount:N2}",
                Status = amount > 0 ? ImportRowStatus.OK : ImportRowStatus.Warning,
                Message = amount < 0 ? "Credit balance — customer owes nothing" : string.Empty,
            });
        }

        if (rows.Count == 0)
            rows.Add(new ImportPreviewRow { LineNumber = 0, Status = ImportRowStatus.Warning, Message = "No non-zero debtor balances found." });

        return rows;
    }

    /// <summary>
    /// Posts each debtor account's summed AMOUNT as a separate line on the chosen AR account,
    /// debiting positive totals and crediting negative ones, then balances the journal with one
    /// suspense line for the net. A non-empty glAccountId is required. The file is summed before
    /// the duplicate check, and an already-posted import returns zero counts.
    /// </summary>
    private static async Task<(int Imported, int Skipped, string Summary)> CommitDebtorBalancesAsync(RetailErpDbContext db, List<string> lines, List<string> headers, DateTime cutoverDate, Guid? glAccountId)
    {
        if (!glAccountId.HasValue || glAccountId == Guid.Empty)
            return (0, 0, "No GL account selected. Please select an AR account from the account picker.");

        var accnoIdx = Idx(headers, "ACCNO"); var nameIdx = Idx(headers, "NAME");
        var amountIdx = Idx(headers, "AMOUNT");

        var aggregated = new Dictionary<string, (string Name, decimal Amount)>(StringComparer.OrdinalIgnoreCase);

        for (int i = 1; i < lines.Count; i++)
        {
            var cols = ParseCsvLine(lines[i]); if (cols.Count == 0) continue;
            var accno = Safe(cols, accnoIdx).Trim();
            var name = Safe(cols, nameIdx).Trim();
            var amount = ParseDecimal(Safe(cols, amountIdx));
            if (string.IsNullOrWhiteSpace(accno)) continue;

            if (aggregated.TryGetValue(accno, out var existing))
                aggregated[accno] = (existing.Name, existing.Amount + amount);
            else
                aggregated[accno] = (name, amount);
        }

        var journalLines = new List<JournalEntryLineEntity>();
        int posted = 0, skipped = 0;

        foreach (var kvp in aggregated.OrderBy(k => k.Key))
        {
            var amount = kvp.Value.Amount;
            // Accounts that net to zero count as skipped; rows with a blank ACCNO are not counted
            // at all.
            if (amount == 0) { skipped++; continue; }

            journalLines.Add(new JournalEntryLineEntity
            {
                Id = Guid.NewGuid(),
                AccountId = glAccountId.Value,
                Debit = amount > 0 ? amount : 0,
                Credit = amount < 0 ? Math.Abs(amount) : 0,
                Description = $"{kvp.Key} — {kvp.Value.Name}",
            });
            posted++;
        }

        if (journalLines.Count == 0)
            return (0, skipped, "No non-zero debtor balances to post.");

        // Any earlier journal referenced MIGRATION-DEBTORS blocks a new one, whatever the file's
        // contents or cutover date.
        var existingJournal = await db.JournalEntries.AsNoTracking()
            .Where(j => j.Reference == "MIGRATION-DEBTORS")
            .Select(j => j.JournalNumber)
            .FirstOrDefaultAsync();

        if (existingJournal != null)
            return (0, 0, $"Not posted: debtor balances were already imported (journal {existingJournal}).");

        // Called after the duplicate check, so a suspense account is created only when the journal
        // goes on to be saved; the added line is included in the totals below.
        await AddSuspenseLineAsync(db, journalLines, $"Debtor opening balances → {TakeOnDocuments.SuspenseAccountCode}");
        var nextNo = await NextJournalNumberAsync(db);

        var entry = new JournalEntryEntity
        {
            Id = Guid.NewGuid(),
            JournalNumber = nextNo,
            EntryDateUtc = DateTime.SpecifyKind(cutoverDate.Date, DateTimeKind.Utc),
            Reference = "MIGRATION-DEBTORS",
            Memo = $"Debtor opening balances — cutover {cutoverDate:yyyy-MM-dd}",
            TotalDebit = journalLines.Sum(l => l.Debit),
            TotalCredit = journalLines.Sum(l => l.Credit),
            Lines = journalLines,
        };

        db.JournalEntries.Add(entry);
        await db.SaveChangesAsync();
        var summary = $"{posted} debtor lines posted as journal {entry.JournalNumber}. {skipped} skipped.";
        if (posted > 0) await RecordDataImportAuditAsync("DebtorBalances", posted, summary).ConfigureAwait(false);
        return (posted, skipped, summary);
    }

    /// <summary>
    /// Uses the same aggregation as the debtor preview, keyed on CRNO. A negative total is the
    /// expected credit balance and shows as OK with its absolute value; a positive total is flagged
    /// as a debit balance.
    /// </summary>
    private static List<ImportPreviewRow> PreviewCreditorBalances(List<string> lines, List<string> headers)
    {
        var accnoIdx = Idx(headers, "CRNO"); var nameIdx = Idx(headers, "NAME");
        var amountIdx = Idx(headers, "AMOUNT");

        var aggregated = new Dictionary<string, (string Name, decimal Amount)>(StringComparer.OrdinalIgnoreCase);

        for (int i = 1; i < lines.Count; i++)
        {
            var cols = ParseCsvLine(lines[i]); if (cols.Count == 0) continue;
            var accno = Safe(cols, accnoIdx).Trim();
            var name = Safe(cols, nameIdx).Trim();
            var amount = ParseDecimal(Safe(cols, amountIdx));
            if (string.IsNullOrWhiteSpace(accno)) continue;

            if (aggregated.TryGetValue(accno, out var existing))
                aggregated[accno] = (existing.Name, existing.Amount + amount);
            else
                aggregated[accno] = (name, amount);
        }

        var rows = new List<ImportPreviewRow>();
        int lineNo = 1;

        foreach (var kvp in aggregated.OrderBy(k => k.Key))
        {
            var amount = kvp.Value.Amount;
            if (amount == 0) continue;

            rows.Add(new ImportPreviewRow
            {
                LineNumber = lineNo++,
                Code = kvp.Key,
                Name = kvp.Value.Name,
                Extra = $"R {Math.Abs(amount):N2}",
                Status = amount < 0 ? ImportRowStatus.OK : ImportRowStatus.Warning,
                Message = amount > 0 ? "Debit balance — supplier owes you" : string.Empty,
            });
        }

        if (rows.Count == 0)
            rows.Add(new ImportPreviewRow { LineNumber = 0, Status = ImportRowStatus.Warning, Message = "No non-zero creditor balances found." });

        return rows;
    }

    /// <summary>
    /// Mirrors the debtor commit with CRNO and the reference MIGRATION-CREDITORS. Signs are taken
    /// as in the file, so a supplier total of -800 credits the AP account 800, and the suspense
    /// line then debits 800 when that is the only line.
    /// </summary>
    private static async Task<(int Imported, int Skipped, string Summary)> CommitCreditorBalancesAsync(RetailErpDbContext db, List<string> lines, List<string> headers, DateTime cutoverDate, Guid? glAccountId)
    {
        if (!glAccountId.HasValue || glAccountId == Guid.Empty)
            return (0, 0, "No GL account selected. Please select an AP account from the account picker.");

        var accnoIdx = Idx(headers, "CRNO"); var nameIdx = Idx(headers, "NAME");
        var amountIdx = Idx(headers, "AMOUNT");

        var aggregated = new Dictionary<string, (string Name, decimal Amount)>(StringComparer.OrdinalIgnoreCase);

        for (int i = 1; i < lines.Count; i++)
        {
            var cols = ParseCsvLine(lines[i]); if (cols.Count == 0) continue;
            var accno = Safe(cols, accnoIdx).Trim();
            var name = Safe(cols, nameIdx).Trim();
            var amount = ParseDecimal(Safe(cols, amountIdx));
            if (string.IsNullOrWhiteSpace(accno)) continue;

            if (aggregated.TryGetValue(accno, out var existing))
                aggregated[accno] = (existing.Name, existing.Amount + amount);
            else
                aggregated[accno] = (name, amount);
        }

        var journalLines = new List<JournalEntryLineEntity>();
        int posted = 0, skipped = 0;

        foreach (var kvp in aggregated.OrderBy(k => k.Key))
        {
            var amount = kvp.Value.Amount;
            if (amount == 0) { skipped++; continue; }

            journalLines.Add(new JournalEntryLineEntity
            {
                Id = Guid.NewGuid(),
                AccountId = glAccountId.Value,
                Debit = amount > 0 ? amount : 0,
                Credit = amount < 0 ? Math.Abs(amount) : 0,
                Description = $"{kvp.Key} — {kvp.Value.Name}",
            });
            posted++;
        }

        if (journalLines.Count == 0)
            return (0, skipped, "No non-zero creditor balances to post.");

        var existingJournal = await db.JournalEntries.AsNoTracking()
            .Where(j => j.Reference == "MIGRATION-CREDITORS")
            .Select(j => j.JournalNumber)
            .FirstOrDefaultAsync();

        if (existingJournal != null)
            return (0, 0, $"Not posted: creditor balances were already imported (journal {existingJournal}).");

        await AddSuspenseLineAsync(db, journalLines, $"Creditor opening balances → {TakeOnDocuments.SuspenseAccountCode}");
        var nextNo = await NextJournalNumberAsync(db);

        var entry = new JournalEntryEntity
        {
            Id = Guid.NewGuid(),
            JournalNumber = nextNo,
            EntryDateUtc = DateTime.SpecifyKind(cutoverDate.Date, DateTimeKind.Utc),
            Reference = "MIGRATION-CREDITORS",
            Memo = $"Creditor opening balances — cutover {cutoverDate:yyyy-MM-dd}",
            TotalDebit = journalLines.Sum(l => l.Debit),
            TotalCredit = journalLines.Sum(l => l.Credit),
            Lines = journalLines,
        };

        db.JournalEntries.Add(entry);
        await db.SaveChangesAsync();
        var summary = $"{posted} creditor lines posted as journal {entry.JournalNumber}. {skipped} skipped.";
        if (posted > 0) await RecordDataImportAuditAsync("CreditorBalances", posted, summary).ConfigureAwait(false);
        return (posted, skipped, summary);
    }

    /// <summary>
    /// Writes one worksheet for the chosen type into a new workbook and saves it to filePath. Only
    /// products, customers, suppliers and GL accounts can be exported; any other type throws before
    /// anything is saved.
    /// </summary>
    public async Task ExportToExcelAsync(string filePath, DataImportType exportType)
    {
        var opts = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(_connectionString).Options;
        await using var db = new RetailErpDbContext(opts);

        using var wb = new XLWorkbook();

        switch (exportType)
        {
            case DataImportType.Products: await ExportProductsAsync(db, wb); break;
            case DataImportType.Customers: await ExportCustomersAsync(db, wb); break;
            case DataImportType.Suppliers: await ExportSuppliersAsync(db, wb); break;
            case DataImportType.GlAccounts: await ExportGlAccountsAsync(db, wb); break;
            default: throw new ArgumentOutOfRangeException(nameof(exportType));
        }

        wb.SaveAs(filePath);
    }

    /// <summary>
    /// Rows are read without tracking and ordered by SKU. The headers are display labels rather
    /// than the import column names, and the output is a workbook rather than comma-separated text.
    /// </summary>
    private static async Task ExportProductsAsync(RetailErpDbContext db, XLWorkbook wb)
    {
        var ws = wb.Worksheets.Add("Products");
        ws.Cell(1, 1).Value = "SKU"; ws.Cell(1, 2).Value = "Name"; ws.Cell(1, 3).Value = "Barcode";
        ws.Cell(1, 4).Value = "Cost Ex VAT"; ws.Cell(1, 5).Value = "Sell Ex VAT";
        ws.Cell(1, 6).Value = "VAT Applicable"; ws.Cell(1, 7).Value = "Stock Qty"; ws.Cell(1, 8).Value = "Active";

        var products = await db.Products.AsNoTracking().OrderBy(p => p.Sku).ToListAsync();
        int row = 2;
        foreach (var p in products)
        {
            ws.Cell(row, 1).Value = p.Sku;
            ws.Cell(row, 2).Value = p.Name;
            ws.Cell(row, 3).Value = p.Barcode ?? string.Empty;
            // Decimal amounts are converted to double for the cells, and missing prices appear as
            // 0.
            ws.Cell(row, 4).Value = (double)(p.CostExVat ?? 0);
            ws.Cell(row, 5).Value = (double)(p.SellExVat ?? 0);
            ws.Cell(row, 6).Value = p.VatApplicable ? "Y" : "N";
            ws.Cell(row, 7).Value = (double)p.StockQuantity;
            ws.Cell(row, 8).Value = p.IsActive ? "Y" : "N";
            row++;
        }

        ws.Columns().AdjustToContents();
        StyleHeaderRow(ws);
    }

    private static async Task ExportCustomersAsync(RetailErpDbContext db, XLWorkbook wb)
    {
        var ws = wb.Worksheets.Add("Customers");
        ws.Cell(1, 1).Value = "Code"; ws.Cell(1, 2).Value = "Name"; ws.Cell(1, 3).Value = "Address";
        ws.Cell(1, 4).Value = "City Code"; ws.Cell(1, 5).Value = "Phone"; ws.Cell(1, 6).Value = "Email";
        ws.Cell(1, 7).Value = "VAT Number"; ws.Cell(1, 8).Value = "Contact"; ws.Cell(1, 9).Value = "Active";

        // Every customer row in the table is exported, ordered by code.
        var customers = await db.Customers.AsNoTracking().OrderBy(c => c.CustomerCode).ToListAsync();
        int row = 2;
        foreach (var c in customers)
        {
            ws.Cell(row, 1).Value = c.CustomerCode;
            ws.Cell(row, 2).Value = c.DisplayName;
            ws.Cell(row, 3).Value = c.Address;
            ws.Cell(row, 4).Value = c.CityCode;
            ws.Cell(row, 5).Value = c.Phone ?? string.Empty;
            ws.Cell(row, 6).Value = c.Email ?? string.Empty;
            ws.Cell(row, 7).Value = c.VatNumber ?? string.Empty;
            ws.Cell(row, 8).Value = c.ContactName ?? string.Empty;
            ws.Cell(row, 9).Value = c.IsActive ? "Y" : "N";
            row++;
        }

        ws.Columns().AdjustToContents();
        StyleHeaderRow(ws);
    }

    private static async Task ExportSuppliersAsync(RetailErpDbContext db, XLWorkbook wb)
    {
        var ws = wb.Worksheets.Add("Suppliers");
        // Suppliers created by the import above have only code, name and active set, so their
        // remaining columns export blank.
        ws.Cell(1, 1).Value = "Code"; ws.Cell(1, 2).Value = "Name"; ws.Cell(1, 3).Value = "Address Line 1";
        ws.Cell(1, 4).Value = "Address Line 2"; ws.Cell(1, 5).Value = "Phone"; ws.Cell(1, 6).Value = "Email";
        ws.Cell(1, 7).Value = "VAT Number"; ws.Cell(1, 8).Value = "Contact"; ws.Cell(1, 9).Value = "Active";

        var suppliers = await db.Suppliers.AsNoTracking().OrderBy(s => s.SupplierCode).ToListAsync();
        int row = 2;
        foreach (var s in suppliers)
        {
            ws.Cell(row, 1).Value = s.SupplierCode;
            ws.Cell(row, 2).Value = s.DisplayName;
            ws.Cell(row, 3).Value = s.AddressLine1 ?? string.Empty;
            ws.Cell(row, 4).Value = s.AddressLine2 ?? string.Empty;
            ws.Cell(row, 5).Value = s.Phone ?? string.Empty;
            ws.Cell(row, 6).Value = s.Email ?? string.Empty;
            ws.Cell(row, 7).Value = s.VatNumber ?? string.Empty;
            ws.Cell(row, 8).Value = s.ContactName ?? string.Empty;
            ws.Cell(row, 9).Value = s.IsActive ? "Y" : "N";
            row++;
        }

        ws.Columns().AdjustToContents();
        StyleHeaderRow(ws);
    }

    private static async Task ExportGlAccountsAsync(RetailErpDbContext db, XLWorkbook wb)
    {
        var ws = wb.Worksheets.Add("GL Accounts");
        ws.Cell(1, 1).Value = "Code"; ws.Cell(1, 2).Value = "Name"; ws.Cell(1, 3).Value = "Type";
        ws.Cell(1, 4).Value = "Normal Balance"; ws.Cell(1, 5).Value = "Allow Posting"; ws.Cell(1, 6).Value = "Active";

        var accounts = await db.Accounts.AsNoTracking().OrderBy(a => a.Code).ToListAsync();
        int row = 2;
        foreach (var a in accounts)
        {
            ws.Cell(row, 1).Value = a.Code;
            ws.Cell(row, 2).Value = a.Name;
            // Enum values are written by name, e.g. "Asset" and "Debit".
            ws.Cell(row, 3).Value = a.AccountType.ToString();
            ws.Cell(row, 4).Value = a.NormalBalance.ToString();
            ws.Cell(row, 5).Value = a.AllowPosting ? "Y" : "N";
            ws.Cell(row, 6).Value = a.IsActive ? "Y" : "N";
            row++;
        }

        ws.Columns().AdjustToContents();
        StyleHeaderRow(ws);
    }

    /// <summary>
    /// Wraps one message in a single-row list, the form every Preview failure takes.
    /// </summary>
    private static List<ImportPreviewRow> Error(int line, string message) =>
        new() { new ImportPreviewRow { LineNumber = line, Status = ImportRowStatus.Error, Message = message } };

    /// <summary>
    /// Walks at most five exceptions down the InnerException chain, writing each one's type name,
    /// message and first stack frame, so inner causes appear in the returned text.
    /// </summary>
    private static string FlattenException(Exception ex)
    {
        var sb = new StringBuilder();
        var current = ex;
        for (int depth = 0; current != null && depth < 5; current = current.InnerException, depth++)
        {
            if (depth > 0) sb.AppendLine("--- Inner Exception ---");
            sb.AppendLine($"[{current.GetType().Name}] {current.Message}");
            // StackTrace is null for an exception that was never thrown, and then no frame line is
            // written.
            var stack = current.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
            if (!string.IsNullOrWhiteSpace(stack)) sb.AppendLine(stack);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Blank and whitespace-only lines are dropped, so the index i used by every caller refers to
    /// non-blank lines and lines.Count counts only those.
    /// </summary>
    private static List<string> ReadCsvLines(string filePath)
    {
        var lines = new List<string>();
        if (!File.Exists(filePath)) return lines;
        foreach (var line in File.ReadLines(filePath))
            if (!string.IsNullOrWhiteSpace(line)) lines.Add(line);
        return lines;
    }

    /// <summary>
    /// Splits on commas outside double quotes; the quote characters are removed and a doubled quote
    /// inside quotes becomes one quote. E.g. a,"b,c","d""e" gives a, b,c and d"e. Fields are not
    /// trimmed, and an empty line gives one empty field.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var result = new List<string>();
        bool inQuotes = false;
        var sb = new StringBuilder();
        for (int i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"') { if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; } else inQuotes = !inQuotes; }
            else if (ch == ',' && !inQuotes) { result.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(ch);
        }
        // The last field is added after the loop, so a trailing comma gives a final empty field,
        // e.g. "x," gives "x" and "".
        result.Add(sb.ToString());
        return result;
    }

    /// <summary>
    /// Compares each header trimmed and ignoring case and returns the first match, so the leftmost
    /// of two identical headers wins; -1 means the column is absent.
    /// </summary>
    private static int Idx(List<string> headers, string name)
    {
        for (int i = 0; i < headers.Count; i++)
            if (string.Equals(headers[i].Trim(), name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>
    /// Returns an empty string for an absent column (-1) or a row shorter than the header, which is
    /// how optional columns fall back to blank, 0 or active.
    /// </summary>
    private static string Safe(List<string> cols, int idx) => idx >= 0 && idx < cols.Count ? cols[idx] : string.Empty;
    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Any, so "1,234.50" gives 1234.50 and
    /// "(100)" gives -100; blank or unreadable text gives 0.
    /// </summary>
    private static decimal ParseDecimal(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0;
        return decimal.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    // Map the numeric GLGROUP code → AccountType. Anything that is not a number is treated as Expense.
    private static AccountType MapGlGroupToAccountType(string? glGroup)
    {
        // E.g. "150" maps to Asset and "305" to Equity, while "5" or "-3" parse as numbers but
        // fall to the Expense default arm.
        if (!int.TryParse(glGroup, out int code)) return AccountType.Expense;
        return code switch
        {
            >= 10 and <= 19   => AccountType.Income,
            >= 20 and <= 99   => AccountType.Expense,
            >= 100 and <= 199 => AccountType.Asset,
            >= 200 and <= 299 => AccountType.Liability,
            >= 300            => AccountType.Equity,
            _                 => AccountType.Expense,
        };
    }

    /// <summary>
    /// Takes the highest stored journal number in string order, keeps only its digits and adds one,
    /// e.g. "JNL000041" becomes "JNL000042"; an empty table starts at "JNL000001".
    /// </summary>
    private static async Task<string> NextJournalNumberAsync(RetailErpDbContext db)
    {
        var last = await db.JournalEntries
            .OrderByDescending(j => j.JournalNumber)
            .Select(j => j.JournalNumber)
            .FirstOrDefaultAsync();

        if (last is null) return "JNL000001";

        // Digits are collected from anywhere in the string. A number with no digits, or more than
        // an int can hold, falls to the line below.
        if (int.TryParse(new string(last.Where(char.IsDigit).ToArray()), out int num))
            return $"JNL{(num + 1):D6}";

        // Ticks modulo 1,000,000 gives a value from 0 to 999999, padded to six digits.
        return $"JNL{DateTime.UtcNow.Ticks % 1_000_000:D6}";
    }

    /// <summary>
    /// Styles the whole first row, including cells beyond the last header.
    /// </summary>
    private static void StyleHeaderRow(IXLWorksheet ws)
    {
        var row = ws.Row(1);
        row.Style.Font.Bold = true;
        row.Style.Fill.BackgroundColor = XLColor.FromHtml("#2E75B6");
        row.Style.Font.FontColor = XLColor.White;
    }

    /// <summary>
    /// Each audit gets a new random id as its entity key and also passes the import type and record
    /// count as string pairs; every caller invokes it only when at least one record was written.
    /// </summary>
    private static async Task RecordDataImportAuditAsync(string importType, int recordCount, string summary)
    {
        await AuditSideEffects.RecordAsync(
            "Imported", "DataImport", Guid.NewGuid().ToString(), importType, summary,
            new Dictionary<string, string> { ["importType"] = importType, ["recordCount"] = recordCount.ToString() }).ConfigureAwait(false);
    }
}
