/*
 * Runs a stock-take session in a window. After a permission check, Generate loads active products
 * with Class 1, saves a draft adjustment header with one line per product, and shows those
 * products as editable rows. Counted quantities are typed into the grid, which shows a filtered
 * view of _allRows, while the totals are always computed over every row. Post re-reads current
 * stock, writes one stock movement per nonzero difference through the injected repository and unit
 * of work, then marks the draft header Posted in its own context and clears the session. Print and
 * Post refuse to run until Generate has filled _sessionHeaderId and _allRows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Inventory;
using RetailERP.Application.Security;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.Inventory;

public partial class StockTakeWindow : Window
{
    private readonly IInventoryRepository _inventoryRepository;
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Guid.Empty means no active session: Generate sets this field and a successful Post resets
    /// it, while Generate, Post, Close and the Post button's enabled state all branch on it.
    /// </summary>
    private Guid _sessionHeaderId = Guid.Empty;
    private string _sessionNumber = string.Empty;
    private DateTime _sessionDate = DateTime.Now;
    /// <summary>
    /// Holds every row of the session, unaffected by the filter, so totals, printing and posting
    /// always cover all products.
    /// </summary>
    private List<StockTakeLineRow> _allRows = new();
    /// <summary>
    /// Bound as the grid's ItemsSource and rebuilt by ApplyFilter from the same row objects, so an
    /// edit made in a filtered view also lands in _allRows.
    /// </summary>
    private readonly ObservableCollection<StockTakeLineRow> _visibleRows = new();

    public StockTakeWindow(IInventoryRepository inventoryRepository, IUnitOfWork unitOfWork)
    {
        _inventoryRepository = inventoryRepository ?? throw new ArgumentNullException(nameof(inventoryRepository));
        _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));

        InitializeComponent();

        // Closing is deferred to Loaded, so the window shuts right after it is shown, and the grid
        // binding below is skipped.
        if (!EnsurePermission())
        {
            Loaded += (_, _) => Close();
            return;
        }


        GridLines.ItemsSource = _visibleRows;
        UpdateTotals();
    }

    /// <summary>
    /// Resolves PermissionEvaluator from a fresh scope and checks "inventory.stock_take" for the
    /// current user. Any exception, such as a missing service or an absent session, counts as
    /// denied and shows the same warning.
    /// </summary>
    private bool EnsurePermission()
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var evaluator = scope.ServiceProvider.GetRequiredService<PermissionEvaluator>();
            var user = BackOffice.Security.CurrentUserSession.Current;
            if (evaluator.Can(user, "inventory.stock_take"))
            {
                return true;
            }
        }
        catch
        {
            // Ignore lookup issues – treat as unauthorised
        }

        MessageBox.Show("You do not have permission to access Stock Take.", "Stock Take", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private async void BtnGenerate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Discarding only replaces the in-memory session; nothing here deletes the earlier
            // header, which stays saved in Draft.
            if (_sessionHeaderId != Guid.Empty)
            {
                var proceed = MessageBox.Show(this,
                    "A stock take session is already active.\n\n" +
                    "Generating a new list will discard the current session. Continue?",
                    "Stock Take", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (proceed != MessageBoxResult.Yes) return;
            }

            // Disabled while the awaits run; the finally block re-enables it on every path,
            // including the early returns.
            BtnGenerate.IsEnabled = false;

            var connectionString = ResolveConnectionString();
            // Each click builds its own short-lived context from the active connection string
            // instead of using the injected services.
            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            await using var db = new RetailErpDbContext(options);

            // Products are only read, hence AsNoTracking, and the Sku ordering fixes the row order
            // that the Zip below relies on.
            var products = await db.Products
                .AsNoTracking()
                .Where(p => p.IsActive && p.Class == 1)
                .OrderBy(p => p.Sku)
                .ToListAsync()
                .ConfigureAwait(true);

            if (products.Count == 0)
            {
                MessageBox.Show(this, "No active products found. Add products before running a stock take.",
                    "Stock Take", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _sessionHeaderId = Guid.NewGuid();
            // Minute precision: a session started at 14:05 is numbered ST-<yyyyMMdd>-1405, so two
            // sessions started within the same minute get the same number.
            _sessionNumber = $"ST-{DateTime.Now:yyyyMMdd-HHmm}";
            _sessionDate = DateTime.Now;

            // AdjustmentDate is stored in UTC, while _sessionDate, which is shown and printed,
            // uses local time.
            var header = new StockAdjustmentHeaderEntity
            {
                Id = _sessionHeaderId,
                AdjustmentNumber = _sessionNumber,
                AdjustmentDate = DateTime.UtcNow,
                Reason = "Stock Take",
                Status = "Draft",
                CreatedUtc = DateTime.UtcNow
            };

            var lines = products.Select(p =>
            {
                // Takes the first of CostExVat, CostInclVat and UnitCost that TryGetDecimal can
                // read; with none, the cost is 0 and that product's VarianceValue stays 0.
                decimal unitCost = TryGetDecimal(p, "CostExVat")
                                  ?? TryGetDecimal(p, "CostInclVat")
                                  ?? TryGetDecimal(p, "UnitCost") ?? 0m;

                // Counted quantity starts equal to system quantity, so every variance is 0 until
                // the user edits a row.
                return new StockAdjustmentLineEntity
                {
                    Id = Guid.NewGuid(),
                    StockAdjustmentHeaderId = _sessionHeaderId,
                    ProductId = p.Id,
                    SystemQuantity = p.StockQuantity,
                    CountedQuantity = p.StockQuantity,
                    VarianceQuantity = 0,
                    UnitCost = unitCost,
                    VarianceValue = 0
                };
            }).ToList();

            header.Lines = lines;

            db.StockAdjustmentHeaders.Add(header);
            // The header and all its lines are saved in one call, so the draft exists in the
            // database before any counting starts.
            await db.SaveChangesAsync().ConfigureAwait(true);

            // Zip pairs products and lines by position, which is correct because lines were
            // projected one-for-one from products in the same order.
            _allRows = products.Zip(lines, (p, l) => new StockTakeLineRow
            {
                LineId = l.Id,
                ProductId = p.Id,
                Sku = p.Sku ?? string.Empty,
                ProductName = p.Name ?? string.Empty,
                SystemQty = p.StockQuantity,
                CountedQty = p.StockQuantity,
                UnitCost = l.UnitCost
            }).ToList();

            TxtSessionNumber.Text = _sessionNumber;
            TxtSessionDate.Text = _sessionDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            TxtStatus.Text = $"DRAFT — {_allRows.Count} products";
            TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(11, 35, 64));

            // Fills the grid while honouring any filter text already typed.
            ApplyFilter();
            UpdateTotals();

            BtnPrint.IsEnabled = true;
            BtnPost.IsEnabled = true;

            MessageBox.Show(this, $"Stock take list generated with {_allRows.Count} products.\n\n" +
                                  "Enter counted quantities in the Counted Qty column, then click Update Stock Counts.",
                "Stock Take", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Shows the full exception text, including the stack trace.
            MessageBox.Show(this, ex.ToString(), "Stock Take", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnGenerate.IsEnabled = true;
        }
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        if (_allRows.Count == 0)
        {
            MessageBox.Show(this, "Generate a stock take list first.", "Print", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Prints every row regardless of the filter, sorted by Sku, with the system quantity only.
        var printRows = _allRows
            .OrderBy(r => r.Sku)
            .Select(r => new StocktakePrinter.PrintRow(r.Sku, r.ProductName, r.SystemQty))
            .ToList();

        StocktakePrinter.PrintDirect(printRows, _sessionNumber, _sessionDate);
    }

    private async void BtnPost_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_sessionHeaderId == Guid.Empty || _allRows.Count == 0)
            {
                MessageBox.Show(this, "Generate a stock take list first.", "Stock Take", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Commit any in-flight cell edit.
            GridLines.CommitEdit(DataGridEditingUnit.Row, true);
            // Flushes a pending grid edit so the value still being typed reaches CountedQty before
            // differences are computed.
            GridLines.CommitEdit(DataGridEditingUnit.Cell, true);

            var connectionString = ResolveConnectionString();
            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            await using var db = new RetailErpDbContext(options);

            // Current stock is re-read rather than using SystemQty: with SystemQty 10, current
            // stock 8 and a count of 9, the posted difference is +1.
            var productIds = _allRows.Select(r => r.ProductId).Distinct().ToList();
            var productLookup = await db.Products
                .Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id)
                .ConfigureAwait(true);

            var posted = new List<(StockTakeLineRow Row, decimal Diff)>();
            foreach (var row in _allRows)
            {
                // Rows whose product has disappeared or whose Class is no longer 1 are skipped
                // without notice.
                if (!productLookup.TryGetValue(row.ProductId, out var product)) continue;
                if (product.Class != 1) continue;

                var diff = row.CountedQty - product.StockQuantity;
                if (diff == 0) continue;
                posted.Add((row, diff));
            }

            // With no differences the session can still be completed; the movement loop then adds
            // nothing.
            if (posted.Count == 0)
            {
                var noDiffConfirm = MessageBox.Show(this,
                    "Counted quantities already match current system stock.\n\nDo you still want to mark this stock take as complete?",
                    "Stock Take", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (noDiffConfirm != MessageBoxResult.Yes) return;
            }
            else
            {
                var preview = new System.Text.StringBuilder();
                preview.AppendLine($"The following {posted.Count} adjustment(s) will be posted:\n");
                // At most ten rows are listed: with 14 adjustments, ten are shown followed by "...
                // and 4 more."
                foreach (var (row, diff) in posted.Take(10))
                {
                    preview.AppendLine($"  {row.Sku} — {row.ProductName}");
                    preview.AppendLine($"    Counted: {row.CountedQtyText}  Current system: {productLookup[row.ProductId].StockQuantity.ToString("0.####", CultureInfo.InvariantCulture)}  " +
                                       $"Adjustment: {(diff > 0 ? "+" : "")}{diff.ToString("0.####", CultureInfo.InvariantCulture)}");
                }
                if (posted.Count > 10)
                    preview.AppendLine($"  ... and {posted.Count - 10} more.");
                preview.AppendLine("\nPost these adjustments?");

                var confirm = MessageBox.Show(this, preview.ToString(),
                    "Confirm Stock Take Update", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;
            }

            BtnPost.IsEnabled = false;
            BtnGenerate.IsEnabled = false;

            var userName = BackOffice.Security.CurrentUserSession.Current.UserName;
            // One movement per difference, carrying the signed diff, so a positive value adds
            // stock and a negative one removes it, with the session number as its reference.
            foreach (var (row, diff) in posted)
            {
                var movement = new StockMovementDto(
                    Guid.NewGuid(),
                    row.ProductId,
                    diff,
                    DateTime.UtcNow,
                    "Stock Take",
                    _sessionNumber)
                {
                    CreatedBy = userName
                };

                await _inventoryRepository.AddStockMovementAsync(movement).ConfigureAwait(true);
            }

            // Movements are committed through the unit of work before the header update below,
            // which goes through the separate db context and its own save.
            await _unitOfWork.SaveChangesAsync().ConfigureAwait(true);

            // Loaded with tracking and its lines so the status and line changes are written by the
            // SaveChangesAsync that follows.
            var header = await db.StockAdjustmentHeaders
                .Include(h => h.Lines)
                .FirstOrDefaultAsync(h => h.Id == _sessionHeaderId)
                .ConfigureAwait(true);

            // If the header is not found, the movements above stay saved and only the header
            // update is skipped.
            if (header is not null)
            {
                header.Status = "Posted";
                header.PostedUtc = DateTime.UtcNow;
                foreach (var line in header.Lines)
                {
                    // Lines are matched to rows by LineId. Variance stored here is measured
                    // against the generation-time SystemQty, whereas the movements used current
                    // stock.
                    var source = _allRows.FirstOrDefault(r => r.LineId == line.Id);
                    if (source is null) continue;
                    line.CountedQuantity = source.CountedQty;
                    line.VarianceQuantity = source.Variance;
                    line.VarianceValue = source.VarianceValue;
                }
                await db.SaveChangesAsync().ConfigureAwait(true);
            }

            TxtStatus.Text = "POSTED";
            TxtStatus.Foreground = new SolidColorBrush(Colors.DarkGreen);
            BtnPost.IsEnabled = false;
            BtnPrint.IsEnabled = false;

            MessageBox.Show(this,
                $"Stock take posted successfully.\n\n{posted.Count} adjustment(s) applied.\nSession: {_sessionNumber}",
                "Stock Take Complete", MessageBoxButton.OK, MessageBoxImage.Information);

            // Session state is cleared only after a successful post; on failure the rows stay so
            // posting can be retried.
            _sessionHeaderId = Guid.Empty;
            _allRows.Clear();
            _visibleRows.Clear();
            TxtSessionNumber.Text = string.Empty;
            TxtSessionDate.Text = string.Empty;
            TxtStatus.Text = "Completed — generate a new session to run another stock take.";
            TxtStatus.Foreground = new SolidColorBrush(Colors.DarkGreen);
            UpdateTotals();
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException shows only its message, as a warning; any other exception
            // shows the full text.
            MessageBox.Show(this, ex.Message, "Stock Take Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Stock Take", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnGenerate.IsEnabled = true;
            // Leaves Post enabled only while a session still exists, so after a failed post it
            // stays available.
            BtnPost.IsEnabled = _sessionHeaderId != Guid.Empty;
        }
    }

    private void GridLines_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction == DataGridEditAction.Commit)
        {
            // CellEditEnding fires before the edited value is written to the row, so the totals
            // are refreshed later through the dispatcher.
            Dispatcher.InvokeAsync(UpdateTotals);
        }
    }

    private void TxtFilter_TextChanged(object? sender, TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    /// <summary>
    /// Case-insensitive substring match on Sku or name, so "abc" matches "XABC1"; blank or
    /// whitespace text shows every row. The null checks let this run before those named controls
    /// exist.
    /// </summary>
    private void ApplyFilter()
    {
        var term = (TxtFilter?.Text ?? string.Empty).Trim();
        _visibleRows.Clear();

        IEnumerable<StockTakeLineRow> source = _allRows;
        if (!string.IsNullOrWhiteSpace(term))
        {
            source = _allRows.Where(r =>
                r.Sku.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                r.ProductName.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        foreach (var row in source)
        {
            _visibleRows.Add(row);
        }

        if (TxtRowCount is not null)
        {
            TxtRowCount.Text = $"{_visibleRows.Count} of {_allRows.Count} products";
        }
    }

    /// <summary>
    /// Sums over _allRows, not the filtered view. Variances +2 at cost 3 and −5 at cost 1 give a
    /// quantity of −3, shown in red, and a value of +1.00.
    /// </summary>
    private void UpdateTotals()
    {
        if (TxtTotalVarianceQty is null || TxtTotalVarianceValue is null)
        {
            return;
        }

        var totalQty = _allRows.Sum(r => r.Variance);
        var totalValue = _allRows.Sum(r => r.VarianceValue);

        TxtTotalVarianceQty.Text = (totalQty >= 0 ? "+" : "") + totalQty.ToString("0.####", CultureInfo.InvariantCulture);
        // A zero total gets the "+" sign, giving "+0" and "+0.00".
        TxtTotalVarianceValue.Text = (totalValue >= 0 ? "+" : "") + totalValue.ToString("0.00", CultureInfo.InvariantCulture);

        TxtTotalVarianceQty.Foreground = totalQty < 0 ? new SolidColorBrush(Colors.DarkRed) : new SolidColorBrush(Color.FromRgb(11, 35, 64));
        TxtTotalVarianceValue.Foreground = totalValue < 0 ? new SolidColorBrush(Colors.DarkRed) : new SolidColorBrush(Color.FromRgb(11, 35, 64));
    }

    /// <summary>
    /// Looks up a public instance property by name, ignoring case. A decimal is returned as is;
    /// other values are formatted and parsed with the invariant culture, so a double 12.5 becomes
    /// 12.5m. A missing, unreadable, null or unparsable value, or any exception, gives null.
    /// </summary>
    private static decimal? TryGetDecimal(object target, string propertyName)
    {
        try
        {
            var prop = target.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            if (prop is null || !prop.CanRead) return null;
            var raw = prop.GetValue(target);
            if (raw is decimal d) return d;
            if (raw is null) return null;
            return decimal.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static string ResolveConnectionString()
    {
        // Resolved again on each call, relative to the application's base directory.
        return CompanyDatabaseConnection.ResolveActiveConnectionString(AppContext.BaseDirectory);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // A warning is shown only while an unposted session is active.
        if (_sessionHeaderId != Guid.Empty)
        {
            var warn = MessageBox.Show(this,
                "A stock take session is still active and has not been posted.\n\nClose anyway?",
                "Stock Take", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (warn != MessageBoxResult.Yes) return;
        }

        Close();
    }

    /// <summary>
    /// One grid row: a snapshot of a product and its draft line, where only CountedQty is expected
    /// to change after generation, and the derived Variance values follow it.
    /// </summary>
    public sealed class StockTakeLineRow
    {
        public Guid LineId { get; set; }
        public Guid ProductId { get; set; }
        public string Sku { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public decimal SystemQty { get; set; }
        public decimal CountedQty { get; set; }
        public decimal UnitCost { get; set; }

        public string SystemQtyText => SystemQty.ToString("0.####", CultureInfo.InvariantCulture);
        public string CountedQtyText
        {
            get => CountedQty.ToString("0.####", CultureInfo.InvariantCulture);
            // Blank input sets the count to 0, while unparsable input leaves the previous value
            // unchanged. Parsing uses the invariant culture, so the decimal separator must be '.'.
            set
            {
                if (string.IsNullOrWhiteSpace(value)) { CountedQty = 0; return; }
                if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
                {
                    CountedQty = parsed;
                }
            }
        }
        /// <summary>
        /// Counted minus system: a system quantity of 10 and a count of 7 give −3, and at a unit
        /// cost of 2.50 VarianceValue is −7.50.
        /// </summary>
        public decimal Variance => CountedQty - SystemQty;
        /// <summary>
        /// A zero variance is shown as a dash rather than as 0.
        /// </summary>
        public string VarianceText => Variance == 0 ? "—" :
            (Variance > 0 ? "+" : "") + Variance.ToString("0.####", CultureInfo.InvariantCulture);
        public string UnitCostText => UnitCost.ToString("0.00", CultureInfo.InvariantCulture);
        public decimal VarianceValue => Variance * UnitCost;
        public string VarianceValueText => VarianceValue == 0 ? "—" :
            (VarianceValue > 0 ? "+" : "") + VarianceValue.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
