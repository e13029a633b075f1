/*
 * Registers a fixed asset. The request is validated and the asset number is either generated or
 * taken trimmed from the request, and a missing acquisition date becomes the current UTC time.
 * When an acquisition journal is requested, the code checks the financial period for that date and
 * posts a journal that debits the asset at cost. Every referenced account must exist before
 * anything is written. The journal, the asset record and an optional audit entry are all added
 * before one closing SaveChangesAsync call. Amounts are rounded to two decimals, with midpoints
 * rounded away from zero.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.FixedAssets;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.FixedAssets;

public sealed class RegisterFixedAsset
{
    private readonly IFixedAssetRepository _fixedAssets;
    private readonly IAccountingRepository _accounting;
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Built from the same accounting repository when the constructor receives none.
    /// </summary>
    private readonly EnsurePostingAllowedInCurrentFinancialPeriod _ensurePostingAllowed;
    /// <summary>
    /// Optional: when null, registration writes no audit entry.
    /// </summary>
    private readonly AuditRecorder? _audit;

    public RegisterFixedAsset(IFixedAssetRepository fixedAssets, IAccountingRepository accounting, IUnitOfWork unitOfWork, EnsurePostingAllowedInCurrentFinancialPeriod? ensurePostingAllowed = null, AuditRecorder? audit = null)
    {
        _fixedAssets = fixedAssets ?? throw new ArgumentNullException(nameof(fixedAssets));
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
        _ensurePostingAllowed = ensurePostingAllowed ?? new EnsurePostingAllowedInCurrentFinancialPeriod(accounting);
        _audit = audit;
    }

    public async Task<RegisterFixedAssetResult> ExecuteAsync(RegisterFixedAssetRequest request, CancellationToken ct = default)
    {
        // Runs first, so malformed input is rejected before any repository call.
        ValidateRequest(request);

        // A blank or whitespace number asks the repository for the next one; a supplied number is
        // only trimmed, e.g. " FA-10 " becomes "FA-10".
        var assetNumber = string.IsNullOrWhiteSpace(request.AssetNumber)
            ? await _fixedAssets.GetNextAssetNumberAsync(ct).ConfigureAwait(false)
            : request.AssetNumber.Trim();

        // default(DateTime) is treated as "not given". This one date drives the period check, the
        // journal date and number, the asset record and the audit entry.
        var acquisitionDate = request.AcquisitionDateUtc == default ? DateTime.UtcNow : request.AcquisitionDateUtc;

        if (request.PostAcquisitionJournal)
        {
            // The period check only runs when a journal will be posted. Its return value is
            // discarded, and the call is awaited only for its effect.
            _ = await _ensurePostingAllowed.ExecuteAsync(acquisitionDate, ct).ConfigureAwait(false);
        }

        await ValidateAccountsAsync(request, ct).ConfigureAwait(false);

        // The id is created before the asset exists so the journal's reference text can embed it.
        var assetId = Guid.NewGuid();
        Guid? journalId = null;
        string? journalNumber = null;

        if (request.PostAcquisitionJournal)
        {
            var posted = await PostAcquisitionJournalAsync(request, assetId, assetNumber, acquisitionDate, ct).ConfigureAwait(false);
            journalId = posted.JournalId;
            journalNumber = posted.JournalNumber;
        }

        // Amounts are rounded again here with Round2 to match the journal. The string.Empty
        // arguments next to each account id are left empty here, and the status always starts as
        // Active.
        var asset = new FixedAssetDto(
            assetId,
            assetNumber,
            request.Description.Trim(),
            request.Category,
            FixedAssetStatus.Active,
            request.SerialNumber,
            request.Location,
            request.Notes,
            request.SupplierReference,
            request.AssetAccountId,
            string.Empty,
            string.Empty,
            request.AccumulatedDepreciationAccountId,
            string.Empty,
            request.DepreciationExpenseAccountId,
            string.Empty,
            acquisitionDate,
            Round2(request.AcquisitionCost),
            Round2(request.OpeningAccumulatedDepreciation),
            0m,
            Round2(request.ResidualValue),
            request.UsefulLifeMonths,
            request.IsOpeningBalance,
            journalId,
            null,
            null,
            null,
            DateTime.UtcNow,
            null);

        await _fixedAssets.AddAsync(asset, ct).ConfigureAwait(false);

        // The audit entry logs the unrounded request cost formatted as "N2", plus the journal id
        // or null when no journal was posted.
        if (_audit is not null)
        {
            await _audit.RecordAsync(
                "Created",
                "FixedAsset",
                assetId.ToString(),
                assetNumber,
                $"Registered fixed asset {assetNumber}",
                new Dictionary<string, string?>
                {
                    ["cost"] = request.AcquisitionCost.ToString("N2"),
                    ["journalId"] = journalId?.ToString()
                },
                acquisitionDate,
                ct).ConfigureAwait(false);
        }

        // This is the only save call, so an exception in any earlier step skips it.
        await _unitOfWork.SaveChangesAsync(ct).ConfigureAwait(false);

        return new RegisterFixedAssetResult(assetId, assetNumber, journalId, journalNumber);
    }

    /// <summary>
    /// Enforces 0 &lt;= residual &lt; cost and 0 &lt;= opening depreciation &lt;= cost on unrounded
    /// values. With cost 1000, a residual of 1000 is rejected, but opening depreciation of 1000 is
    /// accepted. A credit account is required only when a journal is posted.
    /// </summary>
    private static void ValidateRequest(RegisterFixedAssetRequest request)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.Description))
        {
            throw new ArgumentException("Description is required.", nameof(request));
        }

        if (request.AssetAccountId == Guid.Empty)
        {
            throw new ArgumentException("Asset account is required.", nameof(request));
        }

        if (request.AccumulatedDepreciationAccountId == Guid.Empty)
        {
            throw new ArgumentException("Accumulated depreciation account is required.", nameof(request));
        }

        if (request.DepreciationExpenseAccountId == Guid.Empty)
        {
            throw new ArgumentException("Depreciation expense account is required.", nameof(request));
        }

        if (request.AcquisitionCost <= 0m)
        {
            throw new ArgumentException("Acquisition cost must be greater than zero.", nameof(request));
        }

        if (request.UsefulLifeMonths <= 0)
        {
            throw new ArgumentException("Useful life must be at least one month.", nameof(request));
        }

        if (request.ResidualValue < 0m)
        {
            throw new ArgumentException("Residual value cannot be negative.", nameof(request));
        }

        if (request.ResidualValue >= request.AcquisitionCost)
        {
            throw new ArgumentException("Residual value must be less than acquisition cost.", nameof(request));
        }

        if (request.OpeningAccumulatedDepreciation < 0m)
        {
            throw new ArgumentException("Opening accumulated depreciation cannot be negative.", nameof(request));
        }

        if (request.OpeningAccumulatedDepreciation > request.AcquisitionCost)
        {
            throw new ArgumentException("Opening accumulated depreciation cannot exceed acquisition cost.", nameof(request));
        }

        if (request.PostAcquisitionJournal && request.CreditAccountId == Guid.Empty)
        {
            throw new ArgumentException("Credit account is required when posting the acquisition journal.", nameof(request));
        }
    }

    /// <summary>
    /// Looks up each account id in turn and throws on the first one missing. The credit account is
    /// checked only when a journal will be posted.
    /// </summary>
    private async Task ValidateAccountsAsync(RegisterFixedAssetRequest request, CancellationToken ct)
    {
        if (await _accounting.GetAccountByIdAsync(request.AssetAccountId, ct).ConfigureAwait(false) is null)
        {
            throw new InvalidOperationException("Asset account was not found.");
        }

        if (await _accounting.GetAccountByIdAsync(request.AccumulatedDepreciationAccountId, ct).ConfigureAwait(false) is null)
        {
            throw new InvalidOperationException("Accumulated depreciation account was not found.");
        }

        if (await _accounting.GetAccountByIdAsync(request.DepreciationExpenseAccountId, ct).ConfigureAwait(false) is null)
        {
            throw new InvalidOperationException("Depreciation expense account was not found.");
        }

        if (request.PostAcquisitionJournal)
        {
            if (await _accounting.GetAccountByIdAsync(request.CreditAccountId, ct).ConfigureAwait(false) is null)
            {
                throw new InvalidOperationException("Credit account was not found.");
            }
        }
    }

    /// <summary>
    /// Builds and adds a balanced journal: a debit to the asset account for the full cost, a credit
    /// to accumulated depreciation for any opening amount, and a credit to the credit account for
    /// the rest. The asset, accumulated depreciation and credit accounts are looked up again before
    /// the lines are built.
    /// </summary>
    private async Task<(Guid JournalId, string JournalNumber)> PostAcquisitionJournalAsync(RegisterFixedAssetRequest request, Guid assetId, string assetNumber, DateTime whenUtc, CancellationToken ct)
    {
        if (await _accounting.GetAccountByIdAsync(request.AssetAccountId, ct).ConfigureAwait(false) is null)
        {
            throw new InvalidOperationException("Asset account was not found.");
        }

        if (await _accounting.GetAccountByIdAsync(request.AccumulatedDepreciationAccountId, ct).ConfigureAwait(false) is null)
        {
            throw new InvalidOperationException("Accumulated depreciation account was not found.");
        }

        if (await _accounting.GetAccountByIdAsync(request.CreditAccountId, ct).ConfigureAwait(false) is null)
        {
            throw new InvalidOperationException("Credit account was not found.");
        }

        var cost = Round2(request.AcquisitionCost);
        var opening = Round2(request.OpeningAccumulatedDepreciation);
        // For example, cost 1000.005 rounds to 1000.01 and opening is 250, so the net credit is
        // 750.01.
        var netCashAmount = Round2(cost - opening);

        var lines = new List<JournalEntryLineDto>
        {
            new(
                request.AssetAccountId,
                cost,
                0m,
                assetNumber + " — " + request.Description.Trim())
        };

        // A zero opening amount adds no line, leaving only the asset debit and the credit-account
        // line.
        if (opening > 0m)
        {
            lines.Add(new JournalEntryLineDto(
                request.AccumulatedDepreciationAccountId,
                0m,
                opening,
                "Opening accumulated depreciation — " + assetNumber));
        }

        // When opening equals cost, the net amount is zero and this line is left out. The
        // accumulated depreciation credit alone then balances the debit.
        if (netCashAmount > 0m)
        {
            lines.Add(new JournalEntryLineDto(
                request.CreditAccountId,
                0m,
                netCashAmount,
                request.IsOpeningBalance ? "Opening balance — " + assetNumber : "Acquisition — " + assetNumber));
        }

        // Both inputs already have two decimals, so opening + net equals cost exactly and the
        // totals always match. In the example, debit 1000.01 equals credit 250 + 750.01.
        var totalDebit = cost;
        var totalCredit = opening + netCashAmount;
        var journalId = Guid.NewGuid();
        // The journal number is "FA-ACQ-", the date as yyyyMMdd, a dash, then the asset number.
        var journalNumber = $"FA-ACQ-{whenUtc:yyyyMMdd}-{assetNumber}";
        // The reference "FA|ACQ|" plus the asset id ties the journal to the asset being
        // registered.
        var journal = new JournalEntryDto(
            journalId,
            journalNumber,
            whenUtc,
            $"FA|ACQ|{assetId}",
            lines,
            totalDebit,
            totalCredit);

        await _accounting.AddJournalEntryAsync(journal, ct).ConfigureAwait(false);

        return (journalId, journalNumber);
    }

    /// <summary>
    /// Away-from-zero rounding turns 2.345 into 2.35 and -2.345 into -2.35, where banker's rounding
    /// would give 2.34.
    /// </summary>
    private static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
