using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>
/// Shared DataGrid edit behaviour for transaction forms:
/// full-width flexible column and spreadsheet-style cell editors.
/// </summary>
public static class TransactionGridEditHelper
{
    /// <summary>Prepares the text editor of the cell being edited and selects text when entering edit mode.</summary>
    public static void PrepareCellEditor(DataGridPreparingCellForEditEventArgs e, bool uppercaseText = true)
    {
        var editor = e.EditingElement;
        if (editor is not TextBox tb)
            return;

        if (uppercaseText && !IsNumericColumn(e.Column))
        {
            tb.CharacterCasing = CharacterCasing.Upper;
            UppercaseTextBoxBehavior.SetIsEnabled(tb, true);
        }

        // Open-edit with click puts the caret at the click; defer select-all until focus lands.
        tb.Dispatcher.BeginInvoke(() =>
        {
            tb.Focus();
            if (Mouse.LeftButton == MouseButtonState.Pressed)
                tb.SelectAll();
        });
    }

    public static bool IsNumericColumn(DataGridColumn? column)
    {
        if (column?.Header is not string h)
            return false;
        return h.Contains("QUANTITY", StringComparison.OrdinalIgnoreCase)
            || h.Contains("PRICE", StringComparison.OrdinalIgnoreCase)
            || h.Contains("COST", StringComparison.OrdinalIgnoreCase)
            || h.Contains("TOTAL", StringComparison.OrdinalIgnoreCase)
            || h.Contains("TAX", StringComparison.OrdinalIgnoreCase)
            || h.Contains("DISC", StringComparison.OrdinalIgnoreCase)
            || h.Contains("BALANCE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Re-applies the flexible star column width when the grid loads or changes size.
    /// </summary>
    public static void AttachAutoFit(DataGrid grid, int flexibleColumnIndex)
    {
        void ApplyWidths()
        {
            if (flexibleColumnIndex < 0 || flexibleColumnIndex >= grid.Columns.Count)
                return;

            var starCol = grid.Columns[flexibleColumnIndex];
            if (starCol.Width.IsStar)
                starCol.Width = new DataGridLength(1.0, DataGridLengthUnitType.Star);

            grid.UpdateLayout();
        }

        grid.Loaded += (_, _) => ApplyWidths();
        grid.SizeChanged += (_, _) => ApplyWidths();
    }

    /// <summary>Re-apply the flexible star column width (call after replacing ItemsSource).</summary>
    public static void RefreshFlexibleColumn(DataGrid grid, int flexibleColumnIndex)
    {
        if (!grid.Dispatcher.CheckAccess())
        {
            grid.Dispatcher.Invoke(() => RefreshFlexibleColumn(grid, flexibleColumnIndex));
            return;
        }

        if (flexibleColumnIndex < 0 || flexibleColumnIndex >= grid.Columns.Count)
            return;

        var starCol = grid.Columns[flexibleColumnIndex];
        if (!starCol.Width.IsStar)
            return;

        starCol.Width = new DataGridLength(1.0, DataGridLengthUnitType.Star);
        grid.UpdateLayout();
    }
}
