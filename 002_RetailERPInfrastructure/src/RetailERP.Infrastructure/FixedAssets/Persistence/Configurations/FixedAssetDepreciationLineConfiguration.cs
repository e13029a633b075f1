/*
 * Maps depreciation lines to dbo.FixedAssetDepreciationLines, storing amounts as decimal(18,2) and
 * indexing them by journal entry and company.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace RetailERP.Infrastructure.FixedAssets.Persistence.Configurations;

public sealed class FixedAssetDepreciationLineConfiguration : IEntityTypeConfiguration<FixedAssetDepreciationLineEntity>
{
    public void Configure(EntityTypeBuilder<FixedAssetDepreciationLineEntity> builder)
    {
        builder.ToTable("FixedAssetDepreciationLines", "dbo");
        builder.HasKey(x => x.Id);

        builder.Property(x => x.Amount).HasColumnType("decimal(18,2)");

        // Allows at most one line per asset per financial year and month, so saving a second line
        // for the same period fails.
        builder.HasIndex(x => new { x.FixedAssetId, x.FinancialYear, x.FinancialMonth }).IsUnique();
        builder.HasIndex(x => x.JournalEntryId);
        builder.HasIndex(x => x.CompanyId);
    }
}
