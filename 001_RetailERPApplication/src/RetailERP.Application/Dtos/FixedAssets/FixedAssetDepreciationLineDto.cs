/*
 * Carries one posted monthly depreciation amount for an asset with its journal entry.
 */
namespace RetailERP.Application.Dtos.FixedAssets;

public sealed record FixedAssetDepreciationLineDto(
    Guid Id,
    Guid FixedAssetId,
    int FinancialYear,
    int FinancialMonth,
    decimal Amount,
    Guid JournalEntryId,
    string JournalNumber,
    DateTime PostedUtc);
