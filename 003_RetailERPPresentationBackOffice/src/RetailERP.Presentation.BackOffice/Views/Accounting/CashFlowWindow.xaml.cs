/*
 * Shows a cash flow statement for a chosen financial year in a window. When the window loads, the
 * year list is filled; the Load button gets the statement from a fresh dependency-injection scope,
 * fills three grids and four total text blocks, and keeps the result. Print and Email work only
 * from that kept result, so they are enabled only after a successful load. Email turns the result
 * into a two-column table of section headings, lines and totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.UseCases.Accounting;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class CashFlowWindow : Window
{
    private readonly GetCashFlowStatement _getCashFlowStatement;
    private GetCashFlowStatement.Result? _lastResult;

    public CashFlowWindow(GetCashFlowStatement getCashFlowStatement)
    {
        _getCashFlowStatement = getCashFlowStatement
            ?? throw new ArgumentNullException(nameof(getCashFlowStatement));
        InitializeComponent();
        BtnLoad.Click  += BtnLoad_Click;
        BtnClose.Click += BtnClose_Click;
        BtnPrint.Click += BtnPrint_Click;
        BtnEmail.Click += BtnEmail_Click;
        Loaded         += CashFlowWindow_Loaded;
    }

    private void CashFlowWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var currentYear = DateTime.Today.Year;
        // Adds six years, newest first: the current year and the five before it. Index 0 is
        // therefore the current year.
        for (int year = currentYear; year >= currentYear - 5; year--)
            CmbYear.Items.Add(year);
        CmbYear.SelectedIndex = 0;
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e)
    {
        // SelectedItem holds a boxed int, so this check fails and nothing happens when no year is
        // selected.
        if (CmbYear.SelectedItem is not int year) return;
        // Every button is disabled during the await, so a second load, a close, or a print of
        // stale data cannot start mid-request.
        BtnLoad.IsEnabled  = false;
        BtnPrint.IsEnabled = false;
        BtnEmail.IsEnabled = false;
        BtnClose.IsEnabled = false;
        try
        {
            // The scope and the use case resolved from it are disposed when the try block ends,
            // after the awaited call finishes.
            using var scope  = App.Services.CreateScope();
            var       result = await scope.ServiceProvider
                .GetRequiredService<GetCashFlowStatement>()
                .ExecuteAsync(year);

            // The operating section always starts with net profit or loss, followed by each
            // adjustment in the order returned.
            var operatingRows = new List<RowVm>
            {
                new("Net Profit / (Loss)", result.NetProfitOrLoss),
            };
            foreach (var adj in result.OperatingAdjustments)
                operatingRows.Add(new RowVm(adj.Description, adj.Amount));
            OperatingGrid.ItemsSource = operatingRows;

            InvestingGrid.ItemsSource = result.InvestingActivities
                .Select(x => new RowVm(x.Description, x.Amount)).ToList();
            FinancingGrid.ItemsSource = result.FinancingActivities
                .Select(x => new RowVm(x.Description, x.Amount)).ToList();

            TxtNetOperating.Text  = result.NetCashFromOperations.ToString("N2");
            TxtNetInvesting.Text  = result.NetCashFromInvesting.ToString("N2");
            TxtNetFinancing.Text  = result.NetCashFromFinancing.ToString("N2");
            TxtNetChange.Text     = result.NetChangeInCash.ToString("N2");
            // A zero or positive net change is shown in green, a negative one in red.
            TxtNetChange.Foreground = result.NetChangeInCash >= 0
                ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0, 128, 0))
                : new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Colors.Red);

            // The result is stored only after every control has been filled. After a failed load,
            // Print and Email stay disabled even though an earlier result may still be held here.
            _lastResult        = result;
            BtnPrint.IsEnabled = true;
            BtnEmail.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // The full exception text, including the stack trace, is shown here, unlike the email
            // handler, which shows only the message.
            MessageBox.Show(this, ex.ToString(), "Cash Flow Statement",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Load and Close are enabled again whether the load succeeded or failed.
            BtnLoad.IsEnabled  = true;
            BtnClose.IsEnabled = true;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing until a statement has been loaded.
        if (_lastResult is null) return;
        CashFlowPrinter.PrintDirect(_lastResult);
    }

    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult is null)
        {
            MessageBox.Show(this,
                "Load the cash flow statement first before emailing.",
                "Email", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            var r = _lastResult;
            var headers = new[] { "Description", "Amount" };
            // A row with an empty amount cell is a section heading. Each section's lines are
            // followed by its net total row.
            var rows = new List<string[]>
            {
                new[] { "OPERATING ACTIVITIES", "" },
                new[] { "Net Profit / (Loss)", r.NetProfitOrLoss.ToString("N2") },
            };
            foreach (var adj in r.OperatingAdjustments)
                rows.Add(new[] { adj.Description, adj.Amount.ToString("N2") });
            rows.Add(new[] { "Net Cash from Operations", r.NetCashFromOperations.ToString("N2") });
            rows.Add(new[] { "INVESTING ACTIVITIES", "" });
            foreach (var inv in r.InvestingActivities)
                rows.Add(new[] { inv.Description, inv.Amount.ToString("N2") });
            rows.Add(new[] { "Net Cash from Investing", r.NetCashFromInvesting.ToString("N2") });
            rows.Add(new[] { "FINANCING ACTIVITIES", "" });
            foreach (var fin in r.FinancingActivities)
                rows.Add(new[] { fin.Description, fin.Amount.ToString("N2") });
            rows.Add(new[] { "Net Cash from Financing", r.NetCashFromFinancing.ToString("N2") });
            rows.Add(new[] { "Net Change in Cash", r.NetChangeInCash.ToString("N2") });

            // The second name passed, for example "CashFlow_FY" followed by the year, is built
            // from the year stored in the result, not from the current combo box selection.
            await AccountingReportEmailHelper.SendAsync(
                this, "Cash Flow Statement",
                $"CashFlow_FY{r.FinancialYear}",
                $"Financial Year {r.FinancialYear}",
                headers, rows);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Email Cash Flow Statement",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// One row shape serves all three grids: a description and a decimal amount.
    /// </summary>
    private sealed record RowVm(string Description, decimal Amount);
}
