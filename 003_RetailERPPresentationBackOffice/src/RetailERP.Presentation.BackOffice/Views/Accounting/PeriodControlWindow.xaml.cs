/*
 * Lets the user view the active financial period and close it, after a confirmation, through the
 * two use cases passed in. Every load reads the current period fresh and rebinds the labels, which
 * also decides whether the close button is enabled. A close attempt ends with a reload whether it
 * succeeds, fails, is declined or finds no period. That reload keeps the messages the attempt
 * produced.
 */
using System.Windows;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Presentation.BackOffice.Help;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class PeriodControlWindow : Window
{
    private readonly GetCurrentFinancialPeriod _getCurrentFinancialPeriod;
    private readonly CloseFinancialPeriod _closeFinancialPeriod;

    public PeriodControlWindow(
        GetCurrentFinancialPeriod getCurrentFinancialPeriod,
        CloseFinancialPeriod closeFinancialPeriod)
    {
        _getCurrentFinancialPeriod = getCurrentFinancialPeriod ?? throw new ArgumentNullException(nameof(getCurrentFinancialPeriod));
        _closeFinancialPeriod = closeFinancialPeriod ?? throw new ArgumentNullException(nameof(closeFinancialPeriod));

        InitializeComponent();
        
        // Links this window to a help topic by its key.
        HelpContextHelper.Attach(this, "month-end-howto");
    
        
        Loaded += PeriodControlWindow_Loaded;
    }

    private async void PeriodControlWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadCurrentPeriodAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadCurrentPeriodAsync();
    }

    private async void ClosePeriodButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ClearMessages();
            SetBusyState(isBusy: true);

            // The current period is read again at click time, so the confirmation shows the period
            // as it is now rather than as last displayed.
            FinancialPeriodDto? current =
                await _getCurrentFinancialPeriod.ExecuteAsync();

            if (current is null)
            {
                MessageBox.Show(
                    "No active financial period was found.",
                    "Financial Period Control",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // Returning still runs the finally block, which reloads once more.
                await LoadCurrentPeriodAsync();
                return;
            }

            // No is the default button, so pressing Enter does not close the period.
            MessageBoxResult confirmation = MessageBox.Show(
                $"You are about to close the current financial period.\n\n" +
                $"Financial Year: {current.FinancialYear}\n" +
                $"Period: {current.PeriodNumber}\n" +
                $"Range: {current.StartDate:dd MMM yyyy} to {current.EndDate:dd MMM yyyy}\n\n" +
                $"This will mark the current period as closed and activate the next period.\n\n" +
                $"Do you want to continue?",
                "Confirm Period Close",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);

            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }

            // The use case returns the period that is active after the close, and the result
            // message reports it.
            FinancialPeriodDto nextPeriod =
                await _closeFinancialPeriod.ExecuteAsync();

            ResultTextBlock.Text =
                $"Period close completed successfully. " +
                $"Current active period is now FY {nextPeriod.FinancialYear} Period {nextPeriod.PeriodNumber}.";
        }
        catch (Exception ex)
        {
            WarningTextBlock.Text = ex.Message;

            MessageBox.Show(
                ex.Message,
                "Financial Period Control",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SetBusyState(isBusy: false);

            // LoadCurrentPeriodAsync clears both message blocks, so their text is saved first and
            // put back afterwards.
            string resultText = ResultTextBlock.Text;
            string warningText = WarningTextBlock.Text;

            await LoadCurrentPeriodAsync();

            ResultTextBlock.Text = resultText;
            // A warning from the reload itself takes precedence. The earlier warning is restored
            // only if the reload left none.
            if (string.IsNullOrEmpty(WarningTextBlock.Text))
            {
                WarningTextBlock.Text = warningText;
            }
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async Task LoadCurrentPeriodAsync()
    {
        try
        {
            ClearMessages();
            SetBusyState(isBusy: true);

            FinancialPeriodDto? current =
                await _getCurrentFinancialPeriod.ExecuteAsync();

            // A null result is valid and shows the no-period state rather than raising an error.
            BindCurrentPeriod(current);
        }
        catch (Exception ex)
        {
            BindCurrentPeriod(null);
            WarningTextBlock.Text = ex.Message;

            MessageBox.Show(
                ex.Message,
                "Financial Period Control",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SetBusyState(isBusy: false);
        }
    }

    private void BindCurrentPeriod(FinancialPeriodDto? period)
    {
        if (period is null)
        {
            FinancialYearTextBlock.Text = "-";
            PeriodNumberTextBlock.Text = "-";
            DateRangeTextBlock.Text = "-";
            StatusTextBlock.Text = "No active financial period";
            ClosePeriodButton.IsEnabled = false;
            return;
        }

        FinancialYearTextBlock.Text = period.FinancialYear.ToString();
        PeriodNumberTextBlock.Text = period.PeriodNumber.ToString();
        DateRangeTextBlock.Text =
            $"{period.StartDate:dd MMM yyyy} to {period.EndDate:dd MMM yyyy}";
        // Only IsClosed is shown here, and the close button is enabled only for a period that is
        // still open.
        StatusTextBlock.Text = period.IsClosed ? "Closed" : "Open";

        ClosePeriodButton.IsEnabled = !period.IsClosed;
    }

    private void ClearMessages()
    {
        ResultTextBlock.Text = string.Empty;
        WarningTextBlock.Text = string.Empty;
    }

    private void SetBusyState(bool isBusy)
    {
        RefreshButton.IsEnabled = !isBusy;
        // This can disable the button but never enable it. When isBusy is false the value stays as
        // it was, so after busy ends the button keeps whatever state BindCurrentPeriod last set.
        ClosePeriodButton.IsEnabled = !isBusy && ClosePeriodButton.IsEnabled;
        CloseButton.IsEnabled = !isBusy;
        Cursor = isBusy ? System.Windows.Input.Cursors.Wait : System.Windows.Input.Cursors.Arrow;
    }
}
