/*
 * Immutable record of one employee's time on one job; EndedUtc and Notes may be null.
 */
namespace RetailERP.Application.Dtos.Workshop;

public sealed record WorkshopTimeEntryDto(
    Guid Id,
    Guid JobId,
    Guid EmployeeId,
    DateTime StartedUtc,
    DateTime? EndedUtc,
    decimal Hours,
    string? Notes);
