/*
 * Checks a request to create a workshop quote, builds a quote DTO from it with an empty Id and a
 * filled-in creation time, and returns whatever the workshop repository gives back for it.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Workshop;

namespace RetailERP.Application.UseCases.Workshop;

public sealed class CreateWorkshopQuoteHandler
{
    private readonly IWorkshopRepository _workshop;

    public CreateWorkshopQuoteHandler(IWorkshopRepository workshop)
    {
        _workshop = workshop ?? throw new ArgumentNullException(nameof(workshop));
    }

    public async Task<WorkshopQuoteDto> HandleAsync(CreateWorkshopQuoteCommand command, CancellationToken ct = default)
    {
        // Both checks run before the repository is called, so a missing job or a blank quote
        // number never reaches persistence.
        if (command.JobId == Guid.Empty)
            throw new ArgumentException("JobId is required.", nameof(command));
        if (string.IsNullOrWhiteSpace(command.QuoteNumber))
            throw new ArgumentException("QuoteNumber is required.", nameof(command));

        var dto = new WorkshopQuoteDto(
            Id: Guid.Empty,
            JobId: command.JobId,
            QuoteNumber: command.QuoteNumber.Trim(),
            CreatedUtc: command.CreatedUtc == default ? DateTime.UtcNow : command.CreatedUtc,
            ValidUntilUtc: command.ValidUntilUtc,
            Subtotal: command.Subtotal,
            Tax: command.Tax,
            Total: command.Total,
            Notes: command.Notes);

        return await _workshop.CreateQuoteAsync(dto, ct).ConfigureAwait(false);
    }
}
