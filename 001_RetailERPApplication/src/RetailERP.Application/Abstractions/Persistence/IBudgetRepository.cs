/*
 * Reads and saves annual budgets. The header for a year may be null when none is stored, and its
 * lines are fetched by header id. Saving takes the year, name, status and the full line list in
 * one call.
 */
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.Abstractions.Persistence;

public interface IBudgetRepository
{
    Task<BudgetHeaderDto?> GetHeaderByYearAsync(int financialYear, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BudgetLineAmountDto>> GetLinesAsync(Guid budgetHeaderId, CancellationToken cancellationToken = default);

    Task SaveBudgetAsync(int financialYear, string name, string status, IReadOnlyList<BudgetLineAmountDto> lines, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AccountDto>> GetProfitAndLossAccountsAsync(CancellationToken cancellationToken = default);
}
