/*
 * Loads and upserts company settings, which GetAsync fetches without any key, and reads or sets
 * the initial-setup flag.
 */
using RetailERP.Application.Dtos.Setup;

namespace RetailERP.Application.Abstractions.Persistence;

public interface ICompanySettingsRepository
{
    Task<CompanySettingsDto> GetAsync(CancellationToken cancellationToken = default);

    Task<CompanySettingsDto> UpsertAsync(SaveCompanySettingsDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the VAT-registration state as an argument to apply to product VAT flags.
    /// </summary>
    Task SyncProductVatFlagsAsync(bool isVatRegistered, CancellationToken cancellationToken = default);

    Task<bool> IsInitialSetupCompleteAsync(CancellationToken cancellationToken = default);

    Task MarkInitialSetupCompleteAsync(CancellationToken cancellationToken = default);
}
