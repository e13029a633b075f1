/*
 * Code-behind for a WPF dialog that builds a manual journal entry in an editable grid and posts it
 * through the application layer. When the window loads, one database connection fills
 * AccountsSource with general-ledger accounts, customers and suppliers, and proposes the next
 * journal number. Grid and editor key handlers route navigation through MoveNextCell,
 * MovePreviousCell and MoveVertical into MoveToCell, which grows _lines so a blank row stays at
 * the bottom. Typing in an account cell filters the shared AccountsSource, and
 * FinalizeComboSelection writes the chosen pick back to the row. Save_Click checks the lines, the
 * balance and the current financial period, then sends a JournalEntryDto to AddJournalEntry and
 * records a successful close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Services;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class CreateJournalEntryDialog : Window
{
    /// <summary>
    /// Serves both as the first-character filter when reading existing journal numbers and as the
    /// prefix of the generated number.
    /// </summary>
    private const string JournalPrefix = "J";
    /// <summary>
    /// Minimum width of the zero-padded sequence used by the "D" format. For example, 42 becomes
    /// "000000042", giving J000000042. Larger sequences print wider rather than being cut.
    /// </summary>
    private const int JournalDigits = 9;

    /// <summary>
    /// Shared item list for every account combo box. It is filled once on load, and the F2 lookup
    /// can append to it. Combo boxes temporarily swap in filtered lists while typing and are
    /// switched back to this list when a choice is finalised.
    /// </summary>
    public ObservableCollection<AccountPick> AccountsSource { get; } = new();

    /// <summary>
    /// Looked up by code in Accounts to get the posting account id for every customer pick. If the
    /// code is not found, no customers are offered.
    /// </summary>
    private string _accountsReceivableCode = "1200";
    /// <summary>
    /// Same lookup for supplier picks. A missing code means no suppliers are offered.
    /// </summary>
    private string _accountsPayableCode = "2100";

    /// <summary>
    /// Backs the grid rows. The constructor seeds it, and later edits and navigation keep a
    /// non-blank last row followed by a blank one.
    /// </summary>
    private readonly ObservableCollection<JournalLineRow> _lines = new();

    public CreateJournalEntryDialog()
    {
        InitializeComponent();
        RetailERP.Presentation.BackOffice.Help.HelpContextHelper.Attach(this, "basics-what-system-posts");
        Loaded += CreateJournalEntryDialog_Loaded;
        Closing += CreateJournalEntryDialog_Closing;

        // Starts empty, so EntryDate falls back to today's date until the user picks one.
        EntryDatePicker.SelectedDate = null;

        // ItemsSource is bound before rows are added, so the grid shows the seeded rows.
        // EnsureTrailingBlankLine adds a further row only when the last seeded row does not report
        // itself blank.
        LinesGrid.ItemsSource = _lines;
        EnsureMinimumEditableRows(2);
        EnsureTrailingBlankLine();
        RecalculateTotals();
    }

    private void CreateJournalEntryDialog_Closing(object sender, CancelEventArgs e)
    {
        // A result already recorded by Save or Cancel, or an explicit DialogResult, is left
        // untouched. Closing by any other route, such as the title bar, is recorded as an
        // unsuccessful close.
        if (DialogCloseHelper.GetCloseSuccess(this).HasValue || DialogResult.HasValue)
        {
            return;
        }

        DialogCloseHelper.MarkCloseResult(this, false);
    }

    /// <summary>
    /// Loading runs after the window is shown. If an exception escapes, AccountsSource keeps
    /// whatever was added before the failure, and the journal number box keeps its prior text.
    /// </summary>
    private async void CreateJournalEntryDialog_Loaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            await LoadAccountsAndJournalNumberAsync();
        }
        catch
        {
            
        }
    }

    /// <summary>
    /// The time part is dropped at save, so only the calendar date matters.
    /// </summary>
    public DateTime EntryDate => EntryDatePicker.SelectedDate ?? DateTime.Today;
    /// <summary>
    /// Blank or whitespace-only text comes back as null through NormalizeText. Save substitutes an
    /// empty string in that case.
    /// </summary>
    public string JournalNumber => NormalizeText(JournalNumberTextBox.Text);
    public string? Reference => null;
    public string? EntryDescription => NormalizeText(DescriptionTextBox.Text);

    /// <summary>
    /// 記入が非空の行だけを返す。
    /// </summary>
    public ReadOnlyCollection<JournalLineValue> GetValidatedLines()
    {
        return _lines
            .Select(l => l.ToValueOrNull())
            .Where(v => v is not null)
            .Select(v => v!)
            .ToList()
            .AsReadOnly();
    }

    /// <summary>
    /// Sums only the lines that pass GetValidatedLines, so partly filled rows add nothing to either
    /// side.
    /// </summary>
    public (decimal debit, decimal credit) GetTotals()
    {
        var lines = GetValidatedLines();
        return (lines.Sum(l => l.Debit), lines.Sum(l => l.Credit));
    }

    /// <summary>
    /// Adds the signed amount of every row that yields one, including rows that GetValidatedLines
    /// would drop. Rows returning null add nothing, so an all-blank grid gives 0.
    /// </summary>
    private decimal GetJournalBalance()
    {
        return _lines
            .Select(l => l.GetSignedAmountOrNull())
            .Where(v => v.HasValue)
            .Sum(v => v!.Value);
    }

    /// <summary>
    /// The account column is a template column whose combo box exists in the cell's visual tree
    /// only after the editing template is applied. For that reason the search is deferred to Input
    /// priority. Text columns instead get the navigation key handler and have their content
    /// selected.
    /// </summary>
    private void LinesGrid_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        try
        {
            if (e.Column is DataGridTemplateColumn)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (e.Row?.Item is not JournalLineRow row)
                    {
                        return;
                    }

                    // The column's DisplayIndex is used as the cell container index within the
                    // row.
                    var cell = GetCell(e.Row, e.Column.DisplayIndex);
                    if (cell == null)
                    {
                        return;
                    }

                    var comboBox = FindVisualChild<ComboBox>(cell);
                    if (comboBox == null)
                    {
                        return;
                    }

                    PrepareAccountComboBox(comboBox, row);
                }), System.Windows.Threading.DispatcherPriority.Input);
                return;
            }

            var cellControl = e.EditingElement;

            if (cellControl is TextBox textBox)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Removing before adding keeps exactly one subscription when the same editor
                    // TextBox is prepared more than once.
                    textBox.PreviewKeyDown -= EditorTextBox_PreviewKeyDown;
                    textBox.PreviewKeyDown += EditorTextBox_PreviewKeyDown;
                    // Selecting all lets the first keystroke replace the old value.
                    textBox.Focus();
                    textBox.SelectAll();
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
        catch
        {
            
        }
    }

    private void LinesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Background priority lets the edit finish committing to the row first, so the blank-row
        // check and totals see the new value.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            EnsureTrailingBlankLine();
            RecalculateTotals();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void LinesGrid_CurrentCellChanged(object? sender, EventArgs e)
    {
        // Runs after the current cell change has settled, for the same reason as after an edit
        // ends.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            EnsureTrailingBlankLine();
            RecalculateTotals();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Handles keys only when focus is on the grid itself. Keys raised inside a combo box or text
    /// box, including the origin element, are left to the editor handler and to normal caret
    /// movement. Tab here moves forward even with Shift held.
    /// </summary>
    private void LinesGrid_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var origin = e.OriginalSource as DependencyObject;
        if (origin == null)
        {
            return;
        }

        if (FindVisualParent<ComboBox>(origin) != null || FindVisualParent<TextBox>(origin) != null)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Return:
            case Key.Tab:
            case Key.Right:
                e.Handled = true;
                MoveNextCell();
                break;
            case Key.Left:
                e.Handled = true;
                MovePreviousCell();
                break;
            case Key.Up:
                e.Handled = true;
                MoveVertical(-1);
                break;
            case Key.Down:
                e.Handled = true;
                MoveVertical(1);
                break;
        }
    }

    private void EditorTextBox_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        // Account editors get account-specific handling first. When that returns false, as for a
        // Right arrow with the caret not at the end, the key falls through to plain text
        // navigation. That path applies the same caret test and also returns false, so the text
        // box still receives the key.
        var comboBox = FindVisualParent<ComboBox>(textBox);
        if (comboBox != null && HandleAccountEditorNavigation(comboBox, textBox, e))
        {
            return;
        }

        HandleTextBoxNavigation(textBox, e);
    }

    /// <summary>
    /// Returns true when the key was consumed. In that case the caller must not apply plain text
    /// navigation.
    /// </summary>
    private bool HandleAccountEditorNavigation(ComboBox comboBox, TextBox textBox, KeyEventArgs e)
    {
        if (comboBox.DataContext is not JournalLineRow row)
        {
            return false;
        }

        switch (e.Key)
        {
            case Key.Tab:
                e.Handled = true;
                // A highlighted item in an open drop-down is accepted on Tab. ItemsSource is reset
                // first because typing may have swapped in a filtered list, and SelectedItem is
                // then set again so it refers to an item in the restored full list.
                if (comboBox.IsDropDownOpen && comboBox.SelectedItem is AccountPick tabPick)
                {
                    row.Account = tabPick;
                    comboBox.ItemsSource = AccountsSource;
                    comboBox.SelectedItem = tabPick;
                }
                // Covers the case where nothing was highlighted: the typed text is resolved
                // against the full list before moving.
                FinalizeComboSelection(comboBox, row, textBox.Text);
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    MovePreviousCell();
                }
                else
                {
                    MoveNextCell();
                }
                return true;

            case Key.Return:
                e.Handled = true;
                if (comboBox.IsDropDownOpen && comboBox.SelectedItem is AccountPick pick)
                {
                    row.Account = pick;
                    comboBox.ItemsSource = AccountsSource;
                    comboBox.SelectedItem = pick;
                }
                FinalizeComboSelection(comboBox, row, textBox.Text);
                MoveNextCell();
                return true;

            case Key.Down:
                // With the drop-down open, Down steps through the list without leaving the cell,
                // and each step is written to row.Account at once. For example, with three items
                // and nothing selected (index -1), the first press selects index 0. At the last
                // index (2), the selection stays put.
                if (comboBox.IsDropDownOpen && comboBox.HasItems)
                {
                    e.Handled = true;
                    var nextIndex = comboBox.SelectedIndex;
                    if (nextIndex < comboBox.Items.Count - 1)
                    {
                        comboBox.SelectedIndex = nextIndex + 1;
                    }
                    else if (nextIndex < 0 && comboBox.Items.Count > 0)
                    {
                        comboBox.SelectedIndex = 0;
                    }

                    if (comboBox.SelectedItem is AccountPick downPick)
                    {
                        row.Account = downPick;
                    }
                    return true;
                }

                // With the drop-down closed, Down commits the account and moves to the same column
                // in the next row. A row is added if needed.
                e.Handled = true;
                FinalizeComboSelection(comboBox, row, textBox.Text);
                MoveVertical(1);
                return true;

            case Key.Up:
                if (comboBox.IsDropDownOpen && comboBox.HasItems)
                {
                    e.Handled = true;
                    var nextIndex = comboBox.SelectedIndex;
                    // Up stops at the first item. With nothing selected (index -1), the first item
                    // is selected.
                    if (nextIndex > 0)
                    {
                        comboBox.SelectedIndex = nextIndex - 1;
                    }
                    else if (nextIndex < 0 && comboBox.Items.Count > 0)
                    {
                        comboBox.SelectedIndex = 0;
                    }

                    if (comboBox.SelectedItem is AccountPick upPick)
                    {
                        row.Account = upPick;
                    }
                    return true;
                }

                e.Handled = true;
                FinalizeComboSelection(comboBox, row, textBox.Text);
                MoveVertical(-1);
                return true;

            case Key.Right:

                // Right leaves the cell only when the caret is at the end with no selection.
                // Otherwise returning false lets the text box move the caret.
                if (textBox.CaretIndex < textBox.Text.Length || textBox.SelectionLength > 0)
                {
                    return false;
                }

                e.Handled = true;
                FinalizeComboSelection(comboBox, row, textBox.Text);
                MoveNextCell();
                return true;

            case Key.Left:
                // Mirror of the Right rule: Left leaves the cell only from caret position 0 with
                // no selection.
                if (textBox.CaretIndex > 0 || textBox.SelectionLength > 0)
                {
                    return false;
                }

                e.Handled = true;
                FinalizeComboSelection(comboBox, row, textBox.Text);
                MovePreviousCell();
                return true;

            // F2 opens the chart-of-accounts lookup as a modal owned by this dialog. A chosen
            // account is turned into a general-ledger pick with the same display format used by
            // the loaded list.
            case Key.F2:
                e.Handled = true;
                try
                {
                    var lookupWindow = new ChartOfAccountsLookupWindow
                    {
                        Owner = this,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };

                    if (lookupWindow.ShowDialog() == true && lookupWindow.SelectedAccount is not null)
                    {
                        var selected = lookupWindow.SelectedAccount;
                        var picked = new AccountPick(
                            JournalTargetKind.GeneralLedger,
                            selected.AccountId,
                            selected.AccountCode,
                            selected.AccountName,
                            $"GL | {selected.AccountCode} - {selected.AccountName}",
                            null);

                        // An existing general-ledger pick with the same posting account id is
                        // reused, so the combo box selects an item already in its list rather than
                        // a duplicate. An unknown account is appended, which also makes it
                        // available to other rows.
                        var existing = AccountsSource.FirstOrDefault(a =>
                            a.TargetKind == JournalTargetKind.GeneralLedger &&
                            a.PostingAccountId == picked.PostingAccountId);

                        if (existing is null)
                        {
                            AccountsSource.Add(picked);
                            row.Account = picked;
                            comboBox.ItemsSource = AccountsSource;
                            comboBox.SelectedItem = picked;
                        }
                        else
                        {
                            row.Account = existing;
                            comboBox.ItemsSource = AccountsSource;
                            comboBox.SelectedItem = existing;
                        }

                        // Shows the pick's display text with the caret at the end. The drop-down
                        // is then closed, since a text change can reopen it through the filtering
                        // handler.
                        textBox.Text = row.Account.Display;
                        textBox.CaretIndex = textBox.Text.Length;
                        comboBox.IsDropDownOpen = false;
                    }
                }
                catch
                {
                }

                // Reports the key as handled even when the lookup is cancelled or fails.
                return true;
        }

        return false;
    }

    /// <summary>
    /// Plain text cells: Up and Down always leave the cell, while Left and Right leave only at the
    /// text edges. Shift+Tab moves back.
    /// </summary>
    private bool HandleTextBoxNavigation(TextBox textBox, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Return:
                e.Handled = true;
                MoveNextCell();
                return true;
            case Key.Tab:
                e.Handled = true;
                if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    MovePreviousCell();
                }
                else
                {
                    MoveNextCell();
                }
                return true;
            case Key.Right:
                if (textBox.CaretIndex < textBox.Text.Length || textBox.SelectionLength > 0)
                {
                    return false;
                }

                e.Handled = true;
                MoveNextCell();
                return true;
            case Key.Left:
                if (textBox.CaretIndex > 0 || textBox.SelectionLength > 0)
                {
                    return false;
                }

                e.Handled = true;
                MovePreviousCell();
                return true;
            case Key.Up:
                e.Handled = true;
                MoveVertical(-1);
                return true;
            case Key.Down:
                e.Handled = true;
                MoveVertical(1);
                return true;
        }

        return false;
    }

    /// <summary>
    /// Each account combo box is given the shared list and its row's current account as soon as it
    /// is loaded.
    /// </summary>
    private void AccountComboBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ComboBox comboBox || comboBox.DataContext is not JournalLineRow row)
        {
            return;
        }

        PrepareAccountComboBox(comboBox, row);
    }

    /// <summary>
    /// Points the combo box at the full list and selects the row's current account. It attaches the
    /// key and filtering handlers to the editable text box once each, then shows the account's
    /// display text selected so typing replaces it.
    /// </summary>
    private void PrepareAccountComboBox(ComboBox comboBox, JournalLineRow row)
    {
        comboBox.ItemsSource = AccountsSource;
        comboBox.SelectedItem = row.Account;
        comboBox.IsDropDownOpen = false;

        var editableTextBox = GetComboBoxEditableTextBox(comboBox);
        if (editableTextBox is null)
        {
            return;
        }

        // Remove-then-add keeps one subscription even when the same combo box is prepared by
        // Loaded, edit preparation and MoveToCell.
        editableTextBox.PreviewKeyDown -= EditorTextBox_PreviewKeyDown;
        editableTextBox.PreviewKeyDown += EditorTextBox_PreviewKeyDown;

        editableTextBox.TextChanged -= AccountEditorTextBox_TextChanged;
        editableTextBox.TextChanged += AccountEditorTextBox_TextChanged;

        editableTextBox.Text = row.Account?.Display ?? string.Empty;
        editableTextBox.Focus();
        editableTextBox.SelectAll();
    }

    /// <summary>
    /// Filters the shared list as the user types. Clearing the text also clears the row's account.
    /// An entry matches when its display text, code or name contains the trimmed text, ignoring
    /// case. For example, typing "1200" matches any pick whose code, name or display contains it.
    /// Exactly one match is assigned to the row at once. With several matches, the selection is
    /// cleared but row.Account keeps its earlier value until the choice is finalised.
    /// </summary>
    private void AccountEditorTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        var comboBox = FindVisualParent<ComboBox>(textBox);
        if (comboBox?.DataContext is not JournalLineRow row)
        {
            return;
        }

        var typedText = textBox.Text?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(typedText))
        {
            comboBox.ItemsSource = AccountsSource;
            comboBox.IsDropDownOpen = false;
            row.Account = null;
            comboBox.SelectedItem = null;
            return;
        }

        var filtered = AccountsSource
            .Where(a =>
                a.Display.Contains(typedText, StringComparison.OrdinalIgnoreCase) ||
                a.TargetCode.Contains(typedText, StringComparison.OrdinalIgnoreCase) ||
                a.TargetName.Contains(typedText, StringComparison.OrdinalIgnoreCase))
            .ToList();

        comboBox.ItemsSource = filtered;
        // The drop-down opens only when something matches.
        comboBox.IsDropDownOpen = filtered.Count > 0;

        if (filtered.Count == 1)
        {
            row.Account = filtered[0];
            comboBox.SelectedItem = filtered[0];
        }
        else
        {
            comboBox.SelectedItem = null;
        }
    }

    /// <summary>
    /// Writes the selected pick to the row and replaces the editor text with its display.
    /// TextChanged is detached during that write so the text does not refilter the list. The
    /// drop-down is then closed, and cell and row edits are committed. Totals and the blank row are
    /// refreshed afterwards at Background priority.
    /// </summary>
    private void AccountComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (sender is ComboBox comboBox &&
                comboBox.DataContext is JournalLineRow row &&
                comboBox.SelectedItem is AccountPick selected)
            {
                row.Account = selected;

                var editableTextBox = GetComboBoxEditableTextBox(comboBox);
                if (editableTextBox is not null)
                {
                    editableTextBox.TextChanged -= AccountEditorTextBox_TextChanged;
                    editableTextBox.Text = selected.Display;
                    editableTextBox.CaretIndex = editableTextBox.Text.Length;
                    editableTextBox.TextChanged += AccountEditorTextBox_TextChanged;
                }
            }

            if (sender is ComboBox ddHost)
            {
                ddHost.IsDropDownOpen = false;
            }

            // Both the cell and the row are committed so the value reaches the bound row object
            // before the next step.
            LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch
        {
            
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            EnsureTrailingBlankLine();
            RecalculateTotals();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Leaving the account cell by mouse or focus change finalises with whatever text is in the
    /// editor.
    /// </summary>
    private void AccountComboBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not ComboBox comboBox || comboBox.DataContext is not JournalLineRow row)
        {
            return;
        }

        var editableTextBox = GetComboBoxEditableTextBox(comboBox);
        FinalizeComboSelection(comboBox, row, editableTextBox?.Text);
    }

    /// <summary>
    /// The highlighted item wins. Otherwise the row is asked to resolve the typed text against the
    /// full list. The full list is then restored, the row's account is reselected from it, and the
    /// editor text is rewritten. Finally the edit is committed and the blank row and totals are
    /// updated synchronously.
    /// </summary>
    private void FinalizeComboSelection(ComboBox comboBox, JournalLineRow row, string? typedText)
    {
        if (comboBox.SelectedItem is AccountPick selected)
        {
            row.Account = selected;
        }
        else
        {
            row.TryResolveSearchSelection(typedText, AccountsSource);
        }

        comboBox.ItemsSource = AccountsSource;

        if (row.Account is not null)
        {
            // Kind, posting account id and entity id are all compared because every customer pick
            // shares the receivable account id and every supplier pick shares the payable id. Only
            // EntityId tells them apart.
            comboBox.SelectedItem = AccountsSource.FirstOrDefault(a =>
                a.TargetKind == row.Account.TargetKind &&
                a.PostingAccountId == row.Account.PostingAccountId &&
                a.EntityId == row.Account.EntityId);

            // An account that is not in the list, for example one set on the row elsewhere, is
            // still selected as the row's own object.
            if (comboBox.SelectedItem is null)
            {
                comboBox.SelectedItem = row.Account;
            }

            var editableTextBox = GetComboBoxEditableTextBox(comboBox);
            if (editableTextBox is not null)
            {
                editableTextBox.TextChanged -= AccountEditorTextBox_TextChanged;
                editableTextBox.Text = row.Account.Display;
                editableTextBox.CaretIndex = editableTextBox.Text.Length;
                editableTextBox.TextChanged += AccountEditorTextBox_TextChanged;
            }
        }
        else
        {
            // With no account resolved, typed text is left in the editor so it can be corrected.
            // Only blank text is cleared.
            comboBox.SelectedItem = null;

            var editableTextBox = GetComboBoxEditableTextBox(comboBox);
            if (editableTextBox is not null && string.IsNullOrWhiteSpace(typedText))
            {
                editableTextBox.TextChanged -= AccountEditorTextBox_TextChanged;
                editableTextBox.Text = string.Empty;
                editableTextBox.TextChanged += AccountEditorTextBox_TextChanged;
            }
        }

        comboBox.IsDropDownOpen = false;

        try
        {
            LinesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch
        {
            
        }

        EnsureTrailingBlankLine();
        RecalculateTotals();
    }

    private static bool AccountMatchesText(AccountPick account, string text)
    {
        var normalized = (text ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return true;
        }

        return account.Display.Contains(normalized, StringComparison.OrdinalIgnoreCase) ||
               account.TargetCode.Contains(normalized, StringComparison.OrdinalIgnoreCase) ||
               account.TargetName.Contains(normalized, StringComparison.OrdinalIgnoreCase);
    }

    private void RecalculateTotals()
    {
        var debit = (LinesGrid.CurrentItem as JournalLineRow)?.GetSignedAmountOrNull() ?? 0m;
        var credit = GetJournalBalance();

        // Formats with two decimals in the current culture. For example, 1234.5 shows as
        // "1,234.50" under an English culture.
        TotalDebitTextBlock.Text = debit.ToString("N2", CultureInfo.CurrentCulture);
        TotalCreditTextBlock.Text = credit.ToString("N2", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Each check below shows a warning and returns, leaving the dialog open with its rows intact.
    /// The checks run in this order: lines present, at least two lines, both sides used, exact
    /// balance, an active period, and the date inside that period.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var validLines = GetValidatedLines().ToList();

            if (validLines.Count == 0)
            {
                MessageBox.Show(
                    "Enter at least one valid journal line.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // A single line can never balance against itself, so it is rejected before the debit
            // and credit checks.
            if (validLines.Count < 2)
            {
                MessageBox.Show(
                    "Enter at least two journal lines so the journal can balance.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Each side needs at least one line with a positive amount. For example, two
            // debit-only lines fail here even if other checks would pass.
            var hasDebit = validLines.Any(l => l.Debit > 0m);
            var hasCredit = validLines.Any(l => l.Credit > 0m);
            if (!hasDebit || !hasCredit)
            {
                MessageBox.Show(
                    "The journal must contain both debit and credit entries.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var totalDebit = validLines.Sum(l => l.Debit);
            var totalCredit = validLines.Sum(l => l.Credit);
            // Compared exactly as decimals, with no tolerance. For example, debits of 100 and 50
            // against a credit of 150 give 0 and pass, while a credit of 149.99 leaves 0.01 and
            // blocks saving.
            var difference = totalDebit - totalCredit;

            if (difference != 0m)
            {
                MessageBox.Show(
                    "Journal Balance must be zero before you can accept.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }


            // One scope per save, so the scoped repository and handler are disposed when the
            // method exits.
            using var scope = App.Services.CreateScope();

            var accountingRepository =
                scope.ServiceProvider.GetRequiredService<Application.Abstractions.Persistence.IAccountingRepository>();

            var currentPeriod = await accountingRepository.GetCurrentFinancialPeriodAsync(default);

            if (currentPeriod is null)
            {
                MessageBox.Show(
                    "No active financial period found. Posting cannot continue.",
                    "Financial Period Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return;
            }

            var entryDate = EntryDate.Date;

            // The range is inclusive and compares dates only. An entry on the period's end date
            // passes, and the day after is rejected.
            if (entryDate < currentPeriod.StartDate.Date ||
                entryDate > currentPeriod.EndDate.Date)
            {
                MessageBox.Show(
                    $"The selected journal date {entryDate:dd MMM yyyy} falls outside the current financial period.\n\n" +
                    $"Current Period: {currentPeriod.PeriodNumber}\n" +
                    $"Financial Year: {currentPeriod.FinancialYear}\n" +
                    $"Allowed Range: {currentPeriod.StartDate:dd MMM yyyy} to {currentPeriod.EndDate:dd MMM yyyy}",
                    "Financial Period Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            var handler = scope.ServiceProvider.GetRequiredService<AddJournalEntry>();

            // A new Guid identifies each saved entry. The header totals are the just-checked sums,
            // so they are always equal here.
            var journal = new JournalEntryDto(
                Guid.NewGuid(),
                JournalNumber ?? string.Empty,
                entryDate,
                EntryDescription,
                validLines.Select(l => new JournalEntryLineDto(
                    l.AccountId,
                    l.Debit,
                    l.Credit,
                    l.Description,
                    null,
                    null,
                    null)).ToList(),
                totalDebit,
                totalCredit);

            // The success message and close result are reached only if the handler completes. Any
            // exception, from this call or earlier, is shown in full in an error box and leaves
            // the dialog open.
            await handler.ExecuteAsync(journal, default);

            MessageBox.Show(
                $"Journal posted successfully.\n\n" +
                $"Period: {currentPeriod.PeriodNumber}\n" +
                $"Year: {currentPeriod.FinancialYear}",
                "Success",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Recording success here means the Closing handler leaves it untouched.
            DialogCloseHelper.MarkCloseResult(this, true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.ToString(),
                "Posting Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogCloseHelper.CloseCancelled(this);

    /// <summary>
    /// Appends rows until the count reaches the minimum. It does nothing when there are already
    /// enough rows.
    /// </summary>
    private void EnsureMinimumEditableRows(int minimumRows)
    {
        while (_lines.Count < minimumRows)
        {
            _lines.Add(new JournalLineRow());
        }
    }

    /// <summary>
    /// Adds at most one row per call and never removes blank rows above the last one. An empty grid
    /// gets a single row.
    /// </summary>
    private void EnsureTrailingBlankLine()
    {
        if (_lines.Count == 0)
        {
            EnsureMinimumEditableRows(1);
            return;
        }

        if (!_lines.Last().IsBlank)
        {
            _lines.Add(new JournalLineRow());
        }
    }

    /// <summary>
    /// Past the last column, it wraps to the first column of the next row. For example, with four
    /// columns, (2,3) moves to (3,0), and MoveToCell creates row 3 if it does not exist.
    /// </summary>
    private void MoveNextCell()
    {
        var (row, col) = GetCurrentPosition();

        if (col >= LinesGrid.Columns.Count - 1)
        {
            row++;
            col = 0;
        }
        else
        {
            col++;
        }

        MoveToCell(row, col);
    }

    /// <summary>
    /// Before the first column, it wraps to the last column of the previous row. At (0,0) nothing
    /// happens.
    /// </summary>
    private void MovePreviousCell()
    {
        var (row, col) = GetCurrentPosition();

        if (col <= 0)
        {
            if (row <= 0)
            {
                return;
            }

            row--;
            col = LinesGrid.Columns.Count - 1;
        }
        else
        {
            col--;
        }

        MoveToCell(row, col);
    }

    /// <summary>
    /// Only the top is clamped. Moving below the last row is allowed because MoveToCell adds rows
    /// up to the target.
    /// </summary>
    private void MoveVertical(int rowDelta)
    {
        var (rowIndex, colIndex) = GetCurrentPosition();
        var newRow = rowIndex + rowDelta;

        if (newRow < 0)
        {
            newRow = 0;
        }


        MoveToCell(newRow, colIndex);
    }

    /// <summary>
    /// When the current item is not one of the rows, or nothing is current, row 0 is used. The
    /// column is taken by display position, so (0,0) is the fallback.
    /// </summary>
    private (int rowIndex, int columnIndex) GetCurrentPosition()
    {
        var currentRow = LinesGrid.CurrentItem as JournalLineRow;
        var rowIndex = currentRow == null ? 0 : _lines.IndexOf(currentRow);
        var columnIndex = LinesGrid.CurrentCell.Column?.DisplayIndex ?? 0;

        if (rowIndex < 0)
        {
            rowIndex = 0;
        }

        if (columnIndex < 0)
        {
            columnIndex = 0;
        }

        return (rowIndex, columnIndex);
    }

    /// <summary>
    /// Clamps the column into range, grows the rows so the target exists, and sets selection,
    /// current cell and scroll position at once. The same steps are repeated at Background
    /// priority, after row containers are generated, before starting the edit and focusing the
    /// editor.
    /// </summary>
    private void MoveToCell(int rowIndex, int columnIndex)
    {
        if (columnIndex < 0)
        {
            columnIndex = 0;
        }

        if (columnIndex >= LinesGrid.Columns.Count)
        {
            columnIndex = LinesGrid.Columns.Count - 1;
        }

        if (rowIndex < 0)
        {
            rowIndex = 0;
        }

        // A target past the end creates rows up to it. For example, rowIndex 5 with three rows
        // adds three rows to reach six, then checks the trailing blank row.
        EnsureMinimumEditableRows(rowIndex + 1);
        EnsureTrailingBlankLine();

        var rowItem = _lines[rowIndex];
        var targetColumn =
            LinesGrid.Columns
                .OrderBy(c => c.DisplayIndex)
                .First(c => c.DisplayIndex == columnIndex);

        LinesGrid.SelectedItem = rowItem;
        LinesGrid.CurrentCell = new DataGridCellInfo(rowItem, targetColumn);
        LinesGrid.ScrollIntoView(rowItem, targetColumn);

        Dispatcher.BeginInvoke(new Action(() =>
        {
            LinesGrid.SelectedItem = rowItem;
            LinesGrid.CurrentCell = new DataGridCellInfo(rowItem, targetColumn);
            LinesGrid.ScrollIntoView(rowItem, targetColumn);
            LinesGrid.Focus();
            // BeginEdit switches the current cell to its editing template, so the combo box or
            // text box found below is the editor instance.
            LinesGrid.BeginEdit();

            if (LinesGrid.ItemContainerGenerator.ContainerFromItem(rowItem) is not DataGridRow row)
            {
                return;
            }

            var cell = GetCell(row, columnIndex);
            if (cell is null)
            {
                return;
            }

            cell.Focus();

            // The template column holds the account combo box. Other columns are edited through a
            // text box whose content is selected.
            if (targetColumn is DataGridTemplateColumn)
            {
                var comboBox = FindVisualChild<ComboBox>(cell);
                if (comboBox != null)
                {
                    PrepareAccountComboBox(comboBox, rowItem);
                }
            }
            else
            {
                var textBox = FindVisualChild<TextBox>(cell);
                if (textBox != null)
                {
                    textBox.Focus();
                    textBox.SelectAll();
                }
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The cell container may not be generated yet under row virtualisation. In that case a layout
    /// pass is forced on the row and its presenter, and the lookup is retried once. It returns null
    /// if the cell is still missing.
    /// </summary>
    private static DataGridCell? GetCell(DataGridRow row, int columnIndex)
    {
        var presenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(row);
        if (presenter == null)
        {
            return null;
        }

        if (presenter.ItemContainerGenerator.ContainerFromIndex(columnIndex) is DataGridCell cell)
        {
            return cell;
        }

        row.UpdateLayout();
        presenter.UpdateLayout();

        return presenter.ItemContainerGenerator.ContainerFromIndex(columnIndex) as DataGridCell;
    }

    /// <summary>
    /// ApplyTemplate ensures the template parts exist before the lookup. PART_EditableTextBox is
    /// the standard WPF template part for an editable ComboBox's text box. The method returns null
    /// when the template does not have one.
    /// </summary>
    private static TextBox? GetComboBoxEditableTextBox(ComboBox comboBox)
    {
        comboBox.ApplyTemplate();

        return comboBox.Template.FindName("PART_EditableTextBox", comboBox) as TextBox;
    }

    /// <summary>
    /// No configured value is passed, so the resolver works from the application's base directory
    /// alone.
    /// </summary>
    private static string ResolveConnectionString()
    {
        return Infrastructure.Configuration.RetailErpConnectionStringResolver.Resolve(
            configuredConnectionString: null,
            AppContext.BaseDirectory);
    }

    /// <summary>
    /// Clearing first keeps a repeated load from duplicating entries. One context and one opened
    /// connection serve every query. The load order fixes the list order: general-ledger accounts,
    /// then customers, then suppliers. The journal number is filled last.
    /// </summary>
    private async Task LoadAccountsAndJournalNumberAsync()
    {
        AccountsSource.Clear();

        var connectionString = ResolveConnectionString();

        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(connectionString)
            .Options;

        await using var db = new RetailErpDbContext(options);

        var conn = db.Database.GetDbConnection();
        // The raw ADO.NET commands below need an open connection, so it is opened here unless it
        // is already open.
        if (conn.State != System.Data.ConnectionState.Open)
        {
            await conn.OpenAsync();
        }

        await LoadGlAccountsAsync(conn);
        await LoadCustomersAsync(conn);
        await LoadSuppliersAsync(conn);

        JournalNumberTextBox.Text = await GetNextJournalNumberAsync(conn);
    }

    /// <summary>
    /// Reads every non-empty journal number starting with the prefix, ignoring case, and takes the
    /// highest parsed sequence plus one. For example, existing J000000007 and J000000041 give
    /// J000000042. With no matches, the result is J000000001.
    /// </summary>
    private async Task<string> GetNextJournalNumberAsync(
        System.Data.Common.DbConnection conn)
    {
        var existingNumbers = new List<string>();

        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"
SELECT JournalNumber
FROM JournalEntries
WHERE JournalNumber IS NOT NULL
  AND JournalNumber <> ''
  AND substr(JournalNumber, 1, 1) = @Prefix COLLATE NOCASE;";
            cmd.CommandType = System.Data.CommandType.Text;

            var prefixParam = cmd.CreateParameter();
            prefixParam.ParameterName = "@Prefix";
            prefixParam.Value = JournalPrefix;
            cmd.Parameters.Add(prefixParam);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                if (!reader.IsDBNull(0))
                {
                    existingNumbers.Add(reader.GetString(0));
                }
            }
        }

        var maxSequence = 0;
        foreach (var number in existingNumbers)
        {
            var sequence = ParseJournalSequence(number);
            if (sequence > maxSequence)
            {
                maxSequence = sequence;
            }
        }

        return JournalPrefix + (maxSequence + 1).ToString($"D{JournalDigits}", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Joins every digit found anywhere in the number. For example, "J000000041" gives 41, and
    /// "J12-3" gives 123. Blank input, numbers without digits, and digit runs too large for an int
    /// all give 0, so they never raise the maximum.
    /// </summary>
    private static int ParseJournalSequence(string journalNumber)
    {
        if (string.IsNullOrWhiteSpace(journalNumber))
        {
            return 0;
        }

        var digits = new string(journalNumber.Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
        {
            return 0;
        }

        return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;
    }

    /// <summary>
    /// Only active accounts that allow posting are offered, ordered by code. Each becomes a
    /// general-ledger pick with no entity id.
    /// </summary>
    private async Task LoadGlAccountsAsync(System.Data.Common.DbConnection conn)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT Id, Code, Name, IsActive
FROM Accounts
WHERE IsActive = 1
  AND AllowPosting = 1
ORDER BY Code ASC;";
        cmd.CommandType = System.Data.CommandType.Text;

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var accountId = reader.GetGuid(0);
            var accountCode = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            var accountName = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);

            var display = !reader.IsDBNull(3) && reader.GetBoolean(3)
                ? $"GL | {accountCode} - {accountName}"
                : $"GL | {accountCode} - {accountName} (INACTIVE)";

            AccountsSource.Add(new AccountPick(
                JournalTargetKind.GeneralLedger,
                accountId,
                accountCode,
                accountName,
                display,
                null));
        }
    }

    /// <summary>
    /// Every customer becomes a pick that posts to the receivable account and carries the customer
    /// id as EntityId. Customers are not filtered by their active flag; inactive ones are suffixed
    /// "(INACTIVE)". If the receivable account is not found, nothing is added.
    /// </summary>
    private async Task LoadCustomersAsync(System.Data.Common.DbConnection conn)
    {
        var arAccountId = await ResolveAccountIdByCodeAsync(conn, _accountsReceivableCode);
        if (arAccountId == Guid.Empty)
        {
            return;
        }

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT Id, CustomerCode, DisplayName, IsActive
FROM Customers
ORDER BY CustomerCode ASC;";
        cmd.CommandType = System.Data.CommandType.Text;

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var entityId = reader.GetGuid(0);
            var code = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            var name = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);

            var display = !reader.IsDBNull(3) && reader.GetBoolean(3)
                ? $"CUSTOMER | {code} - {name}"
                : $"CUSTOMER | {code} - {name} (INACTIVE)";

            AccountsSource.Add(new AccountPick(
                JournalTargetKind.Customer,
                arAccountId,
                code,
                name,
                display,
                entityId));
        }
    }

    /// <summary>
    /// Same as the customer load, against the payable account. The supplier id is stored as
    /// EntityId, and inactive suppliers are labelled rather than skipped.
    /// </summary>
    private async Task LoadSuppliersAsync(System.Data.Common.DbConnection conn)
    {
        var apAccountId = await ResolveAccountIdByCodeAsync(conn, _accountsPayableCode);
        if (apAccountId == Guid.Empty)
        {
            return;
        }

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT Id, SupplierCode, DisplayName, IsActive
FROM Suppliers
ORDER BY SupplierCode ASC;";
        cmd.CommandType = System.Data.CommandType.Text;

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var entityId = reader.GetGuid(0);
            var code = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            var name = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);

            var display = !reader.IsDBNull(3) && reader.GetBoolean(3)
                ? $"SUPPLIER | {code} - {name}"
                : $"SUPPLIER | {code} - {name} (INACTIVE)";

            AccountsSource.Add(new AccountPick(
                JournalTargetKind.Supplier,
                apAccountId,
                code,
                name,
                display,
                entityId));
        }
    }

    /// <summary>
    /// Returns the id of the first account with the given code. A missing row or a null value
    /// converts to an empty string, which fails to parse, so Guid.Empty is returned. Converting
    /// through a string accepts the id whether it is stored as text or as a Guid.
    /// </summary>
    private static async Task<Guid> ResolveAccountIdByCodeAsync(
        System.Data.Common.DbConnection conn,
        string accountCode)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT Id
FROM Accounts
WHERE Code = @Code
LIMIT 1;";
        cmd.CommandType = System.Data.CommandType.Text;

        var codeParam = cmd.CreateParameter();
        codeParam.ParameterName = "@Code";
        codeParam.Value = accountCode;
        cmd.Parameters.Add(codeParam);

        var value = await cmd.ExecuteScalarAsync();

        return Guid.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var g) ? g : Guid.Empty;
    }

    /// <summary>
    /// Starts with the element itself, so a TextBox origin matches itself. Only the visual tree is
    /// walked, not the logical tree.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T match)
            {
                return match;
            }

            child = System.Windows.Media.VisualTreeHelper.GetParent(child);
        }

        return null;
    }

    /// <summary>
    /// Depth-first search that returns the first match in child order, or null if none exists.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                return match;
            }

            var nested = FindVisualChild<T>(child);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Null, empty and whitespace-only input all become null. Anything else is trimmed.
    /// </summary>
    private static string? NormalizeText(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return null;
        }

        return s.Trim();
    }
}
