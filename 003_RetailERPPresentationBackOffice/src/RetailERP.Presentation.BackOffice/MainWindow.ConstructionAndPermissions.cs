/*
 * Builds the back-office main window's shell: the constructor connects a window host that tracks
 * workspace windows, resolves a connection string into a host context, hides licence-gated menus
 * and titles the window from the selected company and licence tier. Menu click handlers first call
 * a permission gate, which shows a warning box and returns false on denial, and then build a list
 * of navigation items for a flyout. Item actions open workspace windows, most of them resolved
 * from a new dependency-injection scope that is disposed when the window closes or when creating
 * it throws. Each opened workspace window raises a pin counter, and the window's Closed handler
 * lowers it again on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RetailERP.Presentation.BackOffice.Modules;
using RetailERP.Presentation.BackOffice.Help;
using RetailERP.Presentation.BackOffice.Licence;
using RetailERP.Application.Security;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;
using RetailERP.Presentation.BackOffice.ViewModels;
using RetailERP.Presentation.BackOffice.Views.Accounting;
using RetailERP.Presentation.BackOffice.Views.Sales;
using RetailERP.Presentation.BackOffice.Views.MasterData;
using RetailERP.Presentation.BackOffice.Views.Inventory;
using RetailERP.Presentation.BackOffice.Views.Purchasing;
using RetailERP.Presentation.BackOffice.Views.Reporting;
using Microsoft.Extensions.DependencyInjection;

namespace RetailERP.Presentation.BackOffice;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tracks the hosted workspace windows and raises WindowsChanged, which drives the welcome
    /// panel's fade in or out.
    /// </summary>
    private readonly BackOfficeWindowHost _windowHost;
    /// <summary>
    /// Created once in the constructor; it holds this window and the connection string resolved
    /// from the application base directory.
    /// </summary>
    private readonly IRetailErpHostContext _hostContext;
    /// <summary>
    /// Exposed read-only through WasSwitchCompanyRequested.
    /// </summary>
    private bool _switchCompanyRequested;
    private DispatcherTimer? _flyoutCloseTimer;
    /// <summary>
    /// Counts the open workspace windows that keep the flyout pinned: it rises once per opened
    /// window, falls once per close and never goes below zero.
    /// </summary>
    private int _flyoutPinnedByWorkspace;
    private string? _openPrimaryFlyoutKey;
    private string? _openSecondaryFlyoutKey;
    private const int FlyoutCloseDelayMs = 850;

    /// <summary>
    /// Keeps an item when its required permission list is null or empty, or when the current user
    /// passes at least one key in it. For example, an item requiring {"a","b"} stays if only "b"
    /// passes. The result is a new list in the original order.
    /// </summary>
    private IReadOnlyList<NavItem> FilterNavItems(IReadOnlyList<NavItem> items) =>
        items
            .Where(item => item.RequiredAnyPermissions == null ||
                           item.RequiredAnyPermissions.Length == 0 ||
                           item.RequiredAnyPermissions.Any(CanAccessPermission))
            .ToList();

    public bool WasSwitchCompanyRequested => _switchCompanyRequested;

    public MainWindow()
    {
        // This must run first, because the window host needs MinimizedWindowsPanel and
        // WorkspaceTaskbarHost, and the licence menu code needs the menu items, all of which come
        // from the XAML load.
        InitializeComponent();
        _windowHost = new BackOfficeWindowHost(this, MinimizedWindowsPanel, WorkspaceTaskbarHost);
        // Any change in the set of hosted windows re-checks whether the welcome panel should be
        // shown.
        _windowHost.WindowsChanged += (_, _) => UpdateWelcomeVisibility();
        // The connection string is resolved with null as the first argument and the executable's
        // base directory as the second.
        _hostContext = new RetailErpHostContext
        {
            MainWindow = this,
            ConnectionString = RetailERP.Infrastructure.Configuration.RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory)
        };
        ApplyLicenceMenuVisibility();
        WireFlyoutHoverNavigation();
        // Falls back to "No company" when the company session has no selection.
        var company = RetailERP.Application.Companies.CompanySession.HasSelection
            ? RetailERP.Application.Companies.CompanySession.DisplayName
            : "No company";
        // Free Lite licences show only the company name; every other tier appends the tier's
        // display name.
        Title = LicenceFeatureService.IsLiteFree
            ? $"Silica Accounts Lite — {company}"
            : $"Silica Accounts Lite — {company} — {LicenceFeatureService.TierDisplay}";

        Help.HelpContextHelper.Attach(this, "intro");
        // ShowWelcome closes any flyout, so the window starts with no flyout open.
        ShowWelcome();
    }

    /// <summary>
    /// The flyout is pinned before the window is handed to the host, so the pin count also covers
    /// windows that the host opens.
    /// </summary>
    private void OpenWorkspaceWindow(Window window, string? title = null)
    {
        PinFlyoutForWorkspace(window);
        _windowHost.Open(window, title);
    }

    /// <summary>
    /// If the host already holds a window of type T, TryFocusExisting returns true and the create
    /// factory is never called, so no second instance is built.
    /// </summary>
    private void OpenWorkspaceWindowSingleInstance<T>(Func<T> create, string? title = null)
        where T : Window
    {
        if (_windowHost.TryFocusExisting<T>())
            return;

        OpenWorkspaceWindow(create(), title);
    }

    /// <summary>
    /// Pinning also cancels any pending flyout close. The decrement is queued with BeginInvoke so
    /// it runs after the current Closed processing. The greater-than-zero guard keeps the counter
    /// from going negative.
    /// </summary>
    private void PinFlyoutForWorkspace(Window window)
    {
        _flyoutPinnedByWorkspace++;
        CancelFlyoutClose();
        window.Closed += (_, _) =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (_flyoutPinnedByWorkspace > 0)
                    _flyoutPinnedByWorkspace--;
            });
        };
    }

    private void MenuHelp_Click(object sender, RoutedEventArgs e) => Help.HelpNavigation.Open(this, "intro");

    private void MenuHelpAccountingBasics_Click(object sender, RoutedEventArgs e)
        => Help.HelpNavigation.Open(this, "accounting-basics");

    private void MenuHelpMonthEnd_Click(object sender, RoutedEventArgs e)
        => Help.HelpNavigation.Open(this, "month-end-howto");

    private void MenuHelpYearEnd_Click(object sender, RoutedEventArgs e)
        => Help.HelpNavigation.Open(this, "year-end-howto");

    private void MenuHelpKeyboard_Click(object sender, RoutedEventArgs e)
        => Help.HelpNavigation.Open(this, "keyboard");

    private void MenuHelpTroubleshooting_Click(object sender, RoutedEventArgs e)
        => Help.HelpNavigation.Open(this, "troubleshooting");

    /// <summary>
    /// Each menu item is null-checked before use. A licence flag switches its item between Visible
    /// and Collapsed; Collapsed also gives up the layout space. The backup menu is set visible
    /// whatever the licence.
    /// </summary>
    private void ApplyLicenceMenuVisibility()
    {
        if (MenuWorkshop != null)
            MenuWorkshop.Visibility = LicenceFeatureService.HasWorkshop
                ? Visibility.Visible
                : Visibility.Collapsed;

        if (MenuPos != null)
            MenuPos.Visibility = LicenceFeatureService.HasPos
                ? Visibility.Visible
                : Visibility.Collapsed;

        if (MenuPayroll != null)
            MenuPayroll.Visibility = LicenceFeatureService.HasPayroll
                ? Visibility.Visible
                : Visibility.Collapsed;

        if (MenuBackup != null)
            MenuBackup.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Public entry point so that child windows can return the shell to its welcome state.
    /// </summary>
    public void ShowWelcomeFromChild() => ShowWelcome();

    private void ShowWelcome()
    {
        CloseFlyout();
    }

    /// <summary>
    /// The welcome panel shows only when both flyout columns have zero width and the host has no
    /// windows on screen.
    /// </summary>
    private void UpdateWelcomeVisibility()
    {
        if (WelcomePanel == null)
            return;

        var flyoutCollapsed = FlyoutColumn.Width.Value <= 0 && SecondaryFlyoutColumn.Width.Value <= 0;
        var show = flyoutCollapsed && !_windowHost.HasWindowsOnScreen;
        var targetOpacity = show ? 1.0 : 0.0;

        // Visibility is set before the fade-in starts, so the 220 ms animation is seen rather than
        // running on a hidden panel.
        if (show)
            WelcomePanel.Visibility = Visibility.Visible;

        var fade = new DoubleAnimation(targetOpacity, TimeSpan.FromMilliseconds(show ? 220 : 120));
        // On a 120 ms fade-out the panel is hidden only once the animation completes, and only if
        // opacity is still near zero. This keeps a fade-in that started in the meantime from being
        // cut off by a hide.
        if (!show)
            fade.Completed += (_, _) =>
            {
                if (WelcomePanel.Opacity <= 0.01)
                    WelcomePanel.Visibility = Visibility.Hidden;
            };

        WelcomePanel.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// Any exception from the session getter counts as "no user", so the permission checks deny
    /// access instead of throwing.
    /// </summary>
    private static UserContext? ResolveCurrentUserContext()
    {
        try { return CurrentUserSession.Current; } catch { return null; }
    }

    /// <summary>
    /// Requires an enabled user who holds at least one of the listed keys. These keys are checked
    /// through user.HasPermission directly rather than through the PermissionEvaluator that the
    /// other gates use.
    /// </summary>
    private static bool CanOpenMasterData()
    {
        var user = ResolveCurrentUserContext();
        if (user == null || !user.IsEnabled) return false;

        return HasAnyPermission(user,
            "core.user_management",
            "core.system_setup_access",
            "core.company_parameters_access",
            "core.import_export_user_rights",
            "master.customer_maintenance",
            "master.supplier_maintenance",
            "master.product_maintenance",
            "reporting.audit_trail"
        );
    }

    /// <summary>
    /// A null or empty key list returns false; otherwise the first matching key returns true.
    /// </summary>
    private static bool HasAnyPermission(UserContext user, params string[] permissionKeys)
    {
        if (permissionKeys == null || permissionKeys.Length == 0) return false;
        foreach (var key in permissionKeys)
        {
            if (user.HasPermission(key)) return true;
        }
        return false;
    }

    /// <summary>
    /// Blank keys are denied before the evaluator is called. The user may be null and is passed to
    /// evaluator.Can as it is. The evaluator is resolved from App.Services on every call.
    /// </summary>
    private bool CanAccessPermission(string permissionKey)
    {
        if (string.IsNullOrWhiteSpace(permissionKey)) return false;
        var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
        var user = ResolveCurrentUserContext();
        return evaluator.Can(user, permissionKey);
    }

    /// <summary>
    /// On denial the warning box is owned by this window, so it is modal to the shell. The caller
    /// must stop when the result is false.
    /// </summary>
    private bool EnsurePermission(string title, string denialMessage, string permissionKey)
    {
        if (CanAccessPermission(permissionKey))
            return true;

        MessageBox.Show(this, denialMessage, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// A null key array and a list with no granted key both end in the warning box; the first
    /// granted key returns true at once.
    /// </summary>
    private bool EnsureAnyPermission(string title, string denialMessage, params string[] permissionKeys)
    {
        if (permissionKeys != null)
        {
            foreach (var permissionKey in permissionKeys)
            {
                if (CanAccessPermission(permissionKey))
                    return true;
            }
        }

        MessageBox.Show(this, denialMessage, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Any one of the five inventory keys opens the module.
    /// </summary>
    private bool EnsureInventoryModuleAccess()
        => EnsureAnyPermission("Inventory", "You do not have permission to access Inventory.",
            "inventory.stock_movement_view",
            "inventory.grv_all",
            "inventory.stock_transfer",
            "inventory.stock_adjustment",
            "inventory.stock_take");

    /// <summary>
    /// Any single sales key opens the module, including override-only rights such as
    /// allow_price_override.
    /// </summary>
    private bool EnsureSalesModuleAccess()
        => EnsureAnyPermission("Sales", "You do not have permission to access Sales.",
            "sales.enter_order",
            "sales.amend_order",
            "sales.cancel_order",
            "sales.approve_order",
            "sales.list_orders",
            "sales.order_analysis",
            "sales.credit_note",
            "sales.allow_negative_stock",
            "sales.allow_price_override",
            "sales.allow_discount_override");

    /// <summary>
    /// Three checks run in order: the evaluator's customer-receipt rule, then debtor statements,
    /// then general ledger. Any one of them is enough, and the warning box appears only if all
    /// three fail.
    /// </summary>
    private bool EnsureDebtorsModuleAccess()
    {
        var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
        var user = ResolveCurrentUserContext();
        if (evaluator.CanEnterCustomerReceipts(user))
            return true;
        if (CanAccessPermission("reporting.debtor_statements"))
            return true;
        if (CanAccessPermission("reporting.general_ledger"))
            return true;

        MessageBox.Show(this, "You do not have permission to access Debtors.", "Debtors", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Goods received, purchase order, supplier payment and creditor or ledger reporting rights
    /// each open this module on their own.
    /// </summary>
    private bool EnsureSuppliersModuleAccess()
        => EnsureAnyPermission("Suppliers / Creditors", "You do not have permission to access Suppliers / Creditors.",
            "inventory.grv_all",
            "inventory.supplier_grv",
            "inventory.import_grv",
            "inventory.branch_ho_grv",
            "purchasing.enter_po",
            "purchasing.amend_po",
            "purchasing.cancel_po",
            "purchasing.approve_po",
            "purchasing.supplier_payments",
            "reporting.creditor_balances",
            "reporting.general_ledger");

    /// <summary>
    /// Both cancelling and cleaning are gated on sales.cancel_order. The label is lowercased only
    /// in the message; for example, "Invoice" gives the title "Cancel Invoice" and the text "cancel
    /// invoice documents".
    /// </summary>
    private bool EnsureCancelSalesDocumentAccess(string documentLabel)
        => EnsurePermission($"Cancel {documentLabel}",
            $"You do not have permission to cancel {documentLabel.ToLowerInvariant()} documents.",
            "sales.cancel_order");

    private bool EnsureCreditNoteAccess()
        => EnsurePermission("Credit Note", "You do not have permission to post customer credit notes.", "sales.credit_note");

    private bool EnsureCleanSalesDocumentAccess(string documentLabel)
        => EnsurePermission($"Clean {documentLabel}",
            $"You do not have permission to clean {documentLabel.ToLowerInvariant()} documents.",
            "sales.cancel_order");

    /// <summary>
    /// Any one ledger posting or accounting report key opens Accounting.
    /// </summary>
    private bool EnsureAccountingModuleAccess()
        => EnsureAnyPermission("Accounting", "You do not have permission to access Accounting.",
            "ledger.journal_entry",
            "ledger.standard_journal",
            "ledger.bank_reconciliation",
            "ledger.bank_transfers",
            "ledger.ledger_maintenance",
            "reporting.trial_balance",
            "reporting.general_ledger",
            "reporting.creditor_balances",
            "reporting.debtor_statements",
            "reporting.vat_summary",
            "reporting.sars_compliance",
            "reporting.audit_trail");

    /// <summary>
    /// Checks only that an enabled user is signed in; no specific permission key is needed.
    /// </summary>
    private bool EnsureActiveUserModuleAccess(string moduleTitle)
    {
        var user = ResolveCurrentUserContext();
        if (user != null && user.IsEnabled)
            return true;

        MessageBox.Show(this, $"You do not have permission to access {moduleTitle}.", moduleTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private void MenuMasterData_Click(object sender, RoutedEventArgs e)
    {
        // The Master Data gate uses CanOpenMasterData, so the user's enabled flag is checked as
        // well as the keys.
        if (!CanOpenMasterData())
        {
            MessageBox.Show(this, "You do not have permission to access Master Data.", "Master Data", MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var navItems = new List<NavItem>
        {
            new("Company / Branch", "Define the operating entity and branch settings.", ShowCompanySetup),
            new("Email / SMTP Settings", "Configure SMTP for emailing invoices, statements and other documents.", ShowEmailSettings)
        };

        // User Permissions and User Activity appear only when the licence allows more than one
        // user, placed between Email Settings and Audit Trail. For example, MaxUsers of 1 gives a
        // flyout without them.
        if (LicenceFeatureService.MaxUsers > 1)
        {
            navItems.Add(new("User Permissions", "Open the permissions matrix for user rights review.", ShowPermissions));
            navItems.Add(new("User Activity", "Transactions posted by user and date.", ShowUserActivityReport));
        }

        navItems.AddRange(new List<NavItem>
        {
            new("Audit Trail", "Period-scoped audit log of all accounting actions.", ShowAuditTrail),
            new("Customers", "Create and maintain customer records.", ShowCustomers),
            new("Suppliers", "Create and maintain supplier records.", ShowSuppliers),
            new("Products / Categories", "Create products and assign categories.", ShowProducts),
            new("Tax Rates / Payment Methods", "Configure tax and payment types.", ShowTaxRatesPaymentMethods),
            new("Data Import / Export",
                "Import data from external systems or export to Excel.",
                ShowDataImportWizard),
            new("Database Backup / Restore",
                "Back up company databases to USB, or restore after a drive failure.",
                ShowDatabaseBackupRestore)
        });

        OpenFlyout("Master Data", "Set up the core reference data used across the system", navItems);
    }

    private void MenuInventory_Click(object sender, RoutedEventArgs e)
    {
        // Individual items repeat their own narrower checks, because passing the module gate here
        // does not guarantee every item's key.
        if (!EnsureInventoryModuleAccess())
            return;

        var navItems = new List<NavItem>
        {
            new("Stock Enquiry", "View current stock by product/location.", ShowStockOnHand),
            new("Stock Corrections", "Record and review stock corrections and movements.", ShowStockMovements),
            new("Stock Valuation", "View stock on hand valued at cost (pricing review).", ShowStockValuation),
            new("Purchase Price Correction", "Look up by SKU, correct purchase price, and recalculate sell price from markup or margin.", ShowPurchasePriceCorrection),
            new("Stock Adjustments", "Perform stock adjustments.", ShowStockAdjustments),
            new("Item Transfers", "Transfer stock between locations.", ShowItemTransfers),
            new("Stock Take", "Count stock and update quantities.", OpenStockTakeWindow)
        };

        // The serial-number item is added only for licences with serial tracking, and it comes
        // before the Reporting entry.
        if (LicenceFeatureService.HasSerialTracking)
            navItems.Add(new("Serial Number Enquiry", "Look up serial numbers, status, and movement history.", ShowSerialEnquiry));

        // Reporting is kept last and opens its secondary flyout on hover rather than on click.
        navItems.Add(new("Reporting", "Open inventory reporting.", ShowInventoryReportsSecondaryFlyout)
        {
            OpensSecondaryOnHover = true
        });

        OpenFlyout(
            "Inventory",
            "Operational stock control, stock take, and inventory reporting",
            navItems);
    }

    private void ShowStockOnHand()
    {
        if (!EnsurePermission("Stock On Hand", "You do not have permission to access Stock On Hand.", "inventory.stock_movement_view"))
            return;

        // The flyout is collapsed only after the permission check passes, so a denied user keeps
        // the open menu.
        CollapseToFlyout();
        var window = new Views.Inventory.StockOnHandView();
        OpenWorkspaceWindow(window);
    }

    private void ShowStockMovements()
    {
        if (!EnsureAnyPermission("Stock Movements", "You do not have permission to access Stock Movements.",
                "inventory.stock_movement_view",
                "inventory.grv_all",
                "inventory.stock_transfer",
                "inventory.stock_adjustment",
                "inventory.stock_take"))
        {
            return;
        }

        CollapseToFlyout();
        // The scope owns the window's scoped services for the window's whole life: Closed disposes
        // it. If resolving or opening throws, the catch disposes it and rethrows, so the scope is
        // not leaked and the error still reaches the caller.
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<Views.Inventory.StockMovementsView>();
            window.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(window);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    private void ShowStockValuation()
    {
        // Gated by the same five keys as Stock Movements.
        if (!EnsureAnyPermission("Stock Valuation", "You do not have permission to access Stock Valuation.",
                "inventory.stock_movement_view",
                "inventory.grv_all",
                "inventory.stock_transfer",
                "inventory.stock_adjustment",
                "inventory.stock_take"))
        {
            return;
        }

        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<Views.Inventory.StockValuationWindow>();
            window.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(window);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    private void ShowPurchasePriceCorrection()
    {
        // Uses the whole inventory module gate rather than one specific key.
        if (!EnsureInventoryModuleAccess())
            return;

        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<PurchasePriceCorrectionWindow>();
            window.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(window);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    private void ShowStockAdjustments()
    {
        // Either the adjustment right or the movement-view right is enough.
        if (!EnsureAnyPermission("Stock Adjustments", "You do not have permission to access Stock Adjustments.",
                "inventory.stock_adjustment",
                "inventory.stock_movement_view"))
        {
            return;
        }

        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<Views.Inventory.StockAdjustmentsWindow>();
            window.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(window);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    private void ShowItemTransfers()
    {
        // Needs the one transfer key; the module gate's other inventory keys do not grant it.
        if (!EnsurePermission("Item Transfers", "You do not have permission to access Item Transfers.", "inventory.stock_transfer"))
            return;

        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<Views.Inventory.ItemTransfersWindow>();
            window.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(window);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    private void OpenStockTakeWindow()
    {
        // Stock take is the only right that opens this window.
        if (!EnsurePermission("Stock Take", "You do not have permission to access Stock Take.", "inventory.stock_take"))
            return;

        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<Views.Inventory.StockTakeWindow>();
            window.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(window);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    /// <summary>
    /// These report items run no permission check of their own; access rests on the Inventory
    /// module gate that opened the parent flyout.
    /// </summary>
    private void ShowInventoryReportsSecondaryFlyout()
    {
        OpenSecondaryFlyout(
            "Inventory Reporting",
            "Stock lists and valuation reports",
            new List<NavItem>
            {
                new("Stock Price List", "Print sell prices for all stock items.", ShowStockPriceListReport),
                new("Stock Item List", "Full stock item listing with quantities.", ShowStockItemListReport),
                new("Stock Replenishment", "Sales velocity analysis with 14-day order recommendations.", ShowStockReplenishmentReport)
            });
    }

    /// <summary>
    /// Opened from the Sales flyout, so the Sales module gate has already run.
    /// </summary>
    private void ShowSalesReportsSecondaryFlyout()
    {
        OpenSecondaryFlyout(
            "Sales Reporting",
            "Analyse posted sales and invoices",
            new List<NavItem>
            {
                new("Sales Register", "All invoices and sales by date with totals.", ShowSalesRegisterReport),
                new("Quantity Sold by Product", "Quantities sold per SKU (sale movements only).", ShowSalesSummaryReport)
            });
    }

    private void ShowStockPriceListReport()
    {
        // On success the scope is not disposed here but handed to OpenReportWorkspace, together
        // with a callback that reopens the inventory reporting flyout. It is disposed here only if
        // resolving or opening throws.
        var scope = App.Services.CreateScope();
        try
        {
            var vm = scope.ServiceProvider.GetRequiredService<Views.Inventory.StockPriceListWindow>();
            OpenReportWorkspace(vm, ShowInventoryReportsSecondaryFlyout, scope);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    private void ShowStockReplenishmentReport()
    {
        var scope = App.Services.CreateScope();
        try
        {
            var vm = scope.ServiceProvider.GetRequiredService<Views.Inventory.StockReplenishmentWindow>();
            OpenReportWorkspace(vm, ShowInventoryReportsSecondaryFlyout, scope);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    private void ShowSalesSummaryReport()
    {
        var scope = App.Services.CreateScope();
        try
        {
            // This window is resolved from the Inventory views namespace, but its callback returns
            // to the Sales reporting flyout rather than the inventory one.
            var vm = scope.ServiceProvider.GetRequiredService<Views.Inventory.SalesSummaryWindow>();
            OpenReportWorkspace(vm, ShowSalesReportsSecondaryFlyout, scope);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    private void ShowStockItemListReport()
    {
        var scope = App.Services.CreateScope();
        try
        {
            var vm = scope.ServiceProvider.GetRequiredService<Views.Inventory.StockItemListWindow>();
            OpenReportWorkspace(vm, ShowInventoryReportsSecondaryFlyout, scope);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    private void MenuSales_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureSalesModuleAccess())
            return;

        const string title = "Sales";
        const string subtitle = "Quotation → Sales Order → Invoice, or Quotation → Proforma → Invoice";

        // Quotation, Sales Order, Proforma and Invoice each open a secondary flyout on hover, in
        // workflow order.
        var navItems = new List<NavItem>();

        navItems.Add(new("Quotation", "Quotation actions and workflow.", OpenQuotationSecondaryFlyout)
        {
            OpensSecondaryOnHover = true
        });

        navItems.Add(new("Sales Order", "Sales Order actions and workflow.", OpenSalesOrderSecondaryFlyout)
        {
            OpensSecondaryOnHover = true
        });

        navItems.Add(new("Proforma Invoice", "Proforma actions and workflow (bypasses Sales Order).", OpenProformaSecondaryFlyout)
        {
            OpensSecondaryOnHover = true
        });

        navItems.Add(new("Invoice", "Invoice actions and workflow.", OpenInvoiceSecondaryFlyout)
        {
            OpensSecondaryOnHover = true
        });

        // Reprint is the only item built with trailing permission keys: list, enter, amend orders
        // and credit notes.
        navItems.Add(new("Reprint Document", "Preview and reprint Quotation, Sales Order, Proforma, Invoice, or Credit Note.",
            ShowReprintDocumentWindow, "sales.list_orders", "sales.enter_order", "sales.amend_order", "sales.credit_note"));

        // Reporting is kept last, matching the Inventory flyout.
        navItems.Add(new("Reporting", "Sales register and summary reports.", ShowSalesReportsSecondaryFlyout)
        {
            OpensSecondaryOnHover = true
        });

        OpenFlyout(title, subtitle, navItems);
    }
}
