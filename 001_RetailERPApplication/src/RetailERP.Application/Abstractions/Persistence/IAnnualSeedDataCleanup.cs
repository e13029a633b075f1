/*
 * Contract to check for, and clear, seeded data belonging to one financial year.
 */
namespace RetailERP.Application.Abstractions.Persistence;

public interface IAnnualSeedDataCleanup
{
    Task<bool> ExistsAsync(int financialYear, CancellationToken cancellationToken = default);

    Task ClearAsync(int financialYear, CancellationToken cancellationToken = default);
}
