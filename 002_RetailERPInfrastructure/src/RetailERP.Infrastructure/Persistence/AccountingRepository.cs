/*
 * Persists and queries accounting data through an EF Core context: it rolls the current financial
 * period across a year-end, builds 12-month period calendars from a company's start month, seeds a
 * default chart of accounts, and reads accounts, journal totals, allocation checks and trial
 * balances. Write methods only add, update or remove tracked entities on the injected context and
 * never call SaveChanges, so the caller must save the context for the changes to persist. Several
 * period queries bypass global query filters and filter explicitly by
 * CompanySession.ActiveCompanyId. Year-end closing needs all 12 periods of both years to exist
 * already, as EnsureFinancialYearPeriodsAsync creates them.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Compliance;
using RetailERP.Domain.Entities;
using RetailERP.Infrastructure.Persistence.Entities.Purchasing;
using RetailERP.Infrastructure.Persistence.Entities.Sales;
using RetailERP.Infrastructure.Setup;

namespace RetailERP.Infrastructure.Persistence;

public sealed partial class AccountingRepository : IAccountingRepository
{
    /// <summary>
    /// Shared by every method; all changes are tracked here and are saved only when the caller
    /// saves this context.
    /// </summary>
    private readonly RetailErpDbContext _db;
    public AccountingRepository(RetailErpDbContext db) => _db = db ?? throw new ArgumentNullException(nameof(db));

    public async Task<bool> FinancialYearPeriodsExistAsync(
        int financialYear,
        CancellationToken cancellationToken = default)
    {
        // Reads the database only, so periods added to the context but not yet saved are not
        // counted.
        return await _db.FinancialPeriods
            .AsNoTracking()
            .AnyAsync(p => p.FinancialYear == financialYear, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task CloseFinancialYearAsync(
        int closingFinancialYear,
        int nextFinancialYear,
        CancellationToken cancellationToken = default)
    {
        // Checks run in a fixed order and each throws before anything is modified, so a failed
        // call leaves every period untouched.
        if (closingFinancialYear <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(closingFinancialYear));
        }

        if (nextFinancialYear <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(nextFinancialYear));
        }

        // Only consecutive years can be rolled: closing year N requires next year N + 1 exactly.
        if (nextFinancialYear != closingFinancialYear + 1)
        {
            throw new InvalidOperationException($"Next financial year must be {closingFinancialYear + 1} when closing financial year {closingFinancialYear}.");
        }

        var closingPeriods = await _db.FinancialPeriods
            .Where(x => x.FinancialYear == closingFinancialYear)
            .OrderBy(x => x.PeriodNumber)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (closingPeriods.Count == 0)
        {
            throw new InvalidOperationException($"Financial year {closingFinancialYear} does not exist.");
        }

        if (closingPeriods.Count != 12)
        {
            throw new InvalidOperationException($"Financial year {closingFinancialYear} is incomplete. Expected 12 periods but found {closingPeriods.Count}.");
        }

        // SingleOrDefault throws if the closing year has more than one period flagged current;
        // none found gives null and the error below.
        var closingCurrentPeriod = closingPeriods.SingleOrDefault(x => x.IsCurrent);
        if (closingCurrentPeriod == null)
        {
            throw new InvalidOperationException($"Financial year {closingFinancialYear} does not have a current period.");
        }

        // The current period must be Period 12 and already closed; closing Period 12 is expected
        // to happen before this call.
        if (closingCurrentPeriod.PeriodNumber != 12)
        {
            throw new InvalidOperationException($"Year-end can only proceed from Period 12. Current closing-year period is {closingCurrentPeriod.PeriodNumber}.");
        }

        if (!closingCurrentPeriod.IsClosed)
        {
            throw new InvalidOperationException("Year-end can only proceed after Period 12 has been closed.");
        }

        var nextPeriods = await _db.FinancialPeriods
            .Where(x => x.FinancialYear == nextFinancialYear)
            .OrderBy(x => x.PeriodNumber)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (nextPeriods.Count == 0)
        {
            throw new InvalidOperationException($"Next financial year {nextFinancialYear} does not exist.");
        }

        if (nextPeriods.Count != 12)
        {
            throw new InvalidOperationException($"Next financial year {nextFinancialYear} is incomplete. Expected 12 periods but found {nextPeriods.Count}.");
        }

        // Only Period 1 of the next year is checked for being open; the state of its other periods
        // is not checked.
        var nextYearPeriod1 = nextPeriods.SingleOrDefault(x => x.PeriodNumber == 1);
        if (nextYearPeriod1 == null)
        {
            throw new InvalidOperationException($"Next financial year {nextFinancialYear} does not contain Period 1.");
        }

        if (nextYearPeriod1.IsClosed)
        {
            throw new InvalidOperationException($"Next financial year {nextFinancialYear} Period 1 is closed and cannot be activated.");
        }

        // Clears the flag on every period currently marked current, in any year, so exactly one
        // period, the next year's Period 1, ends up current.
        var currentPeriods = await _db.FinancialPeriods
            .Where(x => x.IsCurrent)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var period in currentPeriods)
        {
            period.IsCurrent = false;
        }

        // The entities are tracked, so these flag changes persist only when the caller saves the
        // context.
        nextYearPeriod1.IsCurrent = true;
    }

    /// <summary>Journal totals by <c>JournalEntryEntity.EntryDateUtc</c>. Null bound = no lower/upper limit.</summary>
    public async Task<IReadOnlyDictionary<Guid, (decimal TotalDebit, decimal TotalCredit)>> GetAccountJournalTotalsByDateRangeAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        CancellationToken cancellationToken = default)
    {
        // With both bounds null, totals cover every journal line ever posted.
        var q = _db.JournalEntryLines.AsNoTracking();
        if (fromUtc.HasValue)
        {
            // The lower bound is compared as given, including its time of day.
            q = q.Where(jl => jl.JournalEntry.EntryDateUtc >= fromUtc.Value);
        }

        if (toUtc.HasValue)
        {
            // The upper bound covers the whole day of toUtc: a value at 15:00 on some day becomes
            // midnight at the start of the next day, compared with strict less-than.
            var toExclusive = toUtc.Value.Date.AddDays(1);
            q = q.Where(jl => jl.JournalEntry.EntryDateUtc < toExclusive);
        }

        // Grouping runs in the database; accounts with no matching lines are absent from the
        // dictionary rather than present with zero totals.
        return await q
            .GroupBy(jl => jl.AccountId)
            .Select(g => new
            {
                AccountId = g.Key,
                Debit = g.Sum(x => x.Debit),
                Credit = g.Sum(x => x.Credit)
            })
            .ToDictionaryAsync(
                x => x.AccountId,
                x => (x.Debit, x.Credit),
                cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AccountBalanceDto>> GetTrialBalanceForFinancialYearAsync(
        int financialYear,
        CancellationToken cancellationToken = default)
    {
        // Both boundary periods must exist; a missing Period 1 or Period 12 aborts the report with
        // an exception.
        var period1 = await GetFinancialPeriodAsync(financialYear, 1, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Financial period FY {financialYear} Period 01 was not found.");
        var period12 = await GetFinancialPeriodAsync(financialYear, 12, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Financial period FY {financialYear} Period 12 was not found.");
        var fromUtc = period1.StartDate.Date;
        // Adding one day to Period 12's end date makes the range cover the whole last day, since
        // lines are compared with strict less-than.
        var toExclusiveUtc = period12.EndDate.Date.AddDays(1);
        // Only active accounts are listed, ordered by code; inactive accounts are left out even if
        // they have journal lines in the year.
        var accounts = await _db.Accounts
            .AsNoTracking()
            .Where(a => a.IsActive)
            .OrderBy(a => a.Code)
            .Select(a => new { a.Id, a.Code, a.Name, a.AccountType, a.OpeningBalanceDebit, a.OpeningBalanceCredit })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var accountIds = accounts.Select(a => a.Id).ToArray();
        // accountIds.Contains becomes an IN filter, so only lines of the listed active accounts
        // inside the year's date range are summed per account.
        var journalTotals = await _db.JournalEntryLines
            .AsNoTracking()
            .Where(jl =>
                accountIds.Contains(jl.AccountId) &&
                jl.JournalEntry.EntryDateUtc >= fromUtc &&
                jl.JournalEntry.EntryDateUtc < toExclusiveUtc)
            .GroupBy(jl => jl.AccountId)
            .Select(g => new { AccountId = g.Key, Debit = g.Sum(x => x.Debit), Credit = g.Sum(x => x.Credit) })
            .ToDictionaryAsync(
                x => x.AccountId,
                x => (x.Debit, x.Credit),
                cancellationToken)
            .ConfigureAwait(false);

        return accounts
            .Select(a =>
            {
                // An account with no lines in the year gets zero journal totals, so its row shows
                // only its opening balances.
                var (totalDebit, totalCredit) = journalTotals.TryGetValue(a.Id, out var totals)
                    ? totals
                    : (0m, 0m);

                var openingDebit = a.OpeningBalanceDebit;
                var openingCredit = a.OpeningBalanceCredit;
                var closing = (openingDebit + totalDebit) - (openingCredit + totalCredit);
                if (a.AccountType == AccountType.Liability
                    || a.AccountType == AccountType.Equity
                    || a.AccountType == AccountType.Income)
                {
                    closing = -closing;
                }

                // Debit and credit columns each combine the opening balance with that year's
                // journal total; for example opening debit 100 plus journal debit 250 gives 350.
                return new AccountBalanceDto(
                    a.Id,
                    a.Code,
                    a.Name,
                    openingDebit + totalDebit,
                    openingCredit + totalCredit);
            })
            .ToList();
    }

    public async Task<AccountDto?> GetAccountByIdAsync(
        Guid accountId,
        CancellationToken cancellationToken = default)
    {
        var row = await _db.Accounts
            .AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken)
            .ConfigureAwait(false);

        // Returns null when no account has this Id; nothing throws for a missing account.
        return row is null ? null : MapToAccountDto(row);
    }

    public async Task<AccountDto?> GetAccountByCodeAsync(
        string accountCode,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace code is rejected; other codes are trimmed before the exact
        // match below.
        if (string.IsNullOrWhiteSpace(accountCode))
        {
            throw new ArgumentException("accountCode is required.", nameof(accountCode));
        }

        var code = accountCode.Trim();
        var row = await _db.Accounts
            .AsNoTracking()
            .FirstOrDefaultAsync(a => a.Code == code, cancellationToken)
            .ConfigureAwait(false);

        return row is null ? null : MapToAccountDto(row);
    }

    public async Task<IReadOnlyList<AccountDto>> SearchAccountsAsync(
        string? searchTerm,
        int skip,
        int take,
        CancellationToken cancellationToken = default)
    {
        // Bad paging input is corrected instead of rejected: a negative skip becomes 0, and a take
        // of zero or less becomes 50.
        if (skip < 0)
        {
            skip = 0;
        }

        if (take <= 0)
        {
            take = 50;
        }

        IQueryable<AccountEntity> q = _db.Accounts.AsNoTracking();
        // With no search term, every account is returned a page at a time; otherwise the trimmed
        // term is matched anywhere in the code or the name.
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            var term = searchTerm.Trim();
            q = q.Where(a => a.Code.Contains(term) || a.Name.Contains(term));
        }

        // Ordering by code before Skip and Take keeps pages stable between calls.
        var rows = await q
            .OrderBy(a => a.Code)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return rows.Select(MapToAccountDto).ToList();
    }

    public async Task<AccountDto> CreateAccountAsync(
        CreateAccountDto dto,
        CancellationToken cancellationToken = default)
    {
        if (dto is null)
        {
            throw new ArgumentNullException(nameof(dto));
        }

        // A given parent must already exist in the database; a parent added to the context but not
        // yet saved is not found by AnyAsync.
        if (dto.ParentAccountId is not null)
        {
            var parentExists = await _db.Accounts
                .AsNoTracking()
                .AnyAsync(a => a.Id == dto.ParentAccountId.Value, cancellationToken)
                .ConfigureAwait(false);

            if (!parentExists)
            {
                throw new InvalidOperationException("Selected parent account does not exist.");
            }
        }

        var entity = CreateAccountEntity(
            dto.Code,
            dto.Name,
            dto.AccountType,
            dto.NormalBalance,
            dto.IsControlAccount,
            dto.ParentAccountId,
            dto.AllowPosting,
            dto.IsActive,
            DateTime.UtcNow);

        // The entity is only added to the context; the returned DTO carries its new Id before any
        // save.
        await _db.Accounts.AddAsync(entity, cancellationToken).ConfigureAwait(false);
        return MapToAccountDto(entity);
    }

    public async Task<int> EnsureDefaultChartOfAccountsAsync(
        CancellationToken cancellationToken = default)
    {
        // Loaded with tracking so that filling SubLedgerType on an existing account is saved along
        // with the new rows.
        var existing = await _db.Accounts
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Codes are trimmed and compared case-insensitively; when two stored accounts share a
        // code, the first one loaded represents it.
        var byCode = existing
            .Where(x => !string.IsNullOrWhiteSpace(x.Code))
            .GroupBy(x => x.Code.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var now = DateTime.UtcNow;
        var accountsToAdd = new List<AccountEntity>();

        foreach (var definition in GetDefaultAccountDefinitions())
        {
            // Only the default receivable and payable codes get a sub-ledger type; every other
            // code gets null.
            var subLedgerType = definition.Code switch
            {
                CompanyGlCodes.DefaultAccountsReceivable => "Customer",
                CompanyGlCodes.DefaultAccountsPayable => "Supplier",
                _ => null
            };

            // An existing account is never overwritten: only a missing SubLedgerType is filled,
            // and the definition is otherwise skipped.
            if (byCode.TryGetValue(definition.Code, out var found))
            {
                found.SubLedgerType ??= subLedgerType;
                continue;
            }

            // The parent resolves only if its header already exists or was created earlier in this
            // loop, so a child listed before its header gets no parent.
            var parentId = ResolveParentId(definition.ParentCode, byCode, accountsToAdd);
            // Non-posting definitions, the group headers, are flagged as control accounts, and
            // every seeded account starts active.
            var entity = CreateAccountEntity(
                definition.Code,
                definition.Name,
                definition.AccountType,
                definition.NormalBalance,
                isControlAccount: !definition.AllowPosting,
                parentId,
                definition.AllowPosting,
                true,
                now);
            entity.SubLedgerType = subLedgerType;

            accountsToAdd.Add(entity);
            // Registering the new account lets later definitions find it as a parent and keeps a
            // repeated code from being added twice.
            byCode[definition.Code] = entity;
        }

        if (accountsToAdd.Count > 0)
        {
            await _db.Accounts.AddRangeAsync(accountsToAdd, cancellationToken).ConfigureAwait(false);
        }

        // The count is of accounts added, so 0 means the chart was already complete; repeated
        // calls add nothing more.
        return accountsToAdd.Count;
    }

    public async Task<bool> FinancialPeriodsExistAsync(CancellationToken cancellationToken = default)
        => await _db.FinancialPeriods.AsNoTracking().AnyAsync(cancellationToken).ConfigureAwait(false);

    public Task<int> EnsureFinancialYearPeriodsAsync(
        int financialYear,
        CancellationToken cancellationToken = default)
        => EnsureFinancialYearPeriodsAsync(financialYear, startMonth: FinancialYearCalendar.DefaultStartMonth, cancellationToken);

    /// <summary>
    /// Returns the company's start month, taken from the start date of Period 1 in its latest
    /// financial year.
    /// </summary>
    public async Task<int> GetFinancialYearStartMonthAsync(CancellationToken cancellationToken = default)
    {
        var companyId = CompanySession.ActiveCompanyId;
        // Query filters are bypassed and the company is filtered explicitly, so only the active
        // company's periods are considered.
        var anchor = await _db.FinancialPeriods
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(x => x.CompanyId == companyId && x.PeriodNumber == 1)
            .OrderByDescending(x => x.FinancialYear)
            .Select(x => (DateTime?)x.StartDate)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        // A company with no Period 1 falls back to the default start month.
        return anchor?.Month ?? FinancialYearCalendar.DefaultStartMonth;
    }

    public Task<bool> AnyJournalEntriesAsync(CancellationToken cancellationToken = default)
        => _db.JournalEntries.AsNoTracking().AnyAsync(cancellationToken);

    public async Task<bool> HasDocumentAllocationsAsync(
        Guid documentId,
        CancellationToken cancellationToken = default)
    {
        // The empty Guid never matches a document, so it is answered without querying.
        if (documentId == Guid.Empty)
        {
            return false;
        }

        // Checks run in order and stop at the first match: customer receipt allocations, supplier
        // payment allocations, then posted credit notes raised against the document.
        if (await _db
                .CustomerReceiptAllocations
                .AsNoTracking()
                .AnyAsync(a => a.InvoiceId == documentId, cancellationToken)
                .ConfigureAwait(false))
        {
            return true;
        }

        if (await _db
                .Set<SupplierPaymentAllocationEntity>()
                .AsNoTracking()
                .AnyAsync(a => a.InvoiceId == documentId, cancellationToken)
                .ConfigureAwait(false))
        {
            return true;
        }

        // Unposted credit notes are ignored; only a posted note against this invoice counts.
        return await _db
            .CustomerCreditNoteHeaders
            .AsNoTracking()
            .AnyAsync(cn => cn.IsPosted && cn.OriginalInvoiceId == documentId, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<int> EnsureFinancialYearPeriodsAsync(
        int financialYear,
        int startMonth,
        CancellationToken cancellationToken = default)
    {
        if (financialYear <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(financialYear));
        }

        var companyId = CompanySession.ActiveCompanyId;
        var existingAnyForCompany = await _db.FinancialPeriods
            .AsNoTracking()
            .IgnoreQueryFilters()
            .AnyAsync(x => x.CompanyId == companyId, cancellationToken)
            .ConfigureAwait(false);

        // Once a company has any periods, its stored start month wins and the startMonth argument
        // is ignored, so every year keeps the same calendar.
        var financialYearStartMonth = existingAnyForCompany
            ? await GetFinancialYearStartMonthAsync(cancellationToken).ConfigureAwait(false)
            : RetailERP.Application.Accounting.FinancialYearCalendar.Normalize(startMonth);

        // Only missing period numbers are created, so calling again for the same year adds
        // nothing.
        var existingNumbers = new HashSet<int>(
            await _db.FinancialPeriods
                .AsNoTracking()
                .IgnoreQueryFilters()
                .Where(x => x.CompanyId == companyId && x.FinancialYear == financialYear)
                .Select(x => x.PeriodNumber)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false));

        var today = DateTime.Today;
        var nowUtc = DateTime.UtcNow;
        // Today's financial year and period are worked out from the local date: with start month 3
        // and today in month 1, the year is the previous calendar year and the period is ((1 - 3 +
        // 12) % 12) + 1 = 11.
        var todayFinancialYear = today.Month >= financialYearStartMonth
            ? today.Year
            : today.Year - 1;
        var todayPeriodNumber = ((today.Month - financialYearStartMonth + 12) % 12) + 1;

        var rowsToAdd = new List<FinancialPeriod>();
        for (var periodNumber = 1; periodNumber <= 12; periodNumber++)
        {
            if (existingNumbers.Contains(periodNumber))
            {
                continue;
            }

            // Months wrap into the next calendar year: with start month 3, Period 11 gets month
            // ((2 + 10) % 12) + 1 = 1 and year N + (12 / 12) = N + 1.
            var startMonthIndex = ((financialYearStartMonth - 1 + (periodNumber - 1)) % 12) + 1;
            var startYear = financialYear + ((financialYearStartMonth - 1 + (periodNumber - 1)) / 12);
            var start = new DateTime(startYear, startMonthIndex, 1);
            // Each period ends on the last day of its starting month, with no time part.
            var end = start.AddMonths(1).AddDays(-1);

            // A current period is chosen only when the company has no periods at all; later years
            // are created with none current, which leaves the year-end roll to move the flag.
            var isCurrent = !existingAnyForCompany
                && financialYear == todayFinancialYear
                && periodNumber == todayPeriodNumber;

            rowsToAdd.Add(new FinancialPeriod
            {
                Id = Guid.NewGuid(),
                CompanyId = companyId,
                FinancialYear = financialYear,
                PeriodNumber = periodNumber,
                StartDate = start,
                EndDate = end,
                IsClosed = false,
                IsCurrent = isCurrent,
                CreatedUtc = nowUtc
            });
        }

        if (rowsToAdd.Count > 0)
        {
            await _db.FinancialPeriods.AddRangeAsync(rowsToAdd, cancellationToken).ConfigureAwait(false);
        }

        return rowsToAdd.Count;
    }

    /// <summary>
    /// Removes every period of the active company in every year, ignoring query filters; removal
    /// happens when the caller saves.
    /// </summary>
    public async Task<int> ClearFinancialPeriodsAsync(CancellationToken cancellationToken = default)
    {
        var companyId = CompanySession.ActiveCompanyId;
        var rows = await _db.FinancialPeriods
            .IgnoreQueryFilters()
            .Where(x => x.CompanyId == companyId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (rows.Count == 0)
        {
            return 0;
        }

        _db.FinancialPeriods.RemoveRange(rows);
        return rows.Count;
    }

    /// <summary>
    /// Only identity, hierarchy, posting and status fields are mapped; the type, normal balance and
    /// sub-ledger type are not in the DTO.
    /// </summary>
    private static AccountDto MapToAccountDto(AccountEntity entity)
        => new(
            entity.Id,
            entity.Code,
            entity.Name,
            entity.ParentAccountId,
            entity.AllowPosting,
            entity.IsActive,
            entity.CreatedUtc);

    /// <summary>
    /// Trims code and name and assigns a new Id, so the Id is known before the entity is saved.
    /// </summary>
    private static AccountEntity CreateAccountEntity(
        string code,
        string name,
        AccountType accountType,
        NormalBalance normalBalance,
        bool isControlAccount,
        Guid? parentAccountId,
        bool allowPosting,
        bool isActive,
        DateTime createdUtc)
        => new()
        {
            Id = Guid.NewGuid(),
            Code = code.Trim(),
            Name = name.Trim(),
            AccountType = accountType,
            NormalBalance = normalBalance,
            IsControlAccount = isControlAccount,
            ParentAccountId = parentAccountId,
            AllowPosting = allowPosting,
            IsActive = isActive,
            CreatedUtc = createdUtc
        };

    /// <summary>
    /// The South Africa retail chart plus the take-on suspense account; x000 codes are non-posting group headers.
    /// </summary>
    private static IEnumerable<(string Code, string Name, AccountType AccountType, NormalBalance NormalBalance, string? ParentCode, bool AllowPosting)> GetDefaultAccountDefinitions()
    {
        // The suspense account is appended last and classified by the same rules as the template
        // accounts.
        var accounts = ChartOfAccountsTemplateCatalog
            .GetAccounts(ChartOfAccountsTemplateCatalog.SouthAfricaRetailStandard)
            .Append((TakeOnDocuments.SuspenseAccountCode, TakeOnDocuments.SuspenseAccountName));

        foreach (var (code, name) in accounts)
        {
            // The first digit picks the type; any other leading character, including 5 and above,
            // means Expense.
            var accountType = code[0] switch
            {
                '1' => AccountType.Asset,
                '2' => AccountType.Liability,
                '3' => AccountType.Equity,
                '4' => AccountType.Income,
                _ => AccountType.Expense
            };

            var normalBalance = accountType is AccountType.Asset or AccountType.Expense
                ? NormalBalance.Debit
                : NormalBalance.Credit;

            // The header of a code is its first character plus 000: 1200 gets parent 1000 and can
            // be posted to, while 1000 is itself a header with no parent that cannot be posted to.
            var groupCode = code[0] + "000";
            var isGroup = code == groupCode;
            yield return (code, name, accountType, normalBalance, isGroup ? null : groupCode, !isGroup);
        }
    }

    private static Guid? ResolveParentId(
        string? parentCode,
        Dictionary<string, AccountEntity> byCode,
        List<AccountEntity> accountsToAdd)
    {
        // A blank parent code means a top-level account.
        if (string.IsNullOrWhiteSpace(parentCode))
        {
            return null;
        }

        if (byCode.TryGetValue(parentCode, out var parent))
        {
            return parent.Id;
        }

        // Falls back to the accounts pending in this run, matching codes case-insensitively;
        // returns null when no parent is found.
        return accountsToAdd.FirstOrDefault(a => string.Equals(a.Code, parentCode, StringComparison.OrdinalIgnoreCase))?.Id;
    }
}
