using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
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

            var bottom = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            var okButton = new Button { Content = "Select", Width = 90, Margin = new Thickness(0, 0, 8, 0) };
            okButton.Click += (_, __) => AcceptSelection();
            bottom.Children.Add(okButton);

            var cancelButton = new Button { Content = "Close", Width = 90 };
            cancelButton.Click += (_, __) => DialogCloseHelper.CloseCancelled(this);
            bottom.Children.Add(cancelButton);

            AddColumn("Sales Order No", nameof(SalesOrderListRow.SalesOrderNumber), 140);
            AddColumn("Date", nameof(SalesOrderListRow.CreatedUtc), 110, "yyyy-MM-dd");
            AddColumn("Customer Code", nameof(SalesOrderListRow.CustomerCode), 120);
            AddColumn("Customer Name", nameof(SalesOrderListRow.CustomerName), 220);
            AddColumn("Reference", nameof(SalesOrderListRow.Reference), 160);
            AddColumn("Status", nameof(SalesOrderListRow.Status), 100);
            AddColumn("Total", nameof(SalesOrderListRow.GrandTotal), 100, "0.00");
            _grid.MouseDoubleClick += (_, __) => AcceptSelection();
            root.Children.Add(_grid);

            _searchBox.Text = initialSearch ?? string.Empty;
            _searchBox.TextChanged += async (_, __) => await LoadRowsAsync();

            Loaded += async (_, __) =>
            {
                _searchBox.Focus();
                await LoadRowsAsync();
            };
        }

        private void AddColumn(string header, string path, double width, string? format = null)
        {
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path) { StringFormat = format },
                Width = width
            });
        }

        private async Task LoadRowsAsync()
        {
            try
            {
                _grid.ItemsSource = await SearchSalesOrdersAsync((_searchBox.Text ?? string.Empty).Trim());
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Search Sales Orders", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AcceptSelection()
        {
            if (_grid.SelectedItem is not SalesOrderListRow row)
                return;

            SelectedSalesOrderNumber = row.SalesOrderNumber;
            DialogCloseHelper.Close(this, true);
        }
    }
}
