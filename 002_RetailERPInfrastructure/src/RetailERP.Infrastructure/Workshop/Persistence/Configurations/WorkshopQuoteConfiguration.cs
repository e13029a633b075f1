/*
 * Maps workshop quotes to the WorkshopQuotes table, fixing money columns at two decimal places and
 * indexing JobId and a unique QuoteNumber.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace RetailERP.Infrastructure.Workshop.Persistence.Configurations;

public sealed class WorkshopQuoteConfiguration : IEntityTypeConfiguration<WorkshopQuoteEntity>
{
    public void Configure(EntityTypeBuilder<WorkshopQuoteEntity> builder)
    {
        builder.ToTable("WorkshopQuotes");

        builder.HasKey(x => x.Id);

        builder.Property(x => x.QuoteNumber)
               .HasMaxLength(50)
               .IsRequired();

        builder.Property(x => x.CreatedUtc)
               .IsRequired();

        // decimal(18,2) allows 18 digits in total, 2 after the point, so at most 16 before it.
        builder.Property(x => x.Subtotal)
               .HasColumnType("decimal(18,2)");

        builder.Property(x => x.Tax)
               .HasColumnType("decimal(18,2)");

        builder.Property(x => x.Total)
               .HasColumnType("decimal(18,2)");

        builder.Property(x => x.Notes)
               .HasMaxLength(2000);

        // Serves per-job lookups that filter on JobId.
        builder.HasIndex(x => x.JobId);

        builder.HasIndex(x => x.QuoteNumber)
               .IsUnique();
    }
}
