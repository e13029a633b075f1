/*
 * Checks and normalises a request for a new workshop job, then passes the resulting job record to
 * the workshop repository and returns what it gives back. Only CustomerId and JobNumber are
 * checked, and a failed check throws before storage is reached.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Workshop;

namespace RetailERP.Application.UseCases.Workshop;

public sealed class CreateWorkshopJobHandler
{
    private readonly IWorkshopRepository _repo;

    public CreateWorkshopJobHandler(IWorkshopRepository repo)
    {
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
    }

    public async Task<WorkshopJobDto> HandleAsync(CreateWorkshopJobCommand command, CancellationToken ct = default)
    {
        if (command.CustomerId == Guid.Empty)
            throw new ArgumentException("CustomerId is required.", nameof(command.CustomerId));

        if (string.IsNullOrWhiteSpace(command.JobNumber))
            throw new ArgumentException("JobNumber is required.", nameof(command.JobNumber));

        // Id stays Guid.Empty and both dates pass through unchanged. The other text fields are
        // trimmed and a null one becomes an empty string. Notes is the exception: blank or
        // whitespace becomes null.
        var dto = new WorkshopJobDto(
            Id: Guid.Empty,
            JobNumber: command.JobNumber.Trim(),
            CustomerId: command.CustomerId,
            CustomerName: command.CustomerName?.Trim() ?? string.Empty,
            AssetDescription: command.AssetDescription?.Trim() ?? string.Empty,
            Status: command.Status?.Trim() ?? string.Empty,
            Priority: command.Priority?.Trim() ?? string.Empty,
            CreatedUtc: command.CreatedUtc,
            DueUtc: command.DueUtc,
            Notes: string.IsNullOrWhiteSpace(command.Notes) ? null : command.Notes!.Trim());

        return await _repo.CreateJobAsync(dto, ct);
    }
}
