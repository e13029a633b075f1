/*
 * Lists stock movement records from a report query in a grid and filters them on the client by
 * movement type, date and free-text search. When the window loads, and on each Refresh, the user
 * must pass the "inventory.stock_movement_view" permission before LoadMovementsAsync runs the
 * query. A load copies the rows into _allRows and then calls ApplyFilter. Each filter change
 * reruns ApplyFilter over _allRows, which rebinds the grid to a new list and recomputes the row
 * count, the quantity total and the status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Security;
using RetailERP.Infrastructure.Queries;

namespace RetailERP.Presentation.BackOffice.Views.Inventory;

public partial class StockMovementsView : Window
{
    private readonly GetStockMovementReportQuery _query;
    /// <summary>
    /// Holds the full unfiltered rows from the last load. It is replaced rather than changed in
    /// place, so ApplyFilter always starts from the complete set.
    /// </summary>
    private List<StockMovementRow> _allRows = new();

    public StockMovementsView(GetStockMovementReportQuery query)
    {
        InitializeComponent();
        _query = query ?? throw new ArgumentNullException(nameof(query));

        // The permission check runs when the window loads, and a denied user has the window closed
        // at once.
        Loaded += StockMovementsView_Loaded;

        BtnClose.Click += BtnClose_Click;
        BtnRefresh.Click += BtnRefresh_Click;
        TxtSearch.TextChanged += TxtSearch_TextChanged;
        CmbMovementType.SelectionChanged += CmbMovementType_SelectionChanged;
        DpMovementDate.SelectedDateChanged += DpMovementDate_SelectedDateChanged;

        // The handlers are attached first, so setting SelectedIndex to 0 here fires
        // SelectionChanged and runs ApplyFilter over the empty list. LoadFoundationState then
        // overwrites that status with the loading message.
        LoadFoundationState();
    }

    /// <summary>
    /// Any failure of the query is caught inside LoadMovementsAsync, so this async void handler
    /// does not let it escape.
    /// </summary>
    private async void StockMovementsView_Loaded(object sender, RoutedEventArgs e)
    {
        if (!EnsureStockMovementsPermission())
        {
            Close();
            return;
        }

        await LoadMovementsAsync();
    }

    private bool EnsureStockMovementsPermission()
    {
        var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
        // May be null when reading the session throws, and null is then passed to the evaluator.
        var user = ResolveCurrentUserContext();

        if (evaluator.Can(user, "inventory.stock_movement_view"))
            return true;

        MessageBox.Show(
            this,
            "You do not have permission to access Stock Movements.",
            "Stock Movements",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);

        return false;
    }

    /// <summary>
    /// Any exception from reading the current session is swallowed and reported as no user.
    /// </summary>
    private static UserContext? ResolveCurrentUserContext()
    {
        try
        {
            return RetailERP.Presentation.BackOffice.Security.CurrentUserSession.Current;
        }
        catch
        {
            return null;
        }
    }

    private void LoadFoundationState()
    {
        CmbMovementType.ItemsSource = new List<string>
        {
            "All",
            "GRV",
            "Sale",
            "Adjust",
            "Return",
            "Increase",
            "Decrease",
            "Opening",
            "NoChange"
        };

        CmbMovementType.SelectedIndex = 0;
        DpMovementDate.SelectedDate = null;

        _allRows = new List<StockMovementRow>();
        MovementsGrid.ItemsSource = _allRows;

        TxtRowCount.Text = "0";
        TxtTotalQuantity.Text = "0.00";
        TxtStatus.Text = "Loading stock movements...";
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        // Permission is checked again on every refresh. A denied refresh shows the warning and
        // leaves the rows already loaded in place.
        if (!EnsureStockMovementsPermission())
            return;

        await LoadMovementsAsync();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void CmbMovementType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void DpMovementDate_SelectedDateChanged(object? sender, SelectionChangedEventArgs e)
    {
        ApplyFilter();
    }

    private async Task LoadMovementsAsync()
    {
        try
        {
            // The inputs are disabled during the await, so no filter change can run ApplyFilter
            // mid-load and no second refresh can start.
            BtnRefresh.IsEnabled = false;
            TxtSearch.IsEnabled = false;
            CmbMovementType.IsEnabled = false;
            DpMovementDate.IsEnabled = false;

            TxtStatus.Text = "Loading stock movements...";

            // ConfigureAwait(true) resumes on the UI thread, which the control updates below need.
            var result = await _query.ExecuteAsync().ConfigureAwait(true);

            _allRows = result.Rows
                .Select(r => new StockMovementRow
                {
                    MovementDate = r.MovementDate,
                    MovementDateText = r.MovementDateText,
                    MovementType = r.MovementType,
                    Sku = r.Sku,
                    ProductName = r.ProductName,
                    QuantityText = r.QuantityText,
                    UnitCostText = r.UnitCostText,
                    TotalCostText = r.TotalCostText,
                    Reference = r.Reference,
                    Notes = r.Notes
                })
                .ToList();

            ApplyFilter();
        }
        catch (Exception ex)
        {
            // Clears the data and rebinds the grid directly, without ApplyFilter, so the status
            // reads "Load failed." instead of a count.
            _allRows = new List<StockMovementRow>();
            MovementsGrid.ItemsSource = _allRows;
            TxtRowCount.Text = "0";
            TxtTotalQuantity.Text = "0.00";
            TxtStatus.Text = "Load failed.";

            MessageBox.Show(
                ex.Message,
                "Stock Movements",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Re-enables the inputs after both success and failure.
            BtnRefresh.IsEnabled = true;
            TxtSearch.IsEnabled = true;
            CmbMovementType.IsEnabled = true;
            DpMovementDate.IsEnabled = true;
        }
    }

    private void ApplyFilter()
    {
        var term = (TxtSearch.Text ?? string.Empty).Trim();
        // Falls back to "All" when nothing is selected, so no type filter applies.
        var selectedType = (CmbMovementType.SelectedItem as string ?? "All").Trim();
        var selectedDate = DpMovementDate.SelectedDate;

        IEnumerable<StockMovementRow> filtered = _allRows;

        // The type must match exactly, ignoring case, so a row typed "sale" matches "Sale".
        if (!string.Equals(selectedType, "All", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered.Where(x =>
                string.Equals(x.MovementType, selectedType, StringComparison.OrdinalIgnoreCase));
        }

        if (selectedDate.HasValue)
        {
            // Compares calendar days only, so a movement at any time of the selected day matches.
            var dateOnly = selectedDate.Value.Date;
            filtered = filtered.Where(x => x.MovementDate.Date == dateOnly);
        }

        // A row is kept if any of its text fields contains the term, ignoring case. For example,
        // "12" matches a SKU containing 12 or a quantity of "12.00". All active filters must hold
        // together.
        if (!string.IsNullOrWhiteSpace(term))
        {
            filtered = filtered.Where(x =>
                Contains(x.MovementDateText, term) ||
                Contains(x.MovementType, term) ||
                Contains(x.Sku, term) ||
                Contains(x.ProductName, term) ||
                Contains(x.QuantityText, term) ||
                Contains(x.UnitCostText, term) ||
                Contains(x.TotalCostText, term) ||
                Contains(x.Reference, term) ||
                Contains(x.Notes, term));
        }

        // Building the list once lets the grid, the count and the total share one snapshot and
        // runs the filters a single time.
        var filteredRows = filtered.ToList();
        MovementsGrid.ItemsSource = filteredRows;

        TxtRowCount.Text = filteredRows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Totals the shown quantities, with blank or unparseable text counting as zero. For
        // example, "5.00" and "-2.00" give "3.00".
        var totalQty = filteredRows.Sum(x => ParseDecimal(x.QuantityText));
        TxtTotalQuantity.Text = totalQty.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

        var hasSearch = !string.IsNullOrWhiteSpace(term);
        var hasType = !string.Equals(selectedType, "All", StringComparison.OrdinalIgnoreCase);
        var hasDate = selectedDate.HasValue;

        if (!hasSearch && !hasType && !hasDate)
        {
            TxtStatus.Text = $"Loaded {_allRows.Count} movement record(s).";
            return;
        }

        // The status names each active filter, for example "Showing 3 of 40 movement record(s) for
        // type 'GRV' and search 'milk'."
        var filters = new List<string>();
        if (hasType) filters.Add($"type '{selectedType}'");
        if (hasDate) filters.Add($"date {selectedDate:yyyy-MM-dd}");
        if (hasSearch) filters.Add($"search '{term}'");

        TxtStatus.Text = $"Showing {filteredRows.Count} of {_allRows.Count} movement record(s) for {string.Join(" and ", filters)}.";
    }

    /// <summary>
    /// A blank field never matches. Callers pass only a non-blank term.
    /// </summary>
    private static bool Contains(string? source, string term)
    {
        return !string.IsNullOrWhiteSpace(source) &&
               source.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static decimal ParseDecimal(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0m;

        // NumberStyles.Any with the invariant culture accepts group separators and parentheses, so
        // "1,234.50" gives 1234.50 and "(5.00)" gives -5.00.
        return decimal.TryParse(
            value,
            System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsed)
            ? parsed
            : 0m;
    }

    /// <summary>
    /// One grid row. The display texts come as given by the query, and MovementDate keeps the
    /// DateTime for the date filter.
    /// </summary>
    private sealed class StockMovementRow
    {
        public DateTime MovementDate { get; set; }
        public string MovementDateText { get; set; } = string.Empty;
        public string MovementType { get; set; } = string.Empty;
        public string Sku { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string QuantityText { get; set; } = "0.00";
        public string UnitCostText { get; set; } = "0.00";
        public string TotalCostText { get; set; } = "0.00";
        public string Reference { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
    }
}
