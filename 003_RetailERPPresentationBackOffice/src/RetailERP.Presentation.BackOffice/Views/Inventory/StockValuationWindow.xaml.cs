/*
 * A WPF window that loads the stock valuation report through the GetStockValuationReport use case,
 * filters it by free text, shows a row count and a value total, and prints it. The constructor
 * wires the event handlers and shows an empty "loading" state. On Loaded, access is granted if the
 * user holds any one of five inventory permissions; otherwise a warning is shown and the window
 * closes before any load. The full result is kept in _allRows, and ApplyFilter rebuilds the grid
 * source, count, total and status from it after each load and each search edit. Printing takes
 * whatever the grid currently shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Inventory;
using RetailERP.Presentation.BackOffice.Security;

namespace RetailERP.Presentation.BackOffice.Views.Inventory;

public partial class StockValuationWindow : Window
{
    private readonly GetStockValuationReport _useCase;
    /// <summary>
    /// This holds the unfiltered rows. After ApplyFilter, the grid is bound to a separate filtered
    /// list, not to this one.
    /// </summary>
    private List<StockValuationRow> _allRows = new();

    public StockValuationWindow(GetStockValuationReport useCase)
    {
        InitializeComponent();
        _useCase = useCase ?? throw new ArgumentNullException(nameof(useCase));

        BtnClose.Click += BtnClose_Click;
        BtnRefresh.Click += BtnRefresh_Click;
        BtnPrint.Click += BtnPrint_Click;
        TxtSearch.TextChanged += TxtSearch_TextChanged;
        Loaded += StockValuationWindow_Loaded;

        LoadFoundationState();
    }

    private async void StockValuationWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        if (!EnsureStockValuationPermission())
        {
            Close();
            return;
        }

        await LoadValuationAsync().ConfigureAwait(true);
    }

    private bool EnsureStockValuationPermission()
    {
        var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
        var userContext = ResolveCurrentUserContext();
        // Holding any one of these five inventory permissions is enough to open the report.
        if (evaluator.Can(userContext, "inventory.stock_movement_view") ||
            evaluator.Can(userContext, "inventory.grv_all") ||
            evaluator.Can(userContext, "inventory.stock_transfer") ||
            evaluator.Can(userContext, "inventory.stock_adjustment") ||
            evaluator.Can(userContext, "inventory.stock_take"))
        {
            return true;
        }

        MessageBox.Show(
            this,
            "You do not have permission to access Stock Valuation.",
            "Stock Valuation",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    private static UserContext? ResolveCurrentUserContext()
    {
        try
        {
            // Any exception while reading the session becomes a null user context, which is then
            // passed to the evaluator.
            return CurrentUserSession.Current;
        }
        catch
        {
            return null;
        }
    }

    private void LoadFoundationState()
    {
        _allRows = new List<StockValuationRow>();
        ValuationGrid.ItemsSource = _allRows;
        TxtRowCount.Text = "0";
        TxtTotalValue.Text = "0.00";
        TxtStatus.Text = "Loading stock valuation...";
        // Print stays disabled until a load returns at least one row.
        BtnPrint.IsEnabled = false;
    }

    private async void BtnRefresh_Click(object? sender, RoutedEventArgs e)
    {
        // A refresh re-checks permission but keeps the window open when it is denied.
        if (!EnsureStockValuationPermission())
        {
            return;
        }

        await LoadValuationAsync().ConfigureAwait(true);
    }

    private void BtnClose_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void TxtSearch_TextChanged(object? sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void BtnPrint_Click(object? sender, RoutedEventArgs e)
    {
        // This guard checks the full loaded list, not the filtered grid contents.
        if (_allRows.Count == 0)
        {
            MessageBox.Show(
                this,
                "No data to print. Load the valuation report first.",
                "Print",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The rows printed are the filtered grid contents. The code falls back to the full list
        // only when ItemsSource is not a sequence of valuation rows.
        var rows = (ValuationGrid.ItemsSource as IEnumerable<StockValuationRow>)?.ToList() ?? _allRows;
        StockValuationPrinter.PrintDirect(
            rows.Select(r => new StockValuationPrinter.PrintRow(
                r.Sku,
                r.ProductName,
                r.StockOnHand,
                r.UnitCost,
                r.TotalValue,
                string.Empty,
                null)).ToList(),
            asOfDate: null);
    }

    private async Task LoadValuationAsync()
    {
        try
        {
            // Disabling Refresh during the await stops a second load from starting while one is
            // still running.
            BtnRefresh.IsEnabled = false;
            BtnPrint.IsEnabled = false;
            TxtSearch.IsEnabled = false;
            TxtStatus.Text = "Loading stock valuation...";

            var result = await _useCase.ExecuteAsync().ConfigureAwait(true);

            // The text copies use invariant two-decimal formatting, so a search for "12.5" matches
            // a stock on hand of 12.50.
            _allRows = result.Rows.Select(r => new StockValuationRow
            {
                ProductId = r.ProductId,
                Sku = r.Sku,
                ProductName = r.ProductName,
                StockOnHand = r.StockOnHand,
                UnitCost = r.UnitCost,
                TotalValue = r.TotalValue,
                StockOnHandText = r.StockOnHand.ToString("0.00", CultureInfo.InvariantCulture),
                UnitCostText = r.UnitCost.ToString("0.00", CultureInfo.InvariantCulture),
                TotalValueText = r.TotalValue.ToString("0.00", CultureInfo.InvariantCulture)
            }).ToList();

            ApplyFilter();
            // Print is enabled only here, and is not re-enabled in finally, so it stays disabled
            // after a failed load.
            BtnPrint.IsEnabled = _allRows.Count > 0;
        }
        catch (Exception ex)
        {
            // A failed load clears the data and totals and shows the exception message in a
            // message box.
            _allRows = new List<StockValuationRow>();
            ValuationGrid.ItemsSource = _allRows;
            TxtRowCount.Text = "0";
            TxtTotalValue.Text = "0.00";
            TxtStatus.Text = "Load failed.";

            MessageBox.Show(
                ex.Message,
                "Stock Valuation",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Refresh and search are re-enabled whether the load succeeded or failed.
            BtnRefresh.IsEnabled = true;
            TxtSearch.IsEnabled = true;
        }
    }

    private void ApplyFilter()
    {
        var term = (TxtSearch.Text ?? string.Empty).Trim();
        IEnumerable<StockValuationRow> filtered = _allRows;

        if (!string.IsNullOrWhiteSpace(term))
        {
            filtered = filtered.Where(x =>
                Contains(x.Sku, term) ||
                Contains(x.ProductName, term) ||
                Contains(x.StockOnHandText, term) ||
                Contains(x.UnitCostText, term) ||
                Contains(x.TotalValueText, term));
        }

        var filteredList = filtered.ToList();
        ValuationGrid.ItemsSource = filteredList;
        TxtRowCount.Text = filteredList.Count.ToString(CultureInfo.InvariantCulture);
        // The total sums the decimal values of the filtered rows, not their text, so rows worth
        // 10.00 and 2.50 display "12.50".
        TxtTotalValue.Text = filteredList.Sum(x => x.TotalValue).ToString("0.00", CultureInfo.InvariantCulture);
        TxtStatus.Text = string.IsNullOrWhiteSpace(term)
            ? $"Loaded {_allRows.Count} valuation record(s)."
            : $"Showing {filteredList.Count} of {_allRows.Count} valuation record(s) for search '{term}'.";
    }

    /// <summary>
    /// The match is a case-insensitive substring test, and a null or blank field never matches.
    /// </summary>
    private static bool Contains(string? source, string term)
    {
        return !string.IsNullOrWhiteSpace(source) &&
               source.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// This is a grid-bound view row. The Text properties hold preformatted copies of the decimals
    /// so the search can match the digits as they are displayed.
    /// </summary>
    private sealed class StockValuationRow
    {
        public Guid ProductId { get; set; }
        public string Sku { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public decimal StockOnHand { get; set; }
        public decimal UnitCost { get; set; }
        public decimal TotalValue { get; set; }

        public string StockOnHandText { get; set; } = "0.00";
        public string UnitCostText { get; set; } = "0.00";
        public string TotalValueText { get; set; } = "0.00";
    }
}
