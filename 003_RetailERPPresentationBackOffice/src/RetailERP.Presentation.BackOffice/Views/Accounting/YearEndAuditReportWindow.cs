/*
 * Shows the year-end audit figures from GetYearEndAuditReport and saves the text from
 * ExportYearEndAuditReport to a file chosen in a save dialog. Loading runs when the window opens
 * and on Refresh, and export runs on its own button. Both paths share one busy gate, which they
 * try to take without waiting. While working they disable the buttons and show a status line.
 * Errors go to the status texts and a message box, and the finally block re-enables the buttons
 * and releases the gate.
 */
using Microsoft.Win32;
using RetailERP.Application.UseCases.Accounting;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class YearEndAuditReportWindow : Window
{
    private readonly GetYearEndAuditReport _getYearEndAuditReport;
    private readonly ExportYearEndAuditReport _exportYearEndAuditReport;
    /// <summary>
    /// One-slot gate shared by loading and exporting, so at most one of them runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _busyGate = new(1, 1);

    public YearEndAuditReportWindow(
        GetYearEndAuditReport getYearEndAuditReport,
        ExportYearEndAuditReport exportYearEndAuditReport)
    {
        _getYearEndAuditReport = getYearEndAuditReport
            ?? throw new ArgumentNullException(nameof(getYearEndAuditReport));

        _exportYearEndAuditReport = exportYearEndAuditReport
            ?? throw new ArgumentNullException(nameof(exportYearEndAuditReport));

        InitializeComponent();
        // The first load is tied to Loaded, so the report is fetched once the window is shown
        // rather than during construction.
        Loaded += YearEndAuditReportWindow_Loaded;
    }

    private async void YearEndAuditReportWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // An event handler must be async void. LoadReportAsync catches failures from the use case
        // itself, so they are shown to the user instead of reaching the dispatcher.
        await LoadReportAsync();
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadReportAsync();
    }

    private async void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        // A click while a load or export holds the gate is dropped rather than queued.
        if (!await TryEnterBusyAsync())
            return;

        try
        {
            SetBusyUi(true, "Preparing year-end audit export...");

            // The export content and suggested file name are produced before the dialog opens, so
            // this call runs even if the user then cancels.
            var exportResult = await _exportYearEndAuditReport.ExecuteAsync();

            var saveFileDialog = new SaveFileDialog
            {
                Title = "Export Year-End Audit Report",
                FileName = exportResult.FileName,
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                DefaultExt = ".csv",
                AddExtension = true,
                OverwritePrompt = true
            };

            var dialogResult = saveFileDialog.ShowDialog(this);

            // ShowDialog returns a nullable bool, and both false and null are treated as cancel.
            if (dialogResult != true)
            {
                TxtStatus.Text = "Export cancelled.";
                // Returning here still runs finally, which re-enables the buttons and keeps
                // "Export cancelled." as the status.
                return;
            }

            // Writes the whole content in one call, replacing any existing file, since the dialog
            // has already asked before overwriting.
            File.WriteAllText(saveFileDialog.FileName, exportResult.Content);

            TxtStatus.Text = $"Exported year-end audit report to {saveFileDialog.FileName}.";

            MessageBox.Show(
                this,
                $"Year-end audit report exported successfully.\n\n{saveFileDialog.FileName}",
                "Export Complete",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            TxtStatus.Text = ex.Message;
            // Unlike a failed load, a failed export leaves the loaded figures on screen and only
            // replaces the status and summary text.
            TxtStatusSummary.Text = ex.Message;

            MessageBox.Show(
                this,
                ex.Message,
                "Year-End Audit Export Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Passes the current status text back in, so the message set above stays visible once
            // the buttons are re-enabled.
            SetBusyUi(false, TxtStatus.Text);
            ExitBusy();
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async Task LoadReportAsync()
    {
        if (!await TryEnterBusyAsync())
            return;

        try
        {
            SetBusyUi(true, "Loading year-end audit report...");

            var result = await _getYearEndAuditReport.ExecuteAsync();

            TxtCurrentFinancialYear.Text = result.CurrentPeriod.FinancialYear.ToString();
            TxtCurrentPeriod.Text = result.CurrentPeriod.PeriodNumber.ToString();
            TxtClosingFinancialYear.Text = result.ClosingFinancialYear.ToString();
            TxtOpeningFinancialYear.Text = result.OpeningFinancialYear.ToString();
            TxtRetainedEarningsAccount.Text = result.RetainedEarningsAccountCode;
            TxtRetainedEarningsName.Text = result.RetainedEarningsAccountName;
            // N2 gives two decimals with group separators in the current culture, e.g. 1234.5
            // shows as "1,234.50" under en-US.
            TxtProfitAndLossNetMovement.Text = result.ProfitAndLossNetMovement.ToString("N2");
            TxtStatusSummary.Text = result.Message;

            TxtProfitAndLossAccountCount.Text = result.ProfitAndLossAccountCount.ToString();
            TxtBalanceSheetAccountCount.Text = result.BalanceSheetAccountCount.ToString();
            TxtProfitAndLossTotalDebit.Text = result.ProfitAndLossTotalDebit.ToString("N2");
            TxtProfitAndLossTotalCredit.Text = result.ProfitAndLossTotalCredit.ToString("N2");
            TxtBalanceSheetTotalDebit.Text = result.BalanceSheetTotalDebit.ToString("N2");
            TxtBalanceSheetTotalCredit.Text = result.BalanceSheetTotalCredit.ToString("N2");

            ProfitAndLossAccountsGrid.ItemsSource = result.ProfitAndLossAccounts;
            BalanceSheetAccountsGrid.ItemsSource = result.BalanceSheetAccounts;

            TxtStatus.Text = result.Message;
        }
        catch (Exception ex)
        {
            // A failed load blanks every field and grid so figures from an earlier load are not
            // shown beside the error.
            ClearFields();

            TxtStatus.Text = ex.Message;
            TxtStatusSummary.Text = ex.Message;

            MessageBox.Show(
                this,
                ex.Message,
                "Year-End Audit Report Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SetBusyUi(false, TxtStatus.Text);
            ExitBusy();
        }
    }

    private void ClearFields()
    {
        TxtCurrentFinancialYear.Text = string.Empty;
        TxtCurrentPeriod.Text = string.Empty;
        TxtClosingFinancialYear.Text = string.Empty;
        TxtOpeningFinancialYear.Text = string.Empty;
        TxtRetainedEarningsAccount.Text = string.Empty;
        TxtRetainedEarningsName.Text = string.Empty;
        TxtProfitAndLossNetMovement.Text = string.Empty;
        TxtStatusSummary.Text = string.Empty;

        TxtProfitAndLossAccountCount.Text = string.Empty;
        TxtBalanceSheetAccountCount.Text = string.Empty;
        TxtProfitAndLossTotalDebit.Text = string.Empty;
        TxtProfitAndLossTotalCredit.Text = string.Empty;
        TxtBalanceSheetTotalDebit.Text = string.Empty;
        TxtBalanceSheetTotalCredit.Text = string.Empty;

        ProfitAndLossAccountsGrid.ItemsSource = null;
        BalanceSheetAccountsGrid.ItemsSource = null;
    }

    private void SetBusyUi(bool isBusy, string statusText)
    {
        BtnRefresh.IsEnabled = !isBusy;
        BtnExport.IsEnabled = !isBusy;
        BtnClose.IsEnabled = !isBusy;

        TxtStatus.Text = statusText;
    }

    private async Task<bool> TryEnterBusyAsync()
    {
        // A zero timeout makes WaitAsync finish at once: true if the slot was free, false if it is
        // held.
        return await _busyGate.WaitAsync(0);
    }

    private void ExitBusy()
    {
        // Releases only when the slot is taken, so the count never exceeds one and Release cannot
        // throw SemaphoreFullException.
        if (_busyGate.CurrentCount == 0)
            _busyGate.Release();
    }
}
