namespace RetailERP.Infrastructure.Persistence.Entities;

/// <summary>
/// Monthly fixed owner drawings from a bank GL account — DR 3300, CR 1100 per owner
/// (salary / distribution). INV-BATCH-13 Gap 3.
/// </summary>
public sealed class OwnerDrawingsProfileEntity
{
    public Guid Id { get; set; }
    public Guid CompanyId { get; set; }
    public string OwnerLabel { get; set; } = string.Empty;
    public string DebitAccountCode { get; set; } = "3300";
    public string CreditAccountCode { get; set; } = "1100";
    public decimal MonthlyAmount { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}
