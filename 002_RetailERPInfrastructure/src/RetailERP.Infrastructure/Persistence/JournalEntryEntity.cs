/*
 * Journal entry header row: dates, numbering, debit and credit totals, status, approval and
 * posting stamps, plus its lines. Lines starts as an empty list, so lines can be added without a
 * null check.
 */
using RetailERP.Domain.Enums;

namespace RetailERP.Infrastructure.Persistence;

public sealed class JournalEntryEntity
{
    public Guid Id { get; set; }

    public DateTime EntryDateUtc { get; set; }

    public string JournalNumber { get; set; } = string.Empty;

    public string Reference { get; set; } = string.Empty;

    public string? Memo { get; set; }

    public decimal TotalDebit { get; set; }

    public decimal TotalCredit { get; set; }

    public Guid CompanyId { get; set; }

    public DocumentStatus Status { get; set; }

    public string? Source { get; set; }

    public Guid? FinancialPeriodId { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public Guid? ApprovedByUserId { get; set; }

    public DateTime? ApprovedAtUtc { get; set; }

    public DateTime? PostedAtUtc { get; set; }

    public List<JournalEntryLineEntity> Lines { get; set; } = [];
}
