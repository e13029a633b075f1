/*
 * Holds one budgeted amount for an account and period number, and points back to its header by
 * BudgetHeaderId.
 */
namespace RetailERP.Domain.Entities;

public sealed class BudgetLine
{
    public Guid Id { get; set; }
    public Guid BudgetHeaderId { get; set; }
    public Guid AccountId { get; set; }
    public int PeriodNumber { get; set; }
    public decimal Amount { get; set; }
    public Guid CompanyId { get; set; }
}
