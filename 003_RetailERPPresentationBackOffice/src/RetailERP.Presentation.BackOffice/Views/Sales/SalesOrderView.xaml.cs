/*
 * Code-behind for a WPF sales-order entry screen. On its first Loaded event it checks that the
 * user holds at least one sales permission, wires handlers on the header text boxes and the line
 * grid, and seeds twelve blank lines. It then fills the rep from the current session and, without
 * blocking, loads company VAT settings before calling the order-number assignment. Line entry runs
 * through grid events and CommitAndNavigateAsync: an item code must resolve to a product before
 * any other column of that line can be edited or left forward, and a changed code wipes the line.
 * Product search opens from F3 or a right-click, and the running total and a trailing blank line
 * are refreshed after every cell edit.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using RetailERP.Presentation.BackOffice.Help;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.Sales
{
    public partial class SalesOrderView : UserControl
    {
        /// <summary>
        /// Bound as the grid's ItemsSource, so adding a row here shows it in the grid at once;
        /// totals, the trailing-blank-row check and EnsureRowExists all work on this collection.
        /// </summary>
        protected readonly ObservableCollection<SalesOrderLineRow> _rows = new();
        /// <summary>
        /// Receives the company VAT snapshot, or a not-registered, zero-rate snapshot when loading
        /// fails.
        /// </summary>
        private readonly SalesDocumentVatState _vatState = new();

        /// <summary>
        /// WPF raises Loaded again each time the control is re-added to the visual tree, and
        /// without this flag every handler below would be subscribed a second time.
        /// </summary>
        private bool _wired;
        private bool _docNumberBusy;
        /// <summary>
        /// Set while CommitAndNavigateAsync runs, so a navigation key pressed during an awaited
        /// product lookup is dropped rather than starting a second, overlapping commit and move.
        /// </summary>
        private bool _gridNavigationBusy;
        private bool _itemResolutionDialogOpen;
        private bool _lastSaveSucceeded;
        /// <summary>
        /// Mirrors the loaded snapshot's IsRegistered and chooses between the VAT and non-VAT grid
        /// layouts.
        /// </summary>
        private bool _isVatRegistered;
        protected Guid _lastAcceptedOrderId = Guid.Empty;
        private string _docNote = string.Empty;
        private bool _isSaving;

        public SalesOrderView()
        {
            InitializeComponent();
            HelpContextHelper.Attach(this, "sales-order");
            Loaded += SalesOrderView_Loaded;
        }

        /// <summary>
        /// Runs the one-time setup: permission gate, handler wiring, default values, row seeding,
        /// then the asynchronous start-up work and the initial focus.
        /// </summary>
        private void SalesOrderView_Loaded(object sender, RoutedEventArgs e)
        {
            if (_wired)
                return;

            _wired = true;

            // Holding any one of these five keys is enough to open the screen; if none passes, a
            // warning has already been shown by EnsureAnyPermission.
            if (!EnsureAnyPermission(
                    "Sales Order",
                    "You do not have permission to access Sales Order.",
                    "sales.enter_order",
                    "sales.amend_order",
                    "sales.cancel_order",
                    "sales.approve_order",
                    "sales.list_orders"))
            {
                // The close is queued on the Dispatcher instead of run inline, so it executes
                // after this Loaded handler has returned.
                Dispatcher.InvokeAsync(CloseOrAbortSalesOrder);
                return;
            }

            // The date is defaulted only when the field is still blank; ToShortDateString formats
            // it in the current culture.
            if (string.IsNullOrWhiteSpace(txtDate.Text))
                txtDate.Text = DateTime.Now.ToShortDateString();

            txtAccount.KeyDown += TxtAccount_KeyDown;
            txtAccount.PreviewKeyDown += TxtAccount_PreviewKeyDown;
            txtAccount.PreviewMouseRightButtonUp += TxtAccount_PreviewMouseRightButtonUp;

            txtDocumentNumber.PreviewKeyDown += TxtDocumentNumber_PreviewKeyDown;
            txtDocumentNumber.PreviewMouseRightButtonUp += TxtDocumentNumber_PreviewMouseRightButtonUp;

            txtOrderNumber.PreviewKeyDown += TxtOrderNumber_PreviewKeyDown;
            txtOrderNumber.PreviewMouseRightButtonUp += TxtOrderNumber_PreviewMouseRightButtonUp;

            txtRepCode.KeyDown += TxtRepCode_KeyDown;
            txtRepCode.LostFocus += TxtRepCode_LostFocus;

            if (chkDelivery is not null)
            {
                chkDelivery.Checked += ChkDelivery_Checked;
                chkDelivery.Unchecked += ChkDelivery_Unchecked;
            }

            if (txtRepName is not null)
            {
                // The rep name is filled by lookup from the rep code, so the user cannot type into
                // it.
                txtRepName.IsReadOnly = true;
                txtRepName.Text = string.Empty;
            }

            if (txtDeliveryAddress is not null)
            {
                // The delivery address stays hidden until the delivery box is checked.
                txtDeliveryAddress.Visibility = Visibility.Collapsed;
                txtDeliveryAddress.Text = string.Empty;
            }

            WireRightSideButtons();
            WireGrid();

            TransactionFormNavigationHelper.WireEnterMovesNext(
                txtDocumentNumber,
                txtOrderNumber,
                txtDate,
                txtCustomerRef,
                txtRepCode,
                txtTerms,
                txtMemo,
                txtDebtorDiscount);

            // Rows are seeded before the asynchronous start-up so that the VAT step's
            // recalculation loop finds them in place.
            SeedInitialRows();
            ApplyCurrentUserRepIfEmpty();

            // Started without awaiting; InitializeSalesOrderAsync catches its own exceptions and
            // shows them in a message box.
            _ = InitializeSalesOrderAsync();

            // Focus is queued so it is applied after the control has finished loading and
            // rendering.
            _ = txtAccount.Dispatcher.InvokeAsync(() => txtAccount.Focus());
        }

        /// <summary>
        /// VAT settings load before the order number. VAT lookup failures are absorbed inside
        /// LoadCompanyVatSettingsAsync, so this catch sees errors from the grid layout step or from
        /// number assignment.
        /// </summary>
        private async Task InitializeSalesOrderAsync()
        {
            try
            {
                await LoadCompanyVatSettingsAsync().ConfigureAwait(true);
                await EnsureSalesOrderNumberAssignedAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    MessageBox.Show(ex.Message, "Sales Order Initialization", MessageBoxButton.OK, MessageBoxImage.Warning);
                });
            }
        }

        private async Task LoadCompanyVatSettingsAsync()
        {
            try
            {
                // ConfigureAwait(false) can resume off the UI thread, which is why the grid work
                // below goes through Dispatcher.InvokeAsync.
                var snapshot = await CompanyVatLoader.RefreshAsync().ConfigureAwait(false);
                _vatState.Apply(snapshot);
                _isVatRegistered = snapshot.IsRegistered;
            }
            catch
            {
                // Fallback when the VAT lookup throws: the company is treated as not registered,
                // with a zero rate.
                _vatState.Apply(new CompanyVatSnapshot(false, 0m));
                _isVatRegistered = false;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                // After the layout switch, every existing row is recalculated so its amounts match
                // the VAT mode just applied.
                TransactionGridVatLayout.ApplySalesLayout(grdLines, _isVatRegistered);

                foreach (var row in _rows)
                    row.Recalculate();
            });
        }

        /// <summary>
        /// Handles the Enter key so it does not reach other handlers, then looks up the rep.
        /// </summary>
        private async void TxtRepCode_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            e.Handled = true;
            await ResolveUserFromRepCodeAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Also resolves on focus loss, so tabbing or clicking away fills the rep name just as
        /// Enter does.
        /// </summary>
        private async void TxtRepCode_LostFocus(object sender, RoutedEventArgs e)
        {
            await ResolveUserFromRepCodeAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Looks up an active AppUsers row whose login name, display name or Id equals the code,
        /// ignoring case. A blank code clears the name, no match shows "USER NOT FOUND", and any
        /// exception shows "ERROR".
        /// </summary>
        private async Task ResolveUserFromRepCodeAsync()
        {
            try
            {
                var code = (txtRepCode.Text ?? "").Trim();

                if (string.IsNullOrWhiteSpace(code))
                {
                    txtRepName.Text = string.Empty;
                    return;
                }

                var cs = ResolveConnectionString();

                await using var conn = new SqliteConnection(cs);
                await conn.OpenAsync().ConfigureAwait(true);

                // If several users match, ORDER BY with LIMIT 1 picks the first by display name,
                // then by login name.
                const string sql = @"
SELECT
    DisplayName,
    LoginName
FROM AppUsers
WHERE IsActive = 1
  AND
  (
      LoginName = @code COLLATE NOCASE
      OR DisplayName = @code COLLATE NOCASE
      OR Id = @code COLLATE NOCASE
  )
ORDER BY DisplayName, LoginName
LIMIT 1;";

                await using var cmd = new SqliteCommand(sql, conn);
                // The code is passed as a parameter, never spliced into the SQL text.
                cmd.Parameters.AddWithValue("@code", code);

                await using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(true);

                if (!await reader.ReadAsync().ConfigureAwait(true))
                {
                    txtRepName.Text = "USER NOT FOUND";
                    return;
                }

                var displayName = reader["DisplayName"]?.ToString()?.Trim() ?? string.Empty;
                var loginName = reader["LoginName"]?.ToString()?.Trim() ?? string.Empty;

                // The display name is preferred; the login name is used when the display name is
                // blank.
                txtRepName.Text = !string.IsNullOrWhiteSpace(displayName)
                    ? displayName
                    : loginName;
            }
            catch
            {
                txtRepName.Text = "ERROR";
            }
        }

        private void ChkDelivery_Checked(object sender, RoutedEventArgs e)
        {
            if (txtDeliveryAddress is not null)
                txtDeliveryAddress.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hiding the address also clears it, so text the user can no longer see is not kept.
        /// </summary>
        private void ChkDelivery_Unchecked(object sender, RoutedEventArgs e)
        {
            if (txtDeliveryAddress is not null)
            {
                txtDeliveryAddress.Visibility = Visibility.Collapsed;
                txtDeliveryAddress.Text = string.Empty;
            }
        }

        /// <summary>
        /// Returns the session user, or null if reading the session throws.
        /// </summary>
        private static Application.Security.UserContext? ResolveCurrentUserContext()
        {
            try
            {
                return BackOffice.Security.CurrentUserSession.Current;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Denies by default: a blank key, no PermissionEvaluator registered in App.Services, or
        /// any exception all return false.
        /// </summary>
        private static bool CanAccessPermission(string permissionKey)
        {
            if (string.IsNullOrWhiteSpace(permissionKey))
                return false;

            try
            {
                if (App.Services.GetService(typeof(Application.Security.PermissionEvaluator)) is not Application.Security.PermissionEvaluator permissionEvaluator)
                    return false;

                var currentUser = ResolveCurrentUserContext();
                return permissionEvaluator.Can(currentUser, permissionKey);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true at the first key that passes; a null or empty array returns false.
        /// </summary>
        private static bool HasAnyPermission(params string[] permissionKeys)
        {
            if (permissionKeys is null)
                return false;

            foreach (var permissionKey in permissionKeys)
            {
                if (CanAccessPermission(permissionKey))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Falls back to the main window as the message owner when this control is not hosted in a
        /// window.
        /// </summary>
        private bool EnsurePermission(string title, string denialMessage, string permissionKey)
        {
            if (CanAccessPermission(permissionKey))
                return true;

            MessageBox.Show(
                Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow,
                denialMessage,
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return false;
        }

        /// <summary>
        /// Same gate as EnsurePermission, but succeeds if any one of the keys passes.
        /// </summary>
        private bool EnsureAnyPermission(string title, string denialMessage, params string[] permissionKeys)
        {
            if (HasAnyPermission(permissionKeys))
                return true;

            MessageBox.Show(
                Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow,
                denialMessage,
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return false;
        }

        /// <summary>
        /// Runs the action inline when already on the UI thread and queues it on the Dispatcher
        /// otherwise.
        /// </summary>
        private Task RunOnUiAsync(Action action)
        {
            if (Dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }

            return Dispatcher.InvokeAsync(action).Task;
        }

        private Task<T> RunOnUiAsync<T>(Func<T> action)
        {
            if (Dispatcher.CheckAccess())
            {
                // On the UI thread, an exception thrown by action surfaces straight from this call
                // rather than inside the returned task.
                return Task.FromResult(action());
            }

            return Dispatcher.InvokeAsync(action).Task;
        }

        /// <summary>
        /// Fills the rep only when the rep code is blank. It tries several candidate property names
        /// on the session user for the code and for the name, and the name falls back to the code
        /// just set.
        /// </summary>
        private void ApplyCurrentUserRepIfEmpty()
        {
            if (!string.IsNullOrWhiteSpace(txtRepCode.Text))
                return;

            var user = BackOffice.Security.CurrentUserSession.Current;

            txtRepCode.Text = FirstNonEmpty(
                GetStringByName(user, "LoginName"),
                GetStringByName(user, "UserName"),
                GetStringByName(user, "Username"),
                GetStringByName(user, "Code"));

            txtRepName.Text = FirstNonEmpty(
                GetStringByName(user, "DisplayName"),
                GetStringByName(user, "Name"),
                GetStringByName(user, "FullName"),
                txtRepCode.Text);
        }

        /// <summary>
        /// Cell-level extended selection lets single cells be targeted. Navigation keys are routed
        /// to CommitAndNavigateAsync, and other keys reach TryHandleGrdLinesSpecialKey first.
        /// </summary>
        private void WireGrid()
        {
            grdLines.SelectionUnit = DataGridSelectionUnit.Cell;
            grdLines.SelectionMode = DataGridSelectionMode.Extended;
            grdLines.ItemsSource = _rows;

            TransactionGridSpreadsheetNavigation.Attach(
                grdLines,
                CommitAndNavigateAsync,
                TryHandleGrdLinesSpecialKey);

            grdLines.PreviewMouseRightButtonUp += GrdLines_PreviewMouseRightButtonUp;
            grdLines.CellEditEnding += GrdLines_CellEditEnding;
            grdLines.BeginningEdit += GrdLines_BeginningEdit;
            grdLines.PreparingCellForEdit += GrdLines_PreparingCellForEdit;
            TransactionGridEditHelper.AttachAutoFit(grdLines, flexibleColumnIndex: 1);
        }

        private void GrdLines_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
        {
            // Editors open with text upper-cased.
            TransactionGridEditHelper.PrepareCellEditor(e, uppercaseText: true);
        }

        /// <summary>
        /// Seeds twelve blank lines only when the grid is empty; the totals call shows 0.00 from
        /// the start.
        /// </summary>
        private void SeedInitialRows()
        {
            if (_rows.Count > 0)
                return;

            for (var i = 0; i < 12; i++)
                _rows.Add(CreateLineRow());

            UpdateGridTotals();
        }

        /// <summary>
        /// Editing the item column is always allowed, and so is editing any column of a line that
        /// already has a product. For other columns on an unresolved line, the edit is cancelled: a
        /// blank item code gives a warning, while a typed code is resolved and, on success, the
        /// same cell reopens for editing.
        /// </summary>
        private void GrdLines_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            // Makes sure the collection reaches the edited row's index before the row is used.
            EnsureRowExists(e.Row.GetIndex());

            if (e.Row.Item is not SalesOrderLineRow row)
                return;

            var editedColumnIndex = TransactionGridVatLayout.GetColumnIndex(grdLines, e.Column);
            if (editedColumnIndex <= 0)
                return;

            if (row.ProductId != Guid.Empty)
                return;

            if (string.IsNullOrWhiteSpace(row.ItemNumber))
            {
                e.Cancel = true;

                // The warning and the refocus are queued so they run after this event has finished
                // cancelling the edit.
                _ = Dispatcher.InvokeAsync(() =>
                {
                    MessageBox.Show(
                        "Enter a valid item number first before continuing with the line.",
                        "Sales Order Line Validation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    MoveFocusBackToItemCell(row);
                });

                return;
            }

            e.Cancel = true;

            _ = Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    var resolved = await ResolveProductForRowAsync(row, row.ItemNumber, moveToQuantityOnSuccess: false)
                        .ConfigureAwait(true);

                    if (!resolved)
                    {
                        MoveFocusBackToItemCell(row);
                        return;
                    }

                    // Re-enters the cell the user first tried to edit, now that the line has a
                    // product.
                    MoveToCell(e.Row.GetIndex(), editedColumnIndex);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        ex.Message,
                        "Sales Order Line Validation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    MoveFocusBackToItemCell(row);
                }
            });
        }

        /// <summary>
        /// After each edit the item and second columns are upper-cased, a changed item code wipes
        /// the line, the line and the grid total are recalculated, and a new blank row is appended
        /// when the last row has data.
        /// </summary>
        private void GrdLines_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.Row.Item is not SalesOrderLineRow row)
                return;

            if (e.EditingElement is TextBox tb)
            {
                var text = (tb.Text ?? string.Empty).Trim();
                if (e.Column.DisplayIndex == 0 || e.Column.DisplayIndex == 1)
                    tb.Text = text.ToUpperInvariant();
            }

            // Only a committed edit of the item column is checked. If the normalized new code
            // differs from the stored one, the product, group, prices, quantity and discount are
            // cleared, and a blank code clears the item number too. For example, replacing a
            // resolved code with a different one leaves ProductId empty and quantity 0, so the
            // line must be resolved again before moving on.
            if (e.Column.DisplayIndex == 0 && e.EditAction == DataGridEditAction.Commit)
            {
                var itemText = (e.EditingElement as TextBox)?.Text ?? row.ItemNumber;
                var normalizedItem = InvoiceProductResolutionService.NormalizeProductCode(itemText);
                if (!string.Equals(normalizedItem, InvoiceProductResolutionService.NormalizeProductCode(row.ItemNumber), StringComparison.Ordinal))
                    ResetRowForUnresolvedProduct(row, normalizedItem, string.IsNullOrWhiteSpace(normalizedItem));
            }

            row.Recalculate();
            UpdateGridTotals();

            // Keeps one trailing blank line: as soon as the last row gets any data, another empty
            // row is added.
            if (IsLastRowMeaningful())
                _rows.Add(CreateLineRow());
        }

        /// <summary>
        /// Only F3 is handled here. On the item column it opens product search; elsewhere it jumps
        /// to the document note. A true return marks the key as consumed.
        /// </summary>
        private bool TryHandleGrdLinesSpecialKey(KeyEventArgs e)
        {
            if (e.Key != Key.F3)
                return false;

            e.Handled = true;

            if (grdLines.CurrentCell.Column?.DisplayIndex == 0)
            {
                _ = Dispatcher.InvokeAsync(async () => await OpenProductSearchForCurrentRowAsync().ConfigureAwait(true));
            }
            else
            {
                txtDocNote.Focus();
                txtDocNote.SelectAll();
            }

            return true;
        }

        /// <summary>
        /// A right-click on any line cell makes that cell current and selected, opens product
        /// search for its row, then returns to the clicked cell. Any exception is swallowed.
        /// </summary>
        private void GrdLines_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var cell = FindVisualParent<DataGridCell>(e.OriginalSource as DependencyObject);
                if (cell == null)
                    return;

                var row = FindVisualParent<DataGridRow>(cell);

                var lineRow = row?.Item as SalesOrderLineRow;
                if (lineRow == null)
                    return;

                var column = cell.Column;
                if (column == null)
                    return;

                // Safe to dereference, because lineRow was read from row and checked for null
                // above.
                var rowIndex = row!.GetIndex();
                var columnIndex = column.DisplayIndex;

                grdLines.CurrentCell = new DataGridCellInfo(lineRow, column);
                grdLines.SelectedCells.Clear();
                grdLines.SelectedCells.Add(grdLines.CurrentCell);

                e.Handled = true;

                _ = Dispatcher.InvokeAsync(async () =>
                {
                    await OpenProductSearchForRowAsync(lineRow).ConfigureAwait(true);
                    MoveToCell(rowIndex, Math.Max(0, columnIndex));
                });
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Commits the open cell edit and then the row edit, reads the current position and
        /// validates before moving. Moving Forward or Down from the item column needs a code that
        /// resolves; from any later column the line must already have a product. Other directions
        /// skip these checks.
        /// </summary>
        private async Task CommitAndNavigateAsync(GridNavDirection direction)
        {
            if (_gridNavigationBusy)
                return;

            _gridNavigationBusy = true;

            try
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    grdLines.CommitEdit(DataGridEditingUnit.Cell, true);
                    grdLines.CommitEdit(DataGridEditingUnit.Row, true);
                });

                var currentColumnIndex = await Dispatcher.InvokeAsync(() =>
                    grdLines.Columns.IndexOf(grdLines.CurrentCell.Column));
                var currentRowIndex = await Dispatcher.InvokeAsync(() =>
                    grdLines.Items.IndexOf(grdLines.CurrentItem));

                // With no current cell, IndexOf returns -1, which is treated as row 0, column 0.
                if (currentRowIndex < 0) currentRowIndex = 0;
                if (currentColumnIndex < 0) currentColumnIndex = 0;

                if ((direction == GridNavDirection.Forward || direction == GridNavDirection.Down)
                    && currentRowIndex >= 0
                    && currentRowIndex < _rows.Count)
                {
                    var currentRow = _rows[currentRowIndex];

                    if (currentColumnIndex == 0)
                    {
                        var currentItemCode = InvoiceProductResolutionService.NormalizeProductCode(currentRow.ItemNumber);

                        if (string.IsNullOrWhiteSpace(currentItemCode))
                        {
                            MoveFocusBackToItemCell(currentRow);
                            return;
                        }

                        var resolved = await ResolveProductForRowAsync(currentRow, currentItemCode, moveToQuantityOnSuccess: false)
                            .ConfigureAwait(true);

                        if (!resolved)
                        {
                            MoveFocusBackToItemCell(currentRow);
                            return;
                        }
                    }
                    else if (currentColumnIndex > 0 && currentRow.ProductId == Guid.Empty)
                    {
                        MessageBox.Show(
                            "This line cannot continue until a valid item number has been selected.",
                            "Sales Order Line Validation",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        MoveFocusBackToItemCell(currentRow);
                        return;
                    }
                }

                // EnsureRowExists is passed in so the computed target can lie past the last row
                // and the grid grows to reach it.
                var (targetRowIndex, targetColumnIndex) = TransactionGridNavigationHelper.CalculateNextPosition(
                    grdLines,
                    currentRowIndex,
                    currentColumnIndex,
                    direction,
                    EnsureRowExists);

                MoveToCell(targetRowIndex, targetColumnIndex);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Sales Order Grid",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                // Cleared in finally so a failed lookup or an early return never leaves navigation
                // locked.
                _gridNavigationBusy = false;
            }
        }

        private Task CommitAndMoveNextCellAsync()
        {
            return CommitAndNavigateAsync(GridNavDirection.Forward);
        }

        /// <summary>
        /// Adds rows until the index exists; for example, with 12 rows and index 14, rows 12, 13
        /// and 14 are added, giving 15.
        /// </summary>
        private void EnsureRowExists(int rowIndex)
        {
            while (_rows.Count <= rowIndex)
                _rows.Add(CreateLineRow());
        }

        /// <summary>
        /// The last row counts as used when it has an item number or group, or a non-zero quantity,
        /// either price, or a discount.
        /// </summary>
        private bool IsLastRowMeaningful()
        {
            if (_rows.Count == 0)
                return false;

            var row = _rows[^1];

            return !string.IsNullOrWhiteSpace(row.ItemNumber)
                   || !string.IsNullOrWhiteSpace(row.Gr)
                   || row.Quantity != 0m
                   || row.PriceIncl != 0m
                   || row.PriceIncl2 != 0m
                   || row.Discount != 0m;
        }

        private void MoveToCell(int rowIndex, int columnIndex)
        {
            TransactionGridNavigationHelper.MoveToCellAndBeginEdit(grdLines, rowIndex, columnIndex);
        }

        /// <summary>
        /// Marshals itself to the UI thread synchronously, then sums TotalIncl over all rows and
        /// shows two decimals in invariant format; for example 12.5 + 3.456 displays as "15.96".
        /// </summary>
        protected void UpdateGridTotals()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(UpdateGridTotals);
                return;
            }

            var total = _rows.Sum(r => r.TotalIncl);
            txtGridTotal.Text = total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Clears the product and every amount on the line, keeping the normalized code unless
        /// clearItemNumber is set, then refreshes the line and the grid total; it marshals to the
        /// UI thread if needed.
        /// </summary>
        private void ResetRowForUnresolvedProduct(SalesOrderLineRow row, string itemCode, bool clearItemNumber)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ResetRowForUnresolvedProduct(row, itemCode, clearItemNumber));
                return;
            }

            row.ProductId = Guid.Empty;
            row.ItemNumber = clearItemNumber
                ? string.Empty
                : InvoiceProductResolutionService.NormalizeProductCode(itemCode);
            row.Gr = string.Empty;
            row.PriceIncl = 0m;
            row.PriceIncl2 = 0m;
            row.Quantity = 0m;
            row.Discount = 0m;
            row.Recalculate();
            UpdateGridTotals();
        }

        /// <summary>
        /// Uses the current row; if there is none, it searches for the first row, creating that row
        /// when the grid is empty.
        /// </summary>
        private async Task OpenProductSearchForCurrentRowAsync()
        {
            if (grdLines.CurrentItem is SalesOrderLineRow currentRow)
            {
                await OpenProductSearchForRowAsync(currentRow).ConfigureAwait(true);
                return;
            }

            if (_rows.Count == 0)
                _rows.Add(CreateLineRow());

            await OpenProductSearchForRowAsync(_rows[0]).ConfigureAwait(true);
        }

        /// <summary>
        /// Shows the search dialog modally on the UI thread and reads its SelectedSku through
        /// reflection, matching public or non-public properties and ignoring case. A cancel, a null
        /// SKU or an SKU with no product sends focus back to the item cell. Otherwise the product
        /// is applied to the row and focus moves to quantity, and any exception is shown in full.
        /// </summary>
        private async Task OpenProductSearchForRowAsync(SalesOrderLineRow row)
        {
            ProductLookupResult? selectedProduct;

            try
            {
                var selectedSku = await RunOnUiAsync(() =>
                {
                    var owner = Window.GetWindow(this);

                    var dlg = new ProductSearchDialog((row.ItemNumber ?? string.Empty).Trim())
                    {
                        Owner = owner,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner
                    };

                    if (dlg.ShowDialog() != true)
                        return null;

                    var type = dlg.GetType();

                    return type.GetProperty(
                               "SelectedSku",
                               BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase)
                               ?.GetValue(dlg) as string;
                }).ConfigureAwait(true);

                selectedProduct = selectedSku is null ? null : await FindProductAsync(selectedSku).ConfigureAwait(true);

                if (selectedProduct is null)
                {
                    MoveFocusBackToItemCell(row);
                    return;
                }

                await RunOnUiAsync(() =>
                {
                    ApplyProductToRow(row, selectedProduct);
                    MoveFocusToQuantityCell(row);
                }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.ToString(),
                    "Product Search Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks up the visual tree from child, itself included, and returns the first element of
        /// type T, or null when the root is reached without a match.
        /// </summary>
        private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T match)
                    return match;

                child = System.Windows.Media.VisualTreeHelper.GetParent(child);
            }

            return null;
        }
    }
}
