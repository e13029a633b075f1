/*
 * Shows suppliers in a grid, filters them with a search box, and lets permitted users create, edit
 * and print the list. Each load first checks view permission. It then reads rows with raw SQL over
 * a new database context. Creation runs a use case resolved from the app's service container.
 * Updates go through a repository and unit of work and then record an audit entry. LoadAsync is
 * the shared refresh path: on success it sets the grid source, the print snapshot and the print
 * button state together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.MasterData;

public partial class SuppliersView : UserControl
{
    /// <summary>
    /// Snapshot of the rows from the most recent successful LoadAsync, used by printing. It starts
    /// empty, so a print before any load receives an empty list.
    /// </summary>
    private List<SupplierRow> _printRows = new();

    public SuppliersView()
    {
        InitializeComponent();

        // The first load waits for the Loaded event, so the grid and status text exist when
        // LoadAsync touches them.
        Loaded += SuppliersView_Loaded;
        BtnPrint.Click += BtnPrint_Click;
    }

    /// <summary>
    /// LoadAsync catches its own exceptions, so this async void handler does not let load errors
    /// escape.
    /// </summary>
    private async void SuppliersView_Loaded(object? sender, RoutedEventArgs e)
        => await LoadAsync();

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // LoadAsync repeats this check silently; the point of checking here is the warning dialog
        // that EnsureSuppliersAccess shows on denial.
        if (!EnsureSuppliersAccess("Suppliers"))
        {
            SuppliersGrid.ItemsSource = null;
            StatusText.Text = "Access denied.";
            return;
        }

        await LoadAsync();
    }

    /// <summary>
    /// Every text change runs a new database query with the current filter.
    /// </summary>
    private async void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!EnsureSuppliersAccess("Suppliers"))
        {
            SuppliersGrid.ItemsSource = null;
            StatusText.Text = "Access denied.";
            return;
        }

        await LoadAsync();
    }

    private async void NewSupplier_Click(object sender, RoutedEventArgs e)
    {
        // Creating a supplier needs maintenance rights, which is a narrower set than view rights.
        if (!EnsureSuppliersMaintenance("New Supplier"))
            return;

        try
        {
            var dlg = new CreateSupplierDialog
            {
                Owner = Window.GetWindow(this)
            };

            // A cancelled dialog or a missing result exits before any database work.
            if (dlg.ShowDialog() != true || dlg.Result is null)
                return;

            StatusText.Text = "Saving supplier...";
            await CreateSupplierAsync(dlg.Result);
            StatusText.Text = "Supplier saved. Refreshing...";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error saving supplier.";
            MessageBox.Show(ex.ToString(), "Supplier Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void EditSelected_Click(object sender, RoutedEventArgs e)
    {
        // Edit paths check view access here and maintenance access inside OpenEditDialogAsync. A
        // user with only reporting.general_ledger passes this check but then gets the
        // maintain-permission warning.
        if (!EnsureSuppliersAccess("Edit Supplier"))
            return;

        await OpenEditDialogAsync();
    }

    private async void SuppliersGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!EnsureSuppliersAccess("Edit Supplier"))
            return;

        await OpenEditDialogAsync();
    }

    private async Task OpenEditDialogAsync()
    {
        if (!EnsureSuppliersMaintenance("Edit Supplier"))
            return;

        // The pattern match also rejects a null selection.
        if (SuppliersGrid.SelectedItem is not SupplierRow row)
        {
            MessageBox.Show("Select a supplier first.");
            return;
        }

        try
        {
            // The grid row carries only a few columns, so the full record is fetched for the
            // dialog. It comes back null if no supplier with that Id exists any more.
            var full = await GetSupplierFullAsync(row.Id);
            if (full is null)
            {
                MessageBox.Show("Supplier not found.");
                return;
            }

            var dlg = new EditSupplierDialog(
                full.Id,
                full.SupplierCode,
                full.DisplayName,
                full.AddressLine1,
                full.AddressLine2,
                full.AddressLine3,
                full.AddressLine4,
                full.CityCode,
                full.ContactName,
                full.Email,
                full.Phone,
                full.VatNumber,
                full.CompanyRegistrationNumber,
                full.PaymentTermsDays,
                full.IsActive
            )
            {
                Owner = Window.GetWindow(this)
            };

            if (dlg.ShowDialog() != true || dlg.Result is null)
                return;

            StatusText.Text = "Updating supplier...";
            // The Id comes from the selected grid row, not from the dialog result.
            await UpdateSupplierAsync(row.Id, dlg.Result);
            StatusText.Text = "Supplier updated. Refreshing...";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error updating supplier.";
            MessageBox.Show(ex.ToString(), "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // Null email or phone values become empty strings in the printed rows.
        var rows = _printRows.Select(r => new SupplierListPrinter.SupplierPrintRow(
            r.SupplierCode,
            r.DisplayName,
            r.Email ?? string.Empty,
            r.Phone ?? string.Empty,
            r.IsActive)).ToList();

        SupplierListPrinter.PrintDirect(rows);
    }

    private static RetailERP.Application.Security.UserContext ResolveCurrentUserContext()
        => CurrentUserSession.Current;

    /// <summary>
    /// A disabled user never counts as an administrator, whatever the role. The role compare
    /// ignores case, so "administrator" also matches.
    /// </summary>
    private static bool CanOpenAsAdministrator(RetailERP.Application.Security.UserContext currentUser)
    {
        if (!currentUser.IsEnabled)
            return false;

        return string.Equals(
            currentUser.RoleName,
            "Administrator",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank key is refused before the evaluator is resolved. The evaluator is fetched from the
    /// service container on every call.
    /// </summary>
    private static bool CanAccessPermission(string permissionKey)
    {
        if (string.IsNullOrWhiteSpace(permissionKey))
            return false;

        var evaluator =
            App.Services.GetRequiredService<RetailERP.Application.Security.PermissionEvaluator>();

        var currentUser = ResolveCurrentUserContext();
        return evaluator.Can(currentUser, permissionKey);
    }

    /// <summary>
    /// Any one of the four permission keys, or the administrator role, grants view access. Checks
    /// stop at the first that succeeds.
    /// </summary>
    private static bool CanAccessSuppliers()
    {
        var currentUser = ResolveCurrentUserContext();

        if (CanAccessPermission("master.supplier_maintenance"))
            return true;

        if (CanOpenAsAdministrator(currentUser))
            return true;

        if (CanAccessPermission("purchasing.supplier_payments"))
            return true;

        if (CanAccessPermission("reporting.creditor_balances"))
            return true;

        if (CanAccessPermission("reporting.general_ledger"))
            return true;

        return false;
    }

    private bool EnsureSuppliersAccess(string title)
    {
        if (!CanAccessSuppliers())
        {
            MessageBox.Show(
                "You do not have permission to access Suppliers.",
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return false;
        }

        return true;
    }

    /// <summary>
    /// Only the maintenance permission or the administrator role allows creating and editing.
    /// </summary>
    private static bool CanMaintainSuppliers()
    {
        if (CanAccessPermission("master.supplier_maintenance"))
            return true;

        return CanOpenAsAdministrator(ResolveCurrentUserContext());
    }

    private bool EnsureSuppliersMaintenance(string title)
    {
        if (!CanMaintainSuppliers())
        {
            MessageBox.Show(
                "You do not have permission to maintain Suppliers.",
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return false;
        }

        return true;
    }

    private async Task LoadAsync()
    {
        // This check shows no dialog, because it also runs from the Loaded event.
        if (!CanAccessSuppliers())
        {
            SuppliersGrid.ItemsSource = null;
            StatusText.Text = "Access denied.";
            return;
        }

        try
        {
            StatusText.Text = "Loading suppliers...";
            // The grid is cleared during the query so stale rows are not shown while loading.
            SuppliersGrid.ItemsSource = null;

            // The null-conditional guards a null box or text. Trimming means a whitespace-only
            // search takes the unfiltered query.
            var data = await QuerySuppliersAsync(TxtSearch?.Text?.Trim());

            SuppliersGrid.ItemsSource = data;
            _printRows = data;
            // Printing is enabled only when at least one row loaded.
            BtnPrint.IsEnabled = data.Count > 0;
            StatusText.Text = $"Loaded {data.Count} supplier(s).";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error loading suppliers.";
            MessageBox.Show(ex.ToString(), "Suppliers Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string ResolveConnectionString()
        => BackOfficeConnection.Resolve(null);

    /// <summary>
    /// Runs a raw command on the connection owned by a short-lived context; both are disposed when
    /// the method returns.
    /// </summary>
    private static async Task<List<SupplierRow>> QuerySuppliersAsync(string? searchText)
    {
        var conn = ResolveConnectionString();

        var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(conn)
            .Options;

        await using var db = new RetailErpDbContext(options);

        var connection = db.Database.GetDbConnection();
        // EF Core keeps its connection closed until it needs it, so a raw command needs an
        // explicit open.
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync();

        await using var cmd = connection.CreateCommand();

        if (string.IsNullOrWhiteSpace(searchText))
        {
            cmd.CommandText = @"
SELECT Id, SupplierCode, DisplayName, Email, Phone, IsActive, CreatedUtc
FROM Suppliers
ORDER BY CreatedUtc DESC, SupplierCode ASC;";
        }
        else
        {
            // One parameter is matched against four columns. Results are newest first, with ties
            // ordered by supplier code.
            cmd.CommandText = @"
SELECT Id, SupplierCode, DisplayName, Email, Phone, IsActive, CreatedUtc
FROM Suppliers
WHERE SupplierCode LIKE @term
   OR DisplayName  LIKE @term
   OR Email        LIKE @term
   OR Phone        LIKE @term
ORDER BY CreatedUtc DESC, SupplierCode ASC;";

            var p = cmd.CreateParameter();
            p.ParameterName = "@term";
            // Wrapping in % matches the term anywhere, e.g. "acme" becomes "%acme%". The term is
            // passed as a parameter rather than built into the SQL text.
            p.Value = "%" + searchText + "%";
            cmd.Parameters.Add(p);
        }

        var result = new List<SupplierRow>();

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Ordinals follow the SELECT column order, so reordering that list breaks this
            // mapping. Only Email and Phone are treated as nullable.
            result.Add(new SupplierRow(
                Id: reader.GetGuid(0),
                SupplierCode: reader.GetString(1),
                DisplayName: reader.GetString(2),
                Email: reader.IsDBNull(3) ? null : reader.GetString(3),
                Phone: reader.IsDBNull(4) ? null : reader.GetString(4),
                IsActive: reader.GetBoolean(5),
                CreatedUtc: reader.GetDateTime(6)
            ));
        }

        return result;
    }

    /// <summary>
    /// No tracking is needed because the entity only fills the edit dialog. Returns null when no Id
    /// matches.
    /// </summary>
    private static async Task<RetailERP.Infrastructure.Persistence.SupplierEntity?> GetSupplierFullAsync(Guid id)
    {
        var conn = ResolveConnectionString();

        var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<RetailERP.Infrastructure.Persistence.RetailErpDbContext>()
            .UseBooks(conn)
            .Options;

        await using var db = new RetailERP.Infrastructure.Persistence.RetailErpDbContext(options);

        return await db.Suppliers
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id);
    }

    private static async Task CreateSupplierAsync(RetailERP.Application.Dtos.Suppliers.CreateSupplierDto dto)
    {
        // The scope disposes the scoped services the use case used once it finishes.
        using var scope = App.Services.CreateScope();

        var useCase = scope.ServiceProvider
            .GetRequiredService<RetailERP.Application.UseCases.Suppliers.CreateSupplierUseCase>();

        await useCase.ExecuteAsync(dto);
    }

    private static async Task UpdateSupplierAsync(Guid id, RetailERP.Application.Dtos.Suppliers.UpdateSupplierDto dto)
    {
        var conn = ResolveConnectionString();

        var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<RetailERP.Infrastructure.Persistence.RetailErpDbContext>()
            .UseBooks(conn)
            .Options;

        await using var db = new RetailERP.Infrastructure.Persistence.RetailErpDbContext(options);

        var repo = new RetailERP.Infrastructure.Persistence.SupplierRepository(db);
        var uow = new RetailERP.Infrastructure.Persistence.UnitOfWork(db);

        // The update is saved before any audit work, and the audit uses a separate scoped context
        // with its own save. An audit failure therefore does not roll back the update, but it
        // still surfaces as an error to the caller.
        var updated = await repo.UpdateAsync(id, dto);
        await uow.SaveChangesAsync();

        // An audit entry is written only when the repository returns an updated supplier.
        if (updated is not null)
        {
            using var scope = App.Services.CreateScope();
            var audit = scope.ServiceProvider.GetRequiredService<AuditRecorder>();
            var auditDb = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();
            // ConfigureAwait(false) lets the rest run off the UI thread; no UI is touched here,
            // and the caller's own await still resumes on its captured context.
            await audit.RecordAsync("Updated", "Supplier", updated.Id.ToString(),
                updated.SupplierCode, $"Supplier {updated.DisplayName} updated").ConfigureAwait(false);
            await auditDb.SaveChangesAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Row shape shared by the grid and the print snapshot. CreatedUtc is read for ordering and
    /// display but is not printed.
    /// </summary>
    private sealed record SupplierRow(
        Guid Id,
        string SupplierCode,
        string DisplayName,
        string? Email,
        string? Phone,
        bool IsActive,
        DateTime CreatedUtc);
}
