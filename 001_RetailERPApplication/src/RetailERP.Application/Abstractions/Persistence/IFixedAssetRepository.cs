/*
 * Stores fixed assets and their depreciation lines. HasDepreciationForPeriodAsync lets a caller
 * check a financial year and month before calling AddDepreciationLineAsync, and depreciation can
 * be totalled over a date range.
 */
using RetailERP.Application.Dtos.FixedAssets;

namespace RetailERP.Application.Abstractions.Persistence;

public interface IFixedAssetRepository
{
    Task<IReadOnlyList<FixedAssetDto>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// Nullable result, so callers must handle a missing asset.
    /// </summary>
    Task<FixedAssetDto?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<string> GetNextAssetNumberAsync(CancellationToken ct = default);
    Task<FixedAssetDto> AddAsync(FixedAssetDto asset, CancellationToken ct = default);
    Task UpdateAsync(FixedAssetDto asset, CancellationToken ct = default);
    Task<IReadOnlyList<FixedAssetDepreciationLineDto>> GetDepreciationHistoryAsync(Guid assetId, CancellationToken ct = default);
    Task<bool> HasDepreciationForPeriodAsync(Guid assetId, int financialYear, int financialMonth, CancellationToken ct = default);
    Task AddDepreciationLineAsync(FixedAssetDepreciationLineDto line, CancellationToken ct = default);
    Task<decimal> GetDepreciationTotalForDateRangeAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default);
}
