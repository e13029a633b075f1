/*
 * Loads a supplier's accounts-payable ledger for an optional date range, shows it in a grid, and
 * lets the user print or email the result of the last load. BtnLoad_Click does the loading,
 * whether from the Load button or the Enter key: it checks permission and input, calls the ledger
 * use case, and stores the rows, range, supplier code and supplier email in fields that the print
 * and email handlers read later. The "reporting.creditor_balances" permission is checked when the
 * window loads and again on every statement load. F2 opens an account search that fills in the
 * supplier code.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Presentation.BackOffice.Help;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;
using RetailERP.Presentation.BackOffice.Views.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class SupplierStatementWindow : Window
{
    private readonly GetSupplierAccountsPayableLedger _ledger;
    private readonly ISupplierRepository _suppliers;

    /// <summary>
    /// Snapshot of the last load. Print and email use these fields, not the current textbox and
    /// date values, so edits made after loading take effect only when Load runs again.
    /// </summary>
    private IReadOnlyList<GetSupplierAccountsPayableLedger.Row>? _lastRows;
    private string _lastSupplierCode = string.Empty;
    private DateTime? _lastFromUtc;
    private DateTime? _lastToUtc;
    private string? _lastSupplierEmail;

    public SupplierStatementWindow(GetSupplierAccountsPayableLedger ledger, ISupplierRepository suppliers)
    {
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _suppliers = suppliers ?? throw new ArgumentNullException(nameof(suppliers));

        InitializeComponent();
        // Uses "2100" if reading the GL account service throws.
        ApAccountCodeTextBox.Text = ResolveGlCode(static s => s.AccountsPayable, "2100");
        KeyDown += SupplierStatementWindow_KeyDown;
        Loaded += SupplierStatementWindow_Loaded;
    }

    private void SupplierStatementWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // If permission is denied, the warning box is shown first and then the window closes.
        if (!EnsureSupplierStatementPermission())
        {
            Close();
        }
    }

    private void SupplierStatementWindow_KeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.F2)
        {
            e.Handled = true;
            OpenSupplierSearch();
            return;
        }
        if (e.Key == Key.Enter)
        {
            // Enter runs the Load handler with a new event args object, so it goes through the
            // same checks and loading path as the button.
            e.Handled = true; BtnLoad_Click(this, new RoutedEventArgs());
        }
    }

    private void OpenSupplierSearch()
    {
        try
        {
            // The current supplier code text is passed in as the search dialog's starting value.
            var dlg = new AccountSearchDialog(SupplierCodeTextBox.Text?.Trim() ?? string.Empty);
            var result = dlg.ShowDialog();
            if (result == true && dlg.Action == AccountSearchAction.Select && dlg.SelectedCustomer != null)
            {
                // The selected item is read by reflection, trying SupplierCode, then Code, then
                // Account. The first non-null value wins, and a blank result leaves the textbox
                // unchanged.
                var code = GetString(dlg.SelectedCustomer, "SupplierCode")
                           ?? GetString(dlg.SelectedCustomer, "Code")
                           ?? GetString(dlg.SelectedCustomer, "Account");
                if (!string.IsNullOrWhiteSpace(code))
                    SupplierCodeTextBox.Text = code.Trim();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Supplier Search Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns null when the property does not exist, its value is null, or reading it throws.
    /// </summary>
    private static string? GetString(object obj, string prop)
    {
        try { return obj.GetType().GetProperty(prop)?.GetValue(obj)?.ToString(); }
        catch { return null; }
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!EnsureSupplierStatementPermission())
                return;

            // Print and Email are switched back on only after a load that returns at least one
            // row. Validation failures, empty results and errors leave them off, and the finally
            // block re-enables Load alone.
            BtnLoad.IsEnabled = false;
            BtnPrint.IsEnabled = false;
            BtnEmail.IsEnabled = false;

            var supplierCode = (SupplierCodeTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(supplierCode))
            {
                MessageBox.Show(this, "Supplier code is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var apCode = (ApAccountCodeTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(apCode))
                apCode = ResolveGlCode(static s => s.AccountsPayable, "2100");

            DateTime? fromUtc = null;
            DateTime? toUtc = null;

            // Dates are used as whole days. From becomes midnight and To becomes 23:59:59.999, so
            // picking the same day for both covers that entire day. Both values are tagged as UTC
            // without converting from local time.
            if (FromDatePicker.SelectedDate is { } f)
                fromUtc = new DateTime(f.Year, f.Month, f.Day, 0, 0, 0, DateTimeKind.Utc);

            if (ToDatePicker.SelectedDate is { } t)
                toUtc = new DateTime(t.Year, t.Month, t.Day, 23, 59, 59, 999, DateTimeKind.Utc);

            // The order check applies only when both bounds are set; either side may be left open.
            if (fromUtc.HasValue && toUtc.HasValue && fromUtc.Value > toUtc.Value)
            {
                MessageBox.Show(this, "From date cannot be later than To date.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            StatusText.Text = "Loading statement...";

            // ConfigureAwait(true) brings the continuation back to the UI thread, which the
            // following control updates need.
            var rows = await _ledger
                .ExecuteAsync(supplierCode, apCode, fromUtc, toUtc, CancellationToken.None)
                .ConfigureAwait(true);

            Grid.ItemsSource = rows;
            _lastRows = rows;
            _lastFromUtc = fromUtc;
            _lastToUtc = toUtc;
            _lastSupplierCode = supplierCode;

            // If no supplier is found, the stored email is null.
            var supplier = await _suppliers.GetByCodeAsync(supplierCode).ConfigureAwait(true);
            _lastSupplierEmail = supplier?.Email;

            if (rows.Count == 0)
            {
                var rangeText = (!fromUtc.HasValue && !toUtc.HasValue)
                    ? " (all data)"
                    : $" in period {fromUtc?.ToString("yyyy-MM-dd") ?? "-"} to {toUtc?.ToString("yyyy-MM-dd") ?? "-"}";

                StatusText.Text = $"No AP journal lines found for this supplier{rangeText}." +
                     "\nMake sure you posted GRV and/or payment and that references contain SUP:{supplierCode}|";
                return;
            }

            // The amount owing shown is the running balance of the last row returned.
            var owing = rows[^1].RunningBalance;
            var info = (!fromUtc.HasValue && !toUtc.HasValue)
                ? " (all data)"
                : $" for period {fromUtc?.ToString("yyyy-MM-dd") ?? "-"} to {toUtc?.ToString("yyyy-MM-dd") ?? "-"}";

            StatusText.Text = $"Loaded {rows.Count} row(s). Current balance owing: {owing:0.00}{info}";
            BtnPrint.IsEnabled = true;
            BtnEmail.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // On any failure the grid is cleared, the full exception text goes to the status line,
            // and only the message goes to the dialog.
            Grid.ItemsSource = null;
            StatusText.Text = ex.ToString();
            MessageBox.Show(this, ex.Message, "Load failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnLoad.IsEnabled = true;
        }
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // Both print and email refuse to run until a load has produced rows.
        if (_lastRows == null || _lastRows.Count == 0)
        {
            MessageBox.Show(this, "Load the statement first before printing.", "Print", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SupplierStatementPrinter.PrintDirect(_lastSupplierCode, _lastRows, _lastFromUtc, _lastToUtc);
    }

    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        if (_lastRows is null || _lastRows.Count == 0)
        {
            MessageBox.Show(this, "Load the statement first before emailing.", "Email", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // The email is built from text cells. Posting dates are converted to local time, and
            // amounts use N2 format, with group separators and two decimals.
            var headers = new[] { "Date", "Journal", "Reference", "Debit", "Credit", "Balance" };
            var rows = _lastRows.Select(r => new[]
            {
                r.PostedUtc.ToLocalTime().ToString("yyyy-MM-dd"),
                r.JournalNumber,
                r.Reference,
                r.Debit.ToString("N2"),
                r.Credit.ToString("N2"),
                r.RunningBalance.ToString("N2")
            }).ToList();

            // .Date drops the time part. When only one bound is set, the missing one prints as
            // empty in the subtitle.
            DateTime? fromDate = _lastFromUtc?.Date;
            DateTime? toDate = _lastToUtc?.Date;
            var periodText = fromDate != null || toDate != null
                ? $"Supplier {_lastSupplierCode} · {fromDate:yyyy-MM-dd} to {toDate:yyyy-MM-dd}"
                : $"Supplier {_lastSupplierCode}";

            await AccountingReportEmailHelper.SendAsync(
                owner: this,
                reportTitle: "Supplier Statement",
                fileName: $"SupplierStatement_{_lastSupplierCode}",
                subtitle: periodText,
                headers: headers,
                rows: rows,
                defaultToEmail: _lastSupplierEmail).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Email Supplier Statement", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private bool EnsureSupplierStatementPermission()
    {
        // The evaluator is fetched from the application's service container on every call;
        // GetRequiredService throws if it is not registered.
        var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
        // If reading the session throws, a null user is passed to the evaluator.
        var user = ResolveCurrentUserContext();
        if (evaluator.Can(user, "reporting.creditor_balances"))
            return true;

        MessageBox.Show(
            this,
            "You do not have permission to access Supplier Statements.",
            "Supplier Statements",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    private static UserContext? ResolveCurrentUserContext()
    {
        try
        {
            return CurrentUserSession.Current;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Runs the selector against GlAccountService.Current. Any exception, whether from getting the
    /// service or from the selector, returns the fallback code.
    /// </summary>
    private static string ResolveGlCode(Func<GlAccountService, string> selector, string fallback)
    {
        try
        {
            return selector(GlAccountService.Current);
        }
        catch
        {
            return fallback;
        }
    }
}
