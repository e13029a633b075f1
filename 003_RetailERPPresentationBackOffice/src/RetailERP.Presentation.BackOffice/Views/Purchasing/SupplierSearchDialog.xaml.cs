/*
 * Lets the user find and pick a supplier. On load and on each search, it queries suppliers into a
 * bound collection, and every search opens its own database context. The Select button, a
 * double-click or Enter on the grid copies the selected row into the public Selected properties
 * and closes with DialogResult true. Escape in the search box or Cancel closes with false.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

public partial class SupplierSearchDialog : Window
{
    private sealed record GridRow(Guid Id, string Code, string Name, string Email, string Phone);

    /// <summary>
    /// Bound once as the grid's ItemsSource. Searches clear and refill this collection rather than
    /// replacing it.
    /// </summary>
    private readonly ObservableCollection<GridRow> _rows = new();

    /// <summary>
    /// Guid.Empty means no supplier was chosen.
    /// </summary>
    public Guid SelectedSupplierId { get; private set; } = Guid.Empty;
    public string? SelectedSupplierCode { get; private set; }
    public string SelectedSupplierName { get; private set; } = string.Empty;

    public SupplierSearchDialog()
    {
        InitializeComponent();
        GridSuppliers.ItemsSource = _rows;

        // The first search runs with whatever the search box holds, normally nothing, so the grid
        // opens listing suppliers without a filter.
        Loaded += async (_, _) =>
        {
            TxtSearch.Focus();
            await SearchAsync();
        };
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Select_Click(object sender, RoutedEventArgs e)
    {
        if (GridSuppliers.SelectedItem is not GridRow row)
        {
            StatusText.Text = "Select a supplier first.";
            return;
        }

        SelectedSupplierId = row.Id;
        SelectedSupplierCode = row.Code;
        SelectedSupplierName = row.Name;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// The type check stops a double-click on empty grid space from showing the select-first
    /// message.
    /// </summary>
    private void GridSuppliers_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GridSuppliers.SelectedItem is GridRow)
            Select_Click(sender, e);
    }

    private void GridSuppliers_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        // Marking the key handled stops the grid from also acting on Enter, such as moving to the
        // next row.
        e.Handled = true;
        Select_Click(sender, e);
    }

    private async void TxtSearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await SearchAsync();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Cancel_Click(sender, e);
        }
    }

    private async void BtnSearch_Click(object sender, RoutedEventArgs e) => await SearchAsync();

    private async Task SearchAsync()
    {
        try
        {
            StatusText.Text = string.Empty;
            var term = (TxtSearch.Text ?? string.Empty).Trim();

            // A fresh context per search, disposed when the method returns.
            var cs = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
            await using var db = new RetailErpDbContext(
                new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options);

            var query = db.Suppliers.AsNoTracking();
            // An empty term skips the filter. Otherwise each of the four fields is matched with
            // LIKE %term%, and a null email or phone is matched as an empty string.
            if (term.Length > 0)
            {
                var pattern = $"%{term}%";
                query = query.Where(s =>
                    EF.Functions.Like(s.SupplierCode, pattern) ||
                    EF.Functions.Like(s.DisplayName, pattern) ||
                    EF.Functions.Like(s.Email ?? string.Empty, pattern) ||
                    EF.Functions.Like(s.Phone ?? string.Empty, pattern));
            }

            // At most 400 suppliers are loaded, ordered by code. ConfigureAwait(true) resumes on
            // the UI thread, which the collection and status text updates below need.
            var suppliers = await query
                .OrderBy(s => s.SupplierCode)
                .Take(400)
                .ToListAsync()
                .ConfigureAwait(true);

            _rows.Clear();
            foreach (var s in suppliers)
                _rows.Add(new GridRow(s.Id, s.SupplierCode ?? string.Empty, s.DisplayName ?? string.Empty, s.Email ?? string.Empty, s.Phone ?? string.Empty));

            if (_rows.Count == 0)
            {
                StatusText.Text = "No suppliers found.";
                return;
            }

            // Selecting the first row lets Enter or Select pick it straight away.
            GridSuppliers.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Search failed.";
            MessageBox.Show(this, ex.Message, "Supplier Search Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
