/*
 * Answers yes or no for each business action. It checks in turn that the user exists, is enabled
 * and that the key is not blank, and then asks the user's own permission set. Each named method is
 * tied to one fixed key. CanWithSystemRule puts a company-level switch in front of that check. The
 * class holds no state, so one instance can serve any number of calls.
 */
namespace RetailERP.Application.Security;

public sealed class PermissionEvaluator
{
    /// <summary>
    /// Every failed precondition returns false instead of throwing, so a missing or disabled user
    /// simply has no permissions.
    /// </summary>
    public bool Can(UserContext? user, string permissionKey)
    {
        if (user is null)
        {
            return false;
        }

        if (!user.IsEnabled)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(permissionKey))
        {
            return false;
        }

        return user.HasPermission(permissionKey);
    }

    /// <summary>
    /// The system flag is checked first; when it is false the user's grants are never consulted, so
    /// both the switch and the permission must be on.
    /// </summary>
    public bool CanWithSystemRule(
        UserContext? user,
        bool systemAllowed,
        string permissionKey)
    {
        if (!systemAllowed)
        {
            return false;
        }

        return Can(user, permissionKey);
    }

    /// <summary>
    /// Example: with the company's negative-stock switch off, even a user whose Administrator
    /// defaults include sales.allow_negative_stock is refused.
    /// </summary>
    public bool CanNegativeStockSale(
        UserContext? user,
        bool companyAllowsNegativeStockNormal)
    {
        return CanWithSystemRule(
            user,
            companyAllowsNegativeStockNormal,
            "sales.allow_negative_stock");
    }

    /// <summary>
    /// These wrappers differ only in the key they pass to Can; a default Sales Clerk holds none of
    /// the sales override keys, so these return false unless an override grants them.
    /// </summary>
    public bool CanPriceOverride(UserContext? user)
        => Can(user, "sales.allow_price_override");

    public bool CanDiscountOverride(UserContext? user)
        => Can(user, "sales.allow_discount_override");

    public bool CanBackdatedSale(UserContext? user)
        => Can(user, "sales.allow_backdated_sales");

    public bool CanBelowMinimumMargin(UserContext? user)
        => Can(user, "sales.allow_below_minimum_margin");

    public bool CanAdjustSellingPrice(UserContext? user)
        => Can(user, "sales.adjust_selling_prices");

    public bool CanEnterSupplierPayments(UserContext? user)
        => Can(user, "purchasing.supplier_payments");

    public bool CanEnterCustomerReceipts(UserContext? user)
        => Can(user, "receipts.enter_payments");

    public bool CanAllocateCustomerReceipts(UserContext? user)
        => Can(user, "receipts.allocate_payments");

    public bool CanAllowCashReceipt(UserContext? user)
        => Can(user, "receipts.allow_cash");

    public bool CanReverseReceipt(UserContext? user)
        => Can(user, "receipts.receipt_reversal");

    public bool CanManualJournal(UserContext? user)
        => Can(user, "ledger.allow_manual_journals");

    public bool CanBackdatedPosting(UserContext? user)
        => Can(user, "ledger.allow_backdated_posting");

    public bool CanManualReconciliation(UserContext? user)
        => Can(user, "ledger.allow_manual_reconciliation");

    public bool CanBankTransfers(UserContext? user)
        => Can(user, "ledger.bank_transfers");

    public bool CanAllocateEntries(UserContext? user)
        => Can(user, "allocation.allocate_entries");

    public bool CanProductDeletion(UserContext? user)
        => Can(user, "master.allow_product_deletion");

    public bool CanVatChange(UserContext? user)
        => Can(user, "master.allow_vat_change");

    public bool CanPricingChange(UserContext? user)
        => Can(user, "master.allow_pricing_changes");
}
