/*
 * A WPF window that shows a VAT summary for a chosen date range. When the window loads it reads
 * the company's VAT and registration numbers from the database and applies any date range set
 * earlier through ApplyDateRange. Clicking Load first checks the user's permission, then runs a
 * system validation check, and only then calls GetVatSummary with UTC day bounds and fills the
 * on-screen figures. The last successful result is kept in _lastResult, which the Print and Email
 * handlers require, so those two actions always use the last loaded figures rather than the
 * current picker values.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Security;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>VAT Summary — <see cref="GetVatSummary"/>; shows output/input VAT and net position for the selected period.</summary>
public partial class VatSummaryWindow : Window
{
    /// <summary>
    /// Use case injected through the constructor; BtnLoad_Click calls it once per load.
    /// </summary>
    private readonly GetVatSummary _vatSummary;
    /// <summary>
    /// Set only after a successful load and reset to null when a load throws; Print and Email
    /// refuse to run while it is null.
    /// </summary>
    private GetVatSummary.Result? _lastResult;
    /// <summary>
    /// Preset range kept as date-only values so VatSummaryWindow_Loaded can apply it if
    /// ApplyDateRange ran before the window was loaded.
    /// </summary>
    private DateTime? _presetFrom;
    private DateTime? _presetTo;

    public VatSummaryWindow(GetVatSummary vatSummary)
    {
        _vatSummary = vatSummary ?? throw new ArgumentNullException(nameof(vatSummary));
        InitializeComponent();
        // Company lookup and preset dates wait for Loaded because the named controls they fill
        // must already exist.
        Loaded += VatSummaryWindow_Loaded;
    }

    /// <summary>Presets the date range; applied at once if the window is already loaded.</summary>
    public void ApplyDateRange(DateTime from, DateTime to)
    {
        // Stored even when the window is already loaded, so a later Loaded event applies the same
        // range again.
        _presetFrom = from.Date;
        _presetTo = to.Date;
        if (IsLoaded)
        {
            FromDatePicker.SelectedDate = _presetFrom;
            ToDatePicker.SelectedDate = _presetTo;
        }
    }

    /// <summary>
    /// A failed company lookup is reported but does not stop the preset dates being applied
    /// afterwards.
    /// </summary>
    private async void VatSummaryWindow_Loaded(object sender, RoutedEventArgs e)
    {
        CompanyInfo? company = null;
        try
        {
            company = await LoadCompanySettingsAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Load failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        if (company is not null)
        {
            // Blank or whitespace numbers show as a dash, and values are trimmed. If no settings
            // row exists, the XAML defaults stay.
            TxtVatNumber.Text = string.IsNullOrWhiteSpace(company.VatNumber)
                ? "—"
                : company.VatNumber.Trim();
            TxtCompanyReg.Text = string.IsNullOrWhiteSpace(company.CompanyRegistrationNumber)
                ? "—"
                : company.CompanyRegistrationNumber.Trim();
        }

        // When only one preset bound was given, the other falls back to the first of the current
        // month or to today.
        if (_presetFrom.HasValue || _presetTo.HasValue)
        {
            FromDatePicker.SelectedDate = _presetFrom ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            ToDatePicker.SelectedDate = _presetTo ?? DateTime.Today;
        }
    }

    /// <summary>
    /// Maps a button Tag to a two-month period in the current year. For example, tag "3" gives
    /// endMonth 6, so the range is 1 May to 30 June. Tag "A3" gives endMonth 5, so the range is 1
    /// April to 31 May. Tag "A1" gives endMonth 1, and the start date rolls back to 1 December of
    /// the previous year.
    /// </summary>
    private void BtnPeriod_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string tag) return;

        var isA = tag.StartsWith("A", StringComparison.OrdinalIgnoreCase);
        var numberPart = isA ? tag[1..] : tag;
        // Rejects tags outside 1–6, as well as a bare "A", which leaves an empty number that fails
        // to parse.
        if (!int.TryParse(numberPart, out var period) || period < 1 || period > 6)
            return;

        var year = DateTime.Today.Year;
        var endMonth = isA ? period * 2 - 1 : period * 2;
        var endYear = year;

        var endDate = new DateTime(endYear, endMonth, DateTime.DaysInMonth(endYear, endMonth));
        var startDate = new DateTime(year, endMonth, 1).AddMonths(-1);

        FromDatePicker.SelectedDate = startDate;
        ToDatePicker.SelectedDate = endDate;
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!EnsureVatSummaryPermission()) return;

            // All three buttons are disabled during the load. The finally block re-enables only
            // Load, so Print and Email come back only on success.
            BtnLoad.IsEnabled = false;
            BtnPrint.IsEnabled = false;
            BtnEmail.IsEnabled = false;

            // The scope exists only for the validation check and is disposed before the summary
            // query runs.
            using (var valScope = App.Services.CreateScope())
            {
                var validate = valScope.ServiceProvider.GetRequiredService<RunSystemValidationCheck>();
                var valResult = await validate.ExecuteAsync(CancellationToken.None);
                if (valResult.HasErrors)
                {
                    var errMsg = string.Join(Environment.NewLine,
                        valResult.Errors.Select(x => $"{x.Code}: {x.Message}"));
                    MessageBox.Show(this,
                        $"System validation failed:{Environment.NewLine}{Environment.NewLine}{errMsg}",
                        "VAT Summary Blocked",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    ClearAllFields();
                    StatusText.Text = "Validation failed — report blocked.";
                    return;
                }
            }

            // The picked calendar date is relabelled as UTC, not converted. From starts at
            // 00:00:00.000 and To ends at 23:59:59.999, so the whole last day is included. An
            // empty picker passes null.
            DateTime? from = null, to = null;
            if (FromDatePicker.SelectedDate is { } fd)
                from = new DateTime(fd.Year, fd.Month, fd.Day, 0, 0, 0, DateTimeKind.Utc);
            if (ToDatePicker.SelectedDate is { } td)
                to = new DateTime(td.Year, td.Month, td.Day, 23, 59, 59, 999, DateTimeKind.Utc);

            StatusText.Text = "Loading VAT summary…";
            var result = await _vatSummary.ExecuteAsync(from, to, CancellationToken.None).ConfigureAwait(true);

            StandardRatedSalesInclText.Text = result.StandardRatedSalesIncl.ToString("0.00");
            ZeroRatedSalesText.Text         = result.ZeroRatedSales.ToString("0.00");
            ExemptSalesText.Text            = result.ExemptSales.ToString("0.00");
            OutputTaxStandardText.Text      = result.OutputTaxStandard.ToString("0.00");
            VatOutputNetText.Text           = result.VatOutputNet.ToString("0.00");
            InputTaxCreditableText.Text     = result.InputTaxCreditable.ToString("0.00");
            VatInputNetText.Text            = result.VatInputNet.ToString("0.00");
            VatNetPayableText.Text          = result.VatNetPayable.ToString("0.00");
            // Zero or positive means VAT is payable and is shown in dark red. A negative value is
            // a refund and is shown in dark green.
            VatNetPayableText.Foreground    = result.VatNetPayable >= 0
                ? Brushes.DarkRed
                : Brushes.DarkGreen;
            PeriodAppliedText.Text          = $"{result.FromDate:dd MMM yyyy} to {result.ToDate:dd MMM yyyy}";

            _lastResult = result;
            BtnPrint.IsEnabled = true;
            BtnEmail.IsEnabled = true;
            StatusText.Text = "VAT summary loaded successfully.";
        }
        catch (Exception ex)
        {
            // Any failure resets every figure and drops the kept result, so stale numbers cannot
            // be printed or emailed.
            ClearAllFields();
            _lastResult = null;
            BtnPrint.IsEnabled = false;
            BtnEmail.IsEnabled = false;
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Load failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnLoad.IsEnabled = true;
        }
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult == null)
        {
            MessageBox.Show(this, "Load VAT summary first.", "Print", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        VatSummaryPrinter.PrintDirect(_lastResult);
    }

    /// <summary>
    /// Builds a two-column table. Rows with an empty amount act as section headings. Amounts use
    /// "N2", which adds group separators, unlike the "0.00" used on screen.
    /// </summary>
    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        if (_lastResult == null)
        {
            MessageBox.Show(this, "Load VAT summary first.", "Email", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var r = _lastResult;
            var columns = new[] { "Item", "Amount" };
            var rows = new List<string[]>
            {
                new[] { "OUTPUT TAX", "" },
                new[] { "Standard-rated sales (incl.)", r.StandardRatedSalesIncl.ToString("N2") },
                new[] { "Zero-rated sales",             r.ZeroRatedSales.ToString("N2") },
                new[] { "Exempt sales",                 r.ExemptSales.ToString("N2") },
                new[] { "Output tax (standard)",        r.OutputTaxStandard.ToString("N2") },
                new[] { "Total output tax",             r.TotalOutputTax.ToString("N2") },
                new[] { "INPUT TAX", "" },
                new[] { "Input tax creditable",         r.InputTaxCreditable.ToString("N2") },
                new[] { "Total input tax",              r.TotalInputTax.ToString("N2") },
                new[] { "NET VAT", "" },
                new[] { "VAT net payable / (refund)",   r.VatNetPayable.ToString("N2") },
            };

            await AccountingReportEmailHelper.SendAsync(this,
                "VAT Summary", "VatSummary",
                $"{r.FromDate:dd MMM yyyy} to {r.ToDate:dd MMM yyyy}",
                columns, rows, null).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Email VAT Summary", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Resets the display only; it changes neither _lastResult nor the button states.
    /// </summary>
    private void ClearAllFields()
    {
        StandardRatedSalesInclText.Text = "0.00";
        ZeroRatedSalesText.Text         = "0.00";
        ExemptSalesText.Text            = "0.00";
        OutputTaxStandardText.Text      = "0.00";
        VatOutputNetText.Text           = "0.00";
        InputTaxCreditableText.Text     = "0.00";
        VatInputNetText.Text            = "0.00";
        VatNetPayableText.Text          = "0.00";
        PeriodAppliedText.Text          = "—";
    }

    /// <summary>
    /// Either the VAT summary permission or the trial balance permission is enough to run the
    /// report.
    /// </summary>
    private bool EnsureVatSummaryPermission()
    {
        var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
        var user      = CurrentUserSession.Current;
        if (evaluator.Can(user, "reporting.vat_summary")
            || evaluator.Can(user, "reporting.trial_balance"))
            return true;

        MessageBox.Show(this,
            "You do not have permission to access VAT Summary.",
            "VAT Summary",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Builds its own DbContext from the resolved connection string instead of taking one from
    /// App.Services. It reads the settings row with the earliest CreatedUtc, without change
    /// tracking, and returns null when the table is empty. ConfigureAwait(false) is used here
    /// because no UI is touched; the caller resumes on the UI thread.
    /// </summary>
    private static async Task<CompanyInfo?> LoadCompanySettingsAsync()
    {
        var connection = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(connection)
            .Options;
        await using var db = new RetailErpDbContext(options);
        var row = await db.CompanySettings.AsNoTracking()
            .OrderBy(x => x.CreatedUtc)
            .FirstOrDefaultAsync().ConfigureAwait(false);

        if (row is null)
            return null;

        return new CompanyInfo(
            row.IsVatRegistered,
            row.VatNumber,
            row.CompanyRegistrationNumber);
    }

    private sealed record CompanyInfo(bool IsVatRegistered, string VatNumber, string CompanyRegistrationNumber);
}
