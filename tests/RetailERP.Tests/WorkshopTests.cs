/*
 * Runs startup on a temp books file, then creates a workshop job, a two-hour time entry and a 115
 * quote through the handlers, and reads each one back through IWorkshopRepository.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.UseCases.Workshop;
using RetailERP.Presentation.BackOffice.Bootstrap;

namespace RetailERP.Tests;

/// <summary>Workshop jobs, time entries and quotes through the handlers WorkshopBootstrap makes, on a new books file.</summary>
[Collection("Books database")]
public sealed class WorkshopTests : IDisposable
{
    private readonly TempBooksFile _books = new();

    public void Dispose() => _books.Dispose();

    [Fact]
    public async Task CreatedJobTimeEntryAndQuoteAreStored()
    {
        // Services() must run before Get, which resolves from the provider it builds; startup then
        // prepares the database the handlers write to.
        await TempBooksFile.RunStartupAsync(_books.Services());

        // As WorkshopJobsViewModel.CreateJobAsync, then a time entry and a quote on the job.
        var job = await WorkshopBootstrap.CreateCreateWorkshopJobHandler().HandleAsync(new CreateWorkshopJobCommand(
            "JOB-1", Guid.NewGuid(), "TEST CUSTOMER", "LAWNMOWER", "New", "Normal", DateTime.UtcNow, null, null));
        // The time entry and the quote both hang off the returned job's Id, which is how they are
        // found below.
        await WorkshopBootstrap.CreateAddTimeEntryHandler().HandleAsync(new AddTimeEntryCommand(
            job.Id, Guid.NewGuid(), DateTime.UtcNow.AddHours(-2), DateTime.UtcNow, 2m, "SERVICE"));
        // Unlike the two WorkshopBootstrap handlers, this one is built by hand from a repository
        // resolved in its own scope.
        await new CreateWorkshopQuoteHandler(_books.Get<IWorkshopRepository>()).HandleAsync(new CreateWorkshopQuoteCommand(
            job.Id, "WQ-1", DateTime.UtcNow, null, 100m, 15m, 115m, null));

        var workshop = _books.Get<IWorkshopRepository>();
        // Searching on the job number with the other filters null must return JOB-1 alone.
        Assert.Equal(["JOB-1"], (await workshop.SearchJobsAsync("JOB-1", null, null, null, 0, 50)).Select(j => j.JobNumber));
        Assert.Equal(2m, Assert.Single(await workshop.GetTimeEntriesForJobAsync(job.Id)).Hours);
        Assert.Equal(115m, Assert.Single(await workshop.GetQuotesForJobAsync(job.Id)).Total);
    }
}
