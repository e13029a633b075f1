/*
 * Shows the active financial period and a grid of the periods the repository returns for the years
 * before, of and after it, and opens the period control dialog on request. Loading, refreshing and
 * opening the dialog all pass through one non-blocking gate. While one of them runs, the others
 * return without doing anything. The grid is built period by period through next-period lookups,
 * each awaited on the UI thread so controls can be written afterwards. Once the dialog closes and
 * the gate is released, the dashboard reloads.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Presentation.BackOffice.Help;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class PeriodControlDashboardWindow : Window
{
    /// <summary>
    /// Only this repository is queried here; the two use cases below are just handed to the dialog
    /// opened from this window.
    /// </summary>
    private readonly IAccountingRepository _accountingRepository;
    private readonly GetCurrentFinancialPeriod _getCurrentFinancialPeriod;
    private readonly CloseFinancialPeriod _closeFinancialPeriod;

    public PeriodControlDashboardWindow(
        IAccountingRepository accountingRepository,
        GetCurrentFinancialPeriod getCurrentFinancialPeriod,
        CloseFinancialPeriod closeFinancialPeriod)
    {
        _accountingRepository = accountingRepository ?? throw new ArgumentNullException(nameof(accountingRepository));
        _getCurrentFinancialPeriod = getCurrentFinancialPeriod ?? throw new ArgumentNullException(nameof(getCurrentFinancialPeriod));
        _closeFinancialPeriod = closeFinancialPeriod ?? throw new ArgumentNullException(nameof(closeFinancialPeriod));

        InitializeComponent();

        Loaded += PeriodControlDashboardWindow_Loaded;
    }

    private async void PeriodControlDashboardWindow_Loaded(
        object sender,
        RoutedEventArgs e)
    {
        await LoadDashboardAsync();
    }

    private async void BtnRefresh_Click(
        object sender,
        RoutedEventArgs e)
    {
        await LoadDashboardAsync();
    }

    private async void BtnOpenControl_Click(
        object sender,
        RoutedEventArgs e)
    {
        // If a load or another open is in progress, the click is dropped, not queued.
        if (!await TryEnterBusyAsync())
        {
            return;
        }

        bool reloadDashboard = false;

        try
        {
            SetBusyUi(
                isBusy: true,
                statusText: "Opening period control...");

            var window = new PeriodControlWindow(
                _getCurrentFinancialPeriod,
                _closeFinancialPeriod)
            {
                Owner = this
            };

            window.ShowDialog();

            // This is set only when the dialog returns normally. The reload waits until the
            // finally block has released the gate, since LoadDashboardAsync would otherwise fail
            // to enter it and return without loading.
            reloadDashboard = true;
        }
        catch (Exception ex)
        {
            TxtStatus.Text = ex.Message;

            MessageBox.Show(
                this,
                ex.Message,
                "Period Control Dashboard Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Passing the current status text back keeps whatever message the try or catch left
            // there while the buttons are re-enabled.
            SetBusyUi(
                isBusy: false,
                statusText: TxtStatus.Text);

            ExitBusy();
        }

        if (reloadDashboard)
        {
            await LoadDashboardAsync();
        }
    }

    private void BtnClose_Click(
        object sender,
        RoutedEventArgs e)
    {
        Close();
    }

    private async Task LoadDashboardAsync()
    {
        if (!await TryEnterBusyAsync())
        {
            return;
        }

        try
        {
            SetBusyUi(
                isBusy: true,
                statusText: "Loading financial period dashboard...");

            // ConfigureAwait(true) resumes on the UI thread, which the control updates that follow
            // require.
            FinancialPeriodDto? currentPeriod =
                await _accountingRepository
                    .GetCurrentFinancialPeriodAsync()
                    .ConfigureAwait(true);

            if (currentPeriod is null)
            {
                ClearDashboard();

                TxtStatus.Text = "No active financial period found.";
                // Returning here still runs the finally block, which re-enables the buttons and
                // releases the gate.
                return;
            }

            TxtCurrentFinancialYear.Text =
                currentPeriod.FinancialYear.ToString();

            TxtCurrentPeriod.Text =
                currentPeriod.PeriodNumber.ToString();

            TxtCurrentRange.Text =
                $"{currentPeriod.StartDate:dd MMM yyyy} to {currentPeriod.EndDate:dd MMM yyyy}";

            TxtCurrentStatus.Text =
                BuildStatusText(
                    currentPeriod.IsCurrent,
                    currentPeriod.IsClosed);

            IReadOnlyList<FinancialPeriodDashboardRow> rows =
                await LoadPeriodsForDashboardAsync(currentPeriod.FinancialYear)
                    .ConfigureAwait(true);

            PeriodsGrid.ItemsSource = rows;

            TxtStatus.Text =
                $"Loaded {rows.Count} financial periods around current FY {currentPeriod.FinancialYear}.";
        }
        catch (Exception ex)
        {
            ClearDashboard();

            TxtStatus.Text = ex.Message;

            MessageBox.Show(
                this,
                ex.Message,
                "Period Control Dashboard Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SetBusyUi(
                isBusy: false,
                statusText: TxtStatus.Text);

            ExitBusy();
        }
    }

    private async Task<IReadOnlyList<FinancialPeriodDashboardRow>> LoadPeriodsForDashboardAsync(
        int currentFinancialYear)
    {
        var rows = new List<FinancialPeriodDashboardRow>();

        // Years at or below zero are dropped, so a current FY of 1 yields only years 1 and 2.
        // Distinct and OrderBy keep the list unique and ascending.
        var financialYears =
            new[]
            {
                currentFinancialYear - 1,
                currentFinancialYear,
                currentFinancialYear + 1
            }
            .Where(y => y > 0)
            .Distinct()
            .OrderBy(y => y)
            .ToList();

        foreach (int year in financialYears)
        {
            // Each year is probed for periods 1 to 12 one at a time, giving up to 36 sequential
            // repository calls. A null result leaves that slot out of the grid.
            for (int periodNumber = 1; periodNumber <= 12; periodNumber++)
            {
                FinancialPeriodDto? period =
                    await GetFinancialPeriodAsync(
                            year,
                            periodNumber)
                        .ConfigureAwait(true);

                if (period is null)
                {
                    continue;
                }

                rows.Add(
                    new FinancialPeriodDashboardRow(
                        Id: period.Id,
                        FinancialYear: period.FinancialYear,
                        PeriodNumber: period.PeriodNumber,
                        StartDate: period.StartDate,
                        EndDate: period.EndDate,
                        IsCurrent: period.IsCurrent,
                        IsClosed: period.IsClosed,
                        StatusText: BuildStatusText(
                            period.IsCurrent,
                            period.IsClosed)));
            }
        }

        return rows
            .OrderBy(x => x.FinancialYear)
            .ThenBy(x => x.PeriodNumber)
            .ToList();
    }

    /// <summary>
    /// Finds a period by asking the repository for the one after its predecessor. For example,
    /// period 5 of FY 2025 is requested as the next period after (2025, 4), and the result is
    /// returned as given.
    /// </summary>
    private async Task<FinancialPeriodDto?> GetFinancialPeriodAsync(
        int financialYear,
        int periodNumber)
    {
        if (periodNumber < 1 || periodNumber > 12)
        {
            return null;
        }

        // Period 1 has no predecessor in the same year, so FY 2025 period 1 is requested as the
        // next after (2024, 12). The answer is kept only if it is period 1 of 2025; otherwise this
        // returns null.
        if (periodNumber == 1)
        {
            FinancialPeriodDto? previousYearPeriod =
                await _accountingRepository
                    .GetNextFinancialPeriodAsync(
                        financialYear - 1,
                        12)
                    .ConfigureAwait(true);

            if (previousYearPeriod is not null &&
                previousYearPeriod.FinancialYear == financialYear &&
                previousYearPeriod.PeriodNumber == 1)
            {
                return previousYearPeriod;
            }

            return null;
        }

        return await _accountingRepository
            .GetNextFinancialPeriodAsync(
                financialYear,
                periodNumber - 1)
            .ConfigureAwait(true);
    }

    /// <summary>
    /// The combined case is checked first, so a period that is both current and closed reads
    /// "Current / Closed" rather than just "Current".
    /// </summary>
    private static string BuildStatusText(
        bool isCurrent,
        bool isClosed)
    {
        if (isCurrent && isClosed)
        {
            return "Current / Closed";
        }

        if (isCurrent)
        {
            return "Current";
        }

        if (isClosed)
        {
            return "Closed";
        }

        return "Open";
    }

    /// <summary>
    /// Used when no period is found or a load fails, so values from an earlier load are not left on
    /// screen.
    /// </summary>
    private void ClearDashboard()
    {
        TxtCurrentFinancialYear.Text = string.Empty;
        TxtCurrentPeriod.Text = string.Empty;
        TxtCurrentRange.Text = string.Empty;
        TxtCurrentStatus.Text = string.Empty;

        PeriodsGrid.ItemsSource = null;
    }

    /// <summary>
    /// The status text is always overwritten, so callers that only want to toggle the buttons pass
    /// the existing text.
    /// </summary>
    private void SetBusyUi(
        bool isBusy,
        string statusText)
    {
        BtnRefresh.IsEnabled = !isBusy;
        BtnOpenControl.IsEnabled = !isBusy;
        BtnClose.IsEnabled = !isBusy;

        TxtStatus.Text = statusText;
    }

    /// <summary>
    /// With an initial and maximum count of one, at most one load or dialog open holds the gate at
    /// a time.
    /// </summary>
    private readonly SemaphoreSlim _busyGate = new(1, 1);

    private async Task<bool> TryEnterBusyAsync()
    {
        // A zero timeout makes this a try-enter that returns false at once if the gate is held.
        return await _busyGate
            .WaitAsync(0)
            .ConfigureAwait(true);
    }

    private void ExitBusy()
    {
        // Releasing only when the count is zero stops a second release from exceeding the maximum
        // of one, which would throw.
        if (_busyGate.CurrentCount == 0)
        {
            _busyGate.Release();
        }
    }

    /// <summary>
    /// This is the grid row for one period, with its status label computed when the row is built.
    /// </summary>
    private sealed record FinancialPeriodDashboardRow(
        Guid Id,
        int FinancialYear,
        int PeriodNumber,
        DateTime StartDate,
        DateTime EndDate,
        bool IsCurrent,
        bool IsClosed,
        string StatusText);
}
