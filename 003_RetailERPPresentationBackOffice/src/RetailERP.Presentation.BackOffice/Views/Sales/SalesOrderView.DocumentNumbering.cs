/*
 * Looks up sales orders for the results dialog and works out the next sales order number from the
 * ones already stored. Each query opens its own short-lived RetailErpDbContext on the resolved
 * connection string and reads without change tracking. Searching left-joins customers, filters on
 * a free-text term and returns at most 500 rows, newest first. Numbering scans the stored numbers
 * for the active company, takes the highest numeric part and adds one, padded to eight digits.
 * NextDocumentNumber does the same for any prefix.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RetailERP.Application.Companies;
using RetailERP.Domain;
using RetailERP.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using ClosedXML.Excel;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

public partial class SalesOrderView : UserControl
{
    // Custom in-app results dialog for Sales Order search results.
    private sealed partial class SalesOrderResultsDialog : Window
    {
        private async Task<List<SalesOrderListRow>> SearchSalesOrdersAsync(string term)
        {
            var connectionString = ResolveConnectionString();
            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            await using var db = new RetailErpDbContext(options);

            // The left join keeps orders with no matching customer; c is then null, so the filter
            // and projection below check it before reading customer fields.
            var query =
                from so in db.SalesOrders.AsNoTracking()
                join cust in db.Customers.AsNoTracking() on so.CustomerId equals cust.Id into custJoin
                from c in custJoin.DefaultIfEmpty()
                select new { so, c };

            if (!string.IsNullOrWhiteSpace(term))
            {
                // A blank or whitespace term skips filtering and returns every order up to the
                // cap; otherwise a row matches if any of the five fields contains the term.
                query = query.Where(x =>
                    x.so.SalesOrderNumber.Contains(term) ||
                    (x.c != null && x.c.CustomerCode.Contains(term)) ||
                    (x.c != null && x.c.DisplayName.Contains(term)) ||
                    x.so.Status.Contains(term) ||
                    x.so.Reference.Contains(term));
            }

            // Orders with the same CreatedUtc are ordered by number, descending. Null text columns
            // become empty strings, so rows never carry null.
            return await query
                .OrderByDescending(x => x.so.CreatedUtc)
                .ThenByDescending(x => x.so.SalesOrderNumber)
                .Take(500)
                .Select(x => new SalesOrderListRow(
                    x.so.SalesOrderNumber ?? string.Empty,
                    x.so.CreatedUtc,
                    x.c != null ? (x.c.CustomerCode ?? string.Empty) : string.Empty,
                    x.c != null ? (x.c.DisplayName ?? string.Empty) : string.Empty,
                    x.so.Status ?? string.Empty,
                    x.so.GrandTotal,
                    x.so.Reference ?? string.Empty))
                .ToListAsync()
                .ConfigureAwait(false);
        }
    }

    protected virtual async Task<string> GetPreviewSalesOrderNumberAsync()
    {
        var connectionString = ResolveConnectionString();
        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(connectionString)
            .Options;

        await using var db = new RetailErpDbContext(options);

        try
        {
            var companyId = CompanySession.ActiveCompanyId;

            // IgnoreQueryFilters lets rows with an empty CompanyId count as well, but only when
            // the active company is the fallback company.
            var numbers = await db.SalesOrders
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Where(x => x.CompanyId == companyId ||
                            (x.CompanyId == Guid.Empty && companyId == CompanySession.FallbackCompanyId))
                .Select(x => x.SalesOrderNumber)
                .ToListAsync()
                .ConfigureAwait(false);

            long max = 0;

            // Numbers that aren't numeric after dropping a leading SO are skipped. For SO00000041
            // and SO00000007, max is 41, giving SO00000042. With no rows, the result is
            // SO00000001.
            foreach (var raw in numbers)
            {
                var n = (raw ?? string.Empty).Trim().ToUpperInvariant();
                if (n.StartsWith("SO"))
                    n = n.Substring(2);

                if (long.TryParse(n, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                {
                    if (v > max)
                        max = v;
                }
            }

            return "SO" + (max + 1).ToString("D8", CultureInfo.InvariantCulture);
        }
        catch (SqliteException ex) when (ex.Message.IndexOf("SalesOrders", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // Only a SQLite error whose message mentions SalesOrders is rewrapped with this
            // guidance; any other error passes through unchanged.
            throw new InvalidOperationException(
                "The SalesOrders table does not yet exist in the database. Create the SalesOrders and SalesOrderLines tables first, then reopen Sales Order.",
                ex);
        }
    }

    /// <summary>The number after the highest of <paramref name="numbers"/>, which all start with <paramref name="prefix"/>.</summary>
    protected static string NextDocumentNumber(string prefix, IEnumerable<string?> numbers)
    {
        // The first prefix.Length characters are cut off without being checked. A remainder that
        // doesn't parse counts as 0, and an empty sequence gives 0. So prefix INV with INV00000009
        // yields INV00000010.
        var max = numbers
            .Select(n => long.TryParse(n![prefix.Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0L)
            .DefaultIfEmpty(0L)
            .Max();

        return prefix + (max + 1).ToString("D8", CultureInfo.InvariantCulture);
    }
}
