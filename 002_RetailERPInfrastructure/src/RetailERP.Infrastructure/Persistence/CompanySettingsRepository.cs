/*
 * Persists and reads a single company settings record through the EF Core context, converting
 * between the stored entity and the DTOs used by the application layer. GetAsync and
 * IsInitialSetupCompleteAsync pick the row with the earliest CreatedUtc, and GetAsync maps it with
 * MapToDto. UpsertAsync creates the row when none exists, normalises each incoming field with
 * CleanNullable or Resolve, and saves. Every upsert also marks setup as completed, so
 * IsInitialSetupCompleteAsync reports true after the first save. SyncProductVatFlagsAsync rewrites
 * the VAT flag on every product as its own step and is not called from the upsert.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Setup;

namespace RetailERP.Infrastructure.Persistence;

public sealed class CompanySettingsRepository : ICompanySettingsRepository
{
    private readonly RetailErpDbContext _db;

    public CompanySettingsRepository(RetailErpDbContext db)
    {
        // Throwing here makes a missing context fail at construction rather than on the first
        // query.
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public async Task<CompanySettingsDto?> GetAsync(CancellationToken cancellationToken = default)
    {
        // AsNoTracking suits a result that is only mapped and returned, and ordering by CreatedUtc
        // makes the chosen row stable if more than one exists.
        var entity = await _db.CompanySettings
            .AsNoTracking()
            .OrderBy(x => x.CreatedUtc)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        return entity is null ? null : MapToDto(entity);
    }

    /// <summary>
    /// Loads the tracked row, or adds a new one stamped with the current company id and time. It
    /// then overwrites every settings field from dto and saves with one SaveChangesAsync call, so
    /// the returned DTO shows the values as normalised here, not as sent.
    /// </summary>
    public async Task<CompanySettingsDto> UpsertAsync(SaveCompanySettingsDto dto, CancellationToken cancellationToken = default)
    {
        if (dto is null)
        {
            throw new ArgumentNullException(nameof(dto));
        }

        var entity = await _db.CompanySettings
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // One timestamp is taken so that a new row gets equal CreatedUtc and UpdatedUtc values.
        var nowUtc = DateTime.UtcNow;

        if (entity is null)
        {
            entity = new CompanySettingsEntity
            {
                Id = Guid.NewGuid(),
                CompanyId = CompanySession.CurrentCompanyId,
                CreatedUtc = nowUtc
            };

            // AddAsync only queues the insert, and nothing reaches the database until
            // SaveChangesAsync below.
            await _db.CompanySettings.AddAsync(entity, cancellationToken).ConfigureAwait(false);
        }

        // TradingName is trimmed but never turned into null, so null or blank input stores an
        // empty string.
        entity.TradingName = (dto.TradingName ?? string.Empty).Trim();
        entity.CompanyRegistrationNumber = CleanNullable(dto.CompanyRegistrationNumber);
        entity.VatNumber = CleanNullable(dto.VatNumber);
        entity.IsVatRegistered = dto.IsVatRegistered;
        // The rate is forced to zero when the company is not registered, e.g. a rate of 15 with
        // IsVatRegistered false stores 0.
        entity.StandardVatRate = dto.IsVatRegistered ? dto.StandardVatRate : 0m;
        // A null, empty or whitespace key falls back to "DEFAULT"; any other key is stored
        // trimmed.
        entity.ChartTemplateKey = string.IsNullOrWhiteSpace(dto.ChartTemplateKey)
            ? "DEFAULT"
            : dto.ChartTemplateKey.Trim();
        entity.Telephone = CleanNullable(dto.Telephone);
        entity.Email = CleanNullable(dto.Email);
        entity.AddressLine1 = CleanNullable(dto.AddressLine1);
        entity.AddressLine2 = CleanNullable(dto.AddressLine2);
        entity.Area = CleanNullable(dto.Area);
        entity.City = CleanNullable(dto.City);
        entity.Province = CleanNullable(dto.Province);
        entity.PostalCode = CleanNullable(dto.PostalCode);
        entity.BranchName = CleanNullable(dto.BranchName);
        entity.Notes = CleanNullable(dto.Notes);
              // GL Integration
        entity.GlAccountsReceivable = Resolve(dto.GlAccountsReceivable, "1200");
        entity.GlSalesRevenue = Resolve(dto.GlSalesRevenue, "4100");
        entity.GlVatOutput = Resolve(dto.GlVatOutput, "2200");
        entity.GlVatInput = Resolve(dto.GlVatInput, "2210");
        entity.GlAccountsPayable = Resolve(dto.GlAccountsPayable, "2100");
        entity.GlInventory = Resolve(dto.GlInventory, "1300");
        entity.GlCostOfGoodsSold = Resolve(dto.GlCostOfGoodsSold, "5100");

        // Banking
        entity.BankName = CleanNullable(dto.BankName);
        entity.BankAccountNumber = CleanNullable(dto.BankAccountNumber);
        entity.BankReference = CleanNullable(dto.BankReference);

        // Invoice
        entity.InvoicePaymentTerms = CleanNullable(dto.InvoicePaymentTerms);
        entity.InvoiceFooterText = CleanNullable(dto.InvoiceFooterText);

        // Tax Keywords
        entity.VatCapitalGoodsKeywords = CleanNullable(dto.VatCapitalGoodsKeywords);
        entity.VatImportedServicesKeywords = CleanNullable(dto.VatImportedServicesKeywords);
        entity.DwtDividendAccountCodes = CleanNullable(dto.DwtDividendAccountCodes);
        entity.It3bInterestAccountCodes = CleanNullable(dto.It3bInterestAccountCodes);
        entity.It3cRoyaltyAccountCodes = CleanNullable(dto.It3cRoyaltyAccountCodes);
        entity.IntercompanyAccountCodes = CleanNullable(dto.IntercompanyAccountCodes);

        entity.UpdatedUtc = nowUtc;
        // This is set on every save, so a successful upsert also completes initial setup.
        entity.SetupCompleted = true;

        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return MapToDto(entity);
    }

    /// <summary>
    /// Loads all products into memory. When the company is VAT registered, VatApplicable is set
    /// true only for products whose Class equals 1; when it is not registered, every product is set
    /// false. Changes are saved once, at the end.
    /// </summary>
    public async Task SyncProductVatFlagsAsync(bool isVatRegistered, CancellationToken cancellationToken = default)
    {
        var products = await _db.Products.ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var p in products)
        {
            p.VatApplicable = isVatRegistered && p.Class == 1;
        }

        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> IsInitialSetupCompleteAsync(CancellationToken cancellationToken = default)
    {
        var entity = await _db.CompanySettings
            .AsNoTracking()
            .OrderBy(x => x.CreatedUtc)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // Comparing with true maps both a missing row and a false flag to false.
        return entity?.SetupCompleted == true;
    }

    public async Task MarkInitialSetupCompleteAsync(CancellationToken cancellationToken = default)
    {
        // The query is tracked, unlike the reads above, so the flag change below is picked up by
        // SaveChangesAsync.
        var entity = await _db.CompanySettings
            .OrderBy(x => x.CreatedUtc)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        if (entity is null)
        {
            // With no settings row there is nothing to mark, and no row is created here.
            return;
        }

        entity.SetupCompleted = true;
        entity.UpdatedUtc = DateTime.UtcNow;

        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input, and otherwise the trimmed text, e.g. " 011
    /// " gives "011".
    /// </summary>
    private static string? CleanNullable(string? value)
    {
        var cleaned = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
    }

    private static string Resolve(string? value, string fallback)
    {
        var cleaned = (value ?? string.Empty).Trim();
        // Default to fallback only if input is empty
        return string.IsNullOrWhiteSpace(cleaned) ? fallback : cleaned;
    }

    private static CompanySettingsDto MapToDto(CompanySettingsEntity entity)
    {
        // Only TradingName and ChartTemplateKey are coalesced to empty strings; every other value
        // passes through as stored, nulls included.
        return new CompanySettingsDto(
            entity.Id,
            entity.TradingName ?? string.Empty,
            entity.CompanyRegistrationNumber,
            entity.VatNumber,
            entity.IsVatRegistered,
            entity.StandardVatRate,
            entity.ChartTemplateKey ?? string.Empty,
            entity.Telephone,
            entity.Email,
            entity.AddressLine1,
            entity.AddressLine2,
            entity.Area,
            entity.City,
            entity.Province,
            entity.PostalCode,
            entity.BranchName,
            entity.Notes,
            entity.CreatedUtc,
            entity.UpdatedUtc,
            entity.GlAccountsReceivable,
            entity.GlSalesRevenue,
            entity.GlVatOutput,
            entity.GlVatInput,
            entity.GlAccountsPayable,
            entity.GlInventory,
            entity.GlCostOfGoodsSold,
            entity.BankName,
            entity.BankAccountNumber,
            entity.BankReference,
            entity.InvoicePaymentTerms,
            entity.InvoiceFooterText,
            entity.VatCapitalGoodsKeywords,
            entity.VatImportedServicesKeywords,
            entity.DwtDividendAccountCodes,
            entity.It3bInterestAccountCodes,
            entity.It3cRoyaltyAccountCodes,
            entity.IntercompanyAccountCodes);
    }
}
