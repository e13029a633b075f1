/*
 * Builds a stock replenishment list from sale movements in a chosen date range. Access is checked
 * first through the permission evaluator. LoadAsync queries movements and products from a fresh
 * database context, sums quantity sold per product and keeps the result in _allRows. ApplyFilter
 * and the print handler both read _allRows and apply the same urgent-only filter, so every load
 * must rebuild _allRows before either of them shows new data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Security;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Security;

namespace RetailERP.Presentation.BackOffice.Views.Inventory
{
    public partial class StockReplenishmentWindow : Window
    {
        /// <summary>
        /// Unfiltered result of the last load, sorted urgent-first; it is emptied at the start of
        /// each load and stays empty when a load finds nothing or fails.
        /// </summary>
        private List<ReplenishmentRow> _allRows = new();

        /// <summary>
        /// One product's figures in numeric form; ApplyFilter formats them for display and the
        /// print handler passes them on unformatted.
        /// </summary>
        private sealed class ReplenishmentRow
        {
            public string Sku { get; set; } = string.Empty;
            public string ProductName { get; set; } = string.Empty;
            public decimal CurrentStock { get; set; }
            public decimal SoldInPeriod { get; set; }
            public int SuggestedOrder { get; set; }
        }

        public StockReplenishmentWindow()
        {
            InitializeComponent();

            // Handlers are attached before the permission check, but a denied window closes before
            // the user can click anything.
            BtnLoad.Click += async (_, __) => await LoadAsync();
            BtnPrint.Click += BtnPrint_Click;
            BtnClose.Click += (_, __) => Close();
            ChkUrgentOnly.Checked += (_, __) => ApplyFilter();
            ChkUrgentOnly.Unchecked += (_, __) => ApplyFilter();

            // Close cannot run while the constructor is still building the window, so on denial it
            // is deferred to the Loaded event.
            if (!EnsurePermission()) { Loaded += (_, __) => Close(); return; }

            DpTo.SelectedDate = DateTime.Today;
            // Six days back plus today gives a default range of seven days, both ends included.
            DpFrom.SelectedDate = DateTime.Today.AddDays(-6);
        }

        // ── Core load ─────────────────────────────────────────────────────────

        private async Task LoadAsync()
        {
            if (DpFrom.SelectedDate is null || DpTo.SelectedDate is null)
            {
                MessageBox.Show(this, "Select both a From and To date.", "Stock Replenishment",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only the date part is kept, so any time on a picker value is ignored.
            var fromLocal = DpFrom.SelectedDate.Value.Date;
            var toLocal   = DpTo.SelectedDate.Value.Date;

            if (fromLocal > toLocal)
            {
                MessageBox.Show(this, "From date must be on or before To date.", "Stock Replenishment",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The buttons are disabled and old rows are cleared, so a second load cannot start
                // and stale rows cannot be printed while this query runs.
                BtnLoad.IsEnabled  = false;
                BtnPrint.IsEnabled = false;
                Grid.ItemsSource   = null;
                _allRows           = [];
                StatusText.Text    = "Loading stock movements…";

                // The local calendar dates are relabelled as UTC without any time-zone conversion,
                // so 5 Mar becomes 5 Mar 00:00:00Z to 23:59:59.999Z.
                var fromUtc = new DateTime(fromLocal.Year, fromLocal.Month, fromLocal.Day, 0, 0, 0, DateTimeKind.Utc);
                var toUtc   = new DateTime(toLocal.Year,   toLocal.Month,   toLocal.Day,   23, 59, 59, 999, DateTimeKind.Utc);

                var connectionString = ResolveConnectionString();
                var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                    .UseBooks(connectionString)
                    .Options;

                // A new context is created for each load and disposed when the method exits; the
                // query does not use a context shared through dependency injection.
                await using var db = new RetailErpDbContext(options);

                StatusText.Text = "Querying stock movements…";

                // Fetch all movements in the period, keeping only sale movements
                var movements = (await db.StockMovements
                    .AsNoTracking()
                    .Where(m => m.MovementDate >= fromUtc && m.MovementDate <= toUtc)
                    .ToListAsync().ConfigureAwait(true))
                    .Where(IsSaleType)
                    .ToList();

                // A movement counts as a sale when:
                //   its type is SALE / SALES
                //   its reference starts with INV-
                //   its reason is SALE / SALES
                bool IsSaleType(StockMovementEntity m)
                {
                    // Normalize removes underscores, hyphens and spaces and uppercases, so "Sale",
                    // " sales " and "S_ALE" all match.
                    var mt = Normalize(m.MovementType);
                    if (mt == "SALE" || mt == "SALES") return true;

                    var refVal = (m.Reference ?? string.Empty).Trim();
                    // The reference is only trimmed, not normalized, so "inv-0042" matches but
                    // "INV 0042" does not.
                    if (refVal.StartsWith("INV-", StringComparison.OrdinalIgnoreCase)) return true;

                    var reason = Normalize(m.Reason);
                    return reason == "SALE" || reason == "SALES";
                }

                // Returning here still runs the finally block, which re-enables Load, while Print
                // stays disabled and the grid stays empty.
                if (movements.Count == 0)
                {
                    StatusText.Text = $"No sale movements found between {fromLocal:dd MMM yyyy} and {toLocal:dd MMM yyyy}.";
                    return;
                }

                // Group: total quantity sold per product (abs of QuantityChange — it is negative for outward)
                var soldByProduct = movements
                    .GroupBy(m => m.ProductId)
                    .ToDictionary(g => g.Key, g => Math.Abs(g.Sum(m => m.QuantityChange)));

                // Load product master data for the affected products
                StatusText.Text = "Loading product details…";
                var productIds = soldByProduct.Keys.ToList();
                var products = await db.Products
                    .AsNoTracking()
                    .Where(p => productIds.Contains(p.Id))
                    .ToListAsync().ConfigureAwait(true);

                var productLookup = products.ToDictionary(p => p.Id);

                _allRows = soldByProduct
                    .Select(kvp =>
                    {
                        // TryGetValue leaves p null when the product row is missing, and the
                        // null-coalescing fallbacks below handle that case.
                        productLookup.TryGetValue(kvp.Key, out var p);
                        var sold   = kvp.Value;
                        var stock  = p?.StockQuantity ?? 0m;
                        return new ReplenishmentRow
                        {
                            Sku          = p?.Sku ?? kvp.Key.ToString()[..8],
                            ProductName  = p?.Name ?? "Unknown",
                            CurrentStock = stock,
                            SoldInPeriod = sold,
                            SuggestedOrder = (int)Math.Ceiling((double)sold)
                        };
                    })
                    // Order by: products that need ordering first, then by SKU
                    .OrderBy(r => r.CurrentStock < r.SoldInPeriod ? 0 : 1)
                    .ThenBy(r => r.Sku)
                    .ToList();

                ApplyFilter();

                var rangeLabel = fromLocal == toLocal
                    ? fromLocal.ToString("dd MMM yyyy")
                    : $"{fromLocal:dd MMM yyyy} – {toLocal:dd MMM yyyy}";

                var urgent   = _allRows.Count(r => r.CurrentStock < r.SoldInPeriod);
                var outOfStock = _allRows.Count(r => r.CurrentStock <= 0);
                // Out of stock counts zero or negative stock. A product can be counted both there
                // and under Needs ordering.
                StatusText.Text = $"{_allRows.Count} product(s) with sales in period ({rangeLabel}). " +
                                  $"Needs ordering: {urgent}  |  Out of stock: {outOfStock}";
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.Message;
                MessageBox.Show(this, ex.Message, "Stock Replenishment — Load Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Only Load is re-enabled here; Print is enabled by ApplyFilter, so it stays off
                // after a failed or empty load.
                BtnLoad.IsEnabled = true;
            }
        }

        private void ApplyFilter()
        {
            // The checkbox handlers can call this before any load runs, in which case _allRows is
            // empty and the grid is cleared.
            var rows = ChkUrgentOnly.IsChecked == true
                ? _allRows.Where(r => r.CurrentStock < r.SoldInPeriod).ToList()
                : _allRows;

            // The grid gets formatted strings, two decimals for quantities and a dash when the
            // suggestion is 0, so it sorts them as text.
            Grid.ItemsSource = rows.Select(r => new
            {
                r.Sku,
                r.ProductName,
                CurrentStock  = r.CurrentStock.ToString("N2"),
                SoldInPeriod  = r.SoldInPeriod.ToString("N2"),
                SuggestedOrder = r.SuggestedOrder > 0 ? r.SuggestedOrder.ToString("N0") : "-"
            }).ToList();

            // Print is enabled from the unfiltered count, so the print handler must check the
            // filtered count itself.
            BtnPrint.IsEnabled = _allRows.Count > 0;
        }

        // ── Print ─────────────────────────────────────────────────────────────

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            if (_allRows.Count == 0) return;

            // The filter here matches ApplyFilter, so the printout matches the rows shown in the
            // grid.
            var filtered = ChkUrgentOnly.IsChecked == true
                ? _allRows.Where(r => r.CurrentStock < r.SoldInPeriod).ToList()
                : _allRows;

            if (filtered.Count == 0)
            {
                MessageBox.Show(this, "No rows to print with the current filter.",
                    "Stock Replenishment", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var printRows = filtered.Select(r => new StockReplenishmentPrinter.PrintRow(
                r.Sku,
                r.ProductName,
                r.CurrentStock,
                r.SoldInPeriod,
                r.SuggestedOrder)).ToList();

            // The range comes from the pickers at click time, with the constructor's defaults used
            // if a picker has been cleared.
            StockReplenishmentPrinter.PrintDirect(
                printRows,
                DpFrom.SelectedDate ?? DateTime.Today.AddDays(-6),
                DpTo.SelectedDate   ?? DateTime.Today);
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private static string Normalize(string? s)
            => (s ?? string.Empty).Trim().Replace("_", "").Replace("-", "").Replace(" ", "").ToUpperInvariant();

        /// <summary>
        /// Passes null plus the application's base directory to the shared resolver.
        /// </summary>
        private static string ResolveConnectionString()
            => RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);

        private bool EnsurePermission()
        {
            try
            {
                var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
                var user      = ResolveCurrentUserContext();
                // Either of the two permissions is enough to open the window.
                if (evaluator.Can(user, "inventory.stock_movement_view") ||
                    evaluator.Can(user, "inventory.stock_take"))
                    return true;
            }
            catch { }

            // Any exception above, such as a missing service, also ends here and counts as a
            // denial.
            MessageBox.Show(this, "You do not have permission to access Stock Replenishment.",
                "Stock Replenishment", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// A failure reading the session gives null, which is then passed to the evaluator as the
        /// user.
        /// </summary>
        private static UserContext? ResolveCurrentUserContext()
        {
            try   { return CurrentUserSession.Current; }
            catch { return null; }
        }
    }
}
