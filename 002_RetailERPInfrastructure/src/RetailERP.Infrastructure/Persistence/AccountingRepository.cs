using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Compliance;
using RetailERP.Domain.Entities;
using RetailERP.Infrastructure.Persistence.Entities.Purchasing;
using RetailERP.Infrastructure.Persistence.Entities.Sales;

namespace RetailERP.Infrastructure.Persistence;

public sealed partial class AccountingRepository : IAccountingRepository
{
    private readonly RetailErpDbContext _db;
    public AccountingRepository(RetailErpDbContext db) => _db = db ?? throw new ArgumentNullException(nameof(db));

    public async Task<IReadOnlyList<VatSalesCategoryTotalDto>> GetVatSalesByCategoryAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        var rows = await (
                from li in _db.SalesInvoiceLines.AsNoTracking()
                join h in _db.SalesInvoiceHeaders.AsNoTracking() on li.SalesInvoiceHeaderId equals h.Id
                join i in _db.Items.AsNoTracking() on li.ItemId equals i.Id
                where h.IsPosted && h.Date >= fromUtc && h.Date <= toUtc
                join r in _db.TaxRates.AsNoTracking() on i.VatCategoryId equals r.Id into rates
                from r in rates.DefaultIfEmpty()
                group li by new { i.VatCategoryId, TaxRateId = r != null ? r.TaxRateId : (Guid?)null, r.RateName } into g
                select new VatSalesCategoryTotalDto(
                    g.Key.VatCategoryId,
                    g.Key.TaxRateId,
                    g.Key.RateName == null ? "Unspecified" : g.Key.RateName!,
                    g.Sum(x => x.LineSubTotal),
                    g.Sum(x => x.LineTax),
                    g.Count()))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return rows;
    }

    public async Task<IReadOnlyList<VatOutputScheduleLineDto>> GetVatOutputScheduleAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        var sales = await (
                from li in _db.SalesInvoiceLines.AsNoTracking()
                join h in _db.SalesInvoiceHeaders.AsNoTracking() on li.SalesInvoiceHeaderId equals h.Id
                join i in _db.Items.AsNoTracking() on li.ItemId equals i.Id
                where h.IsPosted && h.Date >= fromUtc && h.Date <= toUtc
                join r in _db.TaxRates.AsNoTracking() on i.VatCategoryId equals r.Id into rates
                from r in rates.DefaultIfEmpty()
                select new
                {
                    li.VatCategoryId,
                    VatCategoryName = string.IsNullOrWhiteSpace(li.VatCategoryName) ? "Unspecified" : li.VatCategoryName,
                    TaxRateId = r != null ? r.TaxRateId : (Guid?)null,
                    RateName = r != null ? r.RateName : "Unspecified",
                    Vatable = li.LineSubTotal,
                    LineTax = li.LineTax,
                    ZeroRatedVatable = li.VatCategoryId != null && li.LineTax == 0m ? li.LineSubTotal : 0m,
                    ExemptVatable = li.VatCategoryId != null && li.LineTax == 0m ? li.LineSubTotal : 0m
                })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var refunds = await (
                from doc in _db.SalesRefundVoidHeaders.AsNoTracking()
                join li in _db.SalesRefundVoidLines.AsNoTracking() on doc.Id equals li.SalesRefundVoidHeaderId
                join i in _db.Items.AsNoTracking() on li.ItemId equals i.Id
                where doc.IsPosted
                      && (doc.DocumentType == "Return" || doc.DocumentType == "CreditNote")
                      && doc.Date >= fromUtc
                      && doc.Date <= toUtc
                join r in _db.TaxRates.AsNoTracking() on i.VatCategoryId equals r.Id into rates
                from r in rates.DefaultIfEmpty()
                select new
                {
                    li.VatCategoryId,
                    VatCategoryName = string.IsNullOrWhiteSpace(li.VatCategoryName) ? "Unspecified" : li.VatCategoryName,
                    TaxRateId = r != null ? r.TaxRateId : (Guid?)null,
                    RateName = r != null ? r.RateName : "Unspecified",
                    Vatable = -li.LineSubTotal,
                    LineTax = -li.LineTax,
                    ZeroRatedVatable = li.VatCategoryId != null && li.LineTax == 0m ? -li.LineSubTotal : 0m,
                    ExemptVatable = li.VatCategoryId != null && li.LineTax == 0m ? -li.LineSubTotal : 0m
                })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return sales
            .Concat(refunds)
            .GroupBy(x => new { x.VatCategoryId, x.VatCategoryName, x.TaxRateId, x.RateName })
            .Select(g =>
            {
                var standardRate = g.FirstOrDefault(x => x.TaxRateId != null)?.TaxRateId;
                var vatable = g.Sum(x => x.Vatable);
                var outputVat = g.Sum(x => x.LineTax);
                var zeroRated = g.Sum(x => x.ZeroRatedVatable);
                var exempt = g.Sum(x => x.ExemptVatable);
                var isStandardRate = standardRate.HasValue && vatable != 0m;
                return new VatOutputScheduleLineDto(
                    VatCategoryId: g.Key.VatCategoryId,
                    TaxRateId: standardRate,
                    CategoryName: g.Key.VatCategoryName,
                    RateName: g.Key.RateName,
                    VatableSales: vatable,
                    StandardRateOutputVat: isStandardRate ? outputVat : 0m,
                    ZeroRatedVatableSales: zeroRated,
                    ExemptVatableSales: exempt);
            })
            .OrderBy(x => x.CategoryName)
            .ToList();
    }

    public async Task<IReadOnlyList<VatInputScheduleLineDto>> GetVatInputScheduleAsync(
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken cancellationToken = default)
    {
        var purchases = await (
                from li in _db.PurchaseInvoiceLines.AsNoTracking()
                join h in _db.PurchaseInvoiceHeaders.AsNoTracking() on li.PurchaseInvoiceHeaderId equals h.Id
                join i in _db.Items.AsNoTracking() on li.ItemId equals i.Id
                where h.IsPosted && h.Date >= fromUtc && h.Date <= toUtc
                join r in _db.TaxRates.AsNoTracking() on i.VatCategoryId equals r.Id into rates
                from r in rates.DefaultIfEmpty()
                select new
                {
                    li.VatCategoryId,
                    VatCategoryName = string.IsNullOrWhiteSpace(li.VatCategoryName) ? "Unspecified" : li.VatCategoryName,
                    TaxRateId = r != null ? r.TaxRateId : (Guid?)null,
                    RateName = r != null ? r.RateName : "Unspecified",
                    Purchases = li.LineSubTotal,
                    PurchaseVat = li.LineTax,
                    ZeroRatedPurchases = li.VatCategoryId != null && li.LineTax == 0m ? li.LineSubTotal : 0m,
                    ExemptPurchases = li.VatCategoryId != null && li.LineTax == 0m ? li.LineSubTotal : 0m
                })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var debitNotes = await (
                from a in _db.SupplierPaymentAllocations.AsNoTracking()
                join pay in _db.SupplierPaymentHeaders.AsNoTracking() on a.SupplierPaymentHeaderId equals pay.Id
                join inv in _db.PurchaseInvoiceHeaders.AsNoTracking() on a.InvoiceId equals inv.Id
                join li in _db.PurchaseInvoiceLines.AsNoTracking() on inv.Id equals li.PurchaseInvoiceHeaderId
                join i in _db.Items.AsNoTracking() on li.ItemId equals i.Id
                where pay.Date >= fromUtc
                      && pay.Date <= toUtc
                      && a.AmountApplied > 0
                join r in _db.TaxRates.AsNoTracking() on i.VatCategoryId equals r.Id into rates
                from r in rates.DefaultIfEmpty()
                select new
                {
                    li.VatCategoryId,
                    VatCategoryName = string.IsNullOrWhiteSpace(li.VatCategoryName) ? "Unspecified" : li.VatCategoryName,
                    TaxRateId = r != null ? r.TaxRateId : (Guid?)null,
                    RateName = r != null ? r.RateName : "Unspecified",
                    Purchases = li.LineSubTotal,
                    PurchaseVat = li.LineTax,
                    ZeroRatedPurchases = li.VatCategoryId != null && li.LineTax == 0m ? li.LineSubTotal : 0m,
                    ExemptPurchases = li.VatCategoryId != null && li.LineTax == 0m ? li.LineSubTotal : 0m
                })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return purchases
            .Concat(debitNotes)
            .GroupBy(x => new { x.VatCategoryId, x.VatCategoryName, x.TaxRateId, x.RateName })
            .Select(g =>
            {
                var standardRate = g.FirstOrDefault(x => x.TaxRateId != null)?.TaxRateId;
                var purchases = g.Sum(x => x.Purchases);
                var outputVat = g.Sum(x => x.PurchaseVat);
                var zeroRated = g.Sum(x => x.ZeroRatedPurchases);
                var exempt = g.Sum(x => x.ExemptPurchases);
                var isStandardRate = standardRate.HasValue && purchases != 0m;
                return new VatInputScheduleLineDto(
                    VatCategoryId: g.Key.VatCategoryId,
                    TaxRateId: standardRate,
                    CategoryName: g.Key.VatCategoryName,
                    RateName: g.Key.RateName,
                    PurchasesDomestic: purchases,
                    InputVatDomestic: isStandardRate ? outputVat : 0m,
                    ZeroRatedPurchases: zeroRated,
                    ExemptPurchases: exempt);
            })
            .OrderBy(x => x.CategoryName)
            .ToList();
    }

    public async Task<bool> FinancialYearPeriodsExistAsync(
        int financialYear,
        CancellationToken cancellationToken = default)
    {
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
        if (closingFinancialYear <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(closingFinancialYear));
        }

        if (nextFinancialYear <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(nextFinancialYear));
        }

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

        var closingCurrentPeriod = closingPeriods.SingleOrDefault(x => x.IsCurrent);
        if (closingCurrentPeriod == null)
        {
            throw new InvalidOperationException($"Financial year {closingFinancialYear} does not have a current period.");
        }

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

        var nextYearPeriod1 = nextPeriods.SingleOrDefault(x => x.PeriodNumber == 1);
        if (nextYearPeriod1 == null)
        {
            throw new InvalidOperationException($"Next financial year {nextFinancialYear} does not contain Period 1.");
        }

        if (nextYearPeriod1.IsClosed)
        {
            throw new InvalidOperationException($"Next financial year {nextFinancialYear} Period 1 is closed and cannot be activated.");
        }

        var currentPeriods = await _db.FinancialPeriods
            .Where(x => x.IsCurrent)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var period in currentPeriods)
        {
            period.IsCurrent = false;
        }

        nextYearPeriod1.IsCurrent = true;
    }

    /// <summary>Journal totals by <c>JournalEntryEntity.CreatedUtc</c>. Null bound = no lower/upper limit.</summary>
    public async Task<IReadOnlyDictionary<Guid, (decimal TotalDebit, decimal TotalCredit)>> GetAccountJournalTotalsByDateRangeAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        CancellationToken cancellationToken = default)
    {
        var q = _db.JournalLines.AsNoTracking();
        if (fromUtc.HasValue)
        {
            q = q.Where(jl => jl.JournalEntry.CreatedUtc >= fromUtc.Value);
        }

        if (toUtc.HasValue)
        {
            q = q.Where(jl => jl.JournalEntry.CreatedUtc <= toUtc.Value);
        }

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
        var fromUtc = new DateTime(financialYear, 1, 1);
        var toExclusiveUtc = new DateTime(financialYear + 1, 1, 1);
        var accounts = await _db.Accounts
            .AsNoTracking()
            .Where(a => a.IsActive)
            .OrderBy(a => a.Code)
            .Select(a => new { a.Id, a.Code, a.Name, a.AccountType, a.OpeningBalanceDebit, a.OpeningBalanceCredit })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var accountIds = accounts.Select(a => a.Id).ToArray();
        var journalTotals = await _db.JournalLines
            .AsNoTracking()
            .Where(jl =>
                accountIds.Contains(jl.AccountId) &&
                jl.JournalEntry.CreatedUtc >= fromUtc &&
                jl.JournalEntry.CreatedUtc < toExclusiveUtc)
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
                var (totalDebit, totalCredit) = journalTotals.TryGetValue(a.Id, out var totals)
                    ? totals
                    : (0m, 0m);

                var openingDebit = a.OpeningBalanceDebit;
                var openingCredit = a.OpeningBalanceCredit;
                var closing = (openingDebit + totalDebit) - (openingCredit + totalCredit);
                if (a.AccountType == Domain.Entities.AccountType.Liability
                    || a.AccountType == Domain.Entities.AccountType.Equity
                    || a.AccountType == Domain.Entities.AccountType.Revenue)
                {
                    closing = -closing;
                }

                return new AccountBalanceDto(
                    a.Id,
                    a.Code,
                    a.Name,
                    a.AccountType,
                    openingDebit,
                    openingCredit,
                    totalDebit,
                    totalCredit,
                    closing);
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

        return row is null ? null : MapToAccountDto(row);
    }

    public async Task<AccountDto?> GetAccountByCodeAsync(
        string accountCode,
        CancellationToken cancellationToken = default)
    {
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
        if (skip < 0)
        {
            skip = 0;
        }

        if (take <= 0)
        {
            take = 50;
        }

        IQueryable<AccountEntity> q = _db.Accounts.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            var term = searchTerm.Trim();
            q = q.Where(a => a.Code.Contains(term) || a.Name.Contains(term));
        }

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

        await _db.Accounts.AddAsync(entity, cancellationToken).ConfigureAwait(false);
        return MapToAccountDto(entity);
    }

    public async Task<int> EnsureDefaultChartOfAccountsAsync(
        CancellationToken cancellationToken = default)
    {
        var existing = await _db.Accounts
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var byCode = existing
            .Where(x => !string.IsNullOrWhiteSpace(x.Code))
            .GroupBy(x => x.Code.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var now = DateTime.UtcNow;
        var accountsToAdd = new List<AccountEntity>();

        foreach (var definition in GetDefaultAccountDefinitions())
        {
            if (byCode.ContainsKey(definition.Code))
            {
                continue;
            }

            var parentId = ResolveParentId(definition.ParentCode, byCode, accountsToAdd);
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

            accountsToAdd.Add(entity);
            byCode[definition.Code] = entity;
        }

        if (accountsToAdd.Count > 0)
        {
            await _db.Accounts.AddRangeAsync(accountsToAdd, cancellationToken).ConfigureAwait(false);
        }

        return accountsToAdd.Count;
    }

    public async Task<bool> FinancialPeriodsExistAsync(CancellationToken cancellationToken = default)
        => await _db.FinancialPeriods.AsNoTracking().AnyAsync(cancellationToken).ConfigureAwait(false);

    public Task<int> EnsureFinancialYearPeriodsAsync(
        int financialYear,
        CancellationToken cancellationToken = default)
        => EnsureFinancialYearPeriodsAsync(financialYear, startMonth: 3, cancellationToken);

    public async Task<int> GetFinancialYearStartMonthAsync(CancellationToken cancellationToken = default)
    {
        var companyId = CompanySession.ActiveCompanyId;
        var anchor = await _db.FinancialPeriods
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(x => x.CompanyId == companyId && x.PeriodNumber == 1)
            .OrderByDescending(x => x.FinancialYear)
            .Select(x => (DateTime?)x.StartDate)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        return anchor?.Month ?? 3;
    }

    public Task<bool> AnyJournalEntriesAsync(CancellationToken cancellationToken = default)
        => _db.JournalEntries.AsNoTracking().AnyAsync(cancellationToken);

    public async Task<bool> HasDocumentAllocationsAsync(
        Guid documentId,
        CancellationToken cancellationToken = default)
    {
        if (documentId == Guid.Empty)
        {
            return false;
        }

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

        var financialYearStartMonth = existingAnyForCompany
            ? await GetFinancialYearStartMonthAsync(cancellationToken).ConfigureAwait(false)
            : RetailERP.Application.Accounting.FinancialYearCalendar.Normalize(startMonth);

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

            var startMonthIndex = ((financialYearStartMonth - 1 + (periodNumber - 1)) % 12) + 1;
            var startYear = financialYear + ((financialYearStartMonth - 1 + (periodNumber - 1)) / 12);
            var start = new DateTime(startYear, startMonthIndex, 1);
            var end = start.AddMonths(1).AddDays(-1);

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
}
