namespace RetailERP.Application.UseCases.Inventory;

/// <summary>
/// Result of writing stock off to an expense account: the stock movement,
/// the journal raised for it and the amounts posted.
/// </summary>
public sealed record IssueStockToExpenseResult(
    Guid StockMovementId,
    Guid? JournalEntryId,
    string? JournalNumber,
    decimal AmountPosted,
    decimal UnitCostUsed,
    string ExpenseAccountCode,
    string ExpenseAccountName);
