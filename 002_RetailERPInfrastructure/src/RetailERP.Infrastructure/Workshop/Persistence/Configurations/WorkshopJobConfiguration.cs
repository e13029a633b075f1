/*
 * Maps workshop jobs to the WorkshopJobs table with length limits and required flags on text
 * columns, and ties each job to its time entries through JobId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace RetailERP.Infrastructure.Workshop.Persistence.Configurations;

public sealed class WorkshopJobConfiguration : IEntityTypeConfiguration<WorkshopJobEntity>
{
    public void Configure(EntityTypeBuilder<WorkshopJobEntity> builder)
    {
        builder.ToTable("WorkshopJobs");

        builder.HasKey(x => x.Id);

        builder.Property(x => x.JobNumber)
               .HasMaxLength(50)
               .IsRequired();

        // Unique, so two jobs cannot share a JobNumber; an empty number also counts, and the
        // repository stores a null number as an empty string.
        builder.HasIndex(x => x.JobNumber)
               .IsUnique();

        builder.Property(x => x.CustomerName)
               .HasMaxLength(200)
               .IsRequired();

        builder.Property(x => x.AssetDescription)
               .HasMaxLength(500)
               .IsRequired();

        builder.Property(x => x.Status)
               .HasMaxLength(50)
               .IsRequired();

        builder.Property(x => x.Priority)
               .HasMaxLength(50)
               .IsRequired();

        builder.Property(x => x.Notes)
               .HasMaxLength(2000);

        // Deleting a job also deletes its time entries.
        builder.HasMany(x => x.TimeEntries)
               .WithOne(x => x.Job)
               .HasForeignKey(x => x.JobId)
               .OnDelete(DeleteBehavior.Cascade);
    }
}
