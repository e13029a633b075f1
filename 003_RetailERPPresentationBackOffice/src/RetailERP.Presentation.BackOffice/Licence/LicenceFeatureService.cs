/*
 * Turns the LicenceInfo held in Current into tier flags, feature gates and limits for the back
 * office. LoadFromFile replaces Current with the result of validating the stored key. Until it
 * runs, Current is an invalid placeholder, so every tier check is false and both limits fall back
 * to 1. Tier comparisons ignore case and succeed only for a valid licence.
 */
namespace RetailERP.Presentation.BackOffice.Licence;

/// <summary>
/// Feature gates based on validated licence file.
/// Tiers: RepoLiteFree, RepoLite, RepoStd, RepoPlus.
/// </summary>
public static class LicenceFeatureService
{
    public static void LoadFromFile() => Current = LicenceValidator.Validate();

    /// <summary>Lite or Lite Free tier.</summary>
    public static bool IsLite => TierEquals("RepoLite")
        || IsLiteFree;

    public static bool IsLiteFree => TierEquals("RepoLiteFree");

    public static bool IsStd => TierEquals("RepoStd");

    public static bool IsPlus => TierEquals("RepoPlus");

    /// <summary>
    /// Workshop and serial tracking need RepoStd or RepoPlus, while POS, payroll and backup need
    /// RepoPlus. The Lite tiers get none of these gates.
    /// </summary>
    public static bool HasWorkshop => IsStd || IsPlus;

    public static bool HasSerialTracking => IsStd || IsPlus;

    public static bool HasPos => IsPlus;

    public static bool HasPayroll => IsPlus;

    public static bool HasBackup => IsPlus;

    public static string TierDisplay => Current.IsValid
        ? (IsLiteFree ? "Silica Accounts Lite Free" : Current.Tier)
        : "Unlicensed";

    /// <summary>
    /// A valid licence with a zero or negative limit still yields 1. For example, a MaxCompanies of
    /// 0 gives 1, so callers never see a limit below one.
    /// </summary>
    public static int MaxCompanies => Current.IsValid && Current.MaxCompanies > 0
        ? Current.MaxCompanies
        : 1;

    public static int MaxUsers => Current.IsValid && Current.MaxUsers > 0
        ? Current.MaxUsers
        : 1;

    public static string? LicensedCipcNumber => Current.IsValid ? Current.CipcNumber : null;

    public static string UserLimitMessage(string loginName) =>
        $"Your licence ({TierDisplay}) allows {MaxUsers} active user{(MaxUsers == 1 ? "" : "s")} per company.\n" +
        $"'{loginName}' is outside that limit. Sign in with the company's original user (usually ADMIN).\n\n" +
        "Silica Accounts Lite cannot be upgraded. Businesses that need more users use Silica Accounts, a separate product.";

    public static string UpgradeMessage(string feature, string requiredTier) =>
        $"{feature} is not part of Silica Accounts Lite.\n\n" +
        $"Your licence: {TierDisplay}.\n" +
        "Silica Accounts Lite cannot be upgraded. This feature is in Silica Accounts, a separate product.";

    private static bool TierEquals(string tier) =>
        Current.IsValid && string.Equals(Current.Tier, tier, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Placeholder until LoadFromFile runs. IsValid is false, so the "RepoLite" tier and the limits
    /// 1 and 5 are never returned by the properties above.
    /// </summary>
    public static LicenceInfo Current { get; private set; } = new(
        string.Empty,
        "RepoLite",
        1,
        5,
        DateTime.MinValue,
        false,
        "Not loaded");
}
