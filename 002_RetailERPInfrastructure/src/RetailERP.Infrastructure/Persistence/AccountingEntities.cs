/*
 * Stored shape of a general ledger account and of the open POS working day.
 */
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Infrastructure.Persistence;

public sealed class AccountEntity
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public AccountType AccountType { get; set; }
    public NormalBalance NormalBalance { get; set; }
    public bool IsControlAccount { get; set; }
    public Guid? ParentAccountId { get; set; }
    /// <summary>
    /// New accounts accept postings and are active unless set otherwise.
    /// </summary>
    public bool AllowPosting { get; set; } = true;
    public bool IsActive { get; set; } = true;
    public string? SubLedgerType { get; set; }
    /// <summary>
    /// The opening balance is kept as separate debit and credit amounts.
    /// </summary>
    public decimal OpeningBalanceDebit { get; set; }
    public decimal OpeningBalanceCredit { get; set; }
    public DateTime CreatedUtc { get; set; }
}

/// <summary>Open POS working day; receipts and remittances post into its financial period.</summary>
public sealed class OpenWorkingDayEntity
{
    public Guid Id { get; set; }
    public Guid FinancialPeriodId { get; set; }
    /// <summary>
    /// The creation time may be absent.
    /// </summary>
    public DateTime? CreatedAtUtc { get; set; }
}
