/*
 * Reads and writes yearly budgets: one header per company and financial year, plus amount lines by
 * account and period. Header lookups and line reads are limited to the company taken from
 * CompanySession. Reads use no-tracking queries and return DTOs. SaveBudgetAsync inserts or
 * updates the header, removes all of its old lines, adds the filtered new ones, and commits
 * everything in one SaveChangesAsync call. GetProfitAndLossAccountsAsync supplies the active
 * posting accounts whose code digits fall in the budgetable ranges.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Domain.Entities;

namespace RetailERP.Infrastructure.Persistence;

public sealed class BudgetRepository : IBudgetRepository
{
    private readonly RetailErpDbContext _db;

    public BudgetRepository(RetailErpDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Read on every call rather than cached, so a company switch in CompanySession applies to the
    /// next call. It throws when no company is selected, so each method that uses it fails before
    /// querying.
    /// </summary>
    private Guid CompanyId
    {
        get
        {
            if (CompanySession.ActiveCompanyId == Guid.Empty)
                throw new InvalidOperationException("No active company is selected.");

            return CompanySession.ActiveCompanyId;
        }
    }

    public async Task<BudgetHeaderDto?> GetHeaderByYearAsync(int financialYear, CancellationToken cancellationToken = default)
    {
        var companyId = CompanyId;

        var header = await _db.BudgetHeaders
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.CompanyId == companyId && x.FinancialYear == financialYear, cancellationToken)
            .ConfigureAwait(false);

        // Returns null when the company has no header for that year, and a detached snapshot
        // otherwise.
        return header is null
            ? null
            : new BudgetHeaderDto(
                header.Id,
                header.CompanyId,
                header.FinancialYear,
                header.Name,
                header.Status,
                header.CreatedUtc,
                header.UpdatedUtc);
    }

    public async Task<IReadOnlyList<BudgetLineAmountDto>> GetLinesAsync(Guid budgetHeaderId, CancellationToken cancellationToken = default)
    {
        var companyId = CompanyId;

        var lines = await _db.BudgetLines
            .AsNoTracking()
            .Where(x => x.BudgetHeaderId == budgetHeaderId && x.CompanyId == companyId)
            .Select(x => new BudgetLineAmountDto(
                x.AccountId,
                x.PeriodNumber,
                x.Amount))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return lines;
    }

    public async Task SaveBudgetAsync(
        int financialYear,
        string? name,
        string? status,
        IReadOnlyList<BudgetLineAmountDto> lines,
        CancellationToken cancellationToken = default)
    {
        if (financialYear <= 0)
            throw new ArgumentOutOfRangeException(nameof(financialYear));

        if (lines is null)
            throw new ArgumentNullException(nameof(lines));

        var companyId = CompanyId;
        var now = DateTime.UtcNow;
        // For example, a null or blank name with financialYear 24 becomes "FY24 Operating Budget".
        // A blank status becomes "Active".
        var trimmedName = string.IsNullOrWhiteSpace(name)
            ? $"FY{financialYear} Operating Budget"
            : name.Trim();
        var trimmedStatus = string.IsNullOrWhiteSpace(status)
            ? "Active"
            : status.Trim();

        // This query is tracked, unlike the reads, so the edits to an existing header below are
        // saved by the final SaveChangesAsync.
        var header = await _db.BudgetHeaders
            .FirstOrDefaultAsync(x => x.CompanyId == companyId && x.FinancialYear == financialYear, cancellationToken)
            .ConfigureAwait(false);

        if (header is null)
        {
            header = new BudgetHeader
            {
                Id = Guid.NewGuid(),
                CompanyId = companyId,
                FinancialYear = financialYear,
                Name = trimmedName,
                Status = trimmedStatus,
                CreatedUtc = now,
                UpdatedUtc = now
            };

            _db.BudgetHeaders.Add(header);
        }
        else
        {
            header.Name = trimmedName;
            header.Status = trimmedStatus;
            header.UpdatedUtc = now;
        }

        // Lines are replaced, not merged: every stored line of the header is removed and rebuilt
        // from the input, so any line left out of the input is deleted. A header created just
        // above has a fresh Id, so nothing matches it.
        var existingLines = await _db.BudgetLines
            .Where(x => x.BudgetHeaderId == header.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (existingLines.Count > 0)
            _db.BudgetLines.RemoveRange(existingLines);

        // Invalid input lines are skipped silently instead of raising errors: a period outside 1
        // to 12, an empty account id, or a zero amount. Duplicate account and period pairs are
        // each added.
        foreach (var line in lines)
        {
            if (line.PeriodNumber < 1 || line.PeriodNumber > 12)
                continue;

            if (line.AccountId == Guid.Empty)
                continue;

            if (line.Amount == 0m)
                continue;

            _db.BudgetLines.Add(new BudgetLine
            {
                Id = Guid.NewGuid(),
                BudgetHeaderId = header.Id,
                AccountId = line.AccountId,
                PeriodNumber = line.PeriodNumber,
                Amount = decimal.Round(line.Amount, 2, MidpointRounding.AwayFromZero),
                CompanyId = companyId
            });
        }

        // The header change, the deletions and the inserts are committed together in this one
        // call.
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AccountDto>> GetProfitAndLossAccountsAsync(CancellationToken cancellationToken = default)
    {
        // Active posting accounts are filtered in the database. The code-range test runs in memory
        // after ToListAsync, and it keeps the order by Code.
        var accounts = await _db.Accounts
            .AsNoTracking()
            .Where(a => a.IsActive && a.AllowPosting)
            .OrderBy(a => a.Code)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return accounts
            .Where(a => IsBudgetableAccountCode(a.Code))
            .Select(a => new AccountDto(
                a.Id,
                a.Code,
                a.Name,
                a.ParentAccountId,
                a.AllowPosting,
                a.IsActive,
                a.CreatedUtc))
            .ToList();
    }

    /// <summary>
    /// Keeps only the digits of the code and tests the resulting number. "4100" and "A-5200" pass
    /// in the 4000 to 6999 range, "3350" passes in the 3300 to 3399 range, and "3200" and "7000"
    /// fail. A code with no digits, or with too many digits to fit an int, fails the parse and
    /// returns false.
    /// </summary>
    private static bool IsBudgetableAccountCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return false;

        var codeNumericPart = new string(code.Where(char.IsDigit).ToArray());

        if (!int.TryParse(codeNumericPart, out var number))
            return false;

        if (number >= 4000 && number <= 6999)
            return true;

        if (number >= 3300 && number <= 3399)
            return true;

        return false;
    }
}
