/*
 * One debit or credit line of a journal entry, linked by JournalEntryId to its header and by
 * AccountId to an account, with optional target, product and tax details.
 */
using RetailERP.Infrastructure.Persistence.Entities;

namespace RetailERP.Infrastructure.Persistence;

public sealed class JournalEntryLineEntity
{
    public Guid Id { get; set; }

    public Guid JournalEntryId { get; set; }

    public Guid CompanyId { get; set; }

    public Guid AccountId { get; set; }

    public string? Description { get; set; }

    public decimal Debit { get; set; }

    public decimal Credit { get; set; }

    public int? TargetKind { get; set; }

    public string? TargetCode { get; set; }

    public string? TargetName { get; set; }

    public string? ProductCode { get; set; }

    public decimal LineTotal { get; set; }

    public decimal TaxAmount { get; set; }

    public string? TaxCode { get; set; }

    /// <summary>
    /// These navigations are marked non-null with null!, but they hold a value only once assigned
    /// or loaded with the entity.
    /// </summary>
    public JournalEntryEntity JournalEntry { get; set; } = null!;

    public AccountEntity Account { get; set; } = null!;

    public TaxRateEntity? TaxCategory { get; set; }
}
