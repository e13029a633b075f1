/*
 * A WPF dialog that lets the user search the active products, optionally narrowed to one product
 * category, pick one, and hand its id, SKU and name back to the caller. On load it fills the
 * category list, then runs a first search. Every search, category load and product creation opens
 * its own short-lived database context. Searching returns all matching active products from the
 * database and then filters them in memory. The "New" button saves a product through
 * reflection-based property setting, reloads categories and results, and selects the new row when
 * it is shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Dtos.Products;
using RetailERP.Application.Pricing;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Services;
using RetailERP.Presentation.BackOffice.Views.MasterData;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

public partial class ProductSearchDialog : Window
{
    /// <summary>
    /// Sentinel placed first in the category list; while it is selected, no category filter is
    /// applied.
    /// </summary>
    private const string CategoryAll = "ALL";
    /// <summary>
    /// In group-browse mode the title changes, focus starts on the category box, and a search with
    /// neither a term nor a category shows a prompt instead of loading every product.
    /// </summary>
    private readonly bool _groupBrowse;

    public ProductSearchDialog(string? initialSearch = null, bool groupBrowse = false)
    {
        _groupBrowse = groupBrowse;
        InitializeComponent();
        if (_groupBrowse)
        {
            Title = "Product Group Search";
        }
        GridProducts.ItemsSource = _rows;
        // Categories load before the first search so the search reads a populated category
        // selection. LoadCategoriesAsync suppresses its own selection-change search, so only the
        // explicit SearchAsync call runs here.
        Loaded += async (_, __) =>
        {
            TxtSearch.Text = initialSearch ?? string.Empty;
            await LoadCategoriesAsync().ConfigureAwait(true);
            await SearchAsync().ConfigureAwait(true);
            if (_groupBrowse)
            {
                CmbCategory.Focus();
            }
            else
            {
                TxtSearch.SelectAll();
                TxtSearch.Focus();
            }
        };
    }

    /// <summary>
    /// These keep their empty defaults unless a row is chosen, so callers should read them only
    /// after ShowDialog returns true.
    /// </summary>
    public Guid SelectedProductId { get; private set; } = Guid.Empty;
    public string SelectedSku { get; private set; } = string.Empty;
    public string SelectedName { get; private set; } = string.Empty;

    /// <summary>
    /// Bound to the grid in the constructor; SearchAsync clears and refills it rather than
    /// replacing the collection.
    /// </summary>
    private readonly ObservableCollection<ProductPickRow> _rows = new();
    /// <summary>
    /// True while LoadCategoriesAsync replaces the category list, so the selection changes it
    /// causes do not each start a search.
    /// </summary>
    private bool _isLoadingCategories;

    private async void BtnSearch_Click(object sender, RoutedEventArgs e)
    {
        await SearchAsync().ConfigureAwait(true);
    }

    private async void CmbCategory_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isLoadingCategories)
        {
            return;
        }

        await SearchAsync().ConfigureAwait(true);
    }

    private async void TxtSearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Marking Enter handled keeps the key from being processed further by the window once the
        // search is triggered.
        e.Handled = true;
        await SearchAsync().ConfigureAwait(true);
    }

    private async Task LoadCategoriesAsync()
    {
        _isLoadingCategories = true;
        try
        {
            var cs = ResolveConnectionString();
            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(cs)
                .Options;

            await using var db = new RetailErpDbContext(options);
            var categories = await db.ProductCategories
                .AsNoTracking()
                .Where(x => x.IsActive)
                .OrderBy(x => x.Name)
                .Select(x => x.Name)
                .ToListAsync()
                .ConfigureAwait(true);

            // Names are trimmed and upper-cased, and duplicates are removed case-insensitively, so
            // "Tools" and "tools " both become one "TOOLS" entry after "ALL".
            var values = new List<string> { CategoryAll };
            values.AddRange(categories
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim().ToUpperInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase));

            // Reloading after a product is created keeps the user's current category if it still
            // exists; otherwise the selection falls back to "ALL".
            var previous = CmbCategory.SelectedItem as string;
            CmbCategory.ItemsSource = values;
            if (!string.IsNullOrWhiteSpace(previous) && values.Any(x => string.Equals(x, previous, StringComparison.OrdinalIgnoreCase)))
            {
                CmbCategory.SelectedItem = previous;
            }
            else
            {
                CmbCategory.SelectedItem = CategoryAll;
            }
        }
        finally
        {
            // Resetting in finally keeps a failed load from leaving selection-driven searches
            // switched off.
            _isLoadingCategories = false;
        }
    }

    private async Task SearchAsync()
    {
        try
        {
            StatusText.Text = "Searching...";
            // Rows are cleared before any early return or failure, so the grid never shows results
            // from an earlier search.
            _rows.Clear();

            var term = (TxtSearch.Text ?? string.Empty).Trim();
            // A missing selection is treated as "ALL". The upper-cased value is compared
            // case-insensitively, so "HARDWARE" matches a category stored as "Hardware".
            var selectedCategory = (CmbCategory.SelectedItem as string ?? CategoryAll).Trim().ToUpperInvariant();

            var cs = ResolveConnectionString();
            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(cs)
                .Options;

            await using var db = new RetailErpDbContext(options);
            // The left join keeps products that have no category; they get a null CategoryName,
            // which the category filter rejects but the term filter skips.
            var query =
                from p in db.Products.AsNoTracking().Where(x => x.IsActive)
                join c in db.ProductCategories.AsNoTracking() on p.CategoryId equals c.Id into categoryJoin
                from category in categoryJoin.DefaultIfEmpty()
                select new
                {
                    p.Id,
                    p.Sku,
                    p.Name,
                    p.Barcode,
                    p.Description,
                    p.Price,
                    p.CostExVat,
                    p.CostInclVat,
                    p.SellExVat,
                    p.SellInclVat,
                    p.VatApplicable,
                    CategoryName = category != null ? category.Name : null
                };

            var filterCategory = !string.Equals(selectedCategory, CategoryAll, StringComparison.OrdinalIgnoreCase);
            var hasTerm = !string.IsNullOrWhiteSpace(term);
            // The grid has already been cleared, so in this case the dialog shows only the prompt.
            if (!hasTerm && _groupBrowse && !filterCategory)
            {
                StatusText.Text = "Select a product group (category) or enter a search value.";
                return;
            }

            // SQLite's upper() changes a–z only: the category and the term are matched here, blind to case for every
            // letter, as Stock Enquiry matches them.
            bool Matches(string? value) => value != null && value.Contains(term, StringComparison.OrdinalIgnoreCase);
            // Ordering is done by the database. Every active product is then loaded and filtered
            // here, and only the first 500 matches in category-then-SKU order are shown.
            var rows = (await query
                .OrderBy(p => p.CategoryName)
                .ThenBy(p => p.Sku)
                .ToListAsync()
                .ConfigureAwait(true))
                .Where(p => !filterCategory || string.Equals(p.CategoryName, selectedCategory, StringComparison.OrdinalIgnoreCase))
                .Where(p => !hasTerm || Matches(p.Sku) || Matches(p.Name) || Matches(p.Barcode) || Matches(p.Description) || Matches(p.CategoryName))
                .Take(500);

            foreach (var p in rows)
            {
                // IsActive is always true because the query reads only active products.
                _rows.Add(new ProductPickRow
                {
                    Id = p.Id,
                    Sku = p.Sku ?? string.Empty,
                    Name = p.Name ?? string.Empty,
                    Category = string.IsNullOrWhiteSpace(p.CategoryName) ? string.Empty : p.CategoryName!.Trim().ToUpperInvariant(),
                    IsActive = true,
                    UnitPrice = GetUnitPriceFromValues(p.CostExVat, p.CostInclVat, p.SellExVat, p.SellInclVat, p.Price, p.VatApplicable)
                });
            }

            StatusText.Text = $"{_rows.Count} product(s) loaded.";
            if (_rows.Count > 0)
            {
                // Selecting the first row and focusing the grid lets a second Enter choose it
                // through GridProducts_KeyDown.
                GridProducts.SelectedIndex = 0;
                GridProducts.Focus();
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "Search failed.";
            // The full exception text, including the stack trace, is shown to the user.
            MessageBox.Show(this, ex.ToString(), "Product Search Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnSelect_Click(object sender, RoutedEventArgs e)
    {
        SelectCurrentRow();
    }

    private void GridProducts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        SelectCurrentRow();
    }

    private void GridProducts_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            SelectCurrentRow();
        }
    }

    /// <summary>
    /// Shared by the Select button, a double-click and Enter in the grid. With no row selected it
    /// only updates the status and leaves the dialog open.
    /// </summary>
    private void SelectCurrentRow()
    {
        if (GridProducts.SelectedItem is not ProductPickRow row)
        {
            StatusText.Text = "Select a product first.";
            return;
        }

        SelectedProductId = row.Id;
        SelectedSku = row.Sku;
        SelectedName = row.Name;
        // Setting DialogResult to true is what tells the caller that the Selected properties hold
        // a choice.
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private sealed class ProductPickRow
    {
        public Guid Id { get; set; }
        public string Sku { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public decimal UnitPrice { get; set; }
        public bool IsActive { get; set; }
    }

    private async void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        var create = new CreateProductDialog
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // A cancelled create dialog, or one with no result, saves nothing and leaves the current
        // results as they are.
        if (create.ShowDialog() != true || create.Result is null)
            return;

        try
        {
            await CreateProductInDatabaseAsync(create.Result, create.SelectedCategoryName);
            await LoadCategoriesAsync().ConfigureAwait(true);
            await SearchAsync().ConfigureAwait(true);

            var createdSku = (create.Result.Sku ?? string.Empty).Trim();
            if (createdSku.Length > 0)
            {
                // The new product is found by case-insensitive SKU in the reloaded rows. If the
                // current term or category filters it out, or it falls past the 500-row limit,
                // nothing is selected.
                var createdRow = GridProducts.ItemsSource?.Cast<object>()
                    .OfType<ProductPickRow>()
                    .FirstOrDefault(x => string.Equals(x.Sku, createdSku, StringComparison.OrdinalIgnoreCase));

                if (createdRow is not null)
                {
                    GridProducts.SelectedItem = createdRow;
                    GridProducts.ScrollIntoView(createdRow);
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Create Product Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string ResolveConnectionString()
    {
        return BackOfficeConnection.Resolve(null);
    }

    private static async Task CreateProductInDatabaseAsync(CreateProductDto dto, string? selectedCategoryName)
    {
        // A separate context is used just for the insert, so nothing else in the dialog shares
        // tracked entities.
        var cs = ResolveConnectionString();
        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(cs)
            .Options;

        await using var db = new RetailErpDbContext(options);

        // These fields are set directly on the entity; the rest go through TrySetByName, so an
        // entity property missing under that name is simply left unset.
        var product = new ProductEntity
        {
            Id = Guid.NewGuid(),
            Sku = dto.Sku,
            Name = dto.Name,
            Barcode = dto.Barcode,
            Description = dto.Description,
            IsActive = dto.IsActive,
            CreatedUtc = DateTime.UtcNow
        };

        TrySetByName(product, "CategoryId", dto.CategoryId);
        TrySetByName(product, "Class", dto.Class);
        TrySetByName(product, "VatApplicable", dto.VatApplicable);
        TrySetByName(product, "CostExVat", dto.CostExVat);
        TrySetByName(product, "CostInclVat", dto.CostInclVat);
        TrySetByName(product, "MarkupPercent", dto.MarkupPercent);
        TrySetByName(product, "SellExVat", dto.SellExVat);
        TrySetByName(product, "SellInclVat", dto.SellInclVat);
        TrySetByName(product, "SellPriceOverridden", dto.SellPriceOverridden);

        // The first non-null price wins, in the order sell incl. VAT, sell ex VAT, cost incl. VAT,
        // cost ex VAT. For example, null, 100, null, 80 gives 100, and all nulls give 0.
        var fallbackUnitPrice = (dto.SellInclVat ?? dto.SellExVat ?? dto.CostInclVat ?? dto.CostExVat) ?? 0m;
        // The same fallback is written to each price-like property name the entity may have; names
        // it lacks are ignored.
        TrySetByName(product, "UnitPrice", fallbackUnitPrice);
        TrySetByName(product, "Price", fallbackUnitPrice);
        TrySetByName(product, "SellingPrice", fallbackUnitPrice);
        TrySetByName(product, "SalesPrice", fallbackUnitPrice);
        TrySetByName(product, "SellPrice", fallbackUnitPrice);
        TrySetByName(product, "UnitSellingPrice", fallbackUnitPrice);

        db.Products.Add(product);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Passes the entity's stored price fields to GetUnitPriceFromValues, the same route the search
    /// uses for each grid row.
    /// </summary>
    private static decimal GetUnitPriceFromProduct(ProductEntity product)
    {
        return GetUnitPriceFromValues(
            product.CostExVat,
            product.CostInclVat,
            product.SellExVat,
            product.SellInclVat,
            product.Price,
            product.VatApplicable);
    }

    private static decimal GetUnitPriceFromValues(
        decimal? costExVat,
        decimal? costInclVat,
        decimal? sellExVat,
        decimal? sellInclVat,
        decimal? legacyPrice,
        bool vatApplicable)
    {
        // The displayed unit price comes from ProductPriceResolver, using the company's current
        // VAT setting and rate. A null legacy price is passed in as 0.
        var (vatEnabled, stateVatRate) = CompanyVatContext.Current;
        return ProductPriceResolver.Resolve(
            new ProductPriceInput(
                costExVat,
                costInclVat,
                sellExVat,
                sellInclVat,
                legacyPrice ?? 0m,
                vatApplicable),
            vatEnabled,
            stateVatRate).SalesUnitPrice;
    }

    /// <summary>
    /// Sets a public instance property matched by name without regard to case. A missing or
    /// read-only property, or a null value, leaves the target unchanged, and any exception thrown
    /// while converting or setting is swallowed.
    /// </summary>
    private static void TrySetByName(object target, string propertyName, object? value)
    {
        try
        {
            var prop = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (prop is null || !prop.CanWrite)
                return;
            if (value is null)
                return;

            // Unwrapping Nullable lets a plain value, such as a decimal, be assigned straight to a
            // decimal? property.
            var targetType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            if (targetType.IsInstanceOfType(value))
            {
                prop.SetValue(target, value);
                return;
            }

            // Values of another type are converted with the invariant culture, so an int 5 written
            // to a decimal property becomes 5m.
            var converted = Convert.ChangeType(value, targetType, System.Globalization.CultureInfo.InvariantCulture);
            prop.SetValue(target, converted);
        }
        catch
        {
        }
    }
}
