/*
 * A WPF back-office window that lists recent GRV documents and lets a permitted user print or
 * amend one. Loading reads up to 300 headers with their lines, looks up supplier names, and keeps
 * the display rows in _allRows. The search box filters those rows in memory without querying
 * again. Amending reverses stock for each line, reverses journals through CancelGrvWindow helpers,
 * deletes the header, writes an audit entry, opens the receive dialog pre-filled with the captured
 * data, and reloads the list. Each operation creates and disposes its own RetailErpDbContext from
 * the resolved connection string.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.UseCases.Inventory;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Entities.Purchasing;
using RetailERP.Presentation.BackOffice.Printing;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

public partial class AmendGrvWindow : Window
{
    /// <summary>
    /// Read-only display row built in LoadAsync; the amend confirmation message reads its formatted
    /// fields directly.
    /// </summary>
    private sealed class GrvRow
    {
        public Guid   Id           { get; init; }
        public string GrvNumber    { get; init; } = string.Empty;
        public string DateText     { get; init; } = string.Empty;
        public string SupplierName { get; init; } = string.Empty;
        public string? Reference  { get; init; }
        public int    LineCount    { get; init; }
        public decimal Total       { get; init; }
        /// <summary>
        /// Always two decimals with a dot separator whatever the user's culture, e.g. 12.5 becomes
        /// "12.50".
        /// </summary>
        public string TotalText => Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    private readonly AddStockMovement _addStockMovement;
    /// <summary>
    /// Unfiltered result of the last load; ApplyFilter always filters from this list, so an empty
    /// list before loading shows zero rows.
    /// </summary>
    private List<GrvRow> _allRows = [];

    public AmendGrvWindow(AddStockMovement addStockMovement)
    {
        // The stock movement use case is required because amending cannot reverse stock without
        // it.
        _addStockMovement = addStockMovement ?? throw new ArgumentNullException(nameof(addStockMovement));
        InitializeComponent();
        // On denial, closing is deferred to Loaded so the window shuts as soon as it appears; the
        // early return skips all handler wiring, including the automatic load.
        if (!EnsureGrvPermission())
        {
            Loaded += (_, _) => Close();
            return;
        }

        // Default lower bound of three months back, which LoadAsync treats as a UTC date.
        DpFrom.SelectedDate = DateTime.Today.AddMonths(-3);

        TxtSearch.TextChanged            += TxtSearch_TextChanged;
        // Async lambdas are safe here because LoadAsync, AmendSelectedAsync and PrintSelectedAsync
        // catch their own exceptions and show them in a message box.
        BtnLoad.Click                    += async (_, _) => await LoadAsync();
        BtnAmend.Click                   += async (_, _) => await AmendSelectedAsync();
        BtnClose.Click                   += (_, _) => Close();
        BtnPrint.Click                   += async (_, _) => await PrintSelectedAsync();
        Grid.MouseDoubleClick            += async (_, _) => await AmendSelectedAsync();
        // Print is only possible with a row selected; PrintSelectedAsync restores this same rule
        // in its finally block.
        Grid.SelectionChanged            += (_, _) => BtnPrint.IsEnabled = Grid.SelectedItem is GrvRow;
        Loaded                           += async (_, _) => await LoadAsync();
    }

    // ── Permission ────────────────────────────────────────────────────────────

    private bool EnsureGrvPermission()
    {
        // Any exception while resolving the evaluator or checking the permission is swallowed and
        // counts as denial, so the user still sees the warning.
        try
        {
            using var scope = App.Services.CreateScope();
            var evaluator = scope.ServiceProvider.GetRequiredService<RetailERP.Application.Security.PermissionEvaluator>();
            var currentUser = CurrentUserSession.Current;
            if (evaluator.Can(currentUser, "inventory.grv_all")) return true;
        }
        catch { }
        MessageBox.Show("You do not have permission to amend GRV documents.", "Amend GRV", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    // ── Data ─────────────────────────────────────────────────────────────────

    private async Task LoadAsync()
    {
        // Disabled while a load runs so repeated clicks cannot start overlapping loads; the
        // finally block re-enables it even on error.
        BtnLoad.IsEnabled = false;
        try
        {
            // The picked calendar day is labelled UTC without converting it, so it becomes
            // midnight of that day in UTC; no date means no lower bound on CreatedAt.
            DateTime? fromUtc = DpFrom.SelectedDate is { } d
                ? DateTime.SpecifyKind(d.Date, DateTimeKind.Utc)
                : null;

            var conn = ResolveConnectionString();
            var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(conn).Options;
            await using var db = new RetailErpDbContext(options);

            var q = db.GrvHeaders
                .AsNoTracking()
                .Include(h => h.Lines)
                .AsQueryable();

            if (fromUtc.HasValue)
                q = q.Where(h => h.CreatedAt >= fromUtc.Value);

            // Newest first by CreatedAt, capped at 300. ConfigureAwait(true) keeps the
            // continuation on the UI thread, which ApplyFilter needs because it sets control
            // properties.
            var headers = await q.OrderByDescending(h => h.CreatedAt).Take(300).ToListAsync().ConfigureAwait(true);

            // Resolve supplier names
            var supplierIds = headers.Select(h => h.SupplierId).Distinct().ToList();
            var suppliers = await db.Suppliers
                .AsNoTracking()
                .Where(s => supplierIds.Contains(s.Id))
                .ToListAsync().ConfigureAwait(true);
            // A supplier with a null DisplayName shows its Id. Suppliers not returned at all fall
            // back to the Id in the row mapping below.
            var supplierLookup = suppliers.ToDictionary(s => s.Id, s => s.DisplayName ?? s.Id.ToString());

            // Total is the sum of CostInclVat × Quantity over the lines, e.g. 2 × 10.00 plus 1 ×
            // 5.50 gives 25.50. The date is converted to local time before formatting.
            _allRows = headers.Select(h => new GrvRow
            {
                Id           = h.Id,
                GrvNumber    = h.GrvNumber ?? string.Empty,
                DateText     = h.Date.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                SupplierName = supplierLookup.TryGetValue(h.SupplierId, out var sn) ? sn : h.SupplierId.ToString(),
                Reference    = h.Reference,
                LineCount    = h.Lines.Count,
                Total        = h.Lines.Sum(l => l.CostInclVat * l.Quantity)
            }).ToList();

            ApplyFilter();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Amend GRV — Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnLoad.IsEnabled = true;
        }
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        // A blank or whitespace-only term shows every loaded row.
        var term = (TxtSearch?.Text ?? string.Empty).Trim();
        // Case-insensitive substring match on number, supplier or reference, e.g. "abc" matches
        // "XABC-01". A null reference is treated as empty.
        var filtered = string.IsNullOrWhiteSpace(term)
            ? _allRows
            : _allRows.Where(r =>
                r.GrvNumber.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                r.SupplierName.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0 ||
                (r.Reference ?? string.Empty).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0
            ).ToList();

        Grid.ItemsSource   = filtered;
        // The count shown is for the filtered rows, not the full loaded set.
        TxtRowCount.Text   = $" {filtered.Count} GRV(s)";
    }

    // ── Print ─────────────────────────────────────────────────────────────────

    private async Task PrintSelectedAsync()
    {
        // With nothing selected this returns silently, unlike AmendSelectedAsync, which warns the
        // user.
        if (Grid.SelectedItem is not GrvRow row) return;
        try
        {
            BtnPrint.IsEnabled = false;

            var conn = ResolveConnectionString();
            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(conn).Options;
            await using var db = new RetailErpDbContext(options);

            // Reloaded by Id rather than printed from the grid row, so the printed lines reflect
            // the database now. The header can be missing if it was deleted after the list loaded.
            var header = await db.GrvHeaders
                .AsNoTracking()
                .Include(h => h.Lines)
                .FirstOrDefaultAsync(h => h.Id == row.Id)
                .ConfigureAwait(true);

            if (header is null)
            {
                MessageBox.Show(this, "GRV not found.", "Print GRV", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Resolve product SKU / name from a single batch query
            var productIds = header.Lines.Select(l => l.ProductId).Distinct().ToList();
            var products   = await db.Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .ToListAsync().ConfigureAwait(true);
            var productLookup = products.ToDictionary(p => p.Id, p => (Sku: p.Sku ?? string.Empty, Name: p.Name ?? string.Empty));

            // The supplier name comes from the grid row, which is already resolved; the date uses
            // a different format from the grid's.
            var grvHeader = new GrvPrinter.GrvPrintHeader(
                GrvNumber:    header.GrvNumber ?? string.Empty,
                Date:         header.Date.ToLocalTime().ToString("dd MMM yyyy"),
                SupplierName: row.SupplierName,
                Reference:    header.Reference);

            var lines = header.Lines.Select(l =>
            {
                var product = productLookup.TryGetValue(l.ProductId, out var p)
                    ? p
                    : (Sku: l.ProductId.ToString()[..8], Name: string.Empty);
                return new GrvPrinter.GrvPrintLine(
                    Sku:        product.Sku,
                    ProductName: product.Name,
                    Quantity:   l.Quantity,
                    CostExVat:  l.CostExVat,
                    CostInclVat: l.CostInclVat,
                    VatAmount:  l.VatAmount);
            }).ToList();

            GrvPrinter.PrintDirect(grvHeader, lines);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Print GRV Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Re-checks the selection instead of simply re-enabling, keeping the same rule as the
            // SelectionChanged handler.
            BtnPrint.IsEnabled = Grid.SelectedItem is GrvRow;
        }
    }

    // ── Amend ─────────────────────────────────────────────────────────────────

    private async Task AmendSelectedAsync()
    {
        try
        {
            // Double-click also routes here, so an empty selection gets an explicit warning.
            if (Grid.SelectedItem is not GrvRow row)
            {
                MessageBox.Show(this, "Please select a GRV to amend.", "Amend GRV", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = MessageBox.Show(this,
                $"Amend GRV {row.GrvNumber}?\n\n" +
                $"Supplier: {row.SupplierName}\n" +
                $"Date: {row.DateText}\n" +
                $"Total: {row.TotalText}\n\n" +
                $"The original GRV will be cancelled (stock reversed) and a new GRV entry " +
                $"window will open pre-filled with the original data for you to correct and repost.",
                "Confirm Amend GRV", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes) return;

            BtnAmend.IsEnabled = false;

            var conn    = ResolveConnectionString();
            var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(conn).Options;
            await using var db = new RetailErpDbContext(options);

            // Loaded with tracking, unlike the read paths, because this same context later removes
            // the header and saves.
            var header = await db.GrvHeaders
                .Include(h => h.Lines)
                .FirstOrDefaultAsync(h => h.Id == row.Id)
                .ConfigureAwait(true);

            if (header is null)
            {
                MessageBox.Show(this, "GRV not found — it may have already been cancelled.", "Amend GRV", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Capture all line data before we change anything
            var originalGrvNumber  = header.GrvNumber ?? string.Empty;
            var originalSupplierId = header.SupplierId;
            var originalReference  = header.Reference ?? string.Empty;
            var originalDate       = header.Date;
            var originalLines      = header.Lines.ToList();

            // Runs before any stock or journal change. An exception from it reaches the outer
            // catch and is shown to the user.
            await CancelGrvWindow.EnsureGrvCanBeReversedAsync(db, header).ConfigureAwait(true);

            // ── 1. Reverse stock for every line ───────────────────────────────
            foreach (var line in header.Lines)
            {
                // Each line gets a movement with the negative of its received quantity, e.g. 12
                // received gives a delta of -12, tagged with the GRV number.
                var reversalDto = new RetailERP.Application.Dtos.Inventory.StockMovementDto(
                    Id:           Guid.NewGuid(),
                    ProductId:    line.ProductId,
                    QuantityDelta: -line.Quantity,
                    MovedUtc:     DateTime.UtcNow,
                    Reason:       "GRV Amend Reversal — " + header.GrvNumber,
                    Reference:    header.GrvNumber);
                // Movements go through the injected use case, not through this db context, one
                // line at a time.
                await _addStockMovement.ExecuteAsync(reversalDto).ConfigureAwait(true);
            }

            // Journals are reversed using the captured number and the header's supplier.
            await CancelGrvWindow.ReverseGrvJournalsAsync(db, header.SupplierId, originalGrvNumber).ConfigureAwait(true);

            // ── 2. Remove the original GRV header + lines ─────────────────────
            db.GrvHeaders.Remove(header);
            await db.SaveChangesAsync().ConfigureAwait(true);

            // The header object stays readable in memory after SaveChanges, so its Id can still
            // label the audit record.
            await AuditSideEffects.RecordAsync(
                "Reversed",
                "GRV",
                header.Id.ToString(),
                originalGrvNumber,
                "GRV " + originalGrvNumber + " amended — original reversed for re-entry").ConfigureAwait(true);

            // ── 3. Open the GRV entry window pre-filled with original data ────
            var scope = App.Services.CreateScope();
            try
            {
                // The dialog is created by the app-level factory with this window as its owner.
                var dlg = App.ReceiveGrvDialogFactory(this);

                // Uses a separate short-lived context; the dialog is pre-filled with a supplier
                // code, not an Id.
                var supplierCode = await ResolveSupplierCodeAsync(originalSupplierId, conn);
                dlg.PreFill(
                    supplierCode : supplierCode,
                    supplierReference: originalReference,
                    date         : originalDate.ToLocalTime(),
                    amendingGrvNumber: originalGrvNumber,
                    lines: originalLines.Select(l => new GrvAmendLine(
                        l.ProductId, l.Quantity, l.CostInclVat, l.CostExVat, l.VatAmount)).ToList());

                // Blocks until the dialog closes, so the reload below sees whatever was reposted.
                dlg.ShowDialog();
            }
            catch
            {
                scope.Dispose();
                throw;
            }

            // The reload drops the deleted GRV from the list and shows any new one that was
            // posted.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Amend GRV", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Re-enabled on every path, including the early returns for an unconfirmed amend or a
            // missing header.
            BtnAmend.IsEnabled = true;
        }
    }

    /// <summary>
    /// Tries the supplier code first, then the display name, then the Id text; any failure also
    /// returns the Id text. ConfigureAwait(false) is fine here because no UI is touched after the
    /// await.
    /// </summary>
    private static async Task<string> ResolveSupplierCodeAsync(Guid supplierId, string conn)
    {
        try
        {
            var opts = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(conn).Options;
            await using var db = new RetailErpDbContext(opts);
            var supplier = await db.Suppliers.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == supplierId)
                .ConfigureAwait(false);
            return supplier?.SupplierCode ?? supplier?.DisplayName ?? supplierId.ToString();
        }
        catch { return supplierId.ToString(); }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string ResolveConnectionString() =>
        RetailERP.Infrastructure.Configuration.RetailErpConnectionStringResolver
            .Resolve(null, baseDirectory: AppContext.BaseDirectory);
}
