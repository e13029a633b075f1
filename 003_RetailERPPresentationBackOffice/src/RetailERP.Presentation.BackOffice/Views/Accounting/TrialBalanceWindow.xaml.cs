/*
 * Loads a trial balance for an optional date range, shows its rows and totals in a grid, and lets
 * the user print or email the last loaded result. On load the window checks permission and closes
 * if it is denied. It then fills the date pickers from a preset given through ApplyDateRange, the
 * current financial period, or the last month, and loads. LoadAsync turns the picked dates into
 * UTC day bounds, runs the GetTrialBalance use case in a fresh service scope, and caches the
 * result and range in fields that print and email read.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Help;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>
/// Trial Balance window.
/// Shows total debits, total credits, and optional imbalance warning
/// using the GetTrialBalance use case.
///
/// Date range is optional — if a date is left blank, that side of the
/// range is not filtered.
/// </summary>
public partial class TrialBalanceWindow : Window
{
    /// <summary>
    /// Result of the last successful load; null before the first load and reset to null when a load
    /// fails, which makes print and email show their "load first" message.
    /// </summary>
    private GetTrialBalance.Result? _lastResult;
    /// <summary>
    /// UTC bounds used for the cached result; print and email use these, not the current pickers,
    /// so output matches what was loaded.
    /// </summary>
    private DateTime? _lastFromDate;
    private DateTime? _lastToDate;
    /// <summary>
    /// Preset range from ApplyDateRange; InitializeDateRangeAsync uses it only when both sides are
    /// set.
    /// </summary>
    private DateTime? _presetFrom;
    private DateTime? _presetTo;

    public TrialBalanceWindow()
    {
        InitializeComponent();
        HelpContextHelper.Attach(this,"accounting-basics");
        BtnLoad.Click += BtnLoad_Click;
        BtnClose.Click += BtnClose_Click;
        BtnPrint.Click += BtnPrint_Click;
        BtnEmail.Click += BtnEmail_Click;
        Loaded += TrialBalanceWindow_Loaded;
    }

    /// <summary>
    /// Keeps only the date part. If the window has already loaded, the pickers are set at once
    /// because Loaded-time setup has already run. No reload follows, so the user must press Load.
    /// </summary>
    public void ApplyDateRange(DateTime from, DateTime to)
    {
        _presetFrom = from.Date;
        _presetTo = to.Date;

        if (IsLoaded)
        {
            DpFrom.SelectedDate = _presetFrom;
            DpTo.SelectedDate = _presetTo;
        }
    }

    /// <summary>
    /// ConfigureAwait(true) keeps the continuations on the UI thread, which they need because they
    /// touch controls.
    /// </summary>
    private async void TrialBalanceWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (!EnsureTrialBalancePermission())
        {
            Close();
            return;
        }

        // The pickers must be filled before LoadAsync reads them.
        await InitializeDateRangeAsync().ConfigureAwait(true);
        await LoadAsync().ConfigureAwait(true);
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureTrialBalancePermission())
        {
            return;
        }

        await LoadAsync().ConfigureAwait(true);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null)
        {
            MessageBox.Show(this, "Load the trial balance first before printing.",
                "Print", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        TrialBalancePrinter.PrintDirect(_lastResult, _lastFromDate, _lastToDate);
    }

    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        // Unlike print, email also refuses a loaded result with no rows.
        if (_lastResult is null || _lastResult.Rows.Count == 0)
        {
            MessageBox.Show(this, "Load the trial balance first before emailing.",
                "Email", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var headers = new[] { "Code", "Account", "Debit", "Credit", "Bal Dr", "Bal Cr" };
            var rows = _lastResult.Rows.Select(r => new[]
            {
                r.AccountCode,
                r.AccountName,
                r.TotalDebit.ToString("N2"),
                r.TotalCredit.ToString("N2"),
                r.BalanceDebit.ToString("N2"),
                r.BalanceCredit.ToString("N2"),
            }).ToList();

            // Totals row
            rows.Add(new[] { "", "TOTAL", _lastResult.TotalDebit.ToString("N2"), _lastResult.TotalCredit.ToString("N2"), "", "" });

            // Null when neither bound is set; if only one is set, the missing side formats as
            // empty text around " to ".
            var period = _lastFromDate.HasValue || _lastToDate.HasValue
                ? $"{_lastFromDate:yyyy-MM-dd} to {_lastToDate:yyyy-MM-dd}"
                : null;

            // Any exception from building rows or sending is shown in the error box below.
            await AccountingReportEmailHelper.SendAsync(this,
                "Trial Balance", "TrialBalance", period, headers, rows).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Email Trial Balance",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private bool EnsureTrialBalancePermission()
    {
        // The evaluator is resolved from the root provider on each check, against the current
        // session user.
        var permissionEvaluator = App.Services.GetRequiredService<PermissionEvaluator>();
        var currentUser = CurrentUserSession.Current;

        if (permissionEvaluator.Can(currentUser, "reporting.trial_balance"))
            return true;

        MessageBox.Show(this,
            "You do not have permission to access Trial Balance.",
            "Trial Balance", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private async Task InitializeDateRangeAsync()
    {
        // A single preset date is ignored, and the period lookup is used instead.
        if (_presetFrom.HasValue && _presetTo.HasValue)
        {
            DpFrom.SelectedDate = _presetFrom;
            DpTo.SelectedDate = _presetTo;
            return;
        }

        try
        {
            // The scope is disposed when the try block ends, so the repository lives only for this
            // lookup.
            using var scope = App.Services.CreateScope();
            var accountingRepo = scope.ServiceProvider
                .GetRequiredService<IAccountingRepository>();
            var currentPeriod = await accountingRepo
                .GetCurrentFinancialPeriodAsync().ConfigureAwait(true);

            if (currentPeriod is not null)
            {
                DpFrom.SelectedDate = currentPeriod.StartDate.Date;
                var today = DateTime.Today;
                var periodEnd = currentPeriod.EndDate.Date;
                // Clamp To date to today so the range is never inverted after midnight
                // rollover past the period end date.
                DpTo.SelectedDate = today <= periodEnd ? today : periodEnd;
                return;
            }
        }
        catch
        {
            // Fall back to the last month if the period lookup fails.
        }

        // Also reached when no current period exists. AddMonths clamps the day, so the 31st of a
        // month yields the last day of a shorter previous month.
        DpFrom.SelectedDate = DateTime.Today.AddMonths(-1);
        DpTo.SelectedDate   = DateTime.Today;
    }

    private async Task LoadAsync()
    {
        // Checked again here so every path into a load enforces the permission; a denied check
        // also clears the grid.
        if (!EnsureTrialBalancePermission())
        {
            TrialBalanceGrid.ItemsSource = null;
            return;
        }

        // Disabling these during the await stops overlapping loads and keeps print and email from
        // acting mid-load. Only Load is re-enabled in finally; print and email come back only
        // after a success with rows.
        BtnLoad.IsEnabled = false;
        BtnPrint.IsEnabled = false;
        BtnEmail.IsEnabled = false;
        StatusText.Text = "Loading trial balance...";

        try
        {
            // Selected dates are taken as UTC start-of-day and end-of-day.
            DateTime? fromUtc = null;
            DateTime? toUtc   = null;

            // Picked dates are labelled UTC as they are, with no time-zone conversion.
            if (DpFrom.SelectedDate is { } f)
                fromUtc = DateTime.SpecifyKind(f.Date, DateTimeKind.Utc);
            if (DpTo.SelectedDate is { } t)
                toUtc = new DateTime(t.Year, t.Month, t.Day, 23, 59, 59, 999, DateTimeKind.Utc);

            using var scope = App.Services.CreateScope();
            var useCase = scope.ServiceProvider.GetRequiredService<GetTrialBalance>();
            var result  = await useCase.ExecuteAsync(fromUtc, toUtc)
                                       .ConfigureAwait(true);

            // The rows are materialized once so the grid and the counts below share the same list.
            var rows = result.Rows.ToList();
            TrialBalanceGrid.ItemsSource = rows;
            TxtTotalDebit.Text   = result.TotalDebit.ToString("N2");
            TxtTotalCredit.Text  = result.TotalCredit.ToString("N2");

            _lastResult = result;
            _lastFromDate = fromUtc;
            _lastToDate = toUtc;
            BtnPrint.IsEnabled = rows.Count > 0;
            BtnEmail.IsEnabled = rows.Count > 0;

            StatusText.Text = rows.Count == 0
                ? "No trial balance rows for the selected date range."
                : $"Loaded {rows.Count} account row(s). " +
                  $"Total debit {result.TotalDebit:N2}, credit {result.TotalCredit:N2}.";

            // The warning appears after the grid and status are already updated, so the loaded
            // figures stay visible beside it.
            if (result.Imbalance != 0)
            {
                MessageBox.Show(this,
                    $"WARNING: Trial Balance Imbalance = {result.Imbalance:N2}",
                    "Trial Balance", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            // On failure the grid, totals and cached result are cleared so a stale result cannot
            // be printed or emailed.
            TrialBalanceGrid.ItemsSource = null;
            TxtTotalDebit.Text   = "0.00";
            TxtTotalCredit.Text  = "0.00";
            _lastResult = null;
            StatusText.Text = "Trial balance load failed.";

            MessageBox.Show(this, ex.Message, "Trial Balance", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Load is always re-enabled, whether the load succeeded or failed.
            BtnLoad.IsEnabled = true;
        }
    }
}
