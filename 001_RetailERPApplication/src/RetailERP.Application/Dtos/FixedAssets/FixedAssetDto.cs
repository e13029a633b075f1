/*
 * Holds a fixed asset's register details, linked ledger accounts and acquisition and disposal
 * data, and derives its depreciation figures from the stored amounts.
 */
using System;

namespace RetailERP.Application.Dtos.FixedAssets;

public sealed record FixedAssetDto(
    Guid Id,
    string AssetNumber,
    string Description,
    FixedAssetCategory Category,
    FixedAssetStatus Status,
    string? SerialNumber,
    string? Location,
    string? Notes,
    string? SupplierReference,
    Guid AssetAccountId,
    string AssetAccountCode,
    string AssetAccountName,
    Guid AccumulatedDepreciationAccountId,
    string AccumulatedDepreciationAccountCode,
    Guid DepreciationExpenseAccountId,
    string DepreciationExpenseAccountCode,
    DateTime AcquisitionDateUtc,
    decimal AcquisitionCost,
    decimal OpeningAccumulatedDepreciation,
    decimal AccumulatedDepreciationPosted,
    decimal ResidualValue,
    int UsefulLifeMonths,
    bool IsOpeningBalance,
    Guid? AcquisitionJournalEntryId,
    DateTime? DisposalDateUtc,
    decimal? DisposalProceeds,
    Guid? DisposalJournalEntryId,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc)
{
    /// <summary>
    /// Floored at zero, so a residual above cost gives 0; cost 1000 with residual 100 gives 900.
    /// </summary>
    public decimal DepreciableBase => Math.Max(0m, AcquisitionCost - ResidualValue);
    /// <summary>
    /// Adds opening depreciation to depreciation posted since.
    /// </summary>
    public decimal TotalAccumulatedDepreciation => OpeningAccumulatedDepreciation + AccumulatedDepreciationPosted;
    /// <summary>
    /// Floored at zero: cost 1000, opening 200 and posted 300 give 500, while a total of 1200 gives
    /// 0 rather than -200.
    /// </summary>
    public decimal NetBookValue => Math.Max(0m, AcquisitionCost - TotalAccumulatedDepreciation);
}
