/*
 * Lists, creates, edits and prints customers in a WPF control. On load and on refresh, LoadAsync
 * checks access, reads a lightweight row per customer through a raw SQL command on a short-lived
 * EF Core context's connection, binds the rows to the grid and keeps them for printing. Create and
 * edit open modal dialogs, send the result to a use case resolved from a fresh DI scope, and then
 * reload the list. Access is checked with a combined permission-or-administrator rule before
 * loading and before the create and edit paths, and failures are reported in StatusText and a
 * message box.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.UseCases.Customers;
using RetailERP.Application.Security;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Printing;

namespace RetailERP.Presentation.BackOffice.Views.MasterData
{
    public partial class CustomersView : UserControl
    {
        /// <summary>
        /// Snapshot used by the print button; it is replaced only when a load succeeds, so printing
        /// always uses the last successfully loaded list.
        /// </summary>
        private List<CustomerRow> _printRows = new List<CustomerRow>();

        public CustomersView()
        {
            InitializeComponent();

            Loaded += CustomersView_Loaded;
            CustomersGrid.MouseDoubleClick += CustomersGrid_MouseDoubleClick;
            BtnPrint.Click += BtnPrint_Click;
        }

        /// <summary>
        /// Async void because it is an event handler; LoadAsync catches its own exceptions, so
        /// nothing escapes here.
        /// </summary>
        private async void CustomersView_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadAsync();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // On denial the grid is emptied and a warning box is shown; LoadAsync repeats the
            // check without a box on the allowed path.
            if (!EnsureCustomersAccess("Customers"))
            {
                CustomersGrid.ItemsSource = null;
                StatusText.Text = "Access denied.";
                return;
            }

            await LoadAsync();
        }

        private async void NewCustomer_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureCustomersAccess("New Customer"))
                return;

            try
            {
                // Owner ties the modal dialog to the window that hosts this control.
                var dialog = new CreateCustomerDialog { Owner = Window.GetWindow(this) };
                var confirmed = dialog.ShowDialog();

                // ShowDialog returns a nullable bool; only an explicit true with a non-null Result
                // continues, so cancel or close does nothing.
                if (confirmed != true || dialog.Result is null)
                    return;

                StatusText.Text = "Saving customer...";
                // ConfigureAwait(true) resumes on the UI thread, which the following StatusText
                // writes require.
                await CreateCustomerAsync(dialog.Result).ConfigureAwait(true);

                StatusText.Text = "Customer saved. Refreshing...";
                await LoadAsync().ConfigureAwait(true);
            }
            catch (System.Exception ex)
            {
                // Catches failures from both the save and the follow-up reload; the full exception
                // text is shown.
                StatusText.Text = "Error saving customer.";
                MessageBox.Show(ex.ToString(), "Customer Save Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void EditCustomer_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureCustomersAccess("Edit Customer"))
                return;

            // Covers both no selection and a selected item that is not a CustomerRow.
            if (CustomersGrid.SelectedItem is not CustomerRow selected)
            {
                MessageBox.Show(
                    "Please select a customer to edit.",
                    "Edit Customer",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            await OpenEditDialogAsync(selected);
        }

        private async void CustomersGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!EnsureCustomersAccess("Edit Customer"))
                return;

            // Unlike the Edit button, a double-click with nothing selected is ignored without a
            // message.
            if (CustomersGrid.SelectedItem is not CustomerRow selected)
                return;

            await OpenEditDialogAsync(selected);
        }

        /// <summary>
        /// Shared by the Edit button and double-click; the access check repeats the callers' own
        /// check before any database work.
        /// </summary>
        private async System.Threading.Tasks.Task OpenEditDialogAsync(CustomerRow selected)
        {
            if (!EnsureCustomersAccess("Edit Customer"))
                return;

            try
            {
                // The grid row lacks fields such as address and city code, so the full customer is
                // re-read by Id before editing.
                var dto = await GetCustomerForEditAsync(selected.Id).ConfigureAwait(true);

                if (dto is null)
                {
                    MessageBox.Show(
                        "Unable to load the selected customer for editing.",
                        "Edit Customer",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var dialog = new EditCustomerDialog(
                    dto.Id,
                    dto.CustomerCode,
                    dto.DisplayName,
                    dto.Address,
                    dto.CityCode,
                    dto.ContactName,
                    dto.Email,
                    dto.Phone,
                    dto.VatNumber,
                    dto.RegistrationNumber,
                    dto.IsActive)
                {
                    Owner = Window.GetWindow(this)
                };

                var confirmed = dialog.ShowDialog();

                if (confirmed != true || dialog.Result is null)
                    return;

                StatusText.Text = "Updating customer...";
                // The update is keyed by the grid row's Id, not by the Id returned in the reloaded
                // DTO.
                await UpdateCustomerAsync(selected.Id, dialog.Result).ConfigureAwait(true);

                StatusText.Text = "Customer updated. Refreshing...";
                await LoadAsync().ConfigureAwait(true);
            }
            catch (System.Exception ex)
            {
                StatusText.Text = "Error updating customer.";
                MessageBox.Show(ex.ToString(), "Customer Update Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            // Null Email and Phone become empty strings in the print rows; the button is only
            // enabled after a load that returned at least one row.
            CustomerListPrinter.PrintDirect(
                _printRows.Select(
                        r => new CustomerListPrinter.CustomerPrintRow(
                            r.CustomerCode,
                            r.DisplayName,
                            r.Email ?? string.Empty,
                            r.Phone ?? string.Empty,
                            r.IsActive))
                    .ToList());
        }


        private static UserContext ResolveCurrentUserContext()
        {
            return CurrentUserSession.Current;
        }

        /// <summary>
        /// A disabled account never qualifies; the role compare ignores case, so "administrator"
        /// also matches.
        /// </summary>
        private static bool CanOpenAsAdministrator(UserContext currentUser)
        {
            if (!currentUser.IsEnabled)
                return false;

            return string.Equals(currentUser.RoleName, "Administrator", System.StringComparison.OrdinalIgnoreCase);
        }

        private static bool CanAccessPermission(string permissionKey)
        {
            // Blank keys are rejected before any service is resolved.
            if (string.IsNullOrWhiteSpace(permissionKey))
                return false;

            // Resolved from the application's root provider on every call.
            var permissionEvaluator = App.Services.GetRequiredService<PermissionEvaluator>();
            var currentUser = ResolveCurrentUserContext();

            return permissionEvaluator.Can(currentUser, permissionKey);
        }

        /// <summary>
        /// Any one of five routes grants access, checked in order and returning on the first match;
        /// for example, a user holding only reporting.general_ledger fails the first four checks
        /// and passes the fifth.
        /// </summary>
        private static bool CanAccessCustomers()
        {
            var currentUser = ResolveCurrentUserContext();

            if (CanAccessPermission("master.customer_maintenance"))
                return true;

            if (CanOpenAsAdministrator(currentUser))
                return true;

            if (CanAccessPermission("receipts.enter_payments"))
                return true;

            if (CanAccessPermission("reporting.debtor_statements"))
                return true;

            if (CanAccessPermission("reporting.general_ledger"))
                return true;

            return false;
        }

        /// <summary>
        /// The title becomes the warning box caption, so each action names itself in the denial
        /// message.
        /// </summary>
        private bool EnsureCustomersAccess(string title)
        {
            if (CanAccessCustomers())
                return true;

            MessageBox.Show(
                "You do not have permission to access Customers.",
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return false;
        }

        // =========================
        // LOAD (inline SQL)
        // =========================
        private async System.Threading.Tasks.Task LoadAsync()
        {
            // Uses the silent check, so a denied user on load sees only the status text, not a
            // message box.
            if (!CanAccessCustomers())
            {
                CustomersGrid.ItemsSource = null;
                StatusText.Text = "Access denied.";
                return;
            }

            try
            {
                StatusText.Text = "Loading customers...";
                // The grid is cleared before querying so old rows are not shown while the new list
                // loads.
                CustomersGrid.ItemsSource = null;

                var data = await QueryCustomersAsync().ConfigureAwait(true);

                CustomersGrid.ItemsSource = data;
                _printRows = data;
                // An empty result disables printing.
                BtnPrint.IsEnabled = data.Count > 0;

                StatusText.Text = $"Loaded {data.Count} customer(s).";
            }
            catch (System.Exception ex)
            {
                StatusText.Text = "Error loading customers.";
                MessageBox.Show(ex.ToString(), "Customers Load Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static string ResolveConnectionString() =>
            RetailERP.Presentation.BackOffice.Services.BackOfficeConnection.Resolve(null);

        private static async Task<RetailERP.Application.Dtos.Customers.CustomerDto?> GetCustomerForEditAsync(System.Guid id)
        {
            var cs = ResolveConnectionString();

            // Each call builds its own context, disposed by await using when the method returns.
            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(cs)
                .Options;

            await using var db = new RetailErpDbContext(options);
            var repo = new CustomerRepository(db);

            // No cancellation is passed, so the read runs until it completes or fails.
            return await repo.GetByIdAsync(id, CancellationToken.None).ConfigureAwait(true);
        }

        private static async Task<List<CustomerRow>> QueryCustomersAsync()
        {
            var cs = ResolveConnectionString();

            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(cs)
                .Options;

            await using var db = new RetailErpDbContext(options);

            // The raw ADO.NET command runs on the context's connection, which is opened here only
            // if it is not already open.
            var conn = db.Database.GetDbConnection();
            if (conn.State != System.Data.ConnectionState.Open)
                await conn.OpenAsync();

            await using var cmd = conn.CreateCommand();

            // Newest customers come first; customers with the same CreatedUtc are ordered by code
            // ascending.
            cmd.CommandText = @"
SELECT Id, CustomerCode, DisplayName, Email, Phone, IsActive, CreatedUtc
FROM Customers
ORDER BY CreatedUtc DESC, CustomerCode ASC;";
            cmd.CommandType = System.Data.CommandType.Text;

            var result = new List<CustomerRow>();

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Columns are read by position, so this mapping must stay in step with the SELECT
                // list; only Email and Phone are checked for DBNull, and a NULL in any other
                // column makes its getter throw.
                result.Add(new CustomerRow(
                    Id: reader.GetGuid(0),
                    CustomerCode: reader.GetString(1),
                    DisplayName: reader.GetString(2),
                    Email: reader.IsDBNull(3) ? null : reader.GetString(3),
                    Phone: reader.IsDBNull(4) ? null : reader.GetString(4),
                    IsActive: reader.GetBoolean(5),
                    CreatedUtc: reader.GetDateTime(6)
                ));
            }

            return result;
        }

        private static async System.Threading.Tasks.Task CreateCustomerAsync(
            RetailERP.Application.Dtos.Customers.CreateCustomerDto dto)
        {
            // A new scope per save means scoped services behind the use case are disposed once it
            // finishes; ConfigureAwait(false) is harmless here because nothing after it touches
            // the UI and the caller resumes with ConfigureAwait(true).
            using var scope = App.Services.CreateScope();
            await scope.ServiceProvider
                .GetRequiredService<CreateCustomerUseCase>()
                .ExecuteAsync(dto, CancellationToken.None)
                .ConfigureAwait(false);
        }

        private static async System.Threading.Tasks.Task UpdateCustomerAsync(
            System.Guid id,
            RetailERP.Application.Dtos.Customers.UpdateCustomerDto dto)
        {
            // Same scoping as creation; the Id and the dialog's DTO are passed separately to the
            // use case.
            using var scope = App.Services.CreateScope();
            await scope.ServiceProvider
                .GetRequiredService<UpdateCustomerUseCase>()
                .ExecuteAsync(id, dto, CancellationToken.None)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Holds only the columns of the list query; editing reloads the full customer, and
        /// printing projects these rows into print rows.
        /// </summary>
        private sealed record CustomerRow(
            System.Guid Id,
            string CustomerCode,
            string DisplayName,
            string? Email,
            string? Phone,
            bool IsActive,
            System.DateTime CreatedUtc
        );
    }
}
