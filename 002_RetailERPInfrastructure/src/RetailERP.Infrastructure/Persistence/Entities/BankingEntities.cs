/*
 * Persists bank reconciliation data as plain entity classes with no logic of their own. A
 * BankAccountEntity ties a named bank account to a GL account through GLAccountId. A
 * BankReconciliationEntity records, for one bank account and period, the statement closing
 * balance, the book balance and a stored Difference, plus who completed it and when. Statement
 * lines may point to a reconciliation and a matched journal entry. Match rows each link one
 * statement line to one journal entry.
 */
namespace RetailERP.Infrastructure.Persistence.Entities;

/// <summary>
/// BR-35 — Bank reconciliation. A bank account is a company-owned bank/cash GL account that needs
/// its book balance reconciled to a bank statement.
/// </summary>
public sealed class BankAccountEntity
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? BranchCode { get; set; }
    public string AccountNumber { get; set; } = string.Empty;
    public string BankName { get; set; } = string.Empty;
    public Guid GLAccountId { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }
}

public sealed class BankReconciliationEntity
{
    public Guid Id { get; set; }
    public Guid BankAccountId { get; set; }
    public Guid PeriodId { get; set; }
    public decimal StatementClosingBalance { get; set; }
    public decimal BookBalance { get; set; }
    public decimal Difference { get; set; }
    public bool IsComplete { get; set; }
    public Guid? ReconciledByUserId { get; set; }
    public DateTime? ReconciledAt { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }

    /// <summary>
    /// The null! initializer only silences the nullable warning. The property holds null until the
    /// navigation is loaded or assigned, so BankAccountId is the value to rely on when it is not
    /// loaded.
    /// </summary>
    public BankAccountEntity BankAccount { get; set; } = null!;
}

public sealed class BankStatementLineEntity
{
    public Guid Id { get; set; }
    public Guid BankAccountId { get; set; }
    public DateTime StatementDate { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
    public bool IsReconciled { get; set; }
    public Guid? ReconciliationId { get; set; }
    public Guid? MatchedJournalEntryId { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime? UpdatedUtc { get; set; }

    public BankAccountEntity BankAccount { get; set; } = null!;
}

public sealed class BankStatementLineMatchEntity
{
    public Guid Id { get; set; }
    public Guid StatementLineId { get; set; }
    public Guid JournalEntryId { get; set; }
    public DateTime CreatedUtc { get; set; }

    public BankStatementLineEntity StatementLine { get; set; } = null!;
}
