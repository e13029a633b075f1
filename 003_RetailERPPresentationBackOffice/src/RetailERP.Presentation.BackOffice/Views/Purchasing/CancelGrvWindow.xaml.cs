/*
 * Lists recent GRVs and cancels a chosen one. The constructor's permission check decides whether
 * the window loads data or closes itself as soon as it is shown. LoadAsync reads up to 300 GRV
 * headers with their lines from a fresh context, joins supplier names and keeps the rows in
 * _allRows, which ApplyFilter narrows by the search text. CancelSelectedAsync confirms with the
 * user, runs every reversal check first, posts a negative stock movement per line, reverses the
 * GRV journals, deletes the GRV, writes an audit record and reloads.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Inventory;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Inventory;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Entities.Purchasing;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

public partial class CancelGrvWindow : Window
{
    /// <summary>
    /// Posts each reversing stock movement during a cancel; injected through the constructor, which
    /// rejects null.
    /// </summary>
    private readonly AddStockMovement _addStockMovement;

    /// <summary>
    /// Display-only projection of a GRV for the grid; TotalText formats Total with two decimals in
    /// invariant culture, so 1234.5 shows as "1234.50".
    /// </summary>
    private sealed class GrvRow
    {
        public Guid Id { get; init; }
        public string GrvNumber { get; init; } = string.Empty;
        public string DateText { get; init; } = string.Empty;
        public string SupplierName { get; init; } = string.Empty;
        public string? Reference { get; init; }
        public int LineCount { get; init; }
        public decimal Total { get; init; }
        public string TotalText => Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        public string Status { get; init; } = "Active";
    }

    /// <summary>
    /// Unfiltered result of the last load, read by ApplyFilter; empty until the first load finishes
    /// and replaced on each reload.
    /// </summary>
    private List<GrvRow> _allRows = new();

    public CancelGrvWindow(AddStockMovement addStockMovement)
    {
        _addStockMovement = addStockMovement ?? throw new ArgumentNullException(nameof(addStockMovement));
        InitializeComponent();
        if (!EnsurePermission())
        {
            // Closing is left to the Loaded event so the window closes once shown, and the return
            // skips the date default and the data load.
            Loaded += (_, _) => Close();
            return;
        }
        // Default lower bound of three months before today, so a first load lists only recent
        // GRVs.
        DpFrom.SelectedDate = DateTime.Today.AddMonths(-3);
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// A fresh scope resolves the evaluator for each check; any exception while resolving or
    /// evaluating falls through to the warning and returns false.
    /// </summary>
    private static bool EnsurePermission()
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var perm = scope.ServiceProvider.GetRequiredService<PermissionEvaluator>();
            var user = CurrentUserSession.Current;
            if (perm.Can(user, "inventory.grv_all"))
                return true;
        }
        catch { /* deny on failure */ }
        MessageBox.Show("You do not have permission to access Cancel GRV.", "Cancel GRV", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            // Disabled while loading; the finally block turns it back on whether the load succeeds
            // or fails.
            BtnLoad.IsEnabled = false;
            // The picked day's midnight is tagged as UTC without conversion and compared with
            // CreatedAt; no date means no lower bound.
            DateTime? fromUtc = DpFrom.SelectedDate is { } from
                ? DateTime.SpecifyKind(from.Date, DateTimeKind.Utc)
                : null;

            var connectionString = ResolveConnectionString();
            // Each load builds its own options and a context that is disposed when the method
            // ends.
            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            await using var db = new RetailErpDbContext(options);

            // Untracked because the rows are only displayed; lines are included to compute the
            // count and total.
            var query = db.GrvHeaders
                .AsNoTracking()
                .Include(h => h.Lines)
                .AsQueryable();

            if (fromUtc.HasValue)
                query = query.Where(h => h.CreatedAt >= fromUtc.Value);

            // Newest first and capped at 300, so GRVs beyond the cap are not listed even when they
            // fall inside the date range.
            var headers = await query.OrderByDescending(h => h.CreatedAt).Take(300).ToListAsync();

            // Get supplier names
            var supplierIds = headers.Select(h => h.SupplierId).Distinct().ToList();
            var suppliers = await db.Suppliers.AsNoTracking()
                .Where(s => supplierIds.Contains(s.Id))
                .ToListAsync();
            // A supplier with a null DisplayName shows its Id, and a header whose supplier is not
            // found also falls back to its SupplierId.
            var supplierLookup = suppliers.ToDictionary(s => s.Id, s => s.DisplayName ?? s.Id.ToString());

            // Total sums CostInclVat times Quantity over the lines, e.g. 10.00×3 plus 5.50×2 gives
            // 41.00. DateText shows h.Date in local time while the filter uses CreatedAt.
            _allRows = headers.Select(h => new GrvRow
            {
                Id = h.Id,
                GrvNumber = h.GrvNumber ?? string.Empty,
                DateText = h.Date.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                SupplierName = supplierLookup.TryGetValue(h.SupplierId, out var name) ? name : h.SupplierId.ToString(),
                Reference = h.Reference,
                LineCount = h.Lines.Count,
                Total = h.Lines.Sum(l => l.CostInclVat * l.Quantity),
                Status = "Active"
            }).ToList();

            ApplyFilter();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Cancel GRV", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnLoad.IsEnabled = true;
        }
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void ApplyFilter()
    {
        // A missing box or null text counts as an empty search term.
        var term = (TxtSearch?.Text ?? string.Empty).Trim();
        // A blank term keeps every row; otherwise a row matches on a case-insensitive substring of
        // number, supplier or reference, so "acme" matches "ACME Foods" and a null reference never
        // matches.
        var filtered = string.IsNullOrWhiteSpace(term)
            ? _allRows
            : _allRows.Where(r =>
                r.GrvNumber.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                r.SupplierName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                (r.Reference ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase)
            ).ToList();
        Grid.ItemsSource = filtered;
        TxtRowCount.Text = $"  {filtered.Count} GRV(s)";
    }

    private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => CancelSelected();

    private async void BtnCancel_Click(object sender, RoutedEventArgs e) => await CancelSelectedAsync();

    /// <summary>
    /// The task is discarded, which is safe here because CancelSelectedAsync catches its own
    /// exceptions.
    /// </summary>
    private void CancelSelected() => _ = CancelSelectedAsync();

    private async Task CancelSelectedAsync()
    {
        try
        {
            if (Grid.SelectedItem is not GrvRow row)
            {
                MessageBox.Show(this, "Please select a GRV to cancel.", "Cancel GRV", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = MessageBox.Show(
                this,
                $"Cancel GRV {row.GrvNumber}?\n\n" +
                $"Supplier: {row.SupplierName}\n" +
                $"Date: {row.DateText}\n" +
                $"Total: {row.TotalText}\n\n" +
                $"Stock levels will be reversed for all lines.",
                "Confirm Cancel GRV",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
                return;

            // The finally block re-enables the button on every exit, including the early returns.
            BtnCancel.IsEnabled = false;

            var connectionString = ResolveConnectionString();
            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            await using var db = new RetailErpDbContext(options);

            // Loaded with tracking so that Remove and SaveChanges can delete it; the lines drive
            // the stock movements and the reported count.
            var header = await db.GrvHeaders
                .Include(h => h.Lines)
                .FirstOrDefaultAsync(h => h.Id == row.Id);

            if (header == null)
            {
                MessageBox.Show(this, "GRV not found.", "Cancel GRV", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Runs every check before any stock or ledger change; its InvalidOperationException is
            // shown as a warning by the first catch.
            await EnsureGrvCanBeReversedAsync(db, header);

            // Reverse stock for each line
            foreach (var line in header.Lines)
            {
                // One movement per line, not per product, with the quantity negated (a received 5
                // becomes -5) and the GRV number as its reference.
                var movementDto = new StockMovementDto(
                    Guid.NewGuid(),
                    line.ProductId,
                    -line.Quantity, // Negative to reverse
                    DateTime.UtcNow,
                    "GRV Cancellation",
                    header.GrvNumber
                );

                // Each movement is posted by the use case itself, outside this context, so it is
                // not part of the SaveChanges below.
                await _addStockMovement.ExecuteAsync(movementDto);
            }

            await ReverseGrvJournalsAsync(db, header.SupplierId, header.GrvNumber);

            // Delete the GRV
            db.GrvHeaders.Remove(header);
            // The GRV is removed only after its stock movements and journal reversals have been
            // posted.
            await db.SaveChangesAsync();

            // Audit record is written after the deletion has been saved.
            await AuditSideEffects.RecordAsync("Reversed", "GRV", row.Id.ToString(), row.GrvNumber, $"GRV {row.GrvNumber} cancelled and stock reversed");

            MessageBox.Show(
                this,
                $"GRV {row.GrvNumber} cancelled successfully.\nStock reversed for {header.Lines.Count} line(s).",
                "Cancel GRV",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Reload so the cancelled GRV drops out of the list.
            await LoadAsync();
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, ex.Message, "Cancel GRV Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Cancel GRV", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnCancel.IsEnabled = true;
        }
    }

    // Meets each refusal of a GRV's reversal before anything is moved or posted: AddJournalEntry's for the reversal's
    // date (the active period and the system validation), and the stock of every line, as AddStockMovement checks it.
    internal static async Task EnsureGrvCanBeReversedAsync(RetailErpDbContext db, GrvHeaderEntity header)
    {
        // The scope, and the journal use case with it, is disposed once the posting check returns.
        using (var scope = App.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<AddJournalEntry>().EnsurePostingAllowedAsync(DateTime.UtcNow);
        // Lines are grouped by product so that repeated lines are checked together: stock 8 with
        // lines of 5 and 4 gives a delta of -9 and a result of -1, which throws. A missing
        // product, or one whose Class is not 1, yields null stock, and null < 0 is false, so it
        // passes.
        foreach (var lines in header.Lines.GroupBy(l => l.ProductId))
        {
            var stock = await db.Products.AsNoTracking().Where(p => p.Id == lines.Key && p.Class == 1)
                .Select(p => (decimal?)p.StockQuantity).FirstOrDefaultAsync();
            var delta = -lines.Sum(l => l.Quantity);
            if (stock + delta < 0m)
                throw new InvalidOperationException($"Insufficient stock for ProductId={lines.Key}. Current={stock:0.##}, Delta={delta:0.##}, Result={stock + delta:0.##}.");
        }
    }

    // Takes the GRV's journal and its expense-line journal (EXP-{grv}) out of payables, inventory and VAT input:
    // each is posted again through AddJournalEntry with debits and credits swapped and its VAT on payables negated.
    // Called once the GRV's stock has been taken out, so a refused stock reversal leaves the ledger as it was.
    internal static async Task ReverseGrvJournalsAsync(RetailErpDbContext db, Guid supplierId, string grvNumber)
    {
        // FirstAsync throws when the supplier does not exist; the trimmed code is used to build
        // both references.
        var supplierCode = (await db.Suppliers.AsNoTracking().Where(s => s.Id == supplierId).Select(s => s.SupplierCode).FirstAsync()).Trim();
        // References must match exactly, e.g. supplier code S01 and GRV G100 give
        // "GRV|SUP:S01|REF:G100" and "EXP|SUP:S01|REF:G100".
        string grvReference = $"GRV|SUP:{supplierCode}|REF:{grvNumber}", expenseReference = $"EXP|SUP:{supplierCode}|REF:{grvNumber}";
        var journals = await db.JournalEntries.AsNoTracking().Include(j => j.Lines)
            .Where(j => j.Reference == grvReference || j.Reference == expenseReference)
            .ToListAsync();

        using var scope = App.Services.CreateScope();
        var addJournalEntry = scope.ServiceProvider.GetRequiredService<AddJournalEntry>();
        // Each journal found is posted again as "<number>-REV" with reference "<reference>|REV"; a
        // line with debit 100, credit 0 and tax 15 becomes debit 0, credit 100 and tax -15, and
        // the totals are swapped the same way. When no journal matches, nothing is posted.
        foreach (var j in journals)
            await addJournalEntry.ExecuteAsync(new JournalEntryDto(Guid.NewGuid(), j.JournalNumber + "-REV", DateTime.UtcNow, j.Reference + "|REV",
                j.Lines.Select(l => new JournalEntryLineDto(l.AccountId, l.Credit, l.Debit, "Reversal of " + j.JournalNumber, TaxAmount: -l.TaxAmount)).ToList(),
                j.TotalCredit, j.TotalDebit));
    }

    private static string ResolveConnectionString()
    {
        // No configured string is passed, so the resolver works only from the application's base
        // directory.
        return RetailErpConnectionStringResolver.Resolve(
            configuredConnectionString: null,
            AppContext.BaseDirectory);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
