/*
 * Row shape of one block of hours logged against a job by an employee; EndedUtc stays null when no
 * end time is given.
 */
using System;

namespace RetailERP.Infrastructure.Workshop.Persistence;

public sealed class WorkshopTimeEntryEntity
{
    public Guid Id { get; set; }
    public Guid JobId { get; set; }
    public Guid EmployeeId { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime? EndedUtc { get; set; }
    public decimal Hours { get; set; }
    public string? Notes { get; set; }

    public WorkshopJobEntity Job { get; set; } = null!;
}
