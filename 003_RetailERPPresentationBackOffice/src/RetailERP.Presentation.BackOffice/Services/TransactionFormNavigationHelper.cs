using System.Windows;
using System.Windows.Input;

namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>
/// Standard Enter-to-next behaviour for transaction forms: Enter moves between header fields,
/// then focus moves into the line grid on the first row and first column.
/// </summary>
public static class TransactionFormNavigationHelper
{
    /// <summary>Wire Enter to advance focus on header controls before the grid receives focus.</summary>
    public static void WireEnterMovesNext(params UIElement?[] fields)
    {
        foreach (var field in fields)
        {
            if (field is null)
                continue;

            field.PreviewKeyDown -= OnEnterMovesNext;
            field.PreviewKeyDown += OnEnterMovesNext;
        }
    }

    /// <summary>After a grid is ready for line entry, focus row one / column one and begin edit.</summary>
    public static void FocusFirstGridCell(System.Windows.Controls.DataGrid grid, int rowIndex = 0, int columnIndex = 0)
    {
        if (grid.Items.Count == 0)
            return;

        rowIndex = Math.Max(0, Math.Min(rowIndex, grid.Items.Count - 1));
        TransactionGridNavigationHelper.MoveToCellAndBeginEdit(grid, rowIndex, columnIndex);
    }

    private static void OnEnterMovesNext(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return && e.Key != Key.Enter)
            return;

        e.Handled = true;
        if (sender is UIElement element)
            element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }
}
