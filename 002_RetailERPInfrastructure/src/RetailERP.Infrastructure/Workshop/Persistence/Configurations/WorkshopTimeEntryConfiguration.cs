/*
 * Maps time entries to the WorkshopTimeEntries table with indexes on JobId, EmployeeId and
 * StartedUtc; the link to the owning job and its cascade delete are set in
 * WorkshopJobConfiguration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace RetailERP.Infrastructure.Workshop.Persistence.Configurations;

public sealed class WorkshopTimeEntryConfiguration : IEntityTypeConfiguration<WorkshopTimeEntryEntity>
{
    public void Configure(EntityTypeBuilder<WorkshopTimeEntryEntity> builder)
    {
        builder.ToTable("WorkshopTimeEntries");

        builder.HasKey(x => x.Id);

        // Hours are kept to two decimal places.
        builder.Property(x => x.Hours)
               .HasColumnType("decimal(18,2)");

        builder.Property(x => x.Notes)
               .HasMaxLength(2000);

        builder.HasIndex(x => x.JobId);

        builder.HasIndex(x => x.EmployeeId);

        builder.HasIndex(x => x.StartedUtc);
    }
}
