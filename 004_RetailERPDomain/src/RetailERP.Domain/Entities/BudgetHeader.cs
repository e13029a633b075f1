/*
 * Holds a budget for one company and financial year. Its Status is a free string, and a new header
 * starts as "Draft".
 */
namespace RetailERP.Domain.Entities;

public sealed class BudgetHeader
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public int FinancialYear { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = "Draft";
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}
