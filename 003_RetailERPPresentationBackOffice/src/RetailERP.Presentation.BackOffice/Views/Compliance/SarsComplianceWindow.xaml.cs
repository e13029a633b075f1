/*
 * Drives a compliance window that loads VAT201 boxes, output and input schedules, a reconciliation
 * certificate and year-end figures from injected use cases, then shows, prints or exports them.
 * The Loaded handler checks permission, reads the financial year start month and seeds the date
 * pickers and folder before it computes the payroll deadline strips. Each load handler stores its
 * results in the _loaded fields, which the print, CSV export and allocation preview handlers read
 * later, so those actions only work after a successful load. The eFiling pack export is separate
 * and recomputes from the current picker dates and adjustment text.
 */
using System.Globalization;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Compliance;
using RetailERP.Application.Dtos.Setup;
using RetailERP.Application.UseCases.Compliance;
using RetailERP.Application.Accounting;
using RetailERP.Application.Security;
using RetailERP.Presentation.BackOffice.Help;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;
using System.Windows;
using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice.Views.Compliance;

public partial class SarsComplianceWindow : Window
{
    private readonly GetVat201Completion _vat201;
    private readonly GetVatOutputSchedule _outputSchedule;
    private readonly GetVatInputSchedule _inputSchedule;
    private readonly GetVatReconciliationCertificate _vatCertificate;
    private readonly ExportVat201Csv _exportVat201Csv;
    private readonly GetAnnualFinancialStatements _annualFinancialStatements;
    private readonly GetTaxComputationWorksheet _taxWorksheet;
    private readonly GetIrp6ProvisionalTaxEstimate _irp6;
    private readonly GetYearEndComplianceChecklist _checklist;
    private readonly ExportEfilingCompliancePack _efilingPack;
    private readonly ICompanySettingsRepository _companySettingsRepository;
    private readonly IAccountingRepository _accountingRepository;
    /// <summary>
    /// Cached results of the last VAT or year-end load. Print and export handlers read these
    /// instead of querying again, so they reflect the period that was loaded, not what the pickers
    /// show now.
    /// </summary>
    private Vat201CompletionDto? _loadedVat201;
    private VatReconciliationCertificateDto? _loadedCertificate;
    private AnnualFinancialStatementsDto? _loadedAfs;
    /// <summary>
    /// Starts at the calendar default so the deadline and year calculations have a usable month
    /// even if the repository read fails.
    /// </summary>
    private int _financialYearStartMonth = FinancialYearCalendar.DefaultStartMonth;
    /// <summary>
    /// Starts empty rather than null, because the preview button treats an empty schedule as "not
    /// loaded yet".
    /// </summary>
    private IReadOnlyList<VatInputScheduleLineDto> _loadedInputSchedule = Array.Empty<VatInputScheduleLineDto>();

    /// <summary>
    /// Fallback capital-goods words, all lowercase, matched as substrings against product code and
    /// description when company settings supply no list.
    /// </summary>
    private static readonly string[] DefaultCapitalKeywords =
        ["asset", "capital", "equipment", "machine", "machinery", "vehicle", "motor", "furniture",
         "computer", "laptop", "server", "printer", "forklift", "building", "plant"];

    /// <summary>
    /// Fallback imported-services words, matched as substrings against party name, description and
    /// product code; these are checked before the capital words.
    /// </summary>
    private static readonly string[] DefaultImportedKeywords =
        ["import", "imported", "foreign", "overseas", "non-resident", "non resident", "international"];

    public SarsComplianceWindow(
        GetVat201Completion vat201,
        GetVatOutputSchedule outputSchedule,
        GetVatInputSchedule inputSchedule,
        GetVatReconciliationCertificate vatCertificate,
        ExportVat201Csv exportVat201Csv,
        GetAnnualFinancialStatements annualFinancialStatements,
        GetTaxComputationWorksheet taxWorksheet,
        GetIrp6ProvisionalTaxEstimate irp6,
        GetYearEndComplianceChecklist checklist,
        ExportEfilingCompliancePack efilingPack,
        ICompanySettingsRepository companySettingsRepository,
        IAccountingRepository accountingRepository)
    {
        InitializeComponent();
        HelpContextHelper.Attach(this, "sars");
        _vat201 = vat201;
        _outputSchedule = outputSchedule;
        _inputSchedule = inputSchedule;
        _vatCertificate = vatCertificate;
        _exportVat201Csv = exportVat201Csv;
        _annualFinancialStatements = annualFinancialStatements;
        _taxWorksheet = taxWorksheet;
        _irp6 = irp6;
        _checklist = checklist;
        _efilingPack = efilingPack;
        _companySettingsRepository = companySettingsRepository;
        _accountingRepository = accountingRepository;
        // The rest of the setup waits for Loaded so the permission prompt can use this window as
        // its owner.
        Loaded += SarsComplianceWindow_Loaded;
    }

    private async void SarsComplianceWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // A refused or missing session closes the window before any data is read or any control is
        // filled.
        if (!EnsurePermission())
        {
            Close();
            return;
        }

        try
        {
            // The start month feeds both the year-end text box and the IRP6 deadline, so it must
            // be read before those are set.
            _financialYearStartMonth = await _accountingRepository.GetFinancialYearStartMonthAsync();
        }
        catch
        {
            // Any failure falls back to the default month instead of stopping the window from
            // opening.
            _financialYearStartMonth = FinancialYearCalendar.DefaultStartMonth;
        }

        var now = DateTime.Today;
        // The VAT period defaults to month-to-date: the first of the current month through today.
        VatFromDate.SelectedDate = new DateTime(now.Year, now.Month, 1);
        VatToDate.SelectedDate = now;
        // Shows the financial year that contains today, which the year-end load later parses back
        // as an integer.
        YearEndFinancialYearText.Text = FinancialYearCalendar.FinancialYearFor(now, _financialYearStartMonth)
            .ToString(CultureInfo.InvariantCulture);
        EfilingFolderText.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "SilicaAccountsLite_SARS_Export");

        // Runs last because the IRP6 strip depends on _financialYearStartMonth being set above.
        RefreshPayrollDeadlines();
    }

    private void RefreshPayrollDeadlines()
    {
        var today = DateTime.Today;

        // EMP201 / PAYE: 7th of following month
        var emp201Due = new DateTime(today.Year, today.Month, 7);
        // Up to and including the 7th, this month's 7th is still ahead; from the 8th on, the
        // deadline rolls to next month's 7th. Example: on the 10th the due date is the 7th of the
        // following month.
        if (today.Day > 7) emp201Due = emp201Due.AddMonths(1);
        SetDeadline(Emp201Strip, Emp201DueDateText, Emp201StatusText, emp201Due, today);

        // EMP501 Part 1 (Interim): 31 Oct
        var emp501P1Due = new DateTime(today.Year, 10, 31);
        // Once the date has passed, the same date next year is shown, so this strip and the two
        // below always point at a date on or after today.
        if (today > emp501P1Due) emp501P1Due = emp501P1Due.AddYears(1);
        SetDeadline(Emp501P1Strip, Emp501P1DueDateText, Emp501P1StatusText, emp501P1Due, today);

        // EMP501 Part 2 (Final): 31 May
        var emp501P2Due = new DateTime(today.Year, 5, 31);
        if (today > emp501P2Due) emp501P2Due = emp501P2Due.AddYears(1);
        SetDeadline(Emp501P2Strip, Emp501P2DueDateText, Emp501P2StatusText, emp501P2Due, today);

        // IRP5 / IT3(a): 31 Oct
        var irp5Due = new DateTime(today.Year, 10, 31);
        if (today > irp5Due) irp5Due = irp5Due.AddYears(1);
        SetDeadline(Irp5Strip, Irp5DueDateText, Irp5StatusText, irp5Due, today);

        // IRP6: provisional tax periods within the current financial year
        var (fyStart, fyEnd) = FinancialYearCalendar.YearRange(FinancialYearCalendar.FinancialYearFor(today, _financialYearStartMonth), _financialYearStartMonth);

        // First IRP6 is due ~6 months after FY start; second is due at FY end.
        var irp6FirstDue = fyStart.AddMonths(6).AddDays(-1);
        // On or before the first due date that date is shown; after it the strip switches to the
        // year end returned by YearRange.
        var irp6Due = today <= irp6FirstDue ? irp6FirstDue : fyEnd;
        SetDeadline(Irp6Strip, Irp6DueDateText, Irp6StatusText, irp6Due, today);
    }

    private static void SetDeadline(Border strip, TextBlock dateText, TextBlock statusText, DateTime dueDate, DateTime today)
    {
        // Both dates are at midnight, so TimeSpan.Days gives whole calendar days; a due date of
        // today gives 0 and lands in the "Due in 0 day(s)" band.
        var daysRemaining = (dueDate - today).Days;
        dateText.Text = dueDate.ToString("d MMM yyyy");
        // Bands: negative is overdue, 0 to 7 is urgent, 8 to 30 is a warning, and more than 30 is
        // on track, each with its own strip and text colour.
        if (daysRemaining < 0)
        {
            strip.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 30, 30));
            statusText.Text = "OVERDUE";
            statusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 30, 30));
        }
        else if (daysRemaining <= 7)
        {
            strip.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 60, 0));
            statusText.Text = $"Due in {daysRemaining} day(s) — action required";
            statusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 50, 0));
        }
        else if (daysRemaining <= 30)
        {
            strip.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 120, 0));
            statusText.Text = $"{daysRemaining} days remaining";
            statusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(170, 100, 0));
        }
        else
        {
            strip.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 140, 60));
            statusText.Text = $"{daysRemaining} days remaining";
            statusText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 110, 50));
        }
    }

    private async void BtnLoadVat_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!EnsurePermission()) return;
            // Disabled for the whole load so a second click cannot start overlapping queries that
            // write to the same cached fields; the finally block turns it back on.
            BtnLoadVat.IsEnabled = false;
            StatusText.Text = "Loading VAT201...";
            // Throws when either picker is empty; the catch below shows that message.
            var (from, to) = ResolveVatPeriod();
            var adjustments = ParseDecimal(VatAdjustmentsText.Text);
            // The same period and adjustments go to the VAT201 and certificate calls so the
            // printed certificate matches the boxes shown.
            _loadedVat201 = await _vat201.ExecuteAsync(from, to, adjustments);
            _loadedCertificate = await _vatCertificate.ExecuteAsync(from, to, adjustments);
            var output = await _outputSchedule.ExecuteAsync(from, to);
            var input = await _inputSchedule.ExecuteAsync(from, to);
            // Stored before the preview refresh below, which reads this field rather than the
            // local variable.
            _loadedInputSchedule = input;
            VatBox1Text.Text = $"Box 1 — Standard rated (incl): {_loadedVat201.Box1StandardRatedSuppliesIncl:0.00}";
            VatBox2Text.Text = $"Box 2 — Zero rated: {_loadedVat201.Box2ZeroRatedSupplies:0.00}";
            VatBox3Text.Text = $"Box 3 — Exempt: {_loadedVat201.Box3ExemptSupplies:0.00}";
            VatBox4Text.Text = $"Box 4 — Output tax: {_loadedVat201.Box4TotalOutputTax:0.00}";
            VatBox5Text.Text = $"Box 5 — Input creditable: {_loadedVat201.Box5InputTaxCreditable:0.00}";
            VatBox6Text.Text = $"Box 6 — Adjustments: {_loadedVat201.Box6Adjustments:0.00}";
            VatBox7Text.Text = $"Box 7 — Total input: {_loadedVat201.Box7TotalInputTax:0.00}";
            VatBox8Text.Text = $"Box 8 — Capital goods input: {_loadedVat201.Box8CapitalGoodsInput:0.00}";
            VatBox9Text.Text = $"Box 9 — Other input: {_loadedVat201.Box9OtherGoodsInput:0.00}";
            VatBox10Text.Text = $"Box 10 — Input adjustments: {_loadedVat201.Box10AdjustmentsToInputTax:0.00}";
            VatBox11Text.Text = $"Box 11 — Imported services: {_loadedVat201.Box11ImportedServices:0.00}";
            VatBox12Text.Text = $"Box 12 — Change in use: {_loadedVat201.Box12ChangeInUseAdjustments:0.00}";
            VatBox13Text.Text = $"Box 13 — Other input adjustments: {_loadedVat201.Box13OtherInputAdjustments:0.00}";
            VatBox14Text.Text = $"Box 14 — Total input (extended): {_loadedVat201.Box14TotalInputTaxForPeriod:0.00}";
            VatBox15Text.Text = $"Box 15 — Net VAT payable/(refund): {_loadedVat201.Box15NetVatPayableOrRefund:0.00}";
            // Shows a warning instead of failing when the computed totals differ from the journal
            // control accounts.
            VatReconciledText.Text = _loadedVat201.ReconciledToControlAccounts
                ? "Reconciled to control accounts (2200/2210)."
                : "WARNING: VAT201 totals do not match journal control accounts.";
            VatOutputGrid.ItemsSource = output;
            VatInputGrid.ItemsSource = input;
            // Rebuilds the Box 8/9/11 preview from the schedule just loaded, using the company's
            // current keyword settings.
            await RefreshAllocationPreviewAsync();
            StatusText.Text = "VAT201 loaded.";
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "VAT load failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnLoadVat.IsEnabled = true;
        }
    }

    private async void BtnExportVatCsv_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Exports the cached VAT201, not the current picker dates, so a changed period needs a
            // reload first.
            if (_loadedVat201 is null)
            {
                MessageBox.Show(this, "Load VAT201 first.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var csv = await _exportVat201Csv.ExecuteAsync(_loadedVat201);
            var dialog = new SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv",
                FileName = $"VAT201_{_loadedVat201.PeriodFrom:yyyyMM}.csv"
            };
            // Cancelling the dialog returns quietly and leaves the status text as it was.
            if (dialog.ShowDialog(this) != true) return;
            await File.WriteAllTextAsync(dialog.FileName, csv);
            StatusText.Text = $"VAT201 exported to {dialog.FileName}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnPrintVat_Click(object sender, RoutedEventArgs e)
    {
        // Both results are needed because the preview combines the boxes with the certificate.
        if (_loadedVat201 is null || _loadedCertificate is null)
        {
            MessageBox.Show(this, "Load VAT201 first.", "Print", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SarsCompliancePrinter.ShowVatCertificatePreview(_loadedVat201, _loadedCertificate, this);
    }

    private async void BtnPreviewVatAllocation_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A load that found no input lines looks the same as no load here, so both get the
            // same prompt.
            if (_loadedInputSchedule.Count == 0)
            {
                MessageBox.Show(this, "Load VAT201 first.", "Allocation Preview", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Rereads company settings each time, so keyword changes show up without reloading VAT
            // data.
            await RefreshAllocationPreviewAsync();
            StatusText.Text = "VAT allocation preview refreshed.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Allocation Preview", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnLoadYearEnd_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!EnsurePermission()) return;
            BtnLoadYearEnd.IsEnabled = false;
            // Throws on blank or non-numeric text; the catch reports it like any other load
            // failure.
            var fy = int.Parse(YearEndFinancialYearText.Text.Trim(), CultureInfo.InvariantCulture);
            _loadedAfs = await _annualFinancialStatements.ExecuteAsync(fy);
            // Zero is passed as the second argument; the worksheet result supplies the allowance
            // figures shown below.
            var tax = await _taxWorksheet.ExecuteAsync(fy, 0m);
            var irp6 = await _irp6.ExecuteAsync(fy);
            var checklist = await _checklist.ExecuteAsync(fy);
            AfsRevenueText.Text = $"Revenue: {_loadedAfs.TotalRevenue:0.00}";
            AfsExpensesText.Text = $"Expenses: {_loadedAfs.TotalExpenses:0.00}";
            AfsProfitText.Text = $"Profit/(loss): {_loadedAfs.NetProfitOrLoss:0.00}";
            AfsAssetsText.Text = $"Total assets: {_loadedAfs.TotalAssets:0.00}";
            AfsLiabilitiesText.Text = $"Total liabilities: {_loadedAfs.TotalLiabilities:0.00}";
            AfsEquityText.Text = $"Total equity: {_loadedAfs.TotalEquity:0.00}";
            TaxableIncomeText.Text = $"Estimated taxable income: {tax.EstimatedTaxableIncome:0.00}";
            TaxPayableText.Text = $"Estimated income tax ({tax.CompanyTaxRatePercent:0}%): {tax.EstimatedIncomeTaxPayable:0.00}";
            CapitalAllowancesText.Text = $"Capital allowances (fixed assets): {tax.CapitalAllowancesFromFixedAssets:0.00}" +
                (tax.CapitalAllowancesManualAdjustment != 0 ? $"  |  manual adj: {tax.CapitalAllowancesManualAdjustment:0.00}  |  total: {tax.CapitalAllowances:0.00}" : string.Empty);
            Irp6FirstText.Text = $"IRP6 period 1 estimate: {irp6.FirstPeriodEstimate:0.00}";
            Irp6SecondText.Text = $"IRP6 period 2 estimate: {irp6.SecondPeriodEstimate:0.00}";
            ChecklistGrid.ItemsSource = checklist.Items;
            // The status line reports the checklist's AllPassed flag; individual failures show in
            // the grid.
            StatusText.Text = checklist.AllPassed ? "Year-end pack loaded — all checklist items passed." : "Year-end pack loaded — review checklist failures.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Year-end load failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnLoadYearEnd.IsEnabled = true;
        }
    }

    private async void BtnPrintAfs_Click(object sender, RoutedEventArgs e)
    {
        if (_loadedAfs is null)
        {
            MessageBox.Show(this, "Load year-end pack first.", "Print", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        AnnualFinancialStatementsDto? priorYearAfs = null;
        try
        {
            // The prior year is fetched only at print time; any failure leaves it null and the
            // preview is still shown.
            priorYearAfs = await _annualFinancialStatements.ExecuteAsync(_loadedAfs.FinancialYear - 1);
        }
        catch
        {
            // Prior year data not available
        }

        SarsCompliancePrinter.ShowAfsPreview(_loadedAfs, priorYearAfs, this);
    }

    private void BtnBrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        // Starts browsing from whatever path is in the text box; cancelling keeps the current
        // text.
        var dialog = new OpenFolderDialog { InitialDirectory = EfilingFolderText.Text };
        if (dialog.ShowDialog(this) == true) EfilingFolderText.Text = dialog.FolderName;
    }

    private async void BtnExportPack_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!EnsurePermission()) return;
            var (from, to) = ResolveVatPeriod();
            var adjustments = ParseDecimal(VatAdjustmentsText.Text);
            // Does not depend on a prior VAT load: it resolves the period and adjustments again
            // from the current inputs and writes to the trimmed folder path.
            var result = await _efilingPack.ExecuteAsync(EfilingFolderText.Text.Trim(), from, to, adjustments);
            EfilingResultText.Text = "Files written:" + Environment.NewLine + string.Join(Environment.NewLine, result.FilesWritten);
            StatusText.Text = $"eFiling pack exported to {result.OutputDirectory}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Export pack failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private (DateTime From, DateTime To) ResolveVatPeriod()
    {
        // Both pickers must have a value; either one missing throws, and each calling handler
        // turns that into a message.
        if (!VatFromDate.SelectedDate.HasValue || !VatToDate.SelectedDate.HasValue)
            throw new InvalidOperationException("Select VAT period from and to dates.");
        var from = VatFromDate.SelectedDate.Value;
        var to = VatToDate.SelectedDate.Value;
        // The picked calendar day is relabelled as UTC, not converted from local time. The end is
        // set to the last millisecond of the "to" day so that whole day is included.
        var fromUtc = new DateTime(from.Year, from.Month, from.Day, 0, 0, 0, DateTimeKind.Utc);
        var toUtc = new DateTime(to.Year, to.Month, to.Day, 23, 59, 59, 999, DateTimeKind.Utc);
        return (fromUtc, toUtc);
    }

    private static decimal ParseDecimal(string? text)
    {
        // Blank or whitespace means no adjustment (zero). Other text is parsed with the invariant
        // culture, so '.' is the decimal point and invalid text throws.
        if (string.IsNullOrWhiteSpace(text)) return 0m;
        return decimal.Parse(text.Trim(), CultureInfo.InvariantCulture);
    }

    private async Task RefreshAllocationPreviewAsync()
    {
        var settings = await _companySettingsRepository.GetAsync();
        // A missing settings record or blank setting falls back to the default lists.
        var capitalKeywords = ParseKeywords(settings?.VatCapitalGoodsKeywords, DefaultCapitalKeywords);
        var importedKeywords = ParseKeywords(settings?.VatImportedServicesKeywords, DefaultImportedKeywords);
        // Each schedule line keeps its display fields plus the box label picked by
        // ClassifyInputLine; rows are then sorted by date and then document number for the grid.
        var rows = _loadedInputSchedule
            .Select(line =>
            {
                var target = ClassifyInputLine(line, capitalKeywords, importedKeywords);
                return new VatAllocationPreviewRow(
                    line.DocumentDate,
                    line.DocumentNumber,
                    line.PartyName,
                    line.ProductCode,
                    line.Description,
                    line.VatAmount,
                    target);
            })
            .OrderBy(x => x.DocumentDate)
            .ThenBy(x => x.DocumentNumber)
            .ToList();

        VatAllocationPreviewGrid.ItemsSource = rows;
        UpdateAllocationSummary(rows);
    }

    private void UpdateAllocationSummary(IReadOnlyCollection<VatAllocationPreviewRow> rows)
    {
        // Totals are grouped by exact label text, so these strings must match the ones
        // ClassifyInputLine returns.
        var box8 = rows.Where(x => x.TargetBox == "Box 8").Sum(x => x.VatAmount);
        var box9 = rows.Where(x => x.TargetBox == "Box 9").Sum(x => x.VatAmount);
        var box11 = rows.Where(x => x.TargetBox == "Box 11").Sum(x => x.VatAmount);
        // Matches by prefix, so every excluded variant is counted in one total.
        var excluded = rows.Where(x => x.TargetBox.StartsWith("Excluded", StringComparison.OrdinalIgnoreCase))
            .Sum(x => x.VatAmount);

        VatAllocBox8TotalText.Text = box8.ToString("0.00", CultureInfo.InvariantCulture);
        VatAllocBox9TotalText.Text = box9.ToString("0.00", CultureInfo.InvariantCulture);
        VatAllocBox11TotalText.Text = box11.ToString("0.00", CultureInfo.InvariantCulture);
        // Totals use the invariant culture with two decimals, unlike the culture-dependent box
        // texts in the load handler.
        VatAllocExcludedTotalText.Text = excluded.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private static string ClassifyInputLine(
        VatInputScheduleLineDto line,
        IReadOnlyList<string> capitalKeywords,
        IReadOnlyList<string> importedKeywords)
    {
        // Only lines whose category is StandardRated, in any letter case, are allocated; a null or
        // other category is reported as excluded.
        if (!string.Equals(line.SarsVatCategory, "StandardRated", StringComparison.OrdinalIgnoreCase))
            return "Excluded (non-standard)";

        // Interpolation turns null parts into empty text, and lowercasing lets the lowercase
        // keywords match with the default ordinal Contains.
        var descriptor = $"{line.PartyName} {line.Description} {line.ProductCode}".ToLowerInvariant();
        // Imported wins over capital: a description such as "imported laptop" matches "import"
        // here and returns Box 11 before the capital check runs.
        if (importedKeywords.Any(descriptor.Contains))
            return "Box 11";

        // The capital check leaves out the party name, so a supplier name alone cannot push a line
        // into Box 8.
        var product = (line.ProductCode + " " + line.Description).ToLowerInvariant();
        if (capitalKeywords.Any(product.Contains))
            return "Box 8";

        // A standard-rated line that matches neither list falls through to Box 9.
        return "Box 9";
    }

    private static IReadOnlyList<string> ParseKeywords(string? configured, IReadOnlyList<string> defaults)
    {
        if (string.IsNullOrWhiteSpace(configured))
            return defaults;

        // Splits on commas, trims and drops empty entries, lowercases, and removes duplicates.
        // Example: " Laptop, ,laptop,Server" becomes ["laptop", "server"].
        var keywords = configured
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Input made only of commas and spaces leaves nothing, so the defaults are used instead of
        // an empty list.
        return keywords.Count == 0 ? defaults : keywords;
    }

    private bool EnsurePermission()
    {
        var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
        var current = CurrentUserSession.Current;
        // With no evaluator or no signed-in session, access is refused without showing a message.
        if (evaluator is null || current is null)
            return false;
        // Access depends on one permission key; when it is missing the user gets a warning box and
        // false is returned.
        if (evaluator.Can(current, "reporting.sars_compliance"))
            return true;
        MessageBox.Show(this, "You do not have permission to access SARS Compliance.", "Access denied", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Row for the allocation preview grid; TargetBox holds the label from ClassifyInputLine, which
    /// UpdateAllocationSummary groups by.
    /// </summary>
    private sealed record VatAllocationPreviewRow(
        DateTime DocumentDate,
        string DocumentNumber,
        string PartyName,
        string ProductCode,
        string Description,
        decimal VatAmount,
        string TargetBox);
}
