/*
 * Immutable run summary with counts of assets and lines, a total depreciation amount, and message
 * strings.
 */
using System.Collections.Generic;

namespace RetailERP.Application.Dtos.FixedAssets;

public sealed record RunFixedAssetDepreciationResult(
    int AssetsProcessed,
    int LinesPosted,
    decimal TotalDepreciation,
    IReadOnlyList<string> Messages);
