using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>
/// Wires full spreadsheet cell navigation on an editable <see cref="DataGrid"/>:
/// Tab = Enter = next editable column (new row when at last cell),
/// Shift+Enter = previous column, arrow keys = cell-by-cell.
/// </summary>
public static class TransactionGridSpreadsheetNavigation
{
    private static readonly DependencyProperty IsAttachedProperty =
        DependencyProperty.RegisterAttached(
            "IsAttached",
            typeof(bool),
            typeof(TransactionGridSpreadsheetNavigation),
            new PropertyMetadata(false));

    /// <summary>
    /// Call once per grid.
    /// <paramref name="tryHandleSpecialKey"/> may handle product/barcode lookup before spreadsheet nav.
    /// </summary>
    public static void Attach(
        DataGrid grid,
        GridNavigateAsync navigateAsync,
        Func<KeyEventArgs, bool>? tryHandleSpecialKey = null)
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(navigateAsync);

        if (grid.GetValue(IsAttachedProperty) is bool attached && attached)
            return;

        grid.SetValue(IsAttachedProperty, true);
        grid.PreviewKeyDown += (_, e) =>
        {
            if (tryHandleSpecialKey?.Invoke(e) == true)
                return;

            if (grid.CurrentCell.Column is null)
                return;

            var editingTextBox = e.OriginalSource as TextBox;
            if (!TryShouldNavigate(e, editingTextBox, out var direction))
                return;

            e.Handled = true;
            _ = navigateAsync(direction);
        };
    }

    /// <summary>
    /// Arrow Left/Right at text boundaries are allowed; otherwise keep normal TextBox selection.
    /// </summary>
    public static bool TryShouldNavigate(
        KeyEventArgs e,
        TextBox? editor,
        out GridNavDirection direction)
    {
        direction = GridNavDirection.Forward;

        if (!TransactionGridNavigationHelper.TryMapKeyToDirection(e, out direction))
            return false;

        if (editor is null)
            return true;

        return e.Key switch
        {
            Key.Left => editor.CaretIndex <= 0 && editor.SelectionLength == 0,
            Key.Right => editor.CaretIndex >= editor.Text.Length && editor.SelectionLength == 0,
            _ => true,
        };
    }

    public delegate Task GridNavigateAsync(GridNavDirection direction);
}
