/*
 * Shows the supplier accounts in a grid and filters them in memory, but only for a user allowed to
 * view creditor balances or the general ledger. The constructor checks permission first. On denial
 * the window closes as soon as it loads; otherwise Loaded starts a one-time read of all suppliers
 * into _allRows. Changes to the search box and status combo only re-run ApplyFilter over that
 * cached list, while Refresh reads the database again. The _loaded flag keeps filtering inert
 * until a load has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Security;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

public partial class SupplierAccountListWindow : Window
{
    /// <summary>
    /// Holds a flat, display-ready copy of a supplier: code and name are never null and the
    /// creation date is already text.
    /// </summary>
    private sealed class SupplierRow
    {
        public string SupplierCode { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public string? ContactName { get; init; }
        public string? Phone { get; init; }
        public string? Email { get; init; }
        public string? VatNumber { get; init; }
        public bool IsActive { get; init; }
        public string StatusText => IsActive ? "Active" : "Inactive";
        public string CreatedText { get; init; } = string.Empty;
    }

    /// <summary>
    /// ApplyFilter does nothing while this is false, so filter events raised before a load
    /// finishes, or after a failed one, leave the grid alone.
    /// </summary>
    private bool _loaded;
    private List<SupplierRow> _allRows = [];

    public SupplierAccountListWindow()
    {
        InitializeComponent();
        if (!EnsurePermission())
        {
            // A denied window never starts the data load and closes itself once shown.
            Loaded += (_, _) => Close();
            return;
        }

        Loaded += async (_, _) => await LoadAsync();
    }

    private bool EnsurePermission()
    {
        try
        {
            // The scope and the evaluator resolved from it are disposed when the try block exits.
            using var scope = App.Services.CreateScope();
            var evaluator = scope.ServiceProvider.GetRequiredService<PermissionEvaluator>();
            var currentUser = CurrentUserSession.Current;
            // Holding either of the two permissions is enough.
            if (evaluator.Can(currentUser, "reporting.creditor_balances")
                || evaluator.Can(currentUser, "reporting.general_ledger"))
            {
                return true;
            }
        }
        catch
        {
            // Fall through to denial message.
        }

        MessageBox.Show("You do not have permission to access Supplier Account List.", "Supplier Account List",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private async Task LoadAsync()
    {
        // The flag is cleared for the whole reload; if the load throws, it stays false and the
        // grid keeps its previous contents.
        _loaded = false;
        try
        {
            var conn = BackOfficeConnection.Resolve(null);
            var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(conn).Options;
            await using var db = new RetailErpDbContext(options);

            // The rows are read-only and come ordered by supplier code, which becomes the grid's
            // order.
            var suppliers = await db.Suppliers.AsNoTracking().OrderBy(s => s.SupplierCode).ToListAsync();
            _allRows = suppliers.Select(s => new SupplierRow
            {
                SupplierCode = s.SupplierCode ?? string.Empty,
                DisplayName = s.DisplayName ?? string.Empty,
                ContactName = s.ContactName,
                Phone = s.Phone,
                Email = s.Email,
                VatNumber = s.VatNumber,
                IsActive = s.IsActive,
                CreatedText = s.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture)
            }).ToList();

            _loaded = true;
            ApplyFilter();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Failed to load supplier list.\n\n" + ex.Message, "Supplier Account List",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ApplyFilter()
    {
        if (!_loaded) return;

        var term = (TxtSearch.Text ?? string.Empty).Trim();
        // When no ComboBoxItem is selected the status is "All". Any text other than "Active" or
        // "Inactive" applies no status filter.
        var statusTag = (CmbStatus.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All";

        var query = _allRows.AsEnumerable();

        if (statusTag == "Active")
            query = query.Where(r => r.IsActive);
        else if (statusTag == "Inactive")
            query = query.Where(r => !r.IsActive);

        // A blank or whitespace-only term skips text matching, so all status-filtered rows are
        // shown.
        if (!string.IsNullOrWhiteSpace(term))
        {
            // A row matches if any of its six text fields contains the trimmed term, ignoring
            // case.
            query = query.Where(r =>
                Contains(r.SupplierCode, term) ||
                Contains(r.DisplayName, term) ||
                Contains(r.ContactName, term) ||
                Contains(r.Phone, term) ||
                Contains(r.Email, term) ||
                Contains(r.VatNumber, term));
        }

        var result = query.ToList();
        SupplierGrid.ItemsSource = result;
        // The suffix handles plurals, for example 1 gives "1 supplier" and 0 gives "0 suppliers".
        TxtCount.Text = $"{result.Count} supplier{(result.Count == 1 ? "" : "s")}";
    }

    /// <summary>
    /// A null or whitespace-only field never matches.
    /// </summary>
    private static bool Contains(string? source, string term)
        => !string.IsNullOrWhiteSpace(source) && source.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();
    private void CmbStatus_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();
    /// <summary>
    /// LoadAsync catches its own exceptions and shows them in a message box, so this async void
    /// handler does not let load failures escape.
    /// </summary>
    private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
