/*
 * A WPF window that moves stock, either from one product to another or out of inventory into an
 * expense general-ledger account, chosen by a mode combo box. The constructor checks a permission
 * first; if it is denied, the window closes as soon as it loads. Picking a product reads its
 * summed stock on hand, and for the FROM side its cost, into fields. UpdatePreview recomputes the
 * resulting stock from those cached fields and the quantity text on every change. Posting sends
 * either two stock movements (OUT, then IN) through AddStockMovement, or one request to
 * IssueStockToExpenseAccount. On success it adjusts the cached stock locally instead of reloading
 * it, and inserts a row at the top of a log kept for this session.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Inventory;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Inventory;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;
using RetailERP.Presentation.BackOffice.Views.Sales;

namespace RetailERP.Presentation.BackOffice.Views.Inventory;

public partial class ItemTransfersWindow : Window
{
    /// <summary>
    /// The four use-case and repository dependencies are injected, and the constructor rejects null
    /// for each; expense accounts are the one thing read through a DbContext built on the spot.
    /// </summary>
    private readonly IInventoryRepository _inventoryRepository;
    private readonly IProductRepository _productRepository;
    private readonly AddStockMovement _addStockMovement;
    private readonly IssueStockToExpenseAccount _issueStockToExpense;

    /// <summary>
    /// Bound to GridLog; each successful post is inserted at index 0, so the newest row appears
    /// first.
    /// </summary>
    private readonly ObservableCollection<TransferLogRow> _log = new();

    /// <summary>
    /// Never stored; CurrentMode derives it from the combo's selected item each time it is read.
    /// </summary>
    private enum TransferMode { ProductToProduct, IssueToExpense }

    /// <summary>
    /// Guid.Empty means no FROM product is chosen; both post methods refuse to run in that state.
    /// </summary>
    private Guid _fromProductId = Guid.Empty;
    private string _fromProductName = string.Empty;
    private decimal _fromStockOnHand;
    /// <summary>
    /// Taken from the product's CostExVat, or 0 when the product is not found. Only the
    /// expense-issue preview and confirmation estimate use it.
    /// </summary>
    private decimal _fromUnitCost;

    /// <summary>
    /// TO-side cache, used only in product-to-product mode; Guid.Empty again means no product is
    /// chosen.
    /// </summary>
    private Guid _toProductId = Guid.Empty;
    private string _toProductName = string.Empty;
    private decimal _toStockOnHand;

    public ItemTransfersWindow(
        IInventoryRepository inventoryRepository,
        IProductRepository productRepository,
        AddStockMovement addStockMovement,
        IssueStockToExpenseAccount issueStockToExpense)
    {
        _inventoryRepository = inventoryRepository ?? throw new ArgumentNullException(nameof(inventoryRepository));
        _productRepository = productRepository ?? throw new ArgumentNullException(nameof(productRepository));
        _addStockMovement = addStockMovement ?? throw new ArgumentNullException(nameof(addStockMovement));
        _issueStockToExpense = issueStockToExpense ?? throw new ArgumentNullException(nameof(issueStockToExpense));

        // The controls must exist before the code below sets the grid source, the combo index and
        // the panel visibility.
        InitializeComponent();

        if (!EnsurePermission())
        {
            // The close waits for Loaded so that it runs once the window is shown. The return
            // skips all later wiring, so the expense accounts are never loaded for a denied user.
            Loaded += (_, _) => Close();
            return;
        }

        GridLog.ItemsSource = _log;
        // The starting mode is whatever item 0's Tag gives through CurrentMode. The two explicit
        // calls below then bring the panels and preview in line with it.
        CboTransferMode.SelectedIndex = 0;

        Loaded += ItemTransfersWindow_Loaded;
        UpdateModeUi();
        UpdatePreview();
    }

    /// <summary>
    /// An async void event handler; LoadExpenseAccountsAsync catches its own exceptions, so none
    /// escapes from here.
    /// </summary>
    private async void ItemTransfersWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadExpenseAccountsAsync();
    }

    /// <summary>
    /// Returns true only when the evaluator grants "inventory.stock_transfer". A denial, or any
    /// exception while resolving the service or reading the session, falls through to the warning
    /// and returns false.
    /// </summary>
    private bool EnsurePermission()
    {
        try
        {
            // The scope, and any scoped services it resolves, is disposed when the try block
            // exits.
            using var scope = App.Services.CreateScope();
            var permissions = scope.ServiceProvider.GetRequiredService<PermissionEvaluator>();
            var current = CurrentUserSession.Current;

            if (permissions.Can(current, "inventory.stock_transfer"))
                return true;
        }
        catch
        {
        }

        MessageBox.Show(
            "You do not have permission to access Item Transfers.",
            "Item Transfers",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Only a ComboBoxItem whose string Tag equals "Expense", ignoring case, selects
    /// IssueToExpense. No selection, any other tag or a non-ComboBoxItem all give ProductToProduct.
    /// </summary>
    private TransferMode CurrentMode
    {
        get
        {
            if (CboTransferMode.SelectedItem is ComboBoxItem item
                && item.Tag is string tag
                && string.Equals(tag, "Expense", StringComparison.OrdinalIgnoreCase))
            {
                return TransferMode.IssueToExpense;
            }

            return TransferMode.ProductToProduct;
        }
    }

    private void CboTransferMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateModeUi();
        UpdatePreview();
    }

    /// <summary>
    /// Expense mode hides every TO-product control and shows the expense-account picker and cost
    /// preview. The result label and post button text follow the mode.
    /// </summary>
    private void UpdateModeUi()
    {
        var expense = CurrentMode == TransferMode.IssueToExpense;

        PnlToProduct.Visibility = expense ? Visibility.Collapsed : Visibility.Visible;
        PnlExpenseAccount.Visibility = expense ? Visibility.Visible : Visibility.Collapsed;
        PnlToStock.Visibility = expense ? Visibility.Collapsed : Visibility.Visible;
        TxtArrow.Visibility = expense ? Visibility.Collapsed : Visibility.Visible;
        TxtToResult.Visibility = expense ? Visibility.Collapsed : Visibility.Visible;

        LblToStock.Text = expense ? string.Empty : "Current Stock (TO)";
        LblResult.Text = expense ? "Resulting Stock (FROM)" : "Resulting Stock (FROM → TO)";

        TxtCostPreview.Visibility = expense ? Visibility.Visible : Visibility.Collapsed;
        BtnPost.Content = expense ? "Post Issue to Expense" : "Post Transfer";

        // The null check lets this method run at a point when the subtitle element is not yet set.
        if (TxtSubtitle != null)
        {
            TxtSubtitle.Text = expense
                ? "Remove stock from inventory and post it to an expense account such as Consumables or Workshop use."
                : "Transfer stock quantity from one product to another (repackaging, kitting, splitting).";
        }
    }

    /// <summary>
    /// Fills the expense-account combo with active accounts that allow posting and have the Expense
    /// type, ordered by code. Each entry is shown as "Code — Name".
    /// </summary>
    private async Task LoadExpenseAccountsAsync()
    {
        try
        {
            var connectionString = RetailErpConnectionStringResolver.Resolve(
                baseDirectory: AppContext.BaseDirectory);

            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            // A fresh context is built from the resolved connection string for this one query and
            // disposed when the method ends.
            await using var context = new RetailErpDbContext(options);

            var accounts = await context.Accounts.AsNoTracking()
                .Where(a => a.IsActive
                            && a.AllowPosting
                            && a.AccountType == Application.Dtos.Accounting.AccountType.Expense)
                .OrderBy(a => a.Code)
                .Select(a => new ExpenseAccountItem
                {
                    Id = a.Id,
                    DisplayText = a.Code + " — " + a.Name
                })
                .ToListAsync()
                .ConfigureAwait(true);

            // ConfigureAwait(true) above brings execution back to the UI thread, which is required
            // to set ItemsSource.
            CboExpenseAccount.ItemsSource = accounts;
            // The first account is preselected. With no accounts the index is -1, so an expense
            // post stops at the "select an expense GL account" prompt.
            CboExpenseAccount.SelectedIndex = accounts.Count > 0 ? 0 : -1;
        }
        catch (Exception ex)
        {
            // On failure the combo is left unfilled and the window stays usable for
            // product-to-product transfers.
            MessageBox.Show(
                "Could not load expense accounts:\n\n" + ex.Message,
                "Item Transfers",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// In expense mode the old TO selection is ignored, so the FROM product may equal it. In
    /// product mode choosing the current TO product is refused, and the previous FROM stays
    /// unchanged.
    /// </summary>
    private async void BtnSelectFrom_Click(object sender, RoutedEventArgs e)
    {
        var (id, name) = PickProduct();
        if (id == Guid.Empty)
            return;

        if (CurrentMode == TransferMode.ProductToProduct && id == _toProductId)
        {
            MessageBox.Show(
                this,
                "The FROM and TO products cannot be the same.",
                "Item Transfers",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        _fromProductId = id;
        _fromProductName = name;
        TxtFromProduct.Text = name;

        // The stock rows returned for the product are summed. For example, rows of 3 and 2.5 give
        // 5.5, displayed as "5.5", because "0.####" keeps up to four decimals and drops trailing
        // zeros.
        var stock = await _inventoryRepository.GetStockForProductAsync(id).ConfigureAwait(true);
        _fromStockOnHand = stock.Sum(s => s.QuantityOnHand);
        TxtFromStock.Text = _fromStockOnHand.ToString("0.####", CultureInfo.InvariantCulture);

        var product = await _productRepository.GetByIdAsync(id).ConfigureAwait(true);
        _fromUnitCost = product?.CostExVat ?? 0m;

        UpdatePreview();
    }

    /// <summary>
    /// Unlike the FROM picker, this check runs in every mode, since a TO product only matters for
    /// transfers.
    /// </summary>
    private async void BtnSelectTo_Click(object sender, RoutedEventArgs e)
    {
        var (id, name) = PickProduct();
        if (id == Guid.Empty)
            return;

        if (id == _fromProductId)
        {
            MessageBox.Show(
                this,
                "The FROM and TO products cannot be the same.",
                "Item Transfers",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        _toProductId = id;
        _toProductName = name;
        TxtToProduct.Text = name;

        var stock = await _inventoryRepository.GetStockForProductAsync(id).ConfigureAwait(true);
        _toStockOnHand = stock.Sum(s => s.QuantityOnHand);
        TxtToStock.Text = _toStockOnHand.ToString("0.####", CultureInfo.InvariantCulture);

        UpdatePreview();
    }

    /// <summary>
    /// Returns (Guid.Empty, "") when the dialog is cancelled, returns no product or throws. Callers
    /// treat Guid.Empty as "nothing picked".
    /// </summary>
    private (Guid Id, string Name) PickProduct()
    {
        try
        {
            var dialog = new ProductSearchDialog(null, false)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (dialog.ShowDialog() == true && dialog.SelectedProductId != Guid.Empty)
            {
                // The label is the SKU alone when the name is blank, otherwise "SKU — Name".
                var label = string.IsNullOrWhiteSpace(dialog.SelectedName)
                    ? dialog.SelectedSku
                    : dialog.SelectedSku + " — " + dialog.SelectedName;

                return (dialog.SelectedProductId, label);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Select Product", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        return (Guid.Empty, string.Empty);
    }

    private void TxtQty_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdatePreview();
    }

    /// <summary>
    /// The null check covers calls made before the preview element is set. When the quantity does
    /// not parse, the results and cost text are cleared and the colour is reset.
    /// </summary>
    private void UpdatePreview()
    {
        if (TxtFromResult == null)
            return;

        if (!TryParseQty(out var qty))
        {
            TxtFromResult.Text = string.Empty;
            TxtToResult.Text = string.Empty;
            TxtCostPreview.Text = string.Empty;
            TxtFromResult.Foreground = System.Windows.Media.Brushes.Black;
            return;
        }

        var fromAfter = _fromStockOnHand - qty;
        TxtFromResult.Text = fromAfter.ToString("0.####", CultureInfo.InvariantCulture);
        // A negative FROM result is shown in dark red. Posting still allows it after a
        // confirmation prompt.
        TxtFromResult.Foreground = fromAfter < 0
            ? System.Windows.Media.Brushes.DarkRed
            : System.Windows.Media.Brushes.Black;

        if (CurrentMode == TransferMode.IssueToExpense)
        {
            // Rounded to cents with midpoints away from zero. For example, qty 3 at cost 12.345
            // gives 37.035, which shows as 37.04.
            var value = Math.Round(qty * _fromUnitCost, 2, MidpointRounding.AwayFromZero);
            // Any cost that is not positive, including a product that was not found, shows the
            // zero-cost notice instead of an estimate.
            TxtCostPreview.Text = _fromUnitCost > 0
                ? $"Estimated GL value: R {value:N2} ({qty:0.####} x R {_fromUnitCost:N2} cost ex VAT)"
                : "Product cost is zero — stock will reduce but no GL value will post until cost is set on the product.";
        }
        else
        {
            TxtCostPreview.Text = string.Empty;
            // The TO result is written only in product mode; in expense mode it keeps its old text
            // but is collapsed.
            var toAfter = _toStockOnHand + qty;
            TxtToResult.Text = toAfter.ToString("0.####", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The text is parsed with the invariant culture, so "." is the decimal point. A parse result
    /// of zero or below counts as failure. Callers use qty only when this returns true.
    /// </summary>
    private bool TryParseQty(out decimal qty)
    {
        qty = 0m;
        var text = TxtQty?.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        return decimal.TryParse(
                   text,
                   System.Globalization.NumberStyles.Number,
                   CultureInfo.InvariantCulture,
                   out qty)
               && qty > 0m;
    }

    /// <summary>
    /// The mode is read at click time, so the active panel decides which post path runs.
    /// </summary>
    private async void BtnPost_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentMode == TransferMode.IssueToExpense)
        {
            await PostExpenseIssueAsync().ConfigureAwait(true);
            return;
        }

        await PostProductTransferAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Checks run in this order: FROM product, expense account, quantity, negative-stock
    /// confirmation, final confirmation. Each stops with a message, and nothing is posted until the
    /// final Yes.
    /// </summary>
    private async Task PostExpenseIssueAsync()
    {
        try
        {
            if (_fromProductId == Guid.Empty)
            {
                MessageBox.Show(this, "Please select the stock item to issue.", "Item Transfers",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (CboExpenseAccount.SelectedItem is not ExpenseAccountItem expenseAccount)
            {
                MessageBox.Show(this, "Please select an expense GL account.", "Item Transfers",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!TryParseQty(out var qty))
            {
                MessageBox.Show(this, "Please enter a valid positive quantity.", "Item Transfers",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Uses the stock cached when the product was picked, adjusted by earlier posts in this
            // window, not a fresh read.
            var fromAfter = _fromStockOnHand - qty;
            if (fromAfter < 0)
            {
                var negativeConfirm = MessageBox.Show(
                    this,
                    $"This issue will result in negative stock ({fromAfter:0.####}).\n\nProceed anyway?",
                    "Negative Stock Warning",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (negativeConfirm != MessageBoxResult.Yes)
                    return;
            }

            var reference = TxtReference.Text?.Trim();
            var refText = string.IsNullOrWhiteSpace(reference) ? "—" : reference;
            // The same rounding as the preview, using the cached cost. The amount actually posted
            // comes back in result.AmountPosted.
            var estimatedValue = Math.Round(qty * _fromUnitCost, 2, MidpointRounding.AwayFromZero);

            var confirm = MessageBox.Show(
                this,
                $"Issue {qty:0.####} units to expense account\n\n" +
                $"FROM: {_fromProductName}\n" +
                $"  {_fromStockOnHand:0.####}  →  {fromAfter:0.####}\n\n" +
                $"TO GL: {expenseAccount.DisplayText}\n" +
                $"Estimated value: R {estimatedValue:N2}\n\n" +
                $"Reference: {refText}",
                "Confirm Issue to Expense",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
                return;

            // Disabled while the request runs; the finally block re-enables it on every exit path,
            // including the early returns.
            BtnPost.IsEnabled = false;

            // The inventory account code comes from GlAccountService.Current and is passed by
            // code, whereas the expense account is passed by Id.
            var inventoryAccountCode = GlAccountService.Current.Inventory;
            var result = await _issueStockToExpense.ExecuteAsync(new IssueStockToExpenseRequest(
                    ProductId: _fromProductId,
                    Quantity: qty,
                    ExpenseAccountId: expenseAccount.Id,
                    InventoryAccountCode: inventoryAccountCode,
                    Reference: string.IsNullOrWhiteSpace(reference) ? null : reference,
                    PostedBy: CurrentUserSession.Current.UserName,
                    PostedUtc: default,
                    UnitCostOverride: null))
                .ConfigureAwait(true);

            // The cache is reduced locally rather than reloaded, so the next preview starts from
            // the posted result.
            _fromStockOnHand = fromAfter;
            TxtFromStock.Text = _fromStockOnHand.ToString("0.####", CultureInfo.InvariantCulture);

            TxtQty.Text = string.Empty;
            TxtReference.Text = string.Empty;
            UpdatePreview();

            // The log shows the account code and name returned by the use case. The amount shows
            // "—" when nothing above zero was posted.
            _log.Insert(0, new TransferLogRow
            {
                TimeText = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                TypeText = "Expense Issue",
                FromName = _fromProductName,
                ToName = $"{result.ExpenseAccountCode} {result.ExpenseAccountName}",
                QtyText = qty.ToString("0.####", CultureInfo.InvariantCulture),
                AmountText = result.AmountPosted > 0 ? $"R {result.AmountPosted:N2}" : "—",
                Reference = string.IsNullOrWhiteSpace(reference) ? null : reference
            });

            // A null journal number is reported as "no GL value posted because cost is zero".
            var glNote = result.JournalNumber != null
                ? $"\nJournal: {result.JournalNumber}"
                : "\n(No GL value posted — product cost is zero.)";

            MessageBox.Show(
                this,
                $"Stock issue posted successfully.{glNote}",
                "Item Transfers",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException messages are shown as plain warnings. Any other exception
            // shows its full ToString as an error.
            MessageBox.Show(this, ex.Message, "Issue Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Item Transfers", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnPost.IsEnabled = true;
        }
    }

    /// <summary>
    /// An item for the expense-account combo; the display text has the form "Code — Name".
    /// </summary>
    private sealed class ExpenseAccountItem
    {
        public Guid Id { get; init; }
        public string DisplayText { get; init; } = string.Empty;
    }

    /// <summary>
    /// Validates both products and the quantity, and rejects serial-tracked products. It then
    /// confirms, pre-checks stock and posts an OUT movement followed by an IN movement that share
    /// one reference.
    /// </summary>
    private async Task PostProductTransferAsync()
    {
        try
        {
            if (_fromProductId == Guid.Empty)
            {
                MessageBox.Show(this, "Please select the FROM product.", "Item Transfers", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_toProductId == Guid.Empty)
            {
                MessageBox.Show(this, "Please select the TO product.", "Item Transfers", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!TryParseQty(out var qty))
            {
                MessageBox.Show(this, "Please enter a valid positive quantity to transfer.", "Item Transfers", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Both products are read again here because the serial-tracking flag and the stock
            // pre-check below need the full records.
            var fromProduct = await _productRepository.GetByIdAsync(_fromProductId).ConfigureAwait(true);
            var toProduct = await _productRepository.GetByIdAsync(_toProductId).ConfigureAwait(true);
            // A product that is null passes this check and is stopped by the null check before
            // posting.
            if (fromProduct?.TrackSerialNumbers == true || toProduct?.TrackSerialNumbers == true)
            {
                MessageBox.Show(
                    this,
                    "Item transfer is not available for serial-tracked products.\n\nUse Serial Number Enquiry to review units, or adjust stock through GRV and sales workflows.",
                    "Item Transfers",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var fromAfter = _fromStockOnHand - qty;
            if (fromAfter < 0)
            {
                var negativeConfirm = MessageBox.Show(
                    this,
                    $"This transfer will result in negative stock on the FROM product ({fromAfter:0.####}).\n\nDo you want to proceed?",
                    "Negative Stock Warning",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (negativeConfirm != MessageBoxResult.Yes)
                    return;
            }

            var reference = TxtReference.Text?.Trim();
            var refText = string.IsNullOrWhiteSpace(reference) ? "—" : reference;

            var confirm = MessageBox.Show(
                this,
                $"Transfer {qty:0.####} units\n\n" +
                $"FROM: {_fromProductName}\n" +
                $"  {_fromStockOnHand:0.####}  →  {fromAfter:0.####}\n\n" +
                $"TO: {_toProductName}\n" +
                $"  {_toStockOnHand:0.####}  →  {_toStockOnHand + qty:0.####}\n\n" +
                $"Reference: {refText}",
                "Confirm Item Transfer",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
                return;

            BtnPost.IsEnabled = false;

            // A blank reference becomes "TRANSFER " plus the local date and time to the minute, so
            // both movements still carry the same pairing text.
            var transferRef = string.IsNullOrWhiteSpace(reference)
                ? $"TRANSFER {DateTime.Now:yyyyMMdd-HHmm}"
                : reference;

            var postedBy = CurrentUserSession.Current.UserName;

            // The OUT movement carries -qty and the IN movement +qty, each with its own new Id.
            // DateTime.UtcNow is read separately for each, so their timestamps can differ
            // slightly.
            var outMovement = new StockMovementDto(
                Guid.NewGuid(),
                _fromProductId,
                -qty,
                DateTime.UtcNow,
                "Item Transfer Out",
                transferRef)
            {
                CreatedBy = postedBy
            };

            var inMovement = new StockMovementDto(
                Guid.NewGuid(),
                _toProductId,
                qty,
                DateTime.UtcNow,
                "Item Transfer In",
                transferRef)
            {
                CreatedBy = postedBy
            };

            // Meet AddStockMovement's refusals for both movements before either is posted,
            // so a refused IN cannot leave the OUT posted alone.
            if (fromProduct is null || toProduct is null)
                throw new InvalidOperationException("The FROM or TO product could not be found.");
            // Only products with Class == 1 are checked, and a null StockOnHand counts as 0. For
            // example, stock 2 and delta -5 give -3, which throws. This reads the product record,
            // not the summed _fromStockOnHand that the negative-stock prompt used.
            foreach (var (product, delta) in new[] { (fromProduct, -qty), (toProduct, qty) })
            {
                var stock = product.StockOnHand ?? 0m;
                if (product.Class == 1 && stock + delta < 0m)
                    throw new InvalidOperationException(
                        $"Insufficient stock for ProductId={product.Id}. Current={stock:0.##}, Delta={delta:0.##}, Result={stock + delta:0.##}.");
            }

            // The movements post sequentially, OUT first, each through a separate ExecuteAsync
            // call.
            await _addStockMovement.ExecuteAsync(outMovement).ConfigureAwait(true);
            await _addStockMovement.ExecuteAsync(inMovement).ConfigureAwait(true);

            // Both caches are updated locally to match what was just posted, without a reload.
            _fromStockOnHand = fromAfter;
            _toStockOnHand += qty;

            TxtFromStock.Text = _fromStockOnHand.ToString("0.####", CultureInfo.InvariantCulture);
            TxtToStock.Text = _toStockOnHand.ToString("0.####", CultureInfo.InvariantCulture);

            TxtQty.Text = string.Empty;
            TxtReference.Text = string.Empty;
            UpdatePreview();

            // Product transfers carry no value, so the amount column shows "—".
            _log.Insert(0, new TransferLogRow
            {
                TimeText = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                TypeText = "Product Transfer",
                FromName = _fromProductName,
                ToName = _toProductName,
                QtyText = qty.ToString("0.####", CultureInfo.InvariantCulture),
                AmountText = "—",
                Reference = string.IsNullOrWhiteSpace(reference) ? null : reference
            });

            MessageBox.Show(this, "Item transfer posted successfully.", "Item Transfers", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(this, ex.Message, "Transfer Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Item Transfers", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnPost.IsEnabled = true;
        }
    }

    /// <summary>
    /// A display-only row for GridLog, with every value preformatted as text. Reference stays null
    /// when none was entered.
    /// </summary>
    private sealed class TransferLogRow
    {
        public string TimeText { get; init; } = string.Empty;
        public string TypeText { get; init; } = string.Empty;
        public string FromName { get; init; } = string.Empty;
        public string ToName { get; init; } = string.Empty;
        public string QtyText { get; init; } = string.Empty;
        public string AmountText { get; init; } = string.Empty;
        public string? Reference { get; init; }
    }

    /// <summary>
    /// Closing the window drops the session log and the cached selections.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
