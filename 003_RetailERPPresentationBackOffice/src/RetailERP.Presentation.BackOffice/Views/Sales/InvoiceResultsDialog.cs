/*
 * A searchable invoice picker: the constructor builds the whole layout in code, with a search box
 * above a read-only grid of the given rows and Select and Close buttons below. Each change to the
 * search text re-filters the full source list into the grid. Double-clicking the grid or pressing
 * Select records the selected row's InvoiceId and closes the window through
 * DialogCloseHelper.Close with true. Close goes through DialogCloseHelper.CloseCancelled instead,
 * and SelectedInvoiceId stays null unless a row was accepted.
 */
using RetailERP.Presentation.BackOffice.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

public sealed class InvoiceResultsDialog : Window
{
    private readonly DataGrid _grid;
    private readonly TextBox _searchBox;
    /// <summary>
    /// Holds the full, unfiltered list, and every filter pass starts from it, so clearing the
    /// search brings back all rows.
    /// </summary>
    private readonly List<InvoiceResultRow> _source;
    
    public Guid? SelectedInvoiceId { get; private set; }
    
    public InvoiceResultsDialog(List<InvoiceResultRow> rows)
    {
        // A null argument becomes an empty list, so filtering and the grid show no rows instead of
        // failing.
        _source = rows ?? new List<InvoiceResultRow>();
        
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
            Text = "Search Invoices",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 8)
        });
        
        _searchBox = new TextBox { Height = 28 };
        // Fires on every keystroke, so the grid is rebuilt as the user types.
        _searchBox.TextChanged += (_, __) => ApplyFilter();
        top.Children.Add(_searchBox);
        
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            Margin = new Thickness(0, 0, 0, 10)
        };
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Invoice No",
            Binding = new Binding("InvoiceNumber"),
            Width = 140
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Date",
            Binding = new Binding("InvoiceDateText"),
            Width = 110
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Customer Code",
            Binding = new Binding("CustomerCode"),
            Width = 120
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Customer Name",
            Binding = new Binding("CustomerName"),
            Width = 220
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Reference",
            Binding = new Binding("Reference"),
            Width = 160
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Status",
            Binding = new Binding("Status"),
            Width = 100
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "Total",
            Binding = new Binding("Total") { StringFormat = "0.00" },
            Width = 100
        });
        // Shares AcceptSelection with the Select button, so both paths set the result the same
        // way.
        _grid.MouseDoubleClick += (_, __) => AcceptSelection();
        
        var bottom = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        // The grid is added after the docked panels because a DockPanel's last child fills the
        // remaining space by default, leaving the grid the area between the search box and the
        // buttons.
        root.Children.Add(_grid);
        
        var okButton = new Button { Content = "Select", Width = 90, Margin = new Thickness(0, 0, 8, 0) };
        okButton.Click += (_, __) => AcceptSelection();
        bottom.Children.Add(okButton);
        
        var cancelButton = new Button { Content = "Close", Width = 90 };
        cancelButton.Click += (_, __) => DialogCloseHelper.CloseCancelled(this);
        bottom.Children.Add(cancelButton);
        
        // The first filter runs here to fill the grid, and the search box gets focus with its text
        // selected so typing starts a search at once.
        Loaded += (_, __) =>
        {
            ApplyFilter();
            _searchBox.Focus();
            _searchBox.SelectAll();
        };
    }
    
    private void ApplyFilter()
    {
        // Whitespace around the term is ignored, and an empty or blank term shows every row.
        string term = (_searchBox.Text ?? string.Empty).Trim();
        IEnumerable<InvoiceResultRow> rows = _source;
        
        if (!string.IsNullOrWhiteSpace(term))
        {
            // A row matches if any of these six text fields contains the term, for example term
            // "ab" matches CustomerCode "CAB01". Total and InvoiceId are not searched.
            rows = rows.Where(x =>
                Contains(x.InvoiceNumber, term) ||
                Contains(x.InvoiceDateText, term) ||
                Contains(x.CustomerCode, term) ||
                Contains(x.CustomerName, term) ||
                Contains(x.Reference, term) ||
                Contains(x.Status, term));
        }
        
        // A new list is assigned on each pass, which replaces the grid's rows outright.
        _grid.ItemsSource = rows.ToList();
    }
    
    private static bool Contains(string source, string term)
    {
        // Null or blank fields never match, and the comparison ignores case.
        return !string.IsNullOrWhiteSpace(source) &&
               source.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
    }
    
    private void AcceptSelection()
    {
        // With no row selected, nothing happens and the dialog stays open.
        if (_grid.SelectedItem is not InvoiceResultRow row)
        {
            return;
        }
        
        // The id is stored before closing so the caller can read it once the window has closed.
        SelectedInvoiceId = row.InvoiceId;
        DialogCloseHelper.Close(this, true);
    }

    /// <summary>
    /// String properties default to empty strings, so a row built without them binds and searches
    /// as blank.
    /// </summary>
    public sealed class InvoiceResultRow
    {
        public Guid InvoiceId { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        public string InvoiceDateText { get; set; } = string.Empty;
        public string CustomerCode { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string Reference { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public decimal Total { get; set; }
    }
}
