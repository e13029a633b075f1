/*
 * Shows a filterable, printable list of audit entries in a WPF window. On load it checks the
 * "reporting.audit_trail" permission and fills the entity and action combo boxes from fixed lists.
 * It then presets the year, period and date range from the current financial period and fills the
 * user list. LoadAsync turns the filter controls into a GetAuditTrail request and maps each
 * returned row to display strings for the grid. It also keeps those rows and a filter summary in
 * fields that the print button reads later, so printing depends on a prior successful load.
 */
namespace RetailERP.Presentation.BackOffice.Views.Reporting
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using Microsoft.Extensions.DependencyInjection;

    public partial class AuditTrailWindow : Window
    {
        private readonly RetailERP.Application.UseCases.Audit.GetAuditTrail _getAuditTrail;
        private readonly RetailERP.Application.Abstractions.Persistence.IAppUserRepository _users;
        /// <summary>
        /// Kept parallel to CboUser.Items. Index 0 is the "All Users" entry with a null id, and
        /// each later index holds the id of the login name shown at the same combo position.
        /// </summary>
        private readonly List<UserOption> _userOptions = [];
        /// <summary>
        /// Rows from the most recent successful load. Printing reads only these, not the grid.
        /// </summary>
        private List<AuditTrailRow> _lastRows = [];
        /// <summary>
        /// Filter summary from the most recent load, passed to the printer along with the rows.
        /// </summary>
        private string _lastPeriodDescription = string.Empty;

        public AuditTrailWindow(
            RetailERP.Application.UseCases.Audit.GetAuditTrail getAuditTrail,
            RetailERP.Application.Abstractions.Persistence.IAppUserRepository users)
        {
            this._getAuditTrail = getAuditTrail ?? throw new ArgumentNullException(nameof(getAuditTrail));
            this._users = users ?? throw new ArgumentNullException(nameof(users));

            this.InitializeComponent();
            // The permission check and the initial filter setup run once the window has loaded. A
            // denied user sees a warning and the window closes.
            this.Loaded += this.AuditTrailWindow_Loaded;
        }

        private async void AuditTrailWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Returns before any filter is populated or any data is queried.
            if (!this.EnsurePermission())
            {
                this.Close();
                return;
            }

            this.PopulateFilters();
            await this.InitializeCurrentPeriodAsync();
        }

        private bool EnsurePermission()
        {
            // Resolved from the application-wide provider on every call, including each Load
            // click.
            RetailERP.Application.Security.PermissionEvaluator permissionEvaluator =
                Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions
                    .GetRequiredService<RetailERP.Application.Security.PermissionEvaluator>(App.Services);

            RetailERP.Application.Security.UserContext userContext = RetailERP.Presentation.BackOffice.Security.CurrentUserSession.Current;

            // A false result falls through to the warning box and returns false, which callers
            // treat as "stop".
            if (permissionEvaluator.Can(userContext, "reporting.audit_trail"))
            {
                return true;
            }

            MessageBox.Show(
                this,
                "You do not have permission to access Audit Trail.",
                "Audit Trail",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return false;
        }

        /// <summary>
        /// Index 0 of each combo is a catch-all label that LoadAsync maps back to a null filter.
        /// Every other entry is sent to the query as the exact string listed here.
        /// </summary>
        private void PopulateFilters()
        {
            this.CboEntity.Items.Add("All Entities");
            foreach (string entityName in
                     new[]
                     {
                         "JournalEntry", "FinancialPeriod", "GRV", "SRV", "Invoice", "SupplierPayment", "CustomerReceipt",
                         "YearEndClose", "StockMovement", "StockAdjustment", "BankReconciliation", "Customer", "Supplier",
                         "Product", "Company", "UserSession", "PurchaseOrder", "OpeningBalance", "Account", "DataImport",
                         "SupplierExpense", "DebitNote", "Sale"
                     })
            {
                this.CboEntity.Items.Add(entityName);
            }

            this.CboEntity.SelectedIndex = 0;

            this.CboAction.Items.Add("All Actions");
            foreach (string action in
                     new[]
                     {
                         "Created", "Updated", "Deleted", "Posted", "Accepted", "Closed", "Paid", "Received", "Adjusted",
                         "Reversed", "Reconciled", "Saved", "Imported", "LoggedIn", "LoggedOut"
                     })
            {
                this.CboAction.Items.Add(action);
            }

            this.CboAction.SelectedIndex = 0;
        }

        /// <summary>
        /// Presets the year, period and date filters from the current financial period, then
        /// rebuilds the user list. If no current period exists, the existing filter values stay as
        /// they are. Any exception from either step is shown in the status text rather than in a
        /// dialog.
        /// </summary>
        private async Task InitializeCurrentPeriodAsync()
        {
            try
            {
                using IServiceScope scope = App.Services.CreateScope();
                var accountingRepository = scope.ServiceProvider
                    .GetRequiredService<RetailERP.Application.Abstractions.Persistence.IAccountingRepository>();

                RetailERP.Application.Dtos.Accounting.FinancialPeriodDto? currentPeriod =
                    await accountingRepository.GetCurrentFinancialPeriodAsync();

                if (currentPeriod is not null)
                {
                    this.TxtFinancialYear.Text = currentPeriod.FinancialYear.ToString(CultureInfo.InvariantCulture);
                    this.TxtPeriodNumber.Text = currentPeriod.PeriodNumber.ToString(CultureInfo.InvariantCulture);
                    this.DpFrom.SelectedDate = currentPeriod.StartDate.Date;

                    DateTime today = DateTime.Today;
                    DateTime finDate = currentPeriod.EndDate.Date;
                    // The To date is capped at the period end. While today is still inside the
                    // period it is used; after the period has ended, the period's last day is
                    // used.
                    this.DpTo.SelectedDate = today <= finDate ? today : finDate;
                }

                await this.LoadUsersAsync();
            }
            catch (Exception ex)
            {
                this.TxtStatus.Text = ex.Message;
            }
        }

        /// <summary>
        /// Rebuilds the combo items and _userOptions together so their indexes stay aligned. Only
        /// active users are listed, sorted by login name, and the selection returns to All Users.
        /// </summary>
        private async Task LoadUsersAsync()
        {
            this.CboUser.Items.Clear();
            this._userOptions.Clear();

            this._userOptions.Add(new UserOption(null, "All Users"));
            this.CboUser.Items.Add("All Users");

            IReadOnlyList<RetailERP.Application.Dtos.Setup.AppUserDto> users = await this._users.GetAllAsync();
            foreach (RetailERP.Application.Dtos.Setup.AppUserDto user in users.Where(u => u.IsActive).OrderBy(u => u.LoginName))
            {
                this._userOptions.Add(new UserOption(user.Id, user.LoginName));
                this.CboUser.Items.Add(user.LoginName);
            }

            this.CboUser.SelectedIndex = 0;
        }

        /// <summary>
        /// Permission is checked again on every load, not only when the window opens.
        /// </summary>
        private async void BtnLoad_Click(object sender, RoutedEventArgs e)
        {
            if (!this.EnsurePermission())
            {
                return;
            }

            await this.LoadAsync();
        }

        /// <summary>
        /// Resets the filters to the current period and then queries straight away. The user filter
        /// also goes back to All Users, because the user list is rebuilt.
        /// </summary>
        private async void BtnUseCurrentPeriod_Click(object sender, RoutedEventArgs e)
        {
            await this.InitializeCurrentPeriodAsync();
            await this.LoadAsync();
        }

        /// <summary>
        /// Disables both buttons and clears the grid while the query runs. The finally block
        /// re-enables Load whether or not the query fails, while Print is re-enabled only when rows
        /// came back.
        /// </summary>
        private async Task LoadAsync()
        {
            try
            {
                this.BtnLoad.IsEnabled = false;
                this.BtnPrint.IsEnabled = false;
                this.GridResults.ItemsSource = null;
                this.TxtStatus.Text = "Loading audit trail...";

                int? financialYear = null;
                int? periodNumber = null;

                // Year text that is not numeric, or is zero or negative, means no year filter.
                if (int.TryParse(this.TxtFinancialYear.Text.Trim(), out int fy) && fy > 0)
                {
                    financialYear = fy;
                }

                // Only 1 to 12 is accepted. For example, "13" or "0" leaves the period unfiltered
                // instead of raising an error.
                if (int.TryParse(this.TxtPeriodNumber.Text.Trim(), out int pn) && pn is >= 1 and <= 12)
                {
                    periodNumber = pn;
                }

                DateTime? fromUtc = null;
                if (this.DpFrom.SelectedDate.HasValue)
                {
                    DateTime d = this.DpFrom.SelectedDate.Value.Date;
                    // Start of the chosen local day, converted to UTC.
                    fromUtc = DateTime.SpecifyKind(d, DateTimeKind.Local).ToUniversalTime();
                }

                DateTime? toUtc = null;
                if (this.DpTo.SelectedDate.HasValue)
                {
                    DateTime d = this.DpTo.SelectedDate.Value;
                    // Makes the To date include the whole chosen local day. It uses 23:59:59.999
                    // local time converted to UTC, so entries late on that day still match.
                    toUtc = new DateTime(d.Year, d.Month, d.Day, 23, 59, 59, 999, DateTimeKind.Local).ToUniversalTime();
                }

                string? entityFilter = this.CboEntity.SelectedItem as string;
                // Choosing the catch-all item sends null, which means no entity filter.
                if (entityFilter == "All Entities")
                {
                    entityFilter = null;
                }

                string? actionFilter = this.CboAction.SelectedItem as string;
                if (actionFilter == "All Actions")
                {
                    actionFilter = null;
                }

                Guid? userFilter = null;
                int userIndex = this.CboUser.SelectedIndex;
                // Index 0 (All Users), or an index with no matching option, leaves the user filter
                // null.
                if (userIndex > 0 && userIndex < this._userOptions.Count)
                {
                    userFilter = this._userOptions[userIndex].UserId;
                }

                var request = new RetailERP.Application.UseCases.Audit.GetAuditTrail.Request(
                    fromUtc, toUtc, financialYear, periodNumber, userFilter, entityFilter, actionFilter, 0, 2000);

                RetailERP.Application.UseCases.Audit.GetAuditTrail.Result result = await this._getAuditTrail.ExecuteAsync(request);

                // Each result row is flattened to strings. Time goes from UTC to local, formatted
                // to the minute; a missing year or period shows blank; Reference falls back to
                // EntityId when it is null.
                List<AuditTrailRow> rows = result.Rows.Select(x =>
                        new AuditTrailRow(
                            x.OccurredUtc.ToLocalTime()
                                .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                            x.FinancialYear?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                            x.PeriodNumber?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                            x.Action,
                            x.EntityName,
                            x.Reference ?? x.EntityId,
                            x.Description ?? string.Empty,
                            x.ActorLoginName ?? string.Empty))
                    .ToList();

                this.GridResults.ItemsSource = rows;
                this._lastRows = rows;

                // The date part of the summary appears only when both dates are set. If only one
                // date was chosen, it still reads "All Periods".
                string periodRangeText = fromUtc.HasValue && toUtc.HasValue
                    ? $"{fromUtc.Value.ToLocalTime():dd MMM yyyy} – {toUtc.Value.ToLocalTime():dd MMM yyyy}"
                    : "All Periods";
                string entityLabel = entityFilter ?? "All Entities";
                string actionLabel = actionFilter ?? "All Actions";
                this._lastPeriodDescription = $"{periodRangeText}  |  {entityLabel}  |  {actionLabel}";

                this.BtnPrint.IsEnabled = rows.Count > 0;
                this.TxtStatus.Text = rows.Count == 0
                    ? "No audit entries found for the selected filters."
                    : $"Loaded {rows.Count} audit entry(ies).";
            }
            catch (Exception ex)
            {
                // _lastRows keeps the earlier result on failure, but Print is disabled so those
                // rows cannot be printed from the button.
                this.TxtStatus.Text = "Audit trail load failed.";
                this.BtnPrint.IsEnabled = false;
                MessageBox.Show(this, ex.Message, "Audit Trail", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                this.BtnLoad.IsEnabled = true;
            }
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            // Guards the handler against running before any rows have been loaded.
            if (this._lastRows.Count == 0)
            {
                MessageBox.Show(this, "Load data first.", "Print", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only six of the eight columns go to the printer; financial year and period number
            // are left out.
            AuditTrailPrinter.PrintDirect(
                this._lastRows.Select(r => new AuditTrailPrinter.AuditPrintRow(
                        r.OccurredText,
                        r.Action,
                        r.EntityName,
                        r.Reference,
                        r.Description,
                        r.ActorLoginName))
                    .ToList(),
                this._lastPeriodDescription);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => this.Close();

        /// <summary>
        /// A null UserId marks the "All Users" option.
        /// </summary>
        private sealed record UserOption(Guid? UserId, string LoginName);

        /// <summary>
        /// Every field is display text already formatted by LoadAsync.
        /// </summary>
        private sealed record AuditTrailRow(
            string OccurredText,
            string FinancialYear,
            string PeriodNumber,
            string Action,
            string EntityName,
            string Reference,
            string Description,
            string ActorLoginName);
    }
}
