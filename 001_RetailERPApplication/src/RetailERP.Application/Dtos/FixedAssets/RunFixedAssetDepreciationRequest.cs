/*
 * Immutable request with one period date; PostedBy and the AssetIds list are optional and default
 * to null.
 */
using System;
using System.Collections.Generic;

namespace RetailERP.Application.Dtos.FixedAssets;

public sealed record RunFixedAssetDepreciationRequest(
    DateTime PeriodDateUtc,
    string? PostedBy = null,
    IReadOnlyList<Guid>? AssetIds = null);
