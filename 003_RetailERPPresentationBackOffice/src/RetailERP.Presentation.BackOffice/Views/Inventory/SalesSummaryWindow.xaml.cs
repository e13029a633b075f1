/*
 * Builds a per-product sales summary for a chosen date range and shows it in a grid that can be
 * searched. LoadAsync turns the picked local dates into UTC bounds and reads the matching sale
 * movements. It then looks up product details for those movements and groups them into rows in
 * memory. The rows are cached in _allRows, so ApplyFilter can narrow them by search text without
 * querying the database again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.Inventory;

public partial class SalesSummaryWindow : Window
{
    // ── Row shape returned by the EF query ───────────────────────────────────

    private sealed class SalesSummaryRow
    {
        public string Sku        { get; init; } = string.Empty;
        public string Name       { get; init; } = string.Empty;
        public decimal QtySold   { get; init; }
        public int MovementCount { get; init; }
        public DateTime? FirstSale { get; init; }
        public DateTime? LastSale  { get; init; }

        /// <summary>
        /// The format keeps up to four decimal places and drops trailing zeros, so 12.5000 shows as
        /// "12.5" and 3 shows as "3".
        /// </summary>
        public string QtySoldText   => QtySold.ToString("0.####", CultureInfo.InvariantCulture);
        /// <summary>
        /// A null date shows as a dash. Otherwise the stored time is converted to local time before
        /// it is formatted.
        /// </summary>
        public string FirstSaleText => FirstSale?.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "—";
        public string LastSaleText  => LastSale?.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "—";
    }

    // ── Fields ────────────────────────────────────────────────────────────────

    // Stored after every LoadAsync so ApplyFilter can re-run without a DB call.
    private List<SalesSummaryRow> _allRows = new();

    // ── Constructor ───────────────────────────────────────────────────────────

    public SalesSummaryWindow()
    {
        InitializeComponent();

        // Default range: first day of the current month → today.
        DpFrom.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // A range is set by default, so an immediate Load still has both bounds.
        DpTo.SelectedDate   = DateTime.Today;
    }

    // ── BtnLoad_Click ─────────────────────────────────────────────────────────

    private async void BtnLoad_Click(object sender, RoutedEventArgs e)
    {
        // Any exception is caught inside LoadAsync, so this async void handler does not throw back
        // into the dispatcher.
        await LoadAsync();
    }

    // ── LoadAsync ─────────────────────────────────────────────────────────────

    private async Task LoadAsync()
    {
        // Disabling the button stops a second load from overlapping one that is still running.
        BtnLoad.IsEnabled = false;
        try
        {
            // The From date becomes local midnight, which is then converted to UTC for the
            // comparison on CreatedUtc.
            DateTime? fromUtc = DpFrom.SelectedDate is { } f
                ? DateTime.SpecifyKind(f.Date, DateTimeKind.Local).ToUniversalTime()
                : null;
            // Adding one day and subtracting one tick ends the range at 23:59:59.9999999 local
            // time, so the whole To day is included.
            DateTime? toUtc = DpTo.SelectedDate is { } t
                ? DateTime.SpecifyKind(t.Date.AddDays(1).AddTicks(-1), DateTimeKind.Local).ToUniversalTime()
                : null;

            string connectionString = ResolveConnectionString();
            DbContextOptions<RetailErpDbContext> options =
                new DbContextOptionsBuilder<RetailErpDbContext>()
                    .UseBooks(connectionString)
                    .Options;

            await using var db = new RetailErpDbContext(options);

            // ── Step 1: filter sale movements in-database ─────────────────
            IQueryable<StockMovementEntity> movementQuery =
                db.StockMovements
                  .AsNoTracking()
                  .Where(m => m.QuantityChange < 0 && m.MovementType == "Sale");

            // A bound is applied only when its picker has a date, so a cleared picker leaves that
            // end of the range open.
            if (fromUtc.HasValue)
                movementQuery = movementQuery.Where(m => m.CreatedUtc >= fromUtc.Value);
            if (toUtc.HasValue)
                movementQuery = movementQuery.Where(m => m.CreatedUtc <= toUtc.Value);

            // Materialize the movements; GroupBy runs in memory.
            var movements = await movementQuery.ToListAsync().ConfigureAwait(true);

            // Passing distinct IDs keeps the product query's Contains list free of repeats.
            var productIds = movements.Select(m => m.ProductId).Distinct().ToList();

            // ── Step 2: fetch product metadata for those IDs ──────────────
            var products = await db.Products
                .AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .ToListAsync().ConfigureAwait(true);

            var productLookup = products.ToDictionary(p => p.Id);

            // ── Step 3: build result in memory ────────────────────────────
            _allRows = movements
                .GroupBy(m => m.ProductId)
                .Select(g =>
                {
                    // When a product is missing, the row falls back to the ID as its SKU and an
                    // empty name.
                    productLookup.TryGetValue(g.Key, out var prod);
                    // Sale quantities are negative, so the absolute sum gives units sold. For
                    // example, changes of -3 and -2 give 5.
                    return new SalesSummaryRow
                    {
                        Sku           = prod?.Sku  ?? g.Key.ToString(),
                        Name          = prod?.Name ?? string.Empty,
                        QtySold       = Math.Abs(g.Sum(m => m.QuantityChange)),
                        MovementCount = g.Count(),
                        FirstSale     = g.Min(m => m.CreatedUtc),
                        LastSale      = g.Max(m => m.CreatedUtc)
                    };
                })
                .OrderByDescending(r => r.QtySold)
                .ToList();

            // The new rows are filtered by whatever search text is already entered.
            ApplyFilter();
        }
        catch (Exception ex)
        {
            // If the load fails before the assignment, _allRows keeps the previous results.
            MessageBox.Show(this, ex.ToString(), "Sales Summary",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The button is turned back on in finally, so it comes back even after an error.
            BtnLoad.IsEnabled = true;
        }
    }

    // ── TxtSearch_TextChanged ─────────────────────────────────────────────────

    private void TxtSearch_TextChanged(object sender,
        System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    // ── ApplyFilter ───────────────────────────────────────────────────────────

    private void ApplyFilter()
    {
        // The null check lets this run even when TxtSearch is null.
        string term = (TxtSearch?.Text ?? string.Empty).Trim();

        // An empty term shows the cached list as it is. Otherwise a case-insensitive substring
        // match on SKU or name builds a new list.
        var filtered = string.IsNullOrWhiteSpace(term)
            ? _allRows
            : _allRows.Where(r =>
                r.Sku.IndexOf(term,  StringComparison.OrdinalIgnoreCase) >= 0 ||
                r.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
              .ToList();

        Grid.ItemsSource  = filtered;
        TxtRowCount.Text  = $"  {filtered.Count} product(s)";
        // The total matches the grid because it uses the same quantity format as each row.
        TxtTotalQty.Text  = filtered.Sum(r => r.QtySold)
                                    .ToString("0.####", CultureInfo.InvariantCulture);
        TxtProductCount.Text = filtered.Count.ToString(CultureInfo.InvariantCulture);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string ResolveConnectionString()
        => RetailErpConnectionStringResolver.Resolve(baseDirectory: AppContext.BaseDirectory);

    /// <summary>
    /// Closing the window discards the cached rows.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
