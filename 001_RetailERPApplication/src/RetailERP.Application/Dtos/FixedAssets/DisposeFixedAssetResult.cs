using System;

namespace RetailERP.Application.Dtos.FixedAssets;

/// <summary>
/// Result of disposing a fixed asset.
/// </summary>
/// <param name="AssetId">The fixed asset ID.</param>
/// <param name="JournalEntryId">The disposal journal entry ID.</param>
/// <param name="JournalNumber">The disposal journal number.</param>
/// <param name="NetBookValue">The net book value at disposal.</param>
/// <param name="GainOrLoss">The gain or loss on disposal.</param>
public sealed record DisposeFixedAssetResult(
    Guid AssetId,
    Guid JournalEntryId,
    string JournalNumber,
    decimal NetBookValue,
    decimal GainOrLoss);
