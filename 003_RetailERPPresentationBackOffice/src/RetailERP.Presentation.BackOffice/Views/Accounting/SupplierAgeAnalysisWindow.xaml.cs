/*
 * Builds a supplier accounts-payable aging report in a WPF window. The constructor fills the AP
 * account code, wires the buttons and checks permission, and then either closes the window once it
 * has loaded or runs a load. LoadAsync reads supplier codes through a short-lived database
 * context, runs the aging use case once per supplier, and keeps the suppliers with a positive
 * balance in _printRows. The print and email handlers read only _printRows and the _asOfDate
 * captured by the last load, so their output always reflects the most recent load.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class SupplierAgeAnalysisWindow : Window
{
    private readonly GetSupplierAccountsPayableAging _aging;
    /// <summary>
    /// Cleared at the start of every load and filled in supplier-code order, one row for each
    /// supplier whose aging total is above zero.
    /// </summary>
    private List<SupplierAgingPrinter.AgingRow> _printRows = new();
    /// <summary>
    /// Null when no date was picked; otherwise it holds the end-of-day UTC value built in
    /// LoadAsync.
    /// </summary>
    private DateTime? _asOfDate;

    public SupplierAgeAnalysisWindow(GetSupplierAccountsPayableAging aging)
    {
        _aging = aging ?? throw new ArgumentNullException(nameof(aging));
        InitializeComponent();
        // Any exception from the GL account service falls back to "2100".
        TxtApCode.Text = ResolveGlCode(s => s.AccountsPayable, "2100");

        BtnLoad.Click  += async (_, _) => await LoadAsync();
        BtnPrint.Click += BtnPrint_Click;
        BtnClose.Click += (_, _) => Close();

        // The event wiring runs first, so the buttons are live either way. On denial the window
        // closes from Loaded rather than during construction, and the early return skips the
        // auto-load handler.
        if (!EnsurePermission()) { Loaded += (_, _) => Close(); return; }
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>Set the As-At date from outside.</summary>
    public void ApplyAsOfDate(DateTime asOf)
    {
        // This only sets the picker. The date takes effect at the next load, which is the
        // automatic one if this is called before the window is shown.
        DpAsOf.SelectedDate = asOf.Date;
    }

    private async Task LoadAsync()
    {
        try
        {
            // Only Load is re-enabled in finally. Print and Email come back only when a successful
            // load produces rows, so the early returns below leave them disabled.
            BtnLoad.IsEnabled  = false;
            BtnPrint.IsEnabled = false;
            BtnEmail.IsEnabled = false;
            _printRows = new();
            Grid.ItemsSource = null;
            StatusText.Text  = "Loading suppliers…";

            var apCode = (TxtApCode.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(apCode))
            {
                MessageBox.Show(this, "AP Account Code is required (e.g. 2100).",
                    "Supplier Age Analysis", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DateTime? asOfUtc = null;
            if (DpAsOf.SelectedDate.HasValue)
            {
                var d = DpAsOf.SelectedDate.Value;
                // The picked day's components are reused as UTC without conversion. Picking day D
                // gives D 23:59:59.999 UTC, so every posting on D counts.
                asOfUtc = new DateTime(d.Year, d.Month, d.Day, 23, 59, 59, 999, DateTimeKind.Utc);
            }

            // Capture AsOf date for the printout
            _asOfDate = asOfUtc;

            var connectionString = ResolveConnectionString();
            // A new context is created for each load and disposed right after the supplier query.
            var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(connectionString).Options;
            List<(string Code, string Name)> suppliers;
            await using (var db = new RetailErpDbContext(options))
            {
                // Suppliers with no code are dropped, and a missing display name becomes an empty
                // string.
                suppliers = await db.Suppliers
                    .AsNoTracking()
                    .Where(s => s.SupplierCode != null)
                    .OrderBy(s => s.SupplierCode)
                    .Select(s => new ValueTuple<string, string>(s.SupplierCode, s.DisplayName ?? string.Empty))
                    .ToListAsync()
                    .ConfigureAwait(true);
            }

            var codes   = suppliers.Select(s => s.Code).ToList();
            // Duplicate supplier codes make ToDictionary throw. The outer catch then reports this
            // as a load error.
            var nameMap = suppliers.ToDictionary(s => s.Code, s => s.Name);

            if (codes.Count == 0)
            {
                StatusText.Text = "No suppliers found in database.";
                MessageBox.Show(this, "No suppliers found in the database.",
                    "Supplier Age Analysis", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int processed = 0;
            int errored   = 0;
            foreach (var code in codes)
            {
                // Every await resumes on the UI thread (ConfigureAwait(true)), which keeps these
                // control updates valid.
                processed++;
                StatusText.Text = $"Loading {processed} of {codes.Count}…";
                // A failure for one supplier is counted and skipped, so the remaining suppliers
                // still load.
                try
                {
                    var result = await _aging.ExecuteAsync(code, apCode, asOfUtc).ConfigureAwait(true);
                    // Zero and negative totals are left out of the report.
                    if (result.Total <= 0m) continue;
                    // The 91–120 and over-120 buckets are merged into one 90+ column. For example,
                    // 200 and 50 become 250.
                    _printRows.Add(new SupplierAgingPrinter.AgingRow(
                        FormatPartyName(code, nameMap),
                        result.Bucket0To30,
                        result.Bucket31To60,
                        result.Bucket61To90,
                        result.Bucket91To120 + result.BucketOver120,
                        result.Total));
                }
                catch { errored++; continue; }
            }

            // The grid binds to formatted strings sorted by total, largest first, while _printRows
            // itself stays in supplier-code order.
            Grid.ItemsSource = _printRows
                .OrderByDescending(r => r.Total)
                .Select(r => new
                {
                    Name    = r.Name,
                    Current = Amt(r.Current),
                    Days30  = Amt(r.Days30),
                    Days60  = Amt(r.Days60),
                    Days90  = Amt(r.Days90Plus),
                    Total   = Amt(r.Total),
                }).ToList();

            BtnPrint.IsEnabled = _printRows.Count > 0;
            BtnEmail.IsEnabled = _printRows.Count > 0;

            var grandTotal = _printRows.Sum(r => r.Total);
            // Skipped suppliers take priority in the message. Otherwise, no rows means every
            // supplier was in balance, and any rows show the count and grand total.
            StatusText.Text = errored > 0
                ? $"{_printRows.Count} supplier(s) with outstanding balances. {errored} skipped (check AP code '{apCode}')."
                : _printRows.Count == 0
                    ? $"Checked {codes.Count} supplier(s) — all accounts are in balance."
                    : $"{_printRows.Count} of {codes.Count} supplier(s) have outstanding balances — Total: {Amt(grandTotal)}";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Supplier Age Analysis — Load Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // This also runs after the early returns in the try block.
            BtnLoad.IsEnabled = true;
        }
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is printed before a load has produced rows.
        if (_printRows.Count == 0) return;
        SupplierAgingPrinter.PrintDirect(_printRows, _asOfDate);
    }

    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        if (_printRows.Count == 0)
        {
            MessageBox.Show(this, "Load the age analysis first before emailing.",
                "Email", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Email amounts use N2 with no "R " prefix, so zeros appear as 0.00, unlike the grid's
            // "-". A TOTAL row is appended after the rows, which are sorted largest first.
            var headers = new[] { "Supplier", "Current", "30 Days", "60 Days", "90+ Days", "Total" };
            var rows    = _printRows
                .OrderByDescending(r => r.Total)
                .Select(r => new[]
                {
                    r.Name,
                    r.Current.ToString("N2"),
                    r.Days30.ToString("N2"),
                    r.Days60.ToString("N2"),
                    r.Days90Plus.ToString("N2"),
                    r.Total.ToString("N2")
                })
                .ToList();

            var grandTotal = _printRows.Sum(r => r.Total);
            rows.Add(new[] { "TOTAL", "", "", "", "", grandTotal.ToString("N2") });

            // With no As-At date the subtitle is null.
            var includeSummary = (_asOfDate.HasValue ? $"As at {_asOfDate.Value:yyyy-MM-dd}" : null);
            await AccountingReportEmailHelper.SendAsync(this,
                reportTitle:    "Supplier Age Analysis",
                fileName: "SupplierAgeAnalysis",
                subtitle:       includeSummary,
                headers:        headers,
                rows:           rows);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Email Supplier Age Analysis",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Zero shows as "-", and any other value as "R " plus two decimals. Under comma grouping,
    /// 1234.5 becomes "R 1,234.50".
    /// </summary>
    private static string Amt(decimal v) => v == 0 ? "-" : $"R {v:N2}";

    private static string FormatPartyName(string code, Dictionary<string, string> nameMap)
    {
        // Code "S01" with name "Widgets" gives "Widgets (S01)". A blank or missing name gives just
        // "S01".
        if (nameMap.TryGetValue(code, out var name) && !string.IsNullOrWhiteSpace(name))
            return $"{name} ({code})";
        return code;
    }

    private static string ResolveGlCode(Func<GlAccountService, string> selector, string fallback)
    {
        // Both a failing service lookup and a failing selector return the fallback.
        try { return selector(GlAccountService.Current); }
        catch { return fallback; }
    }

    private static string ResolveConnectionString()
        => RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);

    private bool EnsurePermission()
    {
        try
        {
            var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
            var user      = ResolveCurrentUserContext();
            // A failure to resolve the evaluator or to evaluate is treated as a denial, and the
            // warning below is shown.
            if (evaluator.Can(user, "reporting.creditor_balances")) return true;
        }
        catch { }

        MessageBox.Show(this,
            "You do not have permission to access Supplier Age Analysis.",
            "Supplier Age Analysis", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private static UserContext? ResolveCurrentUserContext()
    {
        // Returns null when reading the session throws. That null is then passed on to the
        // permission check.
        try { return CurrentUserSession.Current; }
        catch { return null; }
    }
}
