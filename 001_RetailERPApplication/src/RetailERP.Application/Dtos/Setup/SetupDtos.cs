/*
 * Immutable record carrying a user's login, role, active state, one permission flag per business
 * area, and UTC timestamps.
 */
namespace RetailERP.Application.Dtos.Setup;

public sealed record AppUserDto(
    Guid Id,
    string LoginName,
    string DisplayName,
    string Role,
    bool IsActive,
    bool CanConfigureSystem,
    bool CanMasterData,
    bool CanPurchasing,
    bool CanSales,
    bool CanAccounting,
    bool CanPayroll,
    bool CanWorkshop,
    DateTime CreatedUtc,
    DateTime UpdatedUtc);
