/*
 * Turns what the user typed as a purchase order reference into an order Guid. A preset order id
 * takes priority, then a reference that is itself a Guid. Otherwise it reads the SQLite schema for
 * likely purchase-order tables and reference columns, tries each pair in ranked order, and returns
 * the first Id found.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

public partial class ReceivePurchaseOrderDialog : Window
{
private async Task<Guid?> ResolvePurchaseOrderIdAsync()
{
// A preset non-empty id wins and the text box is never read.
if (_existingPurchaseOrderId.HasValue && _existingPurchaseOrderId.Value != Guid.Empty)
{
return _existingPurchaseOrderId.Value;
}

var reference = (txtOrderNumber.Text ?? string.Empty).Trim();
if (string.IsNullOrWhiteSpace(reference))
{
return null;
}

// A typed Guid is returned as is, without checking that the order exists.
if (Guid.TryParse(reference, out var parsedId))
{
return parsedId;
}

var connectionString = ResolveConnectionString();
var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<RetailErpDbContext>()
.UseBooks(connectionString)
.Options;

await using var dbContext = new RetailErpDbContext(options);
// The connection is opened explicitly so the raw commands below, built from GetDbConnection, can
// run on it.
await dbContext.Database.OpenConnectionAsync().ConfigureAwait(false);

var matches = new List<(string TableName, string ColumnName)>();
await using (var metadataCmd = dbContext.Database.GetDbConnection().CreateCommand())
{
// Restrict to purchase-order related tables only.
metadataCmd.CommandText = @"
SELECT TABLE_NAME, COLUMN_NAME
FROM (SELECT m.name AS TABLE_NAME, p.name AS COLUMN_NAME FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table')
WHERE
    (
        LOWER(TABLE_NAME) LIKE '%purchase%order%'
        OR LOWER(TABLE_NAME) LIKE '%purchaseorder%'
        OR LOWER(TABLE_NAME) LIKE '%po%'
    )
    AND
    (
        LOWER(COLUMN_NAME) IN ('id', 'number', 'documentnumber', 'ordernumber', 'reference', 'referenceno', 'refno')
        OR LOWER(COLUMN_NAME) LIKE '%number%'
        OR LOWER(COLUMN_NAME) LIKE '%reference%'
    );";

await using var reader = await metadataCmd.ExecuteReaderAsync().ConfigureAwait(false);
while (await reader.ReadAsync().ConfigureAwait(false))
{
var tableName = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
var columnName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
// Rows with a null or blank table or column name are skipped.
if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
{
continue;
}

matches.Add((tableName, columnName));
}
}

// Tables whose name contains "purchase" come first, then those containing "order", then
// alphabetical order. For example, PurchaseOrders is tried before Depots, which matched only
// through "po".
var orderedCandidates = matches
.OrderByDescending(m => m.TableName.IndexOf("purchase", StringComparison.OrdinalIgnoreCase) >= 0)
.ThenByDescending(m => m.TableName.IndexOf("order", StringComparison.OrdinalIgnoreCase) >= 0)
.ThenBy(m => m.TableName)
.ThenBy(m => m.ColumnName);

foreach (var candidate in orderedCandidates)
{
// Doubling "]" keeps each name inside its brackets. NOCASE makes the match case-insensitive.
var sql = $@"
SELECT [Id]
FROM [{candidate.TableName.Replace("]", "]]")}]
WHERE CAST([{candidate.ColumnName.Replace("]", "]]")}] AS NVARCHAR(200)) = @value COLLATE NOCASE
LIMIT 1;";

await using var cmd = dbContext.Database.GetDbConnection().CreateCommand();
cmd.CommandText = sql;

var p = cmd.CreateParameter();
p.ParameterName = "@value";
p.Value = reference;
cmd.Parameters.Add(p);

var scalar = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
// If no row matches, the next candidate pair is tried.
if (scalar is null || scalar == DBNull.Value)
{
continue;
}

// An Id that doesn't parse as a Guid also falls through to the next candidate.
if (Guid.TryParse(Convert.ToString(scalar, CultureInfo.InvariantCulture), out var resolvedId))
{
return resolvedId;
}
}

return null;
}
}
