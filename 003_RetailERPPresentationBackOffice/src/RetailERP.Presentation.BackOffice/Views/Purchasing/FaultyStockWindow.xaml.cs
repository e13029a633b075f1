/*
 * Records faulty-stock transactions with a supplier, in one of three modes fixed when the window
 * is built. The constructor checks the "inventory.grv_all" permission and closes the window if it
 * is denied; otherwise it sets the captions for the mode. The user picks a supplier and a product
 * through search dialogs, with the product's on-hand stock shown, then enters a quantity and an
 * optional reference and confirms. Posting writes a signed stock movement for a despatch or a
 * replacement, or a balanced journal entry for a credit note. After a successful post the product
 * fields are cleared but the supplier stays selected.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Inventory;
using RetailERP.Application.Pricing;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Inventory;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing
{
    public partial class FaultyStockWindow : Window
    {
        /// <summary>
        /// Guid.Empty in either id field means nothing is selected yet, and BtnPost_Click refuses
        /// to post until both the supplier and the product ids are set.
        /// </summary>
        private Guid _selectedSupplierId = Guid.Empty;
        private string _selectedSupplierName = string.Empty;
        private Guid _selectedProductId = Guid.Empty;
        private string _selectedProductName = string.Empty;
        private readonly FaultyStockMode _mode;
        private readonly IInventoryRepository _inventoryRepository;
        private readonly AddStockMovement _addStockMovement;
        /// <summary>
        /// Sum of QuantityOnHand for the selected product, used only for the stock text; it is
        /// reset to zero after each successful post.
        /// </summary>
        private decimal _currentStock;

        /// <summary>
        /// The mode and both dependencies are supplied by the caller; the window resolves its other
        /// services per call from App.Services.
        /// </summary>
        public FaultyStockWindow(
            FaultyStockMode mode,
            IInventoryRepository inventoryRepository,
            AddStockMovement addStockMovement)
        {
            _mode = mode;
            // A null repository or use case fails here, before InitializeComponent, so the window
            // is never built without them.
            _inventoryRepository = inventoryRepository
                ?? throw new ArgumentNullException(nameof(inventoryRepository));
            _addStockMovement = addStockMovement
                ?? throw new ArgumentNullException(nameof(addStockMovement));

            InitializeComponent();

            if (!EnsurePermission())
            {
                // On denial the close is deferred to the Loaded event and ApplyMode is skipped, so
                // the window shuts as soon as it is shown.
                Loaded += (sender, args) => Close();
                return;
            }

            ApplyMode();
        }

        private bool EnsurePermission()
        {
            // Any exception while resolving the evaluator or checking the permission is swallowed,
            // so it ends in the same denial message as a plain refusal.
            try
            {
                // The scope is disposed when the try block exits, so the evaluator is used only
                // for this single check.
                using var scope = App.Services.CreateScope();

                var permissionEvaluator =
                    scope.ServiceProvider
                         .GetRequiredService<PermissionEvaluator>();

                var user = CurrentUserSession.Current;

                if (permissionEvaluator.Can(
                        user,
                        "inventory.grv_all"))
                {
                    return true;
                }
            }
            catch { }

            MessageBox.Show(
                "You do not have permission to access Faulty Stock.",
                "Faulty Stock",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        private void ApplyMode()
        {
            // A mode outside these three cases leaves the captions as they are set in the XAML.
            switch (_mode)
            {
                case FaultyStockMode.DespatchToSupplier:
                    Title = "Despatch Faulty Stock to Supplier";
                    TxtTitle.Text = "Despatch Faulty Stock to Supplier";
                    TxtSubtitle.Text =
                        "Remove faulty stock and record despatch back to supplier.";
                    BtnPost.Content = "Post Despatch";
                    break;

                case FaultyStockMode.ReceiveReplacedStock:
                    Title = "Receive Replaced Stock";
                    TxtTitle.Text = "Receive Replaced Stock from Supplier";
                    TxtSubtitle.Text =
                        "Receive replacement stock sent by the supplier.";
                    BtnPost.Content = "Post Receipt";
                    break;

                case FaultyStockMode.ReceiveCreditNote:
                    Title = "Receive Supplier Credit Note";
                    TxtTitle.Text = "Receive Supplier Credit Note";
                    TxtSubtitle.Text =
                        "Record a credit note received from the supplier for faulty stock.";
                    BtnPost.Content = "Post Credit Note";
                    break;
            }
        }

        // ============================================================
        // Supplier
        // ============================================================

        private void BtnSelectSupplier_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The supplier fields change only when the dialog returns true with a non-empty
                // id, so cancelling keeps any earlier choice.
                var dlg = new SupplierSearchDialog
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                if (dlg.ShowDialog() == true
                    && dlg.SelectedSupplierId != Guid.Empty)
                {
                    _selectedSupplierId = dlg.SelectedSupplierId;
                    _selectedSupplierName = dlg.SelectedSupplierName;
                    TxtSupplier.Text = _selectedSupplierName;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message,
                    "Select Supplier",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        // ============================================================
        // Product
        // ============================================================

        private async void BtnSelectProduct_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new Sales.ProductSearchDialog(null, false)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                if (dlg.ShowDialog() == true
                    && dlg.SelectedProductId != Guid.Empty)
                {
                    _selectedProductId = dlg.SelectedProductId;
                    // The display name joins SKU and name, for example SKU "A1" and name "Widget"
                    // give "A1 — Widget"; a blank name shows just "A1".
                    _selectedProductName = string.IsNullOrWhiteSpace(dlg.SelectedName)
                        ? dlg.SelectedSku
                        : $"{dlg.SelectedSku} — {dlg.SelectedName}";
                    TxtProduct.Text = _selectedProductName;

                    // Fetch current stock quantity
                    var stockItems = await _inventoryRepository
                        .GetStockForProductAsync(_selectedProductId)
                        .ConfigureAwait(true);

                    // On-hand quantities of all returned stock rows are added up, for example rows
                    // of 3 and 2.5 give 5.5, which the format below shows as "5.5" with at most
                    // four decimals.
                    _currentStock = stockItems.Sum(s => s.QuantityOnHand);

                    // Only the despatch mode adds the note that the stock will be reduced, since
                    // only despatch posts a negative movement.
                    TxtStockInfo.Text = _mode != FaultyStockMode.DespatchToSupplier
                        ? $"Current stock on hand: {_currentStock:0.####}"
                        : $"Current stock on hand: {_currentStock:0.####}  —  stock will be reduced by despatch quantity.";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message,
                    "Select Product",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        // ============================================================
        // Post
        // ============================================================

        private async void BtnPost_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectedSupplierId == Guid.Empty)
                {
                    MessageBox.Show(this, "Please select a supplier.",
                        Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (_selectedProductId == Guid.Empty)
                {
                    MessageBox.Show(this, "Please select a product.",
                        Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The quantity is parsed with the invariant culture, so "1,250.5" reads as 1250.5;
                // text that fails to parse, zero and negative values are all rejected.
                if (!decimal.TryParse(
                        TxtQuantity.Text.Trim(),
                        NumberStyles.Number,
                        CultureInfo.InvariantCulture,
                        out var qty)
                    || qty <= 0)
                {
                    MessageBox.Show(this,
                        "Please enter a valid positive quantity.",
                        Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var reference = TxtReference.Text.Trim();
                var notes = TxtNotes.Text.Trim();

                // Determine stock movement parameters based on mode
                string movementType;
                decimal stockDelta;
                string actionLabel;

                // The sign of stockDelta carries the direction: despatch removes qty, replacement
                // adds qty, and a credit note moves no stock at all.
                switch (_mode)
                {
                    case FaultyStockMode.DespatchToSupplier:
                        movementType = "Faulty Stock Despatch";
                        stockDelta   = -qty; // reduces stock
                        actionLabel  = $"Despatch {qty:0.####} units to supplier";
                        break;

                    case FaultyStockMode.ReceiveReplacedStock:
                        movementType = "Faulty Stock Replacement";
                        stockDelta   = qty; // increases stock
                        actionLabel  = $"Receive {qty:0.####} replacement units from supplier";
                        break;

                    case FaultyStockMode.ReceiveCreditNote:
                        movementType = "Supplier Credit Note";
                        stockDelta   = 0m; // no stock movement
                        actionLabel  = $"Credit note for {qty:0.####} units";
                        break;

                    default:
                        // An unknown mode returns here silently, before any confirmation or
                        // posting.
                        return;
                }

                // The confirmation shows the action, product and supplier, and adds a Reference
                // line only when one was entered.
                var confirm = MessageBox.Show(
                    this,
                    $"{actionLabel}\n\n" +
                    $"Product: {_selectedProductName}\n" +
                    $"Supplier: {_selectedSupplierName}\n" +
                    (string.IsNullOrWhiteSpace(reference)
                        ? string.Empty
                        : $"Reference: {reference}\n"),
                    $"Confirm — {Title}",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirm != MessageBoxResult.Yes)
                    return;

                // The button stays disabled while the posts run so it cannot be pressed twice; the
                // finally block enables it again on success or failure.
                BtnPost.IsEnabled = false;

                // A zero delta, which only the credit note mode produces, skips the stock movement
                // entirely.
                if (stockDelta != 0m)
                {
                    var movement = new StockMovementDto(
                        Guid.NewGuid(),
                        _selectedProductId,
                        stockDelta,
                        DateTime.UtcNow,
                        movementType,
                        string.IsNullOrWhiteSpace(reference) ? null : reference);

                    await _addStockMovement
                        .ExecuteAsync(movement)
                        .ConfigureAwait(true);
                }

                // The credit note posts its journal only after the stock step above, which writes
                // nothing in this mode.
                if (_mode == FaultyStockMode.ReceiveCreditNote)
                    await PostSupplierCreditNoteAsync(qty, reference).ConfigureAwait(true);

                MessageBox.Show(this,
                    $"{Title} posted successfully.",
                    Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Reset form for next entry
                _selectedProductId = Guid.Empty;
                // Only the product, quantity, reference, notes and stock fields are cleared; the
                // supplier stays selected for further entries.
                _selectedProductName = string.Empty;
                TxtProduct.Text = string.Empty;
                TxtQuantity.Text = string.Empty;
                TxtReference.Text = string.Empty;
                TxtNotes.Text = string.Empty;
                TxtStockInfo.Text = string.Empty;
                _currentStock = 0m;
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException, as thrown for a missing supplier or GL account, is
                // shown as a warning with its message only.
                MessageBox.Show(this, ex.Message,
                    $"{Title} Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Any other exception is shown in full through ToString, including its stack
                // trace.
                MessageBox.Show(this, ex.ToString(),
                    Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnPost.IsEnabled = true;
            }
        }

        // Supplier credit note: Dr Accounts Payable under the supplier's reference (as the GRV credits it),
        // Cr Inventory at the product's cost ex VAT and Cr VAT Input.
        private async Task PostSupplierCreditNoteAsync(decimal qty, string reference)
        {
            // A single scope supplies all repositories and the journal use case, and it is
            // disposed when the method returns.
            using var scope = App.Services.CreateScope();
            var sp = scope.ServiceProvider;
            var gl = GlAccountService.Current;
            var accounting = sp.GetRequiredService<IAccountingRepository>();
            var product = await sp.GetRequiredService<IProductRepository>().GetByIdAsync(_selectedProductId).ConfigureAwait(true);
            // A missing supplier aborts before anything is posted, whereas a missing product is
            // allowed and values the note at zero.
            var supplier = await sp.GetRequiredService<ISupplierRepository>().GetByIdAsync(_selectedSupplierId).ConfigureAwait(true)
                ?? throw new InvalidOperationException("Supplier not found.");
            // Net value is quantity times unit cost ex VAT, rounded by Round2; for example 3 units
            // at 12.50 give 37.50, and a missing product gives 0.
            var net = VatMath.Round2(qty * (product?.CostExVat ?? 0m));
            // VAT is the VAT-inclusive amount from InclFromExcl minus net; a product whose
            // VatApplicable is not true passes false into that calculation.
            var vat = VatMath.InclFromExcl(net, gl.IsVatRegistered, gl.VatRateDecimal, product?.VatApplicable == true) - net;
            var memo = $"Supplier credit note {reference} — {_selectedProductName}";

            // Looks up each GL account by its code and throws InvalidOperationException when the
            // code is not in the chart, which stops the post before the journal is written.
            async Task<Guid> AccountId(string code) => ((await accounting.GetAccountByCodeAsync(code).ConfigureAwait(true))
                ?? throw new InvalidOperationException($"Account not found in Chart of Accounts: {code}")).Id;

            // Accounts Payable is debited with net plus VAT and Inventory credited with net, so
            // the entry balances: with net 37.50 and VAT 5.63 the debit of 43.13 equals the
            // credits of 37.50 and 5.63. The AP line records the VAT as a negative tax amount.
            var lines = new List<JournalEntryLineDto>
            {
                new(await AccountId(gl.AccountsPayable), net + vat, 0m, memo, TaxAmount: -vat),
                new(await AccountId(gl.Inventory), 0m, net, memo)
            };
            // The VAT Input credit line is added only when VAT is non-zero, and debits still equal
            // credits without it.
            if (vat != 0m)
                lines.Add(new(await AccountId(gl.VatInput), 0m, vat, memo));

            // The journal number is "CRN-" plus the UTC time to the second, and the reference
            // holds the trimmed supplier code and the user's reference, which is empty when none
            // was entered; both totals are net plus VAT.
            await sp.GetRequiredService<AddJournalEntry>().ExecuteAsync(new JournalEntryDto(
                Guid.NewGuid(), $"CRN-{DateTime.UtcNow:yyyyMMddHHmmss}", DateTime.UtcNow,
                $"CRN|SUP:{supplier.SupplierCode.Trim()}|REF:{reference}", lines, net + vat, net + vat)).ConfigureAwait(true);
        }

        /// <summary>
        /// Closing discards anything entered but not yet posted.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
            => Close();
    }
}
