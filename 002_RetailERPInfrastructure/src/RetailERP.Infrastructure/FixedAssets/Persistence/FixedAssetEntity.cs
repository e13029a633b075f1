/*
 * Holds a fixed asset's row: identity and descriptive text, three ledger account ids, cost and
 * depreciation figures, useful life, and optional acquisition and disposal journal links. The
 * repository fills CompanyId from the active company session on every write. It also converts
 * Category and Status between these integers and their enums.
 */
using System;

namespace RetailERP.Infrastructure.FixedAssets.Persistence;

public sealed class FixedAssetEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public string AssetNumber { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Stored as a plain integer, which the repository casts to FixedAssetCategory without checking
    /// that it is a defined member.
    /// </summary>
    public int Category { get; set; }
    public int Status { get; set; }
    public string? SerialNumber { get; set; }
    public string? Location { get; set; }
    public string? Notes { get; set; }
    public string? SupplierReference { get; set; }
    public Guid AssetAccountId { get; set; }
    public Guid AccumulatedDepreciationAccountId { get; set; }
    public Guid DepreciationExpenseAccountId { get; set; }
    public DateTime AcquisitionDateUtc { get; set; }
    public decimal AcquisitionCost { get; set; }
    public decimal OpeningAccumulatedDepreciation { get; set; }
    public decimal AccumulatedDepreciationPosted { get; set; }
    public decimal ResidualValue { get; set; }
    public int UsefulLifeMonths { get; set; }
    public bool IsOpeningBalance { get; set; }
    public Guid? AcquisitionJournalEntryId { get; set; }
    public DateTime? DisposalDateUtc { get; set; }
    public decimal? DisposalProceeds { get; set; }
    public Guid? DisposalJournalEntryId { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
}
