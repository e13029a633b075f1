/*
 * Shows a budget-versus-actual report for a chosen financial year and period range in a WPF
 * window, and lets the user print or email the last loaded result. On load it asks the
 * current-period use case for defaults, fills the year and period pickers, then runs the report;
 * the Load button reruns it with whatever is selected. A successful load stores the result and
 * enables Print and Email, which both work from that stored result rather than from the grids,
 * while a failed load clears it and disables them.
 */
using System.Globalization;
using System.Windows;
using RetailERP.Application.UseCases.Accounting;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class BudgetVsActualWindow : Window
{
    private readonly GetBudgetVsActual _getReport;
    private readonly GetCurrentFinancialPeriod _getCurrentPeriod;
    /// <summary>
    /// Null until the first load succeeds and again after any failed load; Print and Email check it
    /// to decide whether there is anything to output.
    /// </summary>
    private GetBudgetVsActual.Result? _lastResult;

    public BudgetVsActualWindow(GetBudgetVsActual getReport, GetCurrentFinancialPeriod getCurrentPeriod)
    {
        _getReport        = getReport        ?? throw new ArgumentNullException(nameof(getReport));
        _getCurrentPeriod = getCurrentPeriod ?? throw new ArgumentNullException(nameof(getCurrentPeriod));
        InitializeComponent();
        // Nothing awaits this lambda, so OnLoadedAsync catches its own exceptions and shows them
        // instead of letting them escape the Loaded event.
        Loaded += async (_, _) => await OnLoadedAsync();
    }

    private async Task OnLoadedAsync()
    {
        try
        {
            var fy = await _getCurrentPeriod.ExecuteAsync();

            // Without a current period the defaults fall back to today's calendar year and period
            // 1, giving a P01–P01 range.
            int currentYear   = fy?.FinancialYear ?? DateTime.Today.Year;
            int currentPeriod = fy?.PeriodNumber  ?? 1;

            // A current year Y yields four choices, Y-2 through Y+1.
            for (int y = currentYear - 2; y <= currentYear + 1; y++)
                CmbYear.Items.Add(y);
            CmbYear.SelectedItem = currentYear;

            for (int p = 1; p <= 12; p++)
            {
                CmbFromPeriod.Items.Add(p);
                CmbToPeriod.Items.Add(p);
            }
            // The default range runs from period 1 up to the current period, so a current period
            // of 5 selects P01–P05.
            CmbFromPeriod.SelectedItem = 1;
            CmbToPeriod.SelectedItem   = currentPeriod;

            // This runs only after all three pickers have selections, because LoadAsync returns
            // silently when any is missing.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Budget vs Actual", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async Task LoadAsync()
    {
        // A picker without an int selection makes the load a no-op, leaving the previous result,
        // buttons and grids as they were.
        if (CmbYear.SelectedItem is not int year) return;
        if (CmbFromPeriod.SelectedItem is not int fromPeriod) return;
        if (CmbToPeriod.SelectedItem is not int toPeriod) return;

        try
        {
            var result = await _getReport.ExecuteAsync(year, fromPeriod, toPeriod);
            _lastResult = result;
            BtnPrint.IsEnabled = true;
            BtnEmail.IsEnabled = true;

            IncomeGrid.ItemsSource   = result.IncomeRows;
            ExpenseGrid.ItemsSource  = result.ExpenseRows;
            DrawingsGrid.ItemsSource = result.DrawingsRows;

            TxtPeriod.Text = $"FY {result.FinancialYear} · P{result.FromPeriod:00}–P{result.ToPeriod:00} · " +
                             $"{result.FromLocalDate:dd MMM yyyy} – {result.ToLocalDate:dd MMM yyyy} · {result.BudgetName}";

            TxtIncomeBudget.Text  = result.TotalBudgetIncome.ToString("N2", CultureInfo.CurrentCulture);
            TxtIncomeActual.Text  = result.TotalActualIncome.ToString("N2", CultureInfo.CurrentCulture);
            TxtExpenseBudget.Text = result.TotalBudgetExpense.ToString("N2", CultureInfo.CurrentCulture);
            TxtExpenseActual.Text = result.TotalActualExpense.ToString("N2", CultureInfo.CurrentCulture);
            TxtDrawingsBudget.Text = result.TotalBudgetDrawings.ToString("N2", CultureInfo.CurrentCulture);
            TxtDrawingsActual.Text = result.TotalActualDrawings.ToString("N2", CultureInfo.CurrentCulture);

            // Net figures are income minus expense only, and drawings are not subtracted: income
            // 10,000 and expense 7,500 give 2,500.
            var netBudget = result.TotalBudgetIncome - result.TotalBudgetExpense;
            var netActual = result.TotalActualIncome - result.TotalActualExpense;
            TxtNetBudget.Text = netBudget.ToString("N2", CultureInfo.CurrentCulture);
            TxtNetActual.Text = netActual.ToString("N2", CultureInfo.CurrentCulture);
        }
        catch (Exception ex)
        {
            // Clearing the stored result and disabling the buttons keeps Print and Email from
            // using data from an earlier load.
            _lastResult        = null;
            BtnPrint.IsEnabled = false;
            BtnEmail.IsEnabled = false;
            IncomeGrid.ItemsSource   = null;
            ExpenseGrid.ItemsSource  = null;
            DrawingsGrid.ItemsSource = null;
            MessageBox.Show(this, ex.Message, "Budget vs Actual", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled while there is no result, and this check also covers any click
        // that gets through.
        if (_lastResult == null) return;
        BudgetVsActualPrinter.PrintDirect(_lastResult);
    }

    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        // Unlike Print, which returns silently, Email tells the user when nothing has been loaded.
        if (_lastResult == null)
        {
            MessageBox.Show(this, "Load the report first before emailing.", "Email",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            var r = _lastResult;
            var headers = new[] { "Code", "Account", "Budget", "Actual", "Variance", "Var %" };
            var rows = new List<string[]>();

            // Each section becomes a label row followed by one row per account. A null variance
            // percent becomes an empty cell, and these numbers use the current culture by default.
            void AddSection(string label, IReadOnlyList<GetBudgetVsActual.Row> sectionRows)
            {
                rows.Add(new[] { label, "", "", "", "", "" });
                foreach (var row in sectionRows)
                    rows.Add(new[] { row.AccountCode, row.AccountName,
                        row.Budget.ToString("N2"), row.Actual.ToString("N2"),
                        row.Variance.ToString("N2"), row.VariancePercent?.ToString("N1") ?? "" });
            }

            AddSection("INCOME",    r.IncomeRows);
            // Totals rows fill only the budget and actual columns, leaving the variance cells
            // blank.
            rows.Add(new[] { "", "Total Income",   r.TotalBudgetIncome.ToString("N2"),   r.TotalActualIncome.ToString("N2"),   "", "" });
            AddSection("EXPENSES",  r.ExpenseRows);
            rows.Add(new[] { "", "Total Expenses", r.TotalBudgetExpense.ToString("N2"),  r.TotalActualExpense.ToString("N2"),  "", "" });
            AddSection("DRAWINGS",  r.DrawingsRows);
            rows.Add(new[] { "", "Total Drawings", r.TotalBudgetDrawings.ToString("N2"), r.TotalActualDrawings.ToString("N2"), "", "" });

            var subtitle = $"FY {r.FinancialYear} · P{r.FromPeriod:00}–P{r.ToPeriod:00} · " +
                           $"{r.FromLocalDate:dd MMM yyyy} – {r.ToLocalDate:dd MMM yyyy} · {r.BudgetName}";
            // The file name carries only the financial year, so reports for different period
            // ranges in the same year share a name.
            await AccountingReportEmailHelper.SendAsync(
                this,
                reportTitle: "Budget vs Actual",
                fileName: $"BudgetVsActual_FY{r.FinancialYear}",
                subtitle: subtitle,
                headers: headers,
                rows: rows);
        }
        catch (Exception ex)
        {
            // An email failure is shown with an error icon, while load failures use a warning.
            MessageBox.Show(this, ex.Message, "Email Budget vs Actual", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
