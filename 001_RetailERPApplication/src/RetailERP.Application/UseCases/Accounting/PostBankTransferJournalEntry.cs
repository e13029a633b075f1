/*
 * Posts a transfer between two bank accounts as one two-line journal entry. The caller supplies
 * the bank account list through a delegate, and both IDs are resolved against that list to find
 * their GL accounts. The posting date is checked against the financial period before anything is
 * added. The method then adds the entry to the accounting store, records an audit entry when an
 * AuditRecorder was supplied, and finally calls SaveChangesAsync once on the unit of work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.Accounting
{
    /// <summary>
    /// Posts an inter-bank transfer as a single balanced journal entry.
    /// Debits the destination bank GL account and credits the source bank GL account
    /// by the transfer amount. Both bank accounts must be linked to a GL bank account.
    /// </summary>
    public sealed class PostBankTransferJournalEntry
    {
        private readonly IUnitOfWork _uow;
        private readonly EnsurePostingAllowedInCurrentFinancialPeriod _ensurePostingAllowed;
        private readonly AuditRecorder _audit;

        public PostBankTransferJournalEntry(
            IUnitOfWork uow,
            EnsurePostingAllowedInCurrentFinancialPeriod? ensurePostingAllowed = null,
            AuditRecorder? audit = null)
        {
            _uow                 = uow ?? throw new ArgumentNullException(nameof(uow));
            // When no period checker is passed, one is built over the same unit of work's
            // accounting store, so callers can rely on the period check always running.
            _ensurePostingAllowed = ensurePostingAllowed ?? new EnsurePostingAllowedInCurrentFinancialPeriod(_uow.Accounting);
            // The null-forgiving operator lets a null recorder through; the null check before
            // auditing is what skips audit recording in that case.
            _audit               = audit!;
        }

        /// <param name="fromBankAccountId">Source (credit) bank account ID.</param>
        /// <param name="toBankAccountId">Destination (debit) bank account ID.</param>
        /// <param name="amount">Positive transfer amount.</param>
        /// <param name="transferDateUtc">UTC date of the transfer.</param>
        /// <param name="reference">Optional reference; auto-generated when blank.</param>
        /// <param name="notes">Optional notes appended to both journal lines.</param>
        /// <param name="loadBankAccounts">
        /// Caller-provided delegate that returns all active bank account definitions.
        /// Must include GlAccountId on each entry.
        /// </param>
        public async Task<Guid> ExecuteAsync(
            Guid fromBankAccountId,
            Guid toBankAccountId,
            decimal amount,
            DateTime transferDateUtc,
            string? reference,
            string? notes,
            Func<CancellationToken, Task<IReadOnlyList<BankAccountInfo>>> loadBankAccounts,
            CancellationToken ct = default)
        {
            if (fromBankAccountId == Guid.Empty) throw new ArgumentException("Source bank account is required.", nameof(fromBankAccountId));
            if (toBankAccountId == Guid.Empty) throw new ArgumentException("Destination bank account is required.", nameof(toBankAccountId));
            // A transfer to the same account would debit and credit the same GL line, so it is
            // rejected before any data is loaded.
            if (fromBankAccountId == toBankAccountId) throw new InvalidOperationException("Source and destination bank accounts must be different.");
            if (amount <= 0m) throw new ArgumentException("Amount must be greater than zero.", nameof(amount));
            if (loadBankAccounts is null) throw new ArgumentNullException(nameof(loadBankAccounts));

            // Loading happens only after the cheap argument checks, so invalid input never
            // triggers the delegate.
            var accounts = await loadBankAccounts(ct).ConfigureAwait(false);

            // Lookups use FirstOrDefault, so if the list holds duplicate IDs the first match wins.
            var from = accounts.FirstOrDefault(a => a.Id == fromBankAccountId)
                       ?? throw new InvalidOperationException("Source bank account was not found.");
            var to   = accounts.FirstOrDefault(a => a.Id == toBankAccountId)
                       ?? throw new InvalidOperationException("Destination bank account was not found.");

            // Guid.Empty marks a bank account with no GL link, and such an account cannot be
            // posted to.
            if (from.GlAccountId == Guid.Empty || to.GlAccountId == Guid.Empty)
                throw new InvalidOperationException("Both bank accounts must be linked to a GL account.");

            // Two bank accounts sharing one GL account would post a debit and credit that cancel
            // out, leaving the ledger unchanged.
            if (from.GlAccountId == to.GlAccountId)
                throw new InvalidOperationException("Both bank accounts resolve to the same GL account.");

            // An unset date (DateTime default) falls back to the current UTC time, and that
            // resolved value drives the period check, entry number, entry date and audit timestamp
            // alike.
            var whenUtc = transferDateUtc == default ? DateTime.UtcNow : transferDateUtc;
            await _ensurePostingAllowed.ExecuteAsync(whenUtc, ct).ConfigureAwait(false);

            // A blank reference becomes the first 8 hex characters of a new Guid in upper case,
            // for example "3F9A0C1B"; otherwise the reference is trimmed.
            var xferRef = string.IsNullOrWhiteSpace(reference)
                ? Guid.NewGuid().ToString("N")[..8].ToUpperInvariant()
                : reference.Trim();

            var journalId = Guid.NewGuid();
            // The timestamp down to milliseconds plus 6 random hex characters makes entry numbers
            // unlikely to collide even for transfers posted in the same millisecond.
            var entryNo   = "XFR-" + whenUtc.ToString("yyyyMMdd-HHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..6];
            // The source type encodes both account IDs and the reference in one pipe-delimited
            // string.
            var sourceType = $"BANKXFER|FROM:{from.Id}|TO:{to.Id}|REF:{xferRef}";
            var fromLabel  = $"{from.Name} ({from.BankName} {from.AccountNumber})".Trim();
            var toLabel    = $"{to.Name} ({to.BankName} {to.AccountNumber})".Trim();
            // The notes suffix is appended to both line descriptions, so the same note shows on
            // each side of the transfer.
            var notesSuffix = string.IsNullOrWhiteSpace(notes) ? string.Empty : " — " + notes.Trim();

            // The entry balances by construction: for an amount of 250, the destination line
            // debits 250 and the source line credits 250, and the debit and credit totals are both
            // 250.
            var entry = new JournalEntryDto(
                journalId,
                entryNo,
                whenUtc,
                sourceType,
                new[]
                {
                    new JournalEntryLineDto(
                        to.GlAccountId,
                        amount,
                        0m,
                        "Bank transfer in from " + fromLabel + notesSuffix),
                    new JournalEntryLineDto(
                        from.GlAccountId,
                        0m,
                        amount,
                        "Bank transfer out to " + toLabel + notesSuffix),
                },
                amount,
                amount);

            await _uow.Accounting.AddJournalEntryAsync(entry, ct).ConfigureAwait(false);

            if (_audit is not null)
            {
                await _audit.RecordAsync("Posted", "BankTransfer", journalId.ToString(), xferRef,
                    $"Bank transfer {amount:N2} from {from.Name} to {to.Name}",
                    new Dictionary<string, string?>
                    {
                        ["amount"]   = amount.ToString("N2"),
                        ["from"]     = from.Name,
                        ["to"]       = to.Name,
                    }, whenUtc, ct).ConfigureAwait(false);
            }

            // Changes are saved only after the entry is added and any audit entry is recorded, so
            // a failure in those earlier steps means SaveChangesAsync is never called.
            await _uow.SaveChangesAsync(ct).ConfigureAwait(false);
            return journalId;
        }

        /// <summary>Lightweight bank account descriptor used by the transfer use case.</summary>
        public sealed record BankAccountInfo(
            Guid   Id,
            string Name,
            string AccountNumber,
            string BankName,
            Guid   GlAccountId);
    }
}
