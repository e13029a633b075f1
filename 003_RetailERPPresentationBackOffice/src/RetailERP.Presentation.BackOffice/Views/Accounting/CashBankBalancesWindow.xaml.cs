/*
 * Shows the opening balance, money in, money out and closing balance of the 1100 and 1110 accounts
 * for a chosen date range, and can print or email the figures. On Loaded the window checks
 * permission, then picks a date range, then runs the query. It uses the preset range if one was
 * given, otherwise the current financial period, otherwise the last month. Every successful load
 * is stored in _lastResult. Print and email build their output from that stored result and do not
 * query again. ApplyDateRange can be called before or after the window loads.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Presentation.BackOffice.Help;
using RetailERP.Presentation.BackOffice.Printing;
using RetailERP.Presentation.BackOffice.Security;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>
/// Cash (1100) and Bank (1110) balances with money in, money out, and closing balance.
/// Money in = debits; money out = credits; closing = opening + in − out.
/// </summary>
public partial class CashBankBalancesWindow : Window
{
    private readonly GetCashBankBalances _query;
    /// <summary>
    /// Set only after a successful query. Print and email refuse to run while it is null or has no
    /// rows.
    /// </summary>
    private GetCashBankBalances.Result? _lastResult;
    /// <summary>
    /// Presets come from ApplyDateRange. InitializeDateRangeAsync uses them only when both are set.
    /// </summary>
    private DateTime? _presetFrom;
    private DateTime? _presetTo;

    public CashBankBalancesWindow(GetCashBankBalances query)
    {
        _query = query ?? throw new ArgumentNullException(nameof(query));
        InitializeComponent();
        Loaded += CashBankBalancesWindow_Loaded;
    }

    /// <summary>
    /// Presets the report to the given date range.
    /// </summary>
    public void ApplyDateRange(DateTime from, DateTime to)
    {
        // Only the date part is kept. Before load, these values are picked up by
        // InitializeDateRangeAsync. After load, the pickers are updated but no new query runs
        // until Load is pressed.
        _presetFrom = from.Date;
        _presetTo = to.Date;

        if (IsLoaded)
        {
            DpFrom.SelectedDate = _presetFrom;
            DpTo.SelectedDate = _presetTo;
        }
    }

    private async void CashBankBalancesWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Permission is checked on load and again on each Load click.
        if (!EnsurePermission())
        {
            Close();
            return;
        }

        // The date range has to be settled first, because LoadAsync reads the pickers.
        await InitializeDateRangeAsync().ConfigureAwait(true);
        await LoadAsync().ConfigureAwait(true);
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsurePermission())
            return;

        await LoadAsync().ConfigureAwait(true);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null || _lastResult.Rows.Count == 0)
        {
            MessageBox.Show(this, "Load the report first before printing.", "Print", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var period = _lastResult.PeriodLabel;
        var doc = ReportPrintHelper.CreateDocument("CASH & BANK BALANCES (1100 / 1110)", period);

        // Seven column widths, one for each of the seven header cells below.
        var table = ReportPrintHelper.CreateTable(70, 180, 90, 90, 90, 90, 70);
        ReportPrintHelper.AddTableHeaderRow(table,
            "Account",
            "Name",
            "Opening",
            "Money In",
            "Money Out",
            "Closing",
            "Sign");

        foreach (var row in _lastResult.Rows)
        {
            ReportPrintHelper.AddDataRow(table,
                row.AccountCode,
                row.AccountName,
                Format(row.OpeningBalance),
                Format(row.MoneyIn),
                Format(row.MoneyOut),
                Format(row.ClosingBalance),
                row.SignLabel);
        }

        // The total row has no account code, and its sign label is worked out from the total
        // closing balance.
        ReportPrintHelper.AddDataRow(table,
            string.Empty,
            "TOTAL",
            Format(_lastResult.TotalOpening),
            Format(_lastResult.TotalMoneyIn),
            Format(_lastResult.TotalMoneyOut),
            Format(_lastResult.TotalClosing),
            DescribeSign(_lastResult.TotalClosing));

        doc.Blocks.Add(table);
        ReportPrintHelper.AddTotalsParagraph(doc, "Accounts:", "1100 Cash on Hand · 1110 Bank Account");
        doc.Blocks.Add(new Paragraph(new Run("Money In = debits · Money Out = credits · Closing = Opening + In − Out"))
        {
            FontSize = 9,
            Margin = new Thickness(0, 4, 0, 0)
        });

        ReportPrintHelper.ShowPreview(this, "Cash & Bank Balances", doc);
    }

    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null || _lastResult.Rows.Count == 0)
        {
            MessageBox.Show(this, "Load the report first before emailing.", "Email", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // The result is captured in a local once, and every row array is built from it before
            // the send is awaited.
            var result = _lastResult;
            var headers = new[] { "Account", "Name", "Opening", "Money In", "Money Out", "Closing", "Sign" };
            // ToString("N2") without a culture uses the current culture, so these strings match
            // the ones Format produces for printing.
            var dataRows = result.Rows.Select(row => new[]
            {
                row.AccountCode,
                row.AccountName,
                row.OpeningBalance.ToString("N2"),
                row.MoneyIn.ToString("N2"),
                row.MoneyOut.ToString("N2"),
                row.ClosingBalance.ToString("N2"),
                row.SignLabel
            }).ToList();

            dataRows.Add(new[]
            {
                string.Empty,
                "TOTAL",
                result.TotalOpening.ToString("N2"),
                result.TotalMoneyIn.ToString("N2"),
                result.TotalMoneyOut.ToString("N2"),
                result.TotalClosing.ToString("N2"),
                DescribeSign(result.TotalClosing)
            });

            await AccountingReportEmailHelper.SendAsync(
                    this,
                    "Cash & Bank Balances",
                    "CashBankBalances",
                    result.PeriodLabel,
                    headers,
                    dataRows)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Email Cash & Bank Balances", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private bool EnsurePermission()
    {
        var perms = App.Services.GetRequiredService<PermissionEvaluator>();
        var session = CurrentUserSession.Current;
        // Either the trial balance or the general ledger permission is enough to open this report.
        if (perms.Can(session, "reporting.trial_balance") ||
            perms.Can(session, "reporting.general_ledger"))
        {
            return true;
        }

        MessageBox.Show(this, "You do not have permission to access Cash & Bank Balances.", "Cash & Bank Balances", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private async Task InitializeDateRangeAsync()
    {
        // A single preset date is ignored, and the range falls through to the financial period
        // lookup.
        if (_presetFrom.HasValue && _presetTo.HasValue)
        {
            DpFrom.SelectedDate = _presetFrom;
            DpTo.SelectedDate = _presetTo;
            return;
        }

        try
        {
            // A DI scope is created for this lookup only and disposed when the method returns.
            using var scope = App.Services.CreateScope();
            var accountingRepo = scope.ServiceProvider.GetRequiredService<IAccountingRepository>();
            var dto = await accountingRepo.GetCurrentFinancialPeriodAsync().ConfigureAwait(true);
            if (dto is not null)
            {
                DpFrom.SelectedDate = dto.StartDate.Date;
                DateTime to = DateTime.Today;
                // The end date is clamped to the period end. If today falls after the financial
                // period's end, the end picker shows the period's last day.
                if (to > dto.EndDate.Date)
                    to = dto.EndDate.Date;
                DpTo.SelectedDate = to;
                return;
            }
        }
        catch
        {
            // Fall back to the last month.
        }

        // Fallback range used when no current period is returned or the lookup throws.
        DpFrom.SelectedDate = DateTime.Today.AddMonths(-1);
        DpTo.SelectedDate = DateTime.Today;
    }

    private async Task LoadAsync()
    {
        try
        {
            BtnLoad.IsEnabled = false;
            BtnPrint.IsEnabled = false;
            BtnEmail.IsEnabled = false;
            TxtStatus.Text = "Loading cash and bank balances...";

            // The pickers may be null. The result's own From and To are written back, so the
            // pickers show the range the query actually used.
            var result = await _query.ExecuteAsync(DpFrom.SelectedDate, DpTo.SelectedDate).ConfigureAwait(true);
            _lastResult = result;

            DpFrom.SelectedDate = result.FromDate;
            DpTo.SelectedDate = result.ToDate;
            TxtPeriodLabel.Text = result.PeriodLabel;
            GridRows.ItemsSource = result.Rows;
            TxtTotOpening.Text = Format(result.TotalOpening);
            TxtTotIn.Text = Format(result.TotalMoneyIn);
            TxtTotOut.Text = Format(result.TotalMoneyOut);
            TxtTotClosing.Text = Format(result.TotalClosing);

            // Print and Email are enabled only when rows exist. If the load fails they stay
            // disabled, even though _lastResult still holds the previous result.
            BtnPrint.IsEnabled = result.Rows.Count > 0;
            BtnEmail.IsEnabled = result.Rows.Count > 0;

            TxtStatus.Text = result.Rows.Count == 0
                ? "No 1100 / 1110 accounts found in the chart of accounts."
                : $"Loaded {result.Rows.Count} account(s). Closing total is {DescribeSign(result.TotalClosing).ToLowerInvariant()}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Cash & Bank Balances", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtStatus.Text = "Load failed.";
        }
        finally
        {
            // Only Load is re-enabled here. Print and Email depend on the outcome of the load.
            BtnLoad.IsEnabled = true;
        }
    }

    /// <summary>
    /// Uses two decimal places with group separators in the current culture. For example, 1234.5
    /// becomes "1,234.50" under en-US.
    /// </summary>
    private static string Format(decimal value)
        => value.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>
    /// Any amount below zero, even -0.01, is reported as Negative. Only exactly zero gives "Zero".
    /// </summary>
    private static string DescribeSign(decimal balance)
    {
        if (balance > 0m)
            return "Positive";

        if (balance < 0m)
            return "Negative";

        return "Zero";
    }
}
