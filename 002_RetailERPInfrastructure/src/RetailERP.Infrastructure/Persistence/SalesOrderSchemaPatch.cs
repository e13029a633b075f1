/*
 * Runs a T-SQL patch against dbo.SalesOrders through the context. When the table exists but lacks
 * CompanyId, the patch adds that column as a non-null column with a fixed default, which fills
 * existing rows.
 */
using Microsoft.EntityFrameworkCore;

namespace RetailERP.Infrastructure.Persistence;

/// <summary>
/// Adds missing <c>CompanyId</c> on <c>dbo.SalesOrders</c> for databases created before multi-company.
/// </summary>
public static class SalesOrderSchemaPatch
{
    /// <summary>
    /// Both the table check and the column check guard the ALTER, so repeated runs do nothing.
    /// </summary>
    public const string EnsureCompanyIdSql = """

        IF OBJECT_ID('dbo.SalesOrders', 'U') IS NOT NULL
           AND NOT EXISTS (
               SELECT 1 FROM sys.columns
               WHERE object_id = OBJECT_ID('dbo.SalesOrders') AND name = 'CompanyId')
        BEGIN
            ALTER TABLE dbo.SalesOrders
            ADD CompanyId uniqueidentifier NOT NULL
            CONSTRAINT DF_SalesOrders_CompanyId DEFAULT '00000001-0000-0000-0000-000000000001';
        END
        """;

    /// <summary>
    /// Sent as raw SQL with no parameters.
    /// </summary>
    public static Task EnsureAsync(RetailErpDbContext db, CancellationToken cancellationToken = default) =>
        db.Database.ExecuteSqlRawAsync(EnsureCompanyIdSql, cancellationToken);
}
