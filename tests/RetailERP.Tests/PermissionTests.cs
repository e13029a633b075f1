/*
 * Checks how UserPermissionMerger merges a role's default permissions with per-user grant and
 * revoke overrides. It also checks that ComputeOverrideGrants yields the overrides that rebuild a
 * wanted set, and how PermissionEvaluator answers for enabled, disabled and absent users.
 */
using RetailERP.Application.Security;

namespace RetailERP.Tests;

public class PermissionTests
{
    [Fact]
    public void OverridesGrantAndRevokeOnTopOfLegacyRoleDefaults()
    {
        // The padded upper-case key is expected to match sales.amend_order and revoke it, while
        // the blank key is dropped rather than granted.
        var effective = UserPermissionMerger.BuildEffectivePermissions("Clerk",
        [
            new(" SALES.AMEND_ORDER ", false),
            new(PermissionKeys.Ledger.AllowManualJournals, true),
            new("", true)
        ]);

        Assert.Contains("sales.enter_order", effective);
        Assert.DoesNotContain("sales.amend_order", effective);
        Assert.Contains(PermissionKeys.Ledger.AllowManualJournals, effective);
        Assert.DoesNotContain("", effective);
    }

    [Fact]
    public void UnknownRoleGetsOnlyGrantedOverrides()
    {
        // A role with no defaults yields only its granted overrides.
        var effective = UserPermissionMerger.BuildEffectivePermissions("Visitor", [new("sales.list_orders", true)]);

        Assert.Equal(["sales.list_orders"], effective);
    }

    [Fact]
    public void ComputedOverridesRebuildTheDesiredSet()
    {
        // The wanted set is the sales clerk defaults minus sales.amend_order plus
        // ledger.bank_transfers. That calls for exactly one revoke and one grant, and merging them
        // back must give the same set.
        var desired = RoleDefinitions.SalesClerkPermissions
            .Where(p => p != "sales.amend_order")
            .Append("ledger.bank_transfers")
            .ToList();

        var overrides = UserPermissionMerger.ComputeOverrideGrants(RoleDefinitions.SalesClerk, desired);

        Assert.Equal(2, overrides.Count);
        Assert.Contains(new UserPermissionOverride("sales.amend_order", false), overrides);
        Assert.True(UserPermissionMerger.BuildEffectivePermissions(RoleDefinitions.SalesClerk, overrides).SetEquals(desired));
    }

    [Fact]
    public void EvaluatorDeniesDisabledUsersAndSystemBlockedRules()
    {
        var evaluator = new PermissionEvaluator();
        // The keys cover negative stock and manual journals but not price override, so the last
        // assert is false.
        var keys = new[] { "sales.allow_negative_stock", "ledger.allow_manual_journals" };
        var user = new UserContext(Guid.NewGuid(), "ann", RoleDefinitions.Supervisor, true, keys);
        var disabled = new UserContext(Guid.NewGuid(), "bob", RoleDefinitions.Supervisor, false, keys);

        Assert.True(evaluator.CanManualJournal(user));
        Assert.False(evaluator.CanManualJournal(disabled));
        Assert.False(evaluator.CanManualJournal(null));
        // A negative stock sale needs the company setting as well, and the permission alone is not
        // enough when it is off.
        Assert.True(evaluator.CanNegativeStockSale(user, companyAllowsNegativeStockNormal: true));
        Assert.False(evaluator.CanNegativeStockSale(user, companyAllowsNegativeStockNormal: false));
        Assert.False(evaluator.CanPriceOverride(user));
    }
}
