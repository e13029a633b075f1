/*
 * Immutable request naming an asset, a disposal date, the proceeds amount and two account IDs;
 * Reference and PostedBy default to null when omitted.
 */
using System;

namespace RetailERP.Application.Dtos.FixedAssets;

public sealed record DisposeFixedAssetRequest(
    Guid AssetId,
    DateTime DisposalDateUtc,
    decimal Proceeds,
    Guid ProceedsAccountId,
    Guid GainLossAccountId,
    string? Reference = null,
    string? PostedBy = null);
