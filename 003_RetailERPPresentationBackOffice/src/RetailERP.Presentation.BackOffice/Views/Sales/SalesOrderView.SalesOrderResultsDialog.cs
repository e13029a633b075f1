/*
 * Search dialog for picking a sales order, built in code. The search box sits on top, the buttons
 * and columns come from the MainWindow helpers, and the grid is added last. The list reloads from
 * SearchSalesOrdersAsync when the window loads and on every text change. Accepting a row, by
 * double-click or by the accept callback, stores its number in SelectedSalesOrderNumber and closes
 * the dialog with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

public partial class SalesOrderView
{
    private sealed partial class SalesOrderResultsDialog
    {
        private readonly TextBox _searchBox = new() { Height = 28 };
        private readonly DataGrid _grid = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, Margin = new Thickness(0, 10, 0, 10) };

        public string? SelectedSalesOrderNumber { get; private set; }

        public SalesOrderResultsDialog(string initialSearch)
        {
            Title = "Search Sales Orders";
            Width = 980;
            Height = 560;
            ShowInTaskbar = false;

            var root = new DockPanel { Margin = new Thickness(12) };
            Content = root;

            DockPanel.SetDock(_searchBox, Dock.Top);
            root.Children.Add(_searchBox);

            MainWindow.SalesOrderResultsDialog.AddButtons(this, root, AcceptSelection);

            MainWindow.SalesOrderResultsDialog.AddColumns(_grid, nameof(SalesOrderListRow.CreatedUtc), "yyyy-MM-dd");
            _grid.MouseDoubleClick += (_, __) => AcceptSelection();
            // Added last, so the DockPanel lets the grid fill the space left over by the other
            // children.
            root.Children.Add(_grid);

            _searchBox.Text = initialSearch ?? string.Empty;
            // Every keystroke starts a search; searches can overlap, and the check in
            // LoadRowsAsync sorts them out.
            _searchBox.TextChanged += async (_, __) => await LoadRowsAsync();

            Loaded += async (_, __) =>
            {
                _searchBox.Focus();
                await LoadRowsAsync();
            };
        }

        private async Task LoadRowsAsync()
        {
            try
            {
                var search = (_searchBox.Text ?? string.Empty).Trim();
                var rows = await SearchSalesOrdersAsync(search);
                // Drops results that are out of date. If the user typed "SO1" and then "SO12"
                // before the first search returned, the text no longer matches "SO1", so those
                // rows are thrown away.
                if (search == (_searchBox.Text ?? string.Empty).Trim())
                    _grid.ItemsSource = rows;
            }
            catch (Exception ex)
            {
                // On failure the grid keeps the rows it already had.
                MessageBox.Show(this, ex.Message, "Search Sales Orders", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AcceptSelection()
        {
            // With nothing selected the dialog stays open and SelectedSalesOrderNumber stays null.
            if (_grid.SelectedItem is not SalesOrderListRow row)
                return;

            SelectedSalesOrderNumber = row.SalesOrderNumber;
            DialogCloseHelper.Close(this, true);
        }
    }
}
