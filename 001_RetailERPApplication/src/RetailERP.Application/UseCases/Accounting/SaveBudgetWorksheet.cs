/*
 * Checks a budget save request, maps each line to the repository's line type in the same order and
 * passes everything to IBudgetRepository in one call.
 */
using RetailERP.Application.Abstractions.Persistence;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class SaveBudgetWorksheet
{
    private readonly IBudgetRepository _budgets;

    public SaveBudgetWorksheet(IBudgetRepository budgets)
    {
        _budgets = budgets ?? throw new ArgumentNullException(nameof(budgets));
    }

    public Task ExecuteAsync(
        int financialYear,
        string name,
        string status,
        IReadOnlyList<LineInput> lines,
        CancellationToken cancellationToken = default)
    {
        // The year must be positive and lines must not be null; an empty list is accepted and
        // passed on as no lines.
        if (financialYear <= 0)
            throw new ArgumentOutOfRangeException(nameof(financialYear));
        if (lines is null)
            throw new ArgumentNullException(nameof(lines));

        var mapped = new List<BudgetLineAmountDto>(lines.Count);
        foreach (var l in lines)
            mapped.Add(new BudgetLineAmountDto(l.AccountId, l.PeriodNumber, l.Amount));

        // The repository's task is returned as-is, so the caller awaits it directly.
        return _budgets.SaveBudgetAsync(financialYear, name, status, mapped, cancellationToken);
    }

    public sealed record LineInput(Guid AccountId, int PeriodNumber, decimal Amount);
}
