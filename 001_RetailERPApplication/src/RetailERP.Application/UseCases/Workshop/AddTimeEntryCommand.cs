/*
 * Carries the fields needed to record an employee's time against a workshop job.
 */
using System;

namespace RetailERP.Application.UseCases.Workshop;

public sealed record AddTimeEntryCommand(
    Guid JobId,
    Guid EmployeeId,
    DateTime StartedUtc,
    DateTime? EndedUtc,
    decimal Hours,
    string? Notes);
