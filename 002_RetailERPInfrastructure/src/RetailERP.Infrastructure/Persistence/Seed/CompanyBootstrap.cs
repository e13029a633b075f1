/*
 * Makes sure the company table holds at least a clamped number of companies, and that the oldest
 * of them have their settings and logins. If none exist, it creates a default company, then adds
 * numbered companies until the target count is reached. It saves these first, then walks the
 * oldest companies in creation order. Each one gets a settings row, and the second also gets an
 * administrator login. A final save commits the settings and users that were added.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Configurations;
using RetailERP.Infrastructure.Persistence.Entities;
using RetailERP.Infrastructure.Security;

namespace RetailERP.Infrastructure.Persistence.Seed;

public static class CompanyBootstrap
{
    public const int InstallerDefaultMaxCompanies = 1;

    /// <summary>Stable id for the second tenant.</summary>
    public static readonly Guid SecondCompanyId = Guid.Parse("00000001-0000-0000-0000-000000000002");

    public const string SecondCompanyLoginName = "admin";
    public const string SecondCompanyPassword = "admin";

    public static async Task EnsureAsync(RetailErpDbContext db, int maxCompanies, CancellationToken cancellationToken = default)
    {
        // A requested count is forced into the range 1 to 10, so 0 becomes 1 and 25 becomes 10.
        maxCompanies = Math.Clamp(maxCompanies, 1, 10);

        // Ordering by creation time makes position in the list mean age: slot 0 is the oldest
        // company.
        var companies = await db.Companies
            .OrderBy(c => c.CreatedUtc)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (companies.Count == 0)
        {
            companies.Add(new CompanyEntity
            {
                Id = CompanyConfiguration.DefaultCompanyId,
                Name = "MY COMPANY",
                TradingName = "MY COMPANY",
                IsActive = true,
                CreatedUtc = DateTime.UtcNow
            });
            db.Companies.Add(companies[0]);
        }

        // Names continue from the current count. With one company and a maximum of 3, it adds
        // "COMPANY 2" with the fixed second id and "COMPANY 3" with a random id. Existing
        // companies beyond the maximum are never removed.
        while (companies.Count < maxCompanies)
        {
            var index = companies.Count + 1;
            var id = index == 2 ? SecondCompanyId : Guid.NewGuid();
            var name = $"COMPANY {index}";
            // Falls back to a random id if the fixed second id is already taken.
            if (companies.Any(c => c.Id == id))
            {
                id = Guid.NewGuid();
            }

            var entity = new CompanyEntity
            {
                Id = id,
                Name = name,
                TradingName = name,
                IsActive = true,
                CreatedUtc = DateTime.UtcNow
            };
            db.Companies.Add(entity);
            companies.Add(entity);
        }

        // Companies are saved before the loop below adds rows that refer to them by CompanyId.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Companies are re-sorted because new ones were appended. Take caps the list, so companies
        // beyond the maximum get no settings or login here.
        var activeCompanies = companies
            .OrderBy(c => c.CreatedUtc)
            .Take(maxCompanies)
            .ToList();

        for (var slot = 0; slot < activeCompanies.Count; slot++)
        {
            var company = activeCompanies[slot];
            await EnsureCompanySettingsAsync(db, company, cancellationToken).ConfigureAwait(false);

            // Slot 1 is the second-oldest company, the only one that gets an extra login.
            if (slot == 1)
            {
                await EnsureSecondaryCompanyLoginAsync(db, company, cancellationToken).ConfigureAwait(false);
            }
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task EnsureSecondaryCompanyLoginAsync(
        RetailErpDbContext db,
        CompanyEntity company,
        CancellationToken cancellationToken)
    {
        // Query filters are bypassed so that users hidden by a global filter still count as
        // existing.
        var users = await db.AppUsers
            .IgnoreQueryFilters()
            .Where(x => x.CompanyId == company.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Names are trimmed and compared without regard to case, and a null name counts as empty.
        // "Admin " therefore blocks creating another admin.
        var existing = users.FirstOrDefault(x => string.Equals(
            (x.LoginName ?? string.Empty).Trim(),
            SecondCompanyLoginName,
            StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
        {
            return;
        }

        var now = DateTime.UtcNow;
        // Only the hash from PasswordHasher is stored on the user.
        var hash = PasswordHasher.HashPassword(SecondCompanyPassword);

        // This user is only added to the context here; it is saved by the final SaveChangesAsync
        // in EnsureAsync.
        db.AppUsers.Add(new AppUserEntity
        {
            Id = Guid.NewGuid(),
            CompanyId = company.Id,
            LoginName = SecondCompanyLoginName,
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
            CreatedUtc = now,
            UpdatedUtc = now
        });
    }

    private static async Task EnsureCompanySettingsAsync(
        RetailErpDbContext db,
        CompanyEntity company,
        CancellationToken cancellationToken)
    {
        // Filters are bypassed so any existing settings row for the company prevents a duplicate.
        // New rows default to a 15 VAT rate, no VAT registration and the DEFAULT chart template.
        var exists = await db.CompanySettings
            .IgnoreQueryFilters()
            .AnyAsync(x => x.CompanyId == company.Id, cancellationToken)
            .ConfigureAwait(false);

        if (exists)
        {
            return;
        }

        var now = DateTime.UtcNow;
        db.CompanySettings.Add(new CompanySettingsEntity
        {
            Id = Guid.NewGuid(),
            CompanyId = company.Id,
            TradingName = company.TradingName,
            ChartTemplateKey = "DEFAULT",
            StandardVatRate = 15m,
            IsVatRegistered = false,
            CreatedUtc = now,
            UpdatedUtc = now
        });
    }
}
