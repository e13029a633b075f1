/*
 * Configures the purchase and sales line-item DataGrids for VAT-registered or unregistered
 * companies, and finds the columns keyboard navigation may land on. The nested classes fix the
 * meaning of column positions 0 to 7, so the grid's columns must be declared in that order. The
 * layout methods change headers and visibility, and for sales also bindings and read-only flags.
 * The navigation helpers count a column as editable only when it is visible and not read-only, so
 * their answers depend on the last layout applied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RetailERP.Presentation.BackOffice.Services;

public static class TransactionGridVatLayout
{
    /// <summary>
    /// Column positions in the purchase grid. The layout methods index grid.Columns directly with
    /// these values.
    /// </summary>
    public static class Purchase
    {
        public const int Item = 0;
        public const int Description = 1;
        public const int Quantity = 2;
        public const int Cost = 3;
        public const int Tax = 4;
        public const int CostIncl = 5;
        public const int Total = 6;
        public const int Discount = 7;
    }

    public static class Sales
    {
        public const int Item = 0;
        public const int Description = 1;
        public const int Quantity = 2;
        public const int Price = 3;
        public const int TotalExcl = 4;
        public const int Tax = 5;
        public const int Total = 6;
        public const int Discount = 7;
    }

    /// <summary>
    /// Returns -1 when the column does not belong to the grid.
    /// </summary>
    public static int GetColumnIndex(DataGrid grid, DataGridColumn column) => grid.Columns.IndexOf(column);

    public static void ApplySalesLayout(DataGrid grid, bool isVatRegistered)
    {
        // A call from another thread is re-run synchronously on the grid's dispatcher, because WPF
        // objects may only be changed on their own thread.
        if (!grid.Dispatcher.CheckAccess())
        {
            grid.Dispatcher.Invoke(() => ApplySalesLayout(grid, isVatRegistered));
            return;
        }

        // Grids with fewer than eight columns are left untouched, which keeps index 7 in range
        // below.
        if (grid.Columns.Count <= 7)
        {
            return;
        }

        SetHeaderAndVisibility(grid, Sales.Item, "SKU", Visibility.Visible);
        SetHeaderAndVisibility(grid, Sales.Description, "DESCRIPTION", Visibility.Visible);
        SetHeaderAndVisibility(grid, Sales.Quantity, "QTY", Visibility.Visible);

        // VAT-registered: the user edits the price excluding VAT, a read-only VAT column shows
        // Tax, and the last column shows read-only UnitPriceIncl. Unregistered: the user edits
        // PriceIncl, VAT is hidden, and the last column becomes an editable TotalIncl labelled
        // TOTAL.
        SetColumnBinding(grid, Sales.Price, isVatRegistered ? "PriceEx" : "PriceIncl");
        SetColumnReadOnly(grid, Sales.Price, false);
        SetHeaderAndVisibility(grid, Sales.Price, isVatRegistered ? "PRICE EX VAT" : "PRICE", Visibility.Visible);

        // Total excl and discount stay hidden in both modes.
        SetHeaderAndVisibility(grid, Sales.TotalExcl, "TOTAL EXCL", Visibility.Collapsed);

        SetColumnBinding(grid, Sales.Tax, "Tax");
        SetColumnReadOnly(grid, Sales.Tax, true);
        SetHeaderAndVisibility(grid, Sales.Tax, "VAT", isVatRegistered ? Visibility.Visible : Visibility.Collapsed);

        SetColumnBinding(grid, Sales.Total, isVatRegistered ? "UnitPriceIncl" : "TotalIncl");
        SetColumnReadOnly(grid, Sales.Total, isVatRegistered);
        SetHeaderAndVisibility(grid, Sales.Total, isVatRegistered ? "PRICE INCL VAT" : "TOTAL", Visibility.Visible);

        SetHeaderAndVisibility(grid, Sales.Discount, "% DISC", Visibility.Collapsed);

        // Index 1 is the Description column in both layouts.
        TransactionGridEditHelper.RefreshFlexibleColumn(grid, 1);
    }

    public static void ApplyPurchaseLayout(DataGrid grid, bool isVatRegistered)
    {
        if (!grid.Dispatcher.CheckAccess())
        {
            grid.Dispatcher.Invoke(() => ApplyPurchaseLayout(grid, isVatRegistered));
            return;
        }

        if (grid.Columns.Count <= 7)
        {
            return;
        }

        // The purchase layout only relabels columns and shows or hides them. Bindings and
        // read-only flags stay as declared on the grid.
        SetHeaderAndVisibility(grid, Purchase.Cost, isVatRegistered ? "COST EXCL" : "COST", Visibility.Visible);
        SetHeaderAndVisibility(grid, Purchase.Tax, "TAX", isVatRegistered ? Visibility.Visible : Visibility.Collapsed);
        SetHeaderAndVisibility(grid, Purchase.CostIncl, "COST INCL", isVatRegistered ? Visibility.Visible : Visibility.Collapsed);
        SetHeaderAndVisibility(grid, Purchase.Total, isVatRegistered ? "TOTAL INCL" : "TOTAL", Visibility.Visible);

        TransactionGridEditHelper.RefreshFlexibleColumn(grid, 1);
    }

    /// <summary>Legacy name — returns the next editable column index.</summary>
    public static int GetNextVisibleColumnIndex(DataGrid grid, int currentIndex)
        => GetNextEditableColumnIndex(grid, currentIndex);

    /// <summary>
    /// Scans right, starting after currentIndex, and returns -1 when no editable column lies to the
    /// right.
    /// </summary>
    public static int GetNextEditableColumnIndex(DataGrid grid, int currentIndex)
    {
        for (var i = currentIndex + 1; i < grid.Columns.Count; i++)
        {
            if (IsEditableColumn(grid, i))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Scans left, starting before currentIndex, and returns -1 when no editable column lies to the
    /// left.
    /// </summary>
    public static int GetPreviousEditableColumnIndex(DataGrid grid, int currentIndex)
    {
        for (var i = currentIndex - 1; i >= 0; i--)
        {
            if (IsEditableColumn(grid, i))
            {
                return i;
            }
        }

        return -1;
    }

    public static int GetFirstVisibleColumnIndex(DataGrid grid) => GetFirstEditableColumnIndex(grid);

    /// <summary>
    /// Falls back to 0, not -1, when no column is editable.
    /// </summary>
    public static int GetFirstEditableColumnIndex(DataGrid grid)
    {
        for (var i = 0; i < grid.Columns.Count; i++)
        {
            if (IsEditableColumn(grid, i))
            {
                return i;
            }
        }

        return 0;
    }

    public static int GetLastEditableColumnIndex(DataGrid grid)
    {
        for (var i = grid.Columns.Count - 1; i >= 0; i--)
        {
            if (IsEditableColumn(grid, i))
            {
                return i;
            }
        }

        return 0;
    }

    /// <summary>Normalizes to the nearest editable column.</summary>
    public static int NormalizeVisibleColumnIndex(DataGrid grid, int columnIndex)
        => NormalizeEditableColumnIndex(grid, columnIndex);

    /// <summary>
    /// Keeps an editable index, otherwise scans forward, otherwise wraps to the first editable
    /// column. Example with editable columns 2 and 5: 3 becomes 5, 6 becomes 2, and -4 starts the
    /// scan at 0 and becomes 2.
    /// </summary>
    public static int NormalizeEditableColumnIndex(DataGrid grid, int columnIndex)
    {
        if (columnIndex >= 0 && columnIndex < grid.Columns.Count && IsEditableColumn(grid, columnIndex))
        {
            return columnIndex;
        }

        for (var i = Math.Max(0, columnIndex); i < grid.Columns.Count; i++)
        {
            if (IsEditableColumn(grid, i))
            {
                return i;
            }
        }

        return GetFirstEditableColumnIndex(grid);
    }

    /// <summary>
    /// Out-of-range indexes count as not editable, so callers may pass any index.
    /// </summary>
    private static bool IsEditableColumn(DataGrid grid, int index)
    {
        if (index < 0 || index >= grid.Columns.Count)
        {
            return false;
        }

        var column = grid.Columns[index];
        return column.Visibility == Visibility.Visible && !column.IsReadOnly;
    }

    private static void SetHeaderAndVisibility(DataGrid grid, int index, string header, Visibility visibility)
    {
        var column = grid.Columns[index];
        column.Visibility = visibility;
        column.Header = header;
    }

    /// <summary>
    /// Only text columns are rebound, and other column types keep their binding. PropertyChanged
    /// pushes every keystroke to the row object, and N2 shows two decimals.
    /// </summary>
    private static void SetColumnBinding(DataGrid grid, int index, string bindingPath)
    {
        if (grid.Columns[index] is not DataGridTextColumn column)
        {
            return;
        }

        column.Binding = new Binding(bindingPath)
        {
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            StringFormat = "N2"
        };
    }

    /// <summary>
    /// Columns that are not text columns keep their existing read-only setting.
    /// </summary>
    private static void SetColumnReadOnly(DataGrid grid, int index, bool isReadOnly)
    {
        if (grid.Columns[index] is DataGridTextColumn column)
        {
            column.IsReadOnly = isReadOnly;
        }
    }
}
