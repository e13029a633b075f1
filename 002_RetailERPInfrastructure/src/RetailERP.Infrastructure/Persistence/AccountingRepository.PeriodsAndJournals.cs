/*
 * Reads financial periods and moves the current-period flag between them, lists a customer's
 * outstanding invoices with take-on credit applied, and reads, searches and adds journal entries,
 * all through the shared `_db` context. Lookups use AsNoTracking and return DTOs. The
 * period-changing methods load tracked entities and flip IsCurrent and IsClosed on them.
 * AddJournalEntryAsync stages a new entity with AddAsync. No method here saves, so these changes
 * reach the database only when the context is saved after the call.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Domain.Entities;
using static RetailERP.Infrastructure.Persistence.SalesRepository;

namespace RetailERP.Infrastructure.Persistence
{
    /// <summary>
    /// Accounting repository implementation.
    /// </summary>
    public sealed partial class AccountingRepository : IAccountingRepository
    {
        /// <summary>
        /// Returns the period flagged IsCurrent, or null when none is. If several rows carry the
        /// flag, ordering by year and then period number makes the earliest one win.
        /// </summary>
        public async Task<FinancialPeriodDto?> GetCurrentFinancialPeriodAsync(
            CancellationToken cancellationToken = default)
        {
            var entity = await _db.FinancialPeriods
                .AsNoTracking()
                .Where(x => x.IsCurrent)
                .OrderBy(x => x.FinancialYear)
                .ThenBy(x => x.PeriodNumber)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

            if (entity == null)
            {
                return null;
            }

            return new FinancialPeriodDto
            {
                Id = entity.Id,
                FinancialYear = entity.FinancialYear,
                PeriodNumber = entity.PeriodNumber,
                StartDate = entity.StartDate,
                EndDate = entity.EndDate,
                IsClosed = entity.IsClosed,
                IsCurrent = entity.IsCurrent
            };
        }

        /// <summary>
        /// Both arguments are range-checked the same way as in GetFinancialPeriodAsync, and the
        /// periods are assumed to number 1 to 12 per year. Null means the successor row does not
        /// exist, not that the input was bad.
        /// </summary>
        public async Task<FinancialPeriodDto?> GetNextFinancialPeriodAsync(
            int financialYear,
            int periodNumber,
            CancellationToken cancellationToken = default)
        {
            if (financialYear <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(financialYear));
            }

            if (periodNumber < 1 || periodNumber > 12)
            {
                throw new ArgumentOutOfRangeException(nameof(periodNumber));
            }

            var nextFinancialYear = financialYear;
            var nextPeriodNumber = periodNumber + 1;

            // Period 12 wraps into the next year, so FY 2024 period 12 looks up FY 2025 period 1,
            // while FY 2024 period 5 looks up FY 2024 period 6.
            if (nextPeriodNumber > 12)
            {
                nextPeriodNumber = 1;
                nextFinancialYear++;
            }

            var entity = await _db.FinancialPeriods
                .AsNoTracking()
                .Where(x =>
                    x.FinancialYear == nextFinancialYear &&
                    x.PeriodNumber == nextPeriodNumber)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

            if (entity == null)
            {
                return null;
            }

            return new FinancialPeriodDto
            {
                Id = entity.Id,
                FinancialYear = entity.FinancialYear,
                PeriodNumber = entity.PeriodNumber,
                StartDate = entity.StartDate,
                EndDate = entity.EndDate,
                IsClosed = entity.IsClosed,
                IsCurrent = entity.IsCurrent
            };
        }

        /// <summary>
        /// Exact lookup by year and period number, with the same range checks, returning null when
        /// no row matches.
        /// </summary>
        public async Task<FinancialPeriodDto?> GetFinancialPeriodAsync(
            int financialYear,
            int periodNumber,
            CancellationToken cancellationToken = default)
        {
            if (financialYear <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(financialYear));
            }

            if (periodNumber < 1 || periodNumber > 12)
            {
                throw new ArgumentOutOfRangeException(nameof(periodNumber));
            }

            var entity = await _db.FinancialPeriods
                .AsNoTracking()
                .Where(x =>
                    x.FinancialYear == financialYear &&
                    x.PeriodNumber == periodNumber)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

            if (entity == null)
            {
                return null;
            }

            return new FinancialPeriodDto
            {
                Id = entity.Id,
                FinancialYear = entity.FinancialYear,
                PeriodNumber = entity.PeriodNumber,
                StartDate = entity.StartDate,
                EndDate = entity.EndDate,
                IsClosed = entity.IsClosed,
                IsCurrent = entity.IsCurrent
            };
        }

        /// <summary>
        /// Leaves the given year with all twelve periods open and period 1 as the only current
        /// period once saved. The queries here are tracked, so the flag changes below are picked up
        /// by the next save.
        /// </summary>
        public async Task PrepareFinancialYearForSeedingAsync(
            int financialYear,
            CancellationToken cancellationToken = default)
        {
            if (financialYear <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(financialYear));
            }

            await EnsureFinancialYearPeriodsAsync(financialYear, cancellationToken).ConfigureAwait(false);
            // The following year is prepared as well, so that the successor of period 12 (FY+1
            // period 1) can be looked up when period 12 is closed.
            await EnsureFinancialYearPeriodsAsync(financialYear + 1, cancellationToken).ConfigureAwait(false);

            var targetPeriods = await _db.FinancialPeriods
                .Where(x => x.FinancialYear == financialYear)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Anything other than exactly twelve rows, missing or duplicated, stops the method
            // before any flag is changed.
            if (targetPeriods.Count != 12)
            {
                throw new InvalidOperationException(
                    $"Financial year {financialYear} must have 12 periods before seeding. Found {targetPeriods.Count}.");
            }

            var currentPeriods = await _db.FinancialPeriods
                .Where(x => x.IsCurrent)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Every period currently flagged is cleared, including any in other years, so that
            // after saving only period 1 of the target year is current.
            foreach (var period in currentPeriods)
            {
                period.IsCurrent = false;
            }

            foreach (var period in targetPeriods)
            {
                period.IsClosed = false;
            }

            // Single throws if the target year has no period 1 or more than one, although the
            // count check above has already ruled out most such cases.
            var firstTargetPeriod = targetPeriods.Single(x => x.PeriodNumber == 1);
            firstTargetPeriod.IsCurrent = true;
        }

        /// <summary>
        /// Unlike CloseFinancialPeriodAsync, this does not check sequence or closed state. Any
        /// existing period can be made current, and a closed one is reopened. A missing period
        /// raises InvalidOperationException rather than returning null.
        /// </summary>
        public async Task SetCurrentFinancialPeriodAsync(
            int financialYear,
            int periodNumber,
            CancellationToken cancellationToken = default)
        {
            if (financialYear <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(financialYear));
            }

            if (periodNumber < 1 || periodNumber > 12)
            {
                throw new ArgumentOutOfRangeException(nameof(periodNumber));
            }

            var target = await _db.FinancialPeriods
                .FirstOrDefaultAsync(
                    x =>
                        x.FinancialYear == financialYear &&
                        x.PeriodNumber == periodNumber,
                    cancellationToken)
                .ConfigureAwait(false);

            if (target == null)
            {
                throw new InvalidOperationException(
                    $"Financial period FY {financialYear} Period {periodNumber} was not found.");
            }

            var currentPeriods = await _db.FinancialPeriods
                .Where(x => x.IsCurrent)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Clearing all flagged rows first keeps a single current period, even if the target
            // itself was already flagged.
            foreach (var period in currentPeriods)
            {
                period.IsCurrent = false;
            }

            target.IsClosed = false;
            target.IsCurrent = true;
        }

        /// <summary>
        /// Moves the current flag forward by one period. The first period must be flagged current
        /// and still open. The second must be open and be its immediate successor. Empty or
        /// identical ids are argument errors, and unknown ids or broken rules are
        /// InvalidOperationException.
        /// </summary>
        public async Task CloseFinancialPeriodAsync(
            Guid currentPeriodId,
            Guid nextPeriodId,
            CancellationToken cancellationToken = default)
        {
            if (currentPeriodId == Guid.Empty)
            {
                throw new ArgumentException("currentPeriodId cannot be empty.", nameof(currentPeriodId));
            }

            if (nextPeriodId == Guid.Empty)
            {
                throw new ArgumentException("nextPeriodId cannot be empty.", nameof(nextPeriodId));
            }

            if (currentPeriodId == nextPeriodId)
            {
                throw new ArgumentException("currentPeriodId and nextPeriodId cannot be the same.");
            }

            var current = await _db.FinancialPeriods
                .FirstOrDefaultAsync(x => x.Id == currentPeriodId, cancellationToken)
                .ConfigureAwait(false);

            if (current == null)
            {
                throw new InvalidOperationException("Current financial period was not found.");
            }

            var next = await _db.FinancialPeriods
                .FirstOrDefaultAsync(x => x.Id == nextPeriodId, cancellationToken)
                .ConfigureAwait(false);

            if (next == null)
            {
                throw new InvalidOperationException("Next financial period was not found.");
            }

            if (!current.IsCurrent)
            {
                throw new InvalidOperationException("Selected current financial period is not marked as current.");
            }

            if (current.IsClosed)
            {
                throw new InvalidOperationException("Selected current financial period is already closed.");
            }

            if (next.IsClosed)
            {
                throw new InvalidOperationException("Next financial period is closed and cannot be activated.");
            }

            // Same wrap rule as GetNextFinancialPeriodAsync: a current FY 2024 period 12 requires
            // next to be FY 2025 period 1, and the message reports both the expected and the
            // actual values.
            var expectedFinancialYear = current.FinancialYear;
            var expectedPeriodNumber = current.PeriodNumber + 1;

            if (expectedPeriodNumber > 12)
            {
                expectedPeriodNumber = 1;
                expectedFinancialYear++;
            }

            if (next.FinancialYear != expectedFinancialYear ||
                next.PeriodNumber != expectedPeriodNumber)
            {
                throw new InvalidOperationException(
                    $"Next financial period is invalid. Expected FY {expectedFinancialYear} " +
                    $"Period {expectedPeriodNumber}, but got FY {next.FinancialYear} " +
                    $"Period {next.PeriodNumber}.");
            }

            // The earlier check already guaranteed that next is open, so only its IsCurrent flag
            // needs setting.
            current.IsClosed = true;
            current.IsCurrent = false;

            next.IsCurrent = true;
        }

        /// <summary>
        /// Combines the sales invoices still outstanding with take-on invoices, then applies the
        /// customer's take-on credit. The credit dictionary is keyed by customer id, and
        /// TryGetValue leaves credit at 0 when there is no entry.
        /// </summary>
        public async Task<IReadOnlyList<CustomerOutstandingInvoiceDto>> GetCustomerOutstandingInvoicesAsync(
            Guid customerId,
            DateTime asOfUtc,
            CancellationToken cancellationToken = default)
        {
            if (customerId == Guid.Empty)
            {
                throw new ArgumentException("customerId cannot be empty.", nameof(customerId));
            }

            var salesInvoices =
                await GetCustomerOutstandingSalesInvoicesAsync(
                    customerId,
                    asOfUtc,
                    cancellationToken).ConfigureAwait(false);

            // The take-on helpers receive only the date part of asOfUtc, that is midnight, while
            // the sales helper receives the full timestamp.
            var takeOns = await TakeOnOutstandingCalculator
                .GetCustomerAsync(
                    _db,
                    customerId,
                    asOfUtc.Date,
                    cancellationToken).ConfigureAwait(false);

            var credits = await TakeOnOutstandingCalculator
                .GetCustomerCreditsAsync(
                    _db,
                    customerId,
                    asOfUtc.Date,
                    cancellationToken).ConfigureAwait(false);
            credits.TryGetValue(customerId, out var credit);

            // With no take-ons and no positive credit, the sales list is returned in the order the
            // helper produced. Otherwise the merged list is re-sorted by invoice date and then
            // invoice number.
            if (takeOns.Count == 0 && credit <= 0)
            {
                return salesInvoices;
            }

            return TakeOnOutstandingCalculator.ApplyCredit(
                    salesInvoices.Concat(takeOns.Select(t => t.Invoice)),
                    credit)
                .OrderBy(x => x.InvoiceDate)
                .ThenBy(x => x.InvoiceNumber)
                .ToList();
        }

        /// <summary>
        /// Returns the part of the take-on credit that the customer's total outstanding amount
        /// cannot absorb, rounded to two decimals away from zero and never below 0.
        /// </summary>
        public async Task<decimal> GetCustomerTakeOnCreditRemainingAsync(
            Guid customerId,
            DateTime asOfUtc,
            CancellationToken cancellationToken = default)
        {
            if (customerId == Guid.Empty)
            {
                throw new ArgumentException("customerId cannot be empty.", nameof(customerId));
            }

            var credits = await TakeOnOutstandingCalculator
                .GetCustomerCreditsAsync(
                    _db,
                    customerId,
                    asOfUtc.Date,
                    cancellationToken).ConfigureAwait(false);
            credits.TryGetValue(customerId, out var credit);
            // Exiting early when there is no positive credit avoids both invoice queries.
            if (credit <= 0)
            {
                return 0m;
            }

            var salesInvoices = await GetCustomerOutstandingSalesInvoicesAsync(
                customerId,
                asOfUtc,
                cancellationToken).ConfigureAwait(false);
            var takeOns = await TakeOnOutstandingCalculator
                .GetCustomerAsync(
                    _db,
                    customerId,
                    asOfUtc.Date,
                    cancellationToken).ConfigureAwait(false);

            // Example: credit 500 against outstanding 320.455 applies 320.455 and leaves 179.545,
            // which rounds to 179.55. Credit 100 against outstanding 250 leaves 0.
            var outstanding = salesInvoices.Sum(i => i.OutstandingAmount) +
                              takeOns.Sum(t => t.Invoice.OutstandingAmount);
            var applied = Math.Min(credit, outstanding);
            var remaining = Math.Round(
                credit - applied,
                2,
                MidpointRounding.AwayFromZero);
            return remaining < 0m ? 0m : remaining;
        }

        /// <summary>
        /// Lines are included because MapJournalEntryDto reads entity.Lines. An unknown id yields
        /// null.
        /// </summary>
        public async Task<JournalEntryDto?> GetJournalEntryByIdAsync(
            Guid journalEntryId,
            CancellationToken cancellationToken = default)
        {
            var entity = await _db.JournalEntries
                .AsNoTracking()
                .Include(j => j.Lines)
                .FirstOrDefaultAsync(j => j.Id == journalEntryId, cancellationToken)
                .ConfigureAwait(false);

            return entity == null ? null : MapJournalEntryDto(entity);
        }

        /// <summary>
        /// A negative skip becomes 0 and a non-positive take becomes 50. No upper limit is placed
        /// on take.
        /// </summary>
        public async Task<IReadOnlyList<JournalEntryDto>> SearchJournalEntriesAsync(
            DateTime? fromUtc,
            DateTime? toUtc,
            string? reference,
            int skip,
            int take,
            CancellationToken cancellationToken = default)
        {
            if (skip < 0) skip = 0;
            if (take <= 0) take = 50;

            IQueryable<JournalEntryEntity> query = _db.JournalEntries.AsNoTracking();

            // Both bounds are inclusive and compared with the full timestamp, so a toUtc at
            // midnight excludes entries later that same day.
            if (fromUtc.HasValue)
                query = query.Where(j => j.EntryDateUtc >= fromUtc.Value);

            if (toUtc.HasValue)
                query = query.Where(j => j.EntryDateUtc <= toUtc.Value);

            // The reference match is a case-insensitive substring test, done by upper-casing the
            // trimmed search text and the stored Reference.
            if (!string.IsNullOrWhiteSpace(reference))
            {
                var r = reference.Trim().ToUpper();
                query = query.Where(j => j.Reference.ToUpper().Contains(r));
            }

            // Newest entries come first. Paging is applied to entries before their lines are
            // loaded, so take counts entries, not lines.
            var items = await query
                .OrderByDescending(j => j.EntryDateUtc)
                .Skip(skip)
                .Take(take)
                .Include(j => j.Lines)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            return items
                .Select(MapJournalEntryDto)
                .ToList();
        }

        /// <summary>
        /// Builds a new journal entry from the DTO, keeping its id unless it is Guid.Empty, and
        /// returns the staged entry mapped back to a DTO.
        /// </summary>
        public async Task<JournalEntryDto> AddJournalEntryAsync(
            JournalEntryDto dto,
            CancellationToken cancellationToken = default)
        {
            if (dto is null)
            {
                throw new ArgumentNullException(nameof(dto));
            }

            var id = dto.Id != Guid.Empty ? dto.Id : Guid.NewGuid();

            var entry = new JournalEntryEntity
            {
                Id = id
            };

            // Id, Lines and PostedUtc are excluded from CopyByName because each of them is set by
            // hand below.
            CopyByName(
                source: dto,
                target: entry,
                excludedTargetPropertyNames: new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    nameof(JournalEntryDto.Id),
                    nameof(JournalEntryDto.Lines),
                    nameof(JournalEntryDto.PostedUtc)
                });

            // A PostedUtc value that is null, not a DateTime, or default(DateTime) falls back to
            // the current UTC time.
            entry.EntryDateUtc = GetPropertyValue(dto, nameof(JournalEntryDto.PostedUtc)) is DateTime dtValue && dtValue != default
                ? dtValue
                : DateTime.UtcNow;

            if (string.IsNullOrWhiteSpace(entry.JournalNumber))
            {
                entry.JournalNumber = (dto.JournalNumber ?? string.Empty).Trim();
            }

            // Auto-numbering takes the highest stored number beginning with "J" and adds one to
            // the digits after the "J", so J00000041 gives J00000042. With no such number, or
            // digits that do not parse, numbering starts at J00000001. The comparison is by
            // string, so it depends on every number keeping the eight-digit zero padding.
            if (string.IsNullOrWhiteSpace(entry.JournalNumber))
            {
                var lastNumber = await _db.JournalEntries
                    .AsNoTracking()
                    .Where(j => j.JournalNumber != null && j.JournalNumber.StartsWith("J"))
                    .OrderByDescending(j => j.JournalNumber)
                    .Select(j => j.JournalNumber)
                    .FirstOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                var seq = 1;

                if (!string.IsNullOrWhiteSpace(lastNumber) &&
                    lastNumber.Length > 1 &&
                    int.TryParse(lastNumber.Substring(1), out var n))
                {
                    seq = n + 1;
                }

                entry.JournalNumber = $"J{seq:D8}";
            }

            // Each non-null source line becomes a new line entity with a fresh id. It is linked to
            // the entry by key and by navigation, and those links are excluded from CopyByName so
            // they are not overwritten.
            var sourceLines = GetEnumerableProperty(dto, nameof(JournalEntryDto.Lines));
            if (sourceLines is not null)
            {
                foreach (var lineObj in sourceLines)
                {
                    if (lineObj is null) continue;

                    var line = new JournalEntryLineEntity
                    {
                        Id = Guid.NewGuid(),
                        JournalEntryId = entry.Id,
                        JournalEntry = entry
                    };

                    CopyByName(
                        source: lineObj,
                        target: line,
                        excludedTargetPropertyNames: new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        {
                            nameof(JournalEntryLineEntity.Id),
                            nameof(JournalEntryLineEntity.JournalEntryId),
                            "JournalEntry"
                        });

                    // When copying leaves Description null, the source line's Memo property is
                    // used instead.
                    line.Description ??= GetPropertyValue(lineObj, nameof(JournalEntryLineDto.Memo)) as string;

                    entry.Lines.Add(line);
                }
            }

            // Totals are summed from the lines only when they are still zero after copying, so
            // non-zero supplied totals are kept as given. For example, lines of 100 debit and 100
            // credit with zero totals give 100 and 100.
            if (entry.TotalDebit == 0 && entry.Lines.Count > 0)
            {
                entry.TotalDebit = entry.Lines.Sum(l => l.Debit);
            }

            if (entry.TotalCredit == 0 && entry.Lines.Count > 0)
            {
                entry.TotalCredit = entry.Lines.Sum(l => l.Credit);
            }

            // AddAsync only stages the insert. The returned DTO already carries the assigned id,
            // journal number and totals.
            await _db.JournalEntries.AddAsync(entry, cancellationToken).ConfigureAwait(false);

            return MapJournalEntryDto(entry);
        }

        /// <summary>
        /// Totals come from the stored fields and are not recomputed from the lines. Each line's
        /// Description is passed in the constructor position that follows Credit. Lines must
        /// already be loaded, which is why both queries call Include.
        /// </summary>
        private static JournalEntryDto MapJournalEntryDto(JournalEntryEntity entity)
        {
            return new JournalEntryDto(
                entity.Id,
                entity.JournalNumber,
                entity.EntryDateUtc,
                entity.Reference,
                entity.Lines
                    .Select(l => new JournalEntryLineDto(
                        l.AccountId,
                        l.Debit,
                        l.Credit,
                        l.Description,
                        l.TargetKind,
                        l.TargetCode,
                        l.TargetName))
                    .ToList(),
                entity.TotalDebit,
                entity.TotalCredit);
        }
    }
}
