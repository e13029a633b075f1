/*
 * Holds one posted depreciation amount for one asset in one financial year and month, linked to
 * the journal entry that posted it.
 */
using System;

namespace RetailERP.Infrastructure.FixedAssets.Persistence;

public sealed class FixedAssetDepreciationLineEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public Guid FixedAssetId { get; set; }
    public int FinancialYear { get; set; }
    public int FinancialMonth { get; set; }
    public decimal Amount { get; set; }
    public Guid JournalEntryId { get; set; }
    public DateTime PostedUtc { get; set; }
}
