/*
 * Declares storage for workshop jobs and for the time entries and quotes held against a job. Jobs
 * are read by id or through a filtered, paged search, and are created or updated by passing a
 * whole WorkshopJobDto. Time entries and quotes follow the same get, create, update and delete
 * pattern, and each can also be listed by job id.
 */
using RetailERP.Application.Dtos.Workshop;

namespace RetailERP.Application.Abstractions.Persistence;

public interface IWorkshopRepository
{
    Task<WorkshopJobDto?> GetJobByIdAsync(Guid jobId, CancellationToken ct = default);
    /// <summary>
    /// Text, status and the UTC date bounds are nullable filters, and skip and take page the
    /// result.
    /// </summary>
    Task<IReadOnlyList<WorkshopJobDto>> SearchJobsAsync(
        string? searchText,
        string? status,
        DateTime? fromUtc,
        DateTime? toUtc,
        int skip,
        int take,
        CancellationToken ct = default);

    Task<WorkshopJobDto> CreateJobAsync(WorkshopJobDto job, CancellationToken ct = default);
    Task<WorkshopJobDto> UpdateJobAsync(WorkshopJobDto job, CancellationToken ct = default);

    Task<IReadOnlyList<WorkshopTimeEntryDto>> GetTimeEntriesForJobAsync(Guid jobId, CancellationToken ct = default);
    Task<WorkshopTimeEntryDto?> GetTimeEntryByIdAsync(Guid timeEntryId, CancellationToken ct = default);
    Task<WorkshopTimeEntryDto> AddTimeEntryAsync(WorkshopTimeEntryDto entry, CancellationToken ct = default);
    Task<WorkshopTimeEntryDto> UpdateTimeEntryAsync(WorkshopTimeEntryDto entry, CancellationToken ct = default);
    /// <summary>
    /// Time-entry delete returns no value, unlike DeleteQuoteAsync, which returns a bool.
    /// </summary>
    Task DeleteTimeEntryAsync(Guid timeEntryId, CancellationToken ct = default);

    Task<WorkshopQuoteDto?> GetQuoteByIdAsync(Guid quoteId, CancellationToken ct = default);
    Task<IReadOnlyList<WorkshopQuoteDto>> GetQuotesForJobAsync(Guid jobId, CancellationToken ct = default);
    Task<WorkshopQuoteDto> CreateQuoteAsync(WorkshopQuoteDto quote, CancellationToken ct = default);
    Task<WorkshopQuoteDto> UpdateQuoteAsync(WorkshopQuoteDto quote, CancellationToken ct = default);
    Task<bool> DeleteQuoteAsync(Guid quoteId, CancellationToken ct = default);
}
