/*
 * Runs a WPF wizard that either imports a CSV or text file into the database in two steps, preview
 * then commit, or exports a data type to an Excel file, all through a DataImportService built from
 * the resolved connection string. The data-type combo box and the import/export radio buttons
 * decide which inputs are shown. Balance types need a cutover date, GL period balances also need a
 * period number, and debtor or creditor balances need a GL account chosen from active posting
 * accounts. Preview enables Commit only when at least one row is usable. Choosing a file, mode or
 * data type clears that state, so a fresh preview is needed before committing.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Services;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice.Views.MasterData
{
    public partial class DataImportWizardWindow : Window
    {
        private readonly DataImportService _service;
        private readonly string _connectionString;
        /// <summary>
        /// Set only by a preview that found at least one OK or Warning row; Commit refuses to run
        /// while this is false.
        /// </summary>
        private bool _previewLoaded = false;

        // Types that require a cutover date
        private static readonly DataImportType[] BalanceTypes =
            [DataImportType.OpeningBalances, DataImportType.GlPeriodBalances,
             DataImportType.DebtorBalances,  DataImportType.CreditorBalances];

        // Types that require a period number
        private static readonly DataImportType[] PeriodTypes =
            [DataImportType.GlPeriodBalances];

        // Types that require a GL account picker (masters must already be imported)
        private static readonly DataImportType[] AccountPickerTypes =
            [DataImportType.DebtorBalances, DataImportType.CreditorBalances];

        /// <summary>
        /// Wires up the service and default inputs; the cutover date defaults to the first day of
        /// the current month, for example the 1st when today is the 17th.
        /// </summary>
        public DataImportWizardWindow()
        {
            InitializeComponent();
            _connectionString = BackOfficeConnection.Resolve();
            _service = new DataImportService(_connectionString);
            DpCutoverDate.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // Set after the connection string is assigned, because the resulting selection change
            // runs UpdatePanels, which may query GL accounts with that string.
            CboDataType.SelectedIndex = 0;
        }

        // ── Mode toggle ────────────────────────────────────────────────────────

        private void Mode_Changed(object sender, RoutedEventArgs e)
        {
            // The handler can fire while InitializeComponent is still building the window, before
            // later controls are assigned; the null check skips that early call.
            if (BtnCommit == null) return;

            bool isImport = RbImport.IsChecked == true;
            LblFile.Visibility = isImport ? Visibility.Visible : Visibility.Collapsed;
            TxtFilePath.Visibility = isImport ? Visibility.Visible : Visibility.Collapsed;
            BtnBrowse.Visibility = isImport ? Visibility.Visible : Visibility.Collapsed;
            BtnPreview.Visibility = isImport ? Visibility.Visible : Visibility.Collapsed;
            BtnCommit.Visibility = isImport ? Visibility.Visible : Visibility.Collapsed;
            BtnExport.Visibility = isImport ? Visibility.Collapsed : Visibility.Visible;
            // Rows previewed in one mode are meaningless in the other, so the grid, summary and
            // preview flag are reset.
            DgPreview.ItemsSource = null;
            TxtSummary.Text = "Ready";
            TxtCounts.Text = string.Empty;
            _previewLoaded = false;
            UpdatePanels();
        }

        // ── DataType selection ─────────────────────────────────────────────────

        private void CboDataType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Previewed rows were parsed for the previous data type, so they are discarded and
            // Commit is disabled until a new preview.
            DgPreview.ItemsSource = null;
            _previewLoaded = false;
            if (BtnCommit != null) BtnCommit.IsEnabled = false;
            if (TxtSummary != null) TxtSummary.Text = "Ready";
            if (TxtCounts != null) TxtCounts.Text = string.Empty;
            UpdatePanels();
        }

        // ── Panel visibility logic ─────────────────────────────────────────────

        private void UpdatePanels()
        {
            // Same early-event guard as Mode_Changed: returns while the panels are not yet
            // assigned.
            if (PnlCutover == null) return;

            var selected = SelectedImportType();
            bool showCutover = selected.HasValue && BalanceTypes.Contains(selected.Value);
            bool showPeriod = selected.HasValue && PeriodTypes.Contains(selected.Value);
            bool showAccount = selected.HasValue && AccountPickerTypes.Contains(selected.Value);
            bool isImport = RbImport?.IsChecked == true;

            // The cutover panel is shown only in import mode; export has no use for a cutover
            // date.
            bool show = isImport && showCutover;

            PnlCutover.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            LblPeriodNo.Visibility = showPeriod ? Visibility.Visible : Visibility.Collapsed;
            TxtPeriodNo.Visibility = showPeriod ? Visibility.Visible : Visibility.Collapsed;
            LblPeriodHint.Visibility = showPeriod ? Visibility.Visible : Visibility.Collapsed;
            if (showPeriod)
                LblPeriodHint.Text = "e.g. financial year starts March → PERIOD01 = March, PERIOD06 = August";

            PnlAccountPicker.Visibility = isImport && showAccount ? Visibility.Visible : Visibility.Collapsed;

            // Reloads the account list on every call, so switching between debtor and creditor
            // balances replaces the list and resets the selection to the first account of the
            // matching type.
            if (isImport && showAccount)
            {
                if (selected == DataImportType.DebtorBalances)
                {
                    LblAccountPicker.Text = "Post debtors to GL Account (AR account):";
                    LblAccountHint.Text = "Select your Accounts Receivable / Trade Debtors account";
                    LoadGlAccounts(AccountType.Asset);
                }
                else if (selected == DataImportType.CreditorBalances)
                {
                    LblAccountPicker.Text = "Post creditors to GL Account (AP account):";
                    LblAccountHint.Text = "Select your Accounts Payable / Trade Creditors account";
                    LoadGlAccounts(AccountType.Liability);
                }
            }
        }

        // ── GL Account picker ──────────────────────────────────────────────────

        private void LoadGlAccounts(AccountType filterType)
        {
            try
            {
                // A short-lived context is created per call and disposed at the end of the method;
                // AsNoTracking fits because the results are only displayed.
                var opts = new DbContextOptionsBuilder<RetailErpDbContext>()
                    .UseBooks(_connectionString).Options;
                using var db = new RetailErpDbContext(opts);
                // Only active accounts that allow posting and match the requested type are
                // offered, ordered by code and projected to the lightweight picker item.
                var accounts = db.Accounts
                    .AsNoTracking()
                    .Where(a => a.IsActive && a.AllowPosting && a.AccountType == filterType)
                    .OrderBy(a => a.Code)
                    .Select(a => new GlAccountItem { Id = a.Id, Code = a.Code, Name = a.Name })
                    .ToList();

                CboGlAccount.ItemsSource = accounts;
                // With no matching accounts nothing is selected, and ValidateInputs then blocks
                // preview and commit for picker types.
                CboGlAccount.SelectedIndex = accounts.Count > 0 ? 0 : -1;
            }
            catch (Exception ex)
            {
                // On failure the combo box keeps whatever items it held before.
                MessageBox.Show(
                    $"Could not load GL accounts:\n\n{ex.Message}\n\nImport GL Accounts first before importing balances.",
                    "GL Accounts Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ── Buttons ────────────────────────────────────────────────────────────

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // A successful pick replaces the path and invalidates any earlier preview; cancelling
            // the dialog leaves everything as it was.
            var dlg = new OpenFileDialog { Title = "Select import file", Filter = "CSV / Text files (*.csv;*.txt)|*.csv;*.txt|All files (*.*)|*.*" };
            if (dlg.ShowDialog() == true)
            {
                TxtFilePath.Text = dlg.FileName;
                DgPreview.ItemsSource = null;
                BtnCommit.IsEnabled = false;
                _previewLoaded = false;
                TxtSummary.Text = "File selected. Click Preview to check rows.";
                TxtCounts.Text = string.Empty;
            }
        }

        private void BtnPreview_Click(object sender, RoutedEventArgs e)
        {
            var path = TxtFilePath.Text.Trim();
            // Checks run in order: file path, recognised data type, then the type-specific inputs;
            // any failure stops before the service is called.
            if (string.IsNullOrWhiteSpace(path)) { MessageBox.Show("Please select a file first.", "No File", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var importType = SelectedImportType();
            if (importType == null) return;
            if (!ValidateInputs(importType.Value)) return;

            try
            {
                var cutoverDate = GetCutoverDate(importType.Value);
                var periodNo = GetPeriodNo(importType.Value);
                // Cutover date and period number are passed only for the types that use them;
                // other types get null and 1 from the helpers.
                var rows = _service.Preview(path, importType.Value, cutoverDate, periodNo);

                DgPreview.ItemsSource = rows;
                int ok = rows.Count(r => r.Status == ImportRowStatus.OK);
                int warn = rows.Count(r => r.Status == ImportRowStatus.Warning);
                int err = rows.Count(r => r.Status == ImportRowStatus.Error);

                TxtSummary.Text = $"Preview: {rows.Count} rows found.";
                TxtCounts.Text = $"✔ {ok} ready    ⚠ {warn} warnings    ✖ {err} errors";
                // Error rows do not block Commit. For example, 10 rows with 7 OK, 2 warnings and 1
                // error enable Commit; 10 rows that are all errors leave it disabled.
                _previewLoaded = ok > 0 || warn > 0;
                BtnCommit.IsEnabled = _previewLoaded;
            }
            catch (Exception ex)
            {
                // Shows the full exception chain with types and stack traces, unlike the commit
                // and export handlers, which show only the top-level message.
                MessageBox.Show(FlattenException(ex), "Preview Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Async void because it is a WPF event handler; exceptions from the awaited service call
        /// are caught below rather than escaping.
        /// </summary>
        private async void BtnCommit_Click(object sender, RoutedEventArgs e)
        {
            if (!_previewLoaded) { MessageBox.Show("Please run Preview first.", "Preview Required", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var path = TxtFilePath.Text.Trim();
            var importType = SelectedImportType();
            if (importType == null) return;
            // Inputs are validated again because the date, period or account can be changed after
            // the preview.
            if (!ValidateInputs(importType.Value)) return;

            if (MessageBox.Show(
                "This will write data to the database. Duplicate records will be skipped.\n\nContinue?",
                "Confirm Import", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The window is disabled from here until the finally block, so no second commit or
            // other action can start while the write is awaited.
            SetBusy(true);
            try
            {
                var cutoverDate = GetCutoverDate(importType.Value);
                var periodNo = GetPeriodNo(importType.Value);
                // Only debtor and creditor balances send an account id; every other type sends
                // null.
                var selectedAccountId = GetSelectedAccountId(importType.Value);

                var (result, preview, summary) = await _service.CommitAsync(
                    path, importType.Value, cutoverDate, periodNo, selectedAccountId);

                TxtSummary.Text = "Import complete.";
                TxtCounts.Text = summary;
                MessageBox.Show(summary, "Import Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                // Disabled after success so the same file is not committed again by a second
                // click; a new preview turns it back on.
                BtnCommit.IsEnabled = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Import failed:\n\n" + ex.Message, "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { SetBusy(false); }
        }

        private async void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            var importType = SelectedImportType();
            if (importType == null) return;

            // Balance imports (Opening, GL Period, Debtor, Creditor) cannot be exported
            if (BalanceTypes.Contains(importType.Value))
            {
                MessageBox.Show("Balance imports cannot be exported. Use Trial Balance or General Ledger reports.",
                    "Not Available", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string typeName = importType.Value.ToString();
            // The suggested file name is the enum name, an underscore and today's date in yyyyMMdd
            // form.
            var dlg = new SaveFileDialog { Title = $"Export {typeName} to Excel", Filter = "Excel files (*.xlsx)|*.xlsx", FileName = $"{typeName}_{DateTime.Today:yyyyMMdd}.xlsx" };
            if (dlg.ShowDialog() != true) return;

            SetBusy(true);
            try
            {
                await _service.ExportToExcelAsync(dlg.FileName, importType.Value);
                TxtSummary.Text = "Export complete.";
                TxtCounts.Text = dlg.FileName;

                if (MessageBox.Show($"Export saved to:\n{dlg.FileName}\n\nOpen file now?",
                    "Export Complete", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // UseShellExecute lets the operating system open the .xlsx with its associated
                    // application instead of trying to run it as a program.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Export failed:\n\n" + ex.Message, "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { SetBusy(false); }
        }

        // ── Helpers ────────────────────────────────────────────────────────────

        private bool ValidateInputs(DataImportType importType)
        {
            // A type may belong to several groups and must satisfy each one; GlPeriodBalances
            // needs both a date and a period, and DebtorBalances needs both a date and an account.
            if (BalanceTypes.Contains(importType))
            {
                if (DpCutoverDate.SelectedDate == null)
                {
                    MessageBox.Show("Please select a cutover date.", "Cutover Date Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }
            if (PeriodTypes.Contains(importType))
            {
                // Blank or non-numeric text parses to 0, so it fails the 1–12 range check, the
                // same as 13 would.
                int pn = ParsePeriodNo();
                if (pn < 1 || pn > 12)
                {
                    MessageBox.Show("Period number must be between 1 and 12.", "Invalid Period", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }
            if (AccountPickerTypes.Contains(importType))
            {
                if (CboGlAccount.SelectedItem is not GlAccountItem)
                {
                    MessageBox.Show(
                        "Please select a GL account to post the balances to.\n\nIf no accounts are shown, import GL Accounts first.",
                        "GL Account Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }
            return true;
        }

        private DateTime? GetCutoverDate(DataImportType importType)
        {
            if (BalanceTypes.Contains(importType))
                return DpCutoverDate.SelectedDate;
            return null;
        }

        /// <summary>
        /// Non-period types always get 1 here, so the service receives a definite period number
        /// whatever the type.
        /// </summary>
        private int GetPeriodNo(DataImportType importType)
        {
            if (PeriodTypes.Contains(importType))
                return ParsePeriodNo();
            return 1;
        }

        /// <summary>
        /// Returns the account id only when the type needs a picker and an item is actually
        /// selected; otherwise null.
        /// </summary>
        private Guid? GetSelectedAccountId(DataImportType importType)
        {
            if (AccountPickerTypes.Contains(importType) && CboGlAccount.SelectedItem is GlAccountItem gl)
                return gl.Id;
            return null;
        }

        private int ParsePeriodNo()
        {
            // The null-conditional calls allow this to run before the text box exists, returning 0
            // in that case.
            return int.TryParse(TxtPeriodNo?.Text?.Trim(), out int n) ? n : 0;
        }

        /// <summary>
        /// Projection target for the GL account query; Display joins the code and name for showing
        /// in the list.
        /// </summary>
        private sealed class GlAccountItem
        {
            public Guid Id { get; init; }
            public string Code { get; init; } = string.Empty;
            public string Name { get; init; } = string.Empty;
            public string Display => $"{Code}  —  {Name}";
        }

        /// <summary>
        /// Maps the selected item's Tag string to the enum; no selection or an unrecognised tag
        /// gives null, and callers then return without a message.
        /// </summary>
        private DataImportType? SelectedImportType()
        {
            var item = CboDataType.SelectedItem as ComboBoxItem;
            return item?.Tag?.ToString() switch
            {
                "Products" => DataImportType.Products,
                "Customers" => DataImportType.Customers,
                "Suppliers" => DataImportType.Suppliers,
                "GlAccounts" => DataImportType.GlAccounts,
                "OpeningBalances" => DataImportType.OpeningBalances,
                "GlPeriodBalances" => DataImportType.GlPeriodBalances,
                "DebtorBalances" => DataImportType.DebtorBalances,
                "CreditorBalances" => DataImportType.CreditorBalances,
                _ => null
            };
        }

        /// <summary>
        /// Walks at most five levels, the outer exception and up to four inner ones, so a deeply
        /// nested chain is cut off rather than producing an endless message.
        /// </summary>
        private static string FlattenException(Exception ex)
        {
            var sb = new StringBuilder();
            Exception? current = ex;
            int depth = 0;
            while (current != null && depth < 5)
            {
                // A separator is written before each inner exception so the levels can be told
                // apart in the message box.
                if (depth > 0) sb.AppendLine("--- Inner Exception ---");
                sb.AppendLine($"Type: {current.GetType().FullName}");
                sb.AppendLine($"Message: {current.Message}");
                sb.AppendLine($"Stack: {current.StackTrace}");
                sb.AppendLine();
                current = current.InnerException;
                depth++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Disabling the whole window blocks all input while an awaited call runs; on false the
        /// summary keeps whatever text the handler last set.
        /// </summary>
        private void SetBusy(bool busy)
        {
            IsEnabled = !busy;
            TxtSummary.Text = busy ? "Working, please wait…" : TxtSummary.Text;
            // The wait cursor gives visual feedback for the long-running commit or export and is
            // restored to the arrow when the work ends.
            Cursor = busy ? Cursors.Wait : Cursors.Arrow;
        }

        /// <summary>
        /// Closes the window with no further checks, even if a preview is loaded but not committed.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
