/*
 * Defines string keys for user permissions, grouped into nested static classes by functional area,
 * plus a separate class of keys for company-wide system rules. Each permission value is lower case
 * and dotted, and starts with its area prefix, as in "ledger.journal_entry"; no two keys share a
 * value. Because the values are const, dependent code embeds the text at compile time, so a
 * changed value reaches other assemblies only when they are rebuilt.
 */
namespace RetailERP.Application.Security;

public static class PermissionKeys
{
    /// <summary>
    /// Core covers user administration and system or company setup under the "core." prefix.
    /// </summary>
    public static class Core
    {
        public const string UserManagement = "core.user_management";
        public const string ChangeUserName = "core.change_user_name";
        public const string EnableDisableUsers = "core.enable_disable_users";
        public const string ImportExportUserRights = "core.import_export_user_rights";
        public const string SystemSetupAccess = "core.system_setup_access";
        public const string CompanyParametersAccess = "core.company_parameters_access";
    }

    /// <summary>
    /// Besides the screen-style keys, Ledger carries three Allow keys for manual journals,
    /// backdated posting and manual reconciliation. Each is a separate string, and nothing in these
    /// constants links one grant to another.
    /// </summary>
    public static class Ledger
    {
        public const string JournalEntry = "ledger.journal_entry";
        public const string StandardJournal = "ledger.standard_journal";
        public const string BankReconciliation = "ledger.bank_reconciliation";
        public const string BankTransfers = "ledger.bank_transfers";
        public const string LedgerMaintenance = "ledger.ledger_maintenance";
        public const string AllowManualJournals = "ledger.allow_manual_journals";
        public const string AllowBackdatedPosting = "ledger.allow_backdated_posting";
        public const string AllowManualReconciliation = "ledger.allow_manual_reconciliation";
    }

    public static class Inventory
    {
        /// <summary>
        /// GrvAll sits beside the supplier, import and branch GRV keys, but the strings carry no
        /// hierarchy. Whatever "all" means is decided wherever the keys are checked.
        /// </summary>
        public const string GrvAll = "inventory.grv_all";
        public const string SupplierGrv = "inventory.supplier_grv";
        public const string ImportGrv = "inventory.import_grv";
        public const string BranchHoGrv = "inventory.branch_ho_grv";
        public const string StockTransfer = "inventory.stock_transfer";
        public const string StockAdjustment = "inventory.stock_adjustment";
        public const string StockTake = "inventory.stock_take";
        public const string StockMovementView = "inventory.stock_movement_view";
    }

    /// <summary>
    /// Receipt keys cover payment entry, allocation, combined and processed payments, reports, cash
    /// and reversal. Supplier payments are under Purchasing instead.
    /// </summary>
    public static class Receipts
    {
        public const string EnterPayments = "receipts.enter_payments";
        public const string AllocatePayments = "receipts.allocate_payments";
        public const string CombinedPayments = "receipts.combined_payments";
        public const string ProcessPayments = "receipts.process_payments";
        public const string Reports = "receipts.reports";
        public const string AllowCash = "receipts.allow_cash";
        public const string ReceiptReversal = "receipts.receipt_reversal";
    }

    public static class Reporting
    {
        public const string AccountList = "reporting.account_list";
        public const string DebtorStatements = "reporting.debtor_statements";
        public const string CreditorBalances = "reporting.creditor_balances";
        public const string TrialBalance = "reporting.trial_balance";
        public const string GeneralLedger = "reporting.general_ledger";
        public const string VatSummary = "reporting.vat_summary";
        public const string AuditTrail = "reporting.audit_trail";
        public const string SarsCompliance = "reporting.sars_compliance";
        public const string Budgets = "reporting.budgets";
    }

    public static class Master
    {
        public const string CustomerMaintenance = "master.customer_maintenance";
        public const string SupplierMaintenance = "master.supplier_maintenance";
        public const string ProductMaintenance = "master.product_maintenance";
        public const string PriceEditing = "master.price_editing";
        public const string AllowVatChange = "master.allow_vat_change";
        public const string AllowPricingChanges = "master.allow_pricing_changes";
        public const string AllowProductDeletion = "master.allow_product_deletion";
    }

    public static class Sales
    {
        public const string EnterOrder = "sales.enter_order";
        public const string AmendOrder = "sales.amend_order";
        public const string CancelOrder = "sales.cancel_order";
        public const string CreditNote = "sales.credit_note";
        public const string ApproveOrder = "sales.approve_order";
        public const string ListOrders = "sales.list_orders";
        public const string OrderAnalysis = "sales.order_analysis";
        /// <summary>
        /// This is a per-user sales permission with a "sales." key. It differs from every
        /// SystemRuleKeys.NegativeStock rule, and nothing in these constants ties them together.
        /// </summary>
        public const string AllowNegativeStock = "sales.allow_negative_stock";
        public const string AllowPriceOverride = "sales.allow_price_override";
        public const string AllowDiscountOverride = "sales.allow_discount_override";
        public const string AllowBackdatedSales = "sales.allow_backdated_sales";
        public const string AllowBelowMinimumMargin = "sales.allow_below_minimum_margin";
        public const string AdjustSellingPrices = "sales.adjust_selling_prices";
    }

    public static class Purchasing
    {
        /// <summary>
        /// Purchasing values shorten purchase order to "po", so EnterPurchaseOrder is stored as
        /// "purchasing.enter_po". Refer to the constant rather than rebuilding the text.
        /// </summary>
        public const string EnterPurchaseOrder = "purchasing.enter_po";
        public const string AmendPurchaseOrder = "purchasing.amend_po";
        public const string CancelPurchaseOrder = "purchasing.cancel_po";
        public const string ApprovePurchaseOrder = "purchasing.approve_po";
        public const string SupplierPayments = "purchasing.supplier_payments";
    }

    public static class FixedAssets
    {
        /// <summary>
        /// This area prefix keeps its underscore, "fixed_assets.", unlike the single-word prefixes
        /// of every other group.
        /// </summary>
        public const string ViewRegister = "fixed_assets.view_register";
        public const string RegisterAsset = "fixed_assets.register_asset";
        public const string PostDepreciation = "fixed_assets.post_depreciation";
        public const string DisposeAsset = "fixed_assets.dispose_asset";
    }

    public static class Allocation
    {
        public const string AllocateEntries = "allocation.allocate_entries";
        public const string ViewLogs = "allocation.view_logs";
        public const string ReallocateEntries = "allocation.reallocate_entries";
        public const string UnallocateEntries = "allocation.unallocate_entries";
        public const string AllocateBlankReferences = "allocation.allocate_blank_references";
    }

    /// <summary>
    /// RegisterOnGrv and AllocateOnSale match the ISerialNumberRepository method names
    /// RegisterOnGrvAsync and AllocateOnSaleAsync, minus the Async suffix.
    /// </summary>
    public static class Serial
    {
        public const string Enquiry = "serial.enquiry";
        public const string RegisterOnGrv = "serial.register_on_grv";
        public const string AllocateOnSale = "serial.allocate_on_sale";
    }
}

/// <summary>
/// System rules use a "system." prefix and a three-part key: the stem "allow_negative_stock"
/// followed by a stock-kind suffix, whereas permission keys have two parts.
/// </summary>
public static class SystemRuleKeys
{
    public static class NegativeStock
    {
        public const string Normal = "system.allow_negative_stock.normal";
        public const string Supplier = "system.allow_negative_stock.supplier";
        public const string Technician = "system.allow_negative_stock.technician";
        public const string Consignment = "system.allow_negative_stock.consignment";
        public const string Wip = "system.allow_negative_stock.wip";
        /// <summary>
        /// The suffix is "swapout" with no separator even though the member is SwapOut, so text
        /// built from member names would not match.
        /// </summary>
        public const string SwapOut = "system.allow_negative_stock.swapout";
    }
}
