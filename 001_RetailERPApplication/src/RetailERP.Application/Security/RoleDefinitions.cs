/*
 * Defines the role names, maps two older role names onto current ones and holds the default
 * permission set for each assignable role. GetDefaultPermissions normalises the name first and
 * then picks one of the sets below, so every lookup by role goes through NormalizeRoleName. All
 * sets compare keys by ordinal rules and ignore case. UserPermissionMerger starts from these sets
 * before it applies per-user overrides. Administrator gets the full catalogue, and the other roles
 * get narrower sets.
 */
namespace RetailERP.Application.Security;

public static class RoleDefinitions
{
    /// <summary>
    /// These five names are the only ones GetDefaultPermissions recognises and the only ones in
    /// AllAssignableRoles; matching against them ignores case.
    /// </summary>
    public const string Administrator = "Administrator";
    public const string Supervisor = "Supervisor";
    public const string SalesClerk = "Sales Clerk";
    public const string AccountsClerk = "Accounts Clerk";
    public const string InventoryClerk = "Inventory Clerk";

    /// <summary>
    /// The older names are never returned by NormalizeRoleName and never offered for assignment;
    /// they are only recognised as input and translated.
    /// </summary>
    public const string LegacyManager = "Manager";
    public const string LegacyClerk = "Clerk";

    /// <summary>
    /// Returns an empty string for null or blank input and maps the two older names to Supervisor
    /// and Sales Clerk. Any other name comes back trimmed with its case unchanged, so "  sales
    /// clerk " becomes "sales clerk".
    /// </summary>
    public static string NormalizeRoleName(string? roleName)
    {
        if (string.IsNullOrWhiteSpace(roleName))
            return string.Empty;

        var t = roleName.Trim();

        if (t.Equals(LegacyManager, StringComparison.OrdinalIgnoreCase))
            return Supervisor;

        if (t.Equals(LegacyClerk, StringComparison.OrdinalIgnoreCase))
            return SalesClerk;

        // Unknown names pass through rather than failing; GetDefaultPermissions later turns them
        // into an empty set.
        return t;
    }

    /// <summary>
    /// Resolves the role and returns its shared default set, so "manager" gets
    /// SupervisorPermissions, while blank or unrecognised names get an empty array and so grant
    /// nothing.
    /// </summary>
    public static IReadOnlyCollection<string> GetDefaultPermissions(string? roleName)
    {
        roleName = NormalizeRoleName(roleName);

        // Normalisation turns null and whitespace into an empty string, so this one guard covers
        // both.
        if (string.IsNullOrWhiteSpace(roleName))
            return Array.Empty<string>();

        if (roleName.Equals(Administrator, StringComparison.OrdinalIgnoreCase))
            return AllImmediatePermissions;

        if (roleName.Equals(Supervisor, StringComparison.OrdinalIgnoreCase))
            return SupervisorPermissions;

        if (roleName.Equals(SalesClerk, StringComparison.OrdinalIgnoreCase))
            return SalesClerkPermissions;

        if (roleName.Equals(AccountsClerk, StringComparison.OrdinalIgnoreCase))
            return AccountsClerkPermissions;

        if (roleName.Equals(InventoryClerk, StringComparison.OrdinalIgnoreCase))
            return InventoryClerkPermissions;

        // Any name not matched above, including misspellings, ends here with no permissions.
        return Array.Empty<string>();
    }

    /// <summary>
    /// Holds only current role names, in a fixed order; Manager and Clerk are absent, so they
    /// cannot be picked from this list.
    /// </summary>
    public static IReadOnlyList<string> AllAssignableRoles { get; } = new[]
    {
        Administrator,
        Supervisor,
        SalesClerk,
        AccountsClerk,
        InventoryClerk
    };

    /// <summary>
    /// The full catalogue, returned unchanged for Administrator. Keys follow an area.action
    /// pattern, and the set's comparer ignores case, so "SALES.ENTER_ORDER" is found. Every key in
    /// the other role sets also appears here.
    /// </summary>
    public static IReadOnlyCollection<string> AllImmediatePermissions { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Core
            "core.user_management",
            "core.change_user_name",
            "core.enable_disable_users",
            "core.import_export_user_rights",
            "core.system_setup_access",
            "core.company_parameters_access",

            // Sales
            "sales.enter_order",
            "sales.amend_order",
            "sales.cancel_order",
            "sales.credit_note",
            "sales.approve_order",
            "sales.list_orders",
            "sales.order_analysis",
            "sales.allow_negative_stock",
            "sales.allow_price_override",
            "sales.allow_discount_override",
            "sales.allow_backdated_sales",
            "sales.allow_below_minimum_margin",
            "sales.adjust_selling_prices",

            // Inventory
            "inventory.grv_all",
            "inventory.supplier_grv",
            "inventory.import_grv",
            "inventory.branch_ho_grv",
            "inventory.stock_transfer",
            "inventory.stock_adjustment",
            "inventory.stock_take",
            "inventory.stock_movement_view",

            // Purchasing
            "purchasing.enter_po",
            "purchasing.amend_po",
            "purchasing.cancel_po",
            "purchasing.approve_po",
            "purchasing.supplier_payments",

            // Receipts
            "receipts.enter_payments",
            "receipts.allocate_payments",
            "receipts.combined_payments",
            "receipts.process_payments",
            "receipts.reports",
            "receipts.allow_cash",
            "receipts.receipt_reversal",

            // Ledger
            "ledger.journal_entry",
            "ledger.standard_journal",
            "ledger.bank_reconciliation",
            "ledger.bank_transfers",
            "ledger.ledger_maintenance",
            "ledger.allow_manual_journals",
            "ledger.allow_backdated_posting",
            "ledger.allow_manual_reconciliation",

            // Allocation
            "allocation.allocate_entries",
            "allocation.view_logs",
            "allocation.reallocate_entries",
            "allocation.unallocate_entries",
            "allocation.allocate_blank_references",

            // Reporting
            "reporting.account_list",
            "reporting.debtor_statements",
            "reporting.creditor_balances",
            "reporting.trial_balance",
            "reporting.general_ledger",
            "reporting.vat_summary",
            "reporting.budgets",
            "reporting.sars_compliance",
            "reporting.audit_trail",

            // Masters
            "master.customer_maintenance",
            "master.supplier_maintenance",
            "master.product_maintenance",
            "master.price_editing",
            "master.allow_vat_change",
            "master.allow_pricing_changes",
            "master.allow_product_deletion",

            // Fixed assets
            "fixed_assets.view_register",
            "fixed_assets.register_asset",
            "fixed_assets.post_depreciation",
            "fixed_assets.dispose_asset",

            // Serial numbers
            "serial.enquiry",
            "serial.register_on_grv",
            "serial.allocate_on_sale"
        };

    /// <summary>
    /// Matches the Administrator set minus: every core key except core.change_user_name,
    /// receipts.receipt_reversal, the three ledger.allow_ keys, every allocation key except
    /// allocate_entries and view_logs, reporting.sars_compliance, master.allow_vat_change,
    /// master.allow_product_deletion and all fixed_assets keys.
    /// </summary>
    public static IReadOnlyCollection<string> SupervisorPermissions { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "core.change_user_name",

            // Sales
            "sales.enter_order",
            "sales.amend_order",
            "sales.cancel_order",
            "sales.credit_note",
            "sales.approve_order",
            "sales.list_orders",
            "sales.order_analysis",
            "sales.allow_negative_stock",
            "sales.allow_price_override",
            "sales.allow_discount_override",
            "sales.allow_backdated_sales",
            "sales.allow_below_minimum_margin",
            "sales.adjust_selling_prices",

            // Inventory
            "inventory.grv_all",
            "inventory.supplier_grv",
            "inventory.import_grv",
            "inventory.branch_ho_grv",
            "inventory.stock_transfer",
            "inventory.stock_adjustment",
            "inventory.stock_take",
            "inventory.stock_movement_view",

            // Purchasing
            "purchasing.enter_po",
            "purchasing.amend_po",
            "purchasing.cancel_po",
            "purchasing.approve_po",
            "purchasing.supplier_payments",

            // Receipts
            "receipts.enter_payments",
            "receipts.allocate_payments",
            "receipts.combined_payments",
            "receipts.process_payments",
            "receipts.reports",
            "receipts.allow_cash",

            // Ledger
            "ledger.journal_entry",
            "ledger.standard_journal",
            "ledger.bank_reconciliation",
            "ledger.bank_transfers",
            "ledger.ledger_maintenance",

            // Allocation
            "allocation.allocate_entries",
            "allocation.view_logs",

            // Reporting
            "reporting.account_list",
            "reporting.debtor_statements",
            "reporting.creditor_balances",
            "reporting.trial_balance",
            "reporting.general_ledger",
            "reporting.vat_summary",
            "reporting.budgets",
            "reporting.audit_trail",

            // Masters
            "master.customer_maintenance",
            "master.supplier_maintenance",
            "master.product_maintenance",
            "master.price_editing",
            "master.allow_pricing_changes",

            // Serial
            "serial.enquiry",
            "serial.register_on_grv",
            "serial.allocate_on_sale"
        };

    /// <summary>
    /// Order entry, amendment, listing and analysis, but no cancel, approve, credit note or sales
    /// override keys. Also five receipt keys without receipts.allow_cash or receipt_reversal,
    /// customer maintenance, and serial enquiry and allocation on sale.
    /// </summary>
    public static IReadOnlyCollection<string> SalesClerkPermissions { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "sales.enter_order",
            "sales.amend_order",
            "sales.list_orders",
            "sales.order_analysis",
            "receipts.enter_payments",
            "receipts.allocate_payments",
            "receipts.combined_payments",
            "receipts.process_payments",
            "receipts.reports",
            "master.customer_maintenance",
            "serial.enquiry",
            "serial.allocate_on_sale"
        };

    /// <summary>
    /// Supplier payments, the same five receipt keys as Sales Clerk and the five ledger keys
    /// without the allow_ ones. Also two allocation keys, six reporting keys (no vat_summary,
    /// budgets or sars_compliance) and all four fixed_assets keys, which Supervisor does not hold.
    /// </summary>
    public static IReadOnlyCollection<string> AccountsClerkPermissions { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "purchasing.supplier_payments",
            "receipts.enter_payments",
            "receipts.allocate_payments",
            "receipts.combined_payments",
            "receipts.process_payments",
            "receipts.reports",
            "ledger.journal_entry",
            "ledger.standard_journal",
            "ledger.bank_reconciliation",
            "ledger.bank_transfers",
            "ledger.ledger_maintenance",
            "allocation.allocate_entries",
            "allocation.view_logs",
            "reporting.account_list",
            "reporting.debtor_statements",
            "reporting.creditor_balances",
            "reporting.trial_balance",
            "reporting.general_ledger",
            "reporting.audit_trail",
            "fixed_assets.view_register",
            "fixed_assets.register_asset",
            "fixed_assets.post_depreciation",
            "fixed_assets.dispose_asset"
        };

    /// <summary>
    /// All eight inventory keys, product maintenance and price editing, plus serial enquiry and
    /// serial.register_on_grv, but not serial allocation on sale.
    /// </summary>
    public static IReadOnlyCollection<string> InventoryClerkPermissions { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "inventory.grv_all",
            "inventory.supplier_grv",
            "inventory.import_grv",
            "inventory.branch_ho_grv",
            "inventory.stock_transfer",
            "inventory.stock_adjustment",
            "inventory.stock_take",
            "inventory.stock_movement_view",
            "master.product_maintenance",
            "master.price_editing",
            "serial.enquiry",
            "serial.register_on_grv"
        };
}
