/*
 * Shows general ledger rows for a date range and an optional account code, with access gated by
 * the "reporting.general_ledger" permission on first load, on the Load button and in
 * LoadForAccount. When the window loads it seeds the date pickers from the current financial
 * period, applies any account code queued by PrepareForAccount, then runs LoadLedgerAsync.
 * LoadLedgerAsync calls the injected GetGeneralLedger use case and caches the rows and the filters
 * it used. Print and email read only that cached snapshot, so they reflect the last successful
 * load rather than the current state of the controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Presentation.BackOffice;
using RetailERP.Presentation.BackOffice.Help;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Views.Accounting;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class GeneralLedgerWindow : Window
{
    private readonly GetGeneralLedger _gl;
    /// <summary>
    /// Rows from the last successful load. It is null before any load and after a failed one, and
    /// print and email refuse to run while it is null or empty.
    /// </summary>
    private IReadOnlyList<GetGeneralLedger.Row>? _lastRows;
    /// <summary>
    /// These three filters record exactly what was passed to the last successful query. A failed
    /// load does not reset them.
    /// </summary>
    private DateTime? _lastFromDate;
    private DateTime? _lastToDate;
    private string? _lastAccountCode;
    /// <summary>
    /// Account code queued before the window has loaded. The Loaded handler writes it back into the
    /// text box after date setup, so the first query uses it.
    /// </summary>
    private string? _pendingAccountCode;
    /// <summary>
    /// Set only after the validation check returns without throwing. A check that throws is retried
    /// on the next load, while a completed one never runs again for this window.
    /// </summary>
    private bool _validationPromptShown;

    public GeneralLedgerWindow(GetGeneralLedger gl)
    {
        _gl = gl ?? throw new ArgumentNullException(nameof(gl));
        InitializeComponent();
        HelpContextHelper.Attach(this, "general-ledger-help");

        // The permission check and the first load run from Loaded, not from the constructor.
        Loaded += GeneralLedgerWindow_Loaded;
    }

    public void ShowForAccount(string accountCode)
    {
        PrepareForAccount(accountCode);
        Show();
    }

    public void PrepareForAccount(string accountCode)
    {
        // Blank input clears the pending code and leaves the text box untouched. Other input is
        // trimmed, so " 1100 " becomes "1100".
        _pendingAccountCode = string.IsNullOrWhiteSpace(accountCode) ? null : accountCode.Trim();
        if (!string.IsNullOrWhiteSpace(_pendingAccountCode))
        {
            AccountTextBox.Text = _pendingAccountCode;
        }
    }

    private async void GeneralLedgerWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // If permission is denied here, the window closes before any query runs.
        if (!EnsureGeneralLedgerPermission())
        {
            Close();
            return;
        }

        // Dates are set first so the initial query has a range.
        await InitializeDateRangeAsync().ConfigureAwait(true);
        if (!string.IsNullOrWhiteSpace(_pendingAccountCode))
        {
            AccountTextBox.Text = _pendingAccountCode;
        }
        await LoadLedgerAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Unlike Loaded, a permission denial here leaves the window open. Null dates keep the current
    /// picker values, and a null account clears the account filter.
    /// </summary>
    public async void LoadForAccount(DateTime? fromUtc, DateTime? toUtc, string accountCode)
    {
        if (!EnsureGeneralLedgerPermission())
        {
            return;
        }

        if (fromUtc.HasValue)
            FromDatePicker.SelectedDate = fromUtc.Value.Date;
        if (toUtc.HasValue)
            ToDatePicker.SelectedDate = toUtc.Value.Date;
        AccountTextBox.Text = accountCode ?? "";
        // The untrimmed text becomes the pending code. LoadLedgerAsync trims it before querying.
        _pendingAccountCode = AccountTextBox.Text;
        await LoadLedgerAsync().ConfigureAwait(true);
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureGeneralLedgerPermission())
        {
            return;
        }

        await LoadLedgerAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The repository is resolved in its own DI scope, which is disposed when this method returns.
    /// The range starts at the period start and ends at today, capped at the period end if that end
    /// has already passed. If there is no period or any exception occurs, the range falls back to
    /// one month back through today.
    /// </summary>
    private async Task InitializeDateRangeAsync()
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IAccountingRepository>();
            var period = await repo.GetCurrentFinancialPeriodAsync().ConfigureAwait(true);
            if (period is not null)
            {
                FromDatePicker.SelectedDate = period.StartDate.Date;
                var today = DateTime.Today;
                var periodEnd = period.EndDate.Date;
                ToDatePicker.SelectedDate = today <= periodEnd ? today : periodEnd;
                return;
            }
        }
        catch
        {
            // Fall through to month-based defaults.
        }

        FromDatePicker.SelectedDate = DateTime.Today.AddMonths(-1);
        ToDatePicker.SelectedDate = DateTime.Today;
    }

    private async Task LoadLedgerAsync()
    {
        try
        {
            // All three buttons are disabled during the query. Load is re-enabled in finally
            // whether the query succeeds or fails, while Print and Email stay off unless rows
            // arrive.
            BtnLoad.IsEnabled = false;
            BtnPrint.IsEnabled = false;
            BtnEmail.IsEnabled = false;

            DateTime? fromUtc = null;
            DateTime? toUtc = null;
            if (FromDatePicker.SelectedDate is { } f)
            {
                // The picked calendar day is stamped as UTC without any time zone conversion. A
                // picked day becomes 00:00:00.000 UTC for the From bound and 23:59:59.999 UTC for
                // the To bound.
                fromUtc = new DateTime(f.Year, f.Month, f.Day, 0, 0, 0, DateTimeKind.Utc);
            }

            if (ToDatePicker.SelectedDate is { } t)
            {
                toUtc = new DateTime(t.Year, t.Month, t.Day, 23, 59, 59, 999, DateTimeKind.Utc);
            }

            var accountCode = string.IsNullOrWhiteSpace(AccountTextBox.Text) ? null : AccountTextBox.Text.Trim();
            StatusText.Text = "Loading general ledger...";
            var rows = await _gl.ExecuteAsync(fromUtc, toUtc, accountCode).ConfigureAwait(true);
            Grid.ItemsSource = rows;
            _lastRows = rows;
            _lastFromDate = fromUtc;
            _lastToDate = toUtc;
            _lastAccountCode = accountCode;

            // These sums cover every returned row, including any flagged IsHeaderRow. Print and
            // email skip those rows.
            var totDr = rows.Sum(r => r.Debit);
            var totCr = rows.Sum(r => r.Credit);
            var loadSummary = rows.Count == 0
                ? "No ledger rows for the selected filters."
                : $"Loaded {rows.Count} ledger row(s). Totals — Debit: {totDr:0.00}  Credit: {totCr:0.00}";
            // The note is built only after the grid is filled, so any dialog it raises appears
            // over loaded data.
            var validationNote = await BuildSoftValidationNoteAsync().ConfigureAwait(true);
            StatusText.Text = string.IsNullOrWhiteSpace(validationNote)
                ? loadSummary
                : loadSummary + "  |  " + validationNote;

            BtnPrint.IsEnabled = rows.Count > 0;
            BtnEmail.IsEnabled = rows.Count > 0;
            // Activate brings the window forward, for example after the validation dialog closes.
            Activate();
        }
        catch (Exception ex)
        {
            // The grid and the cache are cleared so print and email cannot act on rows from an
            // earlier load.
            Grid.ItemsSource = null;
            _lastRows = null;
            BtnPrint.IsEnabled = false;
            BtnEmail.IsEnabled = false;
            StatusText.Text = "General ledger load failed.";
            MessageBox.Show(this, ex.Message, "Load failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnLoad.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns a short status-line note, or null. Errors and actionable warnings are shown in a
    /// dialog instead of being returned.
    /// </summary>
    private async Task<string?> BuildSoftValidationNoteAsync()
    {
        if (_validationPromptShown)
        {
            return null;
        }

        try
        {
            using var scope = App.Services.CreateScope();
            var validation = await scope.ServiceProvider
                .GetRequiredService<RunSystemValidationCheck>()
                .ExecuteAsync()
                .ConfigureAwait(true);
            _validationPromptShown = true;

            if (!validation.HasErrors && !validation.HasWarnings)
            {
                return null;
            }

            // These codes are treated as informational. They never trigger the dialog and only
            // feed the returned note.
            var softInfoCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "VAT_VALIDATION_SKIPPED",
                "VAT_REGISTRATION_STATUS_CHECK_FAILED",
            };

            var softInfoWarnings = validation.Warnings
                .Where(w => softInfoCodes.Contains(w.Code))
                .ToList();
            var actionableWarnings = validation.Warnings
                .Where(w => !softInfoCodes.Contains(w.Code))
                .ToList();

            // The dialog appears if there is any error or any warning outside the soft set.
            if (validation.HasErrors || actionableWarnings.Count > 0)
            {
                var parts = new List<string>
                {
                    "A few accounting checks need attention. The ledger is open and safe to review.",
                };

                if (validation.HasErrors)
                {
                    parts.Add(string.Empty);
                    parts.Add("Issues:");
                    parts.AddRange(validation.Errors.Select(x => "• " + x.Message));
                }

                if (actionableWarnings.Count > 0)
                {
                    parts.Add(string.Empty);
                    parts.Add("Notes:");
                    parts.AddRange(actionableWarnings.Select(x => "• " + x.Message));
                }

                MessageBox.Show(
                    this,
                    string.Join(Environment.NewLine, parts),
                    "Accounting check notes",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            if (softInfoWarnings.Count == 0)
            {
                return null;
            }

            // VAT_VALIDATION_SKIPPED takes precedence with fixed text. Otherwise the first soft
            // warning's own message is used.
            if (softInfoWarnings.Any(w => string.Equals(w.Code, "VAT_VALIDATION_SKIPPED", StringComparison.OrdinalIgnoreCase)))
            {
                return "Note: company is not VAT registered — VAT checks were skipped (normal).";
            }

            return softInfoWarnings[0].Message;
        }
        catch
        {
            // Never block navigation on a soft validation issue.
            return null;
        }
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // Print is blocked by _lastRows being null or empty, not by the state of the buttons.
        if (_lastRows is null || _lastRows.Count == 0)
        {
            MessageBox.Show(this, "Load data first.", "Print", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Header rows are dropped. The printer receives the cached filters rather than the current
        // control values.
        var printable = _lastRows
            .Where(r => !r.IsHeaderRow)
            .Select(r => new GeneralLedgerPrinter.GlRow(
                r.PostedUtc,
                r.AccountCode,
                r.Description,
                r.Reference,
                r.Debit,
                r.Credit,
                r.RunningBalance))
            .ToList();
        GeneralLedgerPrinter.PrintDirect(
            printable,
            _lastAccountCode,
            _lastFromDate,
            _lastToDate);
    }

    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        if (_lastRows is null || _lastRows.Count == 0)
        {
            MessageBox.Show(this, "Load data first.", "Email", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // The header order must match the order of the cells built for each row below.
            var header = new[] { "Date", "Code", "Account", "Journal", "Reference", "Description", "Debit", "Credit", "Balance" };
            var dataRows = _lastRows
                .Where(r => !r.IsHeaderRow)
                .Select(r => new[]
                {
                    r.PostedUtc.ToLocalTime().ToString("yyyy-MM-dd"),
                    r.AccountCode,
                    r.AccountName,
                    r.JournalNumber,
                    r.Reference,
                    r.Description,
                    r.Debit.ToString("N2"),
                    r.Credit.ToString("N2"),
                    r.RunningBalance.ToString("N2"),
                }).ToList();

            // .Date keeps the stored calendar day without converting from UTC, so the subtitle
            // shows the days that were picked. A missing bound prints as empty text on its side of
            // "to".
            var fromLocal = _lastFromDate?.Date;
            var toLocal = _lastToDate?.Date;
            var emailFilter = new List<string>();
            if (!string.IsNullOrWhiteSpace(_lastAccountCode))
            {
                emailFilter.Add("Account " + _lastAccountCode);
            }
            if (fromLocal is not null || toLocal is not null)
            {
                emailFilter.Add($"{fromLocal:yyyy-MM-dd} to {toLocal:yyyy-MM-dd}");
            }
            var filterSummary = emailFilter.Count > 0 ? string.Join(" · ", emailFilter) : null;

            await AccountingReportEmailHelper.SendAsync(
                this,
                "General Ledger",
                "GeneralLedger",
                subtitle: filterSummary,
                headers: header,
                rows: dataRows);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Email General Ledger", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void AccountTextBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only F4 is intercepted. Every other key passes through to the text box.
        if (e.Key != System.Windows.Input.Key.F4)
            return;

        // Marking the key handled stops F4 from also reaching the text box.
        e.Handled = true;
        try
        {
            var dlg = new ChartOfAccountsLookupWindow
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // If the dialog is cancelled or nothing is selected, the existing text stays as it
            // was.
            if (dlg.ShowDialog() == true && dlg.SelectedAccount is not null)
            {
                AccountTextBox.Text = dlg.SelectedAccount.AccountCode ?? string.Empty;
                // The caret moves to the end so typing continues after the inserted code.
                AccountTextBox.CaretIndex = AccountTextBox.Text.Length;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Account Lookup Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private bool EnsureGeneralLedgerPermission()
    {
        // The evaluator comes from the root service provider with no scope, checked against the
        // session's current user.
        var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
        var user = ResolveCurrentUserContext();
        if (evaluator.Can(user, "reporting.general_ledger"))
        {
            return true;
        }

        MessageBox.Show(
            this,
            "You do not have permission to access General Ledger.",
            "General Ledger",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    private static UserContext ResolveCurrentUserContext()
        => CurrentUserSession.Current;
}
