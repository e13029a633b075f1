/*
 * Works out the next GRV document number for a received purchase order and supplies the lookups
 * the dialog uses when posting it. GetNextGrvNumberAsync finds the highest number already in use,
 * both in any GRV-like table columns found through the SQLite schema and in journal entries, and
 * returns one more than that. ExtractRefToken pulls the REF: part out of a pipe-separated journal
 * reference, which is the same key format IsExistingPoGrvReferenceUsedAsync builds. The other
 * helpers resolve the connection string, a GL account code with a fallback, and a supplier by
 * code.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using RetailERP.Domain.Entities;
using RetailERP.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using System.Linq;
using RetailERP.Presentation.BackOffice.Services;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

public partial class ReceivePurchaseOrderDialog : Window
{
    /// <summary>
    /// Opens its own context and returns the highest GRV number found plus one, padded to seven
    /// digits. For example, if the highest number found is GRV0000042, it returns GRV0000043.
    /// </summary>
    private static async Task<string> GetNextGrvNumberAsync()
    {
        const string prefix = "GRV";

        var connectionString = ResolveConnectionString();
        var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(connectionString).Options;
        await using var db = new RetailErpDbContext(options);

        // The connection is opened explicitly so the raw commands built from GetDbConnection run
        // on an open connection. It stays open for the later scans and the journal query.
        await db.Database.OpenConnectionAsync().ConfigureAwait(false);

        var candidates = new List<(string Table, string Column)>();
        await using (var command = db.Database.GetDbConnection().CreateCommand())
        {
            // Lists every table and column pair where the lowered table name contains grv or
            // goods…received and the column name looks like a reference or number field.
            command.CommandText = "\r\nSELECT TABLE_NAME, COLUMN_NAME\r\nFROM (SELECT m.name AS TABLE_NAME, p.name AS COLUMN_NAME FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table')\r\nWHERE\r\n    (\r\n        LOWER(TABLE_NAME) LIKE '%grv%'\r\n        OR LOWER(TABLE_NAME) LIKE '%goods%received%'\r\n    )\r\n    AND\r\n    (\r\n        LOWER(COLUMN_NAME) IN ('reference', 'referenceno', 'refno', 'number', 'documentnumber', 'grvnumber')\r\n        OR LOWER(COLUMN_NAME) LIKE '%reference%'\r\n        OR LOWER(COLUMN_NAME) LIKE '%document%number%'\r\n        OR LOWER(COLUMN_NAME) LIKE '%grv%number%'\r\n    );";
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                var table = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                var column = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                // Rows with a blank table or column name are dropped, so no empty identifier
                // reaches the bracketed query below.
                if (!string.IsNullOrWhiteSpace(table) && !string.IsNullOrWhiteSpace(column))
                {
                    candidates.Add((table, column));
                }
            }
        }

        if (candidates.Count == 0)
        {
            // With no candidate columns the result is GRV0000001, and journal entries are not
            // consulted at all.
            return $"{prefix}{1:0000000}";
        }

        var max = 0;

        // Tables whose names contain grv are queried first, then the rest in name order. Every
        // candidate is scanned either way, so the order only changes the query sequence, not the
        // maximum.
        var ordered = candidates
            .OrderByDescending(x => x.Table.IndexOf("grv", StringComparison.OrdinalIgnoreCase) >= 0)
            .ThenBy(x => x.Table)
            .ThenBy(x => x.Column);

        foreach (var candidate in ordered)
        {
            // Doubling a closing bracket keeps the name intact inside the bracketed identifier.
            var tableName = candidate.Table.Replace("]", "]]");
            var columnName = candidate.Column.Replace("]", "]]");

            await using var command = db.Database.GetDbConnection().CreateCommand();
            command.CommandText = $"\r\nSELECT [{columnName}]\r\nFROM [{tableName}]\r\nWHERE [{columnName}] IS NOT NULL\r\n  AND UPPER(CAST([{columnName}] AS NVARCHAR(100))) LIKE '{prefix}%';";
            await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                if (reader.IsDBNull(0))
                {
                    continue;
                }

                var value = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)?.Trim();
                // The text after the prefix must parse as an integer. For example, GRV0000042
                // gives 42, while GRV12A fails and is skipped. A negative suffix never raises max
                // above its start of zero.
                if (!string.IsNullOrWhiteSpace(value)
                    && value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(value.Substring(prefix.Length).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                    && number > max)
                {
                    max = number;
                }
            }
        }

        var journalRefs = await db.JournalEntries
            .AsNoTracking()
            .Where(j => (j.Reference != null && j.Reference.Contains(prefix)) || (j.JournalNumber != null && j.JournalNumber.StartsWith(prefix)))
            .Select(j => new { j.Reference, j.JournalNumber })
            .ToListAsync()
            .ConfigureAwait(false);

        foreach (var entry in journalRefs)
        {
            // Both the journal number and the REF: token of the reference are checked. For
            // example, GRV|SUP:S001|REF:GRV0000050 yields GRV0000050, which counts as 50.
            foreach (var token in new[] { entry.JournalNumber, ExtractRefToken(entry.Reference) })
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    continue;
                }

                var trimmed = token.Trim();
                if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(trimmed.Substring(prefix.Length).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                    && number > max)
                {
                    max = number;
                }
            }
        }

        // The 0000000 format pads to seven digits, and larger numbers simply print wider.
        return $"{prefix}{max + 1:0000000}";
    }

    private static string ResolveConnectionString()
        => RetailERP.Infrastructure.Configuration.RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);

    /// <summary>
    /// Returns the selector's trimmed value, or the fallback when that value is blank or the
    /// service throws InvalidOperationException. Any other exception propagates.
    /// </summary>
    private static string ResolveGlAccountCode(Func<GlAccountService, string> selector, string fallback)
    {
        try
        {
            var code = selector(GlAccountService.Current);
            return string.IsNullOrWhiteSpace(code) ? fallback : code.Trim();
        }
        catch (InvalidOperationException)
        {
            // GlAccountService not initialised yet: use the default chart code.
            return fallback;
        }
    }

    private static Task<SupplierEntity?> ResolveSupplierAsync(RetailErpDbContext db, string accountCode)
    {
        // A null code becomes empty, and both sides are upper-cased so the match ignores case. The
        // result is the first match, or null when there is none.
        var code = (accountCode ?? string.Empty).Trim().ToUpper();
        return db.Suppliers
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.SupplierCode != null && s.SupplierCode.ToUpper() == code);
    }

    /// <summary>
    /// Returns true when a GRV header already has this trimmed number, or when a journal reference
    /// exactly equals the GRV|SUP:…|REF:… key. ConfigureAwait(true) keeps the continuation on the
    /// caller's context.
    /// </summary>
    private static async Task<bool> IsExistingPoGrvReferenceUsedAsync(string supplierCode, string reference)
    {
        var grvNumber = (reference ?? string.Empty).Trim();
        var referenceKey = $"GRV|SUP:{(supplierCode ?? string.Empty).Trim()}|REF:{grvNumber}";

        var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(ResolveConnectionString()).Options;
        await using var db = new RetailErpDbContext(options);

        if (await db.GrvHeaders.AsNoTracking().AnyAsync(g => g.GrvNumber == grvNumber).ConfigureAwait(true))
        {
            return true;
        }

        return await db.JournalEntries.AsNoTracking().AnyAsync(j => j.Reference == referenceKey).ConfigureAwait(true);
    }

    private static string? ExtractRefToken(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }

        // Parts are scanned left to right, and the trimmed text after the first REF: part is
        // returned. The method returns null when the input is blank or no part has that tag.
        foreach (var part in reference.Split('|'))
        {
            var token = part.Trim();
            if (token.StartsWith("REF:", StringComparison.OrdinalIgnoreCase))
            {
                return token.Substring(4).Trim();
            }
        }

        return null;
    }
}
