/*
 * Empties a fixed, ordered list of tables and skips any table the database lacks. It then deletes
 * only the quotation and proforma rows from NumberSequences, leaving other sequences in place.
 * Table names are read from sqlite_master, so a SQLite database is required.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Infrastructure.Setup;

/// <summary>
/// Removes operational data (documents, stock, journals, master data, users) while keeping schema
/// and migration history. Chart of accounts is not restored automatically.
/// </summary>
public static class RetailErpOperationalDatabaseCleaner
{
    /// <summary>
    /// Line tables come before their headers, and products before categories, so rows that point at
    /// another table are deleted before the rows they point at.
    /// </summary>
    private static readonly string[] Tables =
    [
        "WorkshopTimeEntries",
        "WorkshopQuotes",
        "WorkshopJobs",
        "JournalEntryLines",
        "JournalEntries",
        "SaleLines",
        "Sales",
        "InvoiceLines",
        "Invoices",
        "SalesOrderLines",
        "SalesOrders",
        "ProformaInvoiceLines",
        "ProformaInvoices",
        "QuotationLines",
        "Quotations",
        "GrvLines",
        "GrvHeaders",
        "PurchaseOrderLines",
        "PurchaseOrders",
        "StockMovements",
        "StockAdjustmentLines",
        "StockAdjustmentHeaders",
        "StockOnHand",
        "Products",
        "ProductCategories",
        "Customers",
        "Suppliers",
        "PayRuns",
        "Employees",
        "AppUsers",
        "CompanySettings",
        "Accounts",
    ];

    public static async Task ExecuteAsync(RetailErpDbContext db, CancellationToken cancellationToken = default)
    {
        // Reading the existing table names first lets a database without some of these tables
        // still be cleaned instead of failing on a missing table.
        var existing = await db.Database
            .SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'")
            .ToListAsync(cancellationToken);

        // Each DELETE runs as a separate statement with no transaction here, so a failure partway
        // through leaves the earlier tables already emptied.
        foreach (var table in Tables.Where(existing.Contains))
            await db.Database.ExecuteSqlRawAsync($"DELETE FROM \"{table}\";", cancellationToken);

        if (existing.Contains("NumberSequences"))
        {
            await db.Database.ExecuteSqlRawAsync(
                "DELETE FROM NumberSequences WHERE Name IN ('QuotationNumberSeq', 'ProformaInvoiceNumberSeq');",
                cancellationToken);
        }
    }
}
