/*
 * Finds posted customer receipt and supplier payment journals whose cash or bank line sits on
 * account 1100 or 1110 while the default account code for the payment method in the reference is a
 * different code, and posts corrective journals that move the amount across. PreviewAsync and
 * ExecuteAsync both start from FindCandidatesAsync, which reads every journal page by page. It
 * skips reversals and earlier reclassification journals, and flags originals that an existing
 * reclassification reference already names. ExecuteAsync adds one two-line journal per pending
 * candidate and checks the posting period before each. It then saves once and scans again, so the
 * returned list shows the new state.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class ReclassifyMispostedPaymentJournals
{
    /// <summary>
    /// A page shorter than this size ends the scan in FindCandidatesAsync.
    /// </summary>
    private const int JournalPageSize = 1000;

    private readonly IAccountingRepository _accounting;
    private readonly IUnitOfWork _uow;
    /// <summary>
    /// When no guard is passed in, the constructor builds one over the same repository.
    /// </summary>
    private readonly EnsurePostingAllowedInCurrentFinancialPeriod _ensurePostingAllowed;

    public ReclassifyMispostedPaymentJournals(
        IAccountingRepository accounting,
        IUnitOfWork uow,
        EnsurePostingAllowedInCurrentFinancialPeriod? ensurePostingAllowed = null)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        _ensurePostingAllowed = ensurePostingAllowed ?? new EnsurePostingAllowedInCurrentFinancialPeriod(accounting);
    }

    public async Task<Result> PreviewAsync(CancellationToken ct = default)
    {
        var candidates = await FindCandidatesAsync(ct).ConfigureAwait(false);
        // Nothing is posted here: the count stays 0 and the total sums only candidates not yet
        // reclassified, matching what ExecuteAsync would post.
        return new Result(candidates, 0, candidates.Where(x => !x.AlreadyReclassified).Sum(x => x.Amount));
    }

    public async Task<Result> ExecuteAsync(CancellationToken ct = default)
    {
        var candidates = await FindCandidatesAsync(ct).ConfigureAwait(false);
        // Flagged candidates are left out, so a rerun does not post a second correction for an
        // original that already has one.
        var pending = candidates.Where(x => !x.AlreadyReclassified).ToList();
        if (pending.Count == 0)
        {
            return new Result(candidates, 0, 0m);
        }

        // FindCandidatesAsync returns no candidates when either account is missing, so these
        // throws only fire if a lookup now returns null where it just succeeded.
        var bank = await _accounting.GetAccountByCodeAsync("1110", ct).ConfigureAwait(false) ?? throw new InvalidOperationException("Bank account 1110 was not found.");
        var cash = await _accounting.GetAccountByCodeAsync("1100", ct).ConfigureAwait(false) ?? throw new InvalidOperationException("Cash account 1100 was not found.");

        // The cache is keyed by code without regard to case, so each further code costs one
        // repository lookup per run.
        var accountByCode = new Dictionary<string, AccountDto>(StringComparer.OrdinalIgnoreCase)
        {
            [bank.Code] = bank,
            [cash.Code] = cash
        };

        var reclassified = 0;

        foreach (var item in pending)
        {
            // The expected code comes from the payment method mapping, so it may be neither 1100
            // nor 1110 and is fetched on first use.
            if (!accountByCode.TryGetValue(item.ExpectedAccountCode, out var expectedAccount))
            {
                expectedAccount = await _accounting.GetAccountByCodeAsync(item.ExpectedAccountCode, ct).ConfigureAwait(false) ?? throw new InvalidOperationException($"Expected account {item.ExpectedAccountCode} was not found.");
                accountByCode[item.ExpectedAccountCode] = expectedAccount;
            }

            if (!accountByCode.TryGetValue(item.ActualAccountCode, out var actualAccount))
            {
                actualAccount = await _accounting.GetAccountByCodeAsync(item.ActualAccountCode, ct).ConfigureAwait(false) ?? throw new InvalidOperationException($"Actual account {item.ActualAccountCode} was not found.");
                accountByCode[item.ActualAccountCode] = actualAccount;
            }

            // The check runs for each item with the current time. If it throws, the journals
            // already added in this run are not saved here, because SaveChangesAsync only runs
            // after the loop.
            await _ensurePostingAllowed.ExecuteAsync(DateTime.UtcNow, ct).ConfigureAwait(false);

            var reclassJournalId = Guid.NewGuid();
            // The timestamp goes down to milliseconds, and six hex characters of a new GUID are
            // added to tell apart journals made in the same millisecond.
            var journalNumber = $"RECLASS-{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{Guid.NewGuid().ToString("N")[..6]}";
            // FindCandidatesAsync finds this journal by the RECLASS|PAYMENT|ORIG: text and reads
            // the ORIG: field to flag the original, so changing this format would let originals be
            // corrected again.
            var reclassReference = $"RECLASS|PAYMENT|ORIG:{item.OriginalJournalId}|METHOD:{item.PaymentMethod}|FROM:{item.ActualAccountCode}|TO:{item.ExpectedAccountCode}|SRCDATE:{item.PostedUtc:yyyy-MM-dd}";

            // Safe corrective posting only:
            // debit the proper payment account, credit the account that really received the cash/bank movement
            // (a payment, credited to the wrong account, is corrected the other way round).
            var isReceipt = item.EntryType == "Customer Receipt";
            // Example: a 250.00 receipt whose debit landed on 1110 while its method expects 1100
            // gets debit 1100 250.00 and credit 1110 250.00. A payment swaps the sides, and both
            // totals equal the amount, so the entry balances.
            var dto = new JournalEntryDto(
                reclassJournalId,
                journalNumber,
                DateTime.UtcNow,
                reclassReference,
                new[]
                {
                    new JournalEntryLineDto(expectedAccount.Id, isReceipt ? item.Amount : 0m, isReceipt ? 0m : item.Amount, $"Reclassify {item.EntryType} from {item.ActualAccountCode} to {item.ExpectedAccountCode} ({item.JournalNumber})"),
                    new JournalEntryLineDto(actualAccount.Id, isReceipt ? 0m : item.Amount, isReceipt ? item.Amount : 0m, $"Reclassify {item.EntryType} from {item.ActualAccountCode} to {item.ExpectedAccountCode} ({item.JournalNumber})")
                },
                item.Amount,
                item.Amount);

            await _accounting.AddJournalEntryAsync(dto, ct).ConfigureAwait(false);
            reclassified++;
        }

        // One save covers every journal added in the loop.
        await _uow.SaveChangesAsync(ct).ConfigureAwait(false);
        // The rescan makes processed items show as already reclassified, while the count and total
        // come from the pending list taken before saving.
        var refreshed = await FindCandidatesAsync(ct).ConfigureAwait(false);
        return new Result(refreshed, reclassified, pending.Sum(x => x.Amount));
    }

    private async Task<IReadOnlyList<Candidate>> FindCandidatesAsync(CancellationToken ct)
    {
        // Without either account no journal can qualify, so the scan returns an empty list.
        var bank = await _accounting.GetAccountByCodeAsync("1110", ct).ConfigureAwait(false);
        var cash = await _accounting.GetAccountByCodeAsync("1100", ct).ConfigureAwait(false);
        if (bank is null || cash is null)
        {
            return Array.Empty<Candidate>();
        }

        // Only lines on these two accounts are treated as the cash or bank side of a journal.
        var paymentAccountIds = new HashSet<Guid> { bank.Id, cash.Id };
        var accountCodeById = new Dictionary<Guid, string>
        {
            [bank.Id] = bank.Code,
            [cash.Id] = cash.Code
        };

        var allJournals = new List<JournalEntryDto>();
        var skip = 0;
        while (true)
        {
            // The three nulls apply no filters, and skip moves on by the number of rows returned.
            var page = await _accounting.SearchJournalEntriesAsync(null, null, null, skip, JournalPageSize, ct).ConfigureAwait(false);
            if (page.Count == 0)
            {
                break;
            }

            allJournals.AddRange(page);
            if (page.Count < JournalPageSize)
            {
                break;
            }

            skip += page.Count;
        }

        // Original ids whose ORIG: value does not parse as a GUID are dropped.
        var reclassifiedOriginalIds = allJournals
            .Where(j => (j.Reference ?? string.Empty).Contains("RECLASS|PAYMENT|ORIG:", StringComparison.OrdinalIgnoreCase))
            .Select(ExtractOriginalJournalId)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToHashSet();

        var results = new List<Candidate>();
        foreach (var journal in allJournals)
        {
            var reference = journal.Reference ?? string.Empty;
            var number = journal.JournalNumber ?? string.Empty;

            // Skips the correction journals themselves and reversals, which are marked by |REV in
            // the reference or an RCT-REV number prefix.
            if (reference.Contains("RECLASS|PAYMENT|ORIG:", StringComparison.OrdinalIgnoreCase) ||
                reference.Contains("|REV", StringComparison.OrdinalIgnoreCase) ||
                number.StartsWith("RCT-REV", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Without a METHOD: field, only references starting with LEG-SUP-PAY: are kept, and
            // they are treated as BANK.
            var method = ParsePaymentMethod(reference);
            if (method is null)
            {
                if (!reference.StartsWith("LEG-SUP-PAY:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                method = PaymentMethod.BANK;
            }

            // A journal can match both tests, and then isReceipt wins in the line choice, the
            // amount and the entry type.
            var isReceipt = reference.Contains("RCPT:", StringComparison.OrdinalIgnoreCase) || number.StartsWith("RCT-", StringComparison.OrdinalIgnoreCase);
            var isPayment = reference.Contains("|PAY:", StringComparison.OrdinalIgnoreCase) || number.StartsWith("PAY-", StringComparison.OrdinalIgnoreCase) || reference.StartsWith("LEG-SUP-PAY:", StringComparison.OrdinalIgnoreCase);
            if (!isReceipt && !isPayment)
            {
                continue;
            }

            if (journal.Lines is null || journal.Lines.Count == 0)
            {
                continue;
            }

            // A receipt needs a debit on cash or bank and a payment needs a credit, and only the
            // first such line is used.
            var paymentLine = journal.Lines
                .FirstOrDefault(l => paymentAccountIds.Contains(l.AccountId) && (isReceipt ? l.Debit > 0m : l.Credit > 0m));
            if (paymentLine is null || !accountCodeById.TryGetValue(paymentLine.AccountId, out var actualCode))
            {
                continue;
            }

            var expectedCode = PaymentAccountCodes.GetDefaultAccountCode(method.Value);
            if (string.Equals(actualCode, expectedCode, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Rounded to two places away from zero, so 10.005 becomes 10.01. A value that is zero
            // after rounding is skipped.
            var amount = Math.Round(isReceipt ? paymentLine.Debit : paymentLine.Credit, 2, MidpointRounding.AwayFromZero);
            if (amount <= 0m)
            {
                continue;
            }

            results.Add(new Candidate(
                journal.Id,
                number,
                journal.PostedUtc,
                reference,
                isReceipt ? "Customer Receipt" : "Supplier Payment",
                method.Value,
                actualCode,
                expectedCode,
                amount,
                reclassifiedOriginalIds.Contains(journal.Id)));
        }

        // Sorted by posting time, with ties broken by journal number ignoring case.
        return results
            .OrderBy(x => x.PostedUtc)
            .ThenBy(x => x.JournalNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Reads the text after METHOD: up to the next | or the end, so METHOD:bank| gives BANK by a
    /// parse that ignores case. When that parse fails, the untrimmed text goes to
    /// PaymentMethodMapping.FromCode.
    /// </summary>
    private static PaymentMethod? ParsePaymentMethod(string reference)
    {
        var marker = "METHOD:";
        var start = reference.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return null;
        }

        start += marker.Length;
        var end = reference.IndexOf('|', start);
        var methodText = end >= 0 ? reference[start..end] : reference[start..];
        if (Enum.TryParse<PaymentMethod>(methodText.Trim(), true, out var method))
        {
            return method;
        }

        return PaymentMethodMapping.FromCode(methodText);
    }

    /// <summary>
    /// Reads the text after the first ORIG: up to the next | or the end, and returns null when the
    /// marker is absent or the text is not a GUID.
    /// </summary>
    private static Guid? ExtractOriginalJournalId(JournalEntryDto journal)
    {
        var reference = journal.Reference ?? string.Empty;
        var marker = "ORIG:";
        var start = reference.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return null;
        }

        start += marker.Length;
        var end = reference.IndexOf('|', start);
        var value = end >= 0 ? reference[start..end] : reference[start..];
        return Guid.TryParse(value.Trim(), out var id) ? id : null;
    }

    /// <summary>
    /// AlreadyReclassified is true when an existing reclassification reference names this journal's
    /// id.
    /// </summary>
    public sealed record Candidate(
        Guid OriginalJournalId,
        string JournalNumber,
        DateTime PostedUtc,
        string Reference,
        string EntryType,
        PaymentMethod PaymentMethod,
        string ActualAccountCode,
        string ExpectedAccountCode,
        decimal Amount,
        bool AlreadyReclassified);

    /// <summary>
    /// ReclassifiedCount counts journals added by this call. In ExecuteAsync, TotalAmount sums the
    /// candidates that were pending before posting.
    /// </summary>
    public sealed record Result(
        IReadOnlyList<Candidate> Candidates,
        int ReclassifiedCount,
        decimal TotalAmount);
}
