/*
 * Turns navigation keys into a direction, computes the target cell for that direction and moves
 * the grid's current cell there in edit mode. Column moves go through TransactionGridVatLayout's
 * editable-column helpers, and Forward and Backward wrap to the neighbouring row at the edges.
 * MoveToCellAndBeginEdit sets the current cell and selection at once. It defers focusing and
 * BeginEdit to the dispatcher and uses GetCell to obtain a realized cell container from the
 * virtualized grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>
/// Spreadsheet-style keyboard navigation between grid cells.
/// </summary>
public static partial class TransactionGridNavigationHelper
{
    /// <summary>
    /// Map Enter / Tab (with or without Shift) and arrow keys to a grid navigation direction.
    /// Enter and Tab move across the row, Shift reverses; arrows move cell-by-cell.
    /// </summary>
    public static bool TryMapKeyToDirection(KeyEventArgs e, out GridNavDirection direction)
    {
        direction = GridNavDirection.Forward;

        if (e.Key == Key.Return || e.Key == Key.Tab)
        {
            // Shift reverses Enter and Tab. Other modifiers are not checked, so Ctrl+Tab still
            // maps to Forward.
            direction = (e.KeyboardDevice.Modifiers & ModifierKeys.Shift) == 0
                ? GridNavDirection.Forward
                : GridNavDirection.Backward;
            return true;
        }

        switch (e.Key)
        {
            case Key.Right:
                direction = GridNavDirection.Forward;
                return true;
            case Key.Left:
                direction = GridNavDirection.Backward;
                return true;
            case Key.Down:
                direction = GridNavDirection.Down;
                return true;
            case Key.Up:
                direction = GridNavDirection.Up;
                return true;
            default:
                return false;
        }
    }

    /// <summary>Calculate next cell position for keyboard navigation.</summary>
    public static (int Row, int Column) CalculateNextPosition(
        DataGrid grid,
        int rowIndex,
        int columnIndex,
        GridNavDirection direction,
        Action<int>? ensureRowExists = null)
    {
        // Every direction starts from the normalized column, including Down and Up, which keep it.
        columnIndex = TransactionGridVatLayout.NormalizeEditableColumnIndex(grid, columnIndex);

        switch (direction)
        {
            case GridNavDirection.Forward:
                int nextColumn = TransactionGridVatLayout.GetNextEditableColumnIndex(grid, columnIndex);
                // A negative result means no next editable column on this row. Forward then wraps
                // to the first editable column of the next row: from the last column of row 2 it
                // gives (3, first). ensureRowExists lets the caller add that row first.
                if (nextColumn >= 0)
                    return (rowIndex, nextColumn);

                int firstColumn = TransactionGridVatLayout.GetFirstEditableColumnIndex(grid);
                int rowAfterForward = rowIndex + 1;
                ensureRowExists?.Invoke(rowAfterForward);
                return (rowAfterForward, firstColumn);

            case GridNavDirection.Backward:
                int prevColumn = TransactionGridVatLayout.GetPreviousEditableColumnIndex(grid, columnIndex);
                if (prevColumn >= 0)
                    return (rowIndex, prevColumn);

                int lastColumn = TransactionGridVatLayout.GetLastEditableColumnIndex(grid);
                // On row 0, Backward stays on row 0 and jumps to its last editable column instead
                // of leaving the grid.
                return (Math.Max(0, rowIndex - 1), lastColumn);

            case GridNavDirection.Down:
                // Down is not clamped against Items.Count. If ensureRowExists adds no row,
                // MoveToCellAndBeginEdit later ignores the out-of-range index.
                int nextRow = rowIndex + 1;
                ensureRowExists?.Invoke(nextRow);
                return (nextRow, columnIndex);

            case GridNavDirection.Up:
            default:
                return (Math.Max(0, rowIndex - 1), columnIndex);
        }
    }

    /// <summary>Move selection to cell and begin editing.</summary>
    public static void MoveToCellAndBeginEdit(DataGrid grid, int rowIndex, int columnIndex)
    {
        // Calls from other threads are marshalled synchronously onto the grid's dispatcher.
        if (!grid.Dispatcher.CheckAccess())
        {
            grid.Dispatcher.Invoke(() => MoveToCellAndBeginEdit(grid, rowIndex, columnIndex));
            return;
        }

        // Out-of-range targets are ignored silently, which makes the move a no-op.
        if (rowIndex < 0 || rowIndex >= grid.Items.Count)
            return;

        if (columnIndex < 0 || columnIndex >= grid.Columns.Count)
            return;

        columnIndex = TransactionGridVatLayout.NormalizeEditableColumnIndex(grid, columnIndex);

        // Adding a single cell to the selection needs Cell mode. CurrentCell is set first, and
        // BeginEdit later acts on the current cell.
        if (grid.SelectionUnit != DataGridSelectionUnit.Cell)
            grid.SelectionUnit = DataGridSelectionUnit.Cell;

        grid.SelectedCells.Clear();

        var dataItem = grid.Items[rowIndex]!;
        var column = grid.Columns[columnIndex];
        var cellInfo = new DataGridCellInfo(dataItem, column);
        grid.CurrentCell = cellInfo;
        try
        {
            grid.SelectedCells.Add(cellInfo);
        }
        catch (InvalidOperationException)
        {
            // Full-row selection can reject a single-cell add — fall back to row select.
            grid.SelectedIndex = rowIndex;
        }

        grid.ScrollIntoView(dataItem, column);

        // Focus and BeginEdit wait until the dispatcher reaches Input priority, after the scroll
        // has had a chance to generate the row and cell containers.
        grid.Dispatcher.BeginInvoke(new Action(() =>
        {
            var cell = GetCell(grid, rowIndex, columnIndex);
            cell?.Focus();
            grid.BeginEdit();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    public static DataGridCell? GetCell(DataGrid grid, int rowIndex, int columnIndex)
    {
        // A virtualized row has no container until it is scrolled into view. A missing row
        // triggers a layout pass, a scroll and one retry, and null is returned if the container is
        // still absent.
        var row = (DataGridRow?)grid.ItemContainerGenerator.ContainerFromIndex(rowIndex);
        if (row == null)
        {
            grid.UpdateLayout();
            grid.ScrollIntoView(grid.Items[rowIndex]!);
            row = (DataGridRow?)grid.ItemContainerGenerator.ContainerFromIndex(rowIndex);
            if (row == null)
                return null;
        }

        var presenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(row);
        if (presenter == null)
        {
            grid.UpdateLayout();
            presenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(row);
            if (presenter == null)
                return null;
        }

        // The cell is retried once after scrolling. The result may still be null, which the caller
        // above handles with a null-conditional Focus.
        var cell = (DataGridCell?)presenter.ItemContainerGenerator.ContainerFromIndex(columnIndex);
        if (cell == null)
        {
            grid.ScrollIntoView(row, grid.Columns[columnIndex]);
            cell = (DataGridCell?)presenter.ItemContainerGenerator.ContainerFromIndex(columnIndex);
        }

        return cell;
    }

    /// <summary>
    /// Depth-first search that returns the first descendant of type T in child order, or null.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            var nested = FindVisualChild<T>(child);
            if (nested is not null) return nested;
        }
        return null;
    }
}
