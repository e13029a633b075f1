/*
 * Holds the process-wide selected company in static properties shared by all callers. Set
 * validates and stores a selection, and Clear empties it. While nothing is selected,
 * ActiveCompanyId substitutes a fixed fallback id. A company switch is recorded by
 * RequestSwitchToOtherCompany and read once through ConsumeSwitchFromCompanyId.
 */
namespace RetailERP.Application.Companies;

public static class CompanySession
{
    public static readonly Guid FallbackCompanyId =
        Guid.Parse("00000001-0000-0000-0000-000000000001");

    public static Guid CurrentCompanyId { get; private set; }
    public static string DisplayName { get; private set; } = "";
    public static string DatabaseName { get; private set; } = "";
    public static bool IsPrimaryCompany { get; private set; }

    public static bool HasSelection => CurrentCompanyId != Guid.Empty;
    public static bool HasDatabase => !string.IsNullOrWhiteSpace(DatabaseName);

    public static bool PendingReloginAfterSetup { get; set; }

    /// <summary>
    /// Set when the user requests a switch to another company.
    /// Cleared once consumed.
    /// </summary>
    public static Guid? SwitchFromCompanyId { get; private set; }

    /// <summary>
    /// Company for queries and saves. Never empty.
    /// </summary>
    public static Guid ActiveCompanyId => HasSelection ? CurrentCompanyId : FallbackCompanyId;

    /// <summary>
    /// Does nothing without a selection, so a recorded switch never holds an empty id.
    /// </summary>
    public static void RequestSwitchToOtherCompany()
    {
        if (!HasSelection)
            return;

        SwitchFromCompanyId = CurrentCompanyId;
    }

    /// <summary>
    /// Returns the stored id and resets it to null, so each request is handed out once.
    /// </summary>
    public static Guid? ConsumeSwitchFromCompanyId()
    {
        var fromId = SwitchFromCompanyId;
        SwitchFromCompanyId = null;
        return fromId;
    }

    /// <summary>
    /// Both checks run before any assignment, so a rejected call leaves the previous selection
    /// intact.
    /// </summary>
    public static void Set(Guid companyId, string displayName, string databaseName, bool isPrimary)
    {
        if (companyId == Guid.Empty)
            throw new ArgumentException("Company is required.", nameof(companyId));

        if (string.IsNullOrWhiteSpace(databaseName))
            throw new ArgumentException("Database name is required.", nameof(databaseName));

        CurrentCompanyId = companyId;
        DisplayName = (displayName ?? string.Empty).Trim();
        DatabaseName = databaseName.Trim();
        IsPrimaryCompany = isPrimary;
    }

    /// <summary>
    /// Leaves SwitchFromCompanyId and PendingReloginAfterSetup as they are.
    /// </summary>
    public static void Clear()
    {
        CurrentCompanyId = Guid.Empty;
        DisplayName = "";
        DatabaseName = "";
        IsPrimaryCompany = false;
    }
}
