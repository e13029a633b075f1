/*
 * Loads purchase register rows from the purchasing repository using optional date, supplier and
 * reference filters, and shows them in a grid. The user can print them through a preview or export
 * them to CSV. Both actions read the list kept in `_rows`, so they always use the result of the
 * last load, and a failed load empties that list. Loading runs when the window opens and when Load
 * is clicked, and Print and Export stay disabled until a load returns at least one row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos;
using RetailERP.Presentation.BackOffice.Printing;
using RetailERP.Presentation.BackOffice.Views.Reporting;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing
{
    public partial class PurchaseRegisterWindow : Window
    {
        private readonly IPurchasingRepository _repo;
        /// <summary>
        /// Starts empty so the Count guards in print and export stop them before any load has
        /// finished.
        /// </summary>
        private List<PurchaseRegisterRowDto> _rows = new();

        public PurchaseRegisterWindow(IPurchasingRepository repo)
        {
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
            InitializeComponent();
            Loaded += PurchaseRegisterWindow_Loaded;
        }

        /// <summary>
        /// Handler is async void as an event handler; LoadRegisterAsync catches its own exceptions.
        /// </summary>
        private async void PurchaseRegisterWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadRegisterAsync();
        }

        private async void BtnLoad_Click(object sender, RoutedEventArgs e)
        {
            await LoadRegisterAsync();
        }

        private async Task LoadRegisterAsync()
        {
            try
            {
                // Disabled during the await so no second load starts and stale rows can't be
                // printed; the finally block re-enables only Load, and Print and Export come back
                // only after a successful load with rows.
                BtnLoad.IsEnabled = false;
                BtnPrint.IsEnabled = false;
                BtnExportCsv.IsEnabled = false;

                DateTime? fromUtc = null;
                // The picked day's date part becomes midnight UTC as-is, with no local-to-UTC
                // conversion.
                if (FromDatePicker.SelectedDate is DateTime fromDate)
                    fromUtc = new DateTime(fromDate.Year, fromDate.Month, fromDate.Day, 0, 0, 0, DateTimeKind.Utc);

                DateTime? toUtc = null;
                if (ToDatePicker.SelectedDate is DateTime toDate)
                    toUtc = new DateTime(toDate.Year, toDate.Month, toDate.Day, 23, 59, 59, 999, DateTimeKind.Utc);

                // Blank or whitespace-only input is passed as null rather than as an empty string.
                var supplierCode = string.IsNullOrWhiteSpace(SupplierCodeTextBox.Text)
                    ? null
                    : SupplierCodeTextBox.Text.Trim();

                var reference = string.IsNullOrWhiteSpace(ReferenceTextBox.Text)
                    ? null
                    : ReferenceTextBox.Text.Trim();

                StatusText.Text = "Loading purchase register...";
                var rows = await _repo.GetPurchaseRegisterAsync(fromUtc, toUtc, supplierCode, reference, CancellationToken.None);
                // Copied into a List so Count works and print and export can enumerate it
                // repeatedly.
                _rows = rows.ToList();

                Grid.ItemsSource = _rows;
                var hasRows = _rows.Count > 0;
                BtnPrint.IsEnabled = hasRows;
                BtnExportCsv.IsEnabled = hasRows;

                StatusText.Text = _rows.Count == 0
                    ? "No purchase receipts found for the selected filters."
                    : $"Loaded {_rows.Count} row(s).";
            }
            catch (Exception ex)
            {
                // Clearing the rows keeps print and export from using results from an earlier
                // load; their buttons are still disabled from the start of the load.
                _rows = new List<PurchaseRegisterRowDto>();
                Grid.ItemsSource = null;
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
            if (_rows.Count == 0) return;

            var periodText = BuildPeriodText();
            var doc = ReportPrintHelper.CreateDocument("PURCHASE REGISTER", periodText);

            // Eight widths, matching the eight header cells and the eight values added for each
            // row.
            var table = ReportPrintHelper.CreateTable(new double[] { 90, 120, 90, 160, 180, 80, 70, 80 });
            ReportPrintHelper.AddTableHeaderRow(table, new[]
            {
                "Date", "Reference", "Supplier", "Name", "Description", "Excl", "VAT", "Total"
            });

            foreach (var row in _rows)
            {
                // PostedDate is shown in local time, so a row's printed day can differ from the
                // UTC day used by the filter; null texts print as blanks.
                ReportPrintHelper.AddDataRow(table, new[]
                {
                    row.PostedDate.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    row.Reference ?? string.Empty,
                    row.SupplierCode,
                    row.SupplierName ?? string.Empty,
                    row.Description ?? string.Empty,
                    Fmt(row.Subtotal),
                    Fmt(row.Vat),
                    Fmt(row.Total)
                });
            }

            doc.Blocks.Add(table);
            ReportPrintHelper.AddTotalsParagraph(doc, "Rows:", _rows.Count.ToString(CultureInfo.InvariantCulture));
            // The grand total is the sum of Total over every loaded row.
            ReportPrintHelper.AddTotalsParagraph(doc, "Total incl VAT:", Fmt(_rows.Sum(x => x.Total)));
            ReportPrintHelper.ShowPreview(this, "Purchase Register", doc);
        }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            if (_rows.Count == 0) return;

            var sb = new StringBuilder();
            // Column order here must match the order of the Append calls below.
            sb.AppendLine("Date,Reference,SupplierCode,SupplierName,Description,Subtotal,VAT,Total");
            foreach (var row in _rows)
            {
                sb.Append(Csv(row.PostedDate.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))); sb.Append(',');
                sb.Append(Csv(row.Reference)); sb.Append(',');
                sb.Append(Csv(row.SupplierCode)); sb.Append(',');
                sb.Append(Csv(row.SupplierName)); sb.Append(',');
                sb.Append(Csv(row.Description)); sb.Append(',');
                // Amounts skip Csv quoting because the invariant "0.00" format never produces a
                // comma.
                sb.Append(Fmt(row.Subtotal)); sb.Append(',');
                sb.Append(Fmt(row.Vat)); sb.Append(',');
                sb.AppendLine(Fmt(row.Total));
            }

            // The status changes only when the save succeeds.
            if (ReportExportService.TrySaveCsv(this, "PurchaseRegister.csv", sb.ToString(), out var fullPath))
                StatusText.Text = "Exported to " + fullPath;
        }

        private string BuildPeriodText()
        {
            // A date that isn't selected shows as a dash.
            var from = FromDatePicker.SelectedDate?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "—";
            var to = ToDatePicker.SelectedDate?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "—";
            return $"Period: {from} to {to}  |  Printed: {DateTime.Now:yyyy-MM-dd HH:mm}";
        }

        /// <summary>
        /// Two decimals with a dot separator, e.g. 1234.5 becomes "1234.50".
        /// </summary>
        private static string Fmt(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        private static string Csv(string? value)
        {
            var s = value ?? string.Empty;
            // A value containing a quote, comma or newline is wrapped in quotes with inner quotes
            // doubled, e.g. a"b,c becomes "a""b,c".
            if (s.Contains('"') || s.Contains(',') || s.Contains('\n'))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }
    }
}
