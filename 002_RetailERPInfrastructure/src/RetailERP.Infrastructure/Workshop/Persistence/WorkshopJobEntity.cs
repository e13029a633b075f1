/*
 * Row shape of a workshop job as stored; text properties default to empty strings, so required
 * columns get no null from a fresh instance.
 */
using System;
using System.Collections.Generic;

namespace RetailERP.Infrastructure.Workshop.Persistence;

public sealed class WorkshopJobEntity
{
    public Guid Id { get; set; }
    public string JobNumber { get; set; } = string.Empty;
    public Guid CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string AssetDescription { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Priority { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public DateTime? DueUtc { get; set; }
    public string? Notes { get; set; }

    /// <summary>
    /// Starts as an empty list, so entries can be added without a null check.
    /// </summary>
    public ICollection<WorkshopTimeEntryEntity> TimeEntries { get; set; } = new List<WorkshopTimeEntryEntity>();
}
