/*
 * Maps the fixed-asset entity to the dbo.FixedAssets table with Entity Framework Core. Text
 * columns get length limits, money columns are stored as decimal(18,2), and indexes cover asset
 * number, status and company. Properties not named here fall back to EF Core conventions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace RetailERP.Infrastructure.FixedAssets.Persistence.Configurations;

public sealed class FixedAssetConfiguration : IEntityTypeConfiguration<FixedAssetEntity>
{
    public void Configure(EntityTypeBuilder<FixedAssetEntity> builder)
    {
        builder.ToTable("FixedAssets", "dbo");
        builder.HasKey(x => x.Id);

        builder.Property(x => x.AssetNumber).HasMaxLength(32).IsRequired();
        builder.Property(x => x.Description).HasMaxLength(256).IsRequired();
        builder.Property(x => x.SerialNumber).HasMaxLength(128);
        builder.Property(x => x.Location).HasMaxLength(128);
        builder.Property(x => x.Notes).HasMaxLength(2000);
        builder.Property(x => x.SupplierReference).HasMaxLength(128);
        builder.Property(x => x.CreatedBy).HasMaxLength(256);

        builder.Property(x => x.AcquisitionCost).HasColumnType("decimal(18,2)");
        builder.Property(x => x.OpeningAccumulatedDepreciation).HasColumnType("decimal(18,2)");
        builder.Property(x => x.AccumulatedDepreciationPosted).HasColumnType("decimal(18,2)");
        builder.Property(x => x.ResidualValue).HasColumnType("decimal(18,2)");
        builder.Property(x => x.DisposalProceeds).HasColumnType("decimal(18,2)");

        // The index is on AssetNumber alone, so no two assets in the whole table can share a
        // number, whatever their company. Saving an insert with a duplicate number fails.
        builder.HasIndex(x => x.AssetNumber).IsUnique();
        builder.HasIndex(x => x.Status);
        builder.HasIndex(x => x.CompanyId);
    }
}
