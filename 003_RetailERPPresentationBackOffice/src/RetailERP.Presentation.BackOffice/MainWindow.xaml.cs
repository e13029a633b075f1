/*
 * Drives the back-office main window's navigation: permission-gated launchers for workspace
 * windows, a two-level hover flyout menu, and a company switch that logs the user out. Launchers
 * that resolve a window from a new dependency-injection scope keep that scope alive until the
 * window's Closed event, and dispose it at once if resolving or opening throws. The flyouts share
 * state: _openPrimaryFlyoutKey and _openSecondaryFlyoutKey, the two column widths (0 means closed,
 * 320 means open), DimOverlay, and a one-shot close timer. A positive _flyoutPinnedByWorkspace
 * suppresses every timed close. WireFlyoutHoverNavigation must run before hover-driven closing
 * works, because ScheduleFlyoutClose does nothing while the timer is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Application.Companies;
using RetailERP.Infrastructure.Persistence;
using MenuItem = System.Windows.Controls.MenuItem;
using Window = System.Windows.Window;
using WinMenuItem = System.Windows.Controls.MenuItem;
using WinClipboard = System.Windows.Clipboard;
using WinOrientation = System.Windows.Controls.Orientation;
using WinButton = System.Windows.Controls.Button;
using WinTextBlock = System.Windows.Controls.TextBlock;
using WinVisibility = System.Windows.Visibility;
using WinMessageBoxButton = System.Windows.MessageBoxButton;
using WinMessageBoxImage = System.Windows.MessageBoxImage;
using WinMessageBoxResult = System.Windows.MessageBoxResult;

namespace RetailERP.Presentation.BackOffice;

public partial class MainWindow : Window
{
    private void ShowAuditTrail()
    {
        if (!EnsurePermission("Audit Trail", "You do not have permission to access Audit Trail.", "reporting.audit_trail")) return;
        CollapseToFlyout();
        // The scope is not in a using block because the window outlives this method. The Closed
        // handler disposes it, and the catch disposes it only when resolving or opening fails,
        // then rethrows.
        var scope = App.Services.CreateScope();
        try
        {
            var win = scope.ServiceProvider.GetRequiredService<Views.Reporting.AuditTrailWindow>();
            win.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(win);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    private void ShowOwnerDrawings()
    {
        CollapseToFlyout();
        // Same scope lifetime as ShowAuditTrail: the scope is disposed when the window closes, or
        // immediately if opening throws.
        var scope = App.Services.CreateScope();
        try
        {
            var win = scope.ServiceProvider.GetRequiredService<Views.Accounting.OwnerDrawingsWindow>();
            win.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(win);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }
    private void MenuClose_Click(object sender, RoutedEventArgs e) => Close();

    private async void MenuSwitchCompany_Click(object sender, RoutedEventArgs e)
    {
        // Anything other than Yes, including closing the box, cancels the switch.
        if (MessageBox.Show(
                "Log out and sign in to the other company?",
                "Switch Company",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;

        // The audit runs first because it reads CurrentUserSession.Current, which is cleared two
        // lines later. An audit failure is swallowed so the user is still returned to login.
        try { await RecordLogoutAuditAsync().ConfigureAwait(true); } catch { /* still return to login */ }
        CompanySession.RequestSwitchToOtherCompany();
        CurrentUserSession.Clear();
        // With explicit shutdown mode, closing this window does not end the application, so the
        // login flow can continue for the other company.
        System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        // The flag is set before Close() so it is already true by the time closing logic runs.
        _switchCompanyRequested = true;
        Close();
    }

    private static async System.Threading.Tasks.Task RecordLogoutAuditAsync()
    {
        var user = CurrentUserSession.Current;
        // Nothing is recorded for a disabled session or one without a real user id, such as after
        // a session has been cleared.
        if (!user.IsEnabled || user.UserId == Guid.Empty)
            return;

        // The recorder and the DbContext come from the same scope, so when both are scoped they
        // act on one context. SaveChangesAsync then persists what the recorder added.
        // ConfigureAwait(true) resumes on the UI thread.
        using var scope = App.Services.CreateScope();
        var audit = scope.ServiceProvider.GetRequiredService<AuditRecorder>();
        var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();
        await audit.RecordForUserAsync(
                user.UserId,
                user.UserName,
                "LoggedOut",
                "UserSession",
                user.UserId.ToString(),
                user.UserName,
                $"User {user.UserName} logged out to switch company")
            .ConfigureAwait(true);
        await db.SaveChangesAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The title doubles as the panel's identity key.
    /// </summary>
    private void OpenFlyout(string title, string subtitle, IReadOnlyList<NavItem> items)
    {
        CancelFlyoutClose();
        // Re-requesting the open panel, for example hovering Sales again while Sales is shown,
        // leaves the primary panel as it is and only drops any open submenu. The items are not
        // rebuilt.
        if (string.Equals(_openPrimaryFlyoutKey, title, StringComparison.Ordinal) && FlyoutColumn.Width.Value > 0)
        {
            CloseSecondaryFlyout();
            return;
        }

        FlyoutTitle.Text = title;
        FlyoutSubtitle.Text = subtitle;
        FlyoutItemsPanel.Children.Clear();

        // FilterNavItems decides which entries appear, so a panel can open with no buttons at all.
        foreach (var item in FilterNavItems(items))
            FlyoutItemsPanel.Children.Add(CreateFlyoutButton(item));

        FlyoutColumn.Width = new GridLength(320);
        _openPrimaryFlyoutKey = title;
        DimOverlay.Visibility = WinVisibility.Visible;
        // This runs after the primary width is set to 320, so CloseSecondaryFlyout sees the
        // primary as open and leaves DimOverlay visible.
        CloseSecondaryFlyout();
        UpdateWelcomeVisibility();
    }

    private void OpenSecondaryFlyout(string title, string subtitle, IReadOnlyList<NavItem> items)
    {
        CancelFlyoutClose();
        // Flyout buttons with OpensSecondaryOnHover re-invoke this on every mouse enter. The early
        // return stops the same submenu being cleared and rebuilt on each hover.
        if (string.Equals(_openSecondaryFlyoutKey, title, StringComparison.Ordinal) && SecondaryFlyoutColumn.Width.Value > 0)
            return;

        SecondaryFlyoutTitle.Text = title;
        SecondaryFlyoutSubtitle.Text = subtitle;
        SecondaryFlyoutItemsPanel.Children.Clear();

        foreach (var item in FilterNavItems(items))
            SecondaryFlyoutItemsPanel.Children.Add(CreateSecondaryFlyoutButton(item));

        SecondaryFlyoutColumn.Width = new GridLength(320);
        _openSecondaryFlyoutKey = title;
        DimOverlay.Visibility = WinVisibility.Visible;
        UpdateWelcomeVisibility();
    }

    /// <summary>
    /// Fully resets both levels: clears the buttons, zeroes both widths, nulls both keys and hides
    /// the overlay.
    /// </summary>
    private void CloseFlyout()
    {
        CancelFlyoutClose();
        FlyoutItemsPanel.Children.Clear();
        FlyoutColumn.Width = new GridLength(0);
        _openPrimaryFlyoutKey = null;
        CloseSecondaryFlyout();
        DimOverlay.Visibility = WinVisibility.Collapsed;
        UpdateWelcomeVisibility();
    }

    /// <summary>Close the secondary flyout before opening a chosen menu screen.</summary>
    private void CollapseToFlyout()
    {
        CancelFlyoutClose();
        CloseSecondaryFlyout();
    }

    /// <summary>
    /// Used for windows that should bring a menu panel back after they close. The optional scope is
    /// disposed on close, and any dispose error is ignored so the restore still runs.
    /// </summary>
    private void OpenFlyoutWorkspace(Window win, Action? restoreFlyout = null, IDisposable? scope = null)
    {
        CancelFlyoutClose();
        CollapseToFlyout();
        win.Closed += (_, _) =>
        {
            try { scope?.Dispose(); } catch { /* ignored */ }
            // BeginInvoke defers the restore until the Closed event has finished. The finally
            // block stops any close the timer scheduled meanwhile, so the restored panel is not
            // shut again straight away.
            Dispatcher.BeginInvoke(() =>
            {
                try { restoreFlyout?.Invoke(); }
                finally { CancelFlyoutClose(); }
            });
        };
        OpenWorkspaceWindow(win);
    }

    private void OpenReportWorkspace(Window win, Action? restoreReportsFlyout, IDisposable? scope = null)
        => OpenFlyoutWorkspace(win, restoreReportsFlyout, scope);

    private void CloseSecondaryFlyout()
    {
        SecondaryFlyoutItemsPanel.Children.Clear();
        SecondaryFlyoutColumn.Width = new GridLength(0);
        _openSecondaryFlyoutKey = null;
        // The overlay is hidden only when the primary panel is also closed, because it dims the
        // workspace behind whichever flyout is open.
        if (FlyoutColumn.Width.Value <= 0)
            DimOverlay.Visibility = WinVisibility.Collapsed;

        UpdateWelcomeVisibility();
    }

    private void CloseFlyout_Click(object sender, RoutedEventArgs e) => CloseFlyout();
    private void CloseSecondaryFlyout_Click(object sender, RoutedEventArgs e) => CloseSecondaryFlyout();

    private void WireFlyoutHoverNavigation()
    {
        // Give the user time to glide from the module bar to the sub-menu without it vanishing.
        _flyoutCloseTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(850),
        };
        // The timer is one-shot: it stops itself on the first tick. Even then, the panel stays
        // open if a workspace pins it or the pointer is still over the menu area.
        _flyoutCloseTimer.Tick += (_, _) =>
        {
            _flyoutCloseTimer.Stop();
            if (_flyoutPinnedByWorkspace > 0)
                return;
            if (!IsPointerOverNavChrome())
                CloseFlyout();
        };

        // Entering any navigation surface cancels a pending close. Leaving any of them restarts
        // the countdown, so moving between the bar and the panels never closes them.
        TopMenuBar.MouseEnter += (_, _) => CancelFlyoutClose();
        PrimaryFlyoutBorder.MouseEnter += (_, _) => CancelFlyoutClose();
        SecondaryFlyoutBorder.MouseEnter += (_, _) => CancelFlyoutClose();

        PrimaryFlyoutBorder.MouseLeave += (_, _) => ScheduleFlyoutClose();
        SecondaryFlyoutBorder.MouseLeave += (_, _) => ScheduleFlyoutClose();
        TopMenuBar.MouseLeave += (_, _) => ScheduleFlyoutClose();

        // Re-open a module's panel while its menu is hovered, so sweeping through the modules
        // works even after a previous close.
        WireModuleMenuHover(MenuMasterData, MenuMasterData_Click);
        // Each module is opened through its own click handler, so hovering and clicking produce
        // the same panel.
        WireModuleMenuHover(MenuInventory, MenuInventory_Click);
        WireModuleMenuHover(MenuSales, MenuSales_Click);
        WireModuleMenuHover(MenuDebtors, MenuDebtors_Click);
        WireModuleMenuHover(MenuSuppliersCreditors, MenuSuppliersCreditors_Click);
        WireModuleMenuHover(MenuAccounting, MenuAccounting_Click);
        WireModuleMenuHover(MenuFixedAssets, MenuFixedAssets_Click);

        // Single-action menus: entering them schedules closing the open panel.
        WireDismissOnHover(MenuWorkshop);
        // These menus have no panel of their own. Hovering them lets an open panel time out rather
        // than closing it at once.
        WireDismissOnHover(MenuPos);
        WireDismissOnHover(MenuPayroll);
        WireDismissOnHover(MenuBackup);
    }

    private void WireModuleMenuHover(MenuItem menu, RoutedEventHandler openHandler)
    {
        // The menu is passed on as the sender, and a fresh RoutedEventArgs stands in for a real
        // click.
        menu.MouseEnter += (s, _) =>
        {
            CancelFlyoutClose();
            openHandler(s, new RoutedEventArgs());
        };
        menu.MouseLeave += (_, _) => ScheduleFlyoutClose();
    }

    private void WireDismissOnHover(MenuItem? menu)
    {
        // A null menu is tolerated and simply left unwired.
        if (menu is null) return;
        menu.MouseEnter += (_, _) =>
        {
            if (_flyoutPinnedByWorkspace > 0)
                return;
            // Only an open primary panel triggers a close. A secondary panel without a primary is
            // not scheduled here.
            if (FlyoutColumn.Width.Value > 0)
                ScheduleFlyoutClose();
        };
    }

    private void ScheduleFlyoutClose()
    {
        if (_flyoutPinnedByWorkspace > 0)
            return;
        // Nothing is open, so there is nothing to close.
        if (FlyoutColumn.Width.Value <= 0 && SecondaryFlyoutColumn.Width.Value <= 0)
            return;
        // Before WireFlyoutHoverNavigation has created the timer, scheduling is a silent no-op.
        if (_flyoutCloseTimer is null)
            return;
        // Stop then Start restarts the full 850 ms countdown instead of keeping the time already
        // elapsed.
        _flyoutCloseTimer.Stop();
        _flyoutCloseTimer.Start();
    }

    private void CancelFlyoutClose() => _flyoutCloseTimer?.Stop();

    private bool IsPointerOverNavChrome()
    {
        if (TopMenuBar.IsMouseOver || PrimaryFlyoutBorder.IsMouseOver || SecondaryFlyoutBorder.IsMouseOver)
            return true;

        // With the primary panel closed, only the direct hit test above can keep the menu open.
        if (FlyoutColumn.Width.Value <= 0)
            return false;

        // Moving diagonally from the menu to the flyout passes over neither control; keep the
        // flyout open through that gap instead of snapping it shut.
        var pos = System.Windows.Input.Mouse.GetPosition(this);
        // Example: primary 320 wide and secondary open at 320 give shellWidth 640, so any pointer
        // X up to 688 counts as over the chrome. With a 30-high menu bar, any Y up to 38 counts
        // too.
        var shellWidth = FlyoutColumn.ActualWidth +
                         (SecondaryFlyoutColumn.Width.Value > 0 ? SecondaryFlyoutColumn.ActualWidth : 0);
        var menuBottom = TopMenuBar.ActualHeight + 8;
        if (pos.Y <= menuBottom)
            return true;
        // The 48-pixel margin to the right of the panels and the 8-pixel band under the bar form a
        // tolerance zone. Leaving the menu diagonally inside it does not close anything.
        if (pos.X <= shellWidth + 48)
            return true;
        return false;
    }

    private WinButton CreateFlyoutButton(NavItem item)
    {
        var text = new WinTextBlock
        {
            Text = item.Title,
            Foreground = System.Windows.Media.Brushes.Black,
            FontWeight = FontWeights.Bold,
            FontSize = 14,
        };

        var button = new WinButton
        {
            Content = text,
            Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(8, 6, 8, 6),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Height = 34,
            ToolTip = item.Description,
        };

        // Hovering an entry that owns a submenu opens that submenu immediately. Hovering a plain
        // entry drops any submenu left open by a sibling entry.
        button.MouseEnter += (_, _) =>
        {
            CancelFlyoutClose();
            if (item.OpensSecondaryOnHover)
                item.OnClick();
            else
                CloseSecondaryFlyout();
        };
        button.Click += (_, _) => item.OnClick();
        return button;
    }

    private WinButton CreateSecondaryFlyoutButton(NavItem item)
    {
        var text = new WinTextBlock
        {
            Text = item.Title,
            Foreground = System.Windows.Media.Brushes.Black,
            FontWeight = FontWeights.Bold,
            FontSize = 14,
        };

        var button = new WinButton
        {
            Content = text,
            Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(8, 6, 8, 6),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Height = 34,
            ToolTip = item.Description,
        };

        // Submenu entries only keep the panels alive on hover; they act only on click.
        button.MouseEnter += (_, _) => CancelFlyoutClose();
        button.Click += (_, _) => item.OnClick();
        return button;
    }
    private void ShowCustomers()
    {
        // Any one of the listed permissions is enough to open the screen.
        if (!EnsureAnyPermission(
                "Customers",
                "You do not have permission to access Customers.",
                "master.customer_maintenance",
                "receipts.enter_payments",
                "reporting.debtor_statements",
                "reporting.general_ledger"))
            return;

        // A plain window wraps the view. No scope is created, so OpenFlyoutWorkspace gets none to
        // dispose.
        var win = new Window { Title = "Customers", Width = 1200, Height = 750, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new Views.MasterData.CustomersView() };
        // After the window closes, the Master Data panel is reopened by calling its click handler.
        OpenFlyoutWorkspace(win, restoreFlyout: () => MenuMasterData_Click(MenuMasterData, new RoutedEventArgs()));
    }

    private void ShowSuppliers()
    {
        if (!EnsureAnyPermission(
                "Suppliers",
                "You do not have permission to access Suppliers.",
                "master.supplier_maintenance",
                "purchasing.supplier_payments",
                "reporting.creditor_balances",
                "reporting.general_ledger"))
            return;

        var win = new Window { Title = "Suppliers", Width = 1200, Height = 750, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new Views.MasterData.SuppliersView() };
        OpenFlyoutWorkspace(win, restoreFlyout: () => MenuMasterData_Click(MenuMasterData, new RoutedEventArgs()));
    }

    private void ShowProducts()
    {
        // This screen needs the single product-maintenance permission.
        if (!EnsurePermission("Products", "You do not have permission to access Products.", "master.product_maintenance")) return;
        var win = new Views.MasterData.ProductsWindow();
        OpenFlyoutWorkspace(win, restoreFlyout: () => MenuMasterData_Click(MenuMasterData, new RoutedEventArgs()));
    }

    private async void ShowCompanySetup()
    {
        if (!EnsureAnyPermission(
                "Company Setup",
                "You do not have permission to access Company Setup.",
                "core.company_parameters_access",
                "core.system_setup_access",
                "core.user_management"))
            return;
        // Unlike most launchers, this closes both flyout levels, not just the submenu.
        CloseFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var sp = scope.ServiceProvider;
            var settingsRepo = sp.GetRequiredService<ICompanySettingsRepository>();
            // The completion flag decides the mode: mandatory modal setup if it is false, an
            // ordinary workspace window if it is true.
            var setupComplete = await settingsRepo.IsInitialSetupCompleteAsync().ConfigureAwait(true);

            var win = sp.GetRequiredService<Views.Setup.CompanySetupWindow>();
            win.Owner = this;

            if (!setupComplete)
            {
                // In mandatory mode, ShowDialog blocks, so the scope can be disposed right after
                // it returns. A true result means the user saved.
                win.IsMandatoryInitialSetup = true;
                var saved = win.ShowDialog() == true;
                scope.Dispose();
                if (saved)
                {
                    // The sign-out advice appears only after a successful save. Cancelling
                    // mandatory setup returns silently.
                    System.Windows.MessageBox.Show(
                        "Company setup is complete." + Environment.NewLine + Environment.NewLine +
                        "Please sign out and sign in again with the user account and password you created.",
                        "Silica Accounts Lite",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
                return;
            }

            // For completed setups the scope is held until the modeless window closes.
            win.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(win);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    private void ShowEmailSettings()
    {
        if (!EnsureAnyPermission(
                "Email / SMTP Settings",
                "You do not have permission to change email settings.",
                "core.company_parameters_access",
                "core.system_setup_access",
                "core.user_management"))
            return;
        CloseFlyout();
        // The window opens as a modal dialog on this window, so no workspace tracking or scope
        // handling is needed.
        var win = new Views.Setup.EmailSettingsWindow { Owner = this };
        win.ShowDialog();
    }

    private void ShowPermissions()
    {
        if (!EnsurePermission("User Permissions", "You do not have permission to manage user permissions.", "core.user_management")) return;
        CollapseToFlyout();
        // Created directly rather than from the container, so there is no scope to manage.
        var win = new Views.Setup.PermissionsWindow { Owner = this };
        OpenWorkspaceWindow(win);
    }

    private void ShowAccounts()
    {
        if (!EnsureAnyPermission(
                "Chart of Accounts",
                "You do not have permission to access the Chart of Accounts.",
                "ledger.ledger_maintenance",
                "reporting.account_list"))
            return;
        CollapseToFlyout();
        // BrowseMode opens the lookup window to browse the chart of accounts.
        var win = new Views.Accounting.ChartOfAccountsLookupWindow
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            BrowseMode = true,
        };
        OpenWorkspaceWindow(win);
    }

    private void ShowTaxRatesPaymentMethods()
    {
        if (!EnsureAnyPermission(
                "Tax Rates / Payment Methods",
                "You do not have permission to configure tax rates or payment methods.",
                "core.company_parameters_access",
                "core.system_setup_access",
                "master.allow_vat_change"))
            return;
        CollapseToFlyout();
        // Access needs any of the setup permissions or the VAT-change permission.
        var win = new Views.MasterData.TaxRatesPaymentMethodsWindow
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        OpenWorkspaceWindow(win);
    }

    private void ShowJournalEntries()
    {
        if (!EnsureAnyPermission(
                "Journal Entries",
                "You do not have permission to access Journal Entries.",
                "ledger.journal_entry",
                "ledger.standard_journal"))
            return;
        CollapseToFlyout();
        // Journal entries open without an owner or flyout restore, through the shared workspace
        // opener.
        var win = new Views.Accounting.JournalEntriesWindow();
        OpenWorkspaceWindow(win);
    }

    private void ShowPurchaseOrders()
    {
        if (!EnsureAnyPermission(
                "Purchase Orders",
                "You do not have permission to access Purchase Orders.",
                "purchasing.enter_po",
                "purchasing.amend_po",
                "purchasing.cancel_po",
                "purchasing.approve_po"))
            return;
        CollapseToFlyout();
        // The window is built by the application-level factory instead of being resolved here.
        var win = App.PurchaseOrdersWindowFactory();
        OpenWorkspaceWindow(win);
    }

    private void ShowReceiveGrv()
    {
        // Goods receiving opens without a permission check here, through a factory that receives
        // this window.
        CollapseToFlyout();
        var win = App.ReceiveGrvDialogFactory(this);
        OpenWorkspaceWindow(win);
    }

    private void ShowReceiveSrv()
    {
        CollapseToFlyout();
        // Same as the goods receiving path, using the service receiving factory.
        var win = App.ReceiveSrvDialogFactory(this);
        OpenWorkspaceWindow(win);
    }

    private void ShowFinancialPeriodControl()
    {
        if (!EnsurePermission(
                "Month End / Period Close",
                "You do not have permission to manage financial periods.",
                "ledger.ledger_maintenance"))
            return;
        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            // Both use cases come from the scope, and the scope is disposed only when the window
            // closes. They therefore stay usable for as long as the window is open.
            var period = scope.ServiceProvider.GetRequiredService<RetailERP.Application.UseCases.Accounting.GetCurrentFinancialPeriod>();
            var close = scope.ServiceProvider.GetRequiredService<RetailERP.Application.UseCases.Accounting.CloseFinancialPeriod>();

            var win = new Views.Accounting.PeriodControlWindow(period, close)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            win.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(win);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    private void ShowSystemValidation()
    {
        if (!EnsureAnyPermission(
                "System Validation",
                "You do not have permission to run system validation.",
                "ledger.ledger_maintenance",
                "reporting.trial_balance",
                "reporting.general_ledger"))
            return;
        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            // The validation check is resolved from the scope and passed to the window. The scope
            // is released when the window closes.
            var check = scope.ServiceProvider.GetRequiredService<RetailERP.Application.UseCases.Accounting.RunSystemValidationCheck>();
            var win = new Views.Accounting.SystemValidationWindow(check)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            win.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(win);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    private void ShowReclassifyPaymentJournals()
    {
        if (!EnsureAnyPermission(
                "Reclassify Payment Journals",
                "You do not have permission to reclassify payment journals.",
                "ledger.journal_entry",
                "ledger.ledger_maintenance"))
            return;
        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            // The window is resolved from the container, and its scope ends with the Closed
            // handler below.
            var win = scope.ServiceProvider.GetRequiredService<Views.Accounting.ReclassifyPaymentJournalsWindow>();
            win.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(win);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    private void ShowOpeningBalances()
    {
        if (!EnsureAnyPermission(
                "Opening Balances",
                "You do not have permission to post opening balances.",
                "ledger.journal_entry",
                "ledger.ledger_maintenance"))
            return;
        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var win = scope.ServiceProvider.GetRequiredService<Views.Accounting.OpeningBalancesWindow>();
            // The owner is set after resolution because the container builds the window without
            // it.
            win.Owner = this;
            win.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(win);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    private void ShowTakeOnBalances()
    {
        if (!EnsureAnyPermission(
                "Debtor / Creditor Take-On",
                "You do not have permission to post opening balances.",
                "ledger.journal_entry",
                "ledger.ledger_maintenance"))
            return;
        CollapseToFlyout();
        // Uses the same permissions as Opening Balances but creates the window directly, without a
        // scope.
        var win = new Views.Accounting.TakeOnBalancesWindow { Owner = this };
        OpenWorkspaceWindow(win);
    }

    private void ShowDataImportWizard()
    {
        if (!EnsureAnyPermission(
                "Data Import / Export",
                "You do not have permission to import or export data.",
                "core.import_export_user_rights",
                "core.system_setup_access",
                "core.user_management"))
            return;
        CollapseToFlyout();
        // Import and export needs any one of the three core permissions.
        var win = new Views.MasterData.DataImportWizardWindow { Owner = this };
        OpenWorkspaceWindow(win);
    }

    private void ShowTrialBalance()
    {
        if (!EnsurePermission(
                "Trial Balance",
                "You do not have permission to access Trial Balance.",
                "reporting.trial_balance"))
            return;
        // CollapseToFlyout is not called here because OpenFlyoutWorkspace already does it.
        var scope = App.Services.CreateScope();
        try
        {
            var win = scope.ServiceProvider.GetRequiredService<Views.Accounting.TrialBalanceWindow>();
            // Ownership of the scope passes to the report workspace, which disposes it on close
            // and then reopens the accounting reports submenu. The catch only covers failures
            // before that hand-off completes.
            OpenReportWorkspace(win, restoreReportsFlyout: ShowAccountingReportsSecondaryFlyout, scope);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }
}
