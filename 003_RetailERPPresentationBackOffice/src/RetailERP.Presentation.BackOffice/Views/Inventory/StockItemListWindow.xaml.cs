/*
 * Loads products and categories from the database into in-memory display rows, then filters them
 * into the grid by search text, category and an active-only flag, and prints whatever the grid
 * currently shows. LoadAsync runs when the window loads and on the Load button. It maps each
 * product through reflection lookups and the price resolver, rebuilds the category combo, and only
 * then sets _loaded and calls ApplyFilter. _allRows holds the unfiltered snapshot. ApplyFilter
 * puts a new List into Grid.ItemsSource, and printing reads that list back, so the printout
 * matches the filtered view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Pricing;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Printing;

namespace RetailERP.Presentation.BackOffice.Views.Inventory;

public partial class StockItemListWindow : Window
{
    /// <summary>
    /// Gates ApplyFilter so it does nothing while LoadAsync is rebuilding rows and the combo. It
    /// stays false after a failed load, so filter changes are ignored until the next load succeeds.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Replaced as a whole on each successful load and never changed in place; every filtered view
    /// is derived from it.
    /// </summary>
    private List<ItemRow> _allRows = new();

    /// <summary>
    /// Immutable grid and print row; the Text properties format with invariant culture, so output
    /// does not depend on the machine's locale.
    /// </summary>
    private sealed class ItemRow
    {
        public string Sku { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Category { get; init; } = string.Empty;
        public decimal StockQty { get; init; }
        public decimal ReorderLevel { get; init; }
        public decimal CostExVat { get; init; }
        public decimal SellInclVat { get; init; }
        public bool IsActive { get; init; }

        /// <summary>
        /// Quantities keep up to four decimals and drop trailing zeros, e.g. 12.5000 gives "12.5"
        /// and 3 gives "3".
        /// </summary>
        public string StockQtyText => StockQty.ToString("0.####", CultureInfo.InvariantCulture);
        public string ReorderLevelText => ReorderLevel.ToString("0.####", CultureInfo.InvariantCulture);
        /// <summary>
        /// Money always shows two decimals, e.g. 4.5 gives "4.50".
        /// </summary>
        public string CostExVatText => CostExVat.ToString("0.00", CultureInfo.InvariantCulture);
        public string SellInclVatText => SellInclVat.ToString("0.00", CultureInfo.InvariantCulture);
    }

    public StockItemListWindow()
    {
        InitializeComponent();

        // Default so combo shows something while loading
        CboCategory.Items.Add("All Categories");
        CboCategory.SelectedIndex = 0;

        // Loading starts on Loaded rather than in the constructor, so the window appears before
        // the query runs; LoadAsync catches its own errors.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e)
        => await LoadAsync();

    private async Task LoadAsync()
    {
        _loaded = false;
        try
        {
            // Disabling Load prevents overlapping loads. The finally block re-enables only Load;
            // Print comes back only after a load that produced rows.
            BtnLoad.IsEnabled = false;
            BtnPrint.IsEnabled = false;

            var connStr = ResolveConnectionString();
            // A fresh context is built on each load and disposed when the method exits; entities
            // are read untracked because they are only copied into rows.
            var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connStr)
                .Options;

            await using var db = new RetailErpDbContext(options);
            var products   = await db.Products.AsNoTracking().OrderBy(p => p.Sku).ToListAsync();
            var categories = await db.ProductCategories.AsNoTracking().ToListAsync();

            // A duplicate category Id makes ToDictionary throw, which ends in the error message
            // box; null names become empty strings.
            var catLookup = categories.ToDictionary(
                c => c.Id,
                c => c.Name ?? string.Empty);
            // The tuple's first item is passed as the VAT-registered flag and the second as the
            // rate.
            var vat = Services.CompanyVatContext.Current;
            var vatRegistered = vat.Item1;
            var vatRate = vat.Item2;

            _allRows = products.Select(p =>
            {
                // CategoryId property may or may not exist on ProductEntity
                string cat = string.Empty;
                // The category name is set only when the reflected value is a Guid present in the
                // lookup. Otherwise the category stays empty, the row is left out of the combo
                // list, and it is visible only under "All Categories".
                var catIdProp = p.GetType().GetProperty("CategoryId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(p);
                if (catIdProp is Guid catId && catLookup.TryGetValue(catId, out var catName))
                    cat = catName;

                // A missing, unreadable or unparseable ReorderLevel shows as 0.
                var reorder = TryGetDecimal(p, "ReorderLevel") ?? 0m;
                // Only CostExVat and SellInclVat are taken from the resolver's result.
                var resolved = ProductPriceResolver.Resolve(
                    new ProductPriceInput(
                        p.CostExVat,
                        p.CostInclVat,
                        p.SellExVat,
                        p.SellInclVat,
                        p.Price,
                        p.VatApplicable),
                    vatRegistered,
                    vatRate);

                return new ItemRow
                {
                    Sku          = p.Sku ?? string.Empty,
                    Name         = p.Name ?? string.Empty,
                    Category     = cat,
                    StockQty     = p.StockQuantity,
                    ReorderLevel = reorder,
                    CostExVat    = resolved.CostExVat,
                    SellInclVat  = resolved.SellInclVat,
                    IsActive     = p.IsActive
                };
            }).ToList();

            // Category filter — preserve current selection
            var current = CboCategory.SelectedItem as string ?? "All Categories";
            CboCategory.Items.Clear();
            CboCategory.Items.Add("All Categories");
            // Blank names are skipped. Distinct is case-sensitive, so "Food" and "food" would both
            // be listed, yet ApplyFilter matches either against both.
            foreach (var c in _allRows
                .Select(r => r.Category)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct()
                .OrderBy(c => c))
                CboCategory.Items.Add(c);
            // Reselects by string. If the previous category no longer exists, SelectedIndex ends
            // at -1 and falls back to "All Categories".
            CboCategory.SelectedItem = current;
            if (CboCategory.SelectedIndex < 0)
                CboCategory.SelectedIndex = 0;

            // Set only after the combo is rebuilt, so the single explicit ApplyFilter call fills
            // the grid once.
            _loaded = true;
            ApplyFilter();
            BtnPrint.IsEnabled = _allRows.Count > 0;
        }
        catch (Exception ex)
        {
            // ToString includes the stack trace, not just the message.
            MessageBox.Show(this, ex.ToString(), "Stock Item List",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnLoad.IsEnabled = true;
        }
    }

    private void OnFilterChanged(object sender, EventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        if (!_loaded) return;

        // Null-conditional reads treat a missing control as empty text, "All Categories" and
        // unchecked.
        var term = (TxtSearch?.Text ?? string.Empty).Trim();
        var cat  = CboCategory?.SelectedItem as string ?? "All Categories";
        var activeOnly = ChkActiveOnly?.IsChecked == true;

        var filtered = _allRows.AsEnumerable();
        if (activeOnly)
            filtered = filtered.Where(r => r.IsActive);
        // Case-insensitive substring match on SKU or Name, e.g. "ab" matches SKU "XAB-01".
        if (!string.IsNullOrWhiteSpace(term))
            filtered = filtered.Where(r =>
                r.Sku.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                r.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
        if (cat != "All Categories")
            filtered = filtered.Where(r =>
                string.Equals(r.Category, cat, StringComparison.OrdinalIgnoreCase));

        var rows = filtered.ToList();
        // A new List is assigned each time; BtnPrint_Click depends on ItemsSource being a
        // List<ItemRow>.
        Grid.ItemsSource    = rows;
        TxtRowCount.Text    = $"  {rows.Count} product(s)";
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Anything other than a List<ItemRow> counts as empty and shows the "No data" message.
            var rows = Grid.ItemsSource as List<ItemRow> ?? new List<ItemRow>();
            if (rows.Count == 0)
            {
                MessageBox.Show(this, "No data to print.", "Print", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var doc = BuildPrintDocument(rows);
            var pd  = new System.Windows.Controls.PrintDialog();
            if (pd.ShowDialog() != true) return;

            // Page size is applied after the printer is chosen. Setting ColumnWidth to the full
            // printable width keeps the FlowDocument to a single column.
            doc.PageWidth      = pd.PrintableAreaWidth;
            doc.PageHeight     = pd.PrintableAreaHeight;
            doc.PagePadding    = new Thickness(40);
            doc.ColumnWidth    = pd.PrintableAreaWidth;
            pd.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Stock Item List");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Print", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static FlowDocument BuildPrintDocument(List<ItemRow> rows)
    {
        // The seven column widths, seven headers and seven cells per data row must stay aligned;
        // widths are fixed device-independent units totalling 700.
        var doc = ReportPrintHelper.CreateDocument("STOCK ITEM LIST");

        var table = new Table();
        foreach (var w in new double[] { 100, 180, 110, 70, 80, 80, 80 })
            table.Columns.Add(new TableColumn { Width = new GridLength(w) });

        var headerGroup = new TableRowGroup();
        var hRow = new TableRow { Background = new SolidColorBrush(Color.FromRgb(232, 238, 247)) };
        foreach (var h in new[] { "SKU", "Name", "Category", "Stock", "Reorder", "Cost Ex", "Sell Incl" })
        {
            hRow.Cells.Add(ReportPrintHelper.HeaderCell(h));
        }
        headerGroup.Rows.Add(hRow);
        table.RowGroups.Add(headerGroup);

        var dataGroup = new TableRowGroup();
        foreach (var r in rows)
        {
            var row = new TableRow();
            // Inactive products print in gray; active rows inherit the default foreground.
            if (!r.IsActive)
            {
                row.Foreground = Brushes.Gray;
            }
            row.Cells.Add(ReportPrintHelper.DataCell(r.Sku));
            row.Cells.Add(ReportPrintHelper.DataCell(r.Name));
            row.Cells.Add(ReportPrintHelper.DataCell(r.Category));
            row.Cells.Add(ReportPrintHelper.DataCell(r.StockQtyText));
            row.Cells.Add(ReportPrintHelper.DataCell(r.ReorderLevelText));
            row.Cells.Add(ReportPrintHelper.DataCell(r.CostExVatText));
            row.Cells.Add(ReportPrintHelper.DataCell(r.SellInclVatText));
            dataGroup.Rows.Add(row);
        }
        table.RowGroups.Add(dataGroup);

        doc.Blocks.Add(table);
        doc.Blocks.Add(new Paragraph(new Run($"\nTotal products: {rows.Count}"))
        { FontSize = 9, Foreground = System.Windows.Media.Brushes.Gray });

        return doc;
    }

    private static TableCell HCell(string t)
    {
        var p = new Paragraph(new Run(t)) { FontWeight = FontWeights.Bold, Margin = new Thickness(4, 2, 4, 2) };
        var cell = new TableCell(p) { BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = System.Windows.Media.Brushes.DarkGray };
        return cell;
    }

    private static TableCell DCell(string t)
    {
        var p = new Paragraph(new Run(t)) { Margin = new Thickness(4, 1, 4, 1) };
        return new TableCell(p);
    }

    /// <summary>
    /// Looks up a public instance property case-insensitively. A decimal value is returned
    /// directly, and other values are parsed from their invariant string, e.g. int 5 gives 5m.
    /// NumberStyles.Number rejects exponents, so a double formatted as "1E-05" yields null. Any
    /// exception also yields null.
    /// </summary>
    private static decimal? TryGetDecimal(object target, string name)
    {
        try
        {
            var prop = target.GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            if (prop == null || !prop.CanRead) return null;
            var v = prop.GetValue(target);
            if (v is decimal d) return d;
            if (v == null) return null;
            return decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture),
                                    NumberStyles.Number, CultureInfo.InvariantCulture, out var p) ? p : null;
        }
        catch { return null; }
    }

    private static string ResolveConnectionString()
    {
        return Services.BackOfficeConnection.Resolve();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
