/*
 * Runs the year-end close through GenerateYearEndClosingEntries in two steps. A preview shows the
 * closing and opening journal figures, and an execution posts them after a Yes/No confirmation.
 * Preview runs when the window opens and on its button. In this class Execute is enabled only
 * after a successful preview, so posting always follows one. Both steps share a non-waiting
 * single-slot busy gate, disable buttons while working, and restore them in finally.
 */
using RetailERP.Application.UseCases.Accounting;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class YearEndControlWindow : Window
{
    private readonly GenerateYearEndClosingEntries _generateYearEndClosingEntries;
    /// <summary>
    /// Shared by preview and execution so the two never overlap.
    /// </summary>
    private readonly SemaphoreSlim _busyGate = new(1, 1);

    public YearEndControlWindow(
        GenerateYearEndClosingEntries generateYearEndClosingEntries)
    {
        _generateYearEndClosingEntries = generateYearEndClosingEntries
            ?? throw new ArgumentNullException(nameof(generateYearEndClosingEntries));

        InitializeComponent();
		RetailERP.Presentation.BackOffice.Help.HelpContextHelper.Attach(this, "year-end-howto");
        Loaded += YearEndControlWindow_Loaded;
    }

    private async void YearEndControlWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadPreviewAsync();
    }

    private async void BtnPreview_Click(object sender, RoutedEventArgs e)
    {
        await LoadPreviewAsync();
    }

    private async void BtnExecute_Click(object sender, RoutedEventArgs e)
    {
        // Dropped rather than queued while a preview or another execution holds the gate.
        if (!await TryEnterBusyAsync())
            return;

        try
        {
            // All buttons, Execute included, are disabled before the confirmation dialog, so
            // nothing else can start while the user decides.
            SetBusyUi(true, "Executing year-end...");

            var confirm = MessageBox.Show(
                this,
                "This will execute the controlled year-end posting process." +
                "\n\n" +
                "Proceed only if you have reviewed the preview and you are certain the year-end should be posted now.",
                "Confirm Year-End Execution",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
            {
                // Returning still runs finally, which sets the same text again. Execute stays
                // disabled from the busy state, so after a cancel a new preview is needed before
                // executing.
                SetBusyUi(false, "Year-end execution cancelled.");
                return;
            }

            // Runs only after an explicit Yes. Its result fills the same fields as a preview, plus
            // the two journal numbers shown below.
            var result = await _generateYearEndClosingEntries.ExecuteAsync();

            TxtCurrentFinancialYear.Text = result.CurrentPeriod.FinancialYear.ToString();
            TxtCurrentPeriod.Text = result.CurrentPeriod.PeriodNumber.ToString();
            TxtClosingFinancialYear.Text = result.ClosingFinancialYear.ToString();
            TxtOpeningFinancialYear.Text = result.OpeningFinancialYear.ToString();
            TxtRetainedEarningsAccount.Text = result.RetainedEarningsAccountCode;
            TxtProfitAndLossNetMovement.Text = result.ProfitAndLossNetMovement.ToString("N2");

            // The account grids are emptied here as after a preview, because neither result is
            // bound to them in this window.
            ProfitAndLossAccountsGrid.ItemsSource = null;
            BalanceSheetAccountsGrid.ItemsSource = null;

            TxtClosingLineCount.Text = result.ClosingLineCount.ToString();
            TxtOpeningLineCount.Text = result.OpeningLineCount.ToString();
            TxtClosingTotalDebit.Text = result.ClosingJournalTotalDebit.ToString("N2");
            TxtClosingTotalCredit.Text = result.ClosingJournalTotalCredit.ToString("N2");
            TxtOpeningTotalDebit.Text = result.OpeningJournalTotalDebit.ToString("N2");
            TxtOpeningTotalCredit.Text = result.OpeningJournalTotalCredit.ToString("N2");

            // Replaces the preview warning with the posted journal numbers so the screen records
            // what was created.
            TxtWarning.Text =
                $"Year-end posted successfully. Closing journal: {result.ClosingJournalNumber}. " +
                $"Opening journal: {result.OpeningJournalNumber}.";

            TxtStatus.Text = result.Message;
            // Disabled explicitly after success so one preview cannot lead to a second execution.
            // SetBusyUi(false) in finally does not touch this setting.
            BtnExecute.IsEnabled = false;

            MessageBox.Show(
                this,
                $"Year-end completed successfully.\n\n" +
                $"Closing Journal: {result.ClosingJournalNumber}\n" +
                $"Opening Journal: {result.OpeningJournalNumber}",
                "Year-End Completed",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // On failure the preview figures and warning stay on screen, and Execute remains
            // disabled from the busy state until another preview succeeds.
            TxtStatus.Text = ex.Message;

            MessageBox.Show(
                this,
                ex.Message,
                "Year-End Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SetBusyUi(false, TxtStatus.Text);
            ExitBusy();
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async Task LoadPreviewAsync()
    {
        if (!await TryEnterBusyAsync())
            return;

        try
        {
            SetBusyUi(true, "Loading year-end preview...");

            var result = await _generateYearEndClosingEntries.PreviewAsync();

            TxtCurrentFinancialYear.Text = result.CurrentPeriod.FinancialYear.ToString();
            TxtCurrentPeriod.Text = result.CurrentPeriod.PeriodNumber.ToString();
            TxtClosingFinancialYear.Text = result.ClosingFinancialYear.ToString();
            TxtOpeningFinancialYear.Text = result.OpeningFinancialYear.ToString();
            TxtRetainedEarningsAccount.Text = result.RetainedEarningsAccountCode;
            // N2 gives two decimals with group separators in the current culture, e.g. -1500 shows
            // as "-1,500.00" under en-US.
            TxtProfitAndLossNetMovement.Text = result.ProfitAndLossNetMovement.ToString("N2");

            TxtClosingLineCount.Text = result.ClosingLineCount.ToString();
            TxtOpeningLineCount.Text = result.OpeningLineCount.ToString();
            TxtClosingTotalDebit.Text = result.ClosingJournalTotalDebit.ToString("N2");
            TxtClosingTotalCredit.Text = result.ClosingJournalTotalCredit.ToString("N2");
            TxtOpeningTotalDebit.Text = result.OpeningJournalTotalDebit.ToString("N2");
            TxtOpeningTotalCredit.Text = result.OpeningJournalTotalCredit.ToString("N2");

            TxtWarning.Text =
                "Warning: executing year-end will post the closing journal and the opening balance journal. " +
                "Review the totals carefully before confirming.";

            TxtStatus.Text = result.Message;

            ProfitAndLossAccountsGrid.ItemsSource = null;
            BalanceSheetAccountsGrid.ItemsSource = null;

            // The only place in this class that enables Execute, so an execution always needs a
            // successful preview first.
            BtnExecute.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // A failed preview blanks the figures and grids and switches Execute off, so no one
            // can confirm against stale totals.
            ClearPreviewFields();

            TxtStatus.Text = ex.Message;
            TxtWarning.Text = ex.Message;
            BtnExecute.IsEnabled = false;

            MessageBox.Show(
                this,
                ex.Message,
                "Year-End Preview Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Restores Preview and Close while keeping the status text just set.
            SetBusyUi(false, TxtStatus.Text);
            ExitBusy();
        }
    }

    private void ClearPreviewFields()
    {
        TxtCurrentFinancialYear.Text = string.Empty;
        TxtCurrentPeriod.Text = string.Empty;
        TxtClosingFinancialYear.Text = string.Empty;
        TxtOpeningFinancialYear.Text = string.Empty;
        TxtRetainedEarningsAccount.Text = string.Empty;
        TxtProfitAndLossNetMovement.Text = string.Empty;

        TxtClosingLineCount.Text = string.Empty;
        TxtOpeningLineCount.Text = string.Empty;
        TxtClosingTotalDebit.Text = string.Empty;
        TxtClosingTotalCredit.Text = string.Empty;
        TxtOpeningTotalDebit.Text = string.Empty;
        TxtOpeningTotalCredit.Text = string.Empty;

        ProfitAndLossAccountsGrid.ItemsSource = null;
        BalanceSheetAccountsGrid.ItemsSource = null;
    }

    /// <summary>
    /// Execute is handled separately. Going busy forces it off, but leaving busy does not turn it
    /// back on, so each operation's own code decides its final state.
    /// </summary>
    private void SetBusyUi(bool isBusy, string statusText)
    {
        BtnPreview.IsEnabled = !isBusy;
        BtnClose.IsEnabled = !isBusy;

        if (isBusy)
            BtnExecute.IsEnabled = false;

        TxtStatus.Text = statusText;
    }

    private async Task<bool> TryEnterBusyAsync()
    {
        // A zero timeout returns true at once if the slot is free and false if it is held. It
        // never waits.
        return await _busyGate.WaitAsync(0);
    }

    private void ExitBusy()
    {
        // Releases only when the slot is held, keeping the count at most one so Release cannot
        // throw SemaphoreFullException.
        if (_busyGate.CurrentCount == 0)
            _busyGate.Release();
    }
}
