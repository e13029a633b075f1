using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Configurations;
using RetailERP.Infrastructure.Security;

namespace RetailERP.Infrastructure.Persistence.Seed;

/// <summary>
/// C.12 — Create the default <c>ADMIN</c> login on a FRESH installation (no usable user yet)
/// so the system is reachable. Strictly a no-op once the <c>ADMIN</c> login or ANY active full
/// administrator exists, so it NEVER resets passwords and NEVER touches real users — additive and idempotent.
/// </summary>
public static class SecurityBootstrapUserSeed
{
    public const string DefaultLoginName = "ADMIN";
    public const string DefaultPassword = "Admin@1234";

    public static async Task EnsureBootstrapAdminAsync(
        RetailErpDbContext dbContext,
        CancellationToken cancellationToken = default)
    {
        if (dbContext is null) throw new ArgumentNullException(nameof(dbContext));

        var companyId = CompanyConfiguration.DefaultCompanyId;

        var exists = await dbContext.AppUsers
            .AsNoTracking()
            .IgnoreQueryFilters()
            .AnyAsync(user => user.CompanyId == companyId
                              && (user.LoginName == DefaultLoginName
                                  || (user.IsActive && user.CanConfigureSystem)), cancellationToken)
            .ConfigureAwait(false);

        if (exists)
        {
            return;
        }

        var nowUtc = DateTime.UtcNow;

        dbContext.AppUsers.Add(new AppUserEntity
        {
            Id = Guid.NewGuid(),
            CompanyId = companyId,
            LoginName = DefaultLoginName,
            DisplayName = "SYSTEM ADMINISTRATOR",
            Role = "Administrator",
            PasswordHash = PasswordHasher.HashPassword(DefaultPassword),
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

        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
