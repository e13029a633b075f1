/*
 * Builds the in-memory catalogue of permission definitions and company system rules that
 * SecurityPermissionSync compares against the database. Each call creates fresh entities with new
 * Guids and a single shared timestamp. Sync matches rows by key rather than Id, so these Ids and
 * timestamps are only kept for rows that get inserted. Permissions are built active and
 * implemented. System rules are built active but disabled. Both lists come back sorted by
 * DisplayOrder.
 */
using RetailERP.Infrastructure.Persistence.Entities.Security;

namespace RetailERP.Infrastructure.Persistence.Seed;

public static class SecurityPermissionSeed
{
    /// <summary>
    /// Keys must stay unique, ignoring case. Two seeded entries with the same key would both be
    /// inserted on a first sync, and the next sync's case-insensitive ToDictionary over the stored
    /// rows would then throw. Changing a group, display name or DisplayOrder here shows up as an
    /// update on the next sync. Renaming a key is treated as a brand-new permission, and the row
    /// under the old key is left in the database, because sync never deletes.
    /// </summary>
    public static IReadOnlyList<PermissionDefinitionEntity> BuildPermissionDefinitions()
    {
        // The timestamp is read once, so every entity built in this call gets the same CreatedUtc.
        // Sync keeps the stored CreatedUtc when it updates a row, so this value only lands for
        // inserts.
        var nowUtc = DateTime.UtcNow;

        // The literal is already written in ascending DisplayOrder (10, 20 … 60, 100 … 150, up to
        // 1000). OrderBy is stable, so equal orders keep their written sequence, and an entry
        // added out of place still comes back sorted. The groups get blocks of 100 (sales 100s,
        // overrides 200s, inventory 300s and so on). Serial numbers (965–967) and fixed assets
        // (970–1000) share the tail after Master Data.
        return new List<PermissionDefinitionEntity>
        {
            CreatePermission("core.user_management", "Core System / Administration", "User Management", 10, nowUtc),
            CreatePermission("core.change_user_name", "Core System / Administration", "Change User Name", 20, nowUtc),
            CreatePermission("core.enable_disable_users", "Core System / Administration", "Enable / Disable Users", 30, nowUtc),
            CreatePermission("core.import_export_user_rights", "Core System / Administration", "Import / Export User Rights", 40, nowUtc),
            CreatePermission("core.system_setup_access", "Core System / Administration", "System Setup Access", 50, nowUtc),
            CreatePermission("core.company_parameters_access", "Core System / Administration", "Company Parameters Access", 60, nowUtc),

            CreatePermission("sales.enter_order", "Sales Processing", "Enter Sales Order", 100, nowUtc),
            CreatePermission("sales.amend_order", "Sales Processing", "Amend Sales Order", 110, nowUtc),
            CreatePermission("sales.cancel_order", "Sales Processing", "Cancel Sales Order", 120, nowUtc),
            CreatePermission("sales.credit_note", "Sales Processing", "Credit Note (Invoice Reversal)", 125, nowUtc),
            CreatePermission("sales.approve_order", "Sales Processing", "Approve Sales Order", 130, nowUtc),
            CreatePermission("sales.list_orders", "Sales Processing", "List Sales Orders", 140, nowUtc),
            CreatePermission("sales.order_analysis", "Sales Processing", "Sales Order Analysis", 150, nowUtc),

            CreatePermission("sales.allow_negative_stock", "Sales Overrides", "Allow Negative Stock Sales", 200, nowUtc),
            CreatePermission("sales.allow_price_override", "Sales Overrides", "Allow Price Override", 210, nowUtc),
            CreatePermission("sales.allow_discount_override", "Sales Overrides", "Allow Discount Override", 220, nowUtc),
            CreatePermission("sales.allow_backdated_sales", "Sales Overrides", "Allow Backdated Sales", 230, nowUtc),
            CreatePermission("sales.allow_below_minimum_margin", "Sales Overrides", "Allow Below Minimum Margin", 240, nowUtc),
            CreatePermission("sales.adjust_selling_prices", "Sales Overrides", "Adjust Stock Item Selling Prices", 250, nowUtc),

            CreatePermission("inventory.grv_all", "Inventory Control", "GRV (All Types)", 300, nowUtc),
            CreatePermission("inventory.supplier_grv", "Inventory Control", "Supplier GRV", 310, nowUtc),
            CreatePermission("inventory.import_grv", "Inventory Control", "Import GRV", 320, nowUtc),
            CreatePermission("inventory.branch_ho_grv", "Inventory Control", "Branch / HO GRV", 330, nowUtc),
            CreatePermission("inventory.stock_transfer", "Inventory Control", "Stock Transfer", 340, nowUtc),
            CreatePermission("inventory.stock_adjustment", "Inventory Control", "Stock Adjustment", 350, nowUtc),
            CreatePermission("inventory.stock_take", "Inventory Control", "Stock Take", 360, nowUtc),
            CreatePermission("inventory.stock_movement_view", "Inventory Control", "Stock Movement View", 370, nowUtc),

            CreatePermission("purchasing.enter_po", "Purchasing", "Enter Purchase Order", 400, nowUtc),
            CreatePermission("purchasing.amend_po", "Purchasing", "Amend Purchase Order", 410, nowUtc),
            CreatePermission("purchasing.cancel_po", "Purchasing", "Cancel Purchase Order", 420, nowUtc),
            CreatePermission("purchasing.approve_po", "Purchasing", "Approve Purchase Orders", 430, nowUtc),
            CreatePermission("purchasing.supplier_payments", "Purchasing", "Supplier Payments (BANK / CARD)", 440, nowUtc),

            CreatePermission("receipts.enter_payments", "Customer Receipts", "Enter Payments Received", 500, nowUtc),
            CreatePermission("receipts.allocate_payments", "Customer Receipts", "Allocate Payments", 510, nowUtc),
            CreatePermission("receipts.combined_payments", "Customer Receipts", "Combined Payments", 520, nowUtc),
            CreatePermission("receipts.process_payments", "Customer Receipts", "Process Payments", 530, nowUtc),
            CreatePermission("receipts.reports", "Customer Receipts", "Payments Received Reports", 540, nowUtc),
            CreatePermission("receipts.allow_cash", "Customer Receipts", "Allow Cash Receipts", 550, nowUtc),
            CreatePermission("receipts.receipt_reversal", "Customer Receipts", "Receipt Reversal", 560, nowUtc),

            CreatePermission("ledger.journal_entry", "Accounting / Ledger", "Journal Entry", 600, nowUtc),
            CreatePermission("ledger.standard_journal", "Accounting / Ledger", "Standard Journal", 610, nowUtc),
            CreatePermission("ledger.bank_reconciliation", "Accounting / Ledger", "Bank Reconciliation", 620, nowUtc),
            CreatePermission("ledger.bank_transfers", "Accounting / Ledger", "Bank Transfers", 630, nowUtc),
            CreatePermission("ledger.ledger_maintenance", "Accounting / Ledger", "Ledger Maintenance", 640, nowUtc),
            CreatePermission("ledger.allow_manual_journals", "Accounting / Ledger", "Allow Manual Journals", 650, nowUtc),
            CreatePermission("ledger.allow_backdated_posting", "Accounting / Ledger", "Allow Backdated Posting", 660, nowUtc),
            CreatePermission("ledger.allow_manual_reconciliation", "Accounting / Ledger", "Allow Manual Reconciliation", 670, nowUtc),

            CreatePermission("allocation.allocate_entries", "Allocation & Reconciliation", "Allocate Entries", 700, nowUtc),
            CreatePermission("allocation.view_logs", "Allocation & Reconciliation", "View Allocation Logs", 710, nowUtc),
            CreatePermission("allocation.reallocate_entries", "Allocation & Reconciliation", "Reallocate Entries", 720, nowUtc),
            CreatePermission("allocation.unallocate_entries", "Allocation & Reconciliation", "Unallocate Entries", 730, nowUtc),
            CreatePermission("allocation.allocate_blank_references", "Allocation & Reconciliation", "Allocate Blank References", 740, nowUtc),

            CreatePermission("reporting.account_list", "Reporting", "Account List", 800, nowUtc),
            CreatePermission("reporting.debtor_statements", "Reporting", "Debtor Statements", 810, nowUtc),
            CreatePermission("reporting.creditor_balances", "Reporting", "Creditor Balances", 820, nowUtc),
            CreatePermission("reporting.trial_balance", "Reporting", "Trial Balance", 830, nowUtc),
            CreatePermission("reporting.general_ledger", "Reporting", "General Ledger", 840, nowUtc),
            CreatePermission("reporting.vat_summary", "Reporting", "VAT Summary", 845, nowUtc),
            CreatePermission("reporting.audit_trail", "Reporting", "Audit Trail", 850, nowUtc),
            CreatePermission("reporting.sars_compliance", "Reporting", "SARS Compliance", 855, nowUtc),

            CreatePermission("master.customer_maintenance", "Master Data", "Customer Maintenance", 900, nowUtc),
            CreatePermission("master.supplier_maintenance", "Master Data", "Supplier Maintenance", 910, nowUtc),
            CreatePermission("master.product_maintenance", "Master Data", "Product Maintenance", 920, nowUtc),
            CreatePermission("master.price_editing", "Master Data", "Price Editing", 930, nowUtc),
            CreatePermission("master.allow_vat_change", "Master Data", "Allow VAT Change", 940, nowUtc),
            CreatePermission("master.allow_pricing_changes", "Master Data", "Allow Pricing Changes", 950, nowUtc),
            CreatePermission("master.allow_product_deletion", "Master Data", "Allow Product Deletion", 960, nowUtc),

            CreatePermission("serial.enquiry", "Serial Numbers", "Serial Number Enquiry", 965, nowUtc),
            CreatePermission("serial.register_on_grv", "Serial Numbers", "Register Serials on GRV", 966, nowUtc),
            CreatePermission("serial.allocate_on_sale", "Serial Numbers", "Allocate Serials on Sale", 967, nowUtc),

            CreatePermission("fixed_assets.view_register", "Fixed Assets", "View Asset Register", 970, nowUtc),
            CreatePermission("fixed_assets.register_asset", "Fixed Assets", "Register Fixed Asset", 980, nowUtc),
            CreatePermission("fixed_assets.post_depreciation", "Fixed Assets", "Post Depreciation", 990, nowUtc),
            CreatePermission("fixed_assets.dispose_asset", "Fixed Assets", "Dispose Fixed Asset", 1000, nowUtc)
        }.OrderBy(x => x.DisplayOrder).ToList();
    }

    /// <summary>
    /// Builds six negative-stock rules in one group, ordered 10 to 60. Whether each rule is on is
    /// held in IsEnabled, which sync only sets when it inserts the row.
    /// </summary>
    public static IReadOnlyList<CompanySystemRuleEntity> BuildCompanySystemRules()
    {
        var nowUtc = DateTime.UtcNow;

        return new List<CompanySystemRuleEntity>
        {
            CreateSystemRule("system.allow_negative_stock.normal", "Stock Rule Engine", "Allow Negative Stock (Normal)", 10, nowUtc),
            CreateSystemRule("system.allow_negative_stock.supplier", "Stock Rule Engine", "Allow Negative Stock (Supplier)", 20, nowUtc),
            CreateSystemRule("system.allow_negative_stock.technician", "Stock Rule Engine", "Allow Negative Stock (Technician)", 30, nowUtc),
            CreateSystemRule("system.allow_negative_stock.consignment", "Stock Rule Engine", "Allow Negative Stock (Consignment)", 40, nowUtc),
            CreateSystemRule("system.allow_negative_stock.wip", "Stock Rule Engine", "Allow Negative Stock (WIP)", 50, nowUtc),
            CreateSystemRule("system.allow_negative_stock.swapout", "Stock Rule Engine", "Allow Negative Stock (Swap-out)", 60, nowUtc)
        }.OrderBy(x => x.DisplayOrder).ToList();
    }

    /// <summary>
    /// Every permission is built with IsActive and IsImplemented set to true. Sync compares both
    /// flags, so a stored row switched to inactive or unimplemented is set back to true on the next
    /// sync. UpdatedUtc starts null because a seeded row has not been updated yet.
    /// </summary>
    private static PermissionDefinitionEntity CreatePermission(
        string permissionKey,
        string groupName,
        string displayName,
        int displayOrder,
        DateTime nowUtc)
    {
        // The new Guid only matters if this definition is inserted. For an existing key, sync
        // builds its update from the stored Id.
        return new PermissionDefinitionEntity
        {
            Id = Guid.NewGuid(),
            PermissionKey = permissionKey,
            GroupName = groupName,
            DisplayName = displayName,
            IsActive = true,
            IsImplemented = true,
            DisplayOrder = displayOrder,
            CreatedUtc = nowUtc,
            UpdatedUtc = null
        };
    }

    /// <summary>
    /// IsEnabled is false here, but that only reaches the database for a newly inserted rule. On
    /// update, sync copies the stored IsEnabled, so a company's chosen setting survives every run.
    /// IsActive is true and is compared by sync, so a deactivated rule is reactivated.
    /// </summary>
    private static CompanySystemRuleEntity CreateSystemRule(
        string ruleKey,
        string groupName,
        string displayName,
        int displayOrder,
        DateTime nowUtc)
    {
        // The new Guid is used only when this rule is inserted. Updates reuse the stored Id.
        return new CompanySystemRuleEntity
        {
            Id = Guid.NewGuid(),
            RuleKey = ruleKey,
            GroupName = groupName,
            DisplayName = displayName,
            IsEnabled = false,
            IsActive = true,
            DisplayOrder = displayOrder,
            CreatedUtc = nowUtc,
            UpdatedUtc = null
        };
    }
}
