/*
 * Returns the new asset's id and number, with nullable journal entry details.
 */
namespace RetailERP.Application.Dtos.FixedAssets;

public sealed record RegisterFixedAssetResult(
    Guid AssetId,
    string AssetNumber,
    Guid? JournalEntryId,
    string? JournalNumber);
