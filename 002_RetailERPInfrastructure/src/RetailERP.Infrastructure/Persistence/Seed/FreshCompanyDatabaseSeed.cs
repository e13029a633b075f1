/*
 * Prepares one company database from a catalog entry: the company row, its settings and an
 * administrator login are each created when missing, all keyed by the entry's id. Everything is
 * written with one SaveChanges at the end. Lookups ignore query filters, so rows hidden by global
 * filters are still found and not duplicated. The administrator uses the login name and password
 * shared with CompanyBootstrap. An existing admin's password is reset and the account reactivated
 * only while company setup is incomplete.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence.Entities;
using RetailERP.Infrastructure.Security;

namespace RetailERP.Infrastructure.Persistence.Seed;

/// <summary>Ensures admin login and company stub exist for a registered multi-company database.</summary>
public static class FreshCompanyDatabaseSeed
{
    public static async Task EnsureAsync(
        RetailErpDbContext db,
        Application.Companies.CompanyCatalogEntry entry,
        CancellationToken cancellationToken = default)
    {
        var nowUtc = DateTime.UtcNow;

        var company = await db.Companies
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(x => x.Id == entry.Id, cancellationToken)
            .ConfigureAwait(false);

        if (company is null)
        {
            company = new CompanyEntity
            {
                Id = entry.Id,
                Name = entry.DisplayName,
                TradingName = entry.DisplayName,
                IsActive = true,
                CreatedUtc = nowUtc
            };
            db.Companies.Add(company);
        }

        var settings = await db.CompanySettings
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(x => x.CompanyId == entry.Id, cancellationToken)
            .ConfigureAwait(false);

        if (settings is null)
        {
            db.CompanySettings.Add(new CompanySettingsEntity
            {
                Id = Guid.NewGuid(),
                CompanyId = entry.Id,
                TradingName = entry.DisplayName,
                ChartTemplateKey = "DEFAULT",
                StandardVatRate = 15m,
                IsVatRegistered = false,
                SetupCompleted = false,
                CreatedUtc = nowUtc,
                UpdatedUtc = nowUtc
            });
        }

        // All of the company's users are loaded and matched in memory on trimmed login name,
        // ignoring case, so a stored name with surrounding spaces or different letter case still
        // counts as the administrator.
        var existing = (await db.AppUsers
                .IgnoreQueryFilters()
                .Where(x => x.CompanyId == entry.Id)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false))
            .FirstOrDefault(x => string.Equals(
                (x.LoginName ?? string.Empty).Trim(),
                CompanyBootstrap.SecondCompanyLoginName,
                StringComparison.OrdinalIgnoreCase));

        var hash = PasswordHasher.HashPassword(CompanyBootstrap.SecondCompanyPassword);
        // When settings were created just above, this variable is still null, so setup counts as
        // incomplete. Once SetupCompleted is true, an existing admin's password and active flag
        // are left alone. Unlike CompanyBootstrap, this code never changes an existing admin's
        // permission flags.
        var setupCompleted = settings?.SetupCompleted ?? false;

        if (existing is null)
        {
            db.AppUsers.Add(new AppUserEntity
            {
                Id = Guid.NewGuid(),
                CompanyId = entry.Id,
                LoginName = CompanyBootstrap.SecondCompanyLoginName,
                DisplayName = "COMPANY 2 ADMINISTRATOR",
                Role = "Administrator",
                PasswordHash = hash,
                IsActive = true,
                CanConfigureSystem = true,
                CanMasterData = true,
                CanPurchasing = true,
                CanSales = true,
                CanAccounting = true,
                CanPayroll = true,
                CanWorkshop = true,
                CreatedUtc = nowUtc,
                UpdatedUtc = nowUtc
            });
        }
        else if (!setupCompleted)
        {
            existing.PasswordHash = hash;
            existing.IsActive = true;
            existing.UpdatedUtc = nowUtc;
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
