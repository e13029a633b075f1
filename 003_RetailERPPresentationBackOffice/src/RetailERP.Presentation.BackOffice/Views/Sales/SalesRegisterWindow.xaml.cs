/*
 * Loads a sales register for a chosen date range, shows it in a grid with totals, and prints a
 * preview of the loaded rows. The constructor fills the year and period lists and sets defaults.
 * On load, the window asks for the current financial period and selects year-to-date. Period
 * changes are turned into dates in the two date pickers through ResolveFinancialPeriodDateRange.
 * Two flags separate dates written by code from dates the user edits. Loading prefers whatever the
 * pickers hold and falls back to a period lookup, and printing reuses the rows bound to the grid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Sales;
using RetailERP.Presentation.BackOffice.Printing;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

public partial class SalesRegisterWindow : Window
{
    private readonly GetSalesRegister _register;
    private readonly ResolveFinancialPeriodDateRange _periodDateRange;
    private readonly GetCurrentFinancialPeriod _currentFinancialPeriod;

    /// <summary>
    /// Set while code writes the date pickers, so that ManualDate_Changed and
    /// PeriodFilter_SelectionChanged ignore those writes.
    /// </summary>
    private bool _syncingPeriodDates;
    /// <summary>
    /// Becomes true when the user edits a date picker after load, and is cleared whenever the
    /// pickers are refilled from the periods; ResolveReportDateRangeAsync reads it to decide
    /// whether an empty picker is an error.
    /// </summary>
    private bool _useManualDates;

    public SalesRegisterWindow(
        GetSalesRegister register,
        ResolveFinancialPeriodDateRange periodDateRange,
        GetCurrentFinancialPeriod currentFinancialPeriod)
    {
        _register = register ?? throw new ArgumentNullException(nameof(register));
        _periodDateRange = periodDateRange ?? throw new ArgumentNullException(nameof(periodDateRange));
        _currentFinancialPeriod = currentFinancialPeriod ?? throw new ArgumentNullException(nameof(currentFinancialPeriod));

        InitializeComponent();
        RetailERP.Presentation.BackOffice.Help.HelpContextHelper.Attach(this, "sales-register");
        // Handlers are attached before the Initialise calls, so those calls raise selection
        // events; PeriodFilter_SelectionChanged returns early then because IsLoaded is still
        // false.
        BtnClose.Click += BtnClose_Click;
        ReportComboBox.SelectionChanged += ReportComboBox_SelectionChanged;
        YearComboBox.SelectionChanged += PeriodFilter_SelectionChanged;
        FromPeriodComboBox.SelectionChanged += PeriodFilter_SelectionChanged;
        ToPeriodComboBox.SelectionChanged += PeriodFilter_SelectionChanged;

        InitialiseYearOptions();
        InitialisePeriodOptions();
        InitialiseDefaultSelections();
        ApplyModeState();
        Loaded += SalesRegisterWindow_Loaded;
    }

    private async void SalesRegisterWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below need.
            var current = await _currentFinancialPeriod.ExecuteAsync(CancellationToken.None).ConfigureAwait(true);
            // With no current period, the defaults stay: the newest year, periods 1 to 12, and 1
            // January to today in the pickers.
            if (current is null)
                return;

            // SelectYear does nothing if the financial year is not one of the six listed years,
            // leaving the previous year selected.
            SelectYear(current.FinancialYear);
            // Selects year-to-date: for current period 4, From is Period 01 and To is Period 04;
            // the explicit sync afterwards makes the pickers match the final combination.
            SelectPeriod(FromPeriodComboBox, 1);
            SelectPeriod(ToPeriodComboBox, current.PeriodNumber);
            await SyncDatesFromSelectedPeriodsAsync().ConfigureAwait(true);
        }
        catch
        {
            // Leave defaults if current period cannot be resolved.
        }
    }

    /// <summary>
    /// Lists the current calendar year and the five before it, newest first: for year Y, the
    /// entries run from Y down to Y−5. Tag holds the int read by GetSelectedYear and SelectYear.
    /// </summary>
    private void InitialiseYearOptions()
    {
        YearComboBox.Items.Clear();

        var current = DateTime.Today.Year;
        for (var year = current; year >= current - 5; year--)
        {
            YearComboBox.Items.Add(new ComboBoxItem
            {
                Content = year.ToString(CultureInfo.InvariantCulture),
                Tag = year
            });
        }

        if (YearComboBox.Items.Count > 0)
            YearComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Both combos get the same twelve zero-padded entries, "Period 01" to "Period 12", each with
    /// its int in Tag; the defaults are From 1 and To 12.
    /// </summary>
    private void InitialisePeriodOptions()
    {
        FromPeriodComboBox.Items.Clear();
        ToPeriodComboBox.Items.Clear();

        for (var period = 1; period <= 12; period++)
        {
            var label = $"Period {period.ToString("00", CultureInfo.InvariantCulture)}";
            FromPeriodComboBox.Items.Add(new ComboBoxItem { Content = label, Tag = period });
            ToPeriodComboBox.Items.Add(new ComboBoxItem { Content = label, Tag = period });
        }

        if (FromPeriodComboBox.Items.Count > 0)
            FromPeriodComboBox.SelectedIndex = 0;
        if (ToPeriodComboBox.Items.Count > 0)
            ToPeriodComboBox.SelectedIndex = ToPeriodComboBox.Items.Count - 1;
    }

    private void InitialiseDefaultSelections()
    {
        ReportComboBox.SelectedIndex = 0;
        PerSalesRepRadioButton.IsChecked = true;
        PerAccountRadioButton.IsChecked = false;

        // Guarded writes, so the defaults do not count as manual dates.
        _syncingPeriodDates = true;
        FromDatePicker.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
        ToDatePicker.SelectedDate = DateTime.Today;
        _syncingPeriodDates = false;
        _useManualDates = false;

        ResetTotals();
        StatusText.Text = "Line: 0 of 0 — set periods or pick the same From/To date for a single day.";
    }

    /// <summary>
    /// The per-rep or per-account choice only applies to summary reports; in Complete mode both
    /// buttons are disabled and reset to Per Sales Rep, so GetSelectedSummaryMode returns
    /// PerSalesRep.
    /// </summary>
    private void ApplyModeState()
    {
        var isSummary = GetSelectedReportMode() == GetSalesRegister.ReportMode.Summary;

        PerSalesRepRadioButton.IsEnabled = isSummary;
        PerAccountRadioButton.IsEnabled = isSummary;

        if (!isSummary)
        {
            PerSalesRepRadioButton.IsChecked = true;
            PerAccountRadioButton.IsChecked = false;
        }
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Both buttons are disabled for the duration of the load; finally re-enables only
            // Load, and Print comes back only after a load that returned rows.
            BtnLoad.IsEnabled = false;
            BtnPrint.IsEnabled = false;

            var (fromUtc, toUtc, fromLocalDay, toLocalDay) = await ResolveReportDateRangeAsync().ConfigureAwait(true);

            var mode = GetSelectedReportMode();
            var summaryMode = GetSelectedSummaryMode();

            // A single dd/MM/yyyy date when both days are the same day, otherwise "from to to".
            var rangeLabel = fromLocalDay.HasValue && toLocalDay.HasValue
                ? (fromLocalDay.Value.Date == toLocalDay.Value.Date
                    ? fromLocalDay.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
                    : $"{fromLocalDay.Value:dd/MM/yyyy} to {toLocalDay.Value:dd/MM/yyyy}")
                : "selected range";
            StatusText.Text = $"Loading sales register for {rangeLabel}...";

            var result = await _register.ExecuteAsync(
                fromUtc,
                toUtc,
                null,
                null,
                mode,
                summaryMode,
                CancellationToken.None).ConfigureAwait(true);

            // BtnPrint_Click later reads ItemsSource back as
            // IReadOnlyList<GetSalesRegister.Result>, so printing relies on the grid holding this
            // result.
            Grid.ItemsSource = result;

            var lineCount = result.Count;
            var totalIncl = result.Sum(r => r.Total);
            var totalVat = result.Sum(r => r.Vat);
            var totalExcl = result.Sum(r => r.Subtotal);
            // VAT as a share of the VAT-inclusive total, not of the exclusive one: a total of 115
            // with VAT of 15 gives 13.04. The zero check avoids a decimal DivideByZeroException.
            var vatPct = totalIncl == 0 ? 0 : (totalVat / totalIncl) * 100m;

            StatusText.Text = $"Line: {lineCount} of {lineCount}  |  {rangeLabel}";

            // Boxes 2 and 6 show the inclusive total, 3 and 7 the exclusive total, 4 and 8 the VAT
            // percentage, and box 5 is always 0.00.
            TotalBox1.Text = lineCount.ToString(CultureInfo.InvariantCulture);
            TotalBox2.Text = totalIncl.ToString("0.00", CultureInfo.InvariantCulture);
            TotalBox3.Text = totalExcl.ToString("0.00", CultureInfo.InvariantCulture);
            TotalBox4.Text = vatPct.ToString("0.00", CultureInfo.InvariantCulture);
            TotalBox5.Text = "0.00";
            TotalBox6.Text = totalIncl.ToString("0.00", CultureInfo.InvariantCulture);
            TotalBox7.Text = totalExcl.ToString("0.00", CultureInfo.InvariantCulture);
            TotalBox8.Text = vatPct.ToString("0.00", CultureInfo.InvariantCulture);

            if (result.Count == 0)
                StatusText.Text = $"Line: 0 of 0  |  {rangeLabel}";

            BtnPrint.IsEnabled = result.Count > 0;
        }
        catch (Exception ex)
        {
            // This also catches the date validation errors thrown by ResolveReportDateRangeAsync.
            // The full exception text goes to the status line, and only the message goes to the
            // dialog.
            Grid.ItemsSource = null;
            StatusText.Text = ex.ToString();
            ResetTotals();
            MessageBox.Show(this, ex.Message, "Load failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnLoad.IsEnabled = true;
        }
    }

    private async void PeriodFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips selection events raised before the window loads and those raised while code is
        // writing the pickers.
        if (!IsLoaded || _syncingPeriodDates)
            return;

        await SyncDatesFromSelectedPeriodsAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// On success, overwrites both pickers with the period range and leaves manual mode. On any
    /// failure, the pickers and _useManualDates are left as they were.
    /// </summary>
    private async Task SyncDatesFromSelectedPeriodsAsync()
    {
        try
        {
            var range = await _periodDateRange.ExecuteAsync(
                    GetSelectedYear(),
                    GetSelectedPeriod(FromPeriodComboBox),
                    GetSelectedPeriod(ToPeriodComboBox),
                    CancellationToken.None)
                .ConfigureAwait(true);

            // Raised before the writes so ManualDate_Changed ignores them; the finally block
            // lowers it again even if the lookup threw before it was set.
            _syncingPeriodDates = true;
            FromDatePicker.SelectedDate = range.FromLocalDate.Date;
            ToDatePicker.SelectedDate = range.ToLocalDate.Date;
            _useManualDates = false;
        }
        catch
        {
            // Leave existing date controls if period lookup fails.
        }
        finally
        {
            _syncingPeriodDates = false;
        }
    }

    private void ManualDate_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || _syncingPeriodDates)
            return;

        // Any user edit after load switches to manual dates until the next period sync.
        _useManualDates = true;
    }

    /// <summary>
    /// The pickers take precedence: whenever both hold a date, they define the range and the period
    /// combos are not consulted. The period lookup runs only when a picker is empty and the user
    /// has not edited dates. Exceptions from the lookup propagate to BtnLoad_Click.
    /// </summary>
    private async Task<(DateTime? FromUtc, DateTime? ToUtc, DateTime? FromLocal, DateTime? ToLocal)> ResolveReportDateRangeAsync()
    {
        if (TryGetSelectedLocalDates(out var fromDay, out var toDay))
        {
            // For example, From on the 10th and To on the 9th throws here, and the load shows the
            // message.
            if (toDay < fromDay)
                throw new InvalidOperationException("To Date cannot be earlier than From Date.");

            // Converts the From day and To day with the start-of-day and end-of-day helpers, so
            // picking the same date in both pickers yields a one-day range.
            return (
                ResolveFinancialPeriodDateRange.ToStartOfDayUtc(fromDay),
                ResolveFinancialPeriodDateRange.ToEndOfDayUtc(toDay),
                fromDay,
                toDay);
        }

        // An empty picker after a manual edit is reported as an error rather than silently
        // replaced by the period range.
        if (_useManualDates)
            throw new InvalidOperationException("Enter a valid From Date and To Date (use the same date for a single day).");

        var range = await _periodDateRange.ExecuteAsync(
                GetSelectedYear(),
                GetSelectedPeriod(FromPeriodComboBox),
                GetSelectedPeriod(ToPeriodComboBox),
                CancellationToken.None)
            .ConfigureAwait(true);

        // The looked-up range is written back so the pickers show what was loaded.
        _syncingPeriodDates = true;
        FromDatePicker.SelectedDate = range.FromLocalDate.Date;
        ToDatePicker.SelectedDate = range.ToLocalDate.Date;
        _syncingPeriodDates = false;
        _useManualDates = false;

        return (range.FromUtc, range.ToUtc, range.FromLocalDate.Date, range.ToLocalDate.Date);
    }

    private bool TryGetSelectedLocalDates(out DateTime fromLocal, out DateTime toLocal)
    {
        fromLocal = default;
        toLocal = default;

        if (FromDatePicker.SelectedDate is null || ToDatePicker.SelectedDate is null)
            return false;

        // Time parts are dropped so comparisons and conversions work on whole days.
        fromLocal = FromDatePicker.SelectedDate.Value.Date;
        toLocal = ToDatePicker.SelectedDate.Value.Date;
        return true;
    }

    private void ReportComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyModeState();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Rows come from the last load, but the title, mode labels and date labels come from the
    /// controls' current state, which may have changed since that load.
    /// </summary>
    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        var rows = Grid.ItemsSource as IReadOnlyList<GetSalesRegister.Result>;
        if (rows is null || rows.Count == 0)
        {
            MessageBox.Show(this, "Load report data first.", "Print", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var mode = GetSelectedReportMode() == GetSalesRegister.ReportMode.Summary ? "Summary" : "Complete";
        var summaryMode = GetSelectedSummaryMode() == GetSalesRegister.SummaryMode.PerAccount
            ? "Per Account"
            : "Per Sales Rep";
        var reportTitle = $"Sales Register ({mode})";

        var from = FromDatePicker.SelectedDate?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "—";
        var to = ToDatePicker.SelectedDate?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "—";

        var totalIncl = rows.Sum(r => r.Total);
        var totalExcl = rows.Sum(r => r.Subtotal);
        var totalVat = rows.Sum(r => r.Vat);
        // Compares the formatted strings, so a single day prints once; empty pickers give "—".
        var rangeLabel = from == to ? from : $"{from} to {to}";
        var reportSubtitle =
            $"Period: {rangeLabel}  |  Summary: {summaryMode}  |  Printed: {DateTime.Now:yyyy-MM-dd HH:mm}";

        var document = ReportPrintHelper.CreateDocument(reportTitle, reportSubtitle);
        // Five column widths, matching the five header cells and the five values in each data row.
        var table = ReportPrintHelper.CreateTable(120, 340, 90, 90, 90);

        ReportPrintHelper.AddTableHeaderRow(table, "Key", "Description", "Turnover Incl", "Turnover Excl", "VAT");
        foreach (var r in rows)
        {
            ReportPrintHelper.AddDataRow(
                table,
                r.ReportKey,
                r.ReportDescription,
                FmtMoney(r.Total),
                FmtMoney(r.Subtotal),
                FmtMoney(r.Vat));
        }

        // The TOTAL row sums the same three fields as the grid totals.
        ReportPrintHelper.AddDataRow(
            table,
            "TOTAL",
            string.Empty,
            FmtMoney(totalIncl),
            FmtMoney(totalExcl),
            FmtMoney(totalVat));

        document.Blocks.Add(table);
        // The count covers data rows only, not the TOTAL row.
        ReportPrintHelper.AddTotalsParagraph(document, "Rows:", rows.Count.ToString(CultureInfo.InvariantCulture));
        ReportPrintHelper.ShowPreview(this, reportTitle, document);
    }

    private static string FmtMoney(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Decided by the item's display text: only "SUMMARY REPORT" (ignoring case) selects Summary,
    /// and any other text, including empty, gives Complete.
    /// </summary>
    private GetSalesRegister.ReportMode GetSelectedReportMode()
    {
        var selected = GetSelectedComboText(ReportComboBox);
        return string.Equals(selected, "SUMMARY REPORT", StringComparison.OrdinalIgnoreCase)
            ? GetSalesRegister.ReportMode.Summary
            : GetSalesRegister.ReportMode.Complete;
    }

    private GetSalesRegister.SummaryMode GetSelectedSummaryMode()
    {
        if (PerAccountRadioButton.IsChecked == true)
            return GetSalesRegister.SummaryMode.PerAccount;

        return GetSalesRegister.SummaryMode.PerSalesRep;
    }

    private int GetSelectedYear()
    {
        // Uses the int in Tag first, then parses the displayed text, and finally falls back to the
        // current calendar year.
        if (YearComboBox.SelectedItem is ComboBoxItem item && item.Tag is int year)
            return year;

        return int.TryParse(GetSelectedComboText(YearComboBox), out var parsed)
            ? parsed
            : DateTime.Today.Year;
    }

    /// <summary>
    /// Uses Tag first; otherwise parses the number after a "Period " prefix, so "Period 07" gives
    /// 7. Anything unparsable gives 1.
    /// </summary>
    private static int GetSelectedPeriod(ComboBox comboBox)
    {
        if (comboBox.SelectedItem is ComboBoxItem item && item.Tag is int tagged)
            return tagged;

        var text = GetSelectedComboText(comboBox);
        if (text.StartsWith("Period ", StringComparison.OrdinalIgnoreCase))
        {
            var tail = text["Period ".Length..].Trim();
            if (int.TryParse(tail, out var parsed))
                return parsed;
        }

        return 1;
    }

    /// <summary>
    /// Leaves the selection unchanged when no item's Tag matches the year.
    /// </summary>
    private void SelectYear(int year)
    {
        foreach (ComboBoxItem item in YearComboBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is int itemYear && itemYear == year)
            {
                YearComboBox.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Leaves the selection unchanged when no item's Tag matches the period.
    /// </summary>
    private static void SelectPeriod(ComboBox comboBox, int period)
    {
        foreach (ComboBoxItem item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is int itemPeriod && itemPeriod == period)
            {
                comboBox.SelectedItem = item;
                return;
            }
        }
    }

    private static string GetSelectedComboText(ComboBox comboBox)
    {
        // Reads the Content of a selected ComboBoxItem; otherwise it reads the combo's own Text,
        // as with an editable combo.
        if (comboBox.SelectedItem is ComboBoxItem item)
            return (item.Content?.ToString() ?? string.Empty).Trim();

        return (comboBox.Text ?? string.Empty).Trim();
    }

    /// <summary>
    /// Restores the zero values shown before any load.
    /// </summary>
    private void ResetTotals()
    {
        TotalBox1.Text = "0";
        TotalBox2.Text = "0.00";
        TotalBox3.Text = "0.00";
        TotalBox4.Text = "0.00";
        TotalBox5.Text = "0.00";
        TotalBox6.Text = "0.00";
        TotalBox7.Text = "0.00";
        TotalBox8.Text = "0.00";
    }
}
