/*
 * Shows a read-only stock-on-hand grid for the current user, after first checking the
 * "inventory.stock_movement_view" permission. If the check passes, the constructor wires the
 * control events and shows placeholder totals, and the Loaded event then starts the first database
 * load. LoadStockAsync reads products and their categories with no change tracking, projects them
 * into display rows and caches them in _allRows. The search box and category combo only refilter
 * that cache through ApplyFilter, which also rebuilds the status line and the totals; only Refresh
 * goes back to the database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Security;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.Inventory
{
    public partial class StockOnHandView : Window
    {
        /// <summary>
        /// Built once per window and used only by the permission check in the constructor.
        /// </summary>
        private readonly PermissionEvaluator _permissionEvaluator = new();
        /// <summary>
        /// Unfiltered rows from the last load (empty after a failed load); every filter pass starts
        /// from this list, and the status text uses its count as the "of" total.
        /// </summary>
        private List<StockOnHandRow> _allRows = new();

        public StockOnHandView()
        {
            InitializeComponent();

            // On denial the handlers are never wired and LoadFoundationState is skipped, so the
            // window holds no data; it closes itself once Loaded fires, after the user dismisses
            // the message.
            if (!CanViewStockOnHand())
            {
                Loaded += (_, _) =>
                {
                    Close();
                };

                MessageBox.Show(
                    "You do not have permission to view Stock On Hand.",
                    "Access Denied",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            BtnClose.Click += BtnClose_Click;
            BtnRefresh.Click += BtnRefresh_Click;
            TxtSearch.TextChanged += TxtSearch_TextChanged;
            CmbCategory.SelectionChanged += CmbCategory_SelectionChanged;
            Loaded += StockOnHandView_Loaded;

            LoadFoundationState();
        }

        private bool CanViewStockOnHand()
        {
            var userContext = CurrentUserSession.Current;

            // Uses the session's current user as is; the outcome depends only on the evaluator's
            // answer for this one permission key.
            return _permissionEvaluator.Can(
                userContext,
                "inventory.stock_movement_view");
        }

        /// <summary>
        /// async void because it is an event handler; LoadStockAsync catches its own failures, so
        /// the await here does not surface errors.
        /// </summary>
        private async void StockOnHandView_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadStockAsync();
        }

        /// <summary>
        /// Sets the only location option and zeroed totals so the window looks consistent before
        /// the first load finishes.
        /// </summary>
        private void LoadFoundationState()
        {
            CmbLocation.ItemsSource = new List<string> { "Default Location" };
            CmbLocation.SelectedIndex = 0;

            _allRows = new List<StockOnHandRow>();
            StockGrid.ItemsSource = _allRows;

            TxtTotalOnHand.Text = "0.00";
            TxtTotalAvailable.Text = "0.00";
            TxtTotalOnOrder.Text = "0.00";
            TxtStatus.Text = "Loading stock on hand...";
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadStockAsync();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void CmbCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilter();
        }

        /// <summary>
        /// The refresh button and search box are disabled for the whole load and re-enabled in
        /// finally, whether the load succeeds or fails.
        /// </summary>
        private async Task LoadStockAsync()
        {
            try
            {
                BtnRefresh.IsEnabled = false;
                TxtSearch.IsEnabled = false;
                TxtStatus.Text = "Loading stock on hand...";

                string connectionString = ResolveConnectionString();

                DbContextOptions<RetailErpDbContext> options =
                    new DbContextOptionsBuilder<RetailErpDbContext>()
                        .UseBooks(connectionString)
                        .Options;

                // A new context per load, disposed asynchronously when the method exits, so each
                // refresh reads fresh data.
                await using RetailErpDbContext db = new(options);

                // Sorted by name and then SKU; this order is kept through filtering, since
                // ApplyFilter only removes rows.
                List<ProductEntity> products = await db.Products
                    .AsNoTracking()
                    .OrderBy(p => p.Name)
                    .ThenBy(p => p.Sku)
                    .ToListAsync();

                // Only category ids that products actually reference are queried; an empty Guid
                // means "no category" and is left out.
                List<Guid> categoryIds = products
                    .Where(p => p.CategoryId != Guid.Empty)
                    .Select(p => p.CategoryId)
                    .Distinct()
                    .ToList();

                List<ProductCategoryEntity> categories = await db.ProductCategories
                    .AsNoTracking()
                    .Where(c => categoryIds.Contains(c.Id))
                    .ToListAsync();

                Dictionary<Guid, string> categoryLookup = categories.ToDictionary(
                    c => c.Id,
                    c => c.Name ?? string.Empty);

                _allRows = products.Select(p =>
                {
                    // Quantity is rounded to two places, with halves rounded away from zero,
                    // before formatting; for example 2.345 becomes 2.35.
                    decimal stock = decimal.Round(p.StockQuantity, 2, MidpointRounding.AwayFromZero);

                    // Products with no category, or whose category id has no matching row, get an
                    // empty category; such rows are left out of the category options and hidden by
                    // any specific category filter.
                    string categoryName =
                        p.CategoryId != Guid.Empty &&
                        categoryLookup.TryGetValue(p.CategoryId, out string? match)
                            ? match
                            : string.Empty;

                    // Available shows the same value as on hand, and on order is always "0.00";
                    // location is the single fixed name.
                    return new StockOnHandRow
                    {
                        Sku = p.Sku ?? string.Empty,
                        ProductName = p.Name ?? string.Empty,
                        Category = categoryName,
                        ProductClass = p.Class.ToString(CultureInfo.InvariantCulture),
                        LocationName = "Default Location",
                        StockOnHandText = stock.ToString("0.00", CultureInfo.InvariantCulture),
                        AvailableText = stock.ToString("0.00", CultureInfo.InvariantCulture),
                        OnOrderText = "0.00"
                    };
                }).ToList();

                // Distinct non-blank category names in ordinal sort order, with "All Categories"
                // then put at the top as the "no filter" choice.
                List<string> categoryOptions = _allRows
                    .Select(r => r.Category)
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Distinct()
                    .OrderBy(c => c)
                    .ToList();

                categoryOptions.Insert(0, "All Categories");
                CmbCategory.ItemsSource = categoryOptions;
                CmbCategory.SelectedIndex = 0;

                // Called directly so the grid, status and totals reflect the new rows even if no
                // selection-change event fires.
                ApplyFilter();
            }
            catch (Exception ex)
            {
                // On failure the cache and grid are emptied and the totals reset, so stale rows
                // from an earlier load are not shown.
                _allRows = new List<StockOnHandRow>();
                StockGrid.ItemsSource = _allRows;
                TxtTotalOnHand.Text = "0.00";
                TxtTotalAvailable.Text = "0.00";
                TxtTotalOnOrder.Text = "0.00";
                TxtStatus.Text = "Load failed.";

                MessageBox.Show(
                    ex.Message,
                    "Stock On Hand",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                BtnRefresh.IsEnabled = true;
                TxtSearch.IsEnabled = true;
            }
        }

        private void ApplyFilter()
        {
            string searchText = (TxtSearch.Text ?? string.Empty).Trim();
            // A non-string or missing selection counts as empty, which turns off category
            // filtering just as "All Categories" does.
            string selectedCategory = CmbCategory.SelectedItem as string ?? string.Empty;
            bool applyCategoryFilter =
                !string.IsNullOrWhiteSpace(selectedCategory) &&
                !string.Equals(selectedCategory, "All Categories", StringComparison.OrdinalIgnoreCase);

            // The filters are combined with AND; for example, category "Dairy" plus search "milk"
            // keeps only Dairy rows whose text contains "milk".
            IEnumerable<StockOnHandRow> query = _allRows;

            if (applyCategoryFilter)
            {
                query = query.Where(row =>
                    string.Equals(row.Category, selectedCategory, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                query = query.Where(row => MatchesSearch(row, searchText));
            }

            List<StockOnHandRow> filtered = query.ToList();

            StockGrid.ItemsSource = filtered;
            TxtStatus.Text = BuildStatusText(filtered.Count, searchText, selectedCategory);
            UpdateSummary(filtered);
        }

        /// <summary>
        /// Case-insensitive substring match on SKU, name, category or class; location and quantity
        /// columns are not searched.
        /// </summary>
        private static bool MatchesSearch(StockOnHandRow row, string searchText)
        {
            return Contains(row.Sku, searchText) ||
                   Contains(row.ProductName, searchText) ||
                   Contains(row.Category, searchText) ||
                   Contains(row.ProductClass, searchText);
        }

        /// <summary>
        /// Totals are summed from the formatted text of the filtered rows; for example "1.50" and
        /// "2.25" give "3.75".
        /// </summary>
        private void UpdateSummary(IEnumerable<StockOnHandRow> rows)
        {
            decimal totalOnHand = rows.Sum(x => ParseDecimal(x.StockOnHandText));
            decimal totalAvailable = rows.Sum(x => ParseDecimal(x.AvailableText));
            decimal totalOnOrder = rows.Sum(x => ParseDecimal(x.OnOrderText));

            TxtTotalOnHand.Text = totalOnHand.ToString("0.00", CultureInfo.InvariantCulture);
            TxtTotalAvailable.Text = totalAvailable.ToString("0.00", CultureInfo.InvariantCulture);
            TxtTotalOnOrder.Text = totalOnOrder.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// For example, with 3 of 10 rows showing: "Showing 3 of 10 item(s). Filter — Category:
        /// Dairy, Search: milk"; with no active filters it reports only the loaded count.
        /// </summary>
        private string BuildStatusText(int returnedCount, string searchText, string selectedCategory)
        {
            List<string> filters = new();

            if (!string.IsNullOrWhiteSpace(selectedCategory) &&
                !string.Equals(selectedCategory, "All Categories", StringComparison.OrdinalIgnoreCase))
            {
                filters.Add($"Category: {selectedCategory}");
            }

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                filters.Add($"Search: {searchText}");
            }

            if (filters.Count > 0)
            {
                return $"Showing {returnedCount} of {_allRows.Count} item(s). Filter — {string.Join(", ", filters)}";
            }

            return $"Loaded {_allRows.Count} product item(s).";
        }

        /// <summary>
        /// A null or whitespace-only field never matches; the search term arrives already trimmed
        /// and non-blank from ApplyFilter.
        /// </summary>
        private static bool Contains(string? source, string term)
        {
            return !string.IsNullOrWhiteSpace(source) &&
                   source.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Parsed with the invariant culture to match how the row texts were written; blank or
        /// unparsable text counts as zero rather than throwing.
        /// </summary>
        private static decimal ParseDecimal(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0m;
            }

            if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result))
            {
                return result;
            }

            return 0m;
        }

        private static string ResolveConnectionString()
        {
            return CompanyDatabaseConnection.ResolveActiveConnectionString(AppContext.BaseDirectory);
        }

        /// <summary>
        /// A display-only row whose numbers are kept as pre-formatted strings; the totals parse
        /// them back through ParseDecimal.
        /// </summary>
        private sealed class StockOnHandRow
        {
            public string Sku { get; set; } = string.Empty;
            public string ProductName { get; set; } = string.Empty;
            public string Category { get; set; } = string.Empty;
            public string ProductClass { get; set; } = string.Empty;
            public string LocationName { get; set; } = string.Empty;
            public string StockOnHandText { get; set; } = "0.00";
            public string AvailableText { get; set; } = "0.00";
            public string OnOrderText { get; set; } = "0.00";
        }
    }
}
