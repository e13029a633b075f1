/*
 * Builds a WPF sales-order picker entirely in code: a search box and title at the top,
 * Select/Close buttons docked at the bottom, and a read-only grid filling the rest. The rows are
 * passed in once and kept. Every change to the search text rebuilds the grid from them in memory.
 * Double-clicking a row, or pressing Select, stores that row's id in SelectedSalesOrderId and
 * closes the dialog. The static AddButtons and AddColumns helpers hold no state, so another dialog
 * can build the same layout.
 */
using RetailERP.Presentation.BackOffice.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace RetailERP.Presentation.BackOffice;

public partial class MainWindow : Window
{
    public sealed class SalesOrderResultsDialog : Window
    {
        private readonly DataGrid _grid;
        private readonly TextBox _searchBox;
        private readonly List<SalesOrderResultRow> _source;

        public Guid? SelectedSalesOrderId { get; private set; }

        public SalesOrderResultsDialog(List<SalesOrderResultRow> rows)
        {
            // A null list becomes an empty one, so filtering and binding never see null.
            _source = rows ?? new List<SalesOrderResultRow>();

            Width = 980;
            Height = 560;
            Background = Brushes.White;
            ResizeMode = ResizeMode.CanResize;
            ShowInTaskbar = false;

            var root = new DockPanel { Margin = new Thickness(12) };
            Content = root;

            var top = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0, 0, 0, 10)
            };
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);

            top.Children.Add(new TextBlock
            {
                Text = "Search Sales Orders",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 8)
            });

            _searchBox = new TextBox { Height = 28 };
            _searchBox.TextChanged += (_, __) => ApplyFilter();
            top.Children.Add(_searchBox);

            // The buttons are docked before the grid is added because a DockPanel stretches its
            // last child over the remaining space. Adding the grid last lets it fill the area
            // between the search box and the buttons.
            AddButtons(this, root, AcceptSelection);

            _grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                Margin = new Thickness(0, 0, 0, 10)
            };
            // The date column binds to a property that is already text, so no format is passed. A
            // caller with a DateTime path can supply a format string instead.
            AddColumns(_grid, nameof(SalesOrderResultRow.SalesOrderDateText));
            _grid.MouseDoubleClick += (_, __) => AcceptSelection();
            root.Children.Add(_grid);

            // The first fill waits for Loaded, when the grid has already been created. Focusing
            // and selecting the search text lets the user start typing straight away.
            Loaded += (_, __) =>
            {
                ApplyFilter();
                _searchBox.Focus();
                _searchBox.SelectAll();
            };
        }

        /// <summary>Select / Close buttons docked at the foot of a sales order results dialog.</summary>
        internal static void AddButtons(Window dialog, DockPanel root, Action accept)
        {
            var bottom = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(bottom);

            var okButton = new Button { Content = "Select", Width = 90, Margin = new Thickness(0, 0, 8, 0) };
            okButton.Click += (_, __) => accept();
            bottom.Children.Add(okButton);

            var cancelButton = new Button { Content = "Close", Width = 90 };
            cancelButton.Click += (_, __) => DialogCloseHelper.CloseCancelled(dialog);
            bottom.Children.Add(cancelButton);
        }

        /// <summary>The sales order columns (also used by the search dialog of SalesOrderView).</summary>
        internal static void AddColumns(DataGrid grid, string datePath, string? dateFormat = null)
        {
            AddColumn(grid, "Sales Order No", nameof(SalesOrderResultRow.SalesOrderNumber), 140);
            AddColumn(grid, "Date", datePath, 110, dateFormat);
            AddColumn(grid, "Customer Code", nameof(SalesOrderResultRow.CustomerCode), 120);
            AddColumn(grid, "Customer Name", nameof(SalesOrderResultRow.CustomerName), 220);
            AddColumn(grid, "Reference", nameof(SalesOrderResultRow.Reference), 160);
            AddColumn(grid, "Status", nameof(SalesOrderResultRow.Status), 100);
            AddColumn(grid, "Total", nameof(SalesOrderResultRow.GrandTotal), 100, "0.00");
        }

        private static void AddColumn(DataGrid grid, string header, string path, double width, string? format = null)
        {
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path) { StringFormat = format },
                Width = width
            });
        }

        /// <summary>
        /// Builds a new list on every call. A blank or whitespace-only term shows every row.
        /// Otherwise a row is kept when any of its six text fields contains the term, ignoring
        /// case. For example, "so-10" matches "SO-1002" and "so-1099". GrandTotal is never
        /// searched.
        /// </summary>
        private void ApplyFilter()
        {
            string term = (_searchBox.Text ?? string.Empty).Trim();
            IEnumerable<SalesOrderResultRow> rows = _source;

            if (!string.IsNullOrWhiteSpace(term))
            {
                rows = rows.Where(x =>
                    Contains(x.SalesOrderNumber, term) ||
                    Contains(x.SalesOrderDateText, term) ||
                    Contains(x.CustomerCode, term) ||
                    Contains(x.CustomerName, term) ||
                    Contains(x.Reference, term) ||
                    Contains(x.Status, term));
            }

            _grid.ItemsSource = rows.ToList();
        }

        /// <summary>
        /// A null, empty or whitespace field never matches.
        /// </summary>
        private static bool Contains(string source, string term)
        {
            return !string.IsNullOrWhiteSpace(source) &&
                   source.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// With no row selected this does nothing and the dialog stays open. Both the double-click
        /// and the Select button lead here.
        /// </summary>
        private void AcceptSelection()
        {
            if (_grid.SelectedItem is not SalesOrderResultRow row)
            {
                return;
            }

            SelectedSalesOrderId = row.SalesOrderId;
            DialogCloseHelper.Close(this, true);
        }

        /// <summary>
        /// The text properties default to empty strings, so a row built without them still binds
        /// and filters as empty text.
        /// </summary>
        public sealed class SalesOrderResultRow
        {
            public Guid SalesOrderId { get; set; }
            public string SalesOrderNumber { get; set; } = string.Empty;
            public string SalesOrderDateText { get; set; } = string.Empty;
            public string CustomerCode { get; set; } = string.Empty;
            public string CustomerName { get; set; } = string.Empty;
            public string Reference { get; set; } = string.Empty;
            public string Status { get; set; } = string.Empty;
            public decimal GrandTotal { get; set; }
        }
    }
}
