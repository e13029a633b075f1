/*
 * Translates between the workshop DTOs and the EF Core rows for jobs, time entries and quotes, all
 * through one injected RetailErpDbContext. Reads use AsNoTracking and map each row to a DTO
 * through the private Map methods. Create methods build a new entity, assign a fresh Guid when the
 * DTO's Id is empty, and save at once. Update and delete methods load the entity tracked and
 * change or remove it without calling SaveChangesAsync, so those changes reach the database only
 * when the context is saved elsewhere, and the DTO an update returns reflects unsaved values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Workshop;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Infrastructure.Workshop.Persistence;

public sealed class WorkshopRepository : IWorkshopRepository
{
    private readonly RetailErpDbContext _db;

    /// <summary>
    /// The context is shared by every method, so staged updates and deletes from several calls are
    /// written together by the next save on it.
    /// </summary>
    public WorkshopRepository(RetailErpDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public async Task<WorkshopJobDto?> GetJobByIdAsync(
        Guid jobId,
        CancellationToken ct = default)
    {
        // Untracked read, so nothing loaded here is watched by the context; the result is null
        // when no job has this id.
        var entity = await _db.WorkshopJobs
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == jobId, ct)
            .ConfigureAwait(false);

        return entity is null ? null : MapJobDto(entity);
    }

    public async Task<IReadOnlyList<WorkshopJobDto>> SearchJobsAsync(
        string? searchText,
        string? status,
        DateTime? fromUtc,
        DateTime? toUtc,
        int skip,
        int take,
        CancellationToken ct = default)
    {
        // Paging arguments are clamped rather than rejected: skip=-5 becomes 0 and take=0 becomes
        // 50, so that call returns up to the 50 most recently created matching jobs.
        if (skip < 0)
        {
            skip = 0;
        }
        
        if (take <= 0)
        {
            take = 50;
        }
        
        // A range given backwards has its bounds swapped instead of yielding an empty result; both
        // bounds are inclusive.
        if (fromUtc.HasValue && toUtc.HasValue && fromUtc.Value > toUtc.Value)
        {
            (fromUtc, toUtc) = (toUtc, fromUtc);
        }

        var query = _db.WorkshopJobs.AsNoTracking();

        if (!string.IsNullOrWhiteSpace(status))
        {
            // Status matches exactly after trimming; a blank or whitespace-only status applies no
            // filter.
            var st = status.Trim();
            query = query.Where(x => x.Status == st);
        }
        
        if (fromUtc.HasValue)
        {
            query = query.Where(x => x.CreatedUtc >= fromUtc.Value);
        }
        
        if (toUtc.HasValue)
        {
            query = query.Where(x => x.CreatedUtc <= toUtc.Value);
        }
        
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The trimmed term may appear anywhere in the job number, customer name, asset
            // description or notes; the null check on Notes keeps rows without notes out of that
            // branch.
            var term = searchText.Trim();
            query = query.Where(x =>
                x.JobNumber.Contains(term)
                || x.CustomerName.Contains(term)
                || x.AssetDescription.Contains(term)
                || (x.Notes != null && x.Notes.Contains(term)));
        }

        // Ordering is applied before Skip and Take, so pages are cut from the newest-first list.
        var rows = await query
            .OrderByDescending(x => x.CreatedUtc)
            .Skip(skip)
            .Take(take)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return rows.Select(MapJobDto).ToList();
    }

    public async Task<WorkshopJobDto> CreateJobAsync(WorkshopJobDto job, CancellationToken ct = default)
    {
        if (job is null)
        {
            throw new ArgumentNullException(nameof(job));
        }

        // An empty Id gets a new Guid and any other Id is kept as given; null strings become empty
        // to satisfy the required columns, and an empty JobNumber still takes part in the unique
        // index.
        var entity = new WorkshopJobEntity
        {
            Id = job.Id == Guid.Empty ? Guid.NewGuid() : job.Id,
            JobNumber = job.JobNumber ?? string.Empty,
            CustomerId = job.CustomerId,
            CustomerName = job.CustomerName ?? string.Empty,
            AssetDescription = job.AssetDescription ?? string.Empty,
            Status = job.Status ?? string.Empty,
            Priority = job.Priority ?? string.Empty,
            CreatedUtc = job.CreatedUtc,
            DueUtc = job.DueUtc,
            Notes = job.Notes
        };

        await _db.WorkshopJobs.AddAsync(entity, ct).ConfigureAwait(false);
        // Saved immediately, so a duplicate JobNumber or Id makes this call throw rather than a
        // later save.
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        // The mapped DTO carries the Id actually stored, which differs from the input when that
        // was empty.
        return MapJobDto(entity);
    }

    public async Task<WorkshopJobDto> UpdateJobAsync(WorkshopJobDto job, CancellationToken ct = default)
    {
        if (job is null)
        {
            throw new ArgumentNullException(nameof(job));
        }

        if (job.Id == Guid.Empty)
        {
            throw new ArgumentException("Job Id is required.", nameof(job));
        }

        // Loaded with tracking so the assignments below are recorded by the context's change
        // tracker.
        var entity = await _db.WorkshopJobs
            .FirstOrDefaultAsync(x => x.Id == job.Id, ct)
            .ConfigureAwait(false);

        if (entity is null)
        {
            throw new InvalidOperationException("Workshop job not found.");
        }

        // Every column is overwritten from the DTO, including CreatedUtc, so a caller must send
        // the full current job, not only the changed fields; nothing is saved here.
        entity.JobNumber = job.JobNumber ?? string.Empty;
        entity.CustomerId = job.CustomerId;
        entity.CustomerName = job.CustomerName ?? string.Empty;
        entity.AssetDescription = job.AssetDescription ?? string.Empty;
        entity.Status = job.Status ?? string.Empty;
        entity.Priority = job.Priority ?? string.Empty;
        entity.CreatedUtc = job.CreatedUtc;
        entity.DueUtc = job.DueUtc;
        entity.Notes = job.Notes;

        return MapJobDto(entity);
    }

    public async Task<IReadOnlyList<WorkshopTimeEntryDto>> GetTimeEntriesForJobAsync(
        Guid jobId,
        CancellationToken ct = default)
    {
        // Returns an empty list both for a job with no entries and for an unknown job id; newest
        // start time first.
        var rows = await _db.WorkshopTimeEntries
            .AsNoTracking()
            .Where(x => x.JobId == jobId)
            .OrderByDescending(x => x.StartedUtc)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return rows.Select(MapTimeEntryDto).ToList();
    }

    public async Task<WorkshopTimeEntryDto?> GetTimeEntryByIdAsync(Guid timeEntryId, CancellationToken ct = default)
    {
        var entity = await _db.WorkshopTimeEntries
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == timeEntryId, ct)
            .ConfigureAwait(false);

        return entity is null ? null : MapTimeEntryDto(entity);
    }

    public async Task<WorkshopTimeEntryDto> AddTimeEntryAsync(WorkshopTimeEntryDto entry, CancellationToken ct = default)
    {
        if (entry is null)
        {
            throw new ArgumentNullException(nameof(entry));
        }

        // Hours is stored as supplied and is not computed from StartedUtc and EndedUtc; JobId is
        // not checked against existing jobs here.
        var entity = new WorkshopTimeEntryEntity
        {
            Id = entry.Id == Guid.Empty ? Guid.NewGuid() : entry.Id,
            JobId = entry.JobId,
            EmployeeId = entry.EmployeeId,
            StartedUtc = entry.StartedUtc,
            EndedUtc = entry.EndedUtc,
            Hours = entry.Hours,
            Notes = entry.Notes
        };

        await _db.WorkshopTimeEntries.AddAsync(entity, ct).ConfigureAwait(false);
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        return MapTimeEntryDto(entity);
    }

    public async Task<WorkshopTimeEntryDto> UpdateTimeEntryAsync(WorkshopTimeEntryDto entry, CancellationToken ct = default)
    {
        if (entry is null)
        {
            throw new ArgumentNullException(nameof(entry));
        }

        if (entry.Id == Guid.Empty)
        {
            throw new ArgumentException("TimeEntry Id is required.", nameof(entry));
        }

        // Tracked load; the field copies below stay pending until the context is saved, and
        // changing JobId moves the entry to another job.
        var entity = await _db.WorkshopTimeEntries.FirstOrDefaultAsync(x => x.Id == entry.Id, ct).ConfigureAwait(false);

        if (entity is null)
        {
            throw new InvalidOperationException("Workshop time entry not found.");
        }

        entity.JobId = entry.JobId;
        entity.EmployeeId = entry.EmployeeId;
        entity.StartedUtc = entry.StartedUtc;
        entity.EndedUtc = entry.EndedUtc;
        entity.Hours = entry.Hours;
        entity.Notes = entry.Notes;

        return MapTimeEntryDto(entity);
    }

    public async Task DeleteTimeEntryAsync(Guid timeEntryId, CancellationToken ct = default)
    {
        var entity = await _db.WorkshopTimeEntries.FirstOrDefaultAsync(x => x.Id == timeEntryId, ct).ConfigureAwait(false);
        // A missing entry is ignored without any signal, unlike DeleteQuoteAsync which reports it;
        // a found entry is only marked for removal.
        if (entity is null)
        {
            return;
        }

        _db.WorkshopTimeEntries.Remove(entity);
    }

    public async Task<WorkshopQuoteDto?> GetQuoteByIdAsync(
        Guid quoteId,
        CancellationToken ct = default)
    {
        var entity = await _db.WorkshopQuotes
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == quoteId, ct)
            .ConfigureAwait(false);

        return entity is null ? null : MapQuoteDto(entity);
    }

    public async Task<IReadOnlyList<WorkshopQuoteDto>> GetQuotesForJobAsync(
        Guid jobId,
        CancellationToken ct = default)
    {
        // Quotes for one job, newest first; JobId is indexed for this filter in
        // WorkshopQuoteConfiguration.
        var rows = await _db.WorkshopQuotes
            .AsNoTracking()
            .Where(x => x.JobId == jobId)
            .OrderByDescending(x => x.CreatedUtc)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return rows.Select(MapQuoteDto).ToList();
    }

    public async Task<WorkshopQuoteDto> CreateQuoteAsync(WorkshopQuoteDto quote, CancellationToken ct = default)
    {
        if (quote is null)
        {
            throw new ArgumentNullException(nameof(quote));
        }

        // Subtotal, Tax and Total are copied independently; nothing here checks that Total equals
        // Subtotal plus Tax.
        var entity = new WorkshopQuoteEntity
        {
            Id = quote.Id == Guid.Empty ? Guid.NewGuid() : quote.Id,
            JobId = quote.JobId,
            QuoteNumber = quote.QuoteNumber ?? string.Empty,
            CreatedUtc = quote.CreatedUtc,
            ValidUntilUtc = quote.ValidUntilUtc,
            Subtotal = quote.Subtotal,
            Tax = quote.Tax,
            Total = quote.Total,
            Notes = quote.Notes
        };

        await _db.WorkshopQuotes.AddAsync(entity, ct).ConfigureAwait(false);
        // A duplicate QuoteNumber breaks the unique index and makes this save throw.
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        return MapQuoteDto(entity);
    }

    public async Task<WorkshopQuoteDto> UpdateQuoteAsync(WorkshopQuoteDto quote, CancellationToken ct = default)
    {
        if (quote is null)
        {
            throw new ArgumentNullException(nameof(quote));
        }

        if (quote.Id == Guid.Empty)
        {
            throw new ArgumentException("Quote Id is required.", nameof(quote));
        }

        // Tracked, so the overwrites below, which replace every field including CreatedUtc and
        // JobId, are persisted only by a later save.
        var entity = await _db.WorkshopQuotes
            .FirstOrDefaultAsync(x => x.Id == quote.Id, ct)
            .ConfigureAwait(false);

        if (entity is null)
        {
            throw new InvalidOperationException("Workshop quote not found.");
        }

        entity.JobId = quote.JobId;
        entity.QuoteNumber = quote.QuoteNumber ?? string.Empty;
        entity.CreatedUtc = quote.CreatedUtc;
        entity.ValidUntilUtc = quote.ValidUntilUtc;
        entity.Subtotal = quote.Subtotal;
        entity.Tax = quote.Tax;
        entity.Total = quote.Total;
        entity.Notes = quote.Notes;

        return MapQuoteDto(entity);
    }

    public async Task<bool> DeleteQuoteAsync(Guid quoteId, CancellationToken ct = default)
    {
        var entity = await _db.WorkshopQuotes
            .FirstOrDefaultAsync(x => x.Id == quoteId, ct)
            .ConfigureAwait(false);

        // Returns false for an unknown id and true once the quote is marked for removal, which
        // reaches the database only at the next save.
        if (entity is null)
        {
            return false;
        }

        _db.WorkshopQuotes.Remove(entity);
        return true;
    }

    /// <summary>
    /// The DTO constructors take positional arguments, so each call must follow the constructor's
    /// parameter order; swapping two same-typed values, such as the strings here, would still
    /// compile.
    /// </summary>
    private static WorkshopJobDto MapJobDto(WorkshopJobEntity e)
    {
        return new WorkshopJobDto(e.Id, e.JobNumber, e.CustomerId, e.CustomerName, e.AssetDescription, e.Status,
            e.Priority, e.CreatedUtc, e.DueUtc, e.Notes);
    }

    private static WorkshopTimeEntryDto MapTimeEntryDto(WorkshopTimeEntryEntity e)
    {
        return new WorkshopTimeEntryDto(e.Id, e.JobId, e.EmployeeId, e.StartedUtc, e.EndedUtc, e.Hours, e.Notes);
    }

    private static WorkshopQuoteDto MapQuoteDto(WorkshopQuoteEntity e)
    {
        return new WorkshopQuoteDto(e.Id, e.JobId, e.QuoteNumber, e.CreatedUtc, e.ValidUntilUtc, e.Subtotal, e.Tax,
            e.Total, e.Notes);
    }
}
