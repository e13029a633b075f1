/*
 * Validates a journal entry and posts it. ExecuteAsync checks the header fields, runs the posting
 * gate in EnsurePostingAllowedAsync, checks each line, then checks the totals against the lines
 * and against each other. Only after all of that does it add the entry through the repository,
 * record an audit entry if a recorder was given, and call SaveChangesAsync.
 * EnsurePostingAllowedAsync is public, so other callers can run the same gate without posting
 * anything.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class AddJournalEntry
{
    private readonly IAccountingRepository _repository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly EnsurePostingAllowedInCurrentFinancialPeriod _ensurePostingAllowed;
    private readonly RunSystemValidationCheck? _validationCheck;
    private readonly RetailERP.Application.UseCases.Audit.AuditRecorder? _audit;

    public AddJournalEntry(
        IAccountingRepository repository,
        IUnitOfWork unitOfWork,
        EnsurePostingAllowedInCurrentFinancialPeriod? ensurePostingAllowed = null,
        RunSystemValidationCheck? validationCheck = null,
        RetailERP.Application.UseCases.Audit.AuditRecorder? audit = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
        // When no gate is supplied, a default one is built over the same repository, so the period
        // check always runs; the validation check and audit stay optional and are skipped when
        // null.
        _ensurePostingAllowed = ensurePostingAllowed ?? new EnsurePostingAllowedInCurrentFinancialPeriod(repository);
        _validationCheck = validationCheck;
        _audit = audit;
    }

    public async Task<JournalEntryDto> ExecuteAsync(JournalEntryDto dto, CancellationToken cancellationToken = default)
    {
        if (dto == null) throw new ArgumentNullException(nameof(dto));
        if (dto.Id == Guid.Empty) throw new ArgumentException("JournalEntry Id cannot be empty.", nameof(dto));
        if (string.IsNullOrWhiteSpace(dto.JournalNumber)) throw new ArgumentException("JournalNumber is required.", nameof(dto));
        if (string.IsNullOrWhiteSpace(dto.Reference)) throw new ArgumentException("Reference is required.", nameof(dto));
        if (dto.Lines == null || dto.Lines.Count == 0) throw new ArgumentException("Journal entry must contain at least one line.", nameof(dto));

        // The gate runs before the line checks, so an entry dated in a refused period fails with
        // the gate's error even when its lines are also malformed.
        await EnsurePostingAllowedAsync(dto.PostedUtc, cancellationToken);

        foreach (var l in dto.Lines)
        {
            if (l.AccountId == Guid.Empty) throw new ArgumentException("Journal entry line AccountId cannot be empty.", nameof(dto));
            if (l.Debit < 0m || l.Credit < 0m) throw new ArgumentException("Debit/Credit cannot be negative.", nameof(dto));
            // Each line must carry exactly one positive side: Debit 50 with Credit 0 passes, 50
            // with 50 fails here, and 0 with 0 fails on the next check.
            if (l.Debit > 0m && l.Credit > 0m) throw new ArgumentException("A line cannot have both Debit and Credit greater than zero.", nameof(dto));
            if (l.Debit == 0m && l.Credit == 0m) throw new ArgumentException("A line must have either Debit or Credit greater than zero.", nameof(dto));
        }

        var computedTotalDebit = dto.Lines.Sum(l => l.Debit);
        var computedTotalCredit = dto.Lines.Sum(l => l.Credit);

        // The comparisons use exact decimal equality, with no tolerance. For example, line debits
        // of 60 and 40 sum to 100, which matches a TotalDebit of 100.00, since decimal equality
        // ignores scale, but not a TotalDebit of 100.01.
        if (computedTotalDebit != dto.TotalDebit) throw new ArgumentException("TotalDebit does not match sum of line debits.", nameof(dto));
        if (computedTotalCredit != dto.TotalCredit) throw new ArgumentException("TotalCredit does not match sum of line credits.", nameof(dto));
        // Balance is tested on the computed sums. Because those sums already equal the stated
        // totals, TotalDebit and TotalCredit must be equal too.
        if (computedTotalDebit != computedTotalCredit) throw new ArgumentException("Journal entry is not balanced (TotalDebit must equal TotalCredit).", nameof(dto));

        var created = await _repository.AddJournalEntryAsync(dto, cancellationToken);
        if (_audit != null)
        {
            await _audit.RecordAsync(
                    "Posted",
                    "JournalEntry",
                    created.Id.ToString(),
                    created.Reference,
                    "Journal " + created.JournalNumber + " posted",
                    null,
                    (DateTime?)created.PostedUtc,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        // SaveChangesAsync is not reached if the add or the audit call throws.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return created;
    }

    // The refusals a journal dated postedUtc meets before it is posted: the active period, then the system validation.
    public async Task EnsurePostingAllowedAsync(DateTime postedUtc, CancellationToken cancellationToken = default)
    {
        await _ensurePostingAllowed.ExecuteAsync(postedUtc, cancellationToken);

        // Posting gate: run validation and block if any errors exist.
        if (_validationCheck != null)
        {
            // Any error blocks posting; the result's warnings are not looked at.
            var vr = await _validationCheck.ExecuteAsync(cancellationToken);
            if (vr.HasErrors)
            {
                // Each error becomes one "Code: Message" line, placed after a blank line below the
                // fixed heading.
                var msg = string.Join(Environment.NewLine, vr.Errors.Select(x => $"{x.Code}: {x.Message}"));
                throw new InvalidOperationException("System validation failed. Journal posting has been blocked." + Environment.NewLine + Environment.NewLine + msg);
            }
        }
    }
}
