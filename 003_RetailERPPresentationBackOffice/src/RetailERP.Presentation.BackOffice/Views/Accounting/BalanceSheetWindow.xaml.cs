/*
 * Shows a balance sheet for a chosen financial year in three grids (assets, liabilities, equity)
 * with totals, and can print or email the last loaded result. The year list is filled when the
 * window loads, and ApplyYear can preset a year before or after that. Loading resolves the use
 * case from a new DI scope, fills the grids and totals, and stores the result in _lastResult.
 * Print and Email both read _lastResult. A load re-enables them only when it succeeds.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.UseCases.Accounting;
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class BalanceSheetWindow : Window
{
    private readonly GetBalanceSheet _getBalanceSheet;
    /// <summary>
    /// Holds the most recent successful load. A later failed load leaves the previous value in
    /// place, so Print and Email still use it.
    /// </summary>
    private GetBalanceSheet.Result? _lastResult;
    /// <summary>
    /// Year requested through ApplyYear, kept until the year list is populated in the Loaded
    /// handler.
    /// </summary>
    private int? _presetYear;

    public BalanceSheetWindow(GetBalanceSheet getBalanceSheet)
    {
        _getBalanceSheet = getBalanceSheet
            ?? throw new ArgumentNullException(nameof(getBalanceSheet));

        InitializeComponent();
        BtnLoad.Click  += BtnLoad_Click;
        BtnClose.Click += BtnClose_Click;
        BtnPrint.Click += BtnPrint_Click;
        BtnEmail.Click += BtnEmail_Click;
        Loaded += BalanceSheetWindow_Loaded;
    }

    /// <summary>
    /// Before the window has loaded, the year is only stored and applied later by the Loaded
    /// handler. After it has loaded, the year is selected at once.
    /// </summary>
    public void ApplyYear(int year)
    {
        _presetYear = year;

        if (IsLoaded)
            SelectYear(year);
    }

    private void BalanceSheetWindow_Loaded(object sender, RoutedEventArgs e)
    {
        int currentYear = DateTime.Today.Year;

        // Adds six entries, newest first: for current year Y, items Y down to Y-5. This makes
        // index 0 the current year.
        for (int y = currentYear; y >= currentYear - 5; y--)
            CmbYear.Items.Add(y);

        if (_presetYear.HasValue)
            SelectYear(_presetYear.Value);
        else
            CmbYear.SelectedIndex = 0;
    }

    /// <summary>
    /// Only boxed int items match. A year outside the listed range is inserted at the top, so an
    /// older preset year can still be selected.
    /// </summary>
    private void SelectYear(int year)
    {
        for (int i = 0; i < CmbYear.Items.Count; i++)
        {
            if (CmbYear.Items[i] is int y && y == year)
            {
                CmbYear.SelectedIndex = i;
                return;
            }
        }

        if (!CmbYear.Items.Contains(year))
            CmbYear.Items.Insert(0, year);

        CmbYear.SelectedItem = year;
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no year is selected.
        if (CmbYear.SelectedItem is not int fy) return;

        // All buttons are disabled during the await, so a second load or a close cannot start
        // mid-request. Load and Close come back in finally, while Print and Email come back only
        // on success.
        BtnLoad.IsEnabled = false;
        BtnPrint.IsEnabled = false;
        BtnEmail.IsEnabled = false;
        BtnClose.IsEnabled = false;

        try
        {
            // Each load gets a new scope, so the use case's scoped dependencies are disposed when
            // this method exits.
            using var scope = App.Services.CreateScope();
            var uc = scope.ServiceProvider.GetRequiredService<GetBalanceSheet>();
            GetBalanceSheet.Result result = await uc.ExecuteAsync(fy);

            AssetGrid.ItemsSource = result.AssetRows.Select(r => new RowVm(
                r.AccountCode, r.AccountName, r.NetAmount)).ToList();
            LiabilityGrid.ItemsSource = result.LiabilityRows.Select(r => new RowVm(
                r.AccountCode, r.AccountName, r.NetAmount)).ToList();
            EquityGrid.ItemsSource = result.EquityRows.Select(r => new RowVm(
                r.AccountCode, r.AccountName, r.NetAmount)).ToList();

            TxtTotalAssets.Text     = result.TotalAssets.ToString("N2");
            TxtTotalLiabilities.Text = result.TotalLiabilities.ToString("N2");
            TxtTotalEquity.Text     = result.TotalEquity.ToString("N2");
            // The check figure shown is liabilities plus equity, which the user compares against
            // total assets.
            decimal totalLE = result.TotalLiabilities + result.TotalEquity;
            TxtBalanceCheck.Text    = totalLE.ToString("N2");
            // BalanceCheck comes from the result and is not recomputed here. Any nonzero
            // difference turns the figure red and also raises the warning below.
            TxtBalanceCheck.Foreground = result.BalanceCheck == 0
                ? System.Windows.Media.Brushes.DarkGreen
                : System.Windows.Media.Brushes.Red;

            if (result.BalanceCheck != 0)
                MessageBox.Show(this,
                    $"WARNING: Balance Sheet does not balance. Difference = {result.BalanceCheck:N2}",
                    "Balance Sheet", MessageBoxButton.OK, MessageBoxImage.Warning);

            _lastResult = result;
            BtnPrint.IsEnabled = true;
            BtnEmail.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // Shows the full exception text, including the stack trace.
            MessageBox.Show(this, ex.ToString(), "Balance Sheet",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnLoad.IsEnabled = true;
            BtnClose.IsEnabled = true;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing before a successful load.
        if (_lastResult is null) return;
        BalanceSheetPrinter.PrintDirect(_lastResult);
    }

    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null)
        {
            MessageBox.Show(this, "Load the balance sheet first before emailing.",
                "Email", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var r = _lastResult;
            // Builds a flat table with the same three sections. Each section has a header row with
            // blank cells, its account rows, then a total row with a blank code. All amounts are
            // N2-formatted strings.
            string[] headers = ["Code", "Account", "Amount"];
            var rows = new List<string[]>();

            // ── Assets ────────────────────────────────────────────────────────
            rows.Add(["ASSETS", "", ""]); // section header
            foreach (var row in r.AssetRows)
                rows.Add([row.AccountCode, row.AccountName, row.NetAmount.ToString("N2")]);
            rows.Add(["", "Total Assets", r.TotalAssets.ToString("N2")]);

            // ── Liabilities ───────────────────────────────────────────────────
            rows.Add(["LIABILITIES", "", ""]);
            foreach (var row in r.LiabilityRows)
                rows.Add([row.AccountCode, row.AccountName, row.NetAmount.ToString("N2")]);
            rows.Add(["", "Total Liabilities", r.TotalLiabilities.ToString("N2")]);

            // ── Equity ────────────────────────────────────────────────────────
            rows.Add(["EQUITY", "", ""]);
            foreach (var row in r.EquityRows)
                rows.Add([row.AccountCode, row.AccountName, row.NetAmount.ToString("N2")]);
            rows.Add(["", "Total Equity", r.TotalEquity.ToString("N2")]);

            // ── Balance check ─────────────────────────────────────────────────
            decimal totalLE = r.TotalLiabilities + r.TotalEquity;
            rows.Add(["", "Liabilities + Equity", totalLE.ToString("N2")]);

            // The name and subtitle use FinancialYear from the cached result rather than the
            // current combo selection, so they match the emailed data.
            await AccountingReportEmailHelper.SendAsync(
                this,
                "Balance Sheet",
                $"BalanceSheet_FY{r.FinancialYear}",
                $"Financial Year {r.FinancialYear}",
                headers,
                rows,
                null);
        }
        catch (Exception ex)
        {
            // Unlike load errors, only the exception message is shown here.
            MessageBox.Show(this, ex.Message, "Email Balance Sheet",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Grid row holding the code, name and net amount copied from each result row.
    /// </summary>
    private sealed record RowVm(string AccountCode, string AccountName, decimal NetAmount);
}
