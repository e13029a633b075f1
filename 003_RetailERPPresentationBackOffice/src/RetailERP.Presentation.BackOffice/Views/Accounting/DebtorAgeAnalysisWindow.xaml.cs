/*
 * Builds a debtor age analysis in a WPF window. It first checks the user's permission, then reads
 * every customer code from the database. It runs the receivables aging use case once per customer
 * against the entered AR account and optional as-of date, and shows customers with a non-zero
 * total in a grid sorted by total. Each load replaces `_printRows` and `_asOfDate`, and printing
 * and emailing reuse both. Those two actions therefore always reflect the most recent load and are
 * enabled only when that load produced rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CustomerAgingPrinter = RetailERP.Presentation.BackOffice.Reports.CustomerAgingPrinter;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class DebtorAgeAnalysisWindow : Window
{
    /// <summary>
    /// Aging use case, called once per customer code during a load; the constructor rejects null.
    /// </summary>
    private readonly GetCustomerAccountsReceivableAging _aging;
    /// <summary>
    /// End-of-day UTC timestamp taken from the date picker on the last load, or null when no date
    /// was picked; used for the print header and the email's "As at" line.
    /// </summary>
    private DateTime? _asOfDate;
    /// <summary>
    /// Unsorted rows from the last load; replaced with a new list at the start of each load so
    /// print and email never mix two runs.
    /// </summary>
    private List<CustomerAgingPrinter.AgingRow> _printRows = new();

    public DebtorAgeAnalysisWindow(GetCustomerAccountsReceivableAging aging)
    {
        _aging = aging ?? throw new ArgumentNullException(nameof(aging));
        InitializeComponent();

        // Any exception from the GL account service falls back to "1200".
        TxtArCode.Text = ResolveGlCode(s => s.AccountsReceivable, "1200");
        BtnLoad.Click += async (_, _) => await LoadAsync();
        BtnPrint.Click += BtnPrint_Click;
        BtnEmail.Click += BtnEmail_Click;
        BtnClose.Click += (_, _) => Close();

        // On denial, closing is deferred to the Loaded event and no automatic load is attached.
        if (!EnsurePermission())
        {
            Loaded += (_, _) => Close();
            return;
        }

        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Pre-fills the as-of date so both aging windows open with the same date.
    /// </summary>
    public void ApplyAsOfDate(DateTime asOf)
        => DpAsOf.SelectedDate = asOf.Date;

    /// <summary>
    /// Print and Email are disabled on entry and re-enabled only after a successful pass with rows,
    /// so every early return leaves them disabled; only Load is restored in the finally block.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            BtnLoad.IsEnabled = false;
            BtnPrint.IsEnabled = false;
            BtnEmail.IsEnabled = false;
            _printRows = new List<CustomerAgingPrinter.AgingRow>();
            Grid.ItemsSource = null;
            StatusText.Text = "Loading customers…";

            var arCode = (TxtArCode.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(arCode))
            {
                MessageBox.Show(this, "AR Account Code is required (e.g. 1200).", "Debtor Age Analysis",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DateTime? asOfUtc = null;
            // The picked day becomes its last millisecond in UTC, e.g. the 15th becomes the 15th
            // at 23:59:59.999 UTC; with no pick, null goes to the use case.
            if (DpAsOf.SelectedDate is { } d)
                asOfUtc = new DateTime(d.Year, d.Month, d.Day, 23, 59, 59, 999, DateTimeKind.Utc);
            _asOfDate = asOfUtc;

            var connectionString = ResolveConnectionString();
            var opts = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            // Fetch all customers with their display names upfront.
            List<(string CustomerCode, string Name)> customers;
            await using (var db = new RetailErpDbContext(opts))
            {
                // Customers without a code are excluded, the rest are ordered by code, and a null
                // display name becomes an empty string.
                customers = await db.Customers.AsNoTracking()
                    .Where(c => c.CustomerCode != null)
                    .OrderBy(c => c.CustomerCode)
                    .Select(c => new ValueTuple<string, string>(c.CustomerCode, c.DisplayName ?? ""))
                    .ToListAsync();
            }

            var codes  = customers.Select(c => c.CustomerCode).ToList();
            // ToDictionary throws on a repeated customer code, which the outer handler reports as
            // a load error.
            var nameMap = customers.ToDictionary(c => c.CustomerCode, c => c.Name);

            if (codes.Count == 0)
            {
                StatusText.Text = "No customers found in database.";
                MessageBox.Show(this, "No customers found in the database.", "Debtor Age Analysis",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int processed = 0;
            int errored   = 0;
            // Customers are processed one at a time, and the status text shows progress after each
            // step.
            foreach (var code in codes)
            {
                processed++;
                StatusText.Text = $"Loading {processed} of {codes.Count}…";
                GetCustomerAccountsReceivableAging.Result r;
                try
                {
                    // A failure for one customer is counted and skipped rather than aborting the
                    // whole load.
                    r = await _aging.ExecuteAsync(code, arCode, asOfUtc);
                }
                catch { errored++; continue; }

                // Only an exact zero total is dropped; negative totals still produce a row.
                if (r.Total == 0) continue;

                // The 91–120 and over-120 buckets merge into one column, e.g. 100 + 50 gives
                // Days90Plus = 150.
                _printRows.Add(new CustomerAgingPrinter.AgingRow(
                    Name:           FormatPartyName(code, nameMap),
                    Current:        r.Bucket0To30,
                    Days30:         r.Bucket31To60,
                    Days60:         r.Bucket61To90,
                    Days90Plus:     r.Bucket91To120 + r.BucketOver120,
                    Total:          r.Total,
                    OwedToCustomer: r.OwedToCustomer));
            }

            // The grid binds to formatted copies sorted by total, while `_printRows` keeps fetch
            // order.
            Grid.ItemsSource = _printRows
                .OrderByDescending(r => r.Total)
                .Select(r => new
                {
                    Name               = r.Name,
                    Current            = Amt(r.Current),
                    Days30             = Amt(r.Days30),
                    Days60             = Amt(r.Days60),
                    Days90Plus         = Amt(r.Days90Plus),
                    OwedToCustomer     = Amt(r.OwedToCustomer),
                    Total              = Amt(r.Total),
                })
                .ToList();

            BtnPrint.IsEnabled = _printRows.Count > 0;
            BtnEmail.IsEnabled = _printRows.Count > 0;

            var grandTotal = _printRows.Sum(r => r.Total);
            // Skipped customers take priority in the message; otherwise it reports either
            // all-balanced or the count with the grand total.
            StatusText.Text = errored > 0
                ? $"{_printRows.Count} customer(s) with outstanding balances. {errored} skipped (check AR code '{arCode}')."
                : _printRows.Count == 0
                    ? $"Checked {codes.Count} customer(s) — all accounts are in balance."
                    : $"{_printRows.Count} of {codes.Count} customer(s) have outstanding balances — Total: {Amt(grandTotal)}";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Debtor Age Analysis — Load Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnLoad.IsEnabled = true;
        }
    }

    /// <summary>
    /// Prints the stored rows in fetch order with the as-of date from the same load.
    /// </summary>
    private void BtnPrint_Click(object? sender, RoutedEventArgs e)
    {
        if (_printRows.Count == 0) return;
        CustomerAgingPrinter.PrintDirect(_printRows, _asOfDate);
    }

    /// <summary>
    /// Async void handler, so any exception is caught here and shown rather than propagated.
    /// </summary>
    private async void BtnEmail_Click(object? sender, RoutedEventArgs e)
    {
        if (_printRows.Count == 0)
        {
            MessageBox.Show(this, "Load the age analysis first before emailing.", "Email",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Seven headers matching the seven values built per row below.
            var headers  = new[] { "Customer", "Current", "30 Days", "60 Days", "90+ Days", "Owed to customer", "Total" };
            var rows     = _printRows.OrderByDescending(r => r.Total).Select(r =>
                new[] { r.Name, r.Current.ToString("N2"), r.Days30.ToString("N2"),
                    r.Days60.ToString("N2"), r.Days90Plus.ToString("N2"),
                    r.OwedToCustomer.ToString("N2"), r.Total.ToString("N2") }).ToList();

            // The closing TOTAL row fills only the owed-to-customer and total columns and leaves
            // the bucket columns blank.
            var subTotal   = _printRows.Sum(r => r.Total);
            var subOwed    = _printRows.Sum(r => r.OwedToCustomer);
            rows.Add(new[]
            {
                "TOTAL", "", "", "", "",
                subOwed.ToString("N2"), subTotal.ToString("N2")
            });

            // Only the date part of the stored UTC timestamp is shown.
            var asOfLine = _asOfDate.HasValue
                ? $"As at {_asOfDate.Value:yyyy-MM-dd}"
                : null;

            await AccountingReportEmailHelper.SendAsync(
                this, "Debtor Age Analysis", "DebtorAgeAnalysis",
                asOfLine, headers, rows);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Email Debtor Age Analysis", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Zero shows as "-"; any other value gets an "R " prefix and two decimals, e.g. 1234.5 gives
    /// "R 1,234.50" with culture-dependent separators.
    /// </summary>
    private static string Amt(decimal v) => v == 0 ? "-" : $"R {v:N2}";

    /// <summary>
    /// Returns "Name (code)" when a non-blank name exists, otherwise the code alone.
    /// </summary>
    private static string FormatPartyName(string code, Dictionary<string, string> nameMap)
    {
        if (nameMap.TryGetValue(code, out var name) && !string.IsNullOrWhiteSpace(name))
            return $"{name} ({code})";
        return code;
    }

    /// <summary>
    /// Any exception from the selector or from `GlAccountService.Current` yields the fallback.
    /// </summary>
    private static string ResolveGlCode(Func<GlAccountService, string> selector, string fallback)
    {
        try { return selector(GlAccountService.Current); }
        catch { return fallback; }
    }

    private static string ResolveConnectionString()
        => RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);

    /// <summary>
    /// Access is granted only when the evaluator explicitly allows "reporting.debtor_statements";
    /// any exception counts as denial and shows the warning.
    /// </summary>
    private bool EnsurePermission()
    {
        try
        {
            var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
            var user      = ResolveCurrentUserContext();
            if (evaluator.Can(user, "reporting.debtor_statements"))
                return true;
        }
        catch
        {
            // Permission could not be evaluated; access is denied below.
        }

        MessageBox.Show(this, "You do not have permission to access Debtor Age Analysis.", "Debtor Age Analysis",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private static UserContext? ResolveCurrentUserContext()
    {
        // A throwing session lookup yields null, which is then passed to the evaluator as the
        // user.
        try { return CurrentUserSession.Current; } catch { return null; }
    }
}
