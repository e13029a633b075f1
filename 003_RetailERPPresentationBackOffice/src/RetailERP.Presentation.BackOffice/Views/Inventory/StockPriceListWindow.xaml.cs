/*
 * Loads active products and their categories from the database, turns each into a price row
 * through ProductPriceResolver with the company VAT context, and shows the rows in a grid that can
 * be narrowed by search text and category. LoadAsync replaces the _allRows list and rebuilds the
 * category choices, and ApplyFilter derives the grid contents from _allRows. The _loaded flag
 * makes ApplyFilter do nothing until a load has finished. Printing takes whatever the grid
 * currently shows and lays it out as a seven-column FlowDocument table.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Pricing;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Printing;
using RetailERP.Presentation.BackOffice.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RetailERP.Presentation.BackOffice.Views.Inventory
{
    public partial class StockPriceListWindow : Window
    {
        /// <summary>
        /// False while no load has finished or a reload is in progress, so selection and text
        /// events raised meanwhile, including those from clearing the category combo, skip
        /// filtering.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Full unfiltered result of the last successful load; the grid only ever shows a filtered
        /// copy.
        /// </summary>
        private List<PriceRow> _allRows = new();

        public StockPriceListWindow()
        {
            InitializeComponent();
            // "All Categories" is a sentinel string compared literally in LoadAsync and
            // ApplyFilter, so all three places must change together.
            CboCategory.Items.Add("All Categories");
            CboCategory.SelectedIndex = 0;
            // The first load starts once the window is shown; LoadAsync catches its own
            // exceptions, so none escape this async handler.
            Loaded += async (_, __) => await LoadAsync();
        }

        private async void BtnLoad_Click(object sender, RoutedEventArgs e)
        {
            await LoadAsync();
        }

        private async Task LoadAsync()
        {
            _loaded = false;
            try
            {
                // Both buttons are disabled so loads cannot overlap. Load is re-enabled in
                // finally, but Print is re-enabled only after a successful load that produced
                // rows.
                BtnLoad.IsEnabled = false;
                BtnPrint.IsEnabled = false;
                var cs = ResolveConnectionString();
                var opts = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options;
                // A fresh context is created for each load and disposed when the method returns;
                // the queries use AsNoTracking because nothing is saved.
                await using var db = new RetailErpDbContext(opts);

                // ConfigureAwait(true) keeps the continuations on the UI thread, which the later
                // control updates require.
                var products = await db.Products.AsNoTracking()
                    .Where(p => p.IsActive)
                    .OrderBy(p => p.Sku)
                    .ToListAsync()
                    .ConfigureAwait(true);

                var categories = await db.ProductCategories.AsNoTracking().ToListAsync().ConfigureAwait(true);
                var catLookup = categories.ToDictionary(
                    c => c.Id,
                    c => c.Name ?? string.Empty);

                // Read once per load, so every row is resolved with the same VAT registration flag
                // and rate.
                var (vatRegistered, vatRate) = CompanyVatContext.Current;

                _allRows = products.Select(p =>
                {
                    var catName = string.Empty;
                    // CategoryId is read by reflection; a name is used only when the value is a
                    // Guid found in the lookup. Otherwise the category stays empty and the row
                    // appears only under All Categories.
                    var catProp = p.GetType().GetProperty("CategoryId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    var catVal = catProp?.GetValue(p);
                    if (catVal is Guid catId && catLookup.TryGetValue(catId, out var nm))
                        catName = nm;

                    // All stored price fields go to the resolver, but only its CostExVat,
                    // SellExVat and SellInclVat results are kept.
                    var resolved = ProductPriceResolver.Resolve(
                        new ProductPriceInput(p.CostExVat, p.CostInclVat, p.SellExVat, p.SellInclVat, p.Price, p.VatApplicable),
                        vatRegistered, vatRate);

                    return new PriceRow
                    {
                        Sku = p.Sku ?? string.Empty,
                        Name = p.Name ?? string.Empty,
                        Category = catName,
                        CostExVat = resolved.CostExVat,
                        SellExVat = resolved.SellExVat,
                        SellInclVat = resolved.SellInclVat,
                        StockQty = p.StockQuantity
                    };
                }).ToList();

                // Populate category combo from actual data
                var prevCat = CboCategory.SelectedItem as string ?? "All Categories";
                // The previous choice is restored afterwards if it still exists. If, say,
                // "Beverages" no longer has any rows, setting SelectedItem leaves the index at -1
                // and the next step falls back to All Categories.
                CboCategory.Items.Clear();
                CboCategory.Items.Add("All Categories");
                foreach (var cat in _allRows.Select(r => r.Category).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().OrderBy(c => c))
                    CboCategory.Items.Add(cat);
                CboCategory.SelectedItem = prevCat;
                if (CboCategory.SelectedIndex < 0) CboCategory.SelectedIndex = 0;

                // The flag is set only now and the filter is run explicitly, because the combo
                // events during the rebuild were ignored.
                _loaded = true;
                ApplyFilter();
                BtnPrint.IsEnabled = _allRows.Count > 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.ToString(), "Stock Price List", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnLoad.IsEnabled = true;
            }
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

        private void CboCategory_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();

        private void ApplyFilter()
        {
            if (!_loaded) return;
            // Search is a trimmed, case-insensitive substring match on SKU or Name; for example
            // "ab" matches SKU "XAB-1". The category must match exactly, ignoring case.
            var term = (TxtSearch?.Text ?? string.Empty).Trim();
            var cat = CboCategory?.SelectedItem as string ?? "All Categories";

            IEnumerable<PriceRow> filtered = _allRows;
            if (!string.IsNullOrWhiteSpace(term))
                filtered = filtered.Where(r =>
                    r.Sku.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    r.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);

            if (cat != "All Categories")
                filtered = filtered.Where(r => string.Equals(r.Category, cat, StringComparison.OrdinalIgnoreCase));

            // The rows are materialized into a List because BtnPrint_Click reads ItemsSource back
            // as List<PriceRow>.
            var list = filtered.ToList();
            Grid.ItemsSource = list;
            TxtRowCount.Text = $"  {list.Count} product(s)";
        }

        // ---- Print ----
        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Prints exactly the filtered rows the grid shows. An ItemsSource of any other
                // type counts as empty.
                var list = Grid.ItemsSource as List<PriceRow> ?? new List<PriceRow>();
                if (list.Count == 0) { MessageBox.Show(this, "No data to print.", "Print", MessageBoxButton.OK, MessageBoxImage.Information); return; }

                var doc = BuildPrintDocument(list);
                var dialog = new System.Windows.Controls.PrintDialog();
                if (dialog.ShowDialog() != true) return;

                // The page size can only be set after the user has picked a printer. Setting
                // ColumnWidth to the full printable width keeps the FlowDocument in a single
                // column.
                doc.PageWidth  = dialog.PrintableAreaWidth;
                doc.PageHeight = dialog.PrintableAreaHeight;
                doc.PagePadding = new Thickness(40);
                doc.ColumnWidth = dialog.PrintableAreaWidth;

                dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Stock Price List");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.ToString(), "Print", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static FlowDocument BuildPrintDocument(List<PriceRow> rows)
        {
            var doc = ReportPrintHelper.CreateDocument("STOCK PRICE LIST");
            var tableData = new Table();
            // columns: SKU, Name, Category, Cost Ex, Sell Ex, Sell Incl, Stock
            double[] widths = { 110, 200, 120, 80, 80, 80, 70 };
            // The seven widths, in device-independent units, follow the header order and the
            // per-row cell order below; all three must stay in step.
            foreach (var w in widths) tableData.Columns.Add(new TableColumn { Width = new GridLength(w) });

            var thead = new TableRowGroup();
            var hr = new TableRow { Background = new SolidColorBrush(Color.FromRgb(232, 238, 247)) };
            foreach (var h in new[] { "SKU", "Name", "Category", "Cost Ex", "Sell Ex", "Sell Incl", "Stock" })
                hr.Cells.Add(ReportPrintHelper.HeaderCell(h));
            thead.Rows.Add(hr);
            tableData.RowGroups.Add(thead);

            var tbody = new TableRowGroup();
            foreach (var r in rows)
            {
                var row = new TableRow();
                row.Cells.Add(ReportPrintHelper.DataCell(r.Sku));
                row.Cells.Add(ReportPrintHelper.DataCell(r.Name));
                row.Cells.Add(ReportPrintHelper.DataCell(r.Category));
                row.Cells.Add(ReportPrintHelper.DataCell(r.CostExVatText));
                row.Cells.Add(ReportPrintHelper.DataCell(r.SellExVatText));
                row.Cells.Add(ReportPrintHelper.DataCell(r.SellInclVatText));
                row.Cells.Add(ReportPrintHelper.DataCell(r.StockQtyText));
                tbody.Rows.Add(row);
            }
            tableData.RowGroups.Add(tbody);
            doc.Blocks.Add(tableData);
            // Footer with the printed row count, which can be lower than the loaded total when a
            // filter is active.
            doc.Blocks.Add(new Paragraph(new Run($"\nTotal products: {rows.Count}")) { FontSize = 9, Foreground = Brushes.Gray });
            return doc;
        }

        /// <summary>
        /// Bold header cell with a bottom border only.
        /// </summary>
        private static TableCell HCell(string t)
        {
            var p = new Paragraph(new Run(t)) { FontWeight = FontWeights.Bold, Margin = new Thickness(4, 2, 4, 2) };
            return new TableCell(p) { BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Brushes.DarkGray };
        }

        /// <summary>
        /// Plain data cell with slightly tighter vertical margins than the header cell.
        /// </summary>
        private static TableCell DCell(string t)
        {
            var p = new Paragraph(new Run(t)) { Margin = new Thickness(4, 1, 4, 1) };
            return new TableCell(p);
        }

        // ---- Helpers ----
        private static decimal? TryGetDecimal(object target, string name)
        {
            try
            {
                // Looks up a public instance property by name, ignoring case. A decimal is
                // returned as is; a missing, unreadable or null property gives null. Any other
                // value is turned into an invariant string and parsed, so a double 12.5 becomes
                // "12.5" and then 12.5m. Any exception also gives null.
                var p = target.GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                if (p == null || !p.CanRead) return null;
                var v = p.GetValue(target);
                if (v is decimal d) return d;
                if (v == null) return null;
                if (decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)) return parsed;
                return null;
            }
            catch { return null; }
        }

        private static string ResolveConnectionString() =>
            BackOffice.Services.BackOfficeConnection.Resolve(null);

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Grid row and print row in one. The Text properties format with the invariant culture:
        /// prices use "0.00", so 1234.5 prints as "1234.50" with no thousands separator, and stock
        /// uses "0.####", so 12.5000 prints as "12.5" and 3 as "3".
        /// </summary>
        private sealed class PriceRow
        {
            public string Sku { get; init; } = string.Empty;
            public string Name { get; init; } = string.Empty;
            public string Category { get; init; } = string.Empty;
            public decimal CostExVat { get; init; }
            public decimal SellExVat { get; init; }
            public decimal SellInclVat { get; init; }
            public decimal StockQty { get; init; }
            public string CostExVatText => CostExVat.ToString("0.00", CultureInfo.InvariantCulture);
            public string SellExVatText => SellExVat.ToString("0.00", CultureInfo.InvariantCulture);
            public string SellInclVatText => SellInclVat.ToString("0.00", CultureInfo.InvariantCulture);
            public string StockQtyText => StockQty.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }
}
