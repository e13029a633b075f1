/*
 * Posts one month's depreciation for active fixed assets as balanced journal entries. PreviewAsync
 * resolves the month, loads active assets (optionally narrowed to given ids), skips any already
 * depreciated for that month or with a non-positive calculated amount, and returns one line per
 * remaining asset. ExecuteAsync reruns that preview, checks that posting is allowed for the
 * period, then stages a journal entry, a depreciation record and an asset update for each line. It
 * optionally records an audit entry and calls SaveChangesAsync once at the end.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.FixedAssets;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.FixedAssets;

public sealed class RunFixedAssetDepreciation
{
    private readonly IFixedAssetRepository _fixedAssets;
    private readonly IAccountingRepository _accounting;
    private readonly IUnitOfWork _unitOfWork;
    private readonly EnsurePostingAllowedInCurrentFinancialPeriod _ensurePostingAllowed;
    /// <summary>
    /// Optional; when null, runs post without an audit record.
    /// </summary>
    private readonly AuditRecorder? _audit;

    public RunFixedAssetDepreciation(
        IFixedAssetRepository fixedAssets,
        IAccountingRepository accounting,
        IUnitOfWork unitOfWork,
        EnsurePostingAllowedInCurrentFinancialPeriod? ensurePostingAllowed = null,
        AuditRecorder? audit = null)
    {
        _fixedAssets = fixedAssets ?? throw new ArgumentNullException(nameof(fixedAssets));
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
        // Without an injected check, one is built over the same accounting repository.
        _ensurePostingAllowed = ensurePostingAllowed ?? new EnsurePostingAllowedInCurrentFinancialPeriod(accounting);
        _audit = audit;
    }

    public async Task<IReadOnlyList<DepreciationPreviewLine>> PreviewAsync(
        RunFixedAssetDepreciationRequest request,
        CancellationToken ct = default)
    {
        var (year, month, periodDate) = ResolvePeriod(request.PeriodDateUtc);
        var assets = await LoadTargetAssetsAsync(request.AssetIds, ct).ConfigureAwait(false);
        var preview = new List<DepreciationPreviewLine>();

        foreach (var asset in assets)
        {
            // An existing depreciation record for this year and month excludes the asset, so
            // re-running a period does not double-post it.
            if (await _fixedAssets.HasDepreciationForPeriodAsync(asset.Id, year, month, ct).ConfigureAwait(false))
                continue;

            var amount = FixedAssetDepreciationCalculator.CalculatePeriodAmount(asset, year, month);
            // Zero or negative amounts produce no preview line.
            if (amount <= 0)
                continue;

            preview.Add(new DepreciationPreviewLine(
                asset.Id,
                asset.AssetNumber,
                asset.Description,
                amount,
                $"Depreciation {year}-{month:D2}"));
        }

        return preview;
    }

    public async Task<RunFixedAssetDepreciationResult> ExecuteAsync(
        RunFixedAssetDepreciationRequest request,
        CancellationToken ct = default)
    {
        var lines = await PreviewAsync(request, ct).ConfigureAwait(false);
        // With nothing to post, the period check, writes and save are all skipped, and zero counts
        // with a message are returned.
        if (lines.Count == 0)
        {
            return new RunFixedAssetDepreciationResult(0, 0, 0m, new[] { "No depreciation to post for the selected period." });
        }

        var (year, month, periodDate) = ResolvePeriod(request.PeriodDateUtc);
        // Checked once against the period-end date before any entry is staged.
        await _ensurePostingAllowed.ExecuteAsync(periodDate, ct).ConfigureAwait(false);

        var messages = new List<string>();
        decimal total = 0m;
        int processed = 0;
        int posted = 0;

        foreach (var line in lines)
        {
            // A missing asset throws, so SaveChangesAsync below is never reached for the whole
            // run.
            var asset = await _fixedAssets.GetByIdAsync(line.AssetId, ct).ConfigureAwait(false)
                        ?? throw new InvalidOperationException($"Asset {line.AssetId} was not found.");

            // Repeats the preview's check against the current records just before writing.
            if (await _fixedAssets.HasDepreciationForPeriodAsync(asset.Id, year, month, ct).ConfigureAwait(false))
                continue;

            // The amount comes from the preview line and is not recalculated from the freshly
            // loaded asset.
            var amount = line.Amount;
            // The same id identifies the journal entry and is stored on the depreciation record as
            // its run id, linking the two.
            var runId = Guid.NewGuid();
            // The month is zero-padded, so month 3 gives "03" after the four-digit year, followed
            // by the asset number.
            var journalNumber = $"FA-DEP-{year}{month:D2}-{asset.AssetNumber}";

            // Debits depreciation expense and credits accumulated depreciation by the same amount,
            // so both totals equal the amount.
            var je = new JournalEntryDto(
                runId,
                journalNumber,
                periodDate,
                $"FA|DEP|{asset.Id}|{year}{month:D2}",
                new List<JournalEntryLineDto>
                {
                    new JournalEntryLineDto(asset.DepreciationExpenseAccountId, amount, 0m, $"Depreciation — {asset.AssetNumber} {asset.Description}"),
                    new JournalEntryLineDto(asset.AccumulatedDepreciationAccountId, 0m, amount, $"Accumulated depreciation — {asset.AssetNumber}")
                },
                amount,
                amount);

            await _accounting.AddJournalEntryAsync(je, ct).ConfigureAwait(false);

            await _fixedAssets.AddDepreciationLineAsync(
                new FixedAssetDepreciationLineDto(
                    Guid.NewGuid(),
                    asset.Id,
                    year,
                    month,
                    amount,
                    runId,
                    journalNumber,
                    periodDate),
                ct).ConfigureAwait(false);

            // The fully-depreciated test runs on a copy that already includes this amount, so
            // status changes on the run that reaches the limit; otherwise the existing status is
            // kept.
            var updated = asset with
            {
                AccumulatedDepreciationPosted = asset.AccumulatedDepreciationPosted + amount,
                Status = FixedAssetDepreciationCalculator.IsFullyDepreciated(asset with
                {
                    AccumulatedDepreciationPosted = asset.AccumulatedDepreciationPosted + amount
                })
                    ? FixedAssetStatus.FullyDepreciated
                    : asset.Status,
                UpdatedUtc = DateTime.UtcNow
            };

            await _fixedAssets.UpdateAsync(updated, ct).ConfigureAwait(false);

            total += amount;
            processed++;
            posted++;
            messages.Add($"{asset.AssetNumber}: R {amount:N2} posted as {journalNumber}");
        }

        // posted can stay zero if every line was skipped by the re-check above, and then no audit
        // entry is written.
        if (_audit is not null && posted > 0)
        {
            await _audit.RecordAsync(
                    "Posted",
                    "FixedAssetDepreciation",
                    $"{year}-{month:D2}",
                    $"FA-DEP-{year}{month:D2}",
                    $"Fixed asset depreciation run — {posted} assets, R {total:N2}",
                    new Dictionary<string, string>
                    {
                        ["assetCount"] = posted.ToString(),
                        ["total"] = total.ToString("N2")
                    },
                    periodDate,
                    ct)
                .ConfigureAwait(false);
        }

        // All journal entries, depreciation records, asset updates and the audit entry go through
        // this single save.
        await _unitOfWork.SaveChangesAsync(ct).ConfigureAwait(false);
        return new RunFixedAssetDepreciationResult(processed, posted, total, messages);
    }

    private async Task<IReadOnlyList<FixedAssetDto>> LoadTargetAssetsAsync(
        IReadOnlyList<Guid>? assetIds,
        CancellationToken ct)
    {
        var all = await _fixedAssets.GetAllAsync(ct).ConfigureAwait(false);
        var active = all.Where(x => x.Status == FixedAssetStatus.Active);
        // Null or empty ids select every active asset; ids of non-active assets are dropped by the
        // status filter.
        if (assetIds is { Count: > 0 })
            active = active.Where(x => assetIds.Contains(x.Id));

        return active.ToList();
    }

    private static (int Year, int Month, DateTime PeriodDateUtc) ResolvePeriod(DateTime periodDateUtc)
    {
        // An unset date (DateTime default) means the current UTC month.
        var anchor = periodDateUtc == default ? DateTime.UtcNow : periodDateUtc;
        // The period date is the month's last day at 23:59:59 UTC; DaysInMonth gives 29 for
        // February in a leap year.
        return (anchor.Year, anchor.Month, new DateTime(anchor.Year, anchor.Month, DateTime.DaysInMonth(anchor.Year, anchor.Month), 23, 59, 59, DateTimeKind.Utc));
    }
}
