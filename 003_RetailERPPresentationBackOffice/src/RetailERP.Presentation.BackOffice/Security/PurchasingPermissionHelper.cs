/*
 * Wraps the purchase order and GRV permission keys so screens can check them silently (Can…) or
 * check and show a denial message (EnsureCan…) through PermissionPrompt. Entering or amending a
 * purchase order each needs one specific key. Posting a GRV is allowed when any one of four
 * inventory GRV keys is granted.
 */
using System.Windows;
using RetailERP.Application.Security;

namespace RetailERP.Presentation.BackOffice.Security;

/// <summary>
/// Centralised permission checks for purchase orders and GRV posting.
/// </summary>
public static class PurchasingPermissionHelper
{
    public static bool CanEnterPurchaseOrder(PermissionEvaluator evaluator, UserContext? user)
        => evaluator.Can(user, "purchasing.enter_po");

    public static bool CanAmendPurchaseOrder(PermissionEvaluator evaluator, UserContext? user)
        => evaluator.Can(user, "purchasing.amend_po");

    /// <summary>
    /// Keep this key list identical to the one in EnsureCanPostGrv so the silent and prompted
    /// checks agree.
    /// </summary>
    public static bool CanPostGrv(PermissionEvaluator evaluator, UserContext? user)
        => PermissionPrompt.CanAny(
            evaluator,
            user,
            "inventory.grv_all",
            "inventory.supplier_grv",
            "inventory.import_grv",
            "inventory.branch_ho_grv");

    public static bool EnsureCanEnterPurchaseOrder(PermissionEvaluator evaluator, UserContext? user, Window? owner = null)
        => PermissionPrompt.Ensure(
            evaluator,
            user,
            "Purchase Order",
            "You do not have permission to create or save purchase orders.",
            "purchasing.enter_po",
            owner);

    public static bool EnsureCanPostGrv(PermissionEvaluator evaluator, UserContext? user, Window? owner = null)
        => PermissionPrompt.EnsureAny(
            evaluator,
            user,
            "GRV",
            "You do not have permission to post Goods Received Voucher (GRV).",
            owner,
            "inventory.grv_all",
            "inventory.supplier_grv",
            "inventory.import_grv",
            "inventory.branch_ho_grv");
}
