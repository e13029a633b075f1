/*
 * Reads and writes fixed assets and their monthly depreciation lines through the shared
 * RetailErpDbContext, converting between entities and the application's DTOs. Every query runs
 * without change tracking. When assets are read, the accounts they reference are loaded in one
 * extra query, so each DTO carries account codes. AddAsync, UpdateAsync and
 * AddDepreciationLineAsync only stage changes on the context, and nothing here saves them. Every
 * write stamps the row with the active company from CompanySession.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.FixedAssets;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Infrastructure.FixedAssets.Persistence;

public sealed class FixedAssetRepository : IFixedAssetRepository
{
    private readonly RetailErpDbContext _db;

    public FixedAssetRepository(RetailErpDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    public async Task<IReadOnlyList<FixedAssetDto>> GetAllAsync(CancellationToken ct = default)
    {
        // Assets are sorted by asset number as text, then MapManyAsync adds account details in one
        // more query.
        var entities = await _db.FixedAssets
            .AsNoTracking()
            .OrderBy(x => x.AssetNumber)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return await MapManyAsync(entities, ct).ConfigureAwait(false);
    }

    public async Task<FixedAssetDto?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        var entity = await _db.FixedAssets
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, ct)
            .ConfigureAwait(false);

        // An unknown id returns null without querying accounts.
        return entity is null ? null : await MapOneAsync(entity, ct).ConfigureAwait(false);
    }

    public async Task<string> GetNextAssetNumberAsync(CancellationToken ct = default)
    {
        var last = await _db.FixedAssets
            .AsNoTracking()
            .OrderByDescending(x => x.AssetNumber)
            .Select(x => x.AssetNumber)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // Takes the highest asset number by text order and adds one, so "FA-00042" gives
        // "FA-00043". An empty table restarts at "FA-00001", as does a top number that lacks the
        // FA- prefix or whose remainder is not an integer.
        var next = 1;
        if (!string.IsNullOrWhiteSpace(last) &&
            last.StartsWith("FA-", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(last.AsSpan(3), out var parsed))
        {
            next = parsed + 1;
        }

        // D5 pads to at least five digits, so 7 becomes "FA-00007".
        return $"FA-{next:D5}";
    }

    public async Task<FixedAssetDto> AddAsync(FixedAssetDto asset, CancellationToken ct = default)
    {
        var entity = MapToEntity(asset);
        // Only the staged entity gets the creation time. The returned DTO is the argument
        // unchanged, so its CreatedUtc is not updated.
        entity.CreatedUtc = DateTime.UtcNow;
        await _db.FixedAssets.AddAsync(entity, ct).ConfigureAwait(false);
        return asset;
    }

    public Task UpdateAsync(FixedAssetDto asset, CancellationToken ct = default)
    {
        // A fresh entity is attached with Update, which marks every column modified. All stored
        // values, CreatedUtc and CompanyId included, are then replaced by what the DTO and session
        // hold.
        var entity = MapToEntity(asset);
        entity.UpdatedUtc = DateTime.UtcNow;
        _db.FixedAssets.Update(entity);
        return Task.CompletedTask;
    }

    public async Task<IReadOnlyList<FixedAssetDepreciationLineDto>> GetDepreciationHistoryAsync(
        Guid assetId,
        CancellationToken ct = default)
    {
        // Lines come newest period first: year descending, then month descending.
        var lines = await _db.FixedAssetDepreciationLines
            .AsNoTracking()
            .Where(x => x.FixedAssetId == assetId)
            .OrderByDescending(x => x.FinancialYear)
            .ThenByDescending(x => x.FinancialMonth)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // With no lines, the journal lookup is skipped.
        if (lines.Count == 0)
        {
            return Array.Empty<FixedAssetDepreciationLineDto>();
        }

        // Journal numbers for the distinct journal ids are fetched in a single query rather than
        // once per line.
        var journalIds = lines.Select(x => x.JournalEntryId).Distinct().ToList();
        var journals = await _db.JournalEntries
            .AsNoTracking()
            .Where(x => journalIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.JournalNumber, ct)
            .ConfigureAwait(false);

        // A line whose journal entry is not found gets a null journal number instead of failing.
        return lines.Select(x => new FixedAssetDepreciationLineDto(
                x.Id,
                x.FixedAssetId,
                x.FinancialYear,
                x.FinancialMonth,
                x.Amount,
                x.JournalEntryId,
                journals.TryGetValue(x.JournalEntryId, out var number) ? number : null,
                x.PostedUtc))
            .ToList();
    }

    public Task<bool> HasDepreciationForPeriodAsync(
        Guid assetId,
        int financialYear,
        int financialMonth,
        CancellationToken ct = default)
    {
        // Tests the same asset, year and month key that the unique index enforces, so a caller can
        // check a period before adding a line.
        return _db.FixedAssetDepreciationLines
            .AsNoTracking()
            .AnyAsync(
                x => x.FixedAssetId == assetId
                     && x.FinancialYear == financialYear
                     && x.FinancialMonth == financialMonth,
                ct);
    }

    public async Task AddDepreciationLineAsync(FixedAssetDepreciationLineDto line, CancellationToken ct = default)
    {
        // An empty Guid id is replaced with a new one. CompanyId comes from the active session,
        // not from the DTO.
        var entity = new FixedAssetDepreciationLineEntity
        {
            Id = line.Id == Guid.Empty ? Guid.NewGuid() : line.Id,
            CompanyId = CompanySession.ActiveCompanyId,
            FixedAssetId = line.FixedAssetId,
            FinancialYear = line.FinancialYear,
            FinancialMonth = line.FinancialMonth,
            Amount = line.Amount,
            JournalEntryId = line.JournalEntryId,
            PostedUtc = line.PostedUtc
        };

        await _db.FixedAssetDepreciationLines.AddAsync(entity, ct).ConfigureAwait(false);
    }

    public async Task<decimal> GetDepreciationTotalForDateRangeAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken ct = default)
    {
        // Reversed bounds are swapped rather than rejected, so 31 March to 1 March sums the same
        // lines as 1 March to 31 March.
        if (fromUtc > toUtc)
        {
            (fromUtc, toUtc) = (toUtc, fromUtc);
        }

        // Both bounds are inclusive and match on PostedUtc across all assets, not on the financial
        // year and month.
        return await _db.FixedAssetDepreciationLines
            .AsNoTracking()
            .Where(x => x.PostedUtc >= fromUtc && x.PostedUtc <= toUtc)
            .SumAsync(x => x.Amount, ct)
            .ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<FixedAssetDto>> MapManyAsync(
        IReadOnlyList<FixedAssetEntity> entities,
        CancellationToken ct)
    {
        if (entities.Count == 0)
        {
            return Array.Empty<FixedAssetDto>();
        }

        // Each asset contributes three account ids and duplicates are dropped, so two assets
        // sharing the same three accounts query three ids, not six.
        var accountIds = entities
            .SelectMany(x => new[] { x.AssetAccountId, x.AccumulatedDepreciationAccountId, x.DepreciationExpenseAccountId })
            .Distinct()
            .ToList();

        var accounts = await _db.Accounts
            .AsNoTracking()
            .Where(x => accountIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, ct)
            .ConfigureAwait(false);

        return entities.Select(x => MapDto(x, accounts)).ToList();
    }

    private async Task<FixedAssetDto> MapOneAsync(FixedAssetEntity entity, CancellationToken ct)
    {
        // The batch mapping is reused with a one-element array, so the result always holds exactly
        // one item and index zero always exists.
        var mapped = await MapManyAsync(new[] { entity }, ct).ConfigureAwait(false);
        return mapped[0];
    }

    private static FixedAssetDto MapDto(
        FixedAssetEntity entity,
        IReadOnlyDictionary<Guid, AccountEntity> accounts)
    {
        // An account id with no loaded account gives empty code and name strings rather than an
        // error.
        accounts.TryGetValue(entity.AssetAccountId, out AccountEntity? assetAccount);
        accounts.TryGetValue(entity.AccumulatedDepreciationAccountId, out AccountEntity? accumAccount);
        accounts.TryGetValue(entity.DepreciationExpenseAccountId, out AccountEntity? depAccount);

        // Category and Status are cast from their stored integers without range checks. Only the
        // asset account supplies a name; the other two accounts supply just their code.
        return new FixedAssetDto(
            entity.Id,
            entity.AssetNumber,
            entity.Description,
            (FixedAssetCategory)entity.Category,
            (FixedAssetStatus)entity.Status,
            entity.SerialNumber,
            entity.Location,
            entity.Notes,
            entity.SupplierReference,
            entity.AssetAccountId,
            assetAccount?.Code ?? string.Empty,
            assetAccount?.Name ?? string.Empty,
            entity.AccumulatedDepreciationAccountId,
            accumAccount?.Code ?? string.Empty,
            entity.DepreciationExpenseAccountId,
            depAccount?.Code ?? string.Empty,
            entity.AcquisitionDateUtc,
            entity.AcquisitionCost,
            entity.OpeningAccumulatedDepreciation,
            entity.AccumulatedDepreciationPosted,
            entity.ResidualValue,
            entity.UsefulLifeMonths,
            entity.IsOpeningBalance,
            entity.AcquisitionJournalEntryId,
            entity.DisposalDateUtc,
            entity.DisposalProceeds,
            entity.DisposalJournalEntryId,
            entity.CreatedUtc,
            entity.UpdatedUtc);
    }

    private static FixedAssetEntity MapToEntity(FixedAssetDto dto)
    {
        // CompanyId comes from the active company session, so the entity belongs to whichever
        // company is active when it is built.
        return new FixedAssetEntity
        {
            Id = dto.Id,
            CompanyId = CompanySession.ActiveCompanyId,
            AssetNumber = dto.AssetNumber,
            Description = dto.Description,
            Category = (int)dto.Category,
            Status = (int)dto.Status,
            SerialNumber = dto.SerialNumber,
            Location = dto.Location,
            Notes = dto.Notes,
            SupplierReference = dto.SupplierReference,
            AssetAccountId = dto.AssetAccountId,
            AccumulatedDepreciationAccountId = dto.AccumulatedDepreciationAccountId,
            DepreciationExpenseAccountId = dto.DepreciationExpenseAccountId,
            AcquisitionDateUtc = dto.AcquisitionDateUtc,
            AcquisitionCost = dto.AcquisitionCost,
            OpeningAccumulatedDepreciation = dto.OpeningAccumulatedDepreciation,
            AccumulatedDepreciationPosted = dto.AccumulatedDepreciationPosted,
            ResidualValue = dto.ResidualValue,
            UsefulLifeMonths = dto.UsefulLifeMonths,
            IsOpeningBalance = dto.IsOpeningBalance,
            AcquisitionJournalEntryId = dto.AcquisitionJournalEntryId,
            DisposalDateUtc = dto.DisposalDateUtc,
            DisposalProceeds = dto.DisposalProceeds,
            DisposalJournalEntryId = dto.DisposalJournalEntryId,
            CreatedUtc = dto.CreatedUtc,
            UpdatedUtc = dto.UpdatedUtc
        };
    }
}
