/*
 * Builds a back-office activity report by querying invoices, stock movements and goods-received
 * headers over a date range, merging them into one list sorted newest first and binding it to a
 * grid that can be printed. When the window loads, the type and date filters get defaults, the
 * user list is filled from active users, and the report runs once. Each query method opens its own
 * short-lived database context from freshly built options. The filters used by the last run are
 * kept in fields, so a printout describes the rows on screen rather than whatever the controls
 * show later.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using System.Windows;
using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice.Views.Reporting
{
    public partial class UserActivityReportWindow : Window
    {
        /// <summary>
        /// One grid row in a shape shared by all three sources; the text members are nullable so a
        /// source without a value, such as a GRV's amount, can leave it blank.
        /// </summary>
        private sealed class ActivityRow
        {
            public DateTime DateUtc { get; init; }
            /// <summary>
            /// Stored times are UTC and are shown in machine local time; ToLocalTime treats an
            /// Unspecified kind as UTC, and the invariant culture keeps the layout independent of
            /// regional settings.
            /// </summary>
            public string DateText => DateUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            public string TransactionType { get; init; } = string.Empty;
            public string? Reference { get; init; }
            public string? Description { get; init; }
            public string? UserName { get; init; }
            public string? AmountQty { get; init; }
        }

        // ?? State ?????????????????????????????????????????????????????????????
        private System.Collections.Generic.List<ActivityRow> _allRows = new();
        /// <summary>
        /// These four fields snapshot the filters of the last run for the printout; a null user or
        /// type means no filter was applied.
        /// </summary>
        private string? _printUserFilter;
        private string? _printTypeFilter;
        private DateTime? _printFrom;
        private DateTime? _printTo;

        // ?? Constants ?????????????????????????????????????????????????????????
        private static readonly string[] TransactionTypes =
            { "All Types", "Invoice", "Stock Adjustment", "GRV" };

        // ?? Constructor ???????????????????????????????????????????????????????

        public UserActivityReportWindow()
        {
            InitializeComponent();

            // Setup waits for Loaded so the combos and pickers exist before they are filled and
            // read.
            Loaded += async (_, _) => await InitialiseAsync();
        }

        // ?? Initialise ?????????????????????????????????????????????????????????

        private async Task InitialiseAsync()
        {
            // Populate transaction-type filter
            foreach (string t in TransactionTypes)
                CboType.Items.Add(t);
            // Index 0 is the "All Types" entry, which RunReportAsync turns into a null filter.
            CboType.SelectedIndex = 0;

            // Set default date range: first of current month ? today
            DpFrom.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            DpTo.SelectedDate = DateTime.Today;

            // Users load before the first run, so CboUser already has a selection when the report
            // reads it.
            await LoadUsersAsync();
            await RunReportAsync();
        }

        // ?? Load users combo ???????????????????????????????????????????????????

        private async Task LoadUsersAsync()
        {
            try
            {
                DbContextOptions<RetailErpDbContext> opts = BuildDbOptions();
                // The context is disposed when the method leaves, including on the exception path.
                await using RetailErpDbContext db = new(opts);

                // Get users ordered by login name
                System.Collections.Generic.List<string> userNames = await db.AppUsers
                    .AsNoTracking()
                    .Where(u => u.IsActive)
                    .OrderBy(u => u.LoginName)
                    .Select(u => u.LoginName)
                    .ToListAsync();

                // "All Users" sits at index 0 as a sentinel that RunReportAsync turns into a null
                // filter.
                CboUser.Items.Add("All Users");
                foreach (string name in userNames)
                    CboUser.Items.Add(name);

                CboUser.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Load Users",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                // Even after a failure the sentinel is added and selected, so the report can still
                // run unfiltered.
                CboUser.Items.Add("All Users");
                CboUser.SelectedIndex = 0;
            }
        }

        // ?? Run report ?????????????????????????????????????????????????????????

        private async Task RunReportAsync()
        {
            try
            {
                // Both buttons are disabled for the run; Run comes back in the finally block, and
                // Print only if rows were returned.
                BtnRun.IsEnabled = false;
                BtnPrint.IsEnabled = false;
                GridResults.ItemsSource = null;
                TxtRowCount.Text = "Loading…";

                // If nothing is selected, the cast gives null, which acts like "All Users".
                string? userFilter = CboUser.SelectedItem as string;
                if (userFilter == "All Users") userFilter = null;

                string? typeFilter = CboType.SelectedItem as string;
                if (typeFilter == "All Types") typeFilter = null;

                // The raw selections are recorded before the fallbacks below, so a cleared picker
                // prints as null.
                _printUserFilter = userFilter;
                _printTypeFilter = typeFilter;
                _printFrom = DpFrom.SelectedDate;
                _printTo = DpTo.SelectedDate;

                // A cleared From picker falls back to one month before today, and a cleared To
                // picker to today.
                DateTime fromLocal = DpFrom.SelectedDate ?? DateTime.Today.AddMonths(-1);
                // Below, To is pushed to the last tick of its day, so a picked date at midnight
                // becomes 23:59:59.9999999 and the inclusive <= comparisons cover the whole day.
                DateTime toLocal = DpTo.SelectedDate ?? DateTime.Today;

                // Expand toLocal to end of day
                toLocal = toLocal.AddDays(1).AddTicks(-1);

                // Picker dates are treated as local time and converted to UTC to match the stored
                // timestamps.
                DateTime fromUtc = fromLocal.ToUniversalTime();
                DateTime toUtc = toLocal.ToUniversalTime();

                DbContextOptions<RetailErpDbContext> opts = BuildDbOptions();
                await using RetailErpDbContext db = new(opts);

                // Stock movements and GRVs record the user's display name (CurrentUserSession), not the login name.
                string? userDisplayName = userFilter == null ? null : await db.AppUsers
                    .AsNoTracking()
                    .Where(u => u.LoginName == userFilter)
                    .Select(u => u.DisplayName)
                    .FirstOrDefaultAsync() ?? userFilter;

                // The display-name lookup above yields null only when no user is chosen; if the
                // login has no row, it falls back to the login name itself.
                System.Collections.Generic.List<ActivityRow> rows = new();

                // ?? Invoices ??????????????????????????????????????????????????
                if (typeFilter == null || typeFilter == "Invoice")
                {
                    // Invoices are matched on RepCode against the login name, while the other two
                    // sources are matched on the display name.
                    var invoices = await db.Invoices
                        .AsNoTracking()
                        .Where(i => i.InvoiceDate >= fromUtc && i.InvoiceDate <= toUtc)
                        .Where(i => userFilter == null || i.RepCode == userFilter)
                        .ToListAsync();

                    // Totals are shown with two decimals in the invariant culture.
                    rows.AddRange(invoices.Select(i => new ActivityRow
                    {
                        DateUtc = i.InvoiceDate,
                        TransactionType = "Invoice",
                        Reference = i.InvoiceNumber,
                        Description = i.RepName,
                        UserName = i.RepCode,
                        AmountQty = i.Total.ToString("0.00", CultureInfo.InvariantCulture),
                    }));
                }

                // ?? Stock movements (adjustments) ?????????????????????????????
                if (typeFilter == null || typeFilter == "Stock Adjustment")
                {
                    var stockMovements = await db.StockMovements
                        .AsNoTracking()
                        .Where(m => m.CreatedUtc >= fromUtc && m.CreatedUtc <= toUtc)
                        .Where(m => userDisplayName == null || m.CreatedBy == userDisplayName)
                        .ToListAsync();

                    // Zero and positive changes get a "+" and negatives already carry "-";
                    // "0.####" drops trailing zeros, so 2.5 shows as "+2.5" and -3 as "-3".
                    rows.AddRange(stockMovements.Select(m => new ActivityRow
                    {
                        DateUtc = m.CreatedUtc,
                        TransactionType = "Stock Adjustment",
                        Reference = m.Reference,
                        Description = m.Reason,
                        UserName = m.CreatedBy,
                        AmountQty = (m.QuantityChange >= 0 ? "+" : "")
                                          + m.QuantityChange.ToString("0.####", CultureInfo.InvariantCulture),
                    }));
                }

                // ?? GRV ???????????????????????????????????????????????????????
                if (typeFilter == null || typeFilter == "GRV")
                {
                    var grvHeaders = await db.GrvHeaders
                        .AsNoTracking()
                        .Where(g => g.CreatedAt >= fromUtc && g.CreatedAt <= toUtc)
                        .Where(g => userDisplayName == null || g.CreatedBy == userDisplayName)
                        .ToListAsync();

                    // GRV headers carry no amount, so AmountQty stays null and shows blank.
                    rows.AddRange(grvHeaders.Select(g => new ActivityRow
                    {
                        DateUtc = g.CreatedAt,
                        TransactionType = "GRV",
                        Reference = g.GrvNumber,
                        Description = g.Reference,
                        UserName = g.CreatedBy,
                        AmountQty = null,
                    }));
                }

                // ?? Sort by date descending ????????????????????????????????????
                _allRows = rows.OrderByDescending(r => r.DateUtc).ToList();

                // The grid and the print path use the same sorted list.
                GridResults.ItemsSource = _allRows;
                TxtRowCount.Text = $"{_allRows.Count} record(s)";
                BtnPrint.IsEnabled = _allRows.Count > 0;
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, is shown here, unlike the
                // user-load warning, which shows only the message.
                MessageBox.Show(this, ex.ToString(), "User Activity Report",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                TxtRowCount.Text = "Error";
            }
            finally
            {
                // Run is re-enabled even after an error, while Print stays disabled from the start
                // of the run.
                BtnRun.IsEnabled = true;
            }
        }

        // ?? Event handlers ?????????????????????????????????????????????????????

        private async void BtnRun_Click(object sender, RoutedEventArgs e)
        {
            await RunReportAsync();
        }

        /// <summary>
        /// This handler does nothing, so filter changes take effect only when Run is pressed.
        /// </summary>
        private void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Restores the same defaults as initial setup but does not rerun; clearing _allRows makes
        /// the print guard refuse until the next run.
        /// </summary>
        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            CboUser.SelectedIndex = 0;
            CboType.SelectedIndex = 0;
            DpFrom.SelectedDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            DpTo.SelectedDate = DateTime.Today;
            GridResults.ItemsSource = null;
            _allRows.Clear();
            TxtRowCount.Text = "No results";
            BtnPrint.IsEnabled = false;
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            // This guard covers printing before any run or after Clear.
            if (_allRows.Count == 0)
            {
                MessageBox.Show(this, "Run the report first.", "Print",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Nulls become empty strings for the printer, and DateText is reused so the printed
            // times match the grid.
            var printRows = _allRows.Select(r => new UserActivityPrinter.ActivityPrintRow(
                r.DateText,
                r.TransactionType,
                r.Reference ?? "",
                r.Description ?? "",
                r.UserName ?? "",
                r.AmountQty ?? "")).ToList();

            // The snapshot fields are passed instead of the live controls, so the header matches
            // the rows printed.
            UserActivityPrinter.PrintDirect(printRows, _printUserFilter, _printTypeFilter, _printFrom, _printTo);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        // ?? Helpers ????????????????????????????????????????????????????????????

        private static DbContextOptions<RetailErpDbContext> BuildDbOptions()
        {
            // Options are rebuilt on every call, so each query method gets a new context from the
            // resolved connection string.
            string cs = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
            return new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(cs)
                .Options;
        }
    }
}
