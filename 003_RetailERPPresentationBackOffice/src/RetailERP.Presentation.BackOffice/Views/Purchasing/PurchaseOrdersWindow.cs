/*
 * Lists up to 50 purchase orders and lets the user create one, print the selected one, or receive
 * goods against it or with no order at all. The same window runs in two modes chosen by
 * SelectionMode: normal mode opens the create, print and receive paths and reloads the list after
 * a dialog succeeds, while selection mode only hands the picked order's id and supplier code back
 * to whoever opened the window, through DialogResult and the two public properties. RefreshAsync
 * is the one loader, run on the first Loaded event and after successful dialogs. SelectionMode
 * must be set before the window loads, because ConfigureModeUi reads it on Loaded.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RetailERP.Application.Dtos;
using RetailERP.Application.UseCases.Purchasing;
using RetailERP.Presentation.BackOffice.Security;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing
{
    public partial class PurchaseOrdersWindow : Window
    {
        private readonly SearchPurchaseOrders _search;
        private readonly ReceivePurchaseOrder _receive;
        private readonly CreateGrv _createGrv;
        /// <summary>
        /// Only passed, together with _createPurchaseOrder, into CreatePurchaseOrderDialog when a
        /// new order is entered.
        /// </summary>
        private readonly RetailERP.Application.Abstractions.Persistence.IProductRepository _products;

        private readonly RetailERP.Application.UseCases.Accounting.GetSupplierAccountsPayableBalance _getApBalance;
        private readonly RetailERP.Application.UseCases.Accounting.PostSupplierPaymentJournalEntry _postPayment;
        private readonly RetailERP.Application.Abstractions.Persistence.IAccountingRepository _accounting;

        /// <summary>
        /// Used by printing to fetch the order header and items that the list rows do not carry.
        /// </summary>
        private readonly RetailERP.Application.Abstractions.Persistence.IPurchasingRepository _purchasing;

        /// <summary>
        /// One evaluator per window, shared by both permission checks below.
        /// </summary>
        private readonly RetailERP.Application.Security.PermissionEvaluator _permissionEvaluator = new RetailERP.Application.Security.PermissionEvaluator();

        private readonly RetailERP.Application.UseCases.Purchasing.CreatePurchaseOrder _createPurchaseOrder;
        /// <summary>
        /// Every dependency is required: a null argument throws before InitializeComponent, so no
        /// half-built window is ever shown.
        /// </summary>
        public PurchaseOrdersWindow(
            SearchPurchaseOrders search,
            ReceivePurchaseOrder receive,
            CreateGrv createGrv,
            RetailERP.Application.Abstractions.Persistence.IProductRepository products,
            RetailERP.Application.UseCases.Accounting.GetSupplierAccountsPayableBalance getApBalance,
            RetailERP.Application.UseCases.Accounting.PostSupplierPaymentJournalEntry postPayment,
            RetailERP.Application.Abstractions.Persistence.IAccountingRepository accounting,
            RetailERP.Application.Abstractions.Persistence.IPurchasingRepository purchasing,
            RetailERP.Application.UseCases.Purchasing.CreatePurchaseOrder createPurchaseOrder)
        {
            _search = search ?? throw new ArgumentNullException(nameof(search));
            _receive = receive ?? throw new ArgumentNullException(nameof(receive));
            _createGrv = createGrv ?? throw new ArgumentNullException(nameof(createGrv));
            _products = products ?? throw new ArgumentNullException(nameof(products));

            _getApBalance = getApBalance ?? throw new ArgumentNullException(nameof(getApBalance));
            _postPayment = postPayment ?? throw new ArgumentNullException(nameof(postPayment));
            _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));

            _purchasing = purchasing ?? throw new ArgumentNullException(nameof(purchasing));

            _createPurchaseOrder = createPurchaseOrder ?? throw new ArgumentNullException(nameof(createPurchaseOrder));


            // Controls such as StatusText exist only after InitializeComponent, so it must come
            // before the status text is set and before Loaded can fire.
            InitializeComponent();
            Loaded += PurchaseOrdersWindow_Loaded;

            // Default text only; ConfigureModeUi replaces it on Loaded, with the selection
            // instructions when SelectionMode is set.
            StatusText.Text =
                "Purchasing UI ready.\n" +
                "Select a PO, then Receive/GRV to receive INTO that PO.\n" +
                "OR clear selection and click Receive/GRV to GRV WITHOUT a PO.";
        }

        /// <summary>
        /// Set on the first Loaded and never reset, so every later reload comes from a button
        /// handler.
        /// </summary>
        private bool _hasLoadedOnce;


        /// <summary>
        /// Reads CurrentUserSession.Current on every call, so a permission change is seen at the
        /// next check rather than frozen at construction.
        /// </summary>
        private bool CanCreatePo()
        {
            return RetailERP.Presentation.BackOffice.Security.PurchasingPermissionHelper.CanEnterPurchaseOrder(
                _permissionEvaluator,
                RetailERP.Presentation.BackOffice.Security.CurrentUserSession.Current);
        }

        private bool CanReceiveGrv()
        {
            return RetailERP.Presentation.BackOffice.Security.PurchasingPermissionHelper.CanPostGrv(
                _permissionEvaluator,
                RetailERP.Presentation.BackOffice.Security.CurrentUserSession.Current);
        }

        /// <summary>
        /// ConfigureModeUi runs before the guard, so the mode-specific title, labels and buttons
        /// are reapplied on every Loaded, but the list is fetched only once.
        /// </summary>
        private async void PurchaseOrdersWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                ConfigureModeUi();
                // Prevent duplicate SELECT queries caused by Loaded being fired more than once.
                if (_hasLoadedOnce)
                    return;

                _hasLoadedOnce = true;

                // Resuming on the UI thread is required because the rest of the loading path
                // writes to controls.
                await RefreshAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Don't let an exception silently die in the event path.
                StatusText.Text = ex.ToString();
            }
        }

        /// <summary>
        /// In selection mode, Create and Print are disabled and Receive is relabelled as the select
        /// action. In normal mode, Create follows the user's permission, and Print is left to
        /// RefreshAsync and OrdersList_SelectionChanged.
        /// </summary>
        private void ConfigureModeUi()
        {
            if (SelectionMode)
            {
                Title = "Select Purchase Order";
                BtnReceive.Content = "Select Purchase Order";
                BtnCreatePo.IsEnabled = false;
                BtnPrint.IsEnabled = false;

                StatusText.Text =
                    "Select a Purchase Order from the list, then click 'Select Purchase Order'.\n" +
                    "This will return the selected PO to the GRV screen for import.";
                return;
            }

            Title = "Purchase Orders";
            BtnReceive.Content = "Receive / GRV";
            BtnCreatePo.IsEnabled = CanCreatePo();

            StatusText.Text =
                "Purchasing UI ready.\n" +
                "Select a PO, then Receive/GRV to receive INTO that PO.\n" +
                "OR clear selection and click Receive/GRV to GRV WITHOUT a PO.";
        }

        /// <summary>
        /// Refresh and Print are disabled while loading. Refresh is always re-enabled in finally,
        /// but Print is not, because the selection is cleared and Print only comes back through a
        /// new selection.
        /// </summary>
        private async Task RefreshAsync()
        {
            BtnRefresh.IsEnabled = false;
            BtnPrint.IsEnabled = false;

            try
            {
                StatusText.Text = SelectionMode
                    ? "Loading purchase orders for selection..."
                    : "Searching purchase orders...";

                // Always the first page with no filter: skip 0 and take 50, so at most 50 orders
                // are shown, with no way to cancel.
                var rows = await _search.ExecuteAsync(
                    searchText: null,
                    skip: 0,
                    take: 50,
                    ct: System.Threading.CancellationToken.None).ConfigureAwait(true);

                OrdersList.ItemsSource = rows;

                // Always clear the ListView's internal SelectedItem.
                OrdersList.SelectedItem = null;

                StatusText.Text = SelectionMode
                    ? $"Loaded {rows.Count} purchase order(s). Select one and click 'Select Purchase Order'."
                    : $"Loaded {rows.Count} purchase order(s). (Selection cleared)";
            }
            catch (Exception ex)
            {
                // On failure the list is emptied, so no stale row stays selectable, and the full
                // exception text is shown instead of the count.
                OrdersList.ItemsSource = null;
                OrdersList.SelectedItem = null;
                StatusText.Text = ex.ToString();
            }
            finally
            {
                BtnRefresh.IsEnabled = true;
            }
        }

        // ---------------------------
        // XAML Event Handlers (match names in XAML)
        // ---------------------------

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // RefreshAsync catches its own exceptions, so nothing escapes this async void handler.
            await RefreshAsync().ConfigureAwait(true);
        }

        private async void BtnCreatePo_Click(object sender, RoutedEventArgs e)
        {
            // Checked again at click time even though the button state already reflects
            // permission, because the session may have changed since the UI was configured.
            if (!CanCreatePo())
            {
                System.Windows.MessageBox.Show(
                    this,
                    "You do not have permission to create Purchase Orders.",
                    "Access Denied",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }
            try
            {
                BtnCreatePo.IsEnabled = false;
                StatusText.Text = "Opening Create Purchase Order...";

                var dlg = new CreatePurchaseOrderDialog(_products, _createPurchaseOrder)
                {
                    Owner = this
                };

                // ShowDialog blocks until the dialog closes; only an explicit true counts as
                // created, and false or null are treated as a cancel.
                var ok = dlg.ShowDialog() == true;

                if (ok)
                {
                    StatusText.Text = "Purchase Order created. Refreshing list...";
                    await RefreshAsync().ConfigureAwait(true);
                }
                else
                {
                    StatusText.Text = "Purchase Order creation cancelled.";
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.ToString();
            }
            finally
            {
                // Recomputed rather than simply set to true, so the button stays disabled in
                // selection mode or if permission has been lost.
                BtnCreatePo.IsEnabled = !SelectionMode && CanCreatePo();
            }
        }

        private async void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            // Yields null both when nothing is selected and when the item is not a
            // PurchaseOrderListItemDto.
            var selected = OrdersList.SelectedItem as PurchaseOrderListItemDto;
            if (selected == null)
            {
                MessageBox.Show(this, "Select a Purchase Order to print.", "Print",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                BtnPrint.IsEnabled = false;
                StatusText.Text = "Loading PO details for print...";

                // Pull header + items for the print.
                var details = await _purchasing.GetPurchaseOrderDetailsAsync(
                    selected.Id,
                    System.Threading.CancellationToken.None).ConfigureAwait(true);

                // The finally block still runs on this early return, so Print is re-enabled for
                // the current selection.
                if (details == null)
                {
                    MessageBox.Show(this, "Purchase Order details could not be loaded.", "Print",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Both the list row and the loaded details are passed, so the printout can use
                // fields from either.
                PurchaseOrderPrinter.PrintDirect(selected, details);
                StatusText.Text = "Sent to printer.";
            }
            catch (Exception ex)
            {
                // Unlike the other handlers, only the message is shown, both in the status bar and
                // in a dialog.
                StatusText.Text = "Print failed: " + ex.Message;
                MessageBox.Show(this, ex.Message, "Print Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Re-derived from the current selection, the same rule OrdersList_SelectionChanged
                // uses.
                BtnPrint.IsEnabled = (OrdersList.SelectedItem != null) && !SelectionMode;
            }
        }

        private void OrdersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Disable Print if nothing is selected (or in selection mode)
            BtnPrint.IsEnabled = (OrdersList.SelectedItem != null) && !SelectionMode;
        }

        private async void BtnReceive_Click(object sender, RoutedEventArgs e)
        {
            // Permission is required only in normal mode; in selection mode the click just returns
            // an id and posts nothing.
            if (!SelectionMode && !CanReceiveGrv())
            {
                System.Windows.MessageBox.Show(
                    this,
                    "You do not have permission to perform GRV.",
                    "Access Denied",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            try
            {
                BtnReceive.IsEnabled = false;

                // If user selected a PO in the list, pass it to the receive dialog (receive INTO that PO).
                // If not, do a standalone GRV (no PO).
                dynamic selected = OrdersList.SelectedItem;

                Guid? selectedPoId = null;
                string selectedSupplierCode = null;
                string selectedStatus = null;

                if (selected != null)
                {
                    selectedPoId = (Guid?)selected.Id;
                    selectedSupplierCode = (string)selected.SupplierCode;
                    selectedStatus = (string)selected.Status;
                }

                // Block receiving on cancelled PO
                if (selectedPoId != null && string.Equals(selectedStatus, "Cancelled", StringComparison.OrdinalIgnoreCase))
                {
                    System.Windows.MessageBox.Show(
                        this,
                        "This Purchase Order is cancelled. You cannot receive into a cancelled PO.",
                        SelectionMode ? "Selection Blocked" : "Receive Blocked",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (SelectionMode)
                {
                    // Guid.Empty is treated the same as having no selection.
                    if (selectedPoId == null || selectedPoId == Guid.Empty)
                    {
                        System.Windows.MessageBox.Show(
                            this,
                            "Select a Purchase Order first.",
                            "Select Purchase Order",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                        return;
                    }

                    // Both values are set before DialogResult, so the caller can read them once
                    // ShowDialog returns true. Setting DialogResult requires the window to have
                    // been opened with ShowDialog; otherwise WPF throws, and the catch reports it.
                    SelectedPurchaseOrderId = selectedPoId;
                    SelectedSupplierCode = selectedSupplierCode;

                    DialogResult = true;
                    Close();
                    return;
                }

                ReceivePurchaseOrderDialog dlg;

                // Both branches build the dialog through the App factory; only the branch with an
                // order pre-fills its id and supplier code, while the other receives with no
                // order.
                if (selectedPoId != null && selectedPoId != Guid.Empty)
                {
                    StatusText.Text = $"Opening GRV for selected PO: {selectedPoId}";
                    dlg = App.ReceiveGrvDialogFactory(this);
                    dlg.SetExistingPurchaseOrder(selectedPoId.Value, selectedSupplierCode);
                }
                else
                {
                    StatusText.Text = "Opening GRV (NO PO selected — standalone GRV)...";
                    dlg = App.ReceiveGrvDialogFactory(this);
                }

                // As with creation, only true counts as success; any other result leaves the list
                // unchanged and reports a cancel.
                var ok = dlg.ShowDialog() == true;

                if (ok)
                {
                    StatusText.Text = "Receive completed. Refreshing list...";
                    await RefreshAsync().ConfigureAwait(true);
                }
                else
                {
                    StatusText.Text = "Receive cancelled.";
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = ex.ToString();
            }
            finally
            {
                // Runs on every path, including the blocked, cancelled and selection-mode returns
                // above.
                BtnReceive.IsEnabled = true;
            }
        }

        /// <summary>
        /// Set by the opener before the window is shown, and read on Loaded and on each click.
        /// </summary>
        public bool SelectionMode { get; set; }
        /// <summary>
        /// Stays null unless a non-empty, non-cancelled order is confirmed in selection mode.
        /// </summary>
        public Guid? SelectedPurchaseOrderId { get; private set; }
        public string SelectedSupplierCode { get; private set; }
    }
}
