/*
 * Describes one numbered period of a company's financial year: its date range, its closed and
 * current flags, and the retained-earnings account linked to it.
 */
namespace RetailERP.Domain.Entities;

public sealed class FinancialPeriod
{
    public Guid Id { get; set; }
    public int FinancialYear { get; set; }
    public int PeriodNumber { get; set; }
    public string Code { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public bool IsClosed { get; set; }
    public bool IsCurrent { get; set; }
    public Guid RetainedEarningsAccountId { get; set; }
    public Guid CompanyId { get; set; }
    public DateTime CreatedUtc { get; set; }
}
