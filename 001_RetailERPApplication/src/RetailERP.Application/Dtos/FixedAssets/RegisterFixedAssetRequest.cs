/*
 * Bundles the inputs to register a fixed asset: its three ledger accounts, cost, opening
 * depreciation, residual value and useful life, and flags for posting an acquisition journal.
 */
namespace RetailERP.Application.Dtos.FixedAssets;

/// <summary>
/// The trailing optional strings default to null, so callers may omit them.
/// </summary>
public sealed record RegisterFixedAssetRequest(
    string Description,
    FixedAssetCategory Category,
    Guid AssetAccountId,
    Guid AccumulatedDepreciationAccountId,
    Guid DepreciationExpenseAccountId,
    DateTime AcquisitionDateUtc,
    decimal AcquisitionCost,
    decimal OpeningAccumulatedDepreciation,
    decimal ResidualValue,
    int UsefulLifeMonths,
    Guid CreditAccountId,
    bool PostAcquisitionJournal,
    bool IsOpeningBalance,
    string? SerialNumber = null,
    string? Location = null,
    string? Notes = null,
    string? SupplierReference = null,
    string? AssetNumber = null,
    string? PostedBy = null);
