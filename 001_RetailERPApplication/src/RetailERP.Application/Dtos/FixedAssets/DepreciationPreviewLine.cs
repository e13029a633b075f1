/*
 * Immutable positional record holding one asset's identifiers, a decimal depreciation amount and a
 * reason string.
 */
using System;

namespace RetailERP.Application.Dtos.FixedAssets;

public sealed record DepreciationPreviewLine(
    Guid AssetId,
    string AssetNumber,
    string Description,
    decimal Amount,
    string Reason);
