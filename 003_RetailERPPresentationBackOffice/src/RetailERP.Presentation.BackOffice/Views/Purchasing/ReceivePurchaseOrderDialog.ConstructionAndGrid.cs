/*
 * Runs a WPF dialog that receives stock either against an existing purchase order or as a
 * standalone GRV, and handles its editable line grid. The constructor checks the injected use
 * cases and pulls the purchasing repository and unit of work out of the ReceivePurchaseOrder
 * instance by reflection. It then wires the control events. OnLoaded loads the company VAT setting
 * first, because the product cost defaults depend on it, then fills the product lookups, picks PO
 * or standalone mode, seeds blank rows and applies any amend pre-fill stored by PreFill. Grid
 * edits go through CellEditEnding, which parses the text by column index, recalculates the row and
 * footer, and queues product resolution on the dispatcher. Importing a purchase order replaces
 * every row with the order's lines, merged where they match.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos;
using RetailERP.Application.Dtos.Products;
using RetailERP.Application.Pricing;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.FixedAssets;
using RetailERP.Application.UseCases.Purchasing;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

public partial class ReceivePurchaseOrderDialog : Window
{
    /// <summary>
    /// Set once in the constructor. The repository and unit of work come from the receive use case
    /// rather than from parameters.
    /// </summary>
    private readonly IProductRepository _productsRepo;
    private readonly ReceivePurchaseOrder _receive;
    private readonly CreateGrv _createGrv;
    private readonly RegisterFixedAsset _registerFixedAsset;
    private readonly IPurchasingRepository _purchasingRepo;
    private readonly IUnitOfWork _uow;
    private readonly PostGrvJournalEntry _postGrv;
    // Optional pre-bound target PO id.
    private Guid? _existingPurchaseOrderId;
    /// <summary>
    /// Supplier code carried with the bound order. Import prefers it over the order's own supplier
    /// code when it is set.
    /// </summary>
    private string _existingSupplierCode;

    public Guid? ResultPurchaseOrderId { get; private set; }
    private readonly List<ExpenseLine> _expenseLines = new();
    /// <summary>
    /// Bound from XAML through DataContext = this. It holds only the active products loaded in
    /// OnLoaded.
    /// </summary>
    public ObservableCollection<ProductLookupItem> Products { get; } = new();
    /// <summary>
    /// Grid item source. Rows are added and cleared in place so the binding stays live.
    /// </summary>
    private readonly ObservableCollection<LineRow> _lines = new();
    /// <summary>
    /// Both lookups are rebuilt from Products in OnLoaded. ToDictionary throws on a duplicate key,
    /// so two active products sharing a SKU that differs only by case end in the Load Error
    /// message.
    /// </summary>
    private Dictionary<Guid, ProductLookupItem> _productLookup = new();
    private Dictionary<string, ProductLookupItem> _productLookupBySku = new(StringComparer.OrdinalIgnoreCase);

    // Amend pre-fill: pre-populates the dialog with the original GRV's supplier, date, and lines.
    private string _amendSupplierCode;
    private string _amendReference;
    private DateTime? _amendDate;
    private string _amendingGrvNumber;
    private List<GrvAmendLine> _amendLines;
    private bool _gridNavigationBusy;
    /// <summary>
    /// Written only on the UI thread after the VAT settings refresh. Until then it is false, and it
    /// drives the cost defaults, tax edits and import tax.
    /// </summary>
    private bool _isVatRegistered;

    /// <summary>
    /// Only stores the amend data. OnLoaded applies it, so this must be called before the window
    /// loads, and it takes effect only when lines is non-null and non-empty.
    /// </summary>
    public void PreFill(string supplierCode, string supplierReference, DateTime date,
                        string amendingGrvNumber, List<GrvAmendLine> lines)
    {
        _amendSupplierCode = supplierCode;
        _amendReference = supplierReference;
        _amendDate = date;
        _amendingGrvNumber = amendingGrvNumber;
        _amendLines = lines;
    }

    /// <summary>
    /// The two optional arguments pre-bind a purchase order and supplier. OnLoaded reads them to
    /// choose receive-against-PO mode instead of a new standalone GRV number.
    /// </summary>
    public ReceivePurchaseOrderDialog(
        IProductRepository productsRepo,
        ReceivePurchaseOrder receive,
        CreateGrv createGrv,
        RegisterFixedAsset registerFixedAsset,
        Guid? existingPurchaseOrderId = null,
        string existingSupplierCode = null)
    {
        _productsRepo = productsRepo ?? throw new ArgumentNullException(nameof(productsRepo));
        _receive = receive ?? throw new ArgumentNullException(nameof(receive));
        _createGrv = createGrv ?? throw new ArgumentNullException(nameof(createGrv));
        _registerFixedAsset = registerFixedAsset ?? throw new ArgumentNullException(nameof(registerFixedAsset));
        // Throws InvalidOperationException when the receive use case has no field of the requested
        // type.
        _purchasingRepo = ResolvePurchasingRepositoryOrThrow(_receive);
        _uow = ResolveUnitOfWorkOrThrow(_receive);
        // The journal poster shares the same unit of work as the receive use case.
        _postGrv = new PostGrvJournalEntry(_uow, null, null);
        _existingPurchaseOrderId = existingPurchaseOrderId;
        _existingSupplierCode = existingSupplierCode;

        // The named controls exist only after InitializeComponent, so every event hookup below
        // must come after it.
        InitializeComponent();
        BackOffice.Help.HelpContextHelper.Attach(this, "grv");
        DataContext = this;
        grdLines.ItemsSource = _lines;
        // Data loading is deferred to Loaded so any PreFill or SetExistingPurchaseOrder call made
        // after construction is still honoured.
        Loaded += OnLoaded;

        txtAccount.KeyDown += TxtAccount_KeyDown;
        txtAccount.PreviewKeyDown += TxtAccount_PreviewKeyDown;
        txtAccount.PreviewMouseRightButtonUp += TxtAccount_PreviewMouseRightButtonUp;
        txtOrderNumber.PreviewKeyDown += TxtOrderNumber_PreviewKeyDown;
        txtOrderNumber.PreviewMouseRightButtonUp += TxtOrderNumber_PreviewMouseRightButtonUp;

        btnAccept.Click += Accept_Click;
        btnClose.Click += BtnCancel_Click;
        btnCancel.Click += BtnCancel_Click;
        btnImport.Click += BtnImport_Click;
        btnScanItems.Click += BtnScanItems_Click;
        btnDescription.Click += BtnDescription_Click;
        btnCost.Click += BtnCost_Click;
        btnGroup.Click += BtnGroup_Click;
        btnAddExpense.Click += AddExpense_Click;

        grdLines.CellEditEnding += GrdLines_CellEditEnding;
        grdLines.CurrentCellChanged += GrdLines_CurrentCellChanged;
        // The navigation helper commits edits through CommitAndNavigateAsync and lets
        // TryHandleGrdLinesSpecialKey claim F2/F3 before its own key handling.
        TransactionGridSpreadsheetNavigation.Attach(grdLines, CommitAndNavigateAsync, TryHandleGrdLinesSpecialKey);
        grdLines.PreviewMouseRightButtonUp += GrdLines_PreviewMouseRightButtonUp;
        grdLines.BeginningEdit += GrdLines_BeginningEdit;
        grdLines.PreparingCellForEdit += GrdLines_PreparingCellForEdit;
        TransactionGridEditHelper.AttachAutoFit(grdLines, 1);

        // Enter moves focus through the header fields in exactly this order.
        TransactionFormNavigationHelper.WireEnterMovesNext(
            txtDocumentNumber,
            txtOrderNumber,
            txtDate,
            txtCustomerRef,
            txtRepCode,
            txtTerms,
            txtSupplierDiscount);
    }

    /// <summary>
    /// Any failure during the refresh is swallowed, so the dialog falls back to the non-VAT grid
    /// layout rather than failing to open.
    /// </summary>
    private async Task LoadCompanyVatSettingsAsync()
    {
        var isVatRegistered = false;

        try
        {
            // ConfigureAwait(false) may resume off the UI thread, which is why the field and the
            // grid layout are set through the Dispatcher below.
            await GlAccountService.RefreshAsync(ResolveConnectionString()).ConfigureAwait(false);
            isVatRegistered = GlAccountService.Current.IsVatRegistered;
        }
        catch
        {
            isVatRegistered = false;
        }

        await Dispatcher.InvokeAsync(() =>
        {
            _isVatRegistered = isVatRegistered;
            TransactionGridVatLayout.ApplyPurchaseLayout(grdLines, _isVatRegistered);
        });
    }

    /// <summary>
    /// Updates the header boxes immediately. Unlike OnLoaded, it leaves txtName untouched.
    /// </summary>
    public void SetExistingPurchaseOrder(Guid poId, string supplierCode)
    {
        _existingPurchaseOrderId = poId;
        _existingSupplierCode = supplierCode;
        if (!string.IsNullOrWhiteSpace(supplierCode))
        {
            txtAccount.Text = supplierCode;
            txtCode.Text = supplierCode;
        }
        txtOrderNumber.Text = poId.ToString();
    }

    /// <summary>
    /// Async void handler. Every exception is caught here and shown as a Load Error, with the full
    /// trace put in the status.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            Status("Loading products...");
            await LoadCompanyVatSettingsAsync().ConfigureAwait(true);

            var products = await _productsRepo.GetAllAsync(CancellationToken.None).ConfigureAwait(true);
            foreach (var product in products.Where(x => x.IsActive))
            {
                // Example: CostInclVat 115, CostExVat 100, VAT applicable, registered gives incl
                // 115, excl 100, tax 15. When not registered, incl and excl both become 100 and
                // tax is 0.
                var costIncl = ResolveDefaultCostIncl(product);
                var costExcl = ResolveDefaultCostExcl(product, costIncl);
                var tax = _isVatRegistered ? ResolveDefaultTax(product, costIncl, costExcl) : 0m;

                // Non-VAT mode: every line is ex-VAT, so prefill Incl with the ex-VAT cost too
                // and show Tax as 0.
                if (!_isVatRegistered)
                {
                    if (costExcl <= 0m && costIncl > 0m) costExcl = costIncl;
                    costIncl = costExcl;
                }

                Products.Add(new ProductLookupItem(
                    product.Id,
                    product.Sku,
                    product.Name,
                    costIncl,
                    costExcl,
                    tax));
            }

            _productLookup = Products.ToDictionary(x => x.Id, x => x);
            _productLookupBySku = Products.ToDictionary(
                x => x.Sku,
                x => x,
                StringComparer.OrdinalIgnoreCase);

            // The date is defaulted only when blank, in the current culture's short format.
            if (string.IsNullOrWhiteSpace(txtDate.Text))
            {
                txtDate.Text = DateTime.Now.ToShortDateString();
            }

            if (!string.IsNullOrWhiteSpace(_existingSupplierCode))
            {
                txtAccount.Text = _existingSupplierCode;
                txtCode.Text = _existingSupplierCode;
                txtName.Text = _existingSupplierCode;
            }

            // PO mode leaves the document number blank. Import fills it later if it is still
            // empty.
            if (_existingPurchaseOrderId is { } poId && poId != Guid.Empty)
            {
                txtOrderNumber.Text = poId.ToString();
                txtDocumentNumber.Text = string.Empty;
                Status($"Ready to receive against PO: {poId}");
            }
            else
            {
                txtOrderNumber.Text = string.Empty;
                txtDocumentNumber.Text = await GetNextGrvNumberAsync().ConfigureAwait(true);
                Status("Ready for standalone GRV: " + txtDocumentNumber.Text);
            }

            // Twelve blank rows are seeded only on first load, so rows imported or added earlier
            // are kept.
            if (_lines.Count == 0)
            {
                for (var i = 0; i < 12; i++)
                {
                    _lines.Add(CreateLineRow());
                }
            }

            // Amend mode: pre-populate the dialog with the original GRV's data.
            if (_amendLines != null && _amendLines.Count > 0)
            {
                if (!string.IsNullOrWhiteSpace(_amendSupplierCode))
                {
                    txtAccount.Text = _amendSupplierCode;
                    txtCode.Text = _amendSupplierCode;
                    txtName.Text = _amendSupplierCode;
                }
                if (_amendDate.HasValue)
                    txtDate.Text = _amendDate.Value.ToShortDateString();
                if (!string.IsNullOrWhiteSpace(_amendingGrvNumber))
                    Status($"AMEND of {_amendingGrvNumber}");

                // The seeded blanks are discarded and rebuilt from the original GRV. A line whose
                // product is not among the active products still gets its quantity and costs but
                // no product details.
                _lines.Clear();
                foreach (var el in _amendLines)
                {
                    var row = CreateLineRow();
                    if (_productLookup.TryGetValue(el.ProductId, out var product))
                        ApplyProductToRow(row, product);
                    row.Quantity = el.Quantity;
                    // Costs come from the original GRV lines rather than from the product defaults
                    // applied just above.
                    row.ApplyDefaultCosts(el.CostInclVat, el.CostExVat, el.VatAmount);
                    row.Recalculate();
                    _lines.Add(row);
                }
                _lines.Add(CreateLineRow()); // trailing blank line
                await LoadAmendExpenseLinesAsync().ConfigureAwait(true);
            }

            // Runs in every mode so the totals match whatever rows ended up in the grid.
            RecalculateFooter();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Status(ex.ToString());
        }
    }

    /// <summary>
    /// Import needs a resolved, non-empty order id. Otherwise it prompts the user and puts focus in
    /// Order No.
    /// </summary>
    private async void BtnImport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var poId = await ResolvePurchaseOrderIdAsync().ConfigureAwait(true);
            if (poId == null || poId == Guid.Empty)
            {
                MessageBox.Show(this, "Select a Purchase Order first from Order No (F2, Enter, or right-click).", "Import PO", MessageBoxButton.OK, MessageBoxImage.Information);
                txtOrderNumber.Focus();
                txtOrderNumber.SelectAll();
                return;
            }

            await ImportPurchaseOrderAsync(poId.Value, _existingSupplierCode).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Status(ex.ToString());
        }
    }

    /// <summary>
    /// Throws when the order cannot be loaded, and the caller shows that as an Import Error. The
    /// header takes the order's supplier, id and local order date.
    /// </summary>
    private async Task ImportPurchaseOrderAsync(Guid poId, string selectedSupplierCode)
    {
        var details = await _purchasingRepo.GetPurchaseOrderDetailsAsync(poId, CancellationToken.None).ConfigureAwait(true);
        if (details == null)
        {
            throw new InvalidOperationException("Purchase order could not be loaded.");
        }

        _existingPurchaseOrderId = details.Id;
        // A supplier code already chosen is kept, even though the text boxes show the order's own
        // code.
        _existingSupplierCode = string.IsNullOrWhiteSpace(selectedSupplierCode) ? details.SupplierCode : selectedSupplierCode;
        txtAccount.Text = details.SupplierCode;
        txtCode.Text = details.SupplierCode;
        txtName.Text = details.SupplierCode;
        txtOrderNumber.Text = details.Id.ToString();
        txtDate.Text = details.OrderDateUtc.ToLocalTime().Date.ToShortDateString();
        // Only a blank document number gets a new one, so importing again does not consume another
        // number.
        if (string.IsNullOrWhiteSpace(txtDocumentNumber.Text))
        {
            txtDocumentNumber.Text = await GetNextGrvNumberAsync().ConfigureAwait(true);
        }

        _lines.Clear();
        // Lines with the same ProductId, trimmed upper-case SKU, unit cost and trimmed notes
        // merge, with their quantities summed. For example, "abc " qty 2 and "ABC" qty 3 at the
        // same cost become one row of 5.
        foreach (var line in details.Lines
            .GroupBy(line => new
            {
                line.ProductId,
                Sku = (line.ProductSku ?? string.Empty).Trim().ToUpperInvariant(),
                line.UnitCost,
                Notes = (line.Notes ?? string.Empty).Trim()
            })
            .Select(group => new PurchaseOrderLineDto(
                group.Key.ProductId,
                group.Key.Sku,
                group.Sum(x => x.Quantity),
                group.Key.UnitCost,
                group.Key.Notes))
            .ToList())
        {
            var row = CreateLineRow();
            // Product resolution order: the order's product id, then a case-insensitive SKU match,
            // else the raw SKU is left as the item number.
            if (line.ProductId != Guid.Empty)
            {
                row.ProductId = line.ProductId;
            }
            else if (!string.IsNullOrWhiteSpace(line.ProductSku) && _productLookupBySku.TryGetValue(line.ProductSku, out var product))
            {
                row.ProductId = product.Id;
            }
            else
            {
                row.ItemNumber = line.ProductSku;
            }
            row.Quantity = line.Quantity;
            // The order's UnitCost is ex VAT (CreatePurchaseOrderDialog); the product's VAT applies on top.
            var vatApplicable = (await _productsRepo.GetByIdAsync(row.ProductId, CancellationToken.None).ConfigureAwait(true))?.VatApplicable == true;
            // Tax is the VAT-inclusive cost minus the ex-VAT cost. If InclFromExcl returns 115 for
            // 100, the row gets Tax 15 and CostExcl 100.
            row.Tax = VatMath.InclFromExcl(line.UnitCost, _isVatRegistered, GlAccountService.Current.VatRateDecimal, vatApplicable) - line.UnitCost;
            row.CostExcl = line.UnitCost;
            row.Notes = line.Notes;
            row.Recalculate();
            _lines.Add(row);
        }

        // Pads to at least twelve rows, then adds a blank row when the last row holds data, so
        // there is always a free line to type into.
        while (_lines.Count < 12)
        {
            _lines.Add(CreateLineRow());
        }

        if (IsLastRowMeaningful())
        {
            _lines.Add(CreateLineRow());
        }

        RecalculateFooter();
        Status("Purchase order imported.");
    }

    /// <summary>
    /// Makes sure an empty row is available before handing focus to the grid for scanning.
    /// </summary>
    private void BtnScanItems_Click(object sender, RoutedEventArgs e)
    {
        EnsureTrailingBlankLine();
        grdLines.Focus();
        Status("Ready to scan or type item numbers.");
    }

    /// <summary>
    /// The Description and Cost buttons open the same product search for the current row.
    /// </summary>
    private async void BtnDescription_Click(object sender, RoutedEventArgs e)
    {
        await OpenProductSearchForCurrentRowAsync().ConfigureAwait(true);
    }

    private async void BtnCost_Click(object sender, RoutedEventArgs e)
    {
        await OpenProductSearchForCurrentRowAsync().ConfigureAwait(true);
    }

    private async void BtnGroup_Click(object sender, RoutedEventArgs e)
    {
        await OpenProductGroupSearchForCurrentRowAsync().ConfigureAwait(true);
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogCloseHelper.CloseCancelled(this);

    /// <summary>
    /// Totals are recalculated on every change of current cell, not only after edits.
    /// </summary>
    private void GrdLines_CurrentCellChanged(object sender, EventArgs e)
    {
        RecalculateFooter();
    }

    private void GrdLines_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
    {
        TransactionGridEditHelper.PrepareCellEditor(e, true);
    }

    /// <summary>
    /// Column 0 (item) can always be edited, and so can any row that already has a product. An
    /// empty item number cancels the edit and warns. A typed but unresolved code cancels the edit,
    /// resolves the product, then re-enters the same column. The dispatcher defers the message box
    /// and lookup until the edit event has finished.
    /// </summary>
    private void GrdLines_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        // Runs before any check so the edited row index is backed by a row.
        EnsureRowExists(e.Row.GetIndex());

        if (e.Row.Item is not LineRow row)
        {
            return;
        }

        var columnIndex = TransactionGridVatLayout.GetColumnIndex(grdLines, e.Column);
        if (columnIndex <= 0)
        {
            return;
        }

        if (row.ProductId != Guid.Empty)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(row.ItemNumber))
        {
            e.Cancel = true;
            _ = Dispatcher.InvokeAsync(() =>
            {
                MessageBox.Show(
                    this,
                    "Enter or search for a valid item number first before continuing with the line.",
                    "GRV Line Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                MoveFocusBackToItemCell(row);
            });
            return;
        }

        e.Cancel = true;
        _ = Dispatcher.InvokeAsync(async () =>
        {
            if (!await ResolveProductForRowAsync(row, row.ItemNumber, false).ConfigureAwait(true))
            {
                MoveFocusBackToItemCell(row);
                return;
            }

            MoveToCell(e.Row.GetIndex(), columnIndex);
        });
    }

    /// <summary>
    /// Columns 0–1 are upper-cased. Columns 2–7 map, in order, to quantity, ex-VAT cost, tax, incl
    /// price, incl total and discount. Text that does not parse leaves the row value unchanged. Any
    /// exception is only shown in the status bar.
    /// </summary>
    private void GrdLines_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        try
        {
            if (e.Row.Item is not LineRow row)
            {
                return;
            }

            var columnIndex = TransactionGridVatLayout.GetColumnIndex(grdLines, e.Column);

            if (e.EditingElement is TextBox editor)
            {
                var raw = (editor.Text ?? string.Empty).Trim();

                if (columnIndex == 0 || columnIndex == 1)
                {
                    editor.Text = raw.ToUpperInvariant();
                }
                else if (columnIndex >= 2 && columnIndex <= 7)
                {
                    // The invariant culture is tried only when the current culture fails to parse
                    // the text.
                    if (decimal.TryParse(raw, NumberStyles.Number, CultureInfo.CurrentCulture, out var u) ||
                        decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out u))
                    {
                        switch (columnIndex)
                        {
                            case 2:
                                row.Quantity = u;
                                break;
                            case 3:
                                row.CostExcl = u;
                                // When not registered, any change to the ex-VAT cost forces tax
                                // back to 0. Column 4 likewise stores 0 whatever is typed.
                                if (!_isVatRegistered) row.Tax = 0m;
                                break;
                            case 4:
                                row.Tax = _isVatRegistered ? u : 0m;
                                break;
                            case 5:
                                row.PriceIncl = u;
                                break;
                            case 6:
                                row.TotalIncl = u;
                                break;
                            case 7:
                                row.Discount = u;
                                break;
                        }
                    }
                }
            }

            // A changed item code resets the row to unresolved under the new code. Clearing the
            // code wipes it fully.
            if (columnIndex == 0)
            {
                var originalItemNumber = (row.ItemNumber ?? string.Empty).Trim().ToUpperInvariant();
                var itemNumber = (e.EditingElement as TextBox)?.Text ?? row.ItemNumber;
                itemNumber = (itemNumber ?? string.Empty).Trim().ToUpperInvariant();
                if (!string.Equals(originalItemNumber, itemNumber, StringComparison.OrdinalIgnoreCase))
                {
                    ResetRowForUnresolvedProduct(row, itemNumber, string.IsNullOrWhiteSpace(itemNumber));
                }
                else if (string.IsNullOrWhiteSpace(itemNumber))
                {
                    ResetRowForUnresolvedProduct(row, string.Empty, clearItemNumber: true);
                }
            }

            row.Recalculate();
            RecalculateFooter();

            // Lookup of the typed code is queued after the row and footer are recalculated. On
            // failure, focus returns to the item cell.
            if (columnIndex == 0)
            {
                var typedCode = (row.ItemNumber ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(typedCode) && row.ProductId == Guid.Empty)
                {
                    _ = Dispatcher.InvokeAsync(async () =>
                    {
                        if (!await ResolveProductForRowAsync(row, typedCode, false).ConfigureAwait(true))
                        {
                            MoveFocusBackToItemCell(row);
                        }
                    });
                }
            }

            // Keeps one empty row at the end after every edit.
            EnsureTrailingBlankLine();
        }
        catch (Exception ex)
        {
            Status(ex.Message);
        }
    }

    /// <summary>
    /// F2 and F3 open the product search for the current row. Any other key returns false, leaving
    /// it to the default grid navigation.
    /// </summary>
    private bool TryHandleGrdLinesSpecialKey(KeyEventArgs e)
    {
        if (e.Key != Key.F3 && e.Key != Key.F2)
        {
            return false;
        }

        e.Handled = true;
        _ = Dispatcher.InvokeAsync(async () => await OpenProductSearchForCurrentRowAsync().ConfigureAwait(true));
        return true;
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element to its cell and row, makes that cell
    /// current, opens the product search for the row, then returns to the clicked column.
    /// </summary>
    private void GrdLines_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        try
        {
            var cell = FindVisualParent<DataGridCell>(e.OriginalSource as DependencyObject);
            if (cell == null)
            {
                return;
            }

            var row = FindVisualParent<DataGridRow>(cell);
            if (row?.Item is not LineRow lineRow)
            {
                return;
            }

            var column = cell.Column;
            if (column == null)
            {
                return;
            }

            var rowIndex = row.GetIndex();
            var columnIndex = column.DisplayIndex;

            grdLines.CurrentCell = new DataGridCellInfo(lineRow, column);
            grdLines.SelectedCells.Clear();
            grdLines.SelectedCells.Add(grdLines.CurrentCell);
            e.Handled = true;

            _ = Dispatcher.InvokeAsync(async () =>
            {
                await OpenProductSearchForRowAsync(lineRow, false, false).ConfigureAwait(true);
                MoveToCell(rowIndex, Math.Max(0, columnIndex));
            });
        }
        catch
        {
            // Keep right-click behavior defensive; do not crash the dialog on grid layout edge cases.
        }
    }

    private static IPurchasingRepository ResolvePurchasingRepositoryOrThrow(ReceivePurchaseOrder receive)
        => ResolveDependencyOrThrow<IPurchasingRepository>(receive);

    private static IUnitOfWork ResolveUnitOfWorkOrThrow(ReceivePurchaseOrder receive)
        => ResolveDependencyOrThrow<IUnitOfWork>(receive);

    // ReceivePurchaseOrder keeps its repositories private; read the one the use case was built with.
    private static T ResolveDependencyOrThrow<T>(object owner) where T : class
    {
        // Picks the first instance field, public or not, whose type can be assigned to T. If
        // several match, the first one reflection lists wins.
        var field = owner.GetType()
            .GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
            .FirstOrDefault(f => typeof(T).IsAssignableFrom(f.FieldType));

        // Throws when no field matches or when the matching field is null.
        return field?.GetValue(owner) as T
            ?? throw new InvalidOperationException($"{typeof(T).Name} could not be resolved from {owner.GetType().Name}.");
    }

    /// <summary>
    /// Falls back to the ex-VAT cost when the inclusive cost is missing or not positive.
    /// </summary>
    private static decimal ResolveDefaultCostIncl(ProductDto product)
    {
        var costIncl = product.CostInclVat.GetValueOrDefault();
        return costIncl > 0m ? costIncl : product.CostExVat.GetValueOrDefault();
    }

    /// <summary>
    /// Falls back to the resolved inclusive cost. With CostExVat null and CostInclVat 115, both
    /// costs become 115.
    /// </summary>
    private static decimal ResolveDefaultCostExcl(ProductDto product, decimal costIncl)
    {
        var costExcl = product.CostExVat.GetValueOrDefault();
        return costExcl > 0m ? costExcl : costIncl;
    }

    /// <summary>
    /// Example: incl 115, excl 100, applicable gives 15. An equal or lower incl cost, or a product
    /// where VAT does not apply, gives 0.
    /// </summary>
    private static decimal ResolveDefaultTax(ProductDto product, decimal costIncl, decimal costExcl)
        => product.VatApplicable && costIncl > costExcl ? costIncl - costExcl : 0m;

    /// <summary>
    /// Checks the start element itself before its ancestors. Returns null when the root is reached
    /// without a match.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child is not null)
        {
            if (child is T match)
            {
                return match;
            }

            child = System.Windows.Media.VisualTreeHelper.GetParent(child);
        }

        return null;
    }
}
