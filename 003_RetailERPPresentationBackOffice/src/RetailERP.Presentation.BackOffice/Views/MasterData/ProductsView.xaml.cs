/*
 * Drives a WPF back-office stock screen. It reads products straight from the SQLite database with
 * hand-built SQL and shows them in a grid filtered by active state, category and search term, and
 * it prints the rows last loaded. The filter mode, category and search term live in fields that
 * each handler updates before calling LoadForcedAsync, so every reload, refresh and print title
 * uses the last applied filters. Create, edit, activate/deactivate and delete go through use cases
 * resolved from a fresh dependency-injection scope, and each successful change is followed by a
 * reload. Most operations catch their own errors and show the full exception text in a message
 * box.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Dtos.Products;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Products;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice.Views.MasterData;

/// <summary>
/// Stock list + create/update, activate/deactivate and delete.
/// </summary>
public partial class ProductsView : UserControl
{
    /// <summary>
    /// Decides which IsActive rows the query keeps: ActiveOnly adds IsActive = 1, InactiveOnly adds
    /// IsActive = 0, and All adds no clause.
    /// </summary>
    private enum StockFilterMode
    {
        ActiveOnly = 0,
        InactiveOnly = 1,
        All = 2
    }

    /// <summary>
    /// Current view mode. LoadForcedAsync stores whatever mode it is given here, so a context-menu
    /// view switch sticks for later searches, category changes, refreshes and the print title.
    /// </summary>
    private StockFilterMode _filterMode = StockFilterMode.ActiveOnly;
    /// <summary>
    /// Sentinel for no category filter. It is the first item in the category combo, and
    /// IsAllCategorySelected also treats a blank value as this.
    /// </summary>
    private const string CategoryAll = "ALL";
    private string _selectedCategory = CategoryAll;
    /// <summary>
    /// Last applied search term, upper-cased, or null for none. It changes only on Enter, the
    /// search button or a category change, so typing alone does not change what Refresh loads.
    /// </summary>
    private string? _searchText = null;
    /// <summary>
    /// Rows from the most recent successful load. Printing uses these rather than reading back the
    /// grid.
    /// </summary>
    private List<ProductRow> _printRows = new();

    public ProductsView()
    {
        InitializeComponent();
        // Loaded can fire again when the control is re-attached to the visual tree.
        // EnsureGridContextMenu returns early once a menu exists, so a repeat only reloads data.
        Loaded += ProductsView_Loaded;
        BtnPrint.Click += BtnPrint_Click;
    }
    private async void ProductsView_Loaded(object sender, RoutedEventArgs e)
    {
        // Categories load before products, so _selectedCategory is settled against the real
        // category list before it is used as a filter.
        EnsureGridContextMenu();
        await LoadCategoryFilterAsync(_selectedCategory);
        await LoadAsync();
    }
    private async void Refresh_Click(object sender, RoutedEventArgs e)
        => await LoadAsync();

    private async void SearchGo_Click(object sender, RoutedEventArgs e)
    {
        _searchText = NormalizeUpperOptional(SearchBox.Text);
        await LoadForcedAsync(_filterMode);
    }

    /// <summary>
    /// A non-string selection, such as null while the items are being replaced, is ignored. The
    /// search box text is re-read here, so a term typed but not yet submitted is applied together
    /// with the new category.
    /// </summary>
    private async void CategoryFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CategoryFilterCombo.SelectedItem is not string sel) return;
        _selectedCategory = NormalizeUpperRequired(sel);
        if (string.IsNullOrWhiteSpace(_selectedCategory))
            _selectedCategory = CategoryAll;

        _searchText = NormalizeUpperOptional(SearchBox.Text);
        await LoadForcedAsync(_filterMode);
    }

    private async void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        // Marks Enter as handled so the key goes no further once it has triggered the search.
        e.Handled = true;
        _searchText = NormalizeUpperOptional(SearchBox.Text);
        await LoadForcedAsync(_filterMode);
    }

    private async void NewProduct_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new CreateProductDialog
            {
                Owner = Window.GetWindow(this)
            };

            var ok = dlg.ShowDialog();
            // Cancel, closing the dialog, or OK without a Result all leave the database and the
            // grid untouched.
            if (ok != true || dlg.Result is null)
                return;

            StatusToast("Saving product...");

            await CreateProductAsync(dlg.Result);

            StatusToast("Product saved. Refreshing...");

            // The category list is rebuilt before the product reload. The current category is kept
            // when it still exists, and the filter falls back to ALL otherwise.
            await LoadCategoryFilterAsync(_selectedCategory);
            await LoadForcedAsync(_filterMode);
        }
        catch (Exception ex)
        {
            StatusToast("Error saving product.");
            MessageBox.Show(
                ex.ToString(),
                "Product Save Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Double-click edits whichever row is selected, and with no selection nothing happens. The
    /// product Id comes from the row captured before the dialog opened, not from the dialog.
    /// </summary>
    private async void ProductsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        try
        {
            if (ProductsGrid.SelectedItem is not ProductRow selected)
                return;

            var dlg = new EditProductDialog(selected)
            {
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var ok = dlg.ShowDialog();
            if (ok != true || dlg.Result is null)
                return;

            StatusToast("Updating product...");

            await UpdateProductAsync(selected.Id, dlg.Result);

            StatusToast("Product updated. Refreshing...");

            await LoadCategoryFilterAsync(_selectedCategory);
            await LoadForcedAsync(_filterMode);
        }
        catch (Exception ex)
        {
            StatusToast("Error updating product.");
            MessageBox.Show(
                ex.ToString(),
                "Product Update Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // Build title from current filters
        string title = _filterMode switch
        {
            StockFilterMode.ActiveOnly   => "Active Products",
            StockFilterMode.InactiveOnly => "Deactivated Products",
            _                            => "All Products"
        };
        // Title example: ActiveOnly, category DRINKS and search COLA give "Active Products  •
        // Category: DRINKS  •  Search: COLA".
        if (!IsAllCategorySelected(_selectedCategory))
            title += $"  •  Category: {_selectedCategory}";
        if (!string.IsNullOrWhiteSpace(_searchText))
            title += $"  •  Search: {_searchText}";

        // Rows go to the printer in the order the query returned them (category, then name, then
        // SKU). A null category prints as an empty string.
        ProductListPrinter.PrintDirect(
            _printRows.Select(r => new ProductListPrinter.ProductPrintRow(
                r.Sku,
                r.Name,
                r.Category ?? string.Empty,
                r.SellInclVat ?? r.UnitPrice,   // always sell incl. VAT = final consumer price
                r.IsActive)).ToList(),
            title);
    }

    private Task LoadAsync()
        => LoadForcedAsync(_filterMode);

    /// <summary>
    /// Central loader used by every refresh path. It first stores mode, then syncs VAT flags and
    /// the column layout, then queries with the current category and search fields, and finally
    /// feeds both the grid and _printRows. Print is enabled only when at least one row came back.
    /// </summary>
    private async Task LoadForcedAsync(StockFilterMode mode)
    {
        try
        {
            _filterMode = mode;

            // ConfigureAwait(true) brings the continuation back to the UI thread, which the column
            // and grid updates below need. The callee itself awaits with ConfigureAwait(false).
            await EnsureProductVatFlagsMatchCompanyAsync().ConfigureAwait(true);
            ApplyVatColumnLayout();

            // For All the label is the ALL sentinel, e.g. "Loading ALL products | ALL
            // CATEGORIES...".
            var modeLabel = _filterMode switch
            {
                StockFilterMode.ActiveOnly => "ACTIVE",
                StockFilterMode.InactiveOnly => "DEACTIVATED",
                _ => CategoryAll
            };

            var catLabel = IsAllCategorySelected(_selectedCategory) ? "ALL CATEGORIES" : _selectedCategory;
            var searchLabel = string.IsNullOrWhiteSpace(_searchText) ? string.Empty : $" | Search: {_searchText}";
            StatusToast($"Loading {modeLabel} products | {catLabel}{searchLabel}...");

            // Clearing the source first empties the grid while the query runs, instead of leaving
            // the previous result set on screen.
            ProductsGrid.ItemsSource = null;

            var rows = await QueryProductsAsync(_filterMode, _selectedCategory, _searchText);

            ProductsGrid.ItemsSource = rows;
            _printRows = rows;
            BtnPrint.IsEnabled = rows.Count > 0;

            StatusToast($"Found {rows.Count} product(s) | {catLabel}{searchLabel}");
        }
        catch (Exception ex)
        {
            StatusToast("Error loading products.");
            MessageBox.Show(
                ex.ToString(),
                "Products Load Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// When the company is not VAT registered, the VAT flag column and the incl.-VAT cost and sell
    /// columns are collapsed. The ex-VAT columns are then relabelled plain Cost and Sell. Each
    /// column is null-checked before use.
    /// </summary>
    private void ApplyVatColumnLayout()
    {
        var vatOn = CompanyVatContext.Current.IsRegistered;
        var vatVis = vatOn ? Visibility.Visible : Visibility.Collapsed;
        if (ColVatApplicable is not null)
            ColVatApplicable.Visibility = vatVis;
        if (ColCostInclVat is not null)
            ColCostInclVat.Visibility = vatVis;
        if (ColSellInclVat is not null)
            ColSellInclVat.Visibility = vatVis;
        if (ColCostExVat is not null)
            ColCostExVat.Header = vatOn ? "Cost Ex VAT" : "Cost";
        if (ColSellExVat is not null)
            ColSellExVat.Header = vatOn ? "Sell Ex VAT" : "Sell";
    }

    /// <summary>
    /// Runs only for companies that are not VAT registered. Before each load it asks the company
    /// settings repository to sync product VAT flags with false, using a fresh scope per call. Any
    /// exception is swallowed so the list still loads.
    /// </summary>
    private static async Task EnsureProductVatFlagsMatchCompanyAsync()
    {
        if (CompanyVatContext.Current.IsRegistered)
            return;
        try
        {
            using var scope = App.Services.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<Application.Abstractions.Persistence.ICompanySettingsRepository>();
            await repo.SyncProductVatFlagsAsync(false).ConfigureAwait(false);
        }
        catch
        {
            // Non-fatal; grid still loads.
        }
    }

    /// <summary>
    /// Looks the status TextBlock up by name on each call. If no element called StatusText exists,
    /// the message is dropped without error.
    /// </summary>
    private void StatusToast(string text)
    {
        var tb = this.FindName("StatusText") as TextBlock;
        if (tb is not null) tb.Text = text;
    }

    private static string ResolveConnectionString()
        => BackOfficeConnection.Resolve();

    /// <summary>
    /// True for null, empty or whitespace, and for ALL in any case with surrounding spaces; for
    /// example, " all " counts as no filter.
    /// </summary>
    private static bool IsAllCategorySelected(string? selectedCategory)
        => string.IsNullOrWhiteSpace(selectedCategory) ||
           string.Equals(selectedCategory!.Trim(), CategoryAll, StringComparison.OrdinalIgnoreCase);

    private static async Task<List<ProductRow>> QueryProductsAsync(
        StockFilterMode mode,
        string selectedCategory,
        string? searchText)
    {
        var cs = ResolveConnectionString();
        // A context is built per call from the resolved connection string. It serves only to
        // supply the connection and to dispose it when the method ends.
        var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options;

        await using var db = new RetailErpDbContext(options);
        var conn = db.Database.GetDbConnection();
        // SQLite's upper() changes a–z only: unicode_upper() upper-cases every letter, as the category and the term are.
        ((SqliteConnection)conn).CreateFunction("unicode_upper", (string? value) => value?.ToUpperInvariant());

        // The connection may still be closed at this point, and it must be open before the command
        // below runs.
        if (conn.State != ConnectionState.Open)
            await conn.OpenAsync();

        var clauses = new List<string>();

        if (mode == StockFilterMode.ActiveOnly)
            clauses.Add("p.IsActive = 1");
        else if (mode == StockFilterMode.InactiveOnly)
            clauses.Add("p.IsActive = 0");

        // The category comparison is exact equality after upper-casing on both sides. For example,
        // selecting "Drinks" sets @cat to "DRINKS", which matches a stored "drinks".
        var catNorm = NormalizeUpperRequired(selectedCategory);
        var filterCategory = !IsAllCategorySelected(catNorm);

        if (filterCategory)
            clauses.Add("unicode_upper(IFNULL(pc.Name,'')) = @cat");

        var hasSearch = !string.IsNullOrWhiteSpace(searchText);

        // The search is a substring match of one pattern against SKU, name, category, barcode and
        // description, and a match in any one column is enough.
        if (hasSearch)
        {
            clauses.Add(
            @"(
    unicode_upper(p.Sku) LIKE @q ESCAPE '\'
 OR unicode_upper(p.Name) LIKE @q ESCAPE '\'
 OR unicode_upper(IFNULL(pc.Name,'')) LIKE @q ESCAPE '\'
 OR unicode_upper(IFNULL(p.Barcode,'')) LIKE @q ESCAPE '\'
 OR unicode_upper(IFNULL(p.Description,'')) LIKE @q ESCAPE '\')");
        }

        // With no clauses (All mode, no category, no search), WHERE is omitted and every product
        // is returned.
        var where = clauses.Count == 0
            ? string.Empty
            : "WHERE " + string.Join(" AND ", clauses);

        await using var cmd = conn.CreateCommand();

        cmd.CommandType = CommandType.Text;
        // Only the WHERE fragment, built from fixed strings, is interpolated. The column order in
        // this SELECT fixes the ordinals 0–21 used by the reader loop, so adding or moving a
        // column means changing both places. Sell prices fall back to Price, StockQuantity falls
        // back to StockOnHand, and UnitPrice takes the first non-null of incl.-VAT sell, ex-VAT
        // sell and Price, else 0.
        cmd.CommandText = $@"
SELECT
    p.Id,
    IFNULL(p.CategoryId, '00000000-0000-0000-0000-000000000000') AS CategoryId,
    IFNULL(p.Class, 1) AS ProductClass,
    IFNULL(p.VatApplicable, 0) AS VatApplicable,
    p.CostExVat, p.CostInclVat, p.MarkupPercent,
    IFNULL(p.SellExVat, p.Price) AS SellExVat,
    IFNULL(p.SellInclVat, p.Price) AS SellInclVat,
    IFNULL(p.SellPriceOverridden, 0) AS SellPriceOverridden,
    CAST(IFNULL(p.Class, 1) AS varchar(10)) AS MatchHint,
    p.Sku, p.Name, pc.Name AS CategoryName, p.Barcode, p.Description,
    IFNULL(p.SellInclVat, IFNULL(p.SellExVat, IFNULL(p.Price, 0))) AS UnitPrice,
    p.IsActive, p.CreatedUtc,
    IFNULL(p.TrackSerialNumbers, 0) AS TrackSerialNumbers,
    IFNULL(p.TrackSubSerialNumbers, 0) AS TrackSubSerialNumbers,
    IFNULL(p.StockQuantity, IFNULL(p.StockOnHand, 0)) AS StockOnHand
FROM Products p
LEFT JOIN ProductCategories pc ON pc.Id = p.CategoryId
{where}
ORDER BY IFNULL(pc.Name,'') ASC, p.Name ASC, p.Sku ASC;";

        if (filterCategory)
            AddParameter(cmd, "@cat", catNorm);

        if (hasSearch)
        {
            // The term is trimmed, upper-cased, escaped and then wrapped in % wildcards. For
            // example, " 50%_off" becomes %50\%\_OFF%, so % and _ typed by the user match
            // literally.
            var patUpper = EscapeLike(searchText!.Trim().ToUpperInvariant());
            AddParameter(cmd, "@q", $"%{patUpper}%");
        }

        var result = new List<ProductRow>();

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Ordinals follow the SELECT list: 11 is SKU, 12 name, 13 category, 14 barcode and 15
            // description. Required strings become empty on null, and optional ones stay null when
            // null or blank.
            var sku = NormalizeUpperRequired(reader.IsDBNull(11) ? string.Empty : reader.GetString(11));
            var name = NormalizeUpperRequired(reader.IsDBNull(12) ? string.Empty : reader.GetString(12));
            var category = NormalizeUpperOptional(reader.IsDBNull(13) ? null : reader.GetString(13));
            var barcode = NormalizeUpperOptional(reader.IsDBNull(14) ? null : reader.GetString(14));
            var description = NormalizeUpperOptional(reader.IsDBNull(15) ? null : reader.GetString(15));
            // MatchHint is the class cast to text. NormalizeClassDisplay then reduces it to "0" or
            // "1".
            var matchHint = reader.IsDBNull(10) ? "1" : reader.GetString(10);
            var productClass = reader.IsDBNull(2) ? 1 : reader.GetInt32(2);
            // A missing CreatedUtc gets the current UTC time, and missing bit flags read as false.
            result.Add(new ProductRow(
                reader.GetGuid(0),
                reader.IsDBNull(1) ? Guid.Empty : reader.GetGuid(1),
                productClass,
                !reader.IsDBNull(3) && reader.GetBoolean(3),
                reader.IsDBNull(4) ? null : reader.GetDecimal(4),
                reader.IsDBNull(5) ? null : reader.GetDecimal(5),
                reader.IsDBNull(6) ? null : reader.GetDecimal(6),
                reader.IsDBNull(7) ? null : reader.GetDecimal(7),
                reader.IsDBNull(8) ? null : reader.GetDecimal(8),
                !reader.IsDBNull(9) && reader.GetBoolean(9),
                NormalizeClassDisplay(matchHint),
                sku,
                name,
                category,
                barcode,
                description,
                reader.IsDBNull(16) ? 0m : reader.GetDecimal(16),
                !reader.IsDBNull(17) && reader.GetBoolean(17),
                reader.IsDBNull(18) ? DateTime.UtcNow : reader.GetDateTime(18),
                !reader.IsDBNull(19) && reader.GetBoolean(19),
                !reader.IsDBNull(20) && reader.GetBoolean(20),
                reader.IsDBNull(21) ? 0m : reader.GetDecimal(21)));
        }

        return result;
    }

    /// <summary>
    /// Creates the parameter through the command itself, so the provider's own parameter type is
    /// used for any DbCommand.
    /// </summary>
    private static void AddParameter(DbCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }

    /// <summary>
    /// Escapes text for the ESCAPE '\' clause. The backslash is doubled first, so the backslashes
    /// added for % and _ are not doubled again; for example, a\b_c becomes a\\b\_c.
    /// </summary>
    private static string EscapeLike(string input)
        => input
            .Replace("\\", "\\\\")
            .Replace("%", "\\%")
            .Replace("_", "\\_");

    /// <summary>
    /// The use case is resolved from its own scope, which is disposed only after the awaited call
    /// completes.
    /// </summary>
    private static async Task CreateProductAsync(CreateProductDto dto)
    {
        using var scope = App.Services.CreateScope();

        var useCase = scope.ServiceProvider
            .GetRequiredService<CreateProductUseCase>();

        await useCase.ExecuteAsync(dto);
    }

    private static async Task UpdateProductAsync(Guid productId, UpdateProductDto dto)
    {
        using var scope = App.Services.CreateScope();
        var useCase = scope.ServiceProvider.GetRequiredService<UpdateProductUseCase>();
        await useCase.ExecuteAsync(productId, dto);
    }

    /// <summary>
    /// A false result from the delete use case is turned into an exception, so the caller's catch
    /// reports it as an error.
    /// </summary>
    private static async Task DeleteProductAsync(Guid productId)
    {
        using var scope = App.Services.CreateScope();
        var useCase = scope.ServiceProvider.GetRequiredService<DeleteProductUseCase>();

        var deleted = await useCase.ExecuteAsync(productId);
        if (!deleted)
        {
            throw new InvalidOperationException("Product not found.");
        }
    }

    /// <summary>
    /// Builds the grid's right-click menu once, with three view switches, a separator, the
    /// activate/deactivate toggle and delete.
    /// </summary>
    private void EnsureGridContextMenu()
    {
        if (ProductsGrid.ContextMenu is not null)
            return;

        var menu = new System.Windows.Controls.ContextMenu();

        var showActive = new System.Windows.Controls.MenuItem { Header = "View: Active Stock" };
        showActive.Click += async (_, __) => await LoadForcedAsync(StockFilterMode.ActiveOnly);

        var showInactive = new System.Windows.Controls.MenuItem { Header = "View: Deactivated Stock" };
        showInactive.Click += async (_, __) => await LoadForcedAsync(StockFilterMode.InactiveOnly);

        var showAll = new System.Windows.Controls.MenuItem { Header = "View: All Stock" };
        showAll.Click += async (_, __) => await LoadForcedAsync(StockFilterMode.All);

        var sep = new System.Windows.Controls.Separator();

        var toggle = new System.Windows.Controls.MenuItem { Header = "Deactivate / Activate" };
        toggle.Click += async (_, __) => await ToggleSelectedAsync();

        var delete = new System.Windows.Controls.MenuItem { Header = "Delete (Admin Only)" };
        delete.Click += async (_, __) => await DeleteSelectedAsync();

        // Item state is recomputed from the current selection each time the menu opens. With no
        // ProductRow selected, both actions are disabled. Otherwise the toggle names the action it
        // will take, and delete needs the deletion permission and an inactive row.
        menu.Opened += (_, __) =>
        {
            if (ProductsGrid.SelectedItem is not ProductRow row)
            {
                toggle.IsEnabled = false;
                toggle.Header = "Deactivate / Activate";
                delete.IsEnabled = false;
                return;
            }

            toggle.IsEnabled = true;
            toggle.Header = row.IsActive ? "Deactivate" : "Activate";
            delete.IsEnabled = CanDeleteProducts() && !row.IsActive;
        };

        menu.Items.Add(showActive);
        menu.Items.Add(showInactive);
        menu.Items.Add(showAll);
        menu.Items.Add(sep);
        menu.Items.Add(toggle);
        menu.Items.Add(delete);

        ProductsGrid.ContextMenu = menu;
    }

    /// <summary>
    /// Flips IsActive by sending an update built from the grid row, with only the active flag
    /// changed.
    /// </summary>
    private async Task ToggleSelectedAsync()
    {
        try
        {
            if (ProductsGrid.SelectedItem is not ProductRow row)
                return;

            var newIsActive = !row.IsActive;

            StatusToast(newIsActive ? "Activating product..." : "Deactivating product...");

            var dto = CreateUpdateProductDtoFromRow(row, newIsActive);
            await UpdateProductAsync(row.Id, dto);

            // After activating, the view switches to ActiveOnly so the product stays visible.
            // After deactivating, the current mode is kept, so in ActiveOnly the row drops out of
            // the list.
            await LoadForcedAsync(newIsActive ? StockFilterMode.ActiveOnly : _filterMode);
        }
        catch (Exception ex)
        {
            StatusToast("Error updating product status.");
            MessageBox.Show(
                ex.ToString(),
                "Product Status Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async Task DeleteSelectedAsync()
    {
        try
        {
            if (ProductsGrid.SelectedItem is not ProductRow row)
                return;

            // The inactive-only rule is checked here as well as in the menu's Opened handler.
            if (row.IsActive)
            {
                MessageBox.Show(
                    "Only inactive products can be deleted.",
                    "Delete Product",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // An explicit Yes is required; No or closing the box leaves the product in place.
            var q = MessageBox.Show(
                $"Permanently delete product?\n\nSKU: {row.Sku}\nName: {row.Name}",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (q != MessageBoxResult.Yes)
                return;

            StatusToast("Deleting product...");
            await DeleteProductAsync(row.Id);

            StatusToast("Product deleted.");
            await LoadForcedAsync(_filterMode);
        }
        catch (Exception ex)
        {
            StatusToast("Error deleting product.");
            MessageBox.Show(
                ex.ToString(),
                "Delete Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Rebuilds an UpdateProductDto from a loaded row. Text fields are trimmed and upper-cased, and
    /// a blank barcode or description is sent as null. Class stays 0 when it is 0 and becomes 1 for
    /// any other value, and SellExVat falls back to UnitPrice when null. All other values pass
    /// through as read.
    /// </summary>
    private static UpdateProductDto CreateUpdateProductDtoFromRow(ProductRow row, bool isActive)
    {
        var sku = (row.Sku ?? string.Empty).Trim().ToUpperInvariant();
        var name = (row.Name ?? string.Empty).Trim().ToUpperInvariant();
        var barcode = string.IsNullOrWhiteSpace(row.Barcode)
            ? null
            : row.Barcode.Trim().ToUpperInvariant();
        var description = string.IsNullOrWhiteSpace(row.Description)
            ? null
            : row.Description.Trim().ToUpperInvariant();
        var classByte = row.Class == 0 ? 0 : 1;

        return new UpdateProductDto(
            sku,
            name,
            row.CategoryId,
            barcode,
            description,
            isActive,
            classByte,
            row.VatApplicable,
            row.CostExVat,
            row.CostInclVat,
            row.MarkupPercent,
            row.SellExVat ?? row.UnitPrice,
            row.SellInclVat,
            row.SellPriceOverridden,
            row.TrackSerialNumbers,
            row.TrackSubSerialNumbers);
    }

    /// <summary>
    /// Refills the category combo with ALL followed by the active category names, then selects the
    /// requested name case-insensitively. When selectName is blank, the preferred name falls back
    /// to _selectedCategory. When nothing matches, for example a category deactivated since it was
    /// chosen, both the combo and the field reset to ALL.
    /// </summary>
    private async Task LoadCategoryFilterAsync(string? selectName)
    {
        try
        {
            var cats = await QueryActiveCategoryNamesAsync();

            var items = new List<string> { CategoryAll };
            items.AddRange(cats);

            CategoryFilterCombo.ItemsSource = items;

            var preferred = NormalizeUpperOptional(selectName) ?? _selectedCategory;
            if (string.IsNullOrWhiteSpace(preferred))
                preferred = CategoryAll;

            foreach (var it in items)
            {
                if (string.Equals(it, preferred, StringComparison.OrdinalIgnoreCase))
                {
                    CategoryFilterCombo.SelectedItem = it;
                    _selectedCategory = it;
                    return;
                }
            }

            CategoryFilterCombo.SelectedItem = CategoryAll;
            _selectedCategory = CategoryAll;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.ToString(),
                "Category Filter Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reads the active category names, trims and upper-cases them, and drops blanks. The
    /// case-insensitive set merges names that differ only by case or outer spaces, such as "Drinks"
    /// and " DRINKS". The list is sorted again because the set does not keep the query's order.
    /// </summary>
    private static async Task<List<string>> QueryActiveCategoryNamesAsync()
    {
        var cs = ResolveConnectionString();
        var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options;

        await using var db = new RetailErpDbContext(options);
        var conn = db.Database.GetDbConnection();

        if (conn.State != ConnectionState.Open)
            await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT Name FROM ProductCategories WHERE IsActive = 1 ORDER BY Name ASC;";
        cmd.CommandType = CommandType.Text;

        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var name = r.GetString(0)?.Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(name))
                set.Add(name);
        }

        var list = new List<string>(set);
        list.Sort(StringComparer.OrdinalIgnoreCase);
        return list;
    }

    /// <summary>
    /// Trims and upper-cases with the invariant culture. Blank input gives null, so callers can
    /// treat it as "no value".
    /// </summary>
    private static string? NormalizeUpperOptional(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        return input.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Same normalisation as NormalizeUpperOptional, except that blank input gives an empty string
    /// instead of null.
    /// </summary>
    private static string NormalizeUpperRequired(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        return input.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Any value other than "0" after trimming, including blank or "2", displays as "1".
    /// </summary>
    private static string NormalizeClassDisplay(string raw)
    {
        var s = string.IsNullOrWhiteSpace(raw) ? "1" : raw.Trim();
        return s == "0" ? "0" : "1";
    }

    /// <summary>
    /// Resolves the permission evaluator from the application's root service provider and checks
    /// the current user session against it.
    /// </summary>
    private static bool CanDeleteProducts()
    {
        var evaluator = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<PermissionEvaluator>(App.Services);
        return evaluator.CanProductDeletion(CurrentUserSession.Current);
    }

    /// <summary>
    /// Grid item type, also used as the source for printing and for CreateUpdateProductDtoFromRow.
    /// The constructor sets every property from the query row.
    /// </summary>
    private sealed class ProductRow
    {
        public ProductRow(
            Guid id,
            Guid categoryId,
            int productClass,
            bool vatApplicable,
            decimal? costExVat,
            decimal? costInclVat,
            decimal? markupPercent,
            decimal? sellExVat,
            decimal? sellInclVat,
            bool sellPriceOverridden,
            string matchHint,
            string sku,
            string name,
            string? category,
            string? barcode,
            string? description,
            decimal unitPrice,
            bool isActive,
            DateTime createdUtc,
            bool trackSerialNumbers,
            bool trackSubSerialNumbers,
            decimal stockOnHand)
        {
            Id = id;
            CategoryId = categoryId;
            Class = productClass;
            VatApplicable = vatApplicable;
            CostExVat = costExVat;
            CostInclVat = costInclVat;
            MarkupPercent = markupPercent;
            SellExVat = sellExVat;
            SellInclVat = sellInclVat;
            SellPriceOverridden = sellPriceOverridden;
            MatchHint = matchHint;
            Sku = sku;
            Name = name;
            Category = category;
            Barcode = barcode;
            Description = description;
            UnitPrice = unitPrice;
            IsActive = isActive;
            CreatedUtc = createdUtc;
            TrackSerialNumbers = trackSerialNumbers;
            TrackSubSerialNumbers = trackSubSerialNumbers;
            StockOnHand = stockOnHand;
        }

        public string MatchHint { get; set; } = string.Empty;
        public string Sku { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public Guid Id { get; set; }
        public Guid CategoryId { get; set; }
        public int Class { get; set; }
        public bool VatApplicable { get; set; }
        /// <summary>
        /// Shows "Yes" for VAT-applicable products and an empty cell otherwise.
        /// </summary>
        public string VatDisplay => VatApplicable ? "Yes" : string.Empty;
        public decimal? CostExVat { get; set; }
        public decimal? CostInclVat { get; set; }
        public decimal? MarkupPercent { get; set; }
        public decimal? SellExVat { get; set; }
        public decimal? SellInclVat { get; set; }
        public bool SellPriceOverridden { get; set; }
        public bool TrackSerialNumbers { get; set; }
        public bool TrackSubSerialNumbers { get; set; }
        public string? Category { get; set; }
        public string? Barcode { get; set; }
        public string? Description { get; set; }
        public decimal UnitPrice { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedUtc { get; set; }
        public decimal StockOnHand { get; set; }
    }
}
