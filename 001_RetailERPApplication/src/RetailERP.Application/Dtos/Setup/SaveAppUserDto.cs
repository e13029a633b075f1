/*
 * Immutable data carrier holding one user's login details, role, active status and per-area
 * permission flags.
 */
namespace RetailERP.Application.Dtos.Setup;

/// <summary>
/// Positional record, so equality compares every value, including Password.
/// </summary>
public sealed record SaveAppUserDto(
    string LoginName,
    string DisplayName,
    string Password,
    string Role,
    bool IsActive,
    bool CanConfigureSystem,
    bool CanMasterData,
    bool CanPurchasing,
    bool CanSales,
    bool CanAccounting,
    bool CanPayroll,
    bool CanWorkshop);
