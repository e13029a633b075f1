/*
 * Routes back-office menu choices for budgets, financial statements, year-end, creditors, debtors,
 * backup, serial enquiry, payroll and user activity to their windows. Most handlers first gate
 * access with EnsurePermission or EnsureAnyPermission and return early if refused. They then
 * create a DI scope per window and resolve the window or its use cases from it. The scope is
 * disposed either by the window's Closed event or by the OpenReportWorkspace or
 * OpenFlyoutWorkspace call it is handed to; on failure it is disposed and the exception rethrown.
 * The secondary flyout methods build NavItem lists that point back at these handlers.
 */
using System.Collections.Generic;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Inventory;
using RetailERP.Presentation.BackOffice.Licence;
using RetailERP.Presentation.BackOffice.Views.Accounting;
using RetailERP.Presentation.BackOffice.Views.Purchasing;
using RetailERP.Presentation.BackOffice.Views.Reporting;
using RetailERP.Presentation.BackOffice.Views.Setup;

namespace RetailERP.Presentation.BackOffice;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens the monthly budget worksheet after a "reporting.budgets" check. The window comes from
    /// a fresh DI scope, so its scoped dependencies live exactly as long as the window.
    /// </summary>
    private void ShowBudgetWorksheet()
    {
        // When EnsurePermission returns false the method returns before any scope exists, so
        // nothing needs disposing.
        if (!EnsurePermission("Monthly Budget", "You do not have permission to access Budgets.", "reporting.budgets"))
        {
            return;
        }

        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<RetailERP.Presentation.BackOffice.Views.Accounting.BudgetWorksheetWindow>();
            // Setting Owner makes the worksheet a WPF owned window of the main window, so it stays
            // above it and closes with it. The other workspace windows in this file do not set
            // Owner here.
            window.Owner = this;
            // Disposal is tied to Closed rather than done at the end of this method. The window
            // keeps using the scoped services after this method returns, and disposing the scope
            // earlier would dispose those services while the window still uses them.
            window.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(window);
        }
        catch
        {
            // If resolving the window or OpenWorkspaceWindow throws, no Closed event will release
            // the scope. It is therefore disposed here and the original exception is rethrown to
            // the caller.
            scope.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Shares the budgets permission with the worksheet, but opens as a report workspace and does
    /// not collapse the flyout first.
    /// </summary>
    private void ShowBudgetVsActual()
    {
        if (!EnsurePermission("Budget vs Actual", "You do not have permission to access Budgets.", "reporting.budgets"))
        {
            return;
        }

        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<RetailERP.Presentation.BackOffice.Views.Accounting.BudgetVsActualWindow>();
            // The scope is passed to OpenReportWorkspace together with the Financial Statements
            // flyout method, so no Closed handler is attached here. What happens to the scope
            // after this point is up to that call.
            OpenReportWorkspace(window, ShowAccountingReportsSecondaryFlyout, scope);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Makes no permission check. Unlike the other report methods, it constructs the window itself
    /// and injects only the GetBalanceSheet use case.
    /// </summary>
    private void ShowBalanceSheet()
    {
        var scope = App.Services.CreateScope();
        try
        {
            // GetBalanceSheet is resolved from the same scope that is handed on below, so its
            // scoped dependencies share the report's lifetime.
            var window = new BalanceSheetWindow(scope.ServiceProvider.GetRequiredService<GetBalanceSheet>());
            OpenReportWorkspace(window, ShowAccountingReportsSecondaryFlyout, scope);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Year-end close is allowed when the user holds either ledger maintenance or journal entry
    /// permission. The permission keys follow the caption and the refusal message as trailing
    /// arguments.
    /// </summary>
    private void ShowYearEndControl()
    {
        if (!EnsureAnyPermission(
                "Year-End Close",
                "You do not have permission to run year-end close.",
                "ledger.ledger_maintenance",
                "ledger.journal_entry"))
        {
            return;
        }

        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<RetailERP.Presentation.BackOffice.Views.Accounting.YearEndControlWindow>();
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
    /// Gated by "reporting.sars_compliance" alone; otherwise follows the same scope-per-window
    /// pattern as the year-end control.
    /// </summary>
    private void ShowYearEndAuditReport()
    {
        if (!EnsurePermission("Year-End Audit Report", "You do not have permission to access the Year-End Audit Report.", "reporting.sars_compliance"))
        {
            return;
        }

        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<RetailERP.Presentation.BackOffice.Views.Accounting.YearEndAuditReportWindow>();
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
    /// Like the balance sheet, has no permission gate here and opens through OpenReportWorkspace
    /// with the Financial Statements flyout.
    /// </summary>
    private void ShowCashFlowStatement()
    {
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<RetailERP.Presentation.BackOffice.Views.Accounting.CashFlowWindow>();
            OpenReportWorkspace(window, ShowAccountingReportsSecondaryFlyout, scope);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds the supplier reporting submenu. Each NavItem pairs a caption and a description with
    /// the method group that handles it.
    /// </summary>
    private void ShowSupplierReportsSecondaryFlyout()
    {
        OpenSecondaryFlyout(
            "Supplier Reporting",
            "Creditor balances, purchases, and supplier statements",
            new List<NavItem>
            {
                new NavItem("Supplier Master List", "Supplier contact and reference details.", ShowSupplierAccountListReport),
                new NavItem("Supplier Ledger", "Full supplier AP ledger for a date range.", ShowSupplierAccountsPayableLedgerReport),
                new NavItem("Supplier Aging", "Outstanding supplier balances by age (includes overdue buckets).", ShowSupplierAccountsPayableAgingReport),
                new NavItem("Purchase Register", "All purchase receipts (GRV) by date.", ShowPurchaseRegisterReport),
                new NavItem("SRV Register", "All service / expense vouchers (SRV) by date.", ShowSrvRegister)
            });
    }

    /// <summary>
    /// Financial statements submenu. Budget vs Actual, Balance Sheet and Cash Flow Statement point
    /// at methods in this file, and those methods pass this method back to OpenReportWorkspace.
    /// </summary>
    private void ShowAccountingReportsSecondaryFlyout()
    {
        OpenSecondaryFlyout(
            "Financial Statements",
            "Period-based financial reports",
            new List<NavItem>
            {
                new NavItem("Trial Balance", "Trial balance from journal entries.", ShowTrialBalance),
                new NavItem("Monthly Management Pack", "Quick monthly accountant pack — open or print overview.", ShowMonthlyManagementPack),
                new NavItem("Cash & Bank Balances", "1100 / 1110 opening, money in, money out, and closing balance.", ShowCashBankBalancesReport),
                new NavItem("Income Statement", "Profit and loss for the financial year.", ShowIncomeStatement),
                new NavItem("Budget vs Actual", "Compare monthly budgets to journal actuals by period range.", ShowBudgetVsActual),
                new NavItem("Balance Sheet", "Assets, liabilities, and equity.", ShowBalanceSheet),
                new NavItem("Cash Flow Statement", "Cash flow for the financial year.", ShowCashFlowStatement),
                new NavItem("General Ledger", "Ledger detail by account.", ShowGeneralLedger),
                new NavItem("VAT Summary", "VAT output and input for a period.", ShowVatSummaryReport)
            });
    }

    /// <summary>
    /// GRV submenu. Enter GRV and Import GRV reach the same screen, because ShowCreditorsImportGrv
    /// only forwards to ShowReceiveGrv.
    /// </summary>
    private void OpenCreditorsGrvSecondaryFlyout()
    {
        OpenSecondaryFlyout(
            "GRV",
            "Select a GRV action",
            new List<NavItem>
            {
                new NavItem("Enter GRV", "Open GRV entry screen.", ShowReceiveGrv),
                new NavItem("Import GRV", "Open GRV import workflow.", ShowCreditorsImportGrv),
                new NavItem("Amend GRV", "Amend an existing GRV (requires GRV permission).", ShowAmendGrv),
                new NavItem("Cancel GRV", "Open GRV cancellation workflow.", ShowCreditorsCancelGrv)
            });
    }

    /// <summary>
    /// Debit note submenu with a single entry.
    /// </summary>
    private void ShowCreditorsDebitNotesSecondaryFlyout()
    {
        OpenSecondaryFlyout(
            "Debit Notes",
            "Select a debit note action",
            new List<NavItem>
            {
                new NavItem("Enter Debit Note", "Open supplier debit note screen.", ShowCreditorsEnterDebitNote)
            });
    }

    /// <summary>
    /// Faulty stock submenu. All three entries open FaultyStockWindow, each in a different
    /// FaultyStockMode.
    /// </summary>
    private void OpenCreditorsFaultyStockSecondaryFlyout()
    {
        OpenSecondaryFlyout(
            "Faulty Stock Items",
            "Select a faulty stock action",
            new List<NavItem>
            {
                new NavItem("Despatch to Supplier", "Send faulty stock items back to supplier.", ShowCreditorsDispatchFaultyStockToSupplier),
                new NavItem("Receive Replaced Stock", "Receive replacement stock from supplier.", ShowCreditorsReceiveReplacedStock),
                new NavItem("Receive Credit Note", "Receive supplier credit note for faulty stock.", ShowCreditorsReceiveCreditNote)
            });
    }

    /// <summary>
    /// Import GRV has no window of its own. Any permission check or setup inside ShowReceiveGrv
    /// applies to both menu entries.
    /// </summary>
    private void ShowCreditorsImportGrv()
    {
        ShowReceiveGrv();
    }

    /// <summary>
    /// Opens GRV cancellation using the scope-per-window pattern. This method makes no permission
    /// check before creating the scope.
    /// </summary>
    private void ShowCreditorsCancelGrv()
    {
        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<CancelGrvWindow>();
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
    /// Amending a GRV requires "inventory.grv_all". The window is constructed directly and receives
    /// only the AddStockMovement use case from the scope.
    /// </summary>
    private void ShowAmendGrv()
    {
        if (!EnsurePermission("Amend GRV", "You do not have permission to amend GRV documents.", "inventory.grv_all"))
        {
            return;
        }

        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = new AmendGrvWindow(scope.ServiceProvider.GetRequiredService<AddStockMovement>());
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
    /// Supplier debit note entry, resolved whole from a scope that closes with the window.
    /// </summary>
    private void ShowCreditorsEnterDebitNote()
    {
        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<DebitNoteWindow>();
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
    /// Despatch mode of FaultyStockWindow. The inventory repository and AddStockMovement come from
    /// the same scope, so within one window they share any scoped instances, while separate windows
    /// get separate ones.
    /// </summary>
    private void ShowCreditorsDispatchFaultyStockToSupplier()
    {
        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = new FaultyStockWindow(
                FaultyStockMode.DespatchToSupplier,
                scope.ServiceProvider.GetRequiredService<IInventoryRepository>(),
                scope.ServiceProvider.GetRequiredService<AddStockMovement>());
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
    /// Built the same way as the despatch method; only the FaultyStockMode argument differs among
    /// the three faulty stock methods.
    /// </summary>
    private void ShowCreditorsReceiveReplacedStock()
    {
        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = new FaultyStockWindow(
                FaultyStockMode.ReceiveReplacedStock,
                scope.ServiceProvider.GetRequiredService<IInventoryRepository>(),
                scope.ServiceProvider.GetRequiredService<AddStockMovement>());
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
    /// ReceiveCreditNote mode, with the same dependencies and scope handling as the other two
    /// faulty stock modes.
    /// </summary>
    private void ShowCreditorsReceiveCreditNote()
    {
        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = new FaultyStockWindow(
                FaultyStockMode.ReceiveCreditNote,
                scope.ServiceProvider.GetRequiredService<IInventoryRepository>(),
                scope.ServiceProvider.GetRequiredService<AddStockMovement>());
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
    /// Non-stock supplier expenses window, resolved from the scope with no permission check in this
    /// method.
    /// </summary>
    private void ShowCreditorsExpensesNonStock()
    {
        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<SupplierExpensesWindow>();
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
    /// Creditor account reconciliation window, using the same scope-per-window pattern and no
    /// permission gate here.
    /// </summary>
    private void ShowCreditorsReconcileAccounts()
    {
        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<CreditorAccountReconWindow>();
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
    /// Requires creditor balances or general ledger reporting permission. The AP ledger use case
    /// and the supplier repository are resolved from one scope that closes with the window.
    /// </summary>
    private void ShowSupplierAccountLookup()
    {
        if (!EnsureAnyPermission(
                "Supplier Account Lookup",
                "You do not have permission to access Supplier Account Lookup.",
                "reporting.creditor_balances",
                "reporting.general_ledger"))
        {
            return;
        }

        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            // WindowStartupLocation is set in the initializer, before OpenWorkspaceWindow runs,
            // because WPF applies it only when a window is first shown.
            var lookupWindow = new SupplierAccountLookupWindow(
                scope.ServiceProvider.GetRequiredService<GetSupplierAccountsPayableLedger>(),
                scope.ServiceProvider.GetRequiredService<ISupplierRepository>())
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            lookupWindow.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(lookupWindow);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Uses the same two-permission gate as the supplier lookup, but opens as a report under the
    /// supplier reporting flyout.
    /// </summary>
    private void ShowSupplierAccountListReport()
    {
        if (!EnsureAnyPermission(
                "Supplier Account List",
                "You do not have permission to access Supplier Account List.",
                "reporting.creditor_balances",
                "reporting.general_ledger"))
        {
            return;
        }

        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<SupplierAccountListWindow>();
            OpenReportWorkspace(window, ShowSupplierReportsSecondaryFlyout, scope);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Debtor reporting submenu. Customer Master List maps to ShowDebtorAccountListReport below.
    /// </summary>
    private void ShowDebtorReportsSecondaryFlyout()
    {
        OpenSecondaryFlyout(
            "Debtor Reporting",
            "Customer balances, statements, and aging",
            new List<NavItem>
            {
                new NavItem("Customer Master List", "Customer contact and reference details.", ShowDebtorAccountListReport),
                new NavItem("Customer Statement", "Print customer balance and ledger detail.", ShowCustomerAccountsReceivableLedgerReport),
                new NavItem("Customer Aging", "Outstanding customer balances by age.", ShowCustomerAccountsReceivableAgingReport)
            });
    }

    /// <summary>
    /// Debtor payments submenu. The Cancel Payment entry is handled by ShowDebtorCancelCashPayment.
    /// </summary>
    private void OpenDebtorPaymentsSecondaryFlyout()
    {
        OpenSecondaryFlyout(
            "Debtor Payments",
            "Select a debtor payment action",
            new List<NavItem>
            {
                new NavItem("Enter Payment", "Open payment dialog.", ShowCustomerReceipts),
                new NavItem("Allocate Payments", "Apply unallocated receipt credits to open invoices.", ShowAllocateCustomerPayments),
                new NavItem("Amend Payment", "Open payment dialog for amendment workflow.", ShowDebtorAmendPayment),
                new NavItem("Cancel Payment", "Reverse a customer receipt (cash, card, EFT, or bank).", ShowDebtorCancelCashPayment)
            });
    }

    /// <summary>
    /// Requires "allocation.allocate_entries". The window is created with its parameterless
    /// constructor rather than from DI, so no scope is created and nothing is disposed on close.
    /// </summary>
    private void ShowAllocateCustomerPayments()
    {
        if (!EnsurePermission("Allocate Payments", "You do not have permission to allocate receipt entries.", "allocation.allocate_entries"))
        {
            return;
        }

        CollapseToFlyout();
        var window = new AllocateCustomerPaymentsWindow
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        OpenWorkspaceWindow(window);
    }

    /// <summary>
    /// Amending a receipt accepts either the enter-payments or the allocate-payments receipt
    /// permission.
    /// </summary>
    private void ShowDebtorAmendPayment()
    {
        if (!EnsureAnyPermission(
                "Amend Payment",
                "You do not have permission to amend customer receipts.",
                "receipts.enter_payments",
                "receipts.allocate_payments"))
        {
            return;
        }

        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<AmendCustomerPaymentWindow>();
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
    /// EnsureAnyPermission receives a single key here, so only "receipts.receipt_reversal" grants
    /// access.
    /// </summary>
    private void ShowDebtorCancelCashPayment()
    {
        if (!EnsureAnyPermission(
                "Cancel Payment",
                "You do not have permission to cancel customer receipts.",
                "receipts.receipt_reversal"))
        {
            return;
        }

        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<CancelCustomerCashPaymentWindow>();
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
    /// Mirrors the supplier lookup: it needs debtor statements or general ledger permission, and
    /// takes the AR ledger use case and customer repository from one scope.
    /// </summary>
    private void ShowDebtorAccountEnquiry()
    {
        if (!EnsureAnyPermission(
                "Debtor Account Enquiry",
                "You do not have permission to access Debtor Account Enquiry.",
                "reporting.debtor_statements",
                "reporting.general_ledger"))
        {
            return;
        }

        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var lookupWindow = new CustomerAccountLookupWindow(
                scope.ServiceProvider.GetRequiredService<GetCustomerAccountsReceivableLedger>(),
                scope.ServiceProvider.GetRequiredService<ICustomerRepository>())
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            lookupWindow.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(lookupWindow);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Debtor reconciliation window, with no permission check in this method.
    /// </summary>
    private void ShowDebtorAccountRecon()
    {
        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<DebtorAccountReconWindow>();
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
    /// Builds an ad hoc 1200 by 750 window that hosts CustomersView instead of a dedicated report
    /// window. Nothing is resolved from DI, so null is passed as the scope.
    /// </summary>
    private void ShowDebtorAccountListReport()
    {
        if (!EnsureAnyPermission(
                "Debtor Account List",
                "You do not have permission to access Debtor Account List.",
                "reporting.debtor_statements",
                "reporting.general_ledger"))
        {
            return;
        }

        var window = new Window
        {
            Title = "Customer Master List",
            Width = 1200,
            Height = 750,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Views.MasterData.CustomersView()
        };
        OpenReportWorkspace(window, ShowDebtorReportsSecondaryFlyout, null);
    }

    /// <summary>
    /// Closes the flyout first, then asks CompanionModules to launch the module named "Payroll",
    /// passing this window and _hostContext.
    /// </summary>
    private void MenuPayroll_Click(object sender, RoutedEventArgs e)
    {
        CloseFlyout();
        App.CompanionModules.TryLaunch("Payroll", this, _hostContext);
    }

    /// <summary>
    /// Delegates to ShowDatabaseBackupRestore, so the system-setup permission check there also
    /// applies to the menu click.
    /// </summary>
    private void MenuBackup_Click(object sender, RoutedEventArgs e)
    {
        CloseFlyout();
        ShowDatabaseBackupRestore();
    }

    /// <summary>
    /// Requires "core.system_setup_access"; the refusal text states that only the master user may
    /// back up or restore.
    /// </summary>
    private void ShowDatabaseBackupRestore()
    {
        if (!EnsurePermission("Database Backup / Restore", "Only the master user can back up or restore the database.", "core.system_setup_access"))
        {
            return;
        }

        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<DatabaseBackupRestoreWindow>();
            // The callback given to OpenFlyoutWorkspace replays a Master Data menu click with a
            // fresh RoutedEventArgs, reusing that click handler. The scope is handed to the same
            // call.
            OpenFlyoutWorkspace(window, () => MenuMasterData_Click(MenuMasterData, new RoutedEventArgs()), scope);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The licence feature is checked before the user permission. An installation without serial
    /// tracking therefore shows the upgrade message even to users who hold "serial.enquiry".
    /// </summary>
    private void ShowSerialEnquiry()
    {
        if (!LicenceFeatureService.HasSerialTracking)
        {
            MessageBox.Show(this,
                LicenceFeatureService.UpgradeMessage("Serial Number Tracking", "RepoSTD (Shop Plus)"),
                "Serial Number Tracking",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (!EnsurePermission("Serial Number Enquiry", "You do not have permission to access Serial Number Enquiry.", "serial.enquiry"))
        {
            return;
        }

        CollapseToFlyout();
        // SerialEnquiryWindow is constructed directly with no DI scope, so nothing has to be
        // disposed when it closes.
        var window = new RetailERP.Presentation.BackOffice.Views.SerialNumbers.SerialEnquiryWindow();
        OpenWorkspaceWindow(window);
    }

    /// <summary>
    /// Only closes the flyout and shows an information message that points users to Sales Invoice;
    /// no window is opened.
    /// </summary>
    private void MenuPOS_Click(object sender, RoutedEventArgs e)
    {
        CloseFlyout();
        MessageBox.Show(this,
            "Point of Sale is not included in the current Silica Accounts Lite release.\n\nUse Sales → Invoice for counter sales in Back Office.",
            "POS",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Accepts any one of three permissions: audit trail reporting, general ledger reporting or
    /// user management.
    /// </summary>
    private void ShowUserActivityReport()
    {
        if (!EnsureAnyPermission(
                "User Activity",
                "You do not have permission to access User Activity.",
                "reporting.audit_trail",
                "reporting.general_ledger",
                "core.user_management"))
        {
            return;
        }

        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<UserActivityReportWindow>();
            window.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(window);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }
}
