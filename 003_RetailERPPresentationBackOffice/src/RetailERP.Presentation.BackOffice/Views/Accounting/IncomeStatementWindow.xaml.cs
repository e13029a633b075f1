/*
 * Code-behind for a window that loads an income statement for a chosen financial year, shows
 * revenue and expense rows with totals, and hands the last loaded result to printing or email. The
 * year list is filled on Loaded, and a year passed in earlier through ApplyYear is selected at
 * that point. Print and email read only _lastResult, which is set only after a successful load.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.UseCases.Accounting;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class IncomeStatementWindow : Window
{
    private readonly GetIncomeStatement _getIncomeStatement;
    /// <summary>
    /// Holds the latest successful load. A failed load leaves the previous value in place, but
    /// Print and Email stay disabled.
    /// </summary>
    private GetIncomeStatement.Result? _lastResult;
    private int? _presetYear;

    public IncomeStatementWindow(GetIncomeStatement getIncomeStatement)
    {
        _getIncomeStatement = getIncomeStatement ?? throw new ArgumentNullException(nameof(getIncomeStatement));
        InitializeComponent();
        this.BtnLoad.Click  += BtnLoad_Click;
        this.BtnClose.Click += BtnClose_Click;
        this.BtnPrint.Click += BtnPrint_Click;
        this.Loaded         += IncomeStatementWindow_Loaded;
    }

    /// <summary>
    /// Before Loaded, the year is only stored and applied when the window loads. Afterwards it is
    /// selected at once.
    /// </summary>
    public void ApplyYear(int year)
    {
        _presetYear = year;
        if (IsLoaded)
            SelectYear(year);
    }

    private void IncomeStatementWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Fills six years, newest first. For current year Y the items are Y, Y-1, …, Y-5, and
        // index 0 is selected by default.
        var currentYear = DateTime.Today.Year;
        for (var y = currentYear; y >= currentYear - 5; y--)
            CmbYear.Items.Add(y);
        if (_presetYear is { } py)
            SelectYear(py);
        else
            CmbYear.SelectedIndex = 0;
    }

    /// <summary>
    /// An existing matching item is selected by index. A year outside the list, such as Y-8, is
    /// inserted at the top and then selected.
    /// </summary>
    private void SelectYear(int year)
    {
        for (var i = 0; i < CmbYear.Items.Count; i++)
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

    /// <summary>
    /// The use case is resolved from a fresh DI scope for each load, and the scope is disposed
    /// after the await.
    /// </summary>
    private async void BtnLoad_Click(object sender, RoutedEventArgs e)
    {
        if (CmbYear.SelectedItem is not int year) return;
        // All four buttons are disabled during the load to block re-entry. The finally block
        // re-enables only Load and Close, so Print and Email return only through the success path.
        BtnLoad.IsEnabled = false; BtnPrint.IsEnabled = false; BtnEmail.IsEnabled = false; BtnClose.IsEnabled = false;
        try
        {
            using var scope = App.Services.CreateScope();
            var uc = scope.ServiceProvider.GetRequiredService<GetIncomeStatement>();
            var result = await uc.ExecuteAsync(year);

            RevenueGrid.ItemsSource = result.RevenueRows.Select(r => new RowVm(r.AccountCode, r.AccountName, r.NetAmount)).ToList();
            ExpenseGrid.ItemsSource = result.ExpenseRows.Select(r => new RowVm(r.AccountCode, r.AccountName, r.NetAmount)).ToList();

            TxtTotalRevenue.Text  = result.TotalRevenue.ToString("N2");
            TxtTotalExpenses.Text = result.TotalExpenses.ToString("N2");
            TxtNetAmount.Text     = result.NetProfitOrLoss.ToString("N2");
            // Zero counts as a profit, so a net of 0.00 is shown green under "NET PROFIT:".
            TxtNetLabel.Text      = result.NetProfitOrLoss >= 0 ? "NET PROFIT:" : "NET LOSS:";
            TxtNetAmount.Foreground = result.NetProfitOrLoss >= 0
                ? new SolidColorBrush(Color.FromRgb(0, 128, 0))
                : new SolidColorBrush(Colors.Red);
            _lastResult = result;
            BtnPrint.IsEnabled  = true;
            BtnEmail.IsEnabled  = true;
        }
        catch (Exception ex)
        {
            // The full exception text, including the stack trace, is shown here, whereas the email
            // path shows only the message.
            MessageBox.Show(this, ex.ToString(), "Income Statement", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnLoad.IsEnabled  = true;
            BtnClose.IsEnabled = true;
        }
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null) return;
        IncomeStatementPrinter.PrintDirect(_lastResult);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null)
        {
            MessageBox.Show(this, "Load the income statement first before emailing.", "Email", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var r = _lastResult;
            var headers = new[] { "Code", "Account", "Amount" };
            var rows = new List<string[]>();
            rows.Add(new[] { "REVENUE", "", "" });
            foreach (var row in r.RevenueRows)
                rows.Add(new[] { row.AccountCode, row.AccountName, row.NetAmount.ToString("N2") });
            rows.Add(new[] { "", "Total Revenue", r.TotalRevenue.ToString("N2") });
            rows.Add(new[] { "EXPENSES", "", "" });
            foreach (var row in r.ExpenseRows)
                rows.Add(new[] { row.AccountCode, row.AccountName, row.NetAmount.ToString("N2") });
            rows.Add(new[] { "", "Total Expenses", r.TotalExpenses.ToString("N2") });
            var netLabel = r.NetProfitOrLoss >= 0 ? "Net Profit" : "Net Loss";
            // The amount is made positive and the label carries the sign, so -1500 becomes "Net
            // Loss" with "1,500.00".
            rows.Add(new[] { "", netLabel, Math.Abs(r.NetProfitOrLoss).ToString("N2") });

            // ConfigureAwait(true) keeps the continuation on the UI thread, which the MessageBox
            // in the catch needs.
            await AccountingReportEmailHelper.SendAsync(
                this, "Income Statement", $"IncomeStatement_FY{r.FinancialYear}",
                $"Financial Year {r.FinancialYear}", headers, rows).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Email Income Statement", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A flat projection of each result row that the grids bind to.
    /// </summary>
    private sealed record RowVm(string AccountCode, string AccountName, decimal NetAmount);
}
