/*
 * Returns the repository's GetAllAsync result unchanged, with no filtering, ordering or mapping,
 * and no null check on the repository.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.FixedAssets;

namespace RetailERP.Application.UseCases.FixedAssets;

/// <summary>Lists every fixed asset.</summary>
public sealed class GetFixedAssetRegister(IFixedAssetRepository fixedAssets)
{
    public Task<IReadOnlyList<FixedAssetDto>> ExecuteAsync(CancellationToken ct = default)
        => fixedAssets.GetAllAsync(ct);
}
