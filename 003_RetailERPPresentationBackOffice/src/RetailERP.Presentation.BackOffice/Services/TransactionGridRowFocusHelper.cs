using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>Move DataGrid focus to a specific row and editable column after commit.</summary>
public static class TransactionGridRowFocusHelper
{
    /// <summary>Focus the item column on the row.</summary>
    public static void MoveToItemColumn<T>(
        DataGrid grid,
        T rowItem,
        int itemColumnIndex = 0)
    {
        var rowIndex = grid.Items.IndexOf(rowItem);
        if (rowIndex < 0)
            return;

        TransactionGridNavigationHelper.MoveToCellAndBeginEdit(grid, rowIndex, itemColumnIndex);
    }

    public static void MoveToQuantityColumn<T>(
        DataGrid grid,
        T rowItem,
        int quantityColumnIndex)
    {
        var rowIndex = grid.Items.IndexOf(rowItem);
        if (rowIndex < 0)
            return;

        TransactionGridNavigationHelper.MoveToCellAndBeginEdit(grid, rowIndex, quantityColumnIndex);
    }
}
