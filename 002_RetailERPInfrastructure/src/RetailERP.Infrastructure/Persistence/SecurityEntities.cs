/*
 * Holds the stored shapes of a company's application users and its audit trail. Both records are
 * tied to a company through CompanyId.
 */
namespace RetailERP.Infrastructure.Persistence;

public sealed class AppUserEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public string? LoginName { get; set; }
    public string? DisplayName { get; set; }
    public string? Role { get; set; }
    public string? PasswordHash { get; set; }
    /// <summary>
    /// A newly created user counts as active unless this is set to false.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool CanConfigureSystem { get; set; }
    public bool CanMasterData { get; set; }
    public bool CanPurchasing { get; set; }
    public bool CanSales { get; set; }
    public bool CanAccounting { get; set; }
    public bool CanPayroll { get; set; }
    public bool CanWorkshop { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}

/// <summary>
/// Action is the one string here that defaults to empty rather than null. FinancialYear,
/// PeriodNumber and the actor fields may be left unset.
/// </summary>
public sealed class AuditEntryEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public DateTime OccurredUtc { get; set; }
    public int? FinancialYear { get; set; }
    public int? PeriodNumber { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? EntityName { get; set; }
    public string? EntityId { get; set; }
    public string? Reference { get; set; }
    public string? Description { get; set; }
    public string? DetailsJson { get; set; }
    public Guid? ActorUserId { get; set; }
    public string? ActorLoginName { get; set; }
}
