/*
 * Disposes of a fixed asset by checking the request and the asset's state, confirming the disposal
 * date is open for posting, and turning the asset's cost, accumulated depreciation and the
 * proceeds into a balanced journal entry. The sequence is validate, load, period check, compute
 * rounded amounts, build lines, add the journal, mark the asset disposed, optionally audit, then
 * save once. The journal and the asset update share one generated journal id, so the disposed
 * asset points back at the entry that removed it. SaveChangesAsync comes last, after every write
 * has been handed to the repositories.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.FixedAssets;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.FixedAssets;

/// <summary>
/// Sells / disposes of a fixed asset.
///
///   Dr &lt;Proceeds account&gt;                      (proceeds receivable / bank)
///   Dr &lt;Accumulated dep account&gt;               (clear lifetime depreciation)
///   Cr &lt;Asset account&gt;                          (remove original cost)
///   Dr/Cr &lt;Gain/Loss account&gt;                   (balancing)
///
/// Gain when proceeds > NBV; loss when proceeds &lt; NBV.
/// Posting must be allowed for the disposal date.
/// </summary>
public sealed class DisposeFixedAsset(
    IFixedAssetRepository fixedAssets,
    IAccountingRepository accounting,
    IUnitOfWork unitOfWork,
    EnsurePostingAllowedInCurrentFinancialPeriod? ensurePostingAllowed = null,
    AuditRecorder? audit = null)
{
    private readonly IFixedAssetRepository _fixedAssets =
        fixedAssets ?? throw new ArgumentNullException(nameof(fixedAssets));
    private readonly IAccountingRepository _accounting =
        accounting ?? throw new ArgumentNullException(nameof(accounting));
    private readonly IUnitOfWork _unitOfWork =
        unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
    /// <summary>
    /// When no checker is injected, one is built over the same accounting repository; the null
    /// check on accounting in the field above runs first.
    /// </summary>
    private readonly EnsurePostingAllowedInCurrentFinancialPeriod _ensurePostingAllowed =
        ensurePostingAllowed ?? new EnsurePostingAllowedInCurrentFinancialPeriod(accounting);
    private readonly AuditRecorder? _audit = audit;

    public async Task<DisposeFixedAssetResult> ExecuteAsync(
        DisposeFixedAssetRequest request,
        CancellationToken ct = default)
    {
        // All argument checks run before any repository call, and each throws ArgumentException
        // naming request.
        if (request.AssetId == Guid.Empty)
            throw new ArgumentException("Asset is required.", nameof(request));
        if (request.ProceedsAccountId == Guid.Empty)
            throw new ArgumentException("Proceeds account is required.", nameof(request));
        if (request.GainLossAccountId == Guid.Empty)
            throw new ArgumentException("Gain/loss account is required.", nameof(request));
        if (request.Proceeds < 0)
            throw new ArgumentException("Proceeds cannot be negative.", nameof(request));

        var asset = await _fixedAssets.GetByIdAsync(request.AssetId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Asset not found.");

        // Without this check, a second disposal would post a second journal removing the same cost
        // again.
        if (asset.Status == FixedAssetStatus.Disposed)
            throw new InvalidOperationException("Asset has already been disposed.");

        // An unset (default) disposal date means the asset is disposed of now.
        var whenUtc = request.DisposalDateUtc == default
            ? DateTime.UtcNow
            : request.DisposalDateUtc;

        // The period check runs before any journal is built or any write is staged.
        await _ensurePostingAllowed.ExecuteAsync(whenUtc, ct).ConfigureAwait(false);

        // Worked example: cost 1000, accDep 400, so nbv 600; proceeds 650 give gainOrLoss +50 and
        // proceeds 500 give −100. Every input is rounded to 2 places first, so the later sums are
        // exact.
        var proceeds = Round2(request.Proceeds);
        var cost     = Round2(asset.AcquisitionCost);
        var accDep   = Round2(asset.TotalAccumulatedDepreciation);
        var nbv      = Round2(cost - accDep);
        var gainOrLoss = Round2(proceeds - nbv);

        var journalLines = new List<JournalEntryLineDto>();

        // Proceeds leg
        if (proceeds > 0m)
        {
            // Zero proceeds, as when an asset is scrapped, add no proceeds line, and the loss line
            // then carries the whole NBV.
            journalLines.Add(new JournalEntryLineDto(
                request.ProceedsAccountId,
                proceeds,
                0m,
                Memo: $"Disposal proceeds — {asset.AssetNumber}"));
        }

        // Clear accumulated depreciation
        if (accDep > 0m)
        {
            // This line is skipped for an asset that has never been depreciated.
            journalLines.Add(new JournalEntryLineDto(
                asset.AccumulatedDepreciationAccountId,
                accDep,
                0m,
                Memo: $"Clear accumulated depreciation — {asset.AssetNumber}"));
        }

        // Gain (credit) or loss (debit)
        if (gainOrLoss > 0m)
        {
            // With proceeds 650 this credits 50, and the lines are Dr 650 + Dr 400 against Cr 50 +
            // Cr 1000, so both sides total 1050.
            journalLines.Add(new JournalEntryLineDto(
                request.GainLossAccountId,
                0m,
                gainOrLoss,
                Memo: $"Gain on disposal — {asset.AssetNumber}"));
        }
        else if (gainOrLoss < 0m)
        {
            // With proceeds 500 this debits 100, and 500 + 400 + 100 matches the 1000 cost credit.
            // A gain or loss of exactly zero adds no line at all.
            journalLines.Add(new JournalEntryLineDto(
                request.GainLossAccountId,
                Math.Abs(gainOrLoss),
                0m,
                Memo: $"Loss on disposal — {asset.AssetNumber}"));
        }

        // Credit asset account for original cost (removes balance)
        journalLines.Add(new JournalEntryLineDto(
            asset.AssetAccountId,
            0m,
            cost,
            Memo: $"Remove asset cost — {asset.AssetNumber}"));

        // Both totals are rebuilt from the same amounts used in the lines. They are equal because
        // gainOrLoss = proceeds − (cost − accDep).
        var totalDebit = proceeds + accDep + (gainOrLoss < 0m ? Math.Abs(gainOrLoss) : 0m);
        var totalCredit = cost + (gainOrLoss > 0m ? gainOrLoss : 0m);

        var journalId = Guid.NewGuid();
        // The journal number combines the disposal date as yyyyMMdd with the asset number.
        var journalNumber = $"FA-DIS-{whenUtc:yyyyMMdd}-{asset.AssetNumber}";
        // A blank reference falls back to "FA|DIS|" plus the asset id; any other reference is
        // trimmed.
        var reference = string.IsNullOrWhiteSpace(request.Reference)
            ? $"FA|DIS|{asset.Id}"
            : request.Reference.Trim();

        var journal = new JournalEntryDto(
            journalId,
            journalNumber,
            whenUtc,
            reference,
            journalLines,
            totalDebit,
            totalCredit);

        await _accounting.AddJournalEntryAsync(journal, ct).ConfigureAwait(false);

        // The record copy leaves asset unchanged, so the audit entry and the result still read the
        // original id and number.
        var updated = asset with
        {
            Status               = FixedAssetStatus.Disposed,
            DisposalDateUtc      = whenUtc,
            DisposalProceeds     = proceeds,
            DisposalJournalEntryId = journalId,
            UpdatedUtc           = DateTime.UtcNow
        };
        await _fixedAssets.UpdateAsync(updated, ct).ConfigureAwait(false);

        if (_audit is not null)
        {
            // occurredUtc is the disposal date rather than the current time.
            await _audit.RecordAsync(
                    action: "Posted",
                    entityName: "FixedAsset",
                    entityId: asset.Id.ToString(),
                    reference: asset.AssetNumber,
                    description: $"Disposed fixed asset {asset.AssetNumber}",
                    extraDetails: new Dictionary<string, string>
                    {
                        ["proceeds"] = proceeds.ToString("N2"),
                        ["nbv"] = nbv.ToString("N2"),
                        ["gainOrLoss"] = gainOrLoss.ToString("N2"),
                        ["journalId"] = journalId.ToString()
                    },
                    occurredUtc: whenUtc,
                    ct: ct)
                .ConfigureAwait(false);
        }

        // Called last, so the journal, the asset update and the audit record are committed
        // together through the unit of work.
        await _unitOfWork.SaveChangesAsync(ct).ConfigureAwait(false);

        return new DisposeFixedAssetResult(
            asset.Id,
            journalId,
            journalNumber,
            NetBookValue: nbv,
            GainOrLoss: gainOrLoss);
    }

    /// <summary>
    /// AwayFromZero sends midpoints outward, so 2.345 becomes 2.35, where the default banker's
    /// rounding would give 2.34.
    /// </summary>
    private static decimal Round2(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
