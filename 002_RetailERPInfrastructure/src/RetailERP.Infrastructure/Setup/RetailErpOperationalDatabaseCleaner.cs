using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Infrastructure.Setup;

/// <summary>
/// Removes operational data (documents, stock, journals, master data, users) while keeping schema
/// and migration history. Chart of accounts is not restored automatically.
/// </summary>
public static class RetailErpOperationalDatabaseCleaner
{
    public static async Task ExecuteAsync(RetailErpDbContext db, CancellationToken cancellationToken = default)
    {
        await db.Database.ExecuteSqlRawAsync(
            """
            SET NOCOUNT ON;

            IF OBJECT_ID(N'dbo.WorkshopTimeEntries', N'U') IS NOT NULL DELETE FROM dbo.WorkshopTimeEntries;
            IF OBJECT_ID(N'dbo.WorkshopQuotes', N'U') IS NOT NULL DELETE FROM dbo.WorkshopQuotes;
            IF OBJECT_ID(N'dbo.WorkshopJobs', N'U') IS NOT NULL DELETE FROM dbo.WorkshopJobs;

            IF OBJECT_ID(N'dbo.JournalEntryLines', N'U') IS NOT NULL DELETE FROM dbo.JournalEntryLines;
            IF OBJECT_ID(N'dbo.JournalEntries', N'U') IS NOT NULL DELETE FROM dbo.JournalEntries;

            IF OBJECT_ID(N'dbo.SaleLines', N'U') IS NOT NULL DELETE FROM dbo.SaleLines;
            IF OBJECT_ID(N'dbo.Sales', N'U') IS NOT NULL DELETE FROM dbo.Sales;

            IF OBJECT_ID(N'dbo.InvoiceLines', N'U') IS NOT NULL DELETE FROM dbo.InvoiceLines;
            IF OBJECT_ID(N'dbo.Invoices', N'U') IS NOT NULL DELETE FROM dbo.Invoices;

            IF OBJECT_ID(N'dbo.SalesOrderLines', N'U') IS NOT NULL DELETE FROM dbo.SalesOrderLines;
            IF OBJECT_ID(N'dbo.SalesOrders', N'U') IS NOT NULL DELETE FROM dbo.SalesOrders;

            IF OBJECT_ID(N'dbo.ProformaInvoiceLines', N'U') IS NOT NULL DELETE FROM dbo.ProformaInvoiceLines;
            IF OBJECT_ID(N'dbo.ProformaInvoices', N'U') IS NOT NULL DELETE FROM dbo.ProformaInvoices;

            IF OBJECT_ID(N'dbo.QuotationLines', N'U') IS NOT NULL DELETE FROM dbo.QuotationLines;
            IF OBJECT_ID(N'dbo.Quotations', N'U') IS NOT NULL DELETE FROM dbo.Quotations;

            IF OBJECT_ID(N'dbo.GrvLines', N'U') IS NOT NULL DELETE FROM dbo.GrvLines;
            IF OBJECT_ID(N'dbo.GrvHeaders', N'U') IS NOT NULL DELETE FROM dbo.GrvHeaders;

            IF OBJECT_ID(N'dbo.PurchaseOrderLines', N'U') IS NOT NULL DELETE FROM dbo.PurchaseOrderLines;
            IF OBJECT_ID(N'dbo.PurchaseOrders', N'U') IS NOT NULL DELETE FROM dbo.PurchaseOrders;

            IF OBJECT_ID(N'dbo.StockMovements', N'U') IS NOT NULL DELETE FROM dbo.StockMovements;

            IF OBJECT_ID(N'dbo.StockAdjustmentLines', N'U') IS NOT NULL DELETE FROM dbo.StockAdjustmentLines;
            IF OBJECT_ID(N'dbo.StockAdjustmentHeaders', N'U') IS NOT NULL DELETE FROM dbo.StockAdjustmentHeaders;

            IF OBJECT_ID(N'dbo.StockOnHand', N'U') IS NOT NULL DELETE FROM dbo.StockOnHand;

            IF OBJECT_ID(N'dbo.Products', N'U') IS NOT NULL DELETE FROM dbo.Products;
            IF OBJECT_ID(N'dbo.ProductCategories', N'U') IS NOT NULL DELETE FROM dbo.ProductCategories;

            IF OBJECT_ID(N'dbo.Customers', N'U') IS NOT NULL DELETE FROM dbo.Customers;
            IF OBJECT_ID(N'dbo.Suppliers', N'U') IS NOT NULL DELETE FROM dbo.Suppliers;

            IF OBJECT_ID(N'dbo.PayRuns', N'U') IS NOT NULL DELETE FROM dbo.PayRuns;
            IF OBJECT_ID(N'dbo.Employees', N'U') IS NOT NULL DELETE FROM dbo.Employees;

            IF OBJECT_ID(N'dbo.AppUsers', N'U') IS NOT NULL DELETE FROM dbo.AppUsers;
            IF OBJECT_ID(N'dbo.CompanySettings', N'U') IS NOT NULL DELETE FROM dbo.CompanySettings;

            IF OBJECT_ID(N'dbo.Accounts', N'U') IS NOT NULL DELETE FROM dbo.Accounts;

            IF EXISTS (SELECT 1 FROM sys.sequences WHERE name = N'QuotationNumberSeq' AND SCHEMA_NAME(schema_id) = N'dbo')
                ALTER SEQUENCE dbo.QuotationNumberSeq RESTART WITH 0;

            IF EXISTS (SELECT 1 FROM sys.sequences WHERE name = N'ProformaInvoiceNumberSeq' AND SCHEMA_NAME(schema_id) = N'dbo')
                ALTER SEQUENCE dbo.ProformaInvoiceNumberSeq RESTART WITH 0;
            """,
            cancellationToken);
    }
}
