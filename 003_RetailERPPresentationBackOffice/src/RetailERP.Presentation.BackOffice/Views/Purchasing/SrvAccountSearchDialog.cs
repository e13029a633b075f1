/*
 * Shows a modal WPF account picker: the caller passes the rows to the constructor, shows the
 * dialog, and reads the chosen row's Id, AccNo and Name from the Selected properties once
 * DialogResult is true. Double-click or Enter on the grid both go through one accept method. The
 * Close button, or Escape through IsCancel, sets DialogResult to false and leaves the Selected
 * properties at their empty defaults.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing
{
    /// <summary>
    /// Small modal account picker. As a real Window it takes activation
    /// and keyboard focus on open, so arrow keys and Enter reach the grid;
    /// Enter or double-click accepts the selected row.
    /// </summary>
    public sealed class SrvAccountSearchDialog : Window
    {
        public sealed class AccountRow
        {
            public Guid Id { get; init; }
            public string AccNo { get; init; } = string.Empty;
            public string Name { get; init; } = string.Empty;
        }

        private readonly DataGrid _grid;

        public SrvAccountSearchDialog(List<AccountRow> rows)
        {
            Title = "Account Search";
            ResizeMode = ResizeMode.CanResize;
            Width = 420;
            Height = 500;
            MinWidth = 300;
            MinHeight = 200;
            ShowInTaskbar = false;
            Background = Brushes.White;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            DockPanel shell = new() { Margin = new Thickness(4) };
            Content = shell;

            Button closeBtn = new()
            {
                Content = "Close",
                Width = 70,
                Height = 26,
                Margin = new Thickness(4),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            closeBtn.IsCancel = true;
            closeBtn.Click += (_, _) => { DialogResult = false; Close(); };
            // The button is docked and added before the grid because DockPanel lays children out
            // in order, so the last child, the grid, fills the space left above the button.
            DockPanel.SetDock(closeBtn, Dock.Bottom);
            shell.Children.Add(closeBtn);

            _grid = new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                CanUserAddRows = false,
                SelectionMode = DataGridSelectionMode.Single,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                RowHeaderWidth = 0,
                FontSize = 12
            };

            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "ACCNO",
                Binding = new Binding(nameof(AccountRow.AccNo)),
                Width = 90
            });
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "NAME",
                Binding = new Binding(nameof(AccountRow.Name)),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });

            _grid.ItemsSource = rows;

            _grid.MouseDoubleClick += (_, _) => AcceptSelection();
            // PreviewKeyDown runs before the DataGrid's own Enter handling, which would move the
            // selection down a row; marking it Handled means the row currently selected is the one
            // accepted.
            _grid.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Return || e.Key == Key.Enter)
                {
                    e.Handled = true;
                    AcceptSelection();
                }
            };

            shell.Children.Add(_grid);

            // Focus is set on Loaded, once the grid is in the visual tree; with an empty list
            // nothing is selected, so Enter does nothing.
            Loaded += (_, _) =>
            {
                if (_grid.Items.Count > 0)
                {
                    _grid.SelectedIndex = 0;
                    _grid.Focus();
                }
            };
        }

        private void AcceptSelection()
        {
            // With no selected row the method returns and the dialog stays open.
            if (_grid.SelectedItem is not AccountRow row) return;

            // The Selected properties are filled before DialogResult is set, so they already hold
            // the chosen row when the caller's ShowDialog returns true.
            SelectedId = row.Id;
            SelectedAccNo = row.AccNo;
            SelectedName = row.Name;
            DialogResult = true;
            Close();
        }

        public Guid SelectedId { get; private set; } = Guid.Empty;
        public string SelectedAccNo { get; private set; } = string.Empty;
        public string SelectedName { get; private set; } = string.Empty;
    }
}
