/*
 * Reads, adds, updates and renames the logins that belong to the company set in CompanySession.
 * Every query bypasses the context's query filters and filters on that company id instead. Logins
 * are matched by trimmed name, ignoring case, and each write method saves once at its end.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Setup;
using RetailERP.Infrastructure.Security;

namespace RetailERP.Infrastructure.Persistence;

/// <summary>Logins of the company in use.</summary>
public sealed class AppUserRepository : IAppUserRepository
{
    private readonly RetailErpDbContext _db;

    public AppUserRepository(RetailErpDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public async Task<IReadOnlyList<AppUserDto>> GetAllAsync()
    {
        // Sorted in memory after loading; null login, display name and role values become empty
        // strings.
        var users = await CompanyUsers().AsNoTracking().ToListAsync().ConfigureAwait(false);

        return users
            .OrderBy(x => x.LoginName)
            .Select(x => new AppUserDto(
                x.Id,
                x.LoginName ?? string.Empty,
                x.DisplayName ?? string.Empty,
                x.Role ?? string.Empty,
                x.IsActive,
                x.CanConfigureSystem,
                x.CanMasterData,
                x.CanPurchasing,
                x.CanSales,
                x.CanAccounting,
                x.CanPayroll,
                x.CanWorkshop,
                x.CreatedUtc,
                x.UpdatedUtc))
            .ToList();
    }

    /// <summary>Adds or updates each login; a blank password keeps the current one.</summary>
    public async Task UpsertManyAsync(IReadOnlyList<SaveAppUserDto> users)
    {
        ArgumentNullException.ThrowIfNull(users);

        // Loaded as tracked entities so the changes below are saved.
        var existing = await CompanyUsers().ToListAsync().ConfigureAwait(false);
        var nowUtc = DateTime.UtcNow;

        foreach (var user in users)
        {
            var loginName = user.LoginName.Trim();
            // Matching trims and ignores case, so " Admin " updates an existing "admin".
            var entity = FindByLogin(existing, loginName);

            if (entity is null)
            {
                entity = new AppUserEntity
                {
                    Id = Guid.NewGuid(),
                    CompanyId = CompanySession.ActiveCompanyId,
                    LoginName = loginName,
                    CreatedUtc = nowUtc
                };

                _db.AppUsers.Add(entity);
                // Added to the list so that a second entry with the same login in one batch
                // updates this entity instead of adding a duplicate.
                existing.Add(entity);
            }

            // A non-empty password always replaces the hash. A blank one keeps the current hash,
            // except for a login with no hash yet, such as a new one, where the blank password
            // itself is hashed.
            if (user.Password.Length > 0 || string.IsNullOrWhiteSpace(entity.PasswordHash))
                entity.PasswordHash = PasswordHasher.HashPassword(user.Password);

            entity.DisplayName = user.DisplayName.Trim();
            entity.Role = user.Role;
            entity.IsActive = user.IsActive;
            entity.CanConfigureSystem = user.CanConfigureSystem;
            entity.CanMasterData = user.CanMasterData;
            entity.CanPurchasing = user.CanPurchasing;
            entity.CanSales = user.CanSales;
            entity.CanAccounting = user.CanAccounting;
            entity.CanPayroll = user.CanPayroll;
            entity.CanWorkshop = user.CanWorkshop;
            entity.UpdatedUtc = nowUtc;
        }

        // All adds and updates are saved together.
        await _db.SaveChangesAsync().ConfigureAwait(false);
    }

    public async Task RenameLoginAsync(string currentLoginName, string newLoginName)
    {
        var newName = (newLoginName ?? string.Empty).Trim();
        // A blank or null new name is rejected before any user is loaded, and an unknown current
        // login throws.
        if (newName.Length == 0)
            throw new ArgumentException("Login Name is required.", nameof(newLoginName));

        var users = await CompanyUsers().ToListAsync().ConfigureAwait(false);
        var entity = FindByLogin(users, (currentLoginName ?? string.Empty).Trim())
                     ?? throw new InvalidOperationException($"Login name '{currentLoginName}' was not found.");

        var taken = FindByLogin(users, newName);
        // Renaming to the same name in another case, such as "admin" to "Admin", finds the login
        // itself and is allowed.
        if (taken is not null && taken != entity)
            throw new InvalidOperationException($"Login name '{newName}' is already in use.");

        entity.LoginName = newName;
        entity.UpdatedUtc = DateTime.UtcNow;

        await _db.SaveChangesAsync().ConfigureAwait(false);
    }

    private IQueryable<AppUserEntity> CompanyUsers()
    {
        var companyId = CompanySession.ActiveCompanyId;
        // The company id is read once, when the query is built.
        return _db.AppUsers.IgnoreQueryFilters().Where(x => x.CompanyId == companyId);
    }

    private static AppUserEntity? FindByLogin(IEnumerable<AppUserEntity> users, string loginName) =>
        users.FirstOrDefault(x => string.Equals((x.LoginName ?? string.Empty).Trim(), loginName, StringComparison.OrdinalIgnoreCase));
}
