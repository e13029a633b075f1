/*
 * Builds the back-office main window's module menus and the handlers behind their entries.
 * Top-level Menu*_Click handlers first pass a module or permission gate, then call OpenFlyout with
 * a list of NavItem entries; entries flagged OpensSecondaryOnHover lead to nested flyouts, and the
 * Open*SecondaryFlyout methods build those nested lists for quotations, proformas, sales orders
 * and invoices. Most action handlers collapse the flyout, check a permission key and show a
 * warning on denial. Where they create a DI scope, they tie its disposal to the window's Closed
 * event and dispose it at once if opening fails. Supplier Payments also reads a company rule from
 * the CompanySystemRules table with raw commands on an EF connection, and treats the rule as
 * allowed whenever that lookup cannot give a clear answer.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Security;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Services;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each entry is a label, a description, the handler to run, and one or more dotted keys in the
    /// same form as the permission keys checked elsewhere in this class. Clean Quotation reuses the
    /// cancel key. The reprint entry wraps ShowReprintDocumentWindow in a lambda so that the
    /// document kind is fixed to Quotation.
    /// </summary>
    private void OpenQuotationSecondaryFlyout()
    {
        // There are two quotation conversions, one into a new sales order and one into a
        // PF-numbered proforma. ShowConvertQuotationToProforma is also listed in the Proforma
        // flyout below, so both menus run the same handler.
        OpenSecondaryFlyout(
            "Quotation",
            "Select a quotation action",
            new List<NavItem>
            {
                new(
                    "Quotation",
                    "Create a fresh quotation.",
                    ShowQuotationWindow,
                    "sales.enter_order"),
                new(
                    "Amend Quotation",
                    "Select an existing quotation and load it for editing.",
                    ShowAmendQuotationWindow,
                    "sales.amend_order"),
                new(
                    "Cancel Quotation",
                    "Select an existing quotation and mark it as cancelled.",
                    ShowCancelQuotation,
                    "sales.cancel_order"),
                new(
                    "Clean Quotation",
                    "Clean quotations from previous periods only (not the running period).",
                    ShowCleanQuotation,
                    "sales.cancel_order"),
                new(
                    "List Quotation",
                    "Browse quotation list only.",
                    ShowListQuotationWindow,
                    "sales.list_orders"),
                new(
                    "Reprint Quotation",
                    "Preview and reprint an existing quotation.",
                    () => ShowReprintDocumentWindow(Views.Sales.ReprintDocumentWindow.DocumentKind.Quotation),
                    "sales.list_orders",
                    "sales.enter_order",
                    "sales.amend_order"),
                new(
                    "Import Supplier Quote",
                    "Import Excel/CSV supplier lines into a new customer quotation.",
                    ShowImportSupplierQuote,
                    "sales.enter_order"),
                new(
                    "Convert to Sales Order",
                    "Select an existing quotation and load it into a new sales order.",
                    ShowConvertQuotationToSalesOrder,
                    "sales.enter_order"),
                new(
                    "Convert to Proforma Invoice",
                    "Create a PF-numbered proforma from a quotation (then invoice without a Sales Order).",
                    ShowConvertQuotationToProforma,
                    "sales.enter_order")
            });
    }

    /// <summary>
    /// Proforma List carries the list, enter and amend keys, the same three keys as the reprint
    /// entry. Convert to Invoice goes from a proforma straight to an invoice, which is why no sales
    /// order step appears in this menu.
    /// </summary>
    private void OpenProformaSecondaryFlyout()
    {
        // Of these four entries, only the reprint entry uses a lambda, because
        // ShowReprintDocumentWindow needs the ProformaInvoice document kind as an argument.
        OpenSecondaryFlyout(
            "Proforma Invoice",
            "Select a proforma action",
            new List<NavItem>
            {
                new(
                    "Proforma List",
                    "Browse, print, convert to invoice, or delete aged open proformas.",
                    ShowProformaInvoiceWindow,
                    "sales.list_orders",
                    "sales.enter_order",
                    "sales.amend_order"),
                new(
                    "Convert from Quotation",
                    "Create a proforma invoice from an existing quotation.",
                    ShowConvertQuotationToProforma,
                    "sales.enter_order"),
                new(
                    "Convert to Invoice",
                    "Open Invoice loaded from a proforma (bypasses Sales Order).",
                    ShowConvertProformaToInvoice,
                    "sales.enter_order"),
                new(
                    "Reprint Proforma",
                    "Preview and reprint an existing proforma invoice.",
                    () => ShowReprintDocumentWindow(Views.Sales.ReprintDocumentWindow.DocumentKind.ProformaInvoice),
                    "sales.list_orders",
                    "sales.enter_order",
                    "sales.amend_order")
            });
    }

    /// <summary>
    /// Follows the quotation menu's create, amend, cancel, clean, list and reprint layout, with the
    /// same keys for each role. It has a single conversion, into an invoice. Per its description,
    /// the order is then pulled in by the import inside the invoice screen rather than loaded
    /// directly.
    /// </summary>
    private void OpenSalesOrderSecondaryFlyout()
    {
        // Clean Sales Order is guarded by sales.cancel_order, the same key as Cancel Sales Order,
        // so any user who can cancel orders also sees the clean action.
        OpenSecondaryFlyout(
            "Sales Order",
            "Select a sales order action",
            new List<NavItem>
            {
                new(
                    "Sales Order",
                    "Create a fresh sales order.",
                    ShowSalesOrderWindow,
                    "sales.enter_order"),
                new(
                    "Amend Sales Order",
                    "Select an existing sales order and load it for editing.",
                    ShowAmendSalesOrderWindow,
                    "sales.amend_order"),
                new(
                    "Cancel Sales Order",
                    "Select an existing sales order and mark it as cancelled.",
                    ShowCancelSalesOrder,
                    "sales.cancel_order"),
                new(
                    "Clean Sales Order",
                    "Clean sales orders from previous periods only (not the running period).",
                    ShowCleanSalesOrder,
                    "sales.cancel_order"),
                new(
                    "List Sales Order",
                    "Browse sales order list only.",
                    ShowListSalesOrderWindow,
                    "sales.list_orders"),
                new(
                    "Reprint Sales Order",
                    "Preview and reprint an existing sales order.",
                    () => ShowReprintDocumentWindow(Views.Sales.ReprintDocumentWindow.DocumentKind.SalesOrder),
                    "sales.list_orders",
                    "sales.enter_order",
                    "sales.amend_order"),
                new(
                    "Convert to Invoice",
                    "Open Invoice, then use Import Sales Order inside the Invoice screen.",
                    ShowConvertSalesOrderToInvoice,
                    "sales.enter_order")
            });
    }

    /// <summary>
    /// The invoice menu has no cancel entry; reversal is done through Credit Note instead. That
    /// entry calls the OnNewCreditNote event handler directly, passing this and EventArgs.Empty, so
    /// the menu and any wired event share one code path.
    /// </summary>
    private void OpenInvoiceSecondaryFlyout()
    {
        // Reprint Credit Note is guarded by the credit-note and list keys, not by the enter and
        // amend keys that the other reprint entries use.
        OpenSecondaryFlyout(
            "Invoice",
            "Select an invoice action",
            new List<NavItem>
            {
                new(
                    "Invoice",
                    "Create a fresh invoice.",
                    ShowInvoiceWindow,
                    "sales.enter_order"),
                new(
                    "Amend Invoice",
                    "Select an unposted invoice and load it for editing.",
                    ShowAmendInvoiceWindow,
                    "sales.amend_order"),
                new(
                    "Credit Note",
                    "Reverse a posted invoice (AR credit and stock return).",
                    () => OnNewCreditNote(this, EventArgs.Empty),
                    "sales.credit_note"),
                new(
                    "Clean Invoice",
                    "Clean invoices from previous periods only (not the running period).",
                    ShowCleanInvoice,
                    "sales.cancel_order"),
                new(
                    "List Invoice",
                    "Browse invoice list only.",
                    ShowListInvoiceWindow,
                    "sales.list_orders"),
                new(
                    "Reprint Invoice",
                    "Preview and reprint an existing invoice.",
                    () => ShowReprintDocumentWindow(Views.Sales.ReprintDocumentWindow.DocumentKind.Invoice),
                    "sales.list_orders",
                    "sales.enter_order",
                    "sales.amend_order"),
                new(
                    "Reprint Credit Note",
                    "Preview and reprint an existing credit note.",
                    () => ShowReprintDocumentWindow(Views.Sales.ReprintDocumentWindow.DocumentKind.CreditNote),
                    "sales.credit_note",
                    "sales.list_orders")
            });
    }

    /// <summary>
    /// Opens the Debtors module flyout. If EnsureDebtorsModuleAccess returns false, nothing is
    /// opened.
    /// </summary>
    private void MenuDebtors_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureDebtorsModuleAccess())
        {
            return;
        }

        // Payments and Reporting set OpensSecondaryOnHover in an object initializer after
        // construction, so hovering them opens a nested flyout. The other two entries run their
        // handlers directly and pass no dotted keys.
        OpenFlyout(
            "Debtors",
            "Payments, account enquiries, and debtor reporting",
            new List<NavItem>
            {
                new(
                    "Payments",
                    "Enter, amend, or cancel debtor payments.",
                    OpenDebtorPaymentsSecondaryFlyout) { OpensSecondaryOnHover = true },
                new(
                    "Account Enquiry",
                    "Look up a customer account and transactions.",
                    ShowDebtorAccountEnquiry),
                new(
                    "Reconcile Accounts",
                    "Reconcile a customer account to invoices and receipts.",
                    ShowDebtorAccountRecon),
                new(
                    "Reporting",
                    "Customer statements, aging, and lists.",
                    ShowDebtorReportsSecondaryFlyout) { OpensSecondaryOnHover = true }
            });
    }

    /// <summary>
    /// Opens the Suppliers / Creditors flyout once EnsureSuppliersModuleAccess passes. Purchase
    /// Orders is the only entry that lists keys, naming all four purchasing PO keys. The GRV, debit
    /// note, faulty stock and reporting entries open secondary flyouts on hover.
    /// </summary>
    private void MenuSuppliersCreditors_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureSuppliersModuleAccess())
        {
            return;
        }

        const string title = "Suppliers / Creditors";
        const string subtitle = "GRV, purchase orders, debit notes, faulty stock, expenses, reconciliation, supplier payments, and reporting";

        OpenFlyout(
            title,
            subtitle,
            new List<NavItem>
            {
                new(
                    "Receive Stock (GRV)",
                    "Record stock received from a supplier.",
                    OpenCreditorsGrvSecondaryFlyout) { OpensSecondaryOnHover = true },
                new(
                    "Purchase Orders",
                    "Create and track purchase orders.",
                    ShowPurchaseOrders,
                    "purchasing.enter_po",
                    "purchasing.amend_po",
                    "purchasing.cancel_po",
                    "purchasing.approve_po"),
                new(
                    "Expenses & Services (SRV)",
                    "Record expenses and services received from suppliers.",
                    ShowReceiveSrv),
                new(
                    "Supplier Returns (Debit Notes)",
                    "Record a deduction against a supplier invoice for returned goods.",
                    ShowCreditorsDebitNotesSecondaryFlyout) { OpensSecondaryOnHover = true },
                new(
                    "Faulty Stock Items",
                    "Dispatch faulty stock, receive replaced stock, or receive supplier credit note.",
                    OpenCreditorsFaultyStockSecondaryFlyout) { OpensSecondaryOnHover = true },
                new(
                    "Expense History",
                    "View previously posted supplier expenses.",
                    ShowCreditorsExpensesNonStock),
                new(
                    "Account Enquiry",
                    "Look up a supplier account and transactions.",
                    ShowSupplierAccountLookup),
                new(
                    "Reconcile Accounts",
                    "Reconcile a supplier account to statements.",
                    ShowCreditorsReconcileAccounts),
                new(
                    "Supplier Payments",
                    "Capture money paid to suppliers.",
                    ShowSupplierPayments),
                new(
                    "Reporting",
                    "Supplier statements, aging, and purchase register.",
                    ShowSupplierReportsSecondaryFlyout) { OpensSecondaryOnHover = true }
            });
    }

    /// <summary>
    /// Order of steps: collapse the flyout, resolve the PermissionEvaluator and current user,
    /// evaluate the company system rule, then ask CanWithSystemRule about
    /// purchasing.supplier_payments. A denial shows a warning and returns. Otherwise
    /// App.PaySupplierDialogFactory builds the dialog, and no DI scope is created in this method.
    /// </summary>
    private void ShowSupplierPayments()
    {
        // Returns whether the company rule allows supplier payments. It yields true when the rule
        // key is blank, the table has no recognisable key or enabled column, no row matches, the
        // stored value is null or blank, or any step throws.
        bool ResolveSupplierPaymentSystemRuleAllowed()
        {
            // A blank key from ResolveSupplierPaymentRuleKey means there is no rule to look up, so
            // access is left to the user permission alone.
            var systemRuleKey = ResolveSupplierPaymentRuleKey();
            if (string.IsNullOrWhiteSpace(systemRuleKey))
            {
                return true;
            }

            try
            {
                // This context is built directly from ResolveConnectionString through UseBooks,
                // not taken from the DI container. The using declarations dispose it and its
                // connection when the local function returns.
                var connectionString = ResolveConnectionString();
                var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                    .UseBooks(connectionString)
                    .Options;

                using var context = new RetailErpDbContext(options);
                // The connection is opened explicitly because the raw commands below run on it
                // directly.
                using var connection = context.Database.GetDbConnection();
                connection.Open();

                string? keyColumn = null;
                string? enabledColumn = null;
                using (var columnCommand = connection.CreateCommand())
                {
                    columnCommand.CommandText = """
SELECT name
FROM pragma_table_info('CompanySystemRules');
""";
                    using var reader = columnCommand.ExecuteReader();
                    var columns = new List<string>();
                    while (reader.Read())
                    {
                        // Column names that come back as NULL are skipped so that GetString does
                        // not throw.
                        if (!reader.IsDBNull(0))
                        {
                            columns.Add(reader.GetString(0));
                        }
                    }

                    // Candidates are tried in a fixed priority order with case-insensitive
                    // matching, and the table's own spelling is kept. For columns Id, Code and
                    // RuleKey, RuleKey wins over Code even though Code appears earlier in the
                    // table.
                    keyColumn = columns.FirstOrDefault(c =>
                                   string.Equals(c, "SystemRuleKey", StringComparison.OrdinalIgnoreCase)) ??
                               columns.FirstOrDefault(c =>
                                   string.Equals(c, "RuleKey", StringComparison.OrdinalIgnoreCase)) ??
                               columns.FirstOrDefault(c =>
                                   string.Equals(c, "Key", StringComparison.OrdinalIgnoreCase)) ??
                               columns.FirstOrDefault(c =>
                                   string.Equals(c, "Code", StringComparison.OrdinalIgnoreCase));
                    // Picks the enabled column in the same way, preferring IsEnabled, then
                    // IsAllowed, Enabled, Allowed and finally Value.
                    enabledColumn = columns.FirstOrDefault(c =>
                                    string.Equals(c, "IsEnabled", StringComparison.OrdinalIgnoreCase)) ??
                                   columns.FirstOrDefault(c =>
                                       string.Equals(c, "IsAllowed", StringComparison.OrdinalIgnoreCase)) ??
                                   columns.FirstOrDefault(c =>
                                       string.Equals(c, "Enabled", StringComparison.OrdinalIgnoreCase)) ??
                                   columns.FirstOrDefault(c =>
                                       string.Equals(c, "Allowed", StringComparison.OrdinalIgnoreCase)) ??
                                   columns.FirstOrDefault(c =>
                                       string.Equals(c, "Value", StringComparison.OrdinalIgnoreCase));
                }

                // The lookup needs both columns; if either is missing, the rule is treated as
                // allowed.
                if (string.IsNullOrWhiteSpace(keyColumn) || string.IsNullOrWhiteSpace(enabledColumn))
                {
                    return true;
                }

                using var queryCommand = connection.CreateCommand();
                // The bracketed column names are the table's own names chosen above, and the rule
                // key is bound as the @ruleKey parameter. LIMIT 1 means that when several rows
                // share a key, only the first row returned is read.
                queryCommand.CommandText = $"""
SELECT [{enabledColumn}]
FROM [CompanySystemRules]
WHERE [{keyColumn}] = @ruleKey
LIMIT 1;
""";
                var parameter = queryCommand.CreateParameter();
                parameter.ParameterName = "@ruleKey";
                parameter.Value = systemRuleKey;
                queryCommand.Parameters.Add(parameter);

                // ExecuteScalar returns null when no row matches and DBNull when the column is
                // NULL; both count as allowed.
                var raw = queryCommand.ExecuteScalar();
                if (raw == null || raw == DBNull.Value)
                {
                    return true;
                }

                // Boolean and integer results map directly: any nonzero integer is true and zero
                // is false.
                if (raw is bool boolValue)
                {
                    return boolValue;
                }

                if (raw is byte byteValue)
                {
                    return byteValue != 0;
                }

                if (raw is short shortValue)
                {
                    return shortValue != 0;
                }

                if (raw is int intValue)
                {
                    return intValue != 0;
                }

                if (raw is long longValue)
                {
                    return longValue != 0;
                }

                // Anything else, such as a REAL or TEXT value, is turned into invariant-culture
                // text and trimmed. A REAL 0.0 becomes "0" and is caught by the integer parse
                // below, giving false. A value of 1.5 fails both parses and falls through to the
                // final check, giving true.
                var text = Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture)?.Trim();
                if (string.IsNullOrWhiteSpace(text))
                {
                    return true;
                }

                // bool.TryParse accepts "true" and "false" in any letter case, so "False" yields
                // false here.
                if (bool.TryParse(text, out var parsed))
                {
                    return parsed;
                }

                // Integer text uses the same zero test as the numeric types, so "2" gives true and
                // "0" gives false.
                if (int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var numeric))
                {
                    return numeric != 0;
                }

                // Any remaining text is allowed unless it equals N, NO, FALSE, DISABLED or 0,
                // ignoring case. "FALSE" and "0" were already handled by the parses above, so in
                // practice N, NO and DISABLED deny here, while values such as "Y" or "on" allow.
                return !(string.Equals(text, "N", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(text, "NO", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(text, "FALSE", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(text, "DISABLED", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(text, "0", StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // Fail-open so payment entry remains available if rule metadata is absent/misconfigured.
                return true;
            }
        }

        // The flyout collapses before any check runs, so a denied attempt still collapses it.
        CollapseToFlyout();
        var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
        var currentUser = ResolveCurrentUserContext();
        var systemRuleAllowed = ResolveSupplierPaymentSystemRuleAllowed();
        if (!evaluator.CanWithSystemRule(currentUser, systemRuleAllowed, "purchasing.supplier_payments"))
        {
            System.Windows.MessageBox.Show(this, "You do not have permission to access Supplier Payments.", "Supplier Payments", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The factory receives this window. The result is then passed to OpenWorkspaceWindow.
        var window = App.PaySupplierDialogFactory(this);
        OpenWorkspaceWindow(window);
    }

    /// <summary>
    /// Checks CanEnterCustomerReceipts before anything is created, so a denied user leaves no scope
    /// behind.
    /// </summary>
    private void ShowCustomerReceipts()
    {
        CollapseToFlyout();
        var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
        var currentUser = ResolveCurrentUserContext();
        if (!evaluator.CanEnterCustomerReceipts(currentUser))
        {
            System.Windows.MessageBox.Show(this, "You do not have permission to enter customer receipts.", "Customer Receipts", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        // The scope lives as long as the receipt window. It is disposed in the Closed handler, or
        // at once if building or opening the window throws, after which the exception is rethrown
        // to the caller.
        var scope = App.Services.CreateScope();
        try
        {
            var window = App.ReceiveCustomerPaymentDialogFactory(this);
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
    /// Uses CloseFlyout rather than CollapseToFlyout, then hands the launch to App.CompanionModules
    /// with the module name "Workshop", this window and _hostContext.
    /// </summary>
    private void MenuWorkshop_Click(object sender, RoutedEventArgs e)
    {
        CloseFlyout();
        App.CompanionModules.TryLaunch("Workshop", this, _hostContext);
    }

    /// <summary>
    /// EnsureAnyPermission lets the flyout open when the user holds any one of the four fixed-asset
    /// keys. The three entries carry no keys, so each handler below checks its own specific key
    /// before opening a window.
    /// </summary>
    private void MenuFixedAssets_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAnyPermission("Fixed Assets", "You do not have permission to access Fixed Assets.",
            "fixed_assets.view_register",
            "fixed_assets.register_asset",
            "fixed_assets.post_depreciation",
            "fixed_assets.dispose_asset"))
            return;

        OpenFlyout("Fixed Assets", "Company-owned assets, depreciation, and disposals", new List<NavItem>
        {
            new("Asset Register",    "View and manage fixed assets.",                     ShowFixedAssets),
            new("Register Asset",    "Add a new fixed asset or opening balance item.",    ShowRegisterFixedAsset),
            new("Run Depreciation",  "Post monthly depreciation for active assets.",      ShowDepreciationRun)
        });
    }

    /// <summary>
    /// Opens the asset register after checking fixed_assets.view_register. The denial message box
    /// is owned by this window.
    /// </summary>
    private void ShowFixedAssets()
    {
        CollapseToFlyout();
        if (!CanAccessPermission("fixed_assets.view_register"))
        {
            MessageBox.Show(this, "You do not have permission to view the asset register.", "Fixed Assets", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var scope = App.Services.CreateScope();
        try
        {
            // Resolving the window from the scope's provider gives its scoped dependencies the
            // same lifetime as the window. The scope is disposed when the window closes, or
            // immediately in the catch before the exception is rethrown.
            var window = scope.ServiceProvider.GetRequiredService<RetailERP.Presentation.BackOffice.Views.FixedAssets.FixedAssetsWindow>();
            window.Owner = this;
            window.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(window);
        }
        catch { scope.Dispose(); throw; }
    }

    /// <summary>
    /// Follows the same collapse, check, scope and Closed-disposal pattern as ShowFixedAssets, but
    /// with the register_asset key and FixedAssetEditDialog.
    /// </summary>
    private void ShowRegisterFixedAsset()
    {
        CollapseToFlyout();
        if (!CanAccessPermission("fixed_assets.register_asset"))
        {
            MessageBox.Show(this, "You do not have permission to register fixed assets.", "Fixed Assets", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<RetailERP.Presentation.BackOffice.Views.FixedAssets.FixedAssetEditDialog>();
            window.Owner = this;
            window.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(window);
        }
        catch { scope.Dispose(); throw; }
    }

    /// <summary>
    /// Follows the same pattern again, using the post_depreciation key and DepreciationRunWindow.
    /// </summary>
    private void ShowDepreciationRun()
    {
        CollapseToFlyout();
        if (!CanAccessPermission("fixed_assets.post_depreciation"))
        {
            MessageBox.Show(this, "You do not have permission to post depreciation.", "Fixed Assets", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var scope = App.Services.CreateScope();
        try
        {
            var window = scope.ServiceProvider.GetRequiredService<RetailERP.Presentation.BackOffice.Views.FixedAssets.DepreciationRunWindow>();
            window.Owner = this;
            window.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(window);
        }
        catch { scope.Dispose(); throw; }
    }

    /// <summary>
    /// Opens the Accounting flyout once EnsureAccountingModuleAccess passes. Most entries point to
    /// named handlers; the journal entry and Verify AP actions are written inline.
    /// </summary>
    private void MenuAccounting_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAccountingModuleAccess())
        {
            return;
        }

        OpenFlyout(
            "Accounting",
            "Ledger, journals, period management, and compliance",
            new List<NavItem>
            {
                new(
                    "Opening Balances",
                    "Post opening balances for accounts at the start of a financial period.",
                    ShowOpeningBalances),
                new(
                    "Debtor / Creditor Take-On",
                    "Capture customer and supplier invoices still open in your previous system.",
                    ShowTakeOnBalances),
                new(
                    "New Journal Entry",
                    "Create a new balanced journal entry.",
                    () =>
                    {
                        // Either journal key is enough. The permission gate runs before
                        // CollapseToFlyout. The dialog is created with new rather than resolved
                        // from the container, so no scope is involved.
                        if (!EnsureAnyPermission("New Journal Entry", "You do not have permission to create journal entries.",
                            "ledger.journal_entry",
                            "ledger.allow_manual_journals"))
                        {
                            return;
                        }
                        CollapseToFlyout();
                        var window = new RetailERP.Presentation.BackOffice.Views.Accounting.CreateJournalEntryDialog
                        {
                            Owner = this
                        };
                        OpenWorkspaceWindow(window);
                    }),
                new(
                    "Chart of Accounts",
                    "Maintain accounts and structure.",
                    ShowAccounts),
                new(
                    "Journal Entries",
                    "Open the journal entries workspace.",
                    ShowJournalEntries),
                new(
                    "Verify AP",
                    "Verify supplier balances for the selected supplier or as part of accounting review.",
                    () =>
                    {
                        CollapseToFlyout();
                        // Denies access only when the user lacks both the creditor-balances and
                        // the general-ledger reporting keys; either one is enough to continue.
                        if (!CanAccessPermission("reporting.creditor_balances") &&
                            !CanAccessPermission("reporting.general_ledger"))
                        {
                            System.Windows.MessageBox.Show(
                                this,
                                "You do not have permission to verify supplier balances.",
                                "Verify AP",
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Warning);
                            return;
                        }
                        // The outer catch receives any failure, including the rethrow from the
                        // inner catch after it has disposed the scope. It shows the full exception
                        // text in an error box instead of letting the exception propagate.
                        try
                        {
                            var scope = App.Services.CreateScope();
                            try
                            {
                                // The dialog takes the GetSupplierAccountsPayableBalance use case
                                // from the scope, which stays alive until the dialog's Closed
                                // event disposes it.
                                var dialog = new RetailERP.Presentation.BackOffice.Views.Purchasing.VerifySupplierApDialog(
                                    scope.ServiceProvider.GetRequiredService<RetailERP.Application.UseCases.Accounting.GetSupplierAccountsPayableBalance>())
                                {
                                    Owner = this
                                };
                                dialog.Closed += (_, _) => scope.Dispose();
                                OpenWorkspaceWindow(dialog);
                            }
                            catch { scope.Dispose(); throw; }
                        }
                        catch (Exception ex)
                        {
                            System.Windows.MessageBox.Show(
                                this,
                                ex.ToString(),
                                "Verify AP",
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Error);
                        }
                    }),
                new(
                    "Month End / Period Close",
                    "View the current financial period and close it at month end.",
                    ShowFinancialPeriodControl),
                new(
                    "Monthly Budget",
                    "Enter monthly P&L budgets by account (periods 1–12).",
                    ShowBudgetWorksheet),
                new(
                    "System Validation",
                    "Run a health check on your accounting data to confirm everything is in order.",
                    ShowSystemValidation),
                new(
                    "Year-End Close",
                    "Generate year-end closing and opening balance journals.",
                    ShowYearEndControl),
                new(
                    "Year-End Audit Report",
                    "Read-only year-end audit summary and CSV export.",
                    ShowYearEndAuditReport),
                new(
                    "Fix Payment Type",
                    "Correct a payment posted to the wrong account (e.g. recorded as cash instead of bank).",
                    ShowReclassifyPaymentJournals),
                new(
                    "Bank Reconciliation",
                    "Reconcile bank statements to the general ledger.",
                    ShowBankReconciliation),
                new(
                    "Payment Tie-Out",
                    "Compare statement card/EFT/fees buckets to GL Bank before reconciling.",
                    ShowPaymentTieOut),
                new(
                    "Bank Transfers",
                    "Move funds between company bank accounts.",
                    ShowBankTransfer),
                new(
                    "Owner Drawings",
                    "Configure and post recurring owner / member drawings.",
                    ShowOwnerDrawings),
                new(
                    "SARS Compliance",
                    "VAT201 workings, year-end summaries, provisional tax (IRP6), and payroll deadline calendar.",
                    ShowSarsCompliance),
                new(
                    "Reporting",
                    "Financial statements — Monthly Pack, Trial Balance, Cash & Bank, P&L, Balance Sheet, Cash Flow, GL, VAT.",
                    ShowAccountingReportsSecondaryFlyout) { OpensSecondaryOnHover = true }
            });
    }

    /// <summary>
    /// Unlike the other handlers here, this method neither collapses the flyout nor checks a
    /// permission. After a successful call it no longer disposes the scope; the scope is passed to
    /// OpenReportWorkspace along with ShowAccountingReportsSecondaryFlyout. It is disposed locally
    /// only if construction or that call throws.
    /// </summary>
    private void ShowIncomeStatement()
    {
        var scope = App.Services.CreateScope();
        try
        {
            var window = new RetailERP.Presentation.BackOffice.Views.Accounting.IncomeStatementWindow(
                scope.ServiceProvider.GetRequiredService<RetailERP.Application.UseCases.Accounting.GetIncomeStatement>());
            OpenReportWorkspace(window, ShowAccountingReportsSecondaryFlyout, scope);
        }
        catch
        {
            scope.Dispose();
            throw;
        }
    }
}
