/*
 * Edits an existing fixed asset in order: validates the request, loads the stored asset and
 * applies business rules, builds an updated copy with a with-expression, persists it with an
 * optional audit entry, then saves and reloads it. Status comes from
 * FixedAssetDepreciationCalculator run on the new useful life and residual value: FullyDepreciated
 * if the calculator says so, Active if the asset was FullyDepreciated and no longer is, otherwise
 * the stored status.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.FixedAssets;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.FixedAssets;

public sealed class UpdateFixedAsset
{
    private readonly IFixedAssetRepository _fixedAssets;
    private readonly IUnitOfWork _unitOfWork;
    private readonly AuditRecorder? _audit;

    public UpdateFixedAsset(IFixedAssetRepository fixedAssets, IUnitOfWork unitOfWork, AuditRecorder? audit = null)
    {
        _fixedAssets = fixedAssets ?? throw new ArgumentNullException(nameof(fixedAssets));
        // Repository and unit of work are required; only the audit recorder may be null.
        _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
        _audit = audit;
    }

    public async Task<FixedAssetDto> ExecuteAsync(UpdateFixedAssetRequest request, CancellationToken ct = default)
    {
        // 1. VALIDATE
        if (request.AssetId == Guid.Empty)
            throw new ArgumentException("Asset is required.", nameof(request));

        if (string.IsNullOrWhiteSpace(request.Description))
            throw new ArgumentException("Description is required.", nameof(request));

        if (request.UsefulLifeMonths <= 0)
            throw new ArgumentException("Useful life must be at least one month.", nameof(request));

        if (request.ResidualValue < 0)
            throw new ArgumentException("Residual value cannot be negative.", nameof(request));

        // The request-only checks run before this lookup, so bad input fails without a repository
        // call.
        var existing = await _fixedAssets.GetByIdAsync(request.AssetId, ct).ConfigureAwait(false);
        if (existing is null)
            throw new InvalidOperationException("Asset not found.");

        // 2. BUSINESS RULES
        if (existing.Status == FixedAssetStatus.Disposed)
            throw new InvalidOperationException("Disposed assets cannot be edited.");

        // Compares the unrounded request value with the stored cost: with a cost of 1000, a
        // residual of 1000 throws while 999.99 passes.
        if (request.ResidualValue >= existing.AcquisitionCost)
            throw new ArgumentException("Residual value must be less than acquisition cost.");

        // V1 rule: useful life and residual value can only be altered before any depreciation posting.
        if (existing.AccumulatedDepreciationPosted > 0m)
        {
            // Reached only when some depreciation has been posted. With 0 posted, any valid life
            // and residual may be set; with, say, 150.00 posted, moving life from 36 to 48 months
            // throws.
            if (request.UsefulLifeMonths != existing.UsefulLifeMonths ||
                request.ResidualValue != existing.ResidualValue)
                throw new InvalidOperationException("Useful life and residual value cannot be changed after depreciation has been posted.");
        }

        // 3. TRANSLATE
        var updated = existing with
        {
            Description = request.Description.Trim(),
            Category = request.Category,
            SerialNumber = request.SerialNumber,
            Location = request.Location,
            Notes = request.Notes,
            SupplierReference = request.SupplierReference,
            UsefulLifeMonths = request.UsefulLifeMonths,
            ResidualValue = Round2(request.ResidualValue),
            Status = FixedAssetDepreciationCalculator.IsFullyDepreciated(existing with
            {
                UsefulLifeMonths = request.UsefulLifeMonths,
                ResidualValue = Round2(request.ResidualValue),
            })
                ? FixedAssetStatus.FullyDepreciated
                : existing.Status == FixedAssetStatus.FullyDepreciated
                    && !FixedAssetDepreciationCalculator.IsFullyDepreciated(existing with
                    {
                        UsefulLifeMonths = request.UsefulLifeMonths,
                        ResidualValue = Round2(request.ResidualValue),
                    })
                        ? FixedAssetStatus.Active
                        : existing.Status,
            UpdatedUtc = DateTime.UtcNow,
        };

        // 4. PERSIST
        await _fixedAssets.UpdateAsync(updated, ct).ConfigureAwait(false);

        // The entry uses the stored asset number, and its time comes from a separate
        // DateTime.UtcNow call, so it can differ slightly from UpdatedUtc.
        if (_audit is not null)
        {
            await _audit.RecordAsync(
                action: "Updated",
                entityName: "FixedAsset",
                entityId: existing.Id.ToString(),
                reference: existing.AssetNumber,
                description: $"Updated fixed asset {existing.AssetNumber}",
                occurredUtc: DateTime.UtcNow,
                ct: ct).ConfigureAwait(false);
        }

        // Runs after UpdateAsync and the audit call, so any earlier validation or rule failure
        // leaves nothing saved through the unit of work.
        await _unitOfWork.SaveChangesAsync(ct).ConfigureAwait(false);

        // 5. RETURN
        var result = await _fixedAssets.GetByIdAsync(existing.Id, ct).ConfigureAwait(false);
        return result!;
    }

    /// <summary>
    /// Rounds to two decimals with midpoints away from zero: 10.005 becomes 10.01 and 10.004
    /// becomes 10.00.
    /// </summary>
    private static decimal Round2(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
