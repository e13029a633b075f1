/*
 * Checks a request to log an employee's time on a workshop job, builds a time entry record from it
 * and passes that record to the workshop repository. The handler returns the record the repository
 * gives back. Every check runs before the record is built, so a bad request throws without
 * reaching storage.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Workshop;

namespace RetailERP.Application.UseCases.Workshop;

public sealed class AddTimeEntryHandler
{
    private readonly IWorkshopRepository _repo;

    public AddTimeEntryHandler(IWorkshopRepository repo)
    {
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
    }

    public async Task<WorkshopTimeEntryDto> HandleAsync(AddTimeEntryCommand command, CancellationToken ct = default)
    {
        if (command.JobId == Guid.Empty) throw new ArgumentException("JobId is required.", nameof(command.JobId));
        if (command.EmployeeId == Guid.Empty) throw new ArgumentException("EmployeeId is required.", nameof(command.EmployeeId));

        // Zero hours passes, and Hours is never compared with the start and end times.
        if (command.Hours < 0m) throw new ArgumentOutOfRangeException(nameof(command.Hours), "Hours cannot be negative.");
        if (command.EndedUtc.HasValue && command.EndedUtc.Value < command.StartedUtc)
            throw new ArgumentException("EndedUtc cannot be earlier than StartedUtc.", nameof(command.EndedUtc));

        // Id is left as Guid.Empty. Blank or whitespace notes become null and other notes are
        // trimmed, so "  new belt " is stored as "new belt".
        var dto = new WorkshopTimeEntryDto(
            Id: Guid.Empty,
            JobId: command.JobId,
            EmployeeId: command.EmployeeId,
            StartedUtc: command.StartedUtc,
            EndedUtc: command.EndedUtc,
            Hours: command.Hours,
            Notes: string.IsNullOrWhiteSpace(command.Notes) ? null : command.Notes!.Trim());

        return await _repo.AddTimeEntryAsync(dto, ct);
    }
}
